/*
 * Pairs an identifier and scope with a cleanup plan.
 */
using SystemDoctor.Core.Cleanup;

namespace SystemDoctor.Core.Maintenance;

public sealed record MaintenanceReview(Guid Id, MaintenanceScope Scope, CleanupPlan Plan);
