/*
 * Backup, run and start-mode states; ServiceStartMode gives Automatic, Manual and Disabled the
 * explicit values 2, 3 and 4, leaving Unknown at 0.
 */
namespace SystemDoctor.Core.Services;

public enum ServiceBackupState { Prepared, Disabled, RecoveryRequired, Restored, NotPerformed, Restoring }
public enum ServiceRunState { Unknown, Stopped, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }
public enum ServiceStartMode { Unknown, Automatic = 2, Manual = 3, Disabled = 4 }
