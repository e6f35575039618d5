/*
 * Opens a key under the current user's Software\Classes only after checking where that branch is
 * linked. Pin rejects addresses outside HKCU Software\Classes and reads the SymbolicLinkValue of
 * the Classes origin. With no link, it pins the requested key directly. With a link, the target
 * must decode to the current user's SID-based Classes path, checked by ExpectedTarget, before
 * PinLoadedCurrentClasses is used. Helper handles opened along the way are either handed to the
 * returned key or disposed.
 */
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

internal static class ContextClassesOrigin
{
    /// <summary>
    /// For SID S-1-5-21-1-2-3-1001 the target must equal
    /// \REGISTRY\USER\S-1-5-21-1-2-3-1001_Classes, ignoring case. An empty SID always yields false.
    /// </summary>
    internal static bool ExpectedTarget(string target, string sid) => !string.IsNullOrEmpty(sid) &&
        string.Equals(target, @"\REGISTRY\USER\" + sid + "_Classes", StringComparison.OrdinalIgnoreCase);

    internal static RegistryNative.PinnedKey Pin(RegistryAddress address, uint access = RegistryNative.KeyQueryValue | RegistryNative.KeyEnumerateSubKeys)
    {
        // The path must be Software\Classes itself or lie below it, so "Software\ClassesX" fails.
        // Undefined view values are rejected too.
        if (address.Hive != RegistryHiveScope.CurrentUser || !Enum.IsDefined(address.View) ||
            !(address.KeyPath.Equals(@"Software\Classes", StringComparison.OrdinalIgnoreCase) ||
              address.KeyPath.StartsWith(@"Software\Classes\", StringComparison.OrdinalIgnoreCase)))
        {
            throw new IOException("Current user Classes identity is invalid.");
        }
        RegistryNative.PinnedKey? user = null;
        SafeRegistryHandle? handle = null;
        try
        {
            // Pins the user hive root, using an empty key path.
            user = RegistryNative.Pin(address with { KeyPath = string.Empty }, string.Empty,
                RegistryNative.KeyQueryValue | RegistryNative.KeyEnumerateSubKeys);
            handle = RegistryNative.OpenClassesOrigin(user.Key, address.View);
            var observed = RegistryNative.Read(handle,
                address with { KeyPath = @"Software\Classes", ValueName = "SymbolicLinkValue" });
            if (observed is null)
            {
                // No link value: the requested key is pinned directly, with the caller's access
                // mask.
                return RegistryNative.Pin(address, address.KeyPath, access);
            }
            // Link data is decoded as UTF-16, so its byte count must be even.
            if (observed.Kind != RegistryValueKind.Link || observed.Data.Length % 2 != 0)
            {
                throw new IOException("Classes origin is malformed.");
            }
            string target;
            try
            {
                // Little-endian, no BOM, and throwOnInvalidBytes set, so a broken surrogate raises
                // DecoderFallbackException. Trailing NULs are trimmed before the compare.
                target = new UnicodeEncoding(false, false, true).GetString(observed.Data).TrimEnd('\0');
            }
            catch (System.Text.DecoderFallbackException exception)
            {
                throw new IOException("Classes origin is malformed.", exception);
            }
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // An identity without a SID compares against an empty string, which ExpectedTarget
            // always refuses.
            if (!ExpectedTarget(target, identity.User?.Value ?? string.Empty))
            {
                throw new IOException("Classes origin is not the current user.");
            }
            var pinned = RegistryNative.PinLoadedCurrentClasses(address, access);
            // Ownership moves to the pinned key. Nulling each local keeps the finally block from
            // disposing it, while anything thrown earlier leaves both for finally to release.
            pinned.Retain(user);
            user = null;
            pinned.Retain(handle);
            handle = null;
            return pinned;
        }
        finally
        {
            handle?.Dispose();
            user?.Dispose();
        }
    }
}
