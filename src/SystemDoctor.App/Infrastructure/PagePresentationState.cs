/*
 * Saves and restores per-page visual state (tab selections, expander states and scroll offsets),
 * keyed by each element's child-index path from a host element. Attach hooks the view model's page
 * events: leaving stores a snapshot for that page, and arriving waits for the dispatcher to reach
 * context-idle priority, then replays it. A revision counter lets only the latest arrival restore.
 * Window closing unsubscribes, clears the snapshots and blocks pending restores.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using SystemDoctor.App.ViewModels;

namespace SystemDoctor.App.Infrastructure;

internal sealed record PagePresentationState(
    IReadOnlyList<(string Path, int Index)> Tabs,
    IReadOnlyList<(string Path, bool Expanded)> Expanders,
    IReadOnlyList<(string Path, double Horizontal, double Vertical)> Scrolls)
{
    /// <summary>
    /// Pre-order depth-first walk yielding paths like "/0/2". Children are pushed in reverse so
    /// child 0 pops first, and the walk stops after 10,000 nodes.
    /// </summary>
    private static IEnumerable<(string Path, DependencyObject Node)> Nodes(
        DependencyObject root,
        string path = "")
    {
        var stack = new Stack<(string Path, DependencyObject Node)>();
        stack.Push((path, root));
        for (var visited = 0; stack.TryPop(out var item) && visited < 10_000; visited++)
        {
            yield return item;
            for (var child = VisualTreeHelper.GetChildrenCount(item.Node) - 1; child >= 0; child--)
                stack.Push(($"{item.Path}/{child}", VisualTreeHelper.GetChild(item.Node, child)));
        }
    }

    internal static PagePresentationState Capture(FrameworkElement host)
    {
        // Only the first 128 tab controls and 256 expanders and scroll viewers in walk order are
        // kept.
        var nodes = Nodes(host).ToArray();
        return new PagePresentationState(
            nodes.Where(n => n.Node is TabControl).Take(128).Select(n => (
                n.Path, ((TabControl)n.Node).SelectedIndex)).ToArray(),
            nodes.Where(n => n.Node is Expander).Take(256).Select(n => (
                n.Path, ((Expander)n.Node).IsExpanded)).ToArray(),
            nodes.Where(n => n.Node is ScrollViewer).Take(256).Select(n => (
                n.Path, ((ScrollViewer)n.Node).HorizontalOffset,
                ((ScrollViewer)n.Node).VerticalOffset)).ToArray());
    }

    private static DependencyObject? Find(DependencyObject root, string path)
    {
        // Returns null when an index no longer exists, so an entry whose tree changed shape is
        // skipped instead of throwing. An empty path yields the root.
        foreach (var token in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (!int.TryParse(token, out var child) ||
                child < 0 || child >= VisualTreeHelper.GetChildrenCount(root))
                return null;
            root = VisualTreeHelper.GetChild(root, child);
        }
        return root;
    }

    internal void Restore(FrameworkElement host)
    {
        host.UpdateLayout();
        // Tabs go first with a layout pass after each one, so the selected tab's content is in the
        // tree before deeper paths are resolved. Scrolling goes last, after expanders have changed
        // the content size.
        foreach (var (path, index) in Tabs)
            if (Find(host, path) is TabControl tabs && index >= 0 && index < tabs.Items.Count)
            {
                tabs.SetCurrentValue(Selector.SelectedIndexProperty, index);
                host.UpdateLayout();
            }
        foreach (var (path, expanded) in Expanders)
            if (Find(host, path) is Expander expander)
                expander.SetCurrentValue(Expander.IsExpandedProperty, expanded);
        host.UpdateLayout();
        foreach (var (path, horizontal, vertical) in Scrolls)
            if (Find(host, path) is ScrollViewer viewer)
            {
                viewer.ScrollToHorizontalOffset(horizontal);
                viewer.ScrollToVerticalOffset(vertical);
            }
        host.UpdateLayout();
    }

    internal static void Attach(Window window, FrameworkElement host, MainViewModel model)
    {
        var saved = new Dictionary<string, PagePresentationState>();
        var closed = false;
        var revision = 0;
        Action<string> leaving = page =>
        {
            if (!closed)
                saved[page] = Capture(host);
        };
        Action<string> arrived = async page =>
        {
            if (!saved.TryGetValue(page, out var state))
                return;
            // Arrivals A then B take revisions 1 and 2. Only B's restore passes the check after
            // the wait.
            var current = ++revision;
            await host.Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ContextIdle);
            if (!closed && revision == current)
                state.Restore(host);
        };
        model.PageLeaving += leaving;
        model.PageArrived += arrived;
        window.Closed += (_, _) =>
        {
            closed = true;
            // Also cancels an arrival still awaiting the dispatcher.
            revision++;
            model.PageLeaving -= leaving;
            model.PageArrived -= arrived;
            saved.Clear();
        };
    }
}
