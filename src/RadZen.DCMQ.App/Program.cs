/*
 * Chooses one of three paths from the command line: a one-off database migration, a service
 * control action, or running the DCMQ host. Settings are preprocessed first, and a failure there
 * is only logged as a warning so startup continues. When the migrate verb parses, the migration
 * runs and Main returns without starting anything else. Otherwise, if service control options are
 * present, the service identity is set and the control action runs; if not, the host is built with
 * Startup and the application, engine and identity services, and the databases are initialised
 * before launch.
 */
using CommandLine;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RadZen.Common.StartUp;
using RadZen.DCMQ.Database;
using RadZen.DCMQ.Database.Services;
using RadZen.DCMQ.Engine;
using RadZen.Identity.Core;

namespace RadZen.DCMQ.App;

class Program : ApplicationProgramBase
{
    static async Task Main(string[] args)
    {
        SetCurrentDirectory();

        try
        {
            PreprocessApplicationSettings();
        }
        catch (Exception exc)
        {
            ServiceLogger.Warning(exc, "Failed to pre-process application settings.");
        }

        try
        {
            ParserResult<object>? result = ParseCommandLine(args, typeof(MigrateOptions));
            // WithParsed only invokes its callback when parsing yields MigrateOptions, so this
            // flag is how Main learns afterwards that the migrate verb was used.
            bool isMigrateCommand = false;

            result.WithParsed<MigrateOptions>(options =>
            {
                isMigrateCommand = true;

                if (options.Db == "app")
                {
                    MigrateDatabaseTypeTask task = new(
                        ServiceLogger, options.FromType, options.FromConnectionString, options.ToType, options.ToConnectionString);

                    task.MigrateApplicationDb();
                }

                ServiceLogger.Information("Migration complete. Be sure to update appsettings.json and/or Docker Compose file environment variables.");
            });

            if (isMigrateCommand)
            {
                // Returning here keeps a migration run from going on to start the service.
                return;
            }

            // The name, display name and description must be set before the control action runs,
            // which then ends the process path.
            if (ApplicationServiceControlOptions != null)
            {
                ServiceName = "RadZen.DCMQ";
                ServiceDisplayName = "RadZen DCMQ";
                ServiceDescription = "DICOM image transmission service.";
                ExecuteServiceControlAction();
                return;
            }

            try
            {
                ServiceLogger.Information("RadZen DCMQ service starting.");

                await Run<IDCMQEngine, Startup>(
                    args,
                    (configuration, services) =>
                    {
                        services.AddApplicationDatabaseServices(configuration, LoggerFactory);
                        services.AddApplicationEngineServices(configuration);
                        services.AddApplicationSharedServices(configuration);
                        services.AddSingleton<Identity.Core.Services.EmailEventHandler<string>>();
                    },
                    async host =>
                    {
                        try
                        {
                            // Resolving the handler here creates the singleton before the host
                            // starts, rather than on first use.
                            host.Services.GetRequiredService<Identity.Core.Services.EmailEventHandler<string>>();
                            // The application database is initialised before the identity
                            // database.
                            host.InitializeApplicationDatabase();
                            await host.InitializeIdentityDb<IdentityDbContext, IdentityUser, IdentityRole>();
                        }
                        catch (Exception exc)
                        {
                            ServiceLogger.Error(exc, "Application pre-launch failed.");
                            // Rethrowing stops the launch, and the error is then logged again by
                            // the catch around Run.
                            throw;
                        }
                    });
            }
            catch (OperationCanceledException)
            {
                ServiceLogger.Information("Service terminated.");
            }
            catch (Exception exc)
            {
                ServiceLogger.Error(exc, "An error occurred whilst running the service.");
            }
        }
        catch (OperationCanceledException)
        {
            ServiceLogger.Information("Service terminated.");
        }
        catch (Exception exc)
        {
            ServiceLogger.Error(exc, "An unhandled error occurred.");
        }
    }

    /// <summary>
    /// EF Core design-time tools look for CreateHostBuilder; it uses EFCoreDesignTimeStartup, which
    /// registers only the database contexts.
    /// </summary>
    public static IHostBuilder CreateHostBuilder(string[] args) =>
       Host.CreateDefaultBuilder(args)
          .ConfigureWebHostDefaults(webBuilder =>
          {
              webBuilder.UseStartup<EFCoreDesignTimeStartup>();
          });
}
