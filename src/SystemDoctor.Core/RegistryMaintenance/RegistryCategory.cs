/*
 * Names a registry category and whether it is supported; displays as its Name.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public sealed record RegistryCategory(string Id, string Name, bool Supported)
{
    public override string ToString() => Name;
}
