using SystemDoctor.App.Infrastructure;

namespace SystemDoctor.App.ViewModels;

public sealed record NavigationItem(string Key, string Label, string Glyph, string Section);

public sealed record PerformanceMetric(string Metric, string Current, string Previous);

public sealed record PerformanceProcessRow(string Name, int Pid, string Cpu, string Memory, int Samples);

public sealed record ExcludedPathRow(string Path, RelayCommand RemoveCommand);
