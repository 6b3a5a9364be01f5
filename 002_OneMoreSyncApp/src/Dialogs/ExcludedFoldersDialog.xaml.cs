/*
 * Edits a working list of one sync task's excluded folders. The task itself is only read, and the
 * result is exposed through Folders and Changed. An added folder is made relative to whichever
 * task root contains it, normalized, checked against existing entries ignoring case, and inserted
 * in sorted order. UpdateState runs after each change to keep the empty placeholder and the Remove
 * button in step.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using OneMoreSync.App.Services;
using OneMoreSync.Core.Models;
using OneMoreSync.Core.Sync;

namespace OneMoreSync.App.Dialogs;

public sealed partial class ExcludedFoldersDialog : ContentDialog
{
    /// <summary>
    /// Owner window for the folder picker.
    /// </summary>
    private readonly MainWindow _window;
    private readonly SyncTask _task;

    public ObservableCollection<string> Folders { get; }

    /// <summary>True once the user added or removed a folder.</summary>
    public bool Changed { get; private set; }

    public ExcludedFoldersDialog(SyncTask task, MainWindow window)
    {
        _window = window;
        _task = task;
        // Starts from the normalized form of the stored paths, so they compare the same way as
        // newly added entries.
        Folders = new ObservableCollection<string>(SyncFileEngine.NormalizedIgnoredFolders(task.IgnoredFolderPaths));
        InitializeComponent();
        IntroText.Text = $"Folders listed here are skipped when “{task.DisplayName}” runs, in Folder A and in Folder B. "
            + "Other tasks are not affected.";
        FolderList.ItemsSource = Folders;
        UpdateState();
    }

    private void UpdateState()
    {
        EmptyText.Visibility = Folders.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RemoveButton.IsEnabled = FolderList.SelectedItem != null;
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateState();

    private void Complain(string message)
    {
        ProblemBar.Message = message;
        ProblemBar.IsOpen = true;
    }

    private async void OnAdd(object sender, RoutedEventArgs e)
    {
        // Clears any earlier warning so it does not stay visible after a new attempt.
        ProblemBar.IsOpen = false;
        // With both roots empty there is nothing to make a relative path from.
        if (_task.FolderAPath.Length == 0 && _task.FolderBPath.Length == 0)
        {
            Complain("Set Folder A or Folder B first, then add excluded folders from inside them.");
            return;
        }
        var chosen = await BackupActions.PickFolderAsync(_window, "Exclude This Folder");
        // Null means the picker was cancelled, which returns quietly.
        if (chosen == null)
        {
            return;
        }
        var roots = new[] { _task.FolderAPath, _task.FolderBPath }.Where(r => r.Length > 0);
        string? relative = null;
        // The longer root is tried first. If RelativePath gives a result for both, for example
        // when B lies inside A, the more specific root wins.
        foreach (var root in roots.OrderByDescending(r => r.Length))
        {
            relative = SyncFileEngine.RelativePath(chosen, root);
            if (relative != null)
            {
                break;
            }
        }
        if (relative == null)
        {
            Complain("The folder must be inside Folder A or Folder B of this sync task.");
            return;
        }
        var normalized = SyncFileEngine.NormalizeIgnoredPath(relative);
        // An empty result means the chosen folder is a task root itself.
        if (normalized.Length == 0)
        {
            Complain("You can’t exclude the task’s own folder. Choose a folder inside it.");
            return;
        }
        // A duplicate that differs only in case is not added again, but it is still selected
        // below.
        var existing = Folders.FirstOrDefault(f => f.Equals(normalized, StringComparison.OrdinalIgnoreCase));
        if (existing == null)
        {
            // Insert at the sorted position so the list stays in order.
            var index = 0;
            // Finds the first entry not less than the new one. With [Build, Temp], adding "Logs"
            // stops at index 1. This ordering is culture-aware, while the duplicate check above is
            // ordinal.
            while (index < Folders.Count && string.Compare(Folders[index], normalized, StringComparison.CurrentCultureIgnoreCase) < 0)
            {
                index++;
            }
            Folders.Insert(index, normalized);
            Changed = true;
            existing = normalized;
        }
        // Highlights the new or existing entry, and the UpdateState call below then enables
        // Remove.
        FolderList.SelectedItem = existing;
        UpdateState();
    }

    private void OnRemove(object sender, RoutedEventArgs e)
    {
        // Returns with no change when nothing is selected.
        if (FolderList.SelectedItem is not string value)
        {
            return;
        }
        Folders.Remove(value);
        Changed = true;
        UpdateState();
    }
}
