// Stand-in for the DICOM toolkit: reading DICOM Part 10 files (implicit/explicit VR little endian, encapsulated pixel data).
using System.Buffers.Binary;
using System.Globalization;
using System.Text;

namespace Dicom;

public enum FileReadOption { Default }

public class DicomFile
{
	public DicomDataset Dataset { get; private init; }

	/// <summary>
	/// Unlike the toolkit, this stub ignores the read option, keeps no file meta information on the
	/// result, and reads every transfer syntax other than implicit VR little endian as explicit VR
	/// little endian, with no big endian or deflate handling.
	/// </summary>
	public static async Task<DicomFile> OpenAsync(Stream stream, FileReadOption option = FileReadOption.Default)
	{
		var ms = new MemoryStream();
		await stream.CopyToAsync(ms);
		var b = ms.ToArray();
		if (b.Length < 132 || Encoding.ASCII.GetString(b, 128, 4) != "DICM")
			throw new InvalidDataException("Not a DICOM Part 10 file");
		var meta = new DicomDataset(DicomTransferSyntax.ExplicitVRLittleEndian);
		int pos = DicomDataset.Read(b, 132, true, meta, g => g == 2);
		var ds = new DicomDataset(new(meta.GetString(0x00020010) ?? throw new InvalidDataException("No transfer syntax")));
		DicomDataset.Read(b, pos, ds.InternalTransferSyntax != DicomTransferSyntax.ImplicitVRLittleEndian, ds, _ => true);
		return new DicomFile { Dataset = ds };
	}
}

public class DicomDataset
{
	const uint Undefined = 0xFFFFFFFF, PixelData = 0x7FE00010;
	static readonly HashSet<string> LongVRs = ["OB", "OD", "OF", "OL", "OV", "OW", "SQ", "SV", "UC", "UN", "UR", "UT", "UV"];
	readonly Dictionary<uint, byte[]> values = new();
	List<byte[]> pixelItems;

	public DicomTransferSyntax InternalTransferSyntax { get; }

	internal DicomDataset(DicomTransferSyntax syntax) => InternalTransferSyntax = syntax;

	static uint Tag(byte[] b, int pos) => (uint)BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(pos)) << 16 | BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(pos + 2));

	// Reads elements into ds (null: skipped) while more(group) holds, up to an item delimiter; returns the position after.
	internal static int Read(byte[] b, int pos, bool expl, DicomDataset ds, Func<int, bool> more)
	{
		while (pos < b.Length && more((int)(Tag(b, pos) >> 16)))
		{
			uint tag = Tag(b, pos), len;
			if (tag == 0xFFFEE00D) return pos + 8;
			string vr = expl ? Encoding.ASCII.GetString(b, pos + 4, 2) : null;
			if (vr != null && !LongVRs.Contains(vr)) { len = BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(pos + 6)); pos += 8; }
			else { len = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pos + (expl ? 8 : 4))); pos += expl ? 12 : 8; }
			if (len == Undefined)
			{
				// Unlike the toolkit, which parses sequences into items, this stub discards the
				// items of an undefined-length sequence and keeps a defined-length sequence only
				// as raw bytes; only pixel data fragments are kept as items.
				var items = tag == PixelData && ds != null ? new List<byte[]>() : null;
				pos = Items(b, pos, expl && vr != "UN", items);
				if (items != null) ds.pixelItems = items;
			}
			else
			{
				var v = b.AsSpan(pos, checked((int)len)).ToArray();
				if (ds != null) ds.values[tag] = v;
				pos += v.Length;
			}
		}
		return pos;
	}

	// Walks the items of a sequence or of encapsulated pixel data up to the sequence delimiter.
	static int Items(byte[] b, int pos, bool expl, List<byte[]> items)
	{
		for (;;)
		{
			uint tag = Tag(b, pos), len = BinaryPrimitives.ReadUInt32LittleEndian(b.AsSpan(pos + 4));
			pos += 8;
			if (tag == 0xFFFEE0DD) return pos;
			if (tag != 0xFFFEE000) throw new InvalidDataException($"Unexpected tag {tag:X8} in a sequence");
			if (len == Undefined) pos = Read(b, pos, expl, null, _ => true);
			else
			{
				var v = b.AsSpan(pos, checked((int)len)).ToArray();
				items?.Add(v);
				pos += v.Length;
			}
		}
	}

	internal byte[] Get(uint tag) => values.GetValueOrDefault(tag);

	internal int GetInt(uint tag, int def) => values.TryGetValue(tag, out var v) && v.Length >= 2 ? BinaryPrimitives.ReadUInt16LittleEndian(v) : def;

	internal string GetString(uint tag) => values.TryGetValue(tag, out var v) ? Encoding.ASCII.GetString(v).Trim(' ', '\0') : null;

	internal double? GetDouble(uint tag) =>
		double.TryParse(GetString(tag)?.Split('\\')[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

	// The first frame of encapsulated pixel data: the fragments the Basic Offset Table gives it, else one fragment per frame, else all.
	internal byte[] FirstFrame()
	{
		if (pixelItems == null || pixelItems.Count < 2) throw new InvalidDataException("No encapsulated pixel data");
		var bot = pixelItems[0];
		var frags = pixelItems.Skip(1).ToList();
		int n = frags.Count;
		if (bot.Length >= 8)
		{
			uint end = BinaryPrimitives.ReadUInt32LittleEndian(bot.AsSpan(4)), off = 0;
			for (n = 0; n < frags.Count && off < end; n++) off += (uint)frags[n].Length + 8;
		}
		else if (int.TryParse(GetString(0x00280008), out var frames) && frames > 1 && frames == n) n = 1;
		return frags.Take(n).SelectMany(f => f).ToArray();
	}
}
