/*
 * Reads and writes the Windows security descriptor of an already opened handle, carrying it as
 * SDDL text. Capture reads the owner, group and access list, and also the audit list when full is
 * true. Apply, Reset and AllowAttributes write the access list, plus the audit list for a full
 * Apply, through Set, which turns RawAcl objects into their binary form. The elevation check
 * enables SeSecurityPrivilege once, on first use, because audit lists can only be read or written
 * with it.
 */
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.FileTools;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SystemDoctor.Windows.FileTools;

/// <summary>Reads and writes the security descriptor of an opened file or folder, and names the operator.</summary>
public static class FileAccessSecurity
{
    /// <summary>
    /// SECURITY_INFORMATION bits: which parts of a descriptor are read or written, and whether a
    /// list is protected from inheritance.
    /// </summary>
    const uint OwnerInfo = 1, GroupInfo = 2, DaclInfo = 4, SaclInfo = 8;
    const uint ProtectedDacl = 0x80000000, ProtectedSacl = 0x40000000, UnprotectedDacl = 0x20000000, UnprotectedSacl = 0x10000000;
    /// <summary>
    /// Lazy, so the privilege is requested at most once per process and only when Elevated is first
    /// read; a non-administrator never tries.
    /// </summary>
    static readonly Lazy<bool> elevated = new(() =>
        new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) && NativeMethods.EnablePrivilege("SeSecurityPrivilege"));

    /// <summary>The current user's SID; records and recovery folders belong to it.</summary>
    public static string Operator { get; } = WindowsIdentity.GetCurrent().User!.Value;

    /// <summary>True when running as administrator with the right to read and write audit lists.</summary>
    public static bool Elevated => elevated.Value;

    internal static string Capture(SafeFileHandle handle, bool full)
    {
        // On success, the API allocates the descriptor, which the finally block releases with
        // LocalFree.
        var error = NativeMethods.GetSecurityInfo(handle, NativeMethods.FileObject, OwnerInfo | GroupInfo | DaclInfo | (full ? SaclInfo : 0), out _, out _, out _, out _, out var descriptor);
        if (error != 0) throw new Win32Exception((int)error);
        try
        {
            // The returned descriptor is self-relative, so its length covers all its parts and one
            // copy takes it whole.
            var bytes = new byte[NativeMethods.GetSecurityDescriptorLength(descriptor)];
            Marshal.Copy(descriptor, bytes, 0, bytes.Length);
            return new RawSecurityDescriptor(bytes, 0).GetSddlForm(full ? AccessControlSections.All
                : AccessControlSections.Owner | AccessControlSections.Group | AccessControlSections.Access);
        }
        finally { NativeMethods.LocalFree(descriptor); }
    }

    /// <summary>Puts back a captured access list (and audit list when it was captured in full).</summary>
    internal static void Apply(SafeFileHandle handle, string security, bool full)
    {
        var descriptor = new RawSecurityDescriptor(security);
        // The protected flag is carried over, so a list that blocked inheritance when captured
        // blocks it again, and one that did not goes back to inheriting.
        var info = DaclInfo | ((descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0 ? ProtectedDacl : UnprotectedDacl);
        if (full) info |= SaclInfo | ((descriptor.ControlFlags & ControlFlags.SystemAclProtected) != 0 ? ProtectedSacl : UnprotectedSacl);
        Set(handle, info, descriptor.DiscretionaryAcl, full ? descriptor.SystemAcl : null);
    }

    /// <summary>Drops every explicit entry so the item takes only the permissions its folder passes down.</summary>
    internal static void Reset(SafeFileHandle handle) => Set(handle, DaclInfo | UnprotectedDacl, new RawAcl(GenericAcl.AclRevision, 0), null);

    /// <summary>Lifts explicit denials of attribute writes and lets the operator write attributes.</summary>
    internal static void AllowAttributes(SafeFileHandle handle, string security)
    {
        var descriptor = new RawSecurityDescriptor(security);
        var acl = descriptor.DiscretionaryAcl ?? throw new IOException("The item has no access list to repair.");
        // Walks backwards so RemoveAce does not shift entries still to be visited; only explicit
        // deny entries are touched.
        for (var i = acl.Count - 1; i >= 0; i--)
            if (acl[i] is CommonAce { AceQualifier: AceQualifier.AccessDenied, IsInherited: false } deny && (deny.AccessMask & FileAccessNative.WriteAttributes) != 0)
                if ((deny.AccessMask &= ~(int)FileAccessNative.WriteAttributes) == 0) acl.RemoveAce(i);
        // Finds the end of the leading explicit deny entries, so the new allow entry lands after
        // the explicit denials, where canonical order puts explicit allows.
        var at = 0;
        while (at < acl.Count && !acl[at].IsInherited && acl[at] is CommonAce { AceQualifier: AceQualifier.AccessDenied }) at++;
        // Grants only write attributes, to the operator, and without inheritance to child items.
        acl.InsertAce(at, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, (int)FileAccessNative.WriteAttributes, new SecurityIdentifier(Operator), false, null));
        Set(handle, DaclInfo | ((descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0 ? ProtectedDacl : UnprotectedDacl), acl, null);
    }

    /// <summary>The permissions of the folder an item lives in, so a later restore can see the folder is unchanged.</summary>
    public static string Expected(string item, string scope)
    {
        var folder = FileAccessPolicy.Normalize(scope);
        // The item must sit directly in scope, not deeper below it.
        if (!string.Equals(Path.GetDirectoryName(FileAccessPolicy.Normalize(item)), folder, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The item is outside its folder.");
        // Only the owner, group and access list are captured, so this works without the audit
        // privilege.
        using var handle = FileAccessNative.Open(folder, FileAccessNative.Read, 7);
        return Capture(handle, false);
    }

    static void Set(SafeFileHandle handle, uint info, RawAcl? dacl, RawAcl? sacl)
    {
        // Owner and group are passed as null and are not named in info, so they stay as they are.
        var error = NativeMethods.SetSecurityInfo(handle, NativeMethods.FileObject, info, null, null, Binary(dacl), Binary(sacl));
        if (error != 0) throw new Win32Exception((int)error);
    }

    static byte[]? Binary(RawAcl? acl)
    {
        if (acl is null) return null;
        var bytes = new byte[acl.BinaryLength];
        acl.GetBinaryForm(bytes, 0);
        return bytes;
    }
}

/// <summary>
/// Win32 imports for security descriptors and token privileges; the two security calls return their
/// error code directly instead of setting the last error.
/// </summary>
internal static class NativeMethods
{
    internal const string DefaultDataStream = "::$DATA";
    internal const int FileObject = 1;
    const uint AdjustPrivileges = 0x20, Query = 8, PrivilegeEnabled = 2;
    const int NotAllAssigned = 1300;

    /// <summary>
    /// Matches TOKEN_PRIVILEGES holding a single LUID_AND_ATTRIBUTES entry.
    /// </summary>
    struct TokenPrivilege
    {
        public uint Count;
        public uint LuidLow;
        public int LuidHigh;
        public uint Attributes;
    }

    [DllImport("advapi32.dll", EntryPoint = "GetSecurityInfo")]
    internal static extern uint GetSecurityInfo(SafeFileHandle handle, int type, uint info, out nint owner, out nint group, out nint dacl, out nint sacl, out nint descriptor);

    [DllImport("advapi32.dll", EntryPoint = "SetSecurityInfo")]
    internal static extern uint SetSecurityInfo(SafeFileHandle handle, int type, uint info, byte[]? owner, byte[]? group, byte[]? dacl, byte[]? sacl);

    [DllImport("advapi32.dll", EntryPoint = "GetSecurityDescriptorLength")]
    internal static extern uint GetSecurityDescriptorLength(nint descriptor);

    [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
    internal static extern nint LocalFree(nint memory);

    [DllImport("advapi32.dll", EntryPoint = "OpenProcessToken", SetLastError = true)]
    static extern bool OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", EntryPoint = "AdjustTokenPrivileges", SetLastError = true)]
    static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disableAll, ref TokenPrivilege state, uint length, nint previous, nint returned);

    /// <summary>Enables a privilege the process token holds; false when the token does not hold it.</summary>
    internal static bool EnablePrivilege(string name)
    {
        // -1 is the pseudo-handle for the current process.
        if (!OpenProcessToken(-1, AdjustPrivileges | Query, out var token)) throw new Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        {
            if (!LookupPrivilegeValue(null, name, out var luid)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // The 64-bit LUID is split into the low and high parts the struct expects.
            var state = new TokenPrivilege { Count = 1, LuidLow = (uint)luid, LuidHigh = (int)(luid >> 32), Attributes = PrivilegeEnabled };
            if (!AdjustTokenPrivileges(token, false, ref state, (uint)Marshal.SizeOf<TokenPrivilege>(), 0, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
            // AdjustTokenPrivileges succeeds even when the token lacks the privilege and reports
            // that as last error 1300 (not all assigned), so the result is read from the last
            // error.
            return Marshal.GetLastWin32Error() != NotAllAssigned;
        }
    }
}
