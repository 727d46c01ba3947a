// Stand-in for the DICOM toolkit: DicomImage, rendering the first frame to 8-bit RGB (rescale, VOI window, photometric interpretation).
using System.Buffers.Binary;
using Dicom.Imaging.Codec;

namespace Dicom.Imaging;

public class DicomImage
{
	readonly DicomDataset ds;

	public DicomImage(DicomDataset dataset) => ds = dataset;

	/// <summary>
	/// Unlike the toolkit, this stub renders only the first frame and only 8- or 16-bit monochrome
	/// or 3-sample images, throwing NotSupportedException for palette color and the other
	/// interpretations.
	/// </summary>
	public IImage RenderImage()
	{
		int w = ds.GetInt(0x00280011, 0), h = ds.GetInt(0x00280010, 0), n = w * h, spp = ds.GetInt(0x00280002, 1), ba = ds.GetInt(0x00280100, 8),
			bs = ds.GetInt(0x00280101, ba), hb = ds.GetInt(0x00280102, bs - 1), pr = ds.GetInt(0x00280103, 0);
		string pi = ds.GetString(0x00280004) ?? "MONOCHROME2";
		var syntax = ds.InternalTransferSyntax;
		bool enc = syntax.IsEncapsulated;
		if (n == 0 || ba != 8 && ba != 16 || bs < 1 || bs > ba || hb < bs - 1 || hb >= ba)
			throw new NotSupportedException($"Cannot render {w}x{h}, {ba}/{bs}/{hb} bits");
		var px = enc ? TranscoderManager.GetCodec(syntax).DecodeFrame(ds.FirstFrame(), new(w, h, spp, ba, bs, pr, pi))
			: ds.Get(0x7FE00010) ?? throw new InvalidDataException("No pixel data");
		if (px.Length < n * spp * ba / 8) throw new InvalidDataException("Pixel data too short");
		int mask = (int)((1L << bs) - 1), shift = hb + 1 - bs;
		double S(int i)
		{
			int v = ((ba == 8 ? px[i] : BinaryPrimitives.ReadUInt16LittleEndian(px.AsSpan(2 * i))) >> shift) & mask;
			return pr == 1 && v >> (bs - 1) != 0 ? v - (mask + 1) : v;
		}
		var rgb = new byte[n * 3];
		if (spp == 3 && (enc || pi == "RGB"))
		{
			bool planar = !enc && ds.GetInt(0x00280006, 0) == 1;
			for (int i = 0; i < n * 3; i++) rgb[i] = (byte)(S(planar ? i % 3 * n + i / 3 : i) * 255 / mask + 0.5);
		}
		else if (spp == 1 && pi is "MONOCHROME1" or "MONOCHROME2")
		{
			double slope = ds.GetDouble(0x00281053) ?? 1, icpt = ds.GetDouble(0x00281052) ?? 0;
			var v = new double[n];
			for (int i = 0; i < n; i++) v[i] = S(i) * slope + icpt;
			double? wc = ds.GetDouble(0x00281050), ww = ds.GetDouble(0x00281051);
			bool win = wc != null && ww != null;
			double c = win ? wc.Value : (v.Min() + v.Max() + 1) / 2, ws = Math.Max(1, win ? ww.Value : v.Max() - v.Min() + 1);
			double lo = c - 0.5 - (ws - 1) / 2, hi = c - 0.5 + (ws - 1) / 2;
			for (int i = 0; i < n; i++)
			{
				double y = v[i] <= lo ? 0 : v[i] > hi ? 255 : ((v[i] - (c - 0.5)) / (ws - 1) + 0.5) * 255;
				rgb[3 * i] = rgb[3 * i + 1] = rgb[3 * i + 2] = (byte)((pi == "MONOCHROME1" ? 255 - y : y) + 0.5);
			}
		}
		else throw new NotSupportedException($"Photometric interpretation {pi} with {spp} samples");
		return ImageManager.Create(w, h, rgb);
	}
}
