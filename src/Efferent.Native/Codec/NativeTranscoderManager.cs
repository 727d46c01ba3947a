/*
 * Registers native decoders for seven JPEG-family transfer syntaxes and turns one compressed frame
 * into raw pixel bytes. The manager stores each codec under its own TransferSyntax, and each codec
 * works from the frame plus its DicomFrameInfo. JpegCodec picks a libjpeg build by bit depth and
 * feeds the frame from memory through unmanaged callbacks. JpegLsCodec runs the CharLS decode and
 * reorders planar output into interleaved samples. Jpeg2000Codec decodes with OpenJPEG and packs
 * each component's int samples into interleaved low-byte-first bytes. Decoder failures surface as
 * DicomCodecException.
 */
using System;
using System.Runtime.InteropServices;
using Dicom;
using Dicom.Imaging.Codec;

namespace Efferent.Native.Codec;

/// <summary>Decodes JPEG, JPEG-LS and JPEG 2000 pixel data through Module1's native wrappers.</summary>
public class NativeTranscoderManager : TranscoderManager
{
	public NativeTranscoderManager()
	{
		// The seven transfer syntaxes are all different, so each one gets its own codec entry.
		foreach (var codec in new NativeCodec[]
		{
			new JpegCodec(DicomTransferSyntax.JPEGProcess1), new JpegCodec(DicomTransferSyntax.JPEGProcess2_4),
			new JpegCodec(DicomTransferSyntax.JPEGProcess14SV1), new JpegLsCodec(DicomTransferSyntax.JPEGLSLossless),
			new JpegLsCodec(DicomTransferSyntax.JPEGLSNearLossless), new Jpeg2000Codec(DicomTransferSyntax.JPEG2000Lossless),
			new Jpeg2000Codec(DicomTransferSyntax.JPEG2000Lossy)
		})
			Codecs[codec.TransferSyntax] = codec;
	}
}

/// <summary>
/// The primary constructor's TransferSyntax is the key the manager stores the codec under.
/// </summary>
internal abstract record NativeCodec(DicomTransferSyntax TransferSyntax) : IDicomCodec
{
	/// <summary>
	/// Takes one compressed frame and returns the uncompressed pixel bytes for it.
	/// </summary>
	public abstract byte[] DecodeFrame(byte[] frame, DicomFrameInfo info);
}

/// <summary>libjpeg through the 8-, 12- or 16-bit wrappers; a libjpeg error comes back as msg_code -1 with its text.</summary>
internal sealed unsafe record JpegCodec(DicomTransferSyntax TransferSyntax) : NativeCodec(TransferSyntax)
{
	/// <summary>
	/// A table of function pointers, so that one DecodeFrame body can drive the 8-, 12- or 16-bit
	/// library build.
	/// </summary>
	unsafe struct Api
	{
		public delegate*<jpeg_error_mgr*, jpeg_error_mgr*> StdError;
		public delegate*<jpeg_decompress_struct*, void> Create, Destroy;
		public delegate*<jpeg_decompress_struct*, int, int> ReadHeader;
		public delegate*<jpeg_decompress_struct*, int> Start;
		public delegate*<jpeg_decompress_struct*, byte**, uint, uint> ReadScanlines;
		/// <summary>
		/// Unlike the other entries, Resync is called by native code from the source manager, so it
		/// must be an unmanaged pointer.
		/// </summary>
		public delegate* unmanaged<jpeg_decompress_struct*, int, int> Resync;
		/// <summary>
		/// SampleBytes is the number of bytes per output sample, and it sizes each row of the
		/// output buffer.
		/// </summary>
		public int SampleBytes;
	}

	/// <summary>
	/// Manager must stay the first field, because Fill casts d-&gt;src back to Source* to reach
	/// EndOfImage.
	/// </summary>
	struct Source
	{
		public jpeg_source_mgr Manager;
		public ushort EndOfImage;
	}

