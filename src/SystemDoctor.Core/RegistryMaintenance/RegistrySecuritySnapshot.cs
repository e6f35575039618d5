/*
 * Captures a registry key's security data with a copyable raw form.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public sealed record RegistrySecuritySnapshot(byte[]? Raw, string? Semantic, bool Complete)
{
    public RegistrySecuritySnapshot Freeze() => this with { Raw = Raw?.ToArray() };
}
