/*
 * Presents shortcut cleanup candidates and shortcut backups as bindable rows. Both rows take all
 * their eligibility from the wrapped core object. A candidate row is selectable only when the
 * candidate can be removed, and a backup row only when it is not yet restored. Each IsSelected
 * setter stores false otherwise, and SelectionChanged notifies a parent of each effective
 * selection change.
 */
using static SystemDoctor.App.Services.DesktopShellService;
using static SystemDoctor.Core.Shortcuts.ShortcutBackupState;
using static SystemDoctor.Core.Shortcuts.ShortcutTargetState;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Shortcuts;

namespace SystemDoctor.App.ViewModels;

using static Strings;
public sealed class ShortcutItemViewModel(ShortcutCandidate candidate) : ObservableObject
{
    private bool selected;
    private bool expanded;

    public bool IsExpanded { get => expanded; set => Set(ref expanded, value); }
    /// <summary>
    /// Removable rows show the fixed removal impact text. Other rows show the candidate's reason
    /// after a read-only prefix.
    /// </summary>
    public string SelectionExplanation => CanRemove ? ShortcutImpact : $"Read-only: {Reason}";
    public ShortcutCandidate Candidate { get; } = candidate;
    public string Path => Candidate.Path;
    /// <summary>
    /// Name is the shortcut file name without folder or extension, so a path ending in Editor.lnk
    /// shows Editor.
    /// </summary>
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Candidate.Path);
    public string Target => string.IsNullOrEmpty(Candidate.Target) ? ShortcutNoTarget : Candidate.Target;
    public string Reason => Candidate.Reason;
    public bool CanRemove => Candidate.CanRemove;
    /// <summary>
    /// Removable candidates get 1 and the rest get 0, so an ascending sort by this key lists
    /// read-only rows first.
    /// </summary>
    public int SortKey => CanRemove ? 1 : 0;
    /// <summary>
    /// Only an unreadable shortcut depends on CanRemove. Every target state not listed falls into
    /// the not-a-candidate label.
    /// </summary>
    public string State => Candidate.State switch
    {
        Unavailable => CanRemove ? ShortcutCorruptRemovable : ShortcutCorruptReadOnly,
        MissingLocal => ShortcutTargetMissing,
        NetworkOrUnknown => ShortcutNotLocalTarget,
        _ => ShortcutNotCandidate
    };
    public bool IsSelected
    {
        get => selected;
        set
        {
            // Requesting selection on a non-removable candidate leaves the stored value false, so
            // no event fires.
            if (Set(ref selected, CanRemove && value))
                SelectionChanged?.Invoke();
        }
    }

    public event Action? SelectionChanged;
}

public sealed class ShortcutBackupViewModel(ShortcutBackup backup) : ObservableObject
{
    private bool selected;

    public ShortcutBackup Backup { get; } = backup;
    public Guid Id => Backup.Id;
    public string Path => Backup.OriginalPath;
    public DateTime CreatedUtc => Backup.BackedUpUtc;
    /// <summary>
    /// Any state not listed, including Restored, shows the restored label.
    /// </summary>
    public string State => Backup.State switch
    {
        Removed => ShortcutRestoreAvailable,
        NotRemoved => ShortcutRecreated,
        ShortcutBackupState.Corrupt => ShortcutBackupCorrupt,
        _ => ShortcutRestored
    };
    public bool CanRestore => Backup.State != ShortcutBackupState.Restored;
    public bool IsSelected
    {
        get => selected;
        set
        {
            // A restored backup can never be selected, because the setter stores false for it
            // whatever is requested.
            if (Set(ref selected, CanRestore && value))
                SelectionChanged?.Invoke();
        }
    }

    public event Action? SelectionChanged;
}
