using System.Globalization;

namespace SystemDoctor.Core.RegistryMaintenance;

public static partial class RecentHistoryPolicy
{
    // Office MRU data starts [Fxxxxxxxx]; flag bit 1 marks an entry the user pinned.
    static bool Unpinned(string text) =>
        uint.TryParse(text.AsSpan(2, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var flags) && (flags & 1) == 0;
}
