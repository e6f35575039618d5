/*
 * Carries the administrator and create-qualified flags plus an explanatory message.
 */
namespace SystemDoctor.Core.FirewallMaintenance;

public sealed record FirewallAccess(bool Administrator, bool CreateQualified, string Message);
