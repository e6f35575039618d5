/*
 * Keeps a fixed list of help topics from HelpGuide.Create and filters it by a case-insensitive
 * search over each topic's combined text. Setting Search rebuilds VisibleTopics, moves the
 * selection to the first match when the old one is filtered out, and raises notifications for the
 * derived properties.
 */
using System.Diagnostics.CodeAnalysis;
using SystemDoctor.App.Infrastructure;

namespace SystemDoctor.App.ViewModels;

[SuppressMessage("Performance", "CA1819", Justification = "WPF ItemsSource binding requires an array/collection type; bound read-only.")]
public sealed record HelpTopic(
    string Key,
    string Title,
    string Summary,
    string Purpose,
    IReadOnlyList<string> Steps,
    IReadOnlyList<string> Cautions)
{
    /// <summary>
    /// Numbering starts at 1, so steps "Open" and "Run" become "1. Open" and "2. Run".
    /// </summary>
    public IEnumerable<string> NumberedSteps =>
        Steps.Select((step, index) => $"{index + 1}. {step}");

    /// <summary>
    /// Key is not part of the searchable text.
    /// </summary>
    public string SearchText => string.Join(" ", [Title, Summary, Purpose, .. Steps, .. Cautions]);
}

[SuppressMessage("Performance", "CA1819", Justification = "WPF ItemsSource binding requires an array/collection type; bound read-only.")]
public sealed class HelpViewModel : ObservableObject
{
    private HelpTopic? selected;

    public IReadOnlyList<HelpTopic> Topics { get; } = HelpGuide.Create();

    public IReadOnlyList<HelpTopic> VisibleTopics { get; private set; }

    private string search = "";

    public HelpViewModel()
    {
        VisibleTopics = Topics;
        // Topics[0] throws if HelpGuide.Create returns an empty list.
        selected = Topics[0];
        ClearSearchCommand = new RelayCommand(_ => { Search = ""; }, null);
    }

    public RelayCommand ClearSearchCommand { get; }

    public HelpTopic? SelectedTopic
    {
        get => selected;
        set
        {
            if (Set(ref selected, value))
            {
                Raise(nameof(HasSelection));
            }
        }
    }

    public bool HasSelection => SelectedTopic is not null;

    public bool IsEmpty => VisibleTopics.Count == 0;

    public string TopicCount => $"{VisibleTopics.Count} of {Topics.Count} topics";

    public string Search
    {
        get => search;
        set
        {
            // Null is stored as empty text, and when Set returns false the method ends without
            // refiltering or raising notifications.
            if (!Set(ref search, value ?? ""))
            {
                return;
            }

            // An empty or all-whitespace query matches every topic.
            var query = search.Trim();
            VisibleTopics = Topics
                .Where(t => t.SearchText.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToArray();

            if (selected is null || !VisibleTopics.Contains(selected))
            {
                // Becomes null when nothing matches, and going through the property setter also
                // raises HasSelection.
                SelectedTopic = VisibleTopics.FirstOrDefault();
            }

            Raise(nameof(VisibleTopics));
            Raise(nameof(IsEmpty));
            Raise(nameof(TopicCount));
        }
    }
}
