namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>The registry jobs' message table.</summary>
public static class RegistryMessages
{
    public const string OutsideScanTitle = "Excluded by Safety settings";
    public const string Invalid = "The registry snapshot is not a supported, bounded shape.";
    public const string ValueInvalid = "The registry value is outside the reviewed rule.";
    public const string CompatInvalid = "The compatibility history value is not a local program path.";
    public const string RuleUnsupported = "This registry rule is not supported.";
    public const string GroupUnsupported = "This registry group rule is not supported.";
}
