namespace SystemDoctor.Core.Tuneup;

/// <summary>The catalog rules the Tune-up page offers its own choices and presets for.</summary>
public static class TuneupRuleIds
{
    /// <summary>
    /// These strings must equal the catalog's rule ids, because the Tune-up page finds its rules by
    /// them.
    /// </summary>
    public const string Telemetry = "telemetry";
    public const string GameMode = "game-mode";
    public const string VisualMotion = "visual-motion";
    public const string GameDvrPrefix = "background-games";
    public const string PowerPlan = "active-power-plan";
}
