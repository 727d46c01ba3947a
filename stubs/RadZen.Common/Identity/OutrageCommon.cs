// Stand-in for the Outrage.Common libraries: CORS options and set-up, bearer token generation, and the product info model.
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Outrage.Common.Models.OptionModels;
using RadZen.Common.SecureTokens;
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

	public interface IGenerationHandler
	{
		SecureToken Generate(IEnumerable<Claim> claims);
	}

	public class JwtBearerGenerationHandler(Microsoft.Extensions.Options.IOptions<BearerTokenOptions> options) : IGenerationHandler
	{
		public SecureToken Generate(IEnumerable<Claim> claims) =>
			new SecureTokenService(options.Value).IssueToken(claims.GroupBy(c => c.Type).ToDictionary(g => g.Key, g => g.First().Value));
	}

	public interface ITokenClaimHandler
	{
		IEnumerable<Claim> GetClaims(ClaimsPrincipal user);
	}

	// Only Administrators get the role claim in their bearer token.
	public class AdminTokenClaimHandler : ITokenClaimHandler
	{
		public IEnumerable<Claim> GetClaims(ClaimsPrincipal user) => user.IsInRole("Administrator")
			? [new Claim(ClaimTypes.Name, user.Identity!.Name!), new Claim(ClaimTypes.Role, "Administrator")]
			: [];
	}
}

namespace RadZen.Common.Models
{
	public class ProductInfoModel
	{
		public string ProductName { get; set; } = "";
	}
}
