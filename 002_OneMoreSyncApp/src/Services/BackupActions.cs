/*
 * Saves every sync task to a JSON backup file the user picks, and restores tasks from one,
 * reporting problems through native modal dialogs. Saving encodes the store's current list and
 * writes it to a temporary file in the target folder, then moves that file over the chosen name.
 * Restoring first reads and decodes the file. It then refuses while any sync runs, asks for
 * confirmation, marks each restored task paused and swaps the store's list only through the
 * coordinator's idle check. After a successful swap it drops the old tasks' queued syncs, folder
 * access and availability records, then checks folder access again.
 */
using Microsoft.Windows.Storage.Pickers;
using OneMoreSync.App.Views;
using OneMoreSync.Core;
using OneMoreSync.Core.Models;
using OneMoreSync.Core.Storage;

namespace OneMoreSync.App.Services;

internal static class BackupActions
{
    public static async Task CreateBackupAsync(MainWindow window)
    {
        // The extension is stripped from the default name, which leaves DefaultFileExtension and
        // the .json type choice to supply it.
        var picker = new FileSavePicker(window.AppWindow.Id)
        {
            SuggestedFileName = Path.GetFileNameWithoutExtension(BackupFile.DefaultFileName(DateTime.Now)),
            DefaultFileExtension = ".json",
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary
        };
        picker.FileTypeChoices.Add("One More Sync backup", [".json"]);

        // A null result means the user cancelled, so nothing is written and no message is shown.
        var chosen = await picker.PickSaveFileAsync();
        if (chosen is null) return;

        try
        {
            // This one snapshot is both the data written and the count reported afterwards.
            var backup = AppHost.Store.All();
            var document = BackupFile.Encode(backup);

            // Written beside the target first and moved over it once flushed, so a
            // failed write leaves the previous backup in place.
            var temp = Path.Combine(Path.GetDirectoryName(chosen.Path)!, $".oms-backup-{Guid.NewGuid():N}.tmp");
            try
            {
                // CreateNew throws if the GUID-named file already exists, so an existing file is
                // never truncated or appended to.
                await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, useAsync: true))
                {
                    await stream.WriteAsync(document);
                    // The data is forced to disk before the move, so the old backup is not
                    // replaced by content still held only in cache.
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temp, chosen.Path, overwrite: true);
            }
            finally
            {
                // After a successful move the temp path no longer exists and Delete does nothing.
                // After a failure it removes the partial file. Errors here are swallowed so they
                // do not replace the original exception.
                try { File.Delete(temp); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            AppHost.Tell(
                "Backup Saved",
                $"{backup.Count} sync task{Plural(backup.Count)} saved to {Path.GetFileName(chosen.Path)}.");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported here; any other exception, such as one from
            // Encode, passes to the caller.
            NativeDialog.Inform("Couldn’t create the backup", ex.Message);
        }
    }

    public static async Task RestoreBackupAsync(MainWindow window)
    {
        var picker = new FileOpenPicker(window.AppWindow.Id)
        {
            SuggestedStartLocation = PickerLocationId.DocumentsLibrary
        };
        picker.FileTypeFilter.Add(".json");

        var chosen = await picker.PickSingleFileAsync();
        if (chosen is null) return;

        IReadOnlyList<SyncTask> backup;
        try
        {
            await using (var stream = File.OpenRead(chosen.Path))
            {
                // Files over 16 MiB (16,777,216 bytes) are refused before reading, which also
                // keeps the length within range for the checked int cast and the single buffer.
                if (stream.Length > 16L * 1024 * 1024)
                {
                    throw new BackupFormatException("The backup file is too large.");
                }
                var document = new byte[checked((int)stream.Length)];
                // ReadExactlyAsync either fills the whole buffer or throws EndOfStreamException,
                // an IOException, which the catch below handles.
                await stream.ReadExactlyAsync(document);
                backup = BackupFile.Decode(document);
            }
        }
        catch (Exception ex) when (ex is BackupFormatException or IOException or UnauthorizedAccessException)
        {
            // Nothing has changed yet at this point, so a bad or unreadable file leaves the
            // current tasks untouched.
            NativeDialog.Inform("This isn’t a One More Sync backup", ex.Message);
            return;
        }

        // This snapshot supplies the count in the confirmation and, after the swap, the ids to
        // clean up.
        var current = AppHost.Store.All();

        // Replacing tasks mid-run would leave that run with no task behind it.
        if (current.Any(AppActions.IsSyncing) || AppHost.Coordinator.IsSyncAllRunning)
        {
            NativeDialog.Inform(
                "Wait for syncs to finish",
                "A sync is running. Restore the backup after it finishes, or pause all tasks first.");
            return;
        }

        // Escape, the close box and a dialog that fails to show all count as declining, so only
        // pressing Replace continues.
        if (!NativeDialog.Confirm(
                "Replace your sync tasks with this backup?",
                $"Your {current.Count} current sync task{Plural(current.Count)} will be replaced by the {backup.Count} in the backup. " +
                "Restored tasks start paused so you can check their folders and deletion settings before resuming them.",
                "Replace"))
        {
            return;
        }

        // Restored tasks never start on their own.
        foreach (var task in backup) task.IsPaused = true;

        // ReplaceAll is held off until nothing is running.
        var swapped = AppHost.Coordinator.TryWhenIdle(
            () => AppHost.Store.ReplaceAll(backup));
        // On false the cleanup below is skipped, so the old tasks keep their queued syncs and
        // folder records.
        if (!swapped)
        {
            NativeDialog.Inform(
                "The backup couldn’t be restored",
                "Your current tasks were kept. Wait for any syncs to finish, then try again.");
            return;
        }

        // The ids come from the tasks before the restore, so a restored task that shares an id
        // with an old one loses those records as well.
        foreach (var old in current)
        {
            AppHost.Coordinator.CancelQueuedSync(old.Id);
            AppHost.FolderAccess.Forget(old.Id);
            AppHost.Availability.Forget(old.Id);
        }

        AppHost.Tell(
            "Backup Restored",
            $"{backup.Count} sync task{Plural(backup.Count)} restored.",
            "tasks");

        // Folder access for the old tasks was just forgotten above; check the
        // restored ones again.
        await AppHost.FolderAccess.RevalidateAllAsync();
    }

    /// <summary>Asks for a folder. Returns null when the user cancels.</summary>
    public static async Task<string?> PickFolderAsync(MainWindow window, string commitText)
    {
        var picker = new FolderPicker(window.AppWindow.Id)
        {
            CommitButtonText = commitText,
            SuggestedStartLocation = PickerLocationId.ComputerFolder
        };
        var chosen = await picker.PickSingleFolderAsync();
        return chosen?.Path;
    }

    /// <summary>
    /// Returns "s" for 0 and for any count above 1, giving "0 sync tasks" and "2 sync tasks" but "1
    /// sync task".
    /// </summary>
    private static string Plural(int count) => count == 1 ? "" : "s";
}
