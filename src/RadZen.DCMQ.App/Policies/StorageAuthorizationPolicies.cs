/*
 * Registers storage policies: configuration needs Administrator, while status needs any
 * authenticated user.
 */
using Microsoft.AspNetCore.Authorization;

namespace RadZen.DCMQ.App.Policies;
public static class StorageAuthorizationPolicies
{
	public static AuthorizationOptions AddStorageAuthorizationPolicies(this AuthorizationOptions options)
	{
		// These names are inline literals, so endpoints must repeat these exact strings.
		options.AddPolicy("StorageConfigurationAccessPolicy", policy => policy.RequireRole("Administrator"));
		options.AddPolicy("StorageStatusAccessPolicy", policy => policy.RequireAuthenticatedUser());

		return options;
	}
}
