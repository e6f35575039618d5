/*
 * Tuneup states; Prepared is the zero value and therefore the default.
 */
namespace SystemDoctor.Core.Tuneup;

public enum TuneupState { Prepared, Verified, RecoveryRequired, Restored }
