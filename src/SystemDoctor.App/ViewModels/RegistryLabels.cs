using System.Text;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.App.ViewModels;

public static partial class RegistryLabels
{
    /// <summary>A value's data as text: strings decoded, DWORDs as numbers, other kinds as (shortened) hex.</summary>
    public static string Data(RegistryValueSnapshot value) => value.Kind switch
    {
        RegistryValueKind.String or RegistryValueKind.ExpandString or RegistryValueKind.Link or 7 =>
            Encoding.Unicode.GetString(value.Data).TrimEnd('\0').Replace("\0", "; "),
        RegistryValueKind.DWord when value.Data.Length == 4 => BitConverter.ToUInt32(value.Data).ToString(),
        _ => Convert.ToHexString(value.Data.AsSpan(0, Math.Min(value.Data.Length, 64))) + (value.Data.Length > 64 ? "…" : "")
    };

    /// <summary>
    /// Follows the Machine layout, including the \n separators, and ends with the Windows folder.
    /// </summary>
    public static string Help(HelpFilesSnapshot s) =>
        (s.Synthetic ? "Synthetic evidence: " : "") + "Native path: " + s.Value.NativeKeyPath + "\nClass: " + s.ClassName +
        "\nOwner: " + Security(s.Security) + "\nWindows folder: " + s.WindowsRoot;
}
