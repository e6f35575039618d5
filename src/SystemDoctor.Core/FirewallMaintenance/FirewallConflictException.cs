/*
 * Deriving from IOException lets existing IOException handlers also catch firewall conflicts.
 */
namespace SystemDoctor.Core.FirewallMaintenance;

public sealed class FirewallConflictException(string message) : IOException(message);
