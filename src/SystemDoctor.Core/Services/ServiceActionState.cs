/*
 * Per-service outcomes; Disabled is the zero value, so a default value reads as Disabled.
 */
namespace SystemDoctor.Core.Services;

public enum ServiceActionState { Disabled, Restored, Skipped, Failed, RecoveryRequired, NotPerformed }
