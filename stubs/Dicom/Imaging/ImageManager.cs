// Stand-in for the DICOM toolkit: the image manager that turns rendered RGB pixels into images, and its ImageSharp implementation.
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Dicom.Imaging;

public interface IImage : IDisposable
{
	Image AsSharpImage();
}

public abstract class ImageManager
{
	static ImageManager implementation;

	public static void SetImplementation(ImageManager manager) => implementation = manager;

	internal static IImage Create(int width, int height, byte[] rgb) =>
		(implementation ?? throw new InvalidOperationException("No image manager set")).CreateImage(width, height, rgb);

	protected abstract IImage CreateImage(int width, int height, byte[] rgb);
}

public sealed class ImageSharpImageManager : ImageManager
{
	public static readonly ImageSharpImageManager Instance = new();

	protected override IImage CreateImage(int width, int height, byte[] rgb) => new SharpImage(Image.LoadPixelData<Rgb24>(rgb, width, height));

	sealed class SharpImage(Image<Rgb24> image) : IImage
	{
		public Image AsSharpImage() => image.Clone();

		public void Dispose() => image.Dispose();
	}
}
