/*
 * Holds two yes-or-no choices: removing files and restarting Explorer.
 */
namespace SystemDoctor.Core.Maintenance;

public sealed record MaintenanceConsent(bool RemoveFiles, bool RestartExplorer);