	static readonly Api Jpeg8 = new()
	{
		StdError = &Module1.jpeg_std_error_8, Create = &Module1.jpeg_create_decompress_8, Destroy = &Module1.jpeg_destroy_decompress_8,
		ReadHeader = &Module1.jpeg_read_header_8, Start = &Module1.jpeg_start_decompress_8, ReadScanlines = &Module1.jpeg_read_scanlines_8,
		Resync = &Resync8, SampleBytes = 1
	};

	/// <summary>
	/// The 12- and 16-bit readers take short** or ushort** rows. The casts let the loop pass
	/// pointers into the byte buffer, where each sample spans two bytes.
	/// </summary>
	static readonly Api Jpeg12 = new()
	{
		StdError = &Module1.jpeg_std_error_12, Create = &Module1.jpeg_create_decompress_12, Destroy = &Module1.jpeg_destroy_decompress_12,
		ReadHeader = &Module1.jpeg_read_header_12, Start = &Module1.jpeg_start_decompress_12,
		ReadScanlines = (delegate*<jpeg_decompress_struct*, byte**, uint, uint>)(delegate*<jpeg_decompress_struct*, short**, uint, uint>)&Module1.jpeg_read_scanlines_12,
		Resync = &Resync12, SampleBytes = 2
	};

	static readonly Api Jpeg16 = new()
	{
		StdError = &Module1.jpeg_std_error_16, Create = &Module1.jpeg_create_decompress_16, Destroy = &Module1.jpeg_destroy_decompress_16,
		ReadHeader = &Module1.jpeg_read_header_16, Start = &Module1.jpeg_start_decompress_16,
		ReadScanlines = (delegate*<jpeg_decompress_struct*, byte**, uint, uint>)(delegate*<jpeg_decompress_struct*, ushort**, uint, uint>)&Module1.jpeg_read_scanlines_16,
		Resync = &Resync16, SampleBytes = 2
	};

	public override byte[] DecodeFrame(byte[] frame, DicomFrameInfo info)
	{
		// Lossless Process 14 always uses the 16-bit build. Otherwise BitsStored chooses the
		// build: for example, 8 selects Jpeg8 and 12 selects Jpeg12.
		Api api = TransferSyntax == DicomTransferSyntax.JPEGProcess14SV1 ? Jpeg16 : info.BitsStored <= 8 ? Jpeg8 : Jpeg12;
		jpeg_error_mgr err;
		jpeg_decompress_struct d = default;
		Source source = default;
		// err must be wired into d before Create, since the library reports through d.err from the
		// first call onward.
		d.err = api.StdError(&err);
		try
		{
			api.Create(&d);
			Check(&err);
			// The frame stays pinned for the whole decode because next_input_byte points into it.
			// The return therefore happens inside this block.
			fixed (byte* data = frame)
			{
				// The whole frame is one buffer, so Fill only runs once every byte has been
				// consumed.
				source.Manager = new jpeg_source_mgr
				{
					next_input_byte = data, bytes_in_buffer = (nuint)frame.Length,
					init_source = (delegate* unmanaged<jpeg_decompress_struct*, void>)&NoOp,
					fill_input_buffer = (delegate* unmanaged<jpeg_decompress_struct*, int>)&Fill,
					skip_input_data = (delegate* unmanaged<jpeg_decompress_struct*, nint, void>)&Skip,
					resync_to_restart = api.Resync, term_source = (delegate* unmanaged<jpeg_decompress_struct*, void>)&NoOp
				};
				// On a little-endian machine this value is stored as the bytes FF D9, which is the
				// JPEG end-of-image marker.
				source.EndOfImage = 0xD9FF;
				d.src = &source.Manager;
				// An argument of 1 asks the library to require an image rather than accept a
				// tables-only stream.
				api.ReadHeader(&d, 1);
				Check(&err);
				api.Start(&d);
				Check(&err);
				// Bytes per output row. For example, 512 pixels × 3 components × 1 byte gives
				// 1536, and a 512-wide 12-bit grayscale row gives 1024.
				int row = (int)d.output_width * d.output_components * api.SampleBytes;
				var pixels = new byte[row * d.output_height];
				fixed (byte* p = pixels)
					while (d.output_scanline < d.output_height)
					{
						// ReadScanlines advances output_scanline, so each pass writes the next row
						// at its own offset until output_height is reached.
						byte* line = p + d.output_scanline * row;
						api.ReadScanlines(&d, &line, 1);
						Check(&err);
					}
				return pixels;
			}
		}
		finally
		{
			// Runs even when Create or a Check threw. d started as default, so its fields are zero
			// rather than garbage.
			api.Destroy(&d);
		}
	}

