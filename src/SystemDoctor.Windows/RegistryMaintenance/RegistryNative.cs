/*
 * Wraps the advapi32, ntdll and ktmw32 calls that the registry services use. Keys open in a chosen
 * 32- or 64-bit view, optionally inside a kernel transaction. Values, subkey names, class names,
 * security descriptors and kernel key names are read with buffers that grow and retry. Check turns
 * a Win32 result into an exception, so callers see each failure as a throw. PinnedKey keeps a
 * key's parent open with it, and the predefined root handles are created without ownership, so
 * disposing them leaves the predefined key open.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>Raw advapi32 registry access: exact REG_* kinds and bytes, native key names, pinned keys and KTM transactions.</summary>
internal static class RegistryNative
{
    internal const uint KeyQueryValue = 0x0001, KeySetValue = 0x0002, KeyEnumerateSubKeys = 0x0008, ReadControl = 0x00020000;
    /// <summary>
    /// Open adds one of the two WOW64 flags to pick the view; OpenLink opens a symbolic link key
    /// itself rather than its target.
    /// </summary>
    const uint Wow64Key64 = 0x0100, Wow64Key32 = 0x0200, OpenLink = 0x0008;
    /// <summary>
    /// The registry functions return these Win32 codes directly, which is why their imports need no
    /// SetLastError.
    /// </summary>
    const int Success = 0, FileNotFound = 2, AccessDenied = 5, InsufficientBuffer = 122, MoreData = 234, NoMoreItems = 259;

    [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyExW", CharSet = CharSet.Unicode)]
    static extern int RegOpenKeyEx(SafeRegistryHandle key, string subKey, uint options, uint access, out SafeRegistryHandle result);

    [DllImport("advapi32.dll", EntryPoint = "RegOpenKeyTransactedW", CharSet = CharSet.Unicode)]
    static extern int RegOpenKeyTransacted(SafeRegistryHandle key, string subKey, uint options, uint access, out SafeRegistryHandle result, SafeFileHandle transaction, nint reserved);

    [DllImport("advapi32.dll", EntryPoint = "RegQueryValueExW", CharSet = CharSet.Unicode)]
    static extern int RegQueryValueEx(SafeRegistryHandle key, string name, nint reserved, out uint type, byte[]? data, ref int size);

    [DllImport("advapi32.dll", EntryPoint = "RegSetValueExW", CharSet = CharSet.Unicode)]
    static extern int RegSetValueEx(SafeRegistryHandle key, string name, int reserved, uint type, byte[] data, int size);

    [DllImport("advapi32.dll", EntryPoint = "RegDeleteValueW", CharSet = CharSet.Unicode)]
    static extern int RegDeleteValue(SafeRegistryHandle key, string name);

    [DllImport("advapi32.dll", EntryPoint = "RegEnumKeyExW", CharSet = CharSet.Unicode)]
    static extern int RegEnumKeyEx(SafeRegistryHandle key, int index, char[] name, ref int length, nint reserved, nint className, nint classLength, nint written);

    [DllImport("advapi32.dll", EntryPoint = "RegEnumValueW", CharSet = CharSet.Unicode)]
    static extern int RegEnumValue(SafeRegistryHandle key, int index, char[] name, ref int length, nint reserved, nint type, nint data, nint dataLength);

    [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", CharSet = CharSet.Unicode)]
    static extern int RegQueryInfoKey(SafeRegistryHandle key, char[] className, ref int classLength, nint reserved, nint subKeys, nint maxSubKeyLength, nint maxClassLength, nint values, nint maxValueNameLength, nint maxValueLength, nint securityLength, nint lastWriteTime);

    [DllImport("advapi32.dll")]
    static extern int RegGetKeySecurity(SafeRegistryHandle key, uint information, byte[]? descriptor, ref int length);

    /// <summary>
    /// Returns an NTSTATUS rather than a Win32 error, so Name tests the status itself instead of
    /// passing it to Check.
    /// </summary>
    [DllImport("ntdll.dll")]
    static extern int NtQueryKey(SafeRegistryHandle key, int informationClass, byte[] information, int length, out int resultLength);

    /// <summary>
    /// The KTM calls report failure through the last error, hence SetLastError here and
    /// GetLastWin32Error in Transaction.
    /// </summary>
    [DllImport("ktmw32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateTransaction(nint attributes, nint unitOfWork, uint options, uint isolationLevel, uint isolationFlags, uint timeout, string description);

    [DllImport("ktmw32.dll", SetLastError = true)]
    static extern bool CommitTransaction(SafeFileHandle transaction);

    /// <summary>One kernel transaction; disposing it uncommitted rolls every transacted change back.</summary>
    internal sealed class Transaction : IDisposable
    {
        internal Transaction()
        {
            Handle = CreateTransaction(0, 0, 0, 0, 0, 0, "SystemDoctor registry change");
            // An invalid handle means creation failed, and the error is read at once.
            if (Handle.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        internal SafeFileHandle Handle { get; }
        internal void Commit() { if (!CommitTransaction(Handle)) throw new Win32Exception(Marshal.GetLastWin32Error()); }
        public void Dispose() => Handle.Dispose();
    }

    /// <summary>An open key held with its open parent (and anything retained with it) until disposal.</summary>
    internal sealed class PinnedKey : IDisposable
    {
        private readonly List<IDisposable> retained = [];

        /// <summary>
        /// The kernel name is read once, here, while the key is open.
        /// </summary>
        internal PinnedKey(SafeRegistryHandle key, SafeRegistryHandle parent) => (Key, Parent, NativePath) = (key, parent, Name(key));

        internal SafeRegistryHandle Key { get; }
        internal SafeRegistryHandle Parent { get; }
        internal string NativePath { get; }
        internal void Retain(IDisposable owned) => retained.Add(owned);

        /// <summary>
        /// The key closes before its parent, then the retained objects close in the order they were
        /// added.
        /// </summary>
        public void Dispose()
        {
            Key.Dispose();
            Parent.Dispose();
            foreach (var owned in retained) owned.Dispose();
        }
    }

    /// <summary>
    /// LocalMachine maps to HKEY_LOCAL_MACHINE and every other scope to HKEY_CURRENT_USER; the
    /// handle is not owned, so disposing it closes nothing.
    /// </summary>
    internal static SafeRegistryHandle Root(RegistryHiveScope hive) =>
        new(hive == RegistryHiveScope.LocalMachine ? unchecked((nint)0x80000002) : unchecked((nint)0x80000001), false);

    internal static void Check(int error)
    {
        if (error == Success) return;
        // Error 2 becomes FileNotFoundException and error 5 becomes UnauthorizedAccessException,
        // so callers can catch them by type; any other code becomes a Win32Exception.
        if (error == FileNotFound) throw new FileNotFoundException("The registry key or value does not exist.");
        if (error == AccessDenied) throw new UnauthorizedAccessException("Access to the registry key is denied.");
        throw new Win32Exception(error);
    }

    internal static SafeRegistryHandle Open(SafeRegistryHandle parent, string path, RegistryBitness view, uint access, Transaction? transaction = null, uint options = 0)
    {
        // Registry32 adds the 32-bit flag, and every other view adds the 64-bit one.
        access |= view == RegistryBitness.Registry32 ? Wow64Key32 : Wow64Key64;
        var error = transaction is null
            ? RegOpenKeyEx(parent, path, options, access, out var key)
            : RegOpenKeyTransacted(parent, path, options, access, out key, transaction.Handle, 0);
        // On failure the out handle is disposed before Check throws.
        if (error != Success) { key.Dispose(); Check(error); }
        return key;
    }

    /// <summary>Opens path (under the address's hive, or HKEY_USERS for an HKU\ path) together with its parent key.</summary>
    internal static PinnedKey Pin(RegistryAddress address, string path, uint access)
    {
        var users = path.StartsWith(@"HKU\", StringComparison.OrdinalIgnoreCase);
        var root = users ? new SafeRegistryHandle(unchecked((nint)0x80000003), false) : Root(address.Hive);
        if (users) path = path[4..];
        // The last backslash splits parent from leaf. For A\B\C the parent A\B opens with query
        // and enumerate rights and the leaf C opens with access; a path with no backslash uses the
        // root as parent.
        var split = path.LastIndexOf('\\');
        var parent = split < 0 ? root : Open(root, path[..split], address.View, KeyQueryValue | KeyEnumerateSubKeys);
        SafeRegistryHandle? key = null;
        try
        {
            key = Open(parent, split < 0 ? path : path[(split + 1)..], address.View, access);
            return new PinnedKey(key, parent);
        }
        catch
        {
            // On failure both handles are released; when the parent is the root it is not owned,
            // so disposing it closes nothing.
            key?.Dispose();
            parent.Dispose();
            throw;
        }
    }

    /// <summary>The current user's loaded Classes hive (HKU\SID_Classes) at the address's path below Software\Classes.</summary>
    internal static PinnedKey PinLoadedCurrentClasses(RegistryAddress address, uint access)
    {
        using var identity = WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw new IOException("The current user has no SID.");
        // KeyPath must begin with Software\Classes, since only that many characters are cut off.
        // For example, Software\Classes\.txt becomes HKU\<sid>_Classes\.txt.
        return Pin(address, @"HKU\" + sid + "_Classes" + address.KeyPath[@"Software\Classes".Length..], access);
    }

    /// <summary>The user's Software\Classes link itself (not its target), to read its SymbolicLinkValue.</summary>
    internal static SafeRegistryHandle OpenClassesOrigin(SafeRegistryHandle user, RegistryBitness view) =>
        Open(user, @"Software\Classes", view, KeyQueryValue, null, OpenLink);

    /// <summary>The exact value at address.ValueName in key, or null when it does not exist.</summary>
    internal static RegistryValueSnapshot? Read(SafeRegistryHandle key, RegistryAddress address)
    {
        var size = 0;
        // Starts with an empty buffer to learn the size. Example: a 10-byte value reports more
        // data with size 10, and the next pass allocates 10 bytes and succeeds. A value that grows
        // between calls triggers another pass, up to 8 passes in all.
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var data = new byte[size];
            var error = RegQueryValueEx(key, address.ValueName, 0, out var type, data, ref size);
            if (error == FileNotFound) return null;
            // Success with a size larger than the buffer also means the data did not fit.
            if (error == MoreData || error == Success && size > data.Length) continue;
            Check(error);
            // Only the first size bytes are kept, together with the REG_* kind as returned.
            return new RegistryValueSnapshot(address, Name(key), type, data[..size]);
        }
        throw new IOException("The registry value kept changing while it was read.");
    }

    /// <summary>
    /// Writes the stored kind and bytes unchanged, so a restore reproduces the exact value.
    /// </summary>
    internal static void Write(SafeRegistryHandle key, RegistryValueSnapshot value) =>
        Check(RegSetValueEx(key, value.Address.ValueName, 0, value.Kind, value.Data, value.Data.Length));

    /// <summary>
    /// A value that no longer exists surfaces as FileNotFoundException through Check.
    /// </summary>
    internal static void Delete(SafeRegistryHandle key, string name) => Check(RegDeleteValue(key, name));

    /// <summary>Up to max subkey (or value) names; skipped tells that more names exist or one could not be read.</summary>
    internal static string[] Enumerate(SafeRegistryHandle key, bool subkeys, out bool skipped, int max)
    {
        var names = new List<string>();
        var buffer = new char[16_384];
        skipped = false;
        for (var index = 0; ; index++)
        {
            // Each name gets a 16,384-character buffer; length is reset on every pass because the
            // call overwrites it.
            var length = buffer.Length;
            var error = subkeys
                ? RegEnumKeyEx(key, index, buffer, ref length, 0, 0, 0, 0)
                : RegEnumValue(key, index, buffer, ref length, 0, 0, 0, 0);
            if (error == NoMoreItems) return [.. names];
            // Any other error, or one more name after max have been collected, ends the list with
            // skipped set. Example: max 2 with three subkeys keeps two names and sets skipped,
            // while exactly two subkeys ends on no-more-items with skipped false.
            if (error != Success || names.Count == max) { skipped = true; return [.. names]; }
            names.Add(new string(buffer, 0, length));
        }
    }

    /// <summary>The class name of an open key (usually empty).</summary>
    internal static string ClassName(SafeRegistryHandle key)
    {
        // Class names may be up to 256 characters; length goes in as the buffer size and comes
        // back as the name length.
        var buffer = new char[256];
        var length = buffer.Length;
        Check(RegQueryInfoKey(key, buffer, ref length, 0, 0, 0, 0, 0, 0, 0, 0, 0));
        return new string(buffer, 0, length);
    }

    /// <summary>The owner, group and DACL of a key opened with ReadControl, raw and as SDDL.</summary>
    internal static RegistrySecuritySnapshot Security(SafeRegistryHandle key)
    {
        // The first call, with an empty buffer, reports the needed length; up to 8 passes allow
        // for a descriptor that grows in the meantime.
        const uint ownerGroupDacl = 0x7;
        var length = 0;
        for (var attempt = 0; attempt < 8; attempt++)
        {
            var descriptor = new byte[length];
            var error = RegGetKeySecurity(key, ownerGroupDacl, descriptor, ref length);
            if (error == InsufficientBuffer) continue;
            Check(error);
            var raw = descriptor[..length];
            return new(raw, new System.Security.AccessControl.RawSecurityDescriptor(raw, 0).GetSddlForm(System.Security.AccessControl.AccessControlSections.All), true);
        }
        throw new IOException("The registry key security kept changing while it was read.");
    }

    /// <summary>The kernel name of an open key (\REGISTRY\USER\SID\...).</summary>
    internal static string Name(SafeRegistryHandle key)
    {
        var buffer = new byte[1024];
        while (true)
        {
            var status = NtQueryKey(key, 3, buffer, buffer.Length, out var needed);
            // Either short-buffer status with a larger needed size reallocates to exactly that
            // size and retries; any other nonzero status throws.
            if (status is unchecked((int)0x80000005) or unchecked((int)0xC0000023) && needed > buffer.Length) { buffer = new byte[needed]; continue; }
            if (status != 0) throw new IOException($"The registry key name could not be read (0x{status:X8}).");
            // The reply holds the name's byte length in its first four bytes, followed by the
            // UTF-16 name.
            return Encoding.Unicode.GetString(buffer, 4, BitConverter.ToInt32(buffer, 0));
        }
    }
}
