// Stand-in for the RadZen.Common.SecureTokens library: signed, expiring tokens (JWT, HMAC-SHA256).
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using RadZen.Common.SecureTokens.OptionModels;

namespace RadZen.Common.SecureTokens.OptionModels
{
	public class SecureTokenOptions
	{
		public string Issuer { get; set; }
		public string Audience { get; set; }
		public string SigningKey { get; set; }
		public int ExpiryMinutes { get; set; } = 5;
	}

	public class ImageTokenOptions : SecureTokenOptions { }

	public class LogFileTokenOptions : SecureTokenOptions { }
}

namespace RadZen.Common.SecureTokens
{
	public class SecureToken
	{
		public string Token { get; set; }
		public DateTime Expires { get; set; }
	}

	public interface ISecureTokenService
	{
		SecureToken IssueToken(IDictionary<string, string> claims);
		void ValidateToken(string token);
		IDictionary<string, string> ReadToken(string token, string[] claimTypes);
	}

	public class SecureTokenService(SecureTokenOptions options) : ISecureTokenService
	{
		readonly SymmetricSecurityKey key = new(Encoding.UTF8.GetBytes(options.SigningKey));
		readonly JwtSecurityTokenHandler handler = new();

		public SecureToken IssueToken(IDictionary<string, string> claims)
		{
			var expires = DateTime.UtcNow.AddMinutes(options.ExpiryMinutes);
			var jwt = new JwtSecurityToken(options.Issuer, options.Audience, claims.Select(c => new Claim(c.Key, c.Value)), null, expires,
				new SigningCredentials(key, SecurityAlgorithms.HmacSha256));
			return new SecureToken { Token = handler.WriteToken(jwt), Expires = expires };
		}

		// Throws when the signature, issuer, audience or lifetime is wrong.
		public void ValidateToken(string token) => handler.ValidateToken(token, new TokenValidationParameters
		{
			IssuerSigningKey = key,
			ValidIssuer = options.Issuer,
			ValidateIssuer = options.Issuer != null,
			ValidAudience = options.Audience,
			ValidateAudience = options.Audience != null,
			ClockSkew = TimeSpan.Zero
		}, out _);

		public IDictionary<string, string> ReadToken(string token, string[] claimTypes)
		{
			var claims = handler.ReadJwtToken(token).Claims;
			return claimTypes.ToDictionary(t => t, t => claims.First(c => c.Type == t).Value);
		}
	}
}
