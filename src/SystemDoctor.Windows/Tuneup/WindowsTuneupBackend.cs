/*
 * Maps each catalog rule id to one registry DWORD, in the 64-bit view, and translates between the
 * catalog's values (Dword(1) tuned, Dword(0) Windows value, Absent not configured) and each
 * setting's own raw On and Off numbers. The power-plan rule instead reads and sets the active
 * powrprof scheme. Probe reports the current value and whether the rule may change.
 * CompareExchange rereads the value and writes only if it still equals the expected one. A raw
 * value matching neither On nor Off reads as null and is kept.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using SystemDoctor.Core.Tuneup;
using SystemDoctor.Windows.RegistryMaintenance;
using SystemDoctor.Windows.Services;

namespace SystemDoctor.Windows.Tuneup;

public sealed record TuneupPowerPlan(string Name, Guid Id);

/// <summary>
/// The catalog's settings: one registry DWORD each, read and written as the catalog's 0/1 (1 is the tuned value, 0 the
/// Windows value, absent is not configured), and the active power plan through powrprof.
/// </summary>
public sealed class WindowsTuneupBackend : ITuneupBackend
{
    /// <summary>
    /// AccessScheme selects power schemes in PowerEnumerate; NoMoreItems ends that enumeration.
    /// </summary>
    private const uint AccessScheme = 16, NoMoreItems = 259;

    /// <summary>
    /// Off null means there is no raw Windows value to write, so the setting can only be tuned or
    /// made absent. CreateKey false means a write never creates a missing key.
    /// </summary>
    private sealed record Setting(RegistryHive Hive, string Key, string Name, uint? Off, uint On, bool CreateKey);

    /// <summary>
    /// On is not always 1. Example: "background-games" is tuned by writing 0 and returns to Windows
    /// with 1, and "visual-motion" writes 2 when tuned and 0 otherwise.
    /// </summary>
    private static readonly Dictionary<string, Setting> Settings = new()
    {
        ["background-games"] = new(RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", 1, 0, true),
        ["game-mode"] = new(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 0, 1, true),
        ["startup-delay"] = new(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\Serialize", "StartupDelayInMSec", null, 0, false),
        ["telemetry"] = new(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\DataCollection", "AllowTelemetry", 1, 0, true),
        ["error-reporting"] = new(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\Windows Error Reporting", "Disabled", 0, 1, true),
        ["visual-motion"] = new(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\VisualEffects", "VisualFXSetting", 0, 2, true),
        ["transparency"] = new(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize", "EnableTransparency", 1, 0, true),
    };

    [DllImport("powrprof.dll")]
    private static extern uint PowerGetActiveScheme(nint userRootPowerKey, out nint activePolicyGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerSetActiveScheme(nint userRootPowerKey, ref Guid schemeGuid);

    [DllImport("powrprof.dll")]
    private static extern uint PowerEnumerate(nint rootPowerKey, nint schemeGuid, nint subGroupOfPowerSettingsGuid, uint accessFlags, uint index, out Guid buffer, ref uint bufferSize);

    [DllImport("powrprof.dll")]
    private static extern uint PowerReadFriendlyName(nint rootPowerKey, ref Guid schemeGuid, nint subGroupOfPowerSettingsGuid, nint powerSettingGuid, byte[]? buffer, ref uint bufferSize);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);

    private string? identity;

    /// <summary>
    /// Computed on first use and cached for this instance.
    /// </summary>
    public string Identity => identity ??= new CurrentUserRegistryBackend().ProfileId;

    public TuneupProbe Probe(string rule)
    {
        try
        {
            // The power plan is always reported changeable, with the active scheme's GUID as its
            // value.
            if (rule == TuneupRuleIds.PowerPlan) return new(rule, TuneupValue.Power(ActivePlan()), true, "Ready.");
            // An unknown rule id throws KeyNotFoundException, which the catch below does not
            // handle.
            var setting = Settings[rule];
            using var key = Open(setting, false);
            var current = Read(key, setting);
            // Blocks are checked in order: a value this setting does not manage, then a missing
            // key that must not be created, then an HKLM setting without administrator rights.
            // Example: startup-delay with no Serialize key reads as Absent and gets the
            // no-startup-delay message.
            var kept = current is null ? $"{setting.Name} holds a value this setting does not manage; it is kept."
                : key is null && !setting.CreateKey ? "There is no startup delay to set; none is created."
                : setting.Hive == RegistryHive.LocalMachine && !WindowsServiceBackend.IsAdministrator ? "Administrator access is required."
                : null;
            return new(rule, current ?? TuneupValue.Absent, kept is null, kept ?? "Ready.");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.SecurityException or Win32Exception)
        {
            return new(rule, TuneupValue.Absent, false, error.Message);
        }
    }

    public void CompareExchange(string rule, TuneupValue expected, TuneupValue target)
    {
        if (rule == TuneupRuleIds.PowerPlan)
        {
            // target.Data must be a GUID in "D" format; otherwise ParseExact throws
            // FormatException.
            if (TuneupValue.Power(ActivePlan()) != expected) throw new IOException("The active power plan changed since it was read; it was kept.");
            var plan = Guid.ParseExact(target.Data, "D");
            Check(PowerSetActiveScheme(0, ref plan));
            return;
        }
        var setting = Settings[rule];
        // With write access, settings that may create keys create the missing key. Otherwise a
        // missing key is null, and this throws.
        using var key = Open(setting, true) ?? throw new IOException("There is no startup delay to set; none is created.");
        // The comparison uses the write handle just opened, so a value changed since Probe is
        // kept.
        if (Read(key, setting) != expected) throw new IOException("The setting changed since it was read; it was kept.");
        if (!target.Exists)
        {
            // An Absent target deletes the value. Passing false means a value that is already gone
            // does not throw.
            key.DeleteValue(setting.Name, false);
            return;
        }
        // Dword(1) writes On and any other existing target writes Off. Example: startup-delay has
        // no Off, so a target of Dword(0) throws.
        var value = target == TuneupValue.Dword(1) ? setting.On : setting.Off ?? throw new IOException("This setting can only be tuned or returned to not configured.");
        // The unchecked cast keeps the uint bit pattern in the int that SetValue needs for a
        // DWORD.
        key.SetValue(setting.Name, unchecked((int)value), RegistryValueKind.DWord);
    }

    public static IReadOnlyList<TuneupPowerPlan> PowerPlans()
    {
        var plans = new List<TuneupPowerPlan>();
        // Indexes count up from 0 until NoMoreItems. Any other error code throws Win32Exception.
        for (uint index = 0; ; index++)
        {
            var size = (uint)Marshal.SizeOf<Guid>();
            var result = PowerEnumerate(0, 0, 0, AccessScheme, index, out var id, ref size);
            if (result == NoMoreItems) return plans;
            Check(result);
            uint length = 0;
            // The first call, with a null buffer, returns the size needed in bytes; the second
            // call fills the buffer. The name is UTF-16, and trailing NULs are trimmed.
            Check(PowerReadFriendlyName(0, ref id, 0, 0, null, ref length));
            var name = new byte[length];
            Check(PowerReadFriendlyName(0, ref id, 0, 0, name, ref length));
            plans.Add(new(Encoding.Unicode.GetString(name, 0, (int)length).TrimEnd('\0'), id));
        }
    }

    private static Guid ActivePlan()
    {
        Check(PowerGetActiveScheme(0, out var active));
        // PowerGetActiveScheme allocates the GUID it returns. It is freed with LocalFree after the
        // copy, even if the copy throws.
        try { return Marshal.PtrToStructure<Guid>(active); }
        finally { LocalFree(active); }
    }

    private static void Check(uint result)
    {
        if (result != 0) throw new Win32Exception((int)result);
    }

    private static RegistryKey? Open(Setting setting, bool write)
    {
        using var root = RegistryKey.OpenBaseKey(setting.Hive, RegistryView.Registry64);
        // Writes to settings that may create keys use CreateSubKey. Everything else uses
        // OpenSubKey, which returns null for a missing key.
        return write && setting.CreateKey ? root.CreateSubKey(setting.Key, true) : root.OpenSubKey(setting.Key, write);
    }

    /// <summary>The value as the catalog's 0/1, absent when not set, null when it holds a value the setting does not manage.</summary>
    private static TuneupValue? Read(RegistryKey? key, Setting setting)
    {
        // A null key or a missing value reads as Absent.
        if (key?.GetValue(setting.Name) is not { } value) return TuneupValue.Absent;
        // A value of any kind other than DWORD counts as unmanaged (null).
        if (key.GetValueKind(setting.Name) != RegistryValueKind.DWord) return null;
        // GetValue returns a DWORD as an int, so it is reinterpreted as uint before comparing.
        // Example for visual-motion: raw 2 gives Dword(1), raw 0 gives Dword(0), and raw 3 gives
        // null.
        var number = unchecked((uint)(int)value);
        return number == setting.On ? TuneupValue.Dword(1) : number == setting.Off ? TuneupValue.Dword(0) : null;
    }
}
