// Stand-in for the DICOM toolkit's transfer syntax type.
namespace Dicom;

public sealed record DicomTransferSyntax(string UID)
{
	public static readonly DicomTransferSyntax ImplicitVRLittleEndian = new("1.2.840.10008.1.2");
	public static readonly DicomTransferSyntax ExplicitVRLittleEndian = new("1.2.840.10008.1.2.1");
	public static readonly DicomTransferSyntax JPEGProcess1 = new("1.2.840.10008.1.2.4.50");
	public static readonly DicomTransferSyntax JPEGProcess2_4 = new("1.2.840.10008.1.2.4.51");
	public static readonly DicomTransferSyntax JPEGProcess14SV1 = new("1.2.840.10008.1.2.4.70");
	public static readonly DicomTransferSyntax JPEGLSLossless = new("1.2.840.10008.1.2.4.80");
	public static readonly DicomTransferSyntax JPEGLSNearLossless = new("1.2.840.10008.1.2.4.81");
	public static readonly DicomTransferSyntax JPEG2000Lossless = new("1.2.840.10008.1.2.4.90");
	public static readonly DicomTransferSyntax JPEG2000Lossy = new("1.2.840.10008.1.2.4.91");

	/// <summary>
	/// Unlike the toolkit, this stub counts any UID besides these two, such as big endian or
	/// deflated syntaxes, as encapsulated.
	/// </summary>
	public bool IsEncapsulated => this != ImplicitVRLittleEndian && this != ExplicitVRLittleEndian;
}
