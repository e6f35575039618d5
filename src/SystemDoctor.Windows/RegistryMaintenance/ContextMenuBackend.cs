/*
 * Builds, inspects and validates registry tree snapshots for three kinds of entry, chosen by Kind:
 * shell context-menu handlers, COM class registrations and uninstall entries. Capture pins the
 * root's parent key and ReadTree walks it into nodes holding values, class and security, within
 * fixed size limits. Inspect then works out whether the entry's target still exists and allows
 * removal only for an administrator manager on a full snapshot. The restore validators re-check
 * ownership, the policy, protected locations and the live exclusions, and ReadPackageRoots must
 * run before any target protection check. When a fixture root is set, every key is redirected
 * beneath an HKU test hive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using SystemDoctor.Core.Cleanup;
using SystemDoctor.Core.RegistryMaintenance;
using SystemDoctor.Core.Shortcuts;
using SystemDoctor.Windows.Services;
using SystemDoctor.Windows.Shortcuts;

namespace SystemDoctor.Windows.RegistryMaintenance;

// The value-based IRegistryBackend methods are not supported by this backend
// and therefore fail closed.
public sealed partial class ContextMenuBackend : IRegistryBackend, IRegistryTreeBackend
{
  /// <summary>
  /// Stays null until ReadPackageRoots runs, and is an empty list in fixture mode;
  /// ProtectUninstallerTargets treats null as an unavailable topology and throws.
  /// </summary>
  private IReadOnlyList<string> packageRoots;
  /// <summary>
  /// Set only from the constructors; it gates OpenTree and is required before Inspect allows a
  /// removal.
  /// </summary>
  private readonly bool manager;
  /// <summary>
  /// Set only by the fixture constructor; Physical then maps every non-CLSID path into the
  /// fixture's "Shared" folder instead of a per-view folder.
  /// </summary>
  private readonly bool sharedFixtureHandlers;

  internal void ReadPackageRoots() => packageRoots = FixtureRoot is null ? ComPackageLocations.Read() : [];

  internal void SetComKind() => Kind = RegistryTreeKind.ComComponents;
  /// <summary>
  /// Returns null when the key holds only one or two server subkeys (InprocServer32, LocalServer32
  /// or InprocHandler32), every value name is empty and nothing was skipped. For example, a key
  /// with just InprocServer32 and a default value yields null. Otherwise it yields a one-node
  /// summary holding the value read at the address, plus the live parent node.
  /// </summary>
  private RegistryTreeSnapshot ComScanSummary(RegistryAddress a)
  {
    using var key = Pin(a, RegistryNative.KeyQueryValue | RegistryNative.KeyEnumerateSubKeys);
    var subkeys = RegistryNative.Enumerate(key.Key, true, out var skippedKeys, 2);
    var values = RegistryNative.Enumerate(key.Key, false, out var skippedValues, 1);
    if (!skippedKeys && !skippedValues && subkeys.Length is 1 or 2 && subkeys.All(x =>
          x.Equals("InprocServer32", StringComparison.OrdinalIgnoreCase) ||
          x.Equals("LocalServer32", StringComparison.OrdinalIgnoreCase) ||
          x.Equals("InprocHandler32", StringComparison.OrdinalIgnoreCase)) && values.All(x => x == ""))
      return null;
    var value = RegistryNative.Read(key.Key, a);
    var node = new RegistryTreeNode("", key.NativePath, "",
      new RegistrySecuritySnapshot(new byte[1], "", false), value != null ? [value] : System.Array.Empty<RegistryValueSnapshot>());
    return new(a, ComComponentsPolicy.Rule, ReadParentNode(key.Parent, a, false), [node]);
  }
  /// <summary>
  /// Pins each of the other three hive and view combinations of the root. Any that exists must
  /// resolve to the same native path as the snapshot's root node, or this throws. A counterpart
  /// that is missing (FileNotFoundException) is accepted.
  /// </summary>
  private void CheckComCounterparts(RegistryTreeSnapshot tree)
  {
    var path = tree.Nodes.Single(n => n.RelativePath == "").NativeKeyPath;
    foreach (var hive in new[] { RegistryHiveScope.LocalMachine, RegistryHiveScope.CurrentUser })
      foreach (var bitness in new[] { RegistryBitness.Registry64, RegistryBitness.Registry32 })
      {
        var candidate = tree.Root with { Hive = hive, View = bitness };
        if (candidate.Id == tree.Root.Id) continue;
        try { using var key = Pin(candidate); if (!key.NativePath.Equals(path, StringComparison.OrdinalIgnoreCase)) throw new IOException("COM native coordinate changed."); }
        catch (FileNotFoundException) { }
      }
  }
  /// <summary>
  /// Runs in order: ownership, the policy check, a package-root refresh, the counterpart check, and
  /// then each server target against the exclusions read now.
  /// </summary>
  internal void ValidateComRestore(RegistryTreeSnapshot tree)
  {
    if (Kind != RegistryTreeKind.ComComponents || tree.RuleId != ComComponentsPolicy.Rule)
      throw new IOException("The selected backend does not own this registry tree.");
    ComComponentsPolicy.Validate(tree, true);
    ReadPackageRoots();
    CheckComCounterparts(tree);
    foreach (var s in ComComponentsPolicy.Servers(tree))
      if (CleanupPolicy.IsExcluded(s.Target, RestoreExclusions()))
        throw new IOException("A restored COM root is excluded.");
  }
  internal RegistryTreeKind Kind { get; private set; }
  internal ContextMenuBackend(bool administratorManager, RegistryTreeKind kind) : this(administratorManager) => Kind = kind;
  internal string FixtureRoot { get; }
  internal Action AfterFirstDelete { get; set; }
  internal Action AfterFirstCreate { get; set; }
  internal bool SharedFixtureClasses { get; set; }
  /// <summary>
  /// Invoked at validation time, so the exclusions in force when a restore runs apply rather than
  /// those from capture. It defaults to none.
  /// </summary>
  internal Func<IReadOnlyList<string>> RestoreExclusions { get; set; } = () => [];
  public ContextMenuBackend(bool administratorManager = false) => manager = administratorManager;
  /// <summary>
  /// The root must be HKU, one segment, then ContextMenuFixture_ and 32 lowercase hex digits.
  /// Fixture backends are always managers.
  /// </summary>
  internal ContextMenuBackend(string fixtureRoot, bool sharedHandlers = false) : this(true)
  {
    if (!Regex.IsMatch(fixtureRoot, @"^HKU\\[^\\]+\\ContextMenuFixture_[0-9a-f]{32}$"))
      throw new ArgumentException("A context-menu fixture root is invalid.");
    FixtureRoot = fixtureRoot;
    sharedFixtureHandlers = sharedHandlers;
  }
  /// <summary>
  /// Uses &amp;&amp; before ||: the path goes to "Shared" for COM with shared classes, or for
  /// shared handlers outside CLSID. Otherwise it goes to the folder named by the view's numeric
  /// value. Example: with shared handlers, Software\Classes\*\shellex\X becomes
  /// FixtureRoot\Shared\Software\Classes\*\shellex\X.
  /// </summary>
  internal string Physical(RegistryAddress a)
  {
    if (FixtureRoot is null) return a.KeyPath;
    return FixtureRoot + "\\" + (Kind == RegistryTreeKind.ComComponents && SharedFixtureClasses ||
        sharedFixtureHandlers && !a.KeyPath.StartsWith(@"Software\Classes\CLSID", StringComparison.OrdinalIgnoreCase)
      ? "Shared" : ((int)a.View).ToString()) + "\\" + a.KeyPath;
  }
  /// <summary>
  /// Uninstaller fixtures are pinned as LocalMachine at the fixture path, and other fixtures at
  /// their physical path. Real current-user keys go through ContextClassesOrigin, and real machine
  /// keys open directly.
  /// </summary>
  internal RegistryNative.PinnedKey Pin(RegistryAddress a, uint access = RegistryNative.KeyQueryValue | RegistryNative.KeyEnumerateSubKeys) =>
    Kind == RegistryTreeKind.Uninstaller && FixtureRoot is not null
      ? RegistryNative.Pin(a with { Hive = RegistryHiveScope.LocalMachine }, Physical(a), access)
      : FixtureRoot is not null ? RegistryNative.Pin(a, Physical(a), access)
      : a.Hive == RegistryHiveScope.CurrentUser ? ContextClassesOrigin.Pin(a, access) : RegistryNative.Pin(a, Physical(a), access);
  /// <summary>
  /// Hashes the machine id, the current user's SID and the fixture root with a field that differs
  /// per kind. Profiles for different kinds, users or fixtures therefore never share one id.
  /// </summary>
  public string ProfileId
  {
    get
    {
      using var identity = WindowsIdentity.GetCurrent();
      if (Kind == RegistryTreeKind.Uninstaller)
        return RegistryHash.Of(new { MachineId = new WindowsServiceBackend().MachineId, User = identity.User?.Value, FixtureRoot, Uninstaller = 1 });
      if (Kind == RegistryTreeKind.ComComponents)
        return RegistryHash.Of(new { MachineId = new WindowsServiceBackend().MachineId, User = identity.User?.Value, FixtureRoot, Com = 1 });
      return RegistryHash.Of(new { MachineId = new WindowsServiceBackend().MachineId, User = identity.User?.Value, FixtureRoot, V = 1 });
    }
  }
  public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, CancellationToken token = default) => ScanAsync(exclusions, false, null, token);
  /// <summary>
  /// Scan runs on the thread pool with the token; the privacy flag is not passed to it.
  /// </summary>
  public Task<RegistryScan> ScanAsync(IReadOnlyList<string> exclusions, bool privacy, IProgress<RegistryCoverage> progress, CancellationToken token = default) =>
    Task.Run(() => Scan(exclusions, progress, token), token);
  public RegistryCandidate InspectTree(RegistryTreeSnapshot tree, IReadOnlyList<string> exclusions)
  {
    // The privilege stays held for the whole inspection and is released on return or exception.
    using var _ = new ContextSecurityPrivilege();
    // Both of these kinds need package roots for their protected-target checks; context menus do
    // not.
    if (Kind is RegistryTreeKind.ComComponents or RegistryTreeKind.Uninstaller)
      ReadPackageRoots();
    return Inspect(tree, exclusions, true);
  }
  private RegistryCandidate Inspect(RegistryTreeSnapshot tree, IReadOnlyList<string> exclusions, bool full)
  {
    if (Kind == RegistryTreeKind.Uninstaller) return InspectUninstaller(tree, exclusions, full);
    if (Kind == RegistryTreeKind.ComComponents) return InspectCom(tree, exclusions, full);
    var v = ContextMenuPolicy.Representative(tree);
    string command = "";
    try
    {
      ContextMenuPolicy.Validate(tree, full);
      // Flips the hive, with any non-machine hive mapping to LocalMachine. If the same key also
      // exists there, the entry is ambiguous and inspection fails as Unknown.
      var parent = tree.Root with { Hive = tree.Root.Hive != RegistryHiveScope.LocalMachine ? RegistryHiveScope.LocalMachine : RegistryHiveScope.CurrentUser };
      if (Exists(parent)) throw new IOException("Another registry hive is loaded.");
      RegistryTargetState target;
      if (tree.RuleId == ContextMenuPolicy.StaticRule)
      {
        // No execution-context-independent parser can know which raw variable a
        // configuration file defines. Fail closed instead of deleting a program
        // merely because its literal command text names a missing file.
        var cmd = tree.Nodes.Single(n => n.RelativePath == "command").Values.Single();
        // TryCommand extracts the target path and supplies the failure reason used as the
        // exception message.
        if (!ContextMenuPolicy.TryCommand(cmd, out command, out var reason)) throw new IOException(reason);
        if (!ContextMenuPolicy.ExecutionContextIndependent(cmd, command, Environment.GetFolderPath(Environment.SpecialFolder.Windows)))
          throw new IOException("The command uses the parent process environment.");
        if (CleanupPolicy.IsExcluded(command, exclusions)) throw new IOException("The command target is excluded.");
        // A network or unknown location counts as Unavailable, so it never becomes eligible for
        // removal.
        target = Shortcuts.ShortcutInspector.ProbeTarget(command) switch
        {
          ShortcutTargetState.MissingLocal => RegistryTargetState.MissingLocal,
          ShortcutTargetState.Present => RegistryTargetState.Present,
          ShortcutTargetState.NetworkOrUnknown => RegistryTargetState.Unavailable,
          _ => RegistryTargetState.Unknown,
        };
      }
      else
      {
        // For handler rules the CLSID stands in the command slot. The registration is orphaned
        // unless ClsidAbsent finds the class key.
        command = ContextMenuPolicy.Clsid(tree);
        target = RegistryTargetState.OrphanedRegistration;
        if (!ContextMenuPolicy.ClsidAbsent(tree.Root, command, Exists)) target = RegistryTargetState.Present;
      }
      // The pattern binds to target alone, so removal needs a manager, a full snapshot and a
      // MissingLocal or OrphanedRegistration target.
      bool allow = manager && full && target is RegistryTargetState.MissingLocal or RegistryTargetState.OrphanedRegistration;
      return new(v, command, target, allow,
        allow ? "Per-machine administrator removal is enabled." : target == RegistryTargetState.Present ? "The service registration is present." : !full ? "Revalidation is required." : "The target cannot be disproved."){RuleId = tree.RuleId,Tree=tree.Freeze()};
    }
    catch (Exception e) when (RegistryErrors.Expected(e))
    {
      // Any expected registry error becomes a disallowed Unknown candidate carrying the error
      // text, instead of propagating.
      return new(v, command, RegistryTargetState.Unknown, false, e.Message){RuleId = tree.RuleId,Tree=tree.Freeze()};
    }
  }
  /// <summary>
  /// Only a missing key counts as absent; access or other errors propagate to the caller.
  /// </summary>
  private bool Exists(RegistryAddress a)
  {
    try { using var key = Pin(a, RegistryNative.KeyQueryValue | RegistryNative.KeyEnumerateSubKeys); return true; }
    catch (FileNotFoundException) { return false; }
  }
  /// <summary>
  /// The security privilege is taken only for full captures. Reading starts at the root's parent
  /// path, so the root's own absence surfaces as FileNotFoundException rather than as an open
  /// failure.
  /// </summary>
  internal RegistryTreeSnapshot Capture(RegistryAddress root, string rule, bool full)
  {
    using var privilege = full ? new ContextSecurityPrivilege() : null;
    if (!RegistryTreePolicy.TryScope(root, rule, out var parentPath, out _))
      throw new IOException("The registry tree is outside its rule scope.");
    var start = root with { KeyPath = parentPath };
    using var key = Pin(start, full ? FullRead : RegistryNative.KeyQueryValue | RegistryNative.KeyEnumerateSubKeys);
    return ReadTree(root, rule, key.Key, full, null) ?? throw new FileNotFoundException("The root vanished.");
  }
  /// <summary>
  /// Walks depth-first with hard limits: at most 32 nodes, fewer than four separators per relative
  /// path, 128 values in total and 2000 child names per key. Example: reaching a\b\c\d\e, which has
  /// four backslashes, throws before that node is read.
  /// </summary>
  internal RegistryTreeSnapshot ReadTree(RegistryAddress root, string rule, SafeRegistryHandle parent,
    bool full, RegistryNative.Transaction tx)
  {
    if (Kind == RegistryTreeKind.Uninstaller) return ReadUninstallerTree(root, parent, full, tx);
    RegistryTreePolicy.TryScope(root, rule, out _, out var relative);
    var nodes = new List<RegistryTreeNode>(); int count = 0;
    void Visit(SafeRegistryHandle key, string relative)
    {
      if (nodes.Count >= 32 || relative.Count(c => c == '\\') >= 4) throw new IOException("The selected tree is too deep for a complete restore.");
      var address = root with { KeyPath = root.KeyPath + (relative=="" ? "" : "\\" + relative) };
      var node = ReadNode(key, address, relative, full, false);
      nodes.Add(node); count += node.Values.Count;
      if (count > 128) throw new IOException("The selected tree has too many values for a complete restore.");
      var names = RegistryNative.Enumerate(key, true, out var skipped, 2000);
      if (skipped) throw new IOException("A child registry name could not be enumerated.");
      foreach (var name in names)
        using (var child = ContextRegistryNative.Open(key, name, root.View, full, tx))
          Visit(child, relative.Length==0 && name.Equals("command", StringComparison.OrdinalIgnoreCase) ? "command" : relative.Length==0 ? name : relative + "\\" + name);
    }
    SafeRegistryHandle key;
    // A missing root returns null, and Capture turns that into FileNotFoundException.
    try { key = ContextRegistryNative.Open(parent, relative, root.View, full, tx); }
    catch (FileNotFoundException) { return null; }
    using (key) Visit(key, "");
    return new(root,rule,ReadParentNode(parent,root,full),nodes);
  }
  /// <summary>
  /// The uninstaller parent is always the fixed Uninstall key. Otherwise the last path segment is
  /// stripped, and for COM every parent value is read rather than only the two default-name
  /// entries.
  /// </summary>
  internal RegistryTreeNode ReadParentNode(SafeRegistryHandle key, RegistryAddress root, bool full)
  {
    if (Kind == RegistryTreeKind.Uninstaller)
      return ReadUninstallerNode(key, root with { KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" }, RegistryTreePolicy.ParentRelativePath, full, true);
    return ReadNode(key, root with { KeyPath = root.KeyPath[..root.KeyPath.LastIndexOf('\\')] }, RegistryTreePolicy.ParentRelativePath, full, true,
      Kind == RegistryTreeKind.ComComponents);
  }
  internal static RegistryTreeNode ReadNode(SafeRegistryHandle key, RegistryAddress address, string relative,
    bool full, bool parent, bool allParentValues = false)
  {
    // The source key's class and ACL vector are snapshotted along with its
    // values. A parent restore therefore supplies only its selected values;
    // reading and replacing every value could roll back unrelated software.
    var skipped = false;
    // For a parent node only the empty name and the literal default name are read, unless
    // allParentValues is set.
    var names = parent && !allParentValues ? [ "", RegistryTreePolicy.LiteralDefaultValueName ] : RegistryNative.Enumerate(key, false, out skipped, 2000);
    if (skipped) throw new IOException("A registry value name could not be enumerated.");
    if (names.Length > 128) throw new IOException("A selected key has too many values.");
    // Values that no longer exist read as null and are dropped, so the node keeps only the ones
    // actually present.
    var values = names.Select(name => RegistryNative.Read(key, address with { ValueName = name })).Where(v => v != null).Cast<RegistryValueSnapshot>().ToArray();
    // Security is read in full mode as requested; the last argument is false for parent nodes.
    return new(relative,RegistryNative.Name(key), ContextRegistryNative.Class(key), ContextRegistryNative.Security(key, full, !parent), values);
  }
  public RegistryCandidate Inspect(RegistryValueSnapshot value, IReadOnlyList<string> exclusions) =>
    throw new IOException("Context-menu modules operate on registry trees.");
  public IRegistryValueSession Open(RegistryAddress a, bool writable) => throw new IOException("Unsupported.");
  /// <summary>
  /// Checks run in order: manager flag, live administrator token, full-snapshot validation, then
  /// that the rule's kind matches this backend.
  /// </summary>
  public IRegistryTreeSession OpenTree(RegistryTreeSnapshot expected, bool writable)
  {
    if (!manager) throw new UnauthorizedAccessException("A context-menu registry tree session requires the signed service.");
    if (!WindowsServiceBackend.IsAdministrator) throw new UnauthorizedAccessException("A context-menu registry tree session requires the signed service.");
    RegistryTreePolicy.Validate(expected, true);
    if (RegistryTreePolicy.Kind(expected.RuleId) != Kind) throw new IOException("The selected backend does not own this registry tree.");
    return new ContextTreeSession(this, expected, writable);
  }

  // ---------- Uninstaller (Programs and Features) entries ----------
  internal void SetUninstallerKind() => Kind = RegistryTreeKind.Uninstaller;
  /// <summary>
  /// The summary carries DisplayName when it exists, plus an empty parent node named after the
  /// pinned key's parent.
  /// </summary>
  RegistryTreeSnapshot UninstallerSummary(RegistryAddress a)
  {
    using var key = Pin(a, RegistryNative.KeyQueryValue | RegistryNative.KeyEnumerateSubKeys);
    var d = RegistryNative.Read(key.Key, a with { ValueName = "DisplayName" });
    var node = new RegistryTreeNode("", key.NativePath, "", new RegistrySecuritySnapshot(new byte[1], "", false),
      d is null ? System.Array.Empty<RegistryValueSnapshot>() : [d]);
    return new(a, UninstallerPolicy.RuleId,
      new(RegistryTreePolicy.ParentRelativePath, RegistryNative.Name(key.Parent), "",
        new RegistrySecuritySnapshot(new byte[1], "", false), []), [node]);
  }
  /// <summary>
  /// Only leaf entries are accepted: enumeration is capped at one child, and any child or skipped
  /// name throws. A vanished key returns null.
  /// </summary>
  RegistryTreeSnapshot ReadUninstallerTree(RegistryAddress root, SafeRegistryHandle parent, bool full,
    RegistryNative.Transaction tx)
  {
    if (!UninstallerPolicy.TryScope(root, out _, out var relative))
      throw new IOException("The uninstall entry is outside its rule scope.");
    SafeRegistryHandle key;
    try { key = ContextRegistryNative.Open(parent, relative, root.View, full, tx); }
    catch (FileNotFoundException) { return null; } // the product vanished under us
    using (key)
    {
      var children = RegistryNative.Enumerate(key, true, out var skipped, 1);
      if (skipped || children.Length != 0) throw new IOException("The uninstall entry has subkeys.");
      return new(root, UninstallerPolicy.RuleId,
        ReadUninstallerNode(parent, root with { KeyPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall" }, RegistryTreePolicy.ParentRelativePath, full, true),
        [ReadUninstallerNode(key, root, "", full, false)]);
    }
  }
  /// <summary>
  /// Unlike ReadNode, a value that cannot be read throws instead of being dropped, so the snapshot
  /// holds every enumerated value or nothing.
  /// </summary>
  static RegistryTreeNode ReadUninstallerNode(SafeRegistryHandle key, RegistryAddress a, string relative,
    bool full, bool parent)
  {
    // Exactly the selected product's values.
    var v = RegistryNative.Enumerate(key, false, out var skipped, 128);
    if (skipped) throw new IOException("The uninstall entry could not be enumerated.");
    var values = v.Select(n => RegistryNative.Read(key, a with { ValueName = n })
      ?? throw new IOException("The uninstall value could not be snapshotted.")).ToArray();
    return new(relative, RegistryNative.Name(key), ContextRegistryNative.Class(key),
      ContextRegistryNative.Security(key, full, !parent), values);
  }
  internal void ValidateUninstallerRestore(RegistryTreeSnapshot t)
  {
    if (Kind != RegistryTreeKind.Uninstaller || t.RuleId != UninstallerPolicy.RuleId)
      throw new IOException("The selected backend does not own this registry tree.");
    // The capture-time classifier plus live exclusions, so no protected or
    // excluded component value is ever written back.
    UninstallerPolicy.Validate(t, true);
    // This refresh must come before the protection check, which throws while the roots are null.
    ReadPackageRoots();
    var targets = UninstallerPolicy.Targets(t);
    ProtectUninstallerTargets(targets, RestoreExclusions());
  }
  /// <summary>
  /// Both the executable and its directory must lie outside the protected Windows, Program Files
  /// and package locations and outside the exclusions; the first that fails throws.
  /// </summary>
  void ProtectUninstallerTargets(UninstallerTargets targets, IReadOnlyList<string> exclusions)
  {
      // An unavailable package topology is not proof that no executable is
      // protected.
      if (packageRoots is null) throw new IOException("Windows package roots are temporarily unavailable.");
      foreach (var path in new[] { targets.Executable, targets.Directory })
      {
        if (ComComponentsPolicy.ProtectedTarget(path,
          Environment.GetFolderPath(Environment.SpecialFolder.Windows),
          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), packageRoots))
          throw new IOException("The uninstall target is protected.");
        if (CleanupPolicy.IsExcluded(path, exclusions)) throw new IOException("The uninstall target is excluded.");
      }
   }
  /// <summary>
  /// Only a ready, fixed, NTFS drive is probed; anything else, or an expected error reading the
  /// drive, gives Unavailable.
  /// </summary>
  private static RegistryTargetState ProbeLocalTarget(string path)
  {
    try
    {
      var drive = new DriveInfo(Path.GetPathRoot(path));
      if (!drive.IsReady || drive.DriveType != DriveType.Fixed ||
        !drive.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
        return RegistryTargetState.Unavailable;
    }
    catch (Exception e) when (RegistryErrors.Expected(e))
    {
      return RegistryTargetState.Unavailable;
    }
    return Shortcuts.ShortcutInspector.ProbeTarget(path) switch
    {
      ShortcutTargetState.MissingLocal => RegistryTargetState.MissingLocal,
      ShortcutTargetState.Present => RegistryTargetState.Present,
      ShortcutTargetState.NetworkOrUnknown => RegistryTargetState.Unavailable,
      _ => RegistryTargetState.Unknown,
    };
  }
}
