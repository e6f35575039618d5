using System.Windows;
using System.Windows.Controls;
using SystemDoctor.App.Infrastructure;
using SystemDoctor.Core.Tuneup;

namespace SystemDoctor.App.ViewModels;

/// <summary>Row model for a simple tuneup original value.</summary>
public sealed record SimpleTuneupOriginal(TuneupRecord Record, string Name, string Original, string State, AsyncCommand RestoreCommand);
