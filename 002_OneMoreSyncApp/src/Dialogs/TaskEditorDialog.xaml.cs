/*
 * Lets the user edit a copy of a sync task and writes the form's values into that copy only when
 * Save passes its checks. The constructor clones the task, fills the controls and runs
 * UpdateState, which path edits, browsing and mode changes rerun to show warnings, toggle Save and
 * lock purge off for two-way sync. OnSave repeats the quick folder check, then runs a time-limited
 * disk overlap check under a deferral, cancelling the close on any problem.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using OneMoreSync.App.Services;
using OneMoreSync.Core;
using OneMoreSync.Core.Models;
using OneMoreSync.Core.Sync;
using Windows.UI;

namespace OneMoreSync.App.Dialogs
{
    /// <summary>
    /// Create or edit a sync task. The result is only used when the user presses Save.
    /// </summary>
    public sealed partial class TaskEditorDialog : ContentDialog
    {
        private readonly MainWindow _window;
        private readonly SyncTask _task;

        /// <summary>The task as edited. Read this after the dialog returns ContentDialogResult.Primary.</summary>
        public SyncTask Result => _task;

        public TaskEditorDialog(SyncTask task, bool isNew, MainWindow window)
        {
            _window = window;
            _task = task.Clone();
            InitializeComponent();

            Title = isNew ? "New Sync Task" : "Edit Sync Task";
            NameBox.Text = _task.Name;
            FolderABox.Text = DemoPaths.Shown(_task.FolderAPath);
            FolderBBox.Text = DemoPaths.Shown(_task.FolderBPath);
            ModeButtons.SelectedIndex = (int)_task.Mode;
            PurgeSwitch.IsOn = _task.PurgeDestination;
            IntervalBox.Value = _task.IntervalHours;

            UpdateState();

            PrimaryButtonClick += OnSave;
            Opened += (_, _) => NameBox.Focus(FocusState.Programmatic);
        }
        private SyncMode SelectedMode
        {
            get
            {
                int i = ModeButtons.SelectedIndex;
                // Any index outside the three radio buttons, such as -1 when none is selected,
                // falls back to the enum's zero value.
                return i is >= 0 and <= 2 ? (SyncMode)i : default;
            }
        }

        /// <summary>Shows a live warning when the chosen folders cannot be used, and controls the note about purge.</summary>
        private void UpdateState()
        {
            var a = DemoPaths.Real(FolderABox.Text.Trim());
            var b = DemoPaths.Real(FolderBBox.Text.Trim());

            var problem = TaskValidation.Problem(a, b);
            problem = problem == null ? null : DemoPaths.ShownInText(problem);
            IsPrimaryButtonEnabled = problem == null;
            // The bar stays hidden while both boxes are empty, though Save remains disabled, so a
            // new task opens without a warning.
            ProblemBar.IsOpen = problem != null && (a.Length > 0 || b.Length > 0);
            ProblemBar.Message = problem ?? "";

            bool twoWay = SelectedMode == SyncMode.Bidirectional;
            PurgeSwitch.IsEnabled = !twoWay;
            // Two-way sync forces purge off, and OnSave drops purge for two-way as well, so the
            // saved flag agrees either way.
            if (twoWay)
            {
                PurgeSwitch.IsOn = false;
            }
            PurgeNote.Text = twoWay
                ? "Purge is only available for one-way sync. Syncing both ways never deletes anything."
                : "Removes files and folders from the destination that are no longer in the source.";
        }

        private void OnPathChanged(object sender, TextChangedEventArgs e) => UpdateState();

        private void OnModeChanged(object sender, SelectionChangedEventArgs e)
        {
            // UpdateState writes to PurgeNote, so it is skipped while that control is still null.
            if (PurgeNote != null)
            {
                UpdateState();
            }
        }

        private async void OnBrowseA(object sender, RoutedEventArgs e)
        {
            string path = await BackupActions.PickFolderAsync(_window, "Choose Folder A");
            if (path != null)
            {
                // Setting Text raises TextChanged, which reruns UpdateState through OnPathChanged.
                FolderABox.Text = path;
            }
        }

        private async void OnBrowseB(object sender, RoutedEventArgs e)
        {
            string path = await BackupActions.PickFolderAsync(_window, "Choose Folder B");
            if (path != null)
            {
                FolderBBox.Text = path;
            }
        }

        /// <summary>Final check before saving. The dialog stays open when the folders cannot be used.</summary>
        private async void OnSave(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            var a = DemoPaths.Real(FolderABox.Text.Trim());
            var b = DemoPaths.Real(FolderBBox.Text.Trim());
            if (TaskValidation.Problem(a, b) != null)
            {
                args.Cancel = true;
                UpdateState();
                return;
            }

            // The deferral holds the dialog open until the async check ends, so setting Cancel
            // after the await still keeps it open.
            var deferral = args.GetDeferral();
            try
            {
                IsPrimaryButtonEnabled = false;

                var look = Task.Run(() => TaskValidation.OverlapOnDisk(a, b));
                // If the disk check runs past six seconds it is abandoned and treated as finding
                // no overlap, so the save goes ahead.
                bool finished = await Task.WhenAny(look, Task.Delay(TimeSpan.FromSeconds(6))) == look;
                string overlap = finished ? await look : null;
                if (overlap != null)
                {
                    args.Cancel = true;
                    ProblemBar.Message = DemoPaths.ShownInText(overlap);
                    ProblemBar.IsOpen = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                // Errors from the check are logged and the save proceeds as if no overlap was
                // found.
                AppInfo.LogError("Checking the folders of a task", ex);
            }

            finally
            {
                IsPrimaryButtonEnabled = true;
                deferral.Complete();
            }

            // Reached only when no problem was found; values go into the clone that Result
            // returns.
            _task.Name = NameBox.Text.Trim();
            _task.FolderAPath = Path.GetFullPath(a);
            _task.FolderBPath = Path.GetFullPath(b);
            _task.Mode = SelectedMode;
            _task.PurgeDestination = PurgeSwitch.IsOn && _task.Mode != SyncMode.Bidirectional;
            double hours = IntervalBox.Value;
            // An empty NumberBox gives NaN and falls back to 24; otherwise the value is rounded to
            // even and clamped, so 0.4 becomes 1, 2.5 becomes 2 and 9000 becomes 8760.
            _task.IntervalHours = double.IsNaN(hours) ? 24 : (int)Math.Clamp(Math.Round(hours), 1, 8760);
        }
    }
}
