// Stand-in for the RadZen.Common start-up library: the program base (directories, logging, command line, host run).
using CommandLine;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using System.Text.RegularExpressions;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;

namespace RadZen.Common.StartUp;

public interface IServiceEngine
{
	Task StartAsync(CancellationToken cancellationToken);
}

// Plain stand-in for the operating system's service manager options.
public class ServiceControlOptions
{
	[Option("install")] public bool Install { get; set; }
	[Option("uninstall")] public bool Uninstall { get; set; }
	[Option("start")] public bool Start { get; set; }
	[Option("stop")] public bool Stop { get; set; }
	public IEnumerable<string> Actions => new[] { ("install", Install), ("uninstall", Uninstall), ("start", Start), ("stop", Stop) }.Where(a => a.Item2).Select(a => a.Item1);
}

public abstract class ApplicationProgramBase
{
	static Serilog.ILogger? serviceLogger;
	static Microsoft.Extensions.Logging.ILoggerFactory? loggerFactory;

	public static string LogFolder => Path.Combine(Directory.GetCurrentDirectory(), "logs");

	public static Serilog.ILogger ServiceLogger => serviceLogger ??= Log.Logger = new LoggerConfiguration()
		.MinimumLevel.Information()
		.MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
		.WriteTo.Console()
		.WriteTo.File(Path.Combine(LogFolder, "service-.log"), rollingInterval: RollingInterval.Day, shared: true)
		.CreateLogger();

	public static Microsoft.Extensions.Logging.ILoggerFactory LoggerFactory => loggerFactory ??= new SerilogLoggerFactory(ServiceLogger);

	public static ServiceControlOptions? ApplicationServiceControlOptions { get; protected set; }
	public static string ServiceName { get; set; } = "";
	public static string ServiceDisplayName { get; set; } = "";
	public static string ServiceDescription { get; set; } = "";

	// Resources, data and logs are relative to the current directory: use the build output only when it holds the settings.
	protected static void SetCurrentDirectory()
	{
		if (File.Exists(Path.Combine(AppContext.BaseDirectory, "appsettings.json")))
			Directory.SetCurrentDirectory(AppContext.BaseDirectory);
	}

	protected static void PreprocessApplicationSettings()
	{
		foreach (var dir in new[] { "data/db", "data/storage", "logs" })
			Directory.CreateDirectory(dir);
	}

	protected static ParserResult<object> ParseCommandLine(string[] args, params Type[] verbs)
	{
		var isVerb = args.Length > 0 && !args[0].StartsWith('-');
		using var control = new Parser(s => { s.HelpWriter = null; s.IgnoreUnknownArguments = true; });
		if (!isVerb)
			control.ParseArguments<ServiceControlOptions>(args).WithParsed(o => ApplicationServiceControlOptions = o.Actions.Any() ? o : null);
		using var parser = new Parser(s => { s.HelpWriter = isVerb ? Console.Error : null; s.IgnoreUnknownArguments = !isVerb; });
		// Options without a long name are named after their property: accept the kebab-case form too (--to-connection-string).
		var result = parser.ParseArguments(isVerb ? args.Select(a => Regex.Replace(a, "^--[^=]*", m => m.Value[..2] + m.Value[2..].Replace("-", ""))) : args, verbs);
		// A verb that does not parse has had its help written: end here instead of starting the service.
		return isVerb ? result.WithNotParsed(_ => Environment.Exit(1)) : result;
	}

	protected static void ExecuteServiceControlAction()
	{
		foreach (var action in ApplicationServiceControlOptions?.Actions ?? [])
			Console.WriteLine($"Service manager stand-in: would {action} service '{ServiceName}' (display name '{ServiceDisplayName}', description '{ServiceDescription}'). Nothing was changed.");
	}

	protected static async Task Run<TEngine, TStartup>(string[] args, Action<IConfiguration, IServiceCollection> registerServices, Func<IHost, Task> preLaunch)
		where TEngine : IServiceEngine where TStartup : class
	{
		using var host = Host.CreateDefaultBuilder(args)
			.UseSerilog(ServiceLogger)
			.ConfigureWebHostDefaults(web => web.UseStaticWebAssets().UseStartup<TStartup>())
			.ConfigureServices((context, services) => registerServices(context.Configuration, services))
			.Build();
		await preLaunch(host);
		var stopping = host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping;
		await host.Services.GetRequiredService<TEngine>().StartAsync(stopping);
		await host.RunAsync();
	}
}
