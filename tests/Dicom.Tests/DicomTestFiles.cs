// Writes DICOM Part 10 test files: explicit or implicit VR little endian, sequences, native or encapsulated pixel data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

public static class DicomTestFiles
{
	public const string Implicit = "1.2.840.10008.1.2", Explicit = "1.2.840.10008.1.2.1";

	// Values: string (text), ushort (US), byte[] (raw), byte[][] (encapsulated fragments after an empty offset table),
	// (uint, string, object)[][] (SQ items); sequences and items are written with undefined length.
	public static byte[] Write(string syntax, IEnumerable<(uint Tag, string VR, object Value)> elements)
	{
		var ms = new MemoryStream();
		ms.Write(new byte[128]);
		ms.Write("DICM"u8);
		var meta = Encode(true, [(0x00020010, "UI", syntax)]);
		ms.Write(Encode(true, [(0x00020000, "UL", BitConverter.GetBytes(meta.Length))]));
		ms.Write(meta);
		ms.Write(Encode(syntax != Implicit, elements));
		return ms.ToArray();
	}

	// A single-frame image; extra elements (rescale, window, signed, planar...) are added or replace the defaults by tag.
	public static byte[] Image(int rows, int cols, object pixels, int bits = 8, string pi = "MONOCHROME2", ushort spp = 1,
		string syntax = Explicit, params (uint Tag, string VR, object Value)[] extra)
	{
		var els = new Dictionary<uint, (uint, string, object)>();
		foreach (var e in new (uint Tag, string VR, object Value)[] { (0x00280002, "US", spp), (0x00280004, "CS", pi),
			(0x00280010, "US", (ushort)rows), (0x00280011, "US", (ushort)cols), (0x00280100, "US", (ushort)bits),
			(0x00280101, "US", (ushort)bits), (0x00280102, "US", (ushort)(bits - 1)), (0x00280103, "US", (ushort)0),
			(0x7FE00010, bits > 8 && pixels is byte[] ? "OW" : "OB", pixels) }.Concat(extra))
			els[e.Tag] = e;
		return Write(syntax, els.Values);
	}

	// 16-bit little-endian words.
	public static byte[] Words(params int[] values) => values.SelectMany(v => BitConverter.GetBytes((ushort)v)).ToArray();

	static byte[] Encode(bool expl, IEnumerable<(uint Tag, string VR, object Value)> elements)
	{
		var w = new BinaryWriter(new MemoryStream());
		void T(uint tag, uint len) { w.Write((ushort)(tag >> 16)); w.Write((ushort)tag); w.Write(len); }
		foreach (var (tag, vr, value) in elements.OrderBy(e => e.Tag))
		{
			byte[] v = value switch
			{
				string s => Encoding.ASCII.GetBytes(s.Length % 2 == 1 ? s + (vr == "UI" ? "\0" : " ") : s),
				ushort u => BitConverter.GetBytes(u),
				byte[] b => b.Length % 2 == 1 ? [.. b, 0] : b,
				_ => null
			};
			uint len = v == null ? uint.MaxValue : (uint)v.Length;
			if (!expl) T(tag, len);
			else
			{
				w.Write((ushort)(tag >> 16)); w.Write((ushort)tag); w.Write(Encoding.ASCII.GetBytes(vr));
				if (vr is "OB" or "OW" or "SQ" or "UN" or "UT") { w.Write((ushort)0); w.Write(len); } else w.Write((ushort)len);
			}
			if (v != null) { w.Write(v); continue; }
			if (value is byte[][] frags)
				foreach (var f in frags.Prepend([])) { T(0xFFFEE000, (uint)f.Length); w.Write(f); }
			else
				foreach (var item in ((uint, string, object)[][])value) { T(0xFFFEE000, uint.MaxValue); w.Write(Encode(expl, item)); T(0xFFFEE00D, 0); }
			T(0xFFFEE0DD, 0);
		}
		return ((MemoryStream)w.BaseStream).ToArray();
	}
}
