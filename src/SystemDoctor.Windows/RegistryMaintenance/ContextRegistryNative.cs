using System.Runtime.InteropServices;
using System.Security.AccessControl;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>The registry-tree side of advapi32: keys opened with their descriptors, key classes and descriptors, and transacted key creation and deletion.</summary>
internal static class ContextRegistryNative
{
    /// <summary>
    /// Well-known Windows access masks: FullRead is KEY_READ plus ACCESS_SYSTEM_SECURITY, which
    /// reading an audit list needs. The Wow64 flags pick the 64- or 32-bit registry view.
    /// </summary>
    const uint FullRead = 0x01020019, AllAccess = 0x000F003F, SystemSecurity = 0x01000000, Wow64Key64 = 0x0100, Wow64Key32 = 0x0200;
    /// <summary>
    /// SECURITY_INFORMATION bits that choose which parts of a descriptor are read or written.
    /// </summary>
    const uint Owner = 1, Group = 2, Dacl = 4, Sacl = 8;
    /// <summary>
    /// ERROR_INSUFFICIENT_BUFFER, ERROR_MORE_DATA and REG_CREATED_NEW_KEY.
    /// </summary>
    const int InsufficientBuffer = 122, MoreData = 234, CreatedNewKey = 1;

    [DllImport("advapi32.dll", EntryPoint = "RegQueryInfoKeyW", CharSet = CharSet.Unicode)]
    static extern int RegQueryInfoKey(SafeRegistryHandle key, char[] className, ref int classLength, nint reserved, nint subKeys, nint maxSubKey, nint maxClass, nint values, nint maxValueName, nint maxValue, nint securityLength, nint lastWrite);

    [DllImport("advapi32.dll")]
    static extern int RegGetKeySecurity(SafeRegistryHandle key, uint information, byte[]? descriptor, ref int length);

    [DllImport("advapi32.dll")]
    static extern int RegSetKeySecurity(SafeRegistryHandle key, uint information, byte[] descriptor);

    [DllImport("advapi32.dll", EntryPoint = "RegCreateKeyTransactedW", CharSet = CharSet.Unicode)]
    static extern int RegCreateKeyTransacted(SafeRegistryHandle key, string subKey, int reserved, string? className, uint options, uint access, nint security, out SafeRegistryHandle result, out int disposition, SafeFileHandle transaction, nint extended);

    [DllImport("advapi32.dll", EntryPoint = "RegDeleteKeyTransactedW", CharSet = CharSet.Unicode)]
    static extern int RegDeleteKeyTransacted(SafeRegistryHandle key, string subKey, uint access, int reserved, SafeFileHandle transaction, nint extended);

    /// <summary>
    /// Any view other than Registry32 maps to the 64-bit view.
    /// </summary>
    static uint View(RegistryBitness view) => view == RegistryBitness.Registry32 ? Wow64Key32 : Wow64Key64;

    /// <summary>relative under parent; full adds the rights to read its descriptor and audit list.</summary>
    internal static SafeRegistryHandle Open(SafeRegistryHandle parent, string relative, RegistryBitness view, bool full, RegistryNative.Transaction? tx) =>
        RegistryNative.Open(parent, relative, view, full ? FullRead : RegistryNative.KeyQueryValue | RegistryNative.KeyEnumerateSubKeys, tx);

    /// <summary>The key's class name ("" for almost every key).</summary>
    internal static string Class(SafeRegistryHandle key)
    {
        var buffer = new char[256];
        while (true)
        {
            // The call overwrites length, so it is reset to the full capacity before every try.
            var length = buffer.Length;
            var error = RegQueryInfoKey(key, buffer, ref length, 0, 0, 0, 0, 0, 0, 0, 0, 0);
            // Grows 256, 1024, 4096, 16384, 65536 chars; at 65536 it stops growing and Check
            // raises the MoreData error.
            if (error == MoreData && buffer.Length < 65_536) { buffer = new char[buffer.Length * 4]; continue; }
            RegistryNative.Check(error);
            return new string(buffer, 0, length);
        }
    }

    /// <summary>
    /// The key's self-relative descriptor and its SDDL. Only a full read takes it (a summary keeps a placeholder); a child key, which a
    /// restore creates again, is read with its audit list, while a parent, which is never written, needs only owner, group and DACL.
    /// </summary>
    internal static RegistrySecuritySnapshot Security(SafeRegistryHandle key, bool full, bool child)
    {
        // The one-byte placeholder, empty SDDL and false flag mark a descriptor that was never
        // read.
        if (!full) return new(new byte[1], "", false);
        // The audit list is asked for only for a child, and only FullRead carries the right for
        // it.
        var information = Owner | Group | Dacl | (child ? Sacl : 0);
        var length = 0;
        var raw = Array.Empty<byte>();
        // A null buffer makes the first call report the needed size in length.
        var error = RegGetKeySecurity(key, information, null, ref length);
        // The descriptor can grow between calls, so the size is asked again, at most four times,
        // before the error is raised.
        for (var attempt = 0; error == InsufficientBuffer && attempt < 4; attempt++)
        {
            raw = new byte[length];
            error = RegGetKeySecurity(key, information, raw, ref length);
        }
        RegistryNative.Check(error);
        // The last call can report fewer bytes than were allocated, so raw is trimmed to what was
        // written.
        raw = raw[..length];
        return new(raw, new RawSecurityDescriptor(raw, 0).GetSddlForm(AccessControlSections.All), true);
    }

    /// <summary>Creates relative under parent in the transaction; it must not exist yet.</summary>
    internal static SafeRegistryHandle Create(SafeRegistryHandle parent, string relative, RegistryBitness view, RegistryNative.Transaction tx)
    {
        // SystemSecurity is asked for so that SetSecurity can later write the audit list through
        // this handle.
        var error = RegCreateKeyTransacted(parent, relative, 0, null, 0, AllAccess | SystemSecurity | View(view), 0, out var key, out var disposition, tx.Handle, 0);
        // The out handle is disposed before the error is raised.
        if (error != 0) { key.Dispose(); RegistryNative.Check(error); }
        // An existing key is refused rather than opened, so a restore never merges into a key it
        // did not create.
        if (disposition != CreatedNewKey) { key.Dispose(); throw new IOException("The registry key already exists."); }
        return key;
    }

    /// <summary>Puts back a key's owner, group, DACL and audit list exactly as they were read.</summary>
    internal static void SetSecurity(SafeRegistryHandle key, RegistrySecuritySnapshot security) =>
        RegistryNative.Check(RegSetKeySecurity(key, Owner | Group | Dacl | Sacl, security.Raw ?? throw new IOException(RegistryMessages.Invalid)));

    /// <summary>Deletes relative (a key without subkeys) under parent in the transaction.</summary>
    internal static void Delete(SafeRegistryHandle parent, string relative, RegistryBitness view, RegistryNative.Transaction tx) =>
        RegistryNative.Check(RegDeleteKeyTransacted(parent, relative, View(view), 0, tx.Handle, 0));
}
