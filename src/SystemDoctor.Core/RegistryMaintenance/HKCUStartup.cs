namespace SystemDoctor.Core.RegistryMaintenance;

public static class HKCUStartup
{
    /// <summary>Rule of a backed-up machine-wide Run value (backup record version 4).</summary>
    public const string MachineRunValueRuleId = "machine-run-value.v1";
}
