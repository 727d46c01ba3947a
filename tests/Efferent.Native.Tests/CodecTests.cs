/*
 * Checks that the native transcoder, installed through TranscoderManager.SetImplementation,
 * decodes JPEG-LS and JPEG 2000 frames back to the expected pixels and turns native decoder
 * failures into DicomCodecException. JPEG-LS input is produced inside the tests by calling the
 * native encoder directly, while JPEG 2000 input comes from fixed encoded strings. Decode installs
 * the implementation on every call, so no test relies on another having run first.
 */
using System.Buffers.Binary;
using Dicom;
using Dicom.Imaging.Codec;
using Efferent.Native.Codec;
using Xunit;

namespace Efferent.Native.Tests;

public unsafe class CodecTests
{
	// 8x8, 8-bit, value (31x + 7y) & 255, lossless: opj_compress -n 2.
	const string J2k = "/0//UQApAAAAAAAIAAAACAAAAAAAAAAAAAAACAAAAAgAAAAAAAAAAAABBwEB/1IADAAAAAEAAQQEAAH/XAAHQEBISFD/ZAAlAAFDcmVhdGVkIGJ5IE9wZW5KUEVHIHZlcnNpb24gMi41LjD/kAAKAAAAAAA7AAH/k9+AiBIL1Zpg2/phyuCMPWaH94JHz8AaH1A8fgBgJL/+XSMQI8ijB2/7fyPFR//Z";

	/// <summary>
	/// Describes a square frame of size by size with the given samples per pixel. The fourth
	/// argument is 16 when bits exceed 8 and 8 otherwise, so 12 bits gives 16.
	/// </summary>
	static byte[] Decode(DicomTransferSyntax syntax, byte[] frame, int size, int bits = 8, int samples = 1)
	{
		TranscoderManager.SetImplementation(new NativeTranscoderManager());
		return TranscoderManager.GetCodec(syntax).DecodeFrame(frame, new(size, size, samples, bits > 8 ? 16 : 8, bits, 0, "RGB"));
	}

	/// <summary>
	/// The buffer is twice the input plus 1024 bytes so the encoder has room even if the data
	/// grows. Only the first written bytes are returned. The assert makes a failed encode fail the
	/// test here rather than later in Decode.
	/// </summary>
	static byte[] EncodeJpegLs(byte[] pixels, int size, int bits, int samples)
	{
		var encoded = new byte[pixels.Length * 2 + 1024];
		ulong written;
		var parameters = new JlsParameters { width = size, height = size, bitsPerSample = bits, components = samples };
		fixed (byte* destination = encoded, source = pixels)
			Assert.Equal(charls.ApiResult.OK, Module1.JpegLSEncode(destination, (ulong)encoded.Length, &written, source,
				(ulong)pixels.Length, &parameters, null));
		return encoded[..(int)written];
	}

	[Fact]
	public void JpegLsRoundTripGivesThePixelsBack()
	{
		// Writes 256 samples of 12 bits as little-endian 2-byte words. Taking i * 37 % 4096 keeps
		// each value below 4096; for example, i = 200 gives 7400 % 4096 = 3304.
		var pixels = new byte[16 * 16 * 2];
		for (int i = 0; i < 256; i++)
			BinaryPrimitives.WriteUInt16LittleEndian(pixels.AsSpan(2 * i), (ushort)(i * 37 % 4096));
		Assert.Equal(pixels, Decode(DicomTransferSyntax.JPEGLSLossless, EncodeJpegLs(pixels, 16, 12, 1), 16, 12));
	}

	[Fact]
	public void JpegLsColourCodedPlaneByPlaneComesBackInterleaved()
	{
		// Interleave mode 0 (none): CharLS takes and gives the three planes one after another.
		var planes = new byte[] { 10, 11, 12, 13, 100, 101, 102, 103, 200, 201, 202, 203 };
		// Each decoded pixel takes one value from each plane in turn: 10, 100, 200, then 11, 101,
		// 201.
		Assert.Equal(new byte[] { 10, 100, 200, 11, 101, 201, 12, 102, 202, 13, 103, 203 },
			Decode(DicomTransferSyntax.JPEGLSLossless, EncodeJpegLs(planes, 2, 8, 3), 2, 8, 3));
	}

	[Fact]
	public void Jpeg2000DecodesThroughOpenJpeg()
	{
		var pixels = Decode(DicomTransferSyntax.JPEG2000Lossless, Convert.FromBase64String(J2k), 8);
		// Pixel i sits at column i % 8 and row i / 8; for example, i = 9 gives 31 + 7 = 38, and i
		// = 63 gives (217 + 49) & 255 = 10.
		Assert.Equal(Enumerable.Range(0, 64).Select(i => (byte)((i % 8 * 31 + i / 8 * 7) & 255)), pixels);
	}

	[Fact]
	public void Jpeg2000WithSubsampledComponentsIsRefused()
	{
		// 4x4, 3 components of 8 bits, components 1 and 2 subsampled 2x2: opj_compress -F 4,4,3,8,u@1x1:2x2:2x2.
		const string subsampled = "/0//UQAvAAAAAAAEAAAABAAAAAAAAAAAAAAABAAAAAQAAAAAAAAAAAADBwEBBwICBwIC/1IADAAAAAEAAAQEAAH/XAAEQED/ZAAlAAFDcmVhdGVkIGJ5IE9wZW5KUEVHIHZlcnNpb24gMi41LjD/kAAKAAAAAAAvAAH/k9+AeBIL019LkyB9uew7whXAN8PnCAZIfbPPtBQB0p0oz//Z";
		var e = Assert.Throws<DicomCodecException>(() => Decode(DicomTransferSyntax.JPEG2000Lossless, Convert.FromBase64String(subsampled), 4, samples: 3));
		Assert.Contains("subsampled", e.Message);
	}

	[Theory]
	[InlineData("1.2.840.10008.1.2.4.50", 8, "Not a JPEG file")]
	[InlineData("1.2.840.10008.1.2.4.51", 12, "No 12-bit JPEG")]
	[InlineData("1.2.840.10008.1.2.4.70", 16, "No 16-bit JPEG")]
	[InlineData("1.2.840.10008.1.2.4.90", 8, "JPEG 2000")]
	[InlineData("1.2.840.10008.1.2.4.80", 8, "JPEG-LS")]
	public void NativeErrorsBecomeExceptions(string uid, int bits, string message)
	{
		// Six arbitrary bytes are not a valid frame for any of these syntaxes, so each decoder's
		// failure must reach the caller as a DicomCodecException carrying that row's message.
		var e = Assert.Throws<DicomCodecException>(() => Decode(new DicomTransferSyntax(uid), new byte[] { 1, 2, 3, 4, 5, 6 }, 8, bits));
		Assert.Contains(message, e.Message);
	}
}
