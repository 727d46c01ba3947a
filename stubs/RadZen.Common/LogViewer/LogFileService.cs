// Stand-in for the RadZen.Common.LogViewer library: the service log files written by ApplicationProgramBase.ServiceLogger.
using RadZen.Common.StartUp;

namespace RadZen.Common.LogViewer.Services;

public interface ILogFileService
{
	string[] ListLogFiles();
	Task<string> ReadLogFile(string name);
}

public class LogFileService : ILogFileService
{
	public string[] ListLogFiles() => Directory.Exists(ApplicationProgramBase.LogFolder)
		? Directory.GetFiles(ApplicationProgramBase.LogFolder, "*.log").Select(f => Path.GetFileName(f)!).OrderDescending().ToArray()
		: [];

	// The logger keeps the file open, so it is read with shared access; only names inside the log folder are read.
	public async Task<string> ReadLogFile(string name)
	{
		using var reader = new StreamReader(new FileStream(Path.Combine(ApplicationProgramBase.LogFolder, Path.GetFileName(name)),
			FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
		return await reader.ReadToEndAsync();
	}
}
