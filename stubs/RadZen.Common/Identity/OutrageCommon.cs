// Stand-in for the Outrage.Common libraries: CORS options and set-up, the bearer token handler types, and the product info model.
using Microsoft.AspNetCore.Builder;
using Outrage.Common.Models.OptionModels;
using RadZen.Common.SecureTokens.OptionModels;

namespace Outrage.Common.Models.OptionModels
{
	public class CorsOptions
	{
		public string[] AllowedOrigins { get; set; } = [];
	}
}

namespace Outrage.Common.StartUp
{
	public static class ConfigurationHelper
	{
		public static void ConfigureCORS(ILogger logger, IApplicationBuilder app, CorsOptions options)
		{
			if (options.AllowedOrigins.Length == 0)
			{
				logger.LogInformation("CORS: no origins allowed.");
				return;
			}
			logger.LogInformation("CORS: allowing {Origins}.", string.Join(", ", options.AllowedOrigins));
			app.UseCors(policy => policy.WithOrigins(options.AllowedOrigins).AllowAnyHeader().AllowAnyMethod());
		}
	}
}

namespace Outrage.Common.Middleware.Tokens
{
	public class BearerTokenOptions : SecureTokenOptions { }

	// Registered by Startup; no job of this program asks them for bearer tokens.
	public interface IGenerationHandler { }

	public class JwtBearerGenerationHandler : IGenerationHandler { }

	public interface ITokenClaimHandler { }

	public class AdminTokenClaimHandler : ITokenClaimHandler { }
}

namespace RadZen.Common.Models
{
	public class ProductInfoModel
	{
		public string ProductName { get; set; } = "";
	}
}
