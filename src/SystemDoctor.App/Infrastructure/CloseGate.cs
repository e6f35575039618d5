/*
 * Cancels close requests while busy and signals a stop only on the first busy request; an idle
 * request allows closing and resets that flag.
 */
namespace SystemDoctor.App.Infrastructure;

public sealed record CloseDecision(bool CancelClose, bool BeginStop);
public sealed class CloseGate
{
    private bool stopping;

    public CloseDecision Request(bool isBusy)
    {
        if (!isBusy)
        {
            stopping = false;
            return new CloseDecision(false, false);
        }
        var wasStopping = stopping;
        stopping = true;
        return new CloseDecision(true, !wasStopping);
    }
}
