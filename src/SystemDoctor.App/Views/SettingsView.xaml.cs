/*
 * Settings panel whose buttons let the user pick a file or folder to exclude from cleanup, passing
 * the chosen path to the main view model.
 */
#nullable enable
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SystemDoctor.App.ViewModels;

namespace SystemDoctor.App.Views;

public partial class SettingsView : UserControl
{
	private void AddFile(object sender, RoutedEventArgs e)
	{
		// Does nothing unless the control is bound to a MainViewModel that currently allows
		// settings edits.
		if (DataContext is not MainViewModel model || !model.CanEditSettings) return;
		var dialog = new OpenFileDialog
		{
			Title = "Choose a file to keep excluded from cleanup",
			CheckFileExists = true,
			Multiselect = false
		};
		// The dialog is owned by the window containing this view, and a cancelled dialog adds
		// nothing.
		if (dialog.ShowDialog(Window.GetWindow(this)) == true)
			model.AddExclusionPath(dialog.FileName);
	}

	private void AddFolder(object sender, RoutedEventArgs e)
	{
		if (DataContext is not MainViewModel model || !model.CanEditSettings) return;
		var dialog = new OpenFolderDialog
		{
			Title = "Choose a folder to keep excluded from cleanup",
			Multiselect = false
		};
		if (dialog.ShowDialog(Window.GetWindow(this)) == true)
			model.AddExclusionPath(dialog.FolderName);
	}

	public SettingsView()
    {
        InitializeComponent();
    }
}
