using System;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RadZen.DCMQ.Database.Services;

namespace RadZen.DCMQ.App;

public class EFCoreDesignTimeStartup
{
    public EFCoreDesignTimeStartup(IConfiguration configuration)
    {
        Configuration = configuration;
    }

    public IConfiguration Configuration { get; }

    // This method gets called by the runtime. Use this method to add services to the container.
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddDbContext<ApplicationDbContext>();

        IConfigurationSection identityConfig = Configuration.GetSection("Identity");
        // A missing DbProvider becomes empty and reaches the default case. Matching ignores case.
        string dbProvider = identityConfig["DbProvider"] ?? string.Empty;

        services.AddDbContext<IdentityDbContext>(options =>
        {
            switch (dbProvider.ToLower())
            {
                case "sqlite":
                    // Each provider takes its migrations from its own assembly.
                    options.UseSqlite(identityConfig["ConnectionString"], x => x.MigrationsAssembly("RadZen.Identity.Core.Sqlite"));
                    break;

                case "npgsql":
                    options.UseNpgsql(identityConfig["ConnectionString"], x => x.MigrationsAssembly("RadZen.Identity.Core.Npgsql"));
                    break;

                default:
                    // This runs when the context options are first built, not at registration. A
                    // bad provider therefore fails on first use of IdentityDbContext.
                    throw new Exception($"Unsupported provider: {dbProvider}");
            }
        });
    }

    // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
    public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
    {
    }
}
