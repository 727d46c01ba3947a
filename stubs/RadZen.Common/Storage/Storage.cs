// Stand-in for the RadZen.Common.Storage library: object storage over a local folder (setting Storage:RootPath).
using System.IO.Compression;
using RadZen.Common.Storage.Models;

namespace RadZen.Common.Storage
{
	public interface IStorageServiceManager
	{
		IStorageService GetStorageService();
	}

	public interface IStorageService
	{
		Task<bool> ObjectExists(string path);
		Task<StorageObject> GetObject(string path, string? version);
	}

	public class StorageServiceManager(IConfiguration configuration) : IStorageServiceManager
	{
		public static string RootPath(IConfiguration configuration) =>
			Path.TrimEndingDirectorySeparator(Path.GetFullPath(configuration["Storage:RootPath"] ?? "data/storage")) + Path.DirectorySeparatorChar;

		public IStorageService GetStorageService() => new LocalStorageService(RootPath(configuration));
	}

	class LocalStorageService(string root) : IStorageService
	{
		string FullPath(string path)
		{
			var full = Path.GetFullPath(Path.Combine(root, path));
			return full.StartsWith(root) ? full : throw new UnauthorizedAccessException($"Outside the storage folder: {path}");
		}

		public Task<bool> ObjectExists(string path) => Task.FromResult(File.Exists(FullPath(path)));

		public Task<StorageObject> GetObject(string path, string? version) =>
			Task.FromResult(new StorageObject { ObjectStream = File.OpenRead(FullPath(path)) });
	}
}

namespace RadZen.Common.Storage.Models
{
	public class StorageObject
	{
		public Stream? ObjectStream { get; set; }
	}

	public interface IStoredFile
	{
		string? FilePath { get; }
	}
}

namespace RadZen.Common.Storage.Helpers
{
	public static class StoragePathHelper
	{
		// FilePath is relative to the storage root; an entry without one resolves to no file.
		public static string ResolveQueueEntryFilePath(IStoredFile entry) => (entry.FilePath ?? "").Replace('\\', '/').TrimStart('/');
	}

	public static class CompressionHelper
	{
		public static async Task<Stream> DecompressStream(Stream stream)
		{
			var result = new MemoryStream();
			using (var gzip = new GZipStream(stream, CompressionMode.Decompress, true))
				await gzip.CopyToAsync(result);
			result.Position = 0;
			return result;
		}
	}
}
