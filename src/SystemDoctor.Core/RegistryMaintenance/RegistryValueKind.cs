namespace SystemDoctor.Core.RegistryMaintenance;

/// <summary>Native REG_* value types as stored in <see cref="RegistryValueSnapshot.Kind"/>.</summary>
public static class RegistryValueKind
{
    /// <summary>
    /// Only String and ExpandString count as path values in TryTarget.
    /// </summary>
    public const uint String = 1, ExpandString = 2, Binary = 3, DWord = 4, Link = 6;
}
