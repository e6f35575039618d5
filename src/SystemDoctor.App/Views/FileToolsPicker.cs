/*
 * Shared by the simple and advanced file tools views. Each dialog is owned by the view's window,
 * and the choice is written into the FileAccessViewModel taken from the view's DataContext. A
 * chosen file or folder then starts a diagnosis.
 */
using Microsoft.Win32;
using System.Windows;

using SystemDoctor.App.ViewModels;
using SystemDoctor.Core.FileTools;

namespace SystemDoctor.App.Views;

internal static class FileToolsPicker
{
    internal static async Task ChooseAndDiagnose(FrameworkElement view, bool folder)
    {
        // The cast throws if DataContext is not a FileAccessViewModel.
        var model = (FileAccessViewModel)view.DataContext;
        string? selected = null;
        if (folder)
        {
            OpenFolderDialog dialog = new() { Title = Strings.DiagnoseFolderTitle, Multiselect = false };
            if (dialog.ShowDialog(Window.GetWindow(view)) == true) selected = dialog.FolderName;
        }
        else
        {
            OpenFileDialog dialog = new() { Title = Strings.DiagnoseFileTitle, CheckFileExists = true, Multiselect = false };
            if (dialog.ShowDialog(Window.GetWindow(view)) == true) selected = dialog.FileName;
        }
        // A cancelled dialog leaves selected null, so neither the path nor the diagnosis changes.
        if (selected is null) return;
        model.SelectedPath = selected;
        await model.DiagnoseAsync();
    }

    internal static void ChooseRecoveryFolder(FrameworkElement view)
    {
        OpenFolderDialog dialog = new() { Title = Strings.RecoveryFolderTitle, Multiselect = false };
        if (dialog.ShowDialog(Window.GetWindow(view)) != true) return;
        var model = (FileAccessViewModel)view.DataContext;
        // Errors from setting the recovery parent go to the model's Error method instead of
        // escaping the click handler.
        try { model.ChooseRecoveryParent(dialog.FolderName); }
        catch (Exception ex) { model.Error(ex); }
    }
}
