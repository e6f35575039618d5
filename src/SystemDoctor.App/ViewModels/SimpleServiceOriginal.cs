/*
 * Bundles a service backup record with its name, original and state text, and a RestoreCommand.
 */
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Services;

namespace SystemDoctor.App.ViewModels;

public sealed record SimpleServiceOriginal(ServiceBackupRecord Backup, string Name, string Original, string State, AsyncCommand RestoreCommand);
