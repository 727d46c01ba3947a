// Stand-in for the DICOM toolkit: the IO manager holding the platform's IO implementation.
namespace Dicom.IO;

public abstract class IOManager
{
	internal static IOManager Implementation { get; private set; }

	public static void SetImplementation(IOManager manager) => Implementation = manager;
}

public sealed class DesktopIOManager : IOManager
{
	public static readonly DesktopIOManager Instance = new();
}
