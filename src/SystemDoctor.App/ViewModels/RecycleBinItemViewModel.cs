/*
 * Wraps one recycle bin candidate for display. It exposes the original path, the deletion time and
 * the size both as raw bytes and as text formatted by ByteSize.Format. SelectionChanged is raised
 * only when IsSelected actually changes value.
 */
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.RecycleBin;

namespace SystemDoctor.App.ViewModels;

public sealed class RecycleBinItemViewModel : ObservableObject
{
    private bool selected;
    public RecycleBinItemViewModel(RecycleBinCandidate candidate)
        => Candidate = candidate;
    public RecycleBinCandidate Candidate { get; }
    public string OriginalPath => Candidate.Metadata.OriginalPath;
    public DateTime DeletedUtc => Candidate.Metadata.DeletedUtc;
    public long Bytes => Candidate.Metadata.Size;
    public string Size => ByteSize.Format(Bytes);
    public string DataPath => Candidate.DataPath;
    public bool IsSelected
    {
        get => selected;
        set { if (Set(ref selected, value)) SelectionChanged?.Invoke(); }
    }
    public event Action? SelectionChanged;
}
