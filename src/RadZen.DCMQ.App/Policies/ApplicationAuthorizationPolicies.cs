using Microsoft.AspNetCore.Authorization;

namespace RadZen.DCMQ.App.Policies;

/// <summary>
/// Registers the application's authorization policies.
/// </summary>
public static class ApplicationAuthorizationPolicies
{
	/// <summary>
	/// Registers every policy the pages and components name: queue, routing rule and storage policies, and the
	/// user management and log file pages, which are for Administrators.
	/// </summary>
	public static AuthorizationOptions AddApplicationAuthorizationPolicies(this AuthorizationOptions options)
	{
		options.AddQueueManagementAuthorizationPolicies();
		options.AddStorageAuthorizationPolicies();
		options.AddPolicy("UserManagement", policy => policy.RequireRole("Administrator"));
		options.AddPolicy("LogFileAccessPolicy", policy => policy.RequireRole("Administrator"));
		return options;
	}
}
