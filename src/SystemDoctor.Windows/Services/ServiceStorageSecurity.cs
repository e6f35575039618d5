using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SystemDoctor.Windows.Services;

/// <summary>Creates storage that only SYSTEM and Administrators may change, and checks that existing storage is so.</summary>
public static class ServiceStorageSecurity
{
    // Owned by Administrators; full control for SYSTEM and Administrators only, not inherited from the parent.
    private const string Descriptor = "O:BAD:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)";

    // FILE_WRITE_DATA, FILE_APPEND_DATA, FILE_WRITE_EA, FILE_DELETE_CHILD, FILE_WRITE_ATTRIBUTES, DELETE, WRITE_DAC,
    // WRITE_OWNER, GENERIC_ALL, GENERIC_WRITE.
    private const int WriteRights = 0x2 | 0x4 | 0x10 | 0x40 | 0x100 | 0x10000 | 0x40000 | 0x80000 | 0x10000000 | 0x40000000;

    /// <summary>A SECURITY_ATTRIBUTES for CreateDirectoryW / CreateFileW carrying the admin-only descriptor.</summary>
    public sealed class Attributes : IDisposable
    {
        private nint descriptor;

        public Attributes()
        {
            // Revision 1 is the SDDL revision. Dispose frees the descriptor with LocalFree.
            if (!ConvertStringSecurityDescriptorToSecurityDescriptor(Descriptor, 1, out descriptor, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            // InheritHandle stays 0, so handles created with these attributes are not inherited.
            Pointer = Marshal.AllocHGlobal(Marshal.SizeOf<SecurityAttributes>());
            Marshal.StructureToPtr(new SecurityAttributes { Length = (uint)Marshal.SizeOf<SecurityAttributes>(), SecurityDescriptor = descriptor }, Pointer, false);
        }

        public nint Pointer { get; private set; }

        public void Dispose()
        {
            // Both fields are zeroed, so a second Dispose frees nothing twice.
            if (Pointer != 0) Marshal.FreeHGlobal(Pointer);
            if (descriptor != 0) LocalFree(descriptor);
            Pointer = 0;
            descriptor = 0;
        }
    }

    public static void ValidateDirectory(string path)
    {
        var info = new DirectoryInfo(path);
        // A reparse point is refused so a junction or link cannot send the storage elsewhere.
        if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Storage folder is missing or redirected: " + path);
        if (!IsTrusted(new RawSecurityDescriptor(info.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access).GetSecurityDescriptorBinaryForm(), 0)))
            throw new UnauthorizedAccessException("Storage folder has untrusted security: " + path);
    }

    public static void ValidateFile(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Attributes.HasFlag(FileAttributes.ReparsePoint)) throw new IOException("Stored file is missing or redirected: " + path);
        if (!IsTrusted(new RawSecurityDescriptor(info.GetAccessControl(AccessControlSections.Owner | AccessControlSections.Access).GetSecurityDescriptorBinaryForm(), 0)))
            throw new UnauthorizedAccessException("Stored file has untrusted security: " + path);
    }

    /// <summary>Checks the file that is already open, so a folder swapped after the path check is not trusted.</summary>
    public static void ValidateFile(FileStream stream)
    {
        if (!IsTrusted(new RawSecurityDescriptor(stream.GetAccessControl().GetSecurityDescriptorBinaryForm(), 0)))
            throw new UnauthorizedAccessException("Stored file has untrusted security: " + stream.Name);
    }

    /// <summary>True when SYSTEM or Administrators own the object and nobody else is allowed to change it.</summary>
    public static bool IsTrusted(RawSecurityDescriptor descriptor)
    {
        // A missing owner or a null DACL fails the check; a null DACL would grant everyone full
        // access.
        if (descriptor.Owner is not { } owner || !Trusted(owner) || descriptor.DiscretionaryAcl is not { } acl) return false;
        foreach (var ace in acl)
        {
            // An ACE that is not a QualifiedAce, such as a custom ACE, fails the check because its
            // rights cannot be read here.
            if (ace is not QualifiedAce qualified) return false;
            // Deny entries and read-only grants to other SIDs are allowed. Only a write-capable
            // allow for them fails.
            if (qualified.AceQualifier == AceQualifier.AccessAllowed && (qualified.AccessMask & WriteRights) != 0 && !Trusted(qualified.SecurityIdentifier)) return false;
        }
        return true;
    }

    /// <summary>
    /// Only LocalSystem and BUILTIN\Administrators count, not individual administrator accounts.
    /// </summary>
    private static bool Trusted(SecurityIdentifier sid) =>
        sid.IsWellKnown(WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);

    [StructLayout(LayoutKind.Sequential)]
    private struct SecurityAttributes
    {
        public uint Length;
        public nint SecurityDescriptor;
        public int InheritHandle;
    }

    [DllImport("advapi32.dll", EntryPoint = "ConvertStringSecurityDescriptorToSecurityDescriptorW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool ConvertStringSecurityDescriptorToSecurityDescriptor(string descriptor, uint revision, out nint security, nint size);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint memory);
}