	/// <summary>
	/// msg_parm is a fixed NUL-terminated buffer, and new string(sbyte*) reads it up to the
	/// terminator.
	/// </summary>
	static void Check(jpeg_error_mgr* err)
	{
		if (err->msg_code == -1)
			throw new DicomCodecException("JPEG: " + new string(err->msg_parm));
	}

	/// <summary>
	/// Serves as both init_source and term_source. UnmanagedCallersOnly lets its address go to
	/// native code.
	/// </summary>
	[UnmanagedCallersOnly]
	static void NoOp(jpeg_decompress_struct* d) { }

	// Past the end of the frame the decoder is given an end-of-image marker.
	[UnmanagedCallersOnly]
	static int Fill(jpeg_decompress_struct* d)
	{
		// Returning 1 tells the library that data was supplied. Every later call hands out the
		// same two marker bytes again.
		d->src->next_input_byte = (byte*)&((Source*)d->src)->EndOfImage;
		d->src->bytes_in_buffer = 2;
		return 1;
	}

	[UnmanagedCallersOnly]
	static void Skip(jpeg_decompress_struct* d, nint count)
	{
		// Clamps the skip to what remains. For example, skipping 10 with 4 bytes left empties the
		// buffer, and the next read falls into Fill.
		if (count <= 0)
			return;
		nuint n = Math.Min((nuint)count, d->src->bytes_in_buffer);
		d->src->next_input_byte += n;
		d->src->bytes_in_buffer -= n;
	}

	/// <summary>
	/// Each Resync method wraps the library's default resync, so it can be stored as an unmanaged
	/// callback.
	/// </summary>
	[UnmanagedCallersOnly]
	static int Resync8(jpeg_decompress_struct* d, int desired) => Module1.jpeg_resync_to_restart_8(d, desired);

	[UnmanagedCallersOnly]
	static int Resync12(jpeg_decompress_struct* d, int desired) => Module1.jpeg_resync_to_restart_12(d, desired);

	[UnmanagedCallersOnly]
	static int Resync16(jpeg_decompress_struct* d, int desired) => Module1.jpeg_resync_to_restart_16(d, desired);
}

/// <summary>CharLS through Module1.JpegLSDecode; samples come back interleaved.</summary>
internal sealed unsafe record JpegLsCodec(DicomTransferSyntax TransferSyntax) : NativeCodec(TransferSyntax)
{
	public override byte[] DecodeFrame(byte[] frame, DicomFrameInfo info)
	{
		// Bytes per sample round up. For example, BitsAllocated 12 gives 2 and BitsAllocated 8
		// gives 1.
		int bytes = (info.BitsAllocated + 7) / 8, samples = info.SamplesPerPixel;
		// The buffer is sized from the dataset, not the codestream. For example, 512×512×3×1 is
		// 786432 bytes.
		var pixels = new byte[info.Width * info.Height * samples * bytes];
		// Receives the library's error text for the exception message.
		sbyte* message = stackalloc sbyte[256];
		fixed (byte* destination = pixels)
		fixed (byte* source = frame)
		{
			var result = Module1.JpegLSDecode(destination, pixels.Length, source, (ulong)frame.Length, null, message);
			if (result != charls.ApiResult.OK)
				throw new DicomCodecException($"JPEG-LS: {new string(message)} ({(int)result})");
		}
		// Only multi-sample frames whose first scan codes a single component come back planar and
		// need reordering.
		return samples > 1 && FirstScanComponents(frame) == 1 ? Interleave(pixels, samples, bytes) : pixels;
	}

