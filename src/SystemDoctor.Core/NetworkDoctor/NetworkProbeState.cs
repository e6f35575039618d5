/*
 * States a network probe can report, from not performed through measured, partial or unavailable.
 */
namespace SystemDoctor.Core.NetworkDoctor;

public enum NetworkProbeState
{
    NotPerformed,
    Measured,
    Partial,
    Unavailable
}
