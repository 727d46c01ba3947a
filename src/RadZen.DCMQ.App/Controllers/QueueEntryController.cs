/*
 * Serves a DICOM queue entry as a JPEG to anyone holding a valid image token. The token's claims
 * name the queue and entry, the manager looks up the entry, and storage supplies the file, which
 * is gunzipped when it ends in ".gz". The file is then parsed, rendered to a bitmap and encoded as
 * JPEG. Any exception on that path returns a bundled placeholder PNG instead.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using RadZen.Common.SecureTokens;
using RadZen.Common.SecureTokens.OptionModels;
using Dicom;
using Dicom.Imaging;
using Dicom.Imaging.Codec;
using SixLabors.ImageSharp;
using Microsoft.Net.Http.Headers;
using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Engine;
using System.IO;
using RadZen.Common.Storage;
using Dicom.IO;
using System;
using System.Threading.Tasks;
using RadZen.Common.Storage.Models;
using RadZen.Common.Storage.Helpers;

namespace RadZen.DCMQ.App.Controllers;

[Route("api/[controller]")]
public class QueueEntryController : Controller
{
    private readonly Microsoft.Extensions.Logging.ILogger<QueueEntryController> logger;
    private readonly QueueEntryManager queueEntryManager;
    private readonly ImageTokenOptions imageTokenOptions;
    private readonly IStorageServiceManager storageServiceManager;
    private readonly ISecureTokenService secureTokenService;

    public QueueEntryController(Microsoft.Extensions.Logging.ILogger<QueueEntryController> logger,
         QueueEntryManager queueEntryManager,
         IOptions<ImageTokenOptions> imageTokenOptions,
         IStorageServiceManager storageServiceManager)
    {
        this.logger = logger;
        this.queueEntryManager = queueEntryManager;
        this.storageServiceManager = storageServiceManager;
        this.imageTokenOptions = imageTokenOptions.Value;
        // The token service is built here from the bound options rather than taken from dependency
        // injection.
        this.secureTokenService = new SecureTokenService(this.imageTokenOptions);
    }
    /// <summary>
    /// Access is decided by the token checked below, not by the caller's identity.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("image/{token}")]
    public async Task<IActionResult> GetImage(string token)
    {
        MemoryStream imageStream;
        try 
        {
            this.secureTokenService.ValidateToken(token);
            // Reads only the two claims used to locate the entry; the indexer lookups below take
            // their values by these exact URIs.
            var claims = this.secureTokenService.ReadToken(token, new string[]
                {
                    "http://dcmq.example/entryid",
                    "http://dcmq.example/queueid"
                });
            var entryId = claims["http://dcmq.example/entryid"];
            var queueId = claims["http://dcmq.example/queueid"];
            // The claim value "orphan" is turned into a null queue id before the lookup.
            var entry = await this.queueEntryManager.GetQueueEntry(queueId == "orphan" ? null : queueId, entryId);
            if(entry == null)
            {
                return NotFound();
            }
            var path = StoragePathHelper.ResolveQueueEntryFilePath(entry);
            // These calls register process-wide implementations that DicomFile and DicomImage use
            // below. They run on every request before any parsing or rendering.
            IOManager.SetImplementation(DesktopIOManager.Instance);
            ImageManager.SetImplementation(ImageSharpImageManager.Instance);
            TranscoderManager.SetImplementation(new Efferent.Native.Codec.NativeTranscoderManager());
            var exists = await storageServiceManager.GetStorageService().ObjectExists(path);
            if (!exists)
            {
                return NotFound();
            }
            imageStream = new MemoryStream();
            StorageObject item = await storageServiceManager.GetStorageService().GetObject(path, null);
            var stream = item.ObjectStream;
            // For a ".gz" path, the compressed source is disposed once DecompressStream returns,
            // and stream then holds the decompressed result.
            if (path.EndsWith(".gz") && item.ObjectStream != null)
            {
                using (var compressedStream = item.ObjectStream)
                {
                    // Decompress the stream
                    stream = await CompressionHelper.DecompressStream(compressedStream);
                }
            }    
            if (stream != null)
            {  
                using (stream)
                {
                    // Rendering applies the dataset's own pixel data and windowing, then
                    // ImageSharp encodes the bitmap as JPEG into imageStream.
                    var dicomFile = await DicomFile.OpenAsync(stream, Dicom.FileReadOption.Default);
                    var dicomImage = new DicomImage(dicomFile.Dataset);
                    using (var img = dicomImage.RenderImage())
                    using (var image = img.AsSharpImage())
                    {
                        image.SaveAsJpeg(imageStream);
                        // Rewinds so the result streams the JPEG from its first byte.
                        imageStream.Seek(0, SeekOrigin.Begin);
                    }
                }
                var contentType = new MediaTypeHeaderValue("image/jpeg");
                // imageStream is not disposed here; FileStreamResult disposes it after writing the
                // response.
                return new FileStreamResult(imageStream, contentType);
            }        
            this.logger.LogWarning("Object stream is missing.");
            return StatusCode(500);
        }
        catch (Exception ex)
        {
            // Every exception in the try block ends here, including token validation failures,
            // missing claims and decode errors. Each of them yields the placeholder PNG with a
            // success status.
            this.logger.LogError(ex, "Unsupported image type.");
            using (var imageFile = new FileStream(
                Path.Combine(Directory.GetCurrentDirectory(), "resources", "unsupported-image-format.png"),
                FileMode.Open
                ))
            {
                // The PNG is copied into memory so the file handle can close when the using block
                // exits, before the response is written.
                imageStream = new MemoryStream();
                await imageFile.CopyToAsync(imageStream);
                imageStream.Seek(0, SeekOrigin.Begin);
                var contentType = new MediaTypeHeaderValue("image/png");
                return new FileStreamResult(imageStream, contentType);
            }
        }       
    }
}
