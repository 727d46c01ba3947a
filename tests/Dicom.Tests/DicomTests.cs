using Dicom;
using Dicom.Imaging;
using Dicom.Imaging.Codec;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;
using static DicomTestFiles;

public class DicomTests
{
	static Rgb24[] Render(byte[] file)
	{
		ImageManager.SetImplementation(ImageSharpImageManager.Instance);
		var f = DicomFile.OpenAsync(new MemoryStream(file), FileReadOption.Default).Result;
		using var img = new DicomImage(f.Dataset).RenderImage();
		using var im = (Image<Rgb24>)img.AsSharpImage();
		var px = new Rgb24[im.Width * im.Height];
		im.CopyPixelDataTo(px);
		return px;
	}

	static byte[] Grey(byte[] file) => Render(file).Select(p => p.R).ToArray();

	[Theory, InlineData(Implicit), InlineData(Explicit)]
	public void ReadsBothVRsAndSkipsSequences(string syntax)
	{
		(uint, string, object)[] inner = [(0x00280011, "US", (ushort)7)];
		(uint, string, object)[] item = [(0x00081150, "UI", "1.2.3"), (0x00081199, "SQ", new[] { inner }), (0x00280010, "US", (ushort)9)];
		var file = Image(1, 3, new byte[] { 10, 60, 110 }, syntax: syntax, extra: (0x00081140, "SQ", new[] { item, item }));
		Assert.Equal(new byte[] { 0, 128, 255 }, Grey(file));
	}

	[Fact]
	public void AppliesRescaleThenFirstWindowValue()
	{
		var file = Image(1, 4, Words(0, 100, 200, 300), 16, extra: [(0x00281050, "DS", "200\\50"), (0x00281051, "DS", "401\\10"),
			(0x00281052, "DS", "-100"), (0x00281053, "DS", "2")]);
		Assert.Equal(new byte[] { 0, 64, 192, 255 }, Grey(file));
	}

	[Theory, InlineData("MONOCHROME2", 0, 255), InlineData("MONOCHROME1", 255, 0)]
	public void MasksSignedPixelsAndInvertsMonochrome1(string pi, int first, int last)
	{
		// 12 bits stored, signed: 0xF800 is -2048, 0x07FF is 2047
		var file = Image(1, 2, Words(0xF800, 0x07FF), 16, pi, extra: [(0x00280101, "US", (ushort)12), (0x00280102, "US", (ushort)11), (0x00280103, "US", (ushort)1)]);
		Assert.Equal(new[] { (byte)first, (byte)last }, Grey(file));
	}

	[Theory, InlineData(0, new byte[] { 255, 0, 0, 0, 255, 0 }), InlineData(1, new byte[] { 255, 0, 0, 255, 0, 0 })]
	public void RendersRgbInterleavedAndPlanar(int planar, byte[] data)
	{
		var px = Render(Image(1, 2, data, pi: "RGB", spp: 3, extra: (0x00280006, "US", (ushort)planar)));
		Assert.Equal([new Rgb24(255, 0, 0), new Rgb24(0, 255, 0)], px);
	}

	class Identity : IDicomCodec
	{
		public DicomTransferSyntax TransferSyntax => DicomTransferSyntax.JPEGProcess1;
		public byte[] DecodeFrame(byte[] frame, DicomFrameInfo info) => frame;
	}

	class Fake : TranscoderManager
	{
		public Fake() => Codecs[DicomTransferSyntax.JPEGProcess1] = new Identity();
	}

	[Fact]
	public void DecodesFirstFrameFragmentsThroughTheCodec()
	{
		TranscoderManager.SetImplementation(new Fake());
		byte[][] frags = [[0, 85], [170, 255]];
		Assert.Equal(new byte[] { 0, 85, 170, 255 }, Grey(Image(2, 2, frags, syntax: DicomTransferSyntax.JPEGProcess1.UID)));
		Assert.ThrowsAny<Exception>(() => Render(Image(2, 2, frags, syntax: DicomTransferSyntax.JPEG2000Lossless.UID)));
	}

	[Fact]
	public async Task RejectsMalformedFiles()
	{
		foreach (var bad in new[] { new byte[200], Image(1, 2, new byte[2])[..^1] })
			await Assert.ThrowsAnyAsync<Exception>(() => DicomFile.OpenAsync(new MemoryStream(bad), FileReadOption.Default));
	}
}
