/*
 * Drives the hosted app over HTTP through the shared AppFactory: the sign-in flow, role-based
 * access to the user and log pages, and the queue-entry image endpoint. Tests sign in with an
 * administrator account they expect to exist after start-up, so they depend on CreateHost having
 * run. The image test writes a gzip-compressed DICOM file into the factory's storage folder and
 * points new entries at it.
 */
using System.Net;
using Dicom;
using Microsoft.Extensions.DependencyInjection;
using RadZen.DCMQ.Engine;
using RadZen.DCMQ.Engine.Services;
using RadZen.DCMQ.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace RadZen.DCMQ.App.Tests;

[Collection("app")]
public class WebAppTests(AppFixture fixture) : IClassFixture<AppFixture>
{
	AppFactory app => fixture.App;
	const string Admin = "admin@dcmq.local", AdminPassword = "Admin#2026";

	[Fact]
	public async Task SignedOutUserIsSentToLogin_WrongPasswordIsRefused_RightOneShowsTheDashboard()
	{
		var client = app.NewClient();
		// The client follows no redirects, so the 302 to the login page is seen directly.
		var home = await client.GetAsync("/");
		Assert.Equal(HttpStatusCode.Redirect, home.StatusCode);
		Assert.StartsWith("http://localhost/Identity/Account/Login", home.Headers.Location!.ToString());

		var wrong = await app.SignIn(client, Admin, "wrong-Password1");
		Assert.Contains("Invalid login attempt", await wrong.Content.ReadAsStringAsync());

		var right = await app.SignIn(client, Admin, AdminPassword);
		// A successful login redirects to the site root, and the client keeps the sign-in cookie,
		// so the next GET returns the dashboard.
		Assert.Equal("/", right.Headers.Location!.ToString());
		var dashboard = await client.GetStringAsync("/");
		foreach (var text in new[] { "RadZen DCMQ Console", "DICOM Server", "E-mail Notifier", "Queues", "Storage Housekeeper", "This service is unlicensed." })
			Assert.Contains(text, dashboard);
	}

	[Fact]
	public async Task UserPagesAreForAdministratorsOnly()
	{
		await app.AddUser("operator@dcmq.local", "Operator#2026", "Operator");
		var admin = app.NewClient();
		await app.SignIn(admin, Admin, AdminPassword);
		Assert.Contains("operator@dcmq.local", await admin.GetStringAsync("/users"));

		// The log file is written into the application's log folder before the page is fetched;
		// the administrator's page must list its name.
		var logFile = Path.Combine(RadZen.Common.StartUp.ApplicationProgramBase.LogFolder, "service-20261213.log");
		Directory.CreateDirectory(Path.GetDirectoryName(logFile)!);
		File.WriteAllText(logFile, "a log line");
		Assert.Contains("service-20261213.log", await admin.GetStringAsync("/viewlogs"));

		var op = app.NewClient();
		await app.SignIn(op, "operator@dcmq.local", "Operator#2026");
		// The operator is signed in but lacks the Administrator role, so both pages must show the
		// not-authorized text.
		Assert.Contains("not authorized", await op.GetStringAsync("/users"));
		Assert.Contains("not authorized", await op.GetStringAsync("/viewlogs"));
	}

	/// <summary>
	/// Each request uses a fresh client with no cookie, so the token alone decides the response.
	/// </summary>
	async Task<(HttpStatusCode, string?, byte[])> GetImage(string token)
	{
		var response = await app.NewClient().GetAsync("/api/queueentry/image/" + token);
		return (response.StatusCode, response.Content.Headers.ContentType?.MediaType, await response.Content.ReadAsByteArrayAsync());
	}

	[Fact]
	public async Task ImagePreviewRendersTheStoredFile_PlaceholderForBadTokens_NotFoundForUnknownEntriesAndFiles()
	{
		var engine = app.Services.GetRequiredService<IDCMQEngine>();
		var entries = app.Services.GetRequiredService<QueueEntryManager>();
		var queue = await engine.ReconfigureQueue(new QueueDefinitionModel { Name = "Preview", RemoteAETitle = "PACS", RemoteHost = "localhost" });

		// A JPEG baseline frame decoded by the native codecs, stored gzip-compressed.
		using var source = new Image<Rgb24>(8, 6, new Rgb24(200, 40, 40));
		var jpeg = new MemoryStream();
		source.SaveAsJpeg(jpeg);
		// Rows come before columns, so 6 and 8 describe the 8-by-6 source frame.
		var file = DicomTestFiles.Image(6, 8, new[] { jpeg.ToArray() }, pi: "YBR_FULL_422", spp: 3, syntax: DicomTransferSyntax.JPEGProcess1.UID);
		using (var gz = new System.IO.Compression.GZipStream(File.Create(Path.Combine(app.Storage, "a.dcm.gz")), System.IO.Compression.CompressionLevel.Fastest))
			gz.Write(file);
		// FilePath is relative to the storage root. The second entry names a file that is never
		// written, which gives the missing-file case.
		var stored = app.WithDb(db => db.Add(new QueueEntryModel { QueueID = queue.QueueID, FilePath = "a.dcm.gz" }).Entity.QueueEntryID);
		var missing = app.WithDb(db => db.Add(new QueueEntryModel { QueueID = queue.QueueID, FilePath = "gone.dcm" }).Entity.QueueEntryID);

		var (status, type, body) = await GetImage(entries.GetImageToken(queue.QueueID!, stored).Token);
		Assert.Equal((HttpStatusCode.OK, "image/jpeg"), (status, type));
		using (var image = Image.Load<Rgb24>(body))
		{
			Assert.Equal((8, 6), (image.Width, image.Height));
			// JPEG is lossy, so the centre pixel is checked only within a band around the source's
			// red of 200 and green of 40.
			Assert.InRange(image[4, 3].R, 170, 230);
			Assert.InRange(image[4, 3].G, 10, 70);
		}

		var token = entries.GetImageToken(queue.QueueID!, stored).Token;
		(status, type, _) = await GetImage(token[..^4] + (token[^4] == 'A' ? "BBBB" : "AAAA"));
		Assert.Equal((HttpStatusCode.OK, "image/png"), (status, type));

		(status, _, _) = await GetImage(entries.GetImageToken(queue.QueueID!, Guid.NewGuid().ToString()).Token);
		Assert.Equal(HttpStatusCode.NotFound, status);
		(status, _, _) = await GetImage(entries.GetImageToken(queue.QueueID!, missing).Token);
		Assert.Equal(HttpStatusCode.NotFound, status);
	}
}
