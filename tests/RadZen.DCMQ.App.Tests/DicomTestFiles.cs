// Writes a single-frame DICOM Part 10 test image: explicit VR little endian, 8 bits, encapsulated pixel data.
using System.Text;

namespace RadZen.DCMQ.App.Tests;

internal static class DicomTestFiles
{
	// The fragments follow an empty offset table; the pixel data element has undefined length.
	public static byte[] Image(int rows, int cols, byte[][] fragments, string pi, ushort spp, string syntax)
	{
		var meta = Encode([(0x00020010, "UI", syntax)]);
		var w = new BinaryWriter(new MemoryStream());
		w.Write(new byte[128]);
		w.Write("DICM"u8);
		w.Write(Encode([(0x00020000, "UL", BitConverter.GetBytes(meta.Length))]));
		w.Write(meta);
		w.Write(Encode([(0x00280002, "US", spp), (0x00280004, "CS", pi), (0x00280010, "US", (ushort)rows), (0x00280011, "US", (ushort)cols),
			(0x00280100, "US", (ushort)8), (0x00280101, "US", (ushort)8), (0x00280102, "US", (ushort)7), (0x00280103, "US", (ushort)0)]));
		Tag(w, 0x7FE00010);
		w.Write("OB"u8);
		w.Write((ushort)0);
		w.Write(uint.MaxValue);
		foreach (var fragment in fragments.Prepend([]))
		{
			Tag(w, 0xFFFEE000);
			w.Write(fragment.Length);
			w.Write(fragment);
		}
		Tag(w, 0xFFFEE0DD);
		w.Write(0);
		return ((MemoryStream)w.BaseStream).ToArray();
	}

	static void Tag(BinaryWriter w, uint tag)
	{
		w.Write((ushort)(tag >> 16));
		w.Write((ushort)tag);
	}

	// Short-length elements: text (padded to even length), US, or raw bytes.
	static byte[] Encode((uint Tag, string VR, object Value)[] elements)
	{
		var w = new BinaryWriter(new MemoryStream());
		foreach (var (tag, vr, value) in elements)
		{
			byte[] v = value switch
			{
				string s => Encoding.ASCII.GetBytes(s.Length % 2 == 1 ? s + (vr == "UI" ? "\0" : " ") : s),
				ushort u => BitConverter.GetBytes(u),
				_ => (byte[])value
			};
			Tag(w, tag);
			w.Write(Encoding.ASCII.GetBytes(vr));
			w.Write((ushort)v.Length);
			w.Write(v);
		}
		return ((MemoryStream)w.BaseStream).ToArray();
	}
}
