/*
 * Records one category's scan outcome: state, inspected and finding counts, and a message.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public sealed record RegistryCoverage(string CategoryId, string Name, RegistryCoverageState State, int Inspected, int Findings, string Message);
