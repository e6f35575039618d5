namespace SystemDoctor.Core.Tuneup;

/// <summary>The catalog rules the Tune-up page offers its own choices and presets for.</summary>
public static class TuneupRuleIds
{
    public const string NetworkThrotting = "telemetry";
    public const string MultimediaResponsiveness = "game-mode";
    public const string MenuShowDelay = "visual-motion";
    public const string GameDvrPrefix = "background-games";
    public const string PowerPlan = "active-power-plan";
}
