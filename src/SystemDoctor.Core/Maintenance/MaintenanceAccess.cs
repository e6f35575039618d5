/*
 * Carries whether scanning and execution are allowed, plus a message.
 */
namespace SystemDoctor.Core.Maintenance;

public sealed record MaintenanceAccess(bool CanScan, bool CanExecute, string Message);