	// A JPEG-LS frame coded one component per scan (no interleave) decodes plane by plane.
	static int FirstScanComponents(byte[] frame)
	{
		// FF DA is the start-of-scan marker, followed by a two-byte length and then the component
		// count at offset 4. A missing marker yields 0, so no reorder happens.
		int i = frame.AsSpan().IndexOf(new byte[] { 0xFF, 0xDA });
		return i >= 0 && i + 4 < frame.Length ? frame[i + 4] : 0;
	}

	/// <summary>
	/// Sends byte i of plane i / plane to its interleaved slot. Trace with 3 samples, 1 byte and 4
	/// pixels: i = 5 is plane 1, pixel 1, and lands at 1×3+1 = 4.
	/// </summary>
	static byte[] Interleave(byte[] planes, int samples, int bytes)
	{
		var pixels = new byte[planes.Length];
		int plane = planes.Length / samples;
		for (int i = 0; i < planes.Length; i++)
			pixels[(i % plane / bytes * samples + i / plane) * bytes + i % bytes] = planes[i];
		return pixels;
	}
}

/// <summary>OpenJPEG through Module1's OpenJPEG 1 wrappers; J2K codestreams and JP2 files.</summary>
internal sealed unsafe record Jpeg2000Codec(DicomTransferSyntax TransferSyntax) : NativeCodec(TransferSyntax)
{
	public override byte[] DecodeFrame(byte[] frame, DicomFrameInfo info)
	{
		opj_dparameters parameters;
		Module1.Opj_set_default_decode_parameters(&parameters);
		// A JP2 file begins with the signature box, whose type bytes at offsets 4 and 5 start with
		// 'jP'. Anything else is treated as a raw J2K codestream.
		bool jp2 = frame.Length > 8 && frame[4] == 'j' && frame[5] == 'P';
		opj_dinfo* decoder = Module1.Opj_create_decompress(jp2 ? CODEC_FORMAT.CODEC_JP2 : CODEC_FORMAT.CODEC_J2K);
		opj_image* image = null;
		try
		{
			Module1.Opj_setup_decoder(decoder, &parameters);
			fixed (byte* data = frame)
			{
				// The cio reads straight from the pinned frame, so decoding must finish inside
				// this block.
				opj_cio* cio = Module1.Opj_cio_open((opj_common_struct*)decoder, data, frame.Length);
				image = Module1.Opj_decode(decoder, cio);
				// The position is read before closing, so the error can say how far the decode
				// got.
				int position = Module1.Cio_tell(cio);
				Module1.Opj_cio_close(cio);
				if (image == null)
					throw new DicomCodecException($"JPEG 2000: the codestream could not be decoded (read {position} of {frame.Length} bytes)");
			}
			// Dimensions come from the first component. The check below requires every other
			// component to match them.
			int samples = (int)image->numcomps, bytes = (info.BitsAllocated + 7) / 8, count = (int)(image->comps->w * image->comps->h);
			for (int c = 1; c < samples; c++)
				if (image->comps[c].w != image->comps->w || image->comps[c].h != image->comps->h)
					throw new DicomCodecException("JPEG 2000: subsampled components are not supported");
			var pixels = new byte[count * samples * bytes];
			for (int c = 0; c < samples; c++)
				for (int i = 0; i < count; i++)
				{
					// Interleaves by component. For example, with 3 components of 1 byte, pixel 2
					// of component 1 goes to offset 7. Values are cut to the low 8 or 16 bits with
					// no clamping.
					int value = image->comps[c].data[i], o = (i * samples + c) * bytes;
					pixels[o] = (byte)value;
					if (bytes == 2)
						pixels[o + 1] = (byte)(value >> 8);
				}
			return pixels;
		}
		finally
		{
			// The image is destroyed only when a decode produced one, while the decoder is always
			// released.
			if (image != null)
				Module1.Opj_image_destroy(image);
			Module1.Opj_destroy_decompress(decoder);
		}
	}
}
