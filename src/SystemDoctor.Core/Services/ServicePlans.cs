/*
 * Builds disable plans from a scan and enforces the age window that plans must meet before they
 * are used.
 */
namespace SystemDoctor.Core.Services;

public static class ServicePlans
{
    public static ServiceDisablePlan CreateDisable(ServiceScan scan, IEnumerable<string> selectedNames, DateTime nowUtc)
    {
        RequireFresh(scan.FinishedUtc, nowUtc);
        var selected = selectedNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only selected names that pass the safety policy survive, matched ignoring case, and only
        // the first service per name is kept. Unknown names drop silently, so the plan can be
        // empty. The plan is stamped with the scan's finish time, not the current time.
        return new(Guid.NewGuid(), scan.FinishedUtc, Array.AsReadOnly(scan.Services.Where(service => selected.Contains(service.Name) &&
            ServiceSafetyPolicy.Evaluate(service).CanDisable).DistinctBy(service => service.Name, StringComparer.OrdinalIgnoreCase).Select(service => service.Freeze()).ToArray()));
    }
    public static void RequireFresh(DateTime createdUtc, DateTime nowUtc)
    {
        // Allows one minute of future skew and twenty minutes of age: a plan stamped 10:00 passes
        // at 10:20 and fails at 10:20:01, and one stamped 10:02 fails when now is 10:00.
        if (createdUtc > nowUtc.AddMinutes(1) || nowUtc - createdUtc > TimeSpan.FromMinutes(20))
            throw new InvalidOperationException("This service review has expired. Scan again before continuing.");
    }
}
