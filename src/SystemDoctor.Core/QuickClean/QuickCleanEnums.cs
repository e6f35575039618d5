/*
 * Quick-clean scopes and the end states a quick-clean run reports.
 */
namespace SystemDoctor.Core.QuickClean;

public enum QuickCleanScope
{
    All,
    Registry
}

public enum QuickCleanState
{
    Completed,
    Partial,
    NotPerformed,
    RecoveryRequired
}
