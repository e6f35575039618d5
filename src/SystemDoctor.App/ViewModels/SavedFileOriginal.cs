/*
 * Pairs a FileAccessRecord with display text, restore and check flags, their labels and commands.
 */
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.FileTools;

namespace SystemDoctor.App.ViewModels;

/// <summary>
/// Record equality compares every member, including both commands.
/// </summary>
public sealed record SavedFileOriginal(
    FileAccessRecord Record,
    string Name,
    string Action,
    string State,
    bool CanRestore,
    bool NeedsCheck,
    string RestoreLabel,
    string CheckLabel,
    AsyncCommand RestoreCommand,
    AsyncCommand CheckCommand);
