/*
 * Registers named authorization policies on ASP.NET Core options and exposes each name as a
 * constant for endpoints to reference. Changing queue configuration or routing rules requires
 * Administrator, while reading them needs only sign-in.
 */
using Microsoft.AspNetCore.Authorization;

namespace RadZen.DCMQ.App.Policies;

public static class QueueManagementAuthorizationPolicies
{
	public const string QueueConfigurationPolicyName = "QueueConfigurationAccessPolicy";
	/// <summary>
	/// The constant's name differs from its policy string, so reference the constant rather than
	/// the literal.
	/// </summary>
	public const string QueueEntryManagementPolicyName = "QueueManagementAccessPolicy";
	public const string QueueStatusAccessPolicyName = "QueueStatusAccessPolicy";
	public const string RoutingRuleManagementPolicyName = "RoutingRuleManagementPolicy";
	public const string RoutingRuleAccessPolicyName = "RoutingRuleAccessPolicy";

	public static AuthorizationOptions AddQueueManagementAuthorizationPolicies(this AuthorizationOptions options)
	{
		options.AddPolicy(QueueConfigurationPolicyName, policy => policy.RequireRole("Administrator"));

		// Either listed role satisfies this policy.
		options.AddPolicy(QueueEntryManagementPolicyName, policy => policy.RequireRole("Administrator", "Operator"));

		//	For getting the status of the queues
		options.AddPolicy(QueueStatusAccessPolicyName, policy => policy.RequireAuthenticatedUser());

		//	For configuring routing rule
		options.AddPolicy(RoutingRuleManagementPolicyName, policy => policy.RequireRole("Administrator"));

		//	For getting routing rules
		options.AddPolicy(RoutingRuleAccessPolicyName, policy => policy.RequireAuthenticatedUser());

		// Returning the options allows chained registration calls.
		return options;
	}
}
