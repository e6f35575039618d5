/*
 * Builds a map from each file path that Windows Installer reports for a component to the component
 * and product that list it, and answers whether a given file is owned. Read walks every component,
 * then every client product of each component, then asks for that component's path through an
 * IWindowsInstallerInventoryApi. The resulting inventory is cached in the instance and reread only
 * when a caller asks for a fresh read. Every raw row is also hashed, so each answer carries a
 * fingerprint of the inventory it came from and a flag for whether any enumeration failed.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using SystemDoctor.Core.RegistryMaintenance;

namespace SystemDoctor.Windows.RegistryMaintenance;

/// <summary>msi.dll's component, client and component-path enumeration for every user and the machine.</summary>
internal sealed class MsiInventoryApi : IWindowsInstallerInventoryApi
{
    private const string Everyone = "S-1-1-0";
    /// <summary>
    /// 7 combines the user-managed, user-unmanaged and machine install contexts (1, 2 and 4).
    /// </summary>
    private const uint AllContexts = 7;

    [DllImport("msi.dll", EntryPoint = "MsiEnumComponentsExW", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumComponentsEx(string? userSid, uint context, uint index, StringBuilder component, out uint installedContext, StringBuilder sid, ref uint sidLength);

    [DllImport("msi.dll", EntryPoint = "MsiEnumClientsExW", CharSet = CharSet.Unicode)]
    private static extern uint MsiEnumClientsEx(string component, string? userSid, uint context, uint index, StringBuilder product, out uint installedContext, StringBuilder sid, ref uint sidLength);

    [DllImport("msi.dll", EntryPoint = "MsiGetComponentPathExW", CharSet = CharSet.Unicode)]
    private static extern int MsiGetComponentPathEx(string product, string component, string? userSid, uint context, StringBuilder path, ref uint pathLength);

    /// <summary>
    /// Returns msi's error code unchanged; the caller handles MoreData by enlarging sid and
    /// retrying the same index.
    /// </summary>
    public uint Component(uint index, StringBuilder component, out uint context, StringBuilder sid, ref uint sidLength) =>
        MsiEnumComponentsEx(Everyone, AllContexts, index, component, out context, sid, ref sidLength);

    public uint Client(string component, uint index, StringBuilder product, out uint context, StringBuilder sid, ref uint sidLength) =>
        MsiEnumClientsEx(component, Everyone, AllContexts, index, product, out context, sid, ref sidLength);

    // A machine installation has no user SID.
    public int Path(string product, string component, string sid, uint context, StringBuilder path, ref uint pathLength) =>
        MsiGetComponentPathEx(product, component, sid.Length == 0 ? null : sid, context, path, ref pathLength);
}

/// <summary>Windows Installer's own record of which component names a file, read once per scan and bound to the reviewed value.</summary>
public sealed class WindowsInstallerOwnership : IInstallerOwnershipProvider
{
    /// <summary>
    /// Win32 results of the enumeration calls: 234 means a buffer was too small, 259 that the index
    /// passed the last item.
    /// </summary>
    private const uint Success = 0, MoreData = 234, NoMoreItems = 259;
    /// <summary>
    /// INSTALLSTATE results of the path call; Absent, Local and Source are the states under which a
    /// returned path is recorded as owned.
    /// </summary>
    private const int MoreDataState = -3, InvalidArgument = -2, BadConfiguration = -6, Absent = 2, Local = 3, Source = 4;
    private readonly IWindowsInstallerInventoryApi api;
    /// <summary>
    /// Inventory from the last Read; null until the first Observe.
    /// </summary>
    private Inventory? inventory;

    /// <summary>
    /// Owners maps a path, compared case-insensitively, to a description of its component and
    /// product; Complete is false when any enumeration or path call failed.
    /// </summary>
    private sealed record Inventory(Dictionary<string, string> Owners, string Sha256, bool Complete);

    public WindowsInstallerOwnership() : this(new MsiInventoryApi()) { }

    internal WindowsInstallerOwnership(IWindowsInstallerInventoryApi api) => this.api = api;

    public InstallerOwnershipProof Observe(string target, string binding, bool fresh, CancellationToken token)
    {
        // The cache is reused unless fresh is set or nothing has been read yet; a fresh read
        // replaces the cache for later calls.
        var read = fresh || inventory is null ? inventory = Read(token) : inventory;
        var owned = read.Owners.TryGetValue(target, out var owner);
        // A missing entry counts as ConfirmedUnowned only after a complete read; after a partial
        // read it stays Unknown, because the part that failed might have listed the file.
        var state = owned ? InstallerOwnershipState.Owned : read.Complete ? InstallerOwnershipState.ConfirmedUnowned : InstallerOwnershipState.Unknown;
        return new(InstallerOwnershipProof.CurrentKind, 1, state, binding, read.Sha256,
            owned ? "Windows Installer lists this file for " + owner + "."
            : read.Complete ? "No Windows Installer component lists this file; it stays review-only."
            : "Windows Installer's components could not all be read; this file stays review-only.", read.Complete);
    }

    private Inventory Read(CancellationToken token)
    {
        var owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var lines = new List<string>();
        var complete = true;
        var sid = new StringBuilder(256);
        // Components are enumerated by index until NoMoreItems; any other error marks the read
        // incomplete and stops all enumeration, keeping what was gathered.
        for (uint i = 0; ; i++)
        {
            token.ThrowIfCancellationRequested();
            // 39 characters hold a braced GUID of 38 characters plus its terminating null.
            var component = new StringBuilder(39);
            var sidLength = (uint)sid.Capacity;
            var error = api.Component(i, component, out _, sid, ref sidLength);
            // On MoreData, sidLength holds the needed size, so the buffer is replaced with one a
            // character larger and the same index is asked again; the larger buffer stays in use
            // for later calls.
            if (error == MoreData) { sid = new StringBuilder((int)sidLength + 1); sidLength = (uint)sid.Capacity; error = api.Component(i, component, out _, sid, ref sidLength); }
            if (error == NoMoreItems) break;
            if (error != Success) { complete = false; break; }
            var code = component.ToString();
            for (uint j = 0; ; j++)
            {
                var product = new StringBuilder(39);
                sidLength = (uint)sid.Capacity;
                // Lists each product using this component; the returned sid and context say which
                // user, or the machine, has that client.
                error = api.Client(code, j, product, out var context, sid, ref sidLength);
                if (error == MoreData) { sid = new StringBuilder((int)sidLength + 1); sidLength = (uint)sid.Capacity; error = api.Client(code, j, product, out context, sid, ref sidLength); }
                if (error == NoMoreItems) break;
                if (error != Success) { complete = false; break; }
                var path = new StringBuilder(260);
                var pathLength = (uint)path.Capacity;
                // An empty sid means a machine client and is passed on as null.
                var state = api.Path(product.ToString(), code, sid.ToString(), context, path, ref pathLength);
                if (state == MoreDataState) { path = new StringBuilder((int)pathLength + 1); pathLength = (uint)path.Capacity; state = api.Path(product.ToString(), code, sid.ToString(), context, path, ref pathLength); }
                // These states mean the path could not be read: the inventory becomes incomplete,
                // but enumeration goes on with the next client.
                if (state is InvalidArgument or BadConfiguration or MoreDataState) complete = false;
                // Every client row goes into the fingerprint, failed ones included, so a change in
                // any state or path changes the hash.
                lines.Add($"{code}|{product}|{context}|{sid}|{state}|{path}");
                // The pattern binds before &&, so this means (Local, Source or Absent) and a
                // non-empty path. TryAdd keeps the first owner found: if two products list the
                // same path, the one enumerated first is named.
                if (state is Local or Source or Absent && path.Length > 0) owners.TryAdd(path.ToString(), $"component {code} of product {product}");
            }
        }
        // Rows are sorted ordinally before joining, so the hash does not depend on the order msi
        // returns them in.
        var sha = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines.Order(StringComparer.Ordinal)))));
        return new(owners, sha, complete);
    }
}
