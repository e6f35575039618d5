/*
 * Holds the fixed list of tuneup rules and the value shape that records a setting's state, and
 * checks whether a value is well-formed for a given rule. A value is either absent, a DWORD stored
 * as Base64 of its four bytes, or a power plan GUID in "D" form under kind 100. Validate works on
 * rule ids and the encodings produced by the TuneupValue factories; the remaining records only
 * carry probe results, requests and before/target pairs between callers.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Core.Tuneup;

public sealed record TuneupDiagnosticsSnapshot(TuneupResourceSnapshot Resources, IReadOnlyList<RestartIndicator> RestartIndicators, IReadOnlyList<StorageCapability> StorageCapabilities);

/// <summary>
/// Data is text for every kind, so DWORD bytes go through Base64 and GUIDs through their "D"
/// string; Display reverses the DWORD encoding.
/// </summary>
public sealed record TuneupValue(bool Exists, uint Kind, string Data)
{
    /// <summary>
    /// Validate accepts an absent value only with Kind 0 and empty Data, which this factory
    /// supplies.
    /// </summary>
    public static TuneupValue Absent => new(false, 0, "");
    /// <summary>
    /// For example, Dword(1) encodes the four bytes from BitConverter, which Validate accepts;
    /// Dword(2) encodes the same way but is rejected because only 0 or 1 pass.
    /// </summary>
    public static TuneupValue Dword(uint value) => new(true, RegistryValueKind.DWord, Convert.ToBase64String(BitConverter.GetBytes(value)));
    /// <summary>
    /// Kind 100 marks a power plan GUID, the only kind Validate accepts for active-power-plan.
    /// </summary>
    public static TuneupValue Power(Guid value) => new(true, 100, value.ToString("D"));
    public string Display => Exists ? Kind == RegistryValueKind.DWord ? BitConverter.ToUInt32(Convert.FromBase64String(Data)).ToString() : Data : "not configured";
}
public sealed record TuneupRule(string Id, string Name, string Effect, string FollowUp);
public static class TuneupCatalog
{
    public static IReadOnlyList<TuneupRule> Rules { get; } = Array.AsReadOnly(new[]
    { new TuneupRule("background-games", "Background Games", "Disables GameDVR/GameBar background capture monitoring.", "Sign out or exit monitoring tools."),
      new TuneupRule("game-mode", "Game Mode", "Enables Microsoft Game Mode resource preference for interactive games.", "Sign out or exit monitoring tools."),
      new TuneupRule("startup-delay", "Login Performance Delay", "Sets an existing per-user Explorer startup delay to zero; it does not create or delete progress.", "Sign out or restart Explorer."),
      new TuneupRule("telemetry", "Telemetry Level", "Requests policy level 0 and service state 0 where administrative access exists.", "Administrator required; Group Policy may override."),
      new TuneupRule("error-reporting", "Error Reporting", "Disables Windows Error Reporting and applicable local queues.", "Administrator required; existing reports are preserved."),
      new TuneupRule("visual-motion", "Visual Motion", "Selects performance-oriented visual effects and disables animated window minimize/maximize metrics.", "Sign out for full effect."),
      new TuneupRule("transparency", "Transparency Effects", "Turns off translucency; backdrop services are not replaced.", "Refresh the shell."),
      new TuneupRule("active-power-plan", "Active Power Plan", "Activates the immutable built-in High Performance plan when available.", "Administrator may be required.") });
    /// <summary>
    /// Throws IOException on the first failed check and returns normally otherwise.
    /// </summary>
    public static void Validate(string rule, TuneupValue value)
    {
        // Ids must match a catalog entry exactly, so any unlisted id fails here.
        if (!Rules.Any(r => r.Id == rule) || value is null) throw new IOException("Rule id and complete before/target value are required.");
        // An absent value is rejected for the power plan rule and for any id starting with
        // "service:".
        if (!value.Exists)
        { if (value.Kind != 0 || value.Data != "" || rule == "active-power-plan" || rule.StartsWith("service:", StringComparison.Ordinal)) throw new IOException("Absence is not reversible for this rule."); return; }
        byte[] bytes;
        // The power plan rule needs kind 100 and a GUID in "D" form; every other rule needs a
        // DWORD whose Base64 decodes to exactly four bytes holding 0 or 1.
        if (rule == "active-power-plan")
        { if (value.Kind != 100 || !Guid.TryParseExact(value.Data, "D", out _)) throw new IOException("Power plan settings require optional status or a canonical lowercase plan GUID."); }
        else if (value.Kind != RegistryValueKind.DWord || value.Data is null) throw new IOException("This rule requires a DWORD.");
        else { try { bytes = Convert.FromBase64String(value.Data); } catch (FormatException e) { throw new IOException("DWORD value must be valid Base64.", e); } if (bytes.Length != 4 || BitConverter.ToUInt32(bytes) > 1u) throw new IOException("DWORD requires exactly four bytes."); }
    }
}
public sealed record TuneupProbe(string RuleId, TuneupValue Current, bool Writable, string Message);
public sealed record TuneupRequest(string RuleId, TuneupValue Target);
public sealed record TuneupChange(string RuleId, TuneupValue Original, TuneupValue Target);
