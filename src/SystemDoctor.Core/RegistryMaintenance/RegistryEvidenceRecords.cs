/*
 * Records one evidence item: a kind, target, state and reason.
 */
namespace SystemDoctor.Core.RegistryMaintenance;

public sealed record RegistryServerEvidence(
    string Kind,
    string Target,
    RegistryTargetState State,
    string Reason);
