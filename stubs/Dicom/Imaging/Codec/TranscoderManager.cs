// Stand-in for the DICOM toolkit's codec registry: the transcoder manager that decodes compressed pixel data.
namespace Dicom.Imaging.Codec;

/// <summary>What a codec needs to know of the frame it decodes.</summary>
public record DicomFrameInfo(int Width, int Height, int SamplesPerPixel, int BitsAllocated, int BitsStored, int PixelRepresentation, string PhotometricInterpretation);

/// <summary>Decodes one compressed frame into native pixel bytes: samples interleaved, little endian, BitsAllocated wide.</summary>
public interface IDicomCodec
{
	DicomTransferSyntax TransferSyntax { get; }

	byte[] DecodeFrame(byte[] frame, DicomFrameInfo info);
}

public class DicomCodecException : Exception
{
	public DicomCodecException(string message) : base(message) { }
}

/// <summary>Holds the codecs by transfer syntax; the process-wide implementation is set with SetImplementation.</summary>
public class TranscoderManager
{
	private static TranscoderManager implementation = new();

	protected Dictionary<DicomTransferSyntax, IDicomCodec> Codecs { get; } = new();

	public static void SetImplementation(TranscoderManager manager) => implementation = manager;

	public static IDicomCodec GetCodec(DicomTransferSyntax syntax) =>
		implementation.Codecs.TryGetValue(syntax, out var codec) ? codec : throw new DicomCodecException($"No codec registered for transfer syntax {syntax.UID}");
}
