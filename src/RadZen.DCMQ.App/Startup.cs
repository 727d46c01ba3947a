/*
 * Sets up the web side of the service. ConfigureServices binds the CORS, bearer token, image token
 * and log file token sections to options and registers Razor Pages, server-side Blazor,
 * controllers with Newtonsoft JSON, the identity stack, authorisation policies and token handlers.
 * Configure then builds the request pipeline in a fixed order and maps identity, controllers, the
 * Blazor hub and a fallback page.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.NewtonsoftJson;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

using Outrage.Common.Middleware.Tokens;
using Outrage.Common.Models.OptionModels;
using Outrage.Common.StartUp;

using RadZen.Common.LogViewer.Services;
using RadZen.Common.SecureTokens.OptionModels;

using RadZen.DCMQ.App.Policies;
using RadZen.Identity.Core;
using RadZen.Identity.Core.Services;
using RadZen.Identity.UI;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;

namespace RadZen.DCMQ.App;

internal class Startup
{
    public Startup(IConfiguration config)
    {
        Configuration = config;
    }

    public IConfiguration Configuration { get; }

    // This method gets called by the runtime. Use this method to add services to the container.
    public void ConfigureServices(IServiceCollection services)
    {
        // The bound CorsOptions are read back in Configure through IOptions to set up CORS.
        services.Configure<CorsOptions>(Configuration.GetSection("CORS"));
        services.Configure<BearerTokenOptions>(Configuration.GetSection("Authentication:BearerToken"));
        services.Configure<ImageTokenOptions>(Configuration.GetSection("ImageToken"));
        services.Configure<LogFileTokenOptions>(Configuration.GetSection("LogFileToken"));

        services.AddCors();
        services.AddRazorPages();
        services.AddServerSideBlazor();
        services.AddControllers().AddNewtonsoftJson();

        services.AddRadzenIdentity(Configuration);
        services.AddRadzenIdentityDb(Configuration);
        services.AddRadzenIdentityUI(Configuration);
        services.AddRadzenAuthentication(Configuration);

        services.AddAuthorization(options =>
        {
            options.AddApplicationAuthorizationPolicies();
        });

        services.AddHttpClient();
        // HttpClient is also registered directly as a scoped service, alongside the factory from
        // AddHttpClient.
        services.AddScoped<HttpClient>();

        services.AddHttpContextAccessor();
        services.AddScoped<HttpContextAccessor>();

        // Both token handlers are transient, so each resolution gets a new instance.
        services.AddTransient<IGenerationHandler, JwtBearerGenerationHandler>();
        services.AddTransient<ITokenClaimHandler, AdminTokenClaimHandler>();

        services.AddScoped<ILogFileService, LogFileService>();
    }

    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILogger<Startup> logger, IOptions<CorsOptions> corsOptions, IHostApplicationLifetime applicationLifetime)
    {
        // UseDefaultFiles only rewrites a directory request to its default file, so it must come
        // before UseStaticFiles, which serves it.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        app.UseRouting();

        // CORS is applied after routing and before authentication and authorisation, the order
        // ASP.NET Core needs for endpoint-aware CORS.
        ConfigurationHelper.ConfigureCORS(logger, app, corsOptions.Value);
        app.UseAuthentication();
        app.UseAuthorization();

        app.UseEndpoints(endpoints =>
        {
            endpoints.MapIdentityArea();
            endpoints.MapControllers();
            endpoints.MapBlazorHub();
            // Requests matching no other endpoint fall back to the _Host page, leaving the Blazor
            // app to handle its own routes.
            endpoints.MapFallbackToPage("/_Host");
        });
    }
}
