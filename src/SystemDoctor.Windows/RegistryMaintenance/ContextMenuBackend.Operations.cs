/*
 * Checks, scans and changes machine-wide registry trees for context menu handlers, COM classes and
 * uninstall entries. Scan lists every key under each source root in the 64-bit and 32-bit views,
 * captures and inspects it, and reports coverage per source. InspectCom and InspectUninstaller
 * allow removal only when a tree's files are shown to be missing. ContextTreeSession removes or
 * restores one tree inside a registry transaction that re-reads the tree and commits last.
 * ContextSecurityPrivilege is held during the scan and each tree change, and it puts the token
 * back on dispose.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Windows.Services;

namespace SystemDoctor.Windows.RegistryMaintenance;

public sealed partial class ContextMenuBackend
{
  // KEY_READ | ACCESS_SYSTEM_SECURITY: values, names, the key's descriptor and its audit list.
  private const uint FullRead = 0x01020019u;

  public RegistryAccess CheckAccess()
  {
    // Both the manager flag and administrator membership are needed before privileges are tried.
    if (!manager || !WindowsServiceBackend.IsAdministrator)
      return new(false, "Only an administrator can change machine-wide registry entries; open this window from SystemDoctor, which starts it with administrator rights.");
    try
    {
      // Creating the helper shows both privileges can be enabled; disposing it right away puts the
      // token back as it was.
      using var privilege = new ContextSecurityPrivilege();
      return new(true, "Machine-wide registry entries can be changed; each one is backed up with its permissions first.");
    }
    catch (Exception error) when (RegistryErrors.Expected(error))
    {
      return new(false, "The registry entries cannot be changed: " + error.Message, (error as Win32Exception)?.NativeErrorCode);
    }
  }

  /// <summary>Every key directly under this kind's roots in All Users Classes (or Uninstall), both registry views, read with its permissions and inspected.</summary>
  private RegistryScan Scan(IReadOnlyList<string> exclusions, IProgress<RegistryCoverage> progress, CancellationToken token)
  {
    using var privilege = new ContextSecurityPrivilege();
    var items = new List<RegistryCandidate>();
    var warnings = new List<string>();
    var coverage = new List<RegistryCoverage>();
    // Package roots are refreshed for COM and uninstall scans; a failure becomes a warning, and
    // while packageRoots is null InspectCom returns an error result for each class instead of
    // checking it.
    if (Kind is RegistryTreeKind.ComComponents or RegistryTreeKind.Uninstaller)
      try { ReadPackageRoots(); }
      catch (Exception e) when (RegistryErrors.Expected(e)) { warnings.Add(e.Message); }
    (string Rule, string Path)[] sources = Kind switch
    {
      RegistryTreeKind.ComComponents => [(ComComponentsPolicy.Rule, ComComponentsPolicy.ClsidKey)],
      RegistryTreeKind.Uninstaller => [(UninstallerPolicy.RuleId, UninstallerPolicy.Key)],
      _ => [(ContextMenuPolicy.StaticRule, @"Software\Classes\" + ContextMenuPolicy.FileShellRoot),
        .. ContextMenuPolicy.Roots.Select(r => (ContextMenuPolicy.ComRule, @"Software\Classes\" + r))]
    };
    // Native paths already read; when both views pin the same key, the second is skipped so its
    // entries are not listed twice.
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var (rule, path) in sources)
    {
      // Counts, state and message accumulate over both views of one source.
      int inspected = 0, found = 0;
      var state = RegistryCoverageState.Complete;
      var message = "";
      foreach (var view in new[] { RegistryBitness.Registry64, RegistryBitness.Registry32 })
      {
        token.ThrowIfCancellationRequested();
        var parent = new RegistryAddress(RegistryHiveScope.LocalMachine, view, path, "");
        string[] names;
        // A root absent in a view is skipped without affecting coverage; any other expected error
        // marks the source Partial with its message, the last one winning.
        try
        {
          using var key = Pin(parent);
          if (!seen.Add(key.NativePath)) continue; // a view that shares the same key
          // A listing that skipped names marks the source Partial but still inspects the names it
          // returned.
          names = RegistryNative.Enumerate(key.Key, true, out var skipped, 65_536);
          if (skipped) { state = RegistryCoverageState.Partial; message = "Not every key could be listed."; }
        }
        catch (FileNotFoundException) { continue; }
        catch (Exception e) when (RegistryErrors.Expected(e)) { state = RegistryCoverageState.Partial; message = e.Message; continue; }
        foreach (var name in names)
        {
          token.ThrowIfCancellationRequested();
          var root = parent with { KeyPath = path + "\\" + name };
          RegistryCandidate item;
          try
          {
            // A COM class for which ComScanSummary returns anything is left out entirely, neither
            // counted nor warned about.
            if (Kind == RegistryTreeKind.ComComponents && ComScanSummary(root) is not null) continue; // more than direct servers
            item = Inspect(Capture(root, rule, true), exclusions, true);
          }
          catch (FileNotFoundException) { continue; }
          catch (Exception e) when (RegistryErrors.Expected(e))
          {
            // An uninstall entry that cannot be taken whole is still listed, read-only, by its display name.
            RegistryTreeSnapshot summary = null;
            // Only an uninstall entry gets the read-only fallback; any other kind, or a failed
            // summary, ends as a warning.
            if (Kind == RegistryTreeKind.Uninstaller)
              try { summary = UninstallerSummary(root); }
              catch (Exception again) when (RegistryErrors.Expected(again)) { }
            if (summary is null) { warnings.Add(path + "\\" + name + ": " + e.Message); continue; }
            item = new(RegistryTreePolicy.Representative(summary)!, "", RegistryTargetState.Unknown, false, e.Message) { RuleId = summary.RuleId, Tree = summary };
          }
          // Inspected counts every listed item, read-only ones included; found counts only those
          // RegistryRules.Eligible accepts.
          inspected++;
          if (RegistryRules.Eligible(item)) found++;
          items.Add(item);
        }
      }
      // One coverage entry per source, reported once both views are done.
      var entry = new RegistryCoverage(rule, path, state, inspected, found, message);
      progress?.Report(entry);
      coverage.Add(entry);
    }
    return new RegistryScan(DateTime.UtcNow, items, warnings) { Coverage = coverage };
  }

  /// <summary>A COM class whose every direct server file is missing from a local drive, and none protected or excluded.</summary>
  private RegistryCandidate InspectCom(RegistryTreeSnapshot tree, IReadOnlyList<string> exclusions, bool full)
  {
    var v = ContextMenuPolicy.Representative(tree);
    // Built outside the try so evidence gathered before an error is still returned.
    var servers = new List<RegistryServerEvidence>();
    try
    {
      ComComponentsPolicy.Validate(tree, full);
      if (packageRoots is null) throw new IOException("Windows package roots are temporarily unavailable.");
      foreach (var server in ComComponentsPolicy.Servers(tree))
      {
        // Protected targets count as Present, excluded ones as Unknown, and the rest are probed on
        // disk.
        if (ComComponentsPolicy.ProtectedTarget(server.Target,
          Environment.GetFolderPath(Environment.SpecialFolder.Windows),
          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), packageRoots))
          servers.Add(new(server.Kind, server.Target, RegistryTargetState.Present, "A Windows or package server is kept."));
        else if (CleanupPolicy.IsExcluded(server.Target, exclusions))
          servers.Add(new(server.Kind, server.Target, RegistryTargetState.Unknown, RegistryMessages.OutsideScanTitle));
        else
        {
          var state = ProbeLocalTarget(server.Target);
          servers.Add(new(server.Kind, server.Target, state, state == RegistryTargetState.MissingLocal ? "The server file is missing." : "The server file is present or cannot be checked."));
        }
      }
      // e.g. servers MissingLocal and Unknown give Unavailable, MissingLocal and Present give
      // Present; only all-MissingLocal servers give MissingLocal.
      var target = servers.All(s => s.State == RegistryTargetState.MissingLocal) ? RegistryTargetState.MissingLocal
        : servers.Any(s => s.State == RegistryTargetState.Present) ? RegistryTargetState.Present : RegistryTargetState.Unavailable;
      // Removal needs the manager flag, a full capture and a MissingLocal target; the reason is
      // picked as removable, then Present, then not a full read, then not disproved.
      bool allow = manager && full && target == RegistryTargetState.MissingLocal;
      return new(v, string.Join("; ", servers.Select(s => s.Target)), target, allow,
        allow ? "Every direct server of this class is missing." : target == RegistryTargetState.Present ? "A server of this class is present or protected." : !full ? "Revalidation is required." : "The servers cannot be disproved.")
        { RuleId = tree.RuleId, Tree = tree.Freeze(), Servers = servers };
    }
    catch (Exception e) when (RegistryErrors.Expected(e))
    {
      return new(v, "", RegistryTargetState.Unknown, false, e.Message) { RuleId = tree.RuleId, Tree = tree.Freeze(), Servers = servers };
    }
  }

  /// <summary>A Programs and Features entry whose uninstall program and install folder are both missing, neither protected or excluded.</summary>
  private RegistryCandidate InspectUninstaller(RegistryTreeSnapshot tree, IReadOnlyList<string> exclusions, bool full)
  {
    var v = ContextMenuPolicy.Representative(tree);
    // Declared outside the try so an error result can still show the executable once Targets has
    // read it.
    string command = "";
    try
    {
      UninstallerPolicy.Validate(tree, full);
      var targets = UninstallerPolicy.Targets(tree);
      command = targets.Executable;
      ProtectUninstallerTargets(targets, exclusions);
      var program = ProbeLocalTarget(targets.Executable);
      var folder = ProbeLocalTarget(targets.Directory);
      // Both must be missing for MissingLocal; e.g. program MissingLocal with folder Unavailable
      // gives Unavailable, so the entry is kept.
      var target = program == RegistryTargetState.MissingLocal && folder == RegistryTargetState.MissingLocal ? RegistryTargetState.MissingLocal
        : program == RegistryTargetState.Present || folder == RegistryTargetState.Present ? RegistryTargetState.Present : RegistryTargetState.Unavailable;
      bool allow = manager && full && target == RegistryTargetState.MissingLocal;
      return new(v, command, target, allow,
        allow ? "The program and its folder are gone." : target == RegistryTargetState.Present ? "The program or its folder is present." : !full ? "Revalidation is required." : "The program cannot be disproved.")
        { RuleId = tree.RuleId, Tree = tree.Freeze() };
    }
    catch (Exception e) when (RegistryErrors.Expected(e))
    {
      return new(v, command, RegistryTargetState.Unknown, false, e.Message) { RuleId = tree.RuleId, Tree = tree.Freeze() };
    }
  }

  /// <summary>The reviewed tree, changed in one kernel transaction that re-reads it first and commits only when it matches.</summary>
  private sealed class ContextTreeSession(ContextMenuBackend backend, RegistryTreeSnapshot tree, bool writable) : IRegistryTreeSession
  {
    /// <summary>
    /// Set just before Commit, so a caller can tell a failure before the commit from one during it.
    /// </summary>
    public bool CommitAttempted { get; private set; }

    public RegistryTreeSnapshot Read()
    {
      // A tree that no longer exists reads as null.
      try { return backend.Capture(tree.Root, tree.RuleId, true); }
      catch (FileNotFoundException) { return null!; }
    }

    public RegistryTreeNode ReadParent()
    {
      // Only the parent path is used; the parent is pinned with FullRead so its permissions and
      // audit list can be read.
      RegistryTreePolicy.TryScope(tree.Root, tree.RuleId, out var parentPath, out _);
      using var privilege = new ContextSecurityPrivilege();
      using var parent = backend.Pin(tree.Root with { KeyPath = parentPath }, FullRead);
      return backend.ReadParentNode(parent.Key, tree.Root, true);
    }

    public void Remove(RegistryTreeSnapshot expected, IReadOnlyList<string> exclusions, CancellationToken token, Action validateRequest) =>
      Change(expected, false, token, validateRequest);

    public void Restore(RegistryTreeSnapshot expected, CancellationToken token, Action validateRequest) =>
      Change(expected, true, token, validateRequest);

    private void Change(RegistryTreeSnapshot expected, bool restoring, CancellationToken token, Action validateRequest)
    {
      // Only a writable session may change a tree, and only the tree it was opened for.
      if (!writable || expected.Root.Id != tree.Root.Id) throw new IOException("This registry tree session cannot change that tree.");
      RegistryTreePolicy.TryScope(expected.Root, expected.RuleId, out var parentPath, out var leaf);
      using var privilege = new ContextSecurityPrivilege();
      using var parent = backend.Pin(expected.Root with { KeyPath = parentPath }, FullRead);
      using var transaction = new RegistryNative.Transaction();
      // The tree is re-read through the transaction: a removal needs the preview's fingerprint,
      // and a restore needs the key to be absent.
      var current = backend.ReadTree(expected.Root, expected.RuleId, parent.Key, true, transaction);
      if (restoring ? current is not null : current?.Fingerprint != expected.Fingerprint)
        throw new IOException(restoring ? "The registry key already exists." : "The registry tree changed since the preview was created.");
      // Each key under the parent by its own native name (so a restored key keeps its letter case), shallowest first.
      var start = expected.Nodes.Single(n => n.RelativePath == "").NativeKeyPath.LastIndexOf('\\') + 1;
      // start is just past the last separator of the root node's native path, so
      // ...\CLSID\{A}\InprocServer32 sliced from start gives {A}\InprocServer32. Single requires
      // exactly one root node. Depth order puts the root at 0, a at 1 and a\b at 2, so parents are
      // created before children.
      var keys = expected.Nodes.OrderBy(n => n.RelativePath.Length == 0 ? 0 : n.RelativePath.Count(c => c == '\\') + 1)
        .Select(n => (Node: n, Path: n.NativeKeyPath[start..])).ToArray();
      // Each sliced native path must equal the leaf plus the node's relative path, ignoring case,
      // or the backup is rejected before anything is written.
      if (keys.Any(k => !k.Path.Equals(leaf + (k.Node.RelativePath.Length == 0 ? "" : "\\" + k.Node.RelativePath), StringComparison.OrdinalIgnoreCase)))
        throw new IOException(RegistryMessages.Invalid);
      if (restoring)
      {
        // Each created handle is kept so the finally block closes it whether or not a later step
        // throws.
        var created = new List<(SafeRegistryHandle Key, RegistryTreeNode Node)>();
        try
        {
          foreach (var (node, path) in keys)
          {
            token.ThrowIfCancellationRequested();
            var key = ContextRegistryNative.Create(parent.Key, path, expected.Root.View, transaction);
            created.Add((key, node));
            foreach (var value in node.Values) RegistryNative.Write(key, value);
          }
          // Permissions are set only after all keys and values are written, deepest key first.
          foreach (var (key, node) in Enumerable.Reverse(created)) ContextRegistryNative.SetSecurity(key, node.Security);
        }
        finally
        {
          foreach (var (key, _) in created) key.Dispose();
        }
        // The restored tree is read back inside the transaction and must match the backup
        // fingerprint; throwing here means Commit is never reached.
        if (backend.ReadTree(expected.Root, expected.RuleId, parent.Key, true, transaction)?.Fingerprint != expected.Fingerprint)
          throw new IOException("The restored registry tree does not match the backup.");
      }
      else
      {
        // Deletion runs deepest first, the reverse of the depth order.
        foreach (var (_, path) in Enumerable.Reverse(keys))
        {
          token.ThrowIfCancellationRequested();
          ContextRegistryNative.Delete(parent.Key, path, expected.Root.View, transaction);
        }
      }
      token.ThrowIfCancellationRequested();
      // The request is checked once more as the last step; an exception here also means Commit is
      // never called.
      validateRequest();
      CommitAttempted = true;
      transaction.Commit();
    }

    /// <summary>
    /// The session holds no handles of its own; Read, ReadParent and Change each open and close
    /// what they use.
    /// </summary>
    public void Dispose() { }
  }

  /// <summary>Enables the security (audit lists) and restore (owners) privileges of this process while held; disposing puts back what it changed.</summary>
  private sealed class ContextSecurityPrivilege : IDisposable
  {
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", EntryPoint = "LookupPrivilegeValueW", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValue(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disableAll, byte[] state, int length, byte[]? previous, out int returned);

    [DllImport("kernel32.dll")]
    private static extern nint GetCurrentProcess();

    private readonly SafeAccessTokenHandle token;
    /// <summary>
    /// Room for a count and two 12-byte entries, each an 8-byte LUID and 4-byte attributes, the
    /// same size as the new state.
    /// </summary>
    private readonly byte[] previous = new byte[4 + 12 * 2];
    private readonly int previousLength;

    internal ContextSecurityPrivilege()
    {
      // Opens this process's token; a failure throws before any privilege is changed.
      if (!OpenProcessToken(GetCurrentProcess(), 0x0020 | 0x0008, out token)) throw new Win32Exception(Marshal.GetLastWin32Error());
      try
      {
        // TOKEN_PRIVILEGES: a count, then per privilege its LUID and SE_PRIVILEGE_ENABLED.
        var state = new byte[previous.Length];
        BitConverter.TryWriteBytes(state.AsSpan(0), 2);
        var offset = 4;
        foreach (var name in new[] { "SeSecurityPrivilege", "SeRestorePrivilege" })
        {
          if (!LookupPrivilegeValue(null, name, out var luid)) throw new Win32Exception(Marshal.GetLastWin32Error());
          BitConverter.TryWriteBytes(state.AsSpan(offset), luid);
          BitConverter.TryWriteBytes(state.AsSpan(offset + 8), 2);
          offset += 12;
        }
        // previous receives the state the two privileges had, and previousLength its size, for
        // Dispose to put back.
        if (!AdjustTokenPrivileges(token, false, state, state.Length, previous, out previousLength)) throw new Win32Exception(Marshal.GetLastWin32Error());
        // A successful call can still leave this last-error code; the earlier state is then put
        // back and access is refused.
        if (Marshal.GetLastWin32Error() == 1300)
        {
          AdjustTokenPrivileges(token, false, previous, 0, null, out _);
          throw new UnauthorizedAccessException("The security and restore privileges of an administrator are required.");
        }
      }
      catch
      {
        // A constructor that throws never reaches Dispose, so the token is closed here before
        // rethrowing.
        token.Dispose();
        throw;
      }
    }

    public void Dispose()
    {
      // Writes back the recorded earlier state, so a privilege that was already enabled stays
      // enabled.
      AdjustTokenPrivileges(token, false, previous, 0, null, out _);
      token.Dispose();
    }
  }
}
