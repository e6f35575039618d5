/*
 * Turns service start modes and run states into the text labels shown by the service view models.
 * Values it does not list fall back to the unavailable label or the raw enum name.
 */
using static SystemDoctor.Core.Services.ServiceRunState;
using static SystemDoctor.Core.Services.ServiceStartMode;
using SystemDoctor.Core.Services;

namespace SystemDoctor.App.ViewModels;

public static class ServiceLabels
{
    /// <summary>
    /// The delayed arm must come before plain Automatic, because the first matching arm wins and
    /// delayed services would otherwise show as plain automatic.
    /// </summary>
    public static string Startup(ServiceSnapshot service) => service.StartMode switch
    {
        Automatic when service.DelayedAutoStart => Strings.ServiceStartAutomaticDelayed,
        Automatic => Strings.ServiceStartAutomatic,
        Manual => Strings.ServiceStartManual,
        Disabled => Strings.ServiceStartDisabled,
        _ => Strings.ServiceUnavailable,
    };

    public static string State(ServiceRunState state) => state switch
    {
        Running => Strings.StatusRunning,
        Stopped => Strings.StatusStopped,
        StartPending => Strings.ServiceStarting,
        StopPending => Strings.ServiceStopping,
        _ => state.ToString(),
    };

    /// <summary>
    /// Joins the startup and run-state labels with a middle dot. It is used for both original and
    /// observed settings.
    /// </summary>
    public static string Settings(ServiceSnapshot service)
        => $"{Startup(service)} · {State(service.State)}";
}
