/*
 * Loads archived milestone snapshots from a WorkspaceStore and shows them as a filterable task
 * list with a task inspector that checks each recorded deliverable hash against the file on disk.
 * The constructor wires the events and calls RefreshArchiveList, which selects the first archive.
 * Selecting an archive loads its raw JSON, ParseArchive turns it into an ArchivedSnapshot,
 * ApplyTaskFilter rebuilds the list and selects the first row, and OnTaskSelected passes that
 * row's task to ShowTask, which builds one drift row per hash. _snapshot, _currentView and
 * _activeSelection are reset together by ResetToEmptyState. ShowOverlay places the control in a
 * dimmer on a host Grid, and CloseOverlay removes it and raises Closed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SpecPilot.Core.Storage;

namespace SpecPilot.UI.Dialogs;

public sealed partial class ArchiveViewerDialog : UserControl
{
    /// <summary>
    /// Raised by CloseOverlay after the dimmer has been removed from the host grid.
    /// </summary>
    public event EventHandler? Closed;
    
    private readonly WorkspaceStore _store;
    /// <summary>
    /// Tasks that pass the current filter, in the same order as the MasterList rows, so a list
    /// index also indexes this list.
    /// </summary>
    private readonly List<ArchivedTaskInfo> _currentView = new();
    /// <summary>
    /// The parsed archive in view; null when no archive is selected or loading or parsing failed.
    /// </summary>
    private ArchivedSnapshot? _snapshot;
    /// <summary>
    /// Task shown in the inspector; set by ShowTask and cleared by both reset methods.
    /// </summary>
    private ArchivedTaskInfo? _activeSelection;
    /// <summary>
    /// True while the raw JSON viewer is visible instead of the audit view; every archive load sets
    /// it back to false.
    /// </summary>
    private bool _showingRaw = false;

    /// <summary>
    /// Non-null only while the overlay is on screen; ShowOverlay and CloseOverlay both use it as
    /// their guard.
    /// </summary>
    private Grid? _dimmer;
    private Grid? _hostRoot;

    public ArchiveViewerDialog(WorkspaceStore store)
    {
        _store = store;
        // InitializeComponent creates the named controls, so it must run before any handler below
        // is attached.
        this.InitializeComponent();

        ArchiveSelector.SelectionChanged += OnArchiveSelected;
        TaskSearchBox.TextChanged += (_, _) => ApplyTaskFilter();
        MasterList.SelectionChanged += OnTaskSelected;
        BtnToggleRaw.Click += (_, _) => ToggleRawView();
        BtnCopyJson.Click += OnCopyJsonClick;
        BtnCloseOverlay.Click += (_, _) => CloseOverlay();

        // Runs after the handlers are attached, so selecting the first archive reaches
        // OnArchiveSelected and loads it.
        RefreshArchiveList();
    }

    private void RefreshArchiveList()
    {
        var archives = _store.GetArchivedMilestoneFiles();
        ArchiveSelector.Items.Clear();

        foreach (var file in archives)
        {
            ArchiveSelector.Items.Add(file);
        }

        // The count comes from the store's list, not from the selector items.
        TelemetryLabel.Text = $"ARCHIVES: {archives.Count} SEALED SNAPSHOTS // .specpilot/archive/";

        if (ArchiveSelector.Items.Count > 0)
        {
            // Setting the index raises SelectionChanged, which loads this archive through
            // OnArchiveSelected.
            ArchiveSelector.SelectedIndex = 0;
        }
        else
        {
            // With no archives, the previous snapshot and its rows must not stay on screen.
            ResetToEmptyState();
        }
    }

    /// <summary>
    /// Clears every piece of view state; error paths call it first and then overwrite the milestone
    /// header with their own message.
    /// </summary>
    private void ResetToEmptyState()
    {
        _snapshot = null;
        _activeSelection = null;
        _currentView.Clear();
        MasterList.Items.Clear();
        MilestoneHeaderText.Text = "MILESTONE // NO ARCHIVE SELECTED";
        MilestoneMetaText.Text = "ID: -- // ARCHIVED: -- // SYMBOLS: 0 SNAPSHOTTED";
        RawJsonViewer.Text = string.Empty;
        ResetTaskInspector();
    }

    private void ResetTaskInspector()
    {
        _activeSelection = null;
        TaskHeaderText.Text = "TASK // NO TASK SELECTED";
        TaskStatusText.Text = "STATUS: --";
        TaskStatusText.Foreground = (SolidColorBrush)Application.Current.Resources["BrushTextMuted"];
        AssertionText.Text = "No acceptance assertion.";
        DirectorNotesText.Text = "No director notes recorded.";
        DriftRows.Children.Clear();
    }

    private void OnArchiveSelected(object sender, SelectionChangedEventArgs e)
    {
        // The as cast yields null when nothing is selected or the item is not a string, and then
        // nothing is loaded.
        var selectedFile = ArchiveSelector.SelectedItem as string;
        if (selectedFile is null) return;

        string raw;
        try
        {
            // Any exception from the store becomes an error header, and the previous archive's
            // data is cleared.
            raw = _store.LoadArchivedMilestoneRaw(selectedFile);
        }
        catch
        {
            ResetToEmptyState();
            MilestoneHeaderText.Text = $"MILESTONE // FAILED TO LOAD {selectedFile}";
            return;
        }

        // Null here means the text was not valid JSON, had no milestone object, or reading it
        // threw.
        var archive = ParseArchive(selectedFile, raw);
        if (archive is null)
        {
            ResetToEmptyState();
            MilestoneHeaderText.Text = "MILESTONE // UNRECOGNIZED SNAPSHOT FORMAT";
            return;
        }

        _snapshot = archive;
        // A newly loaded archive always opens in the audit view, so the flag, the visibility and
        // the button label start out consistent.
        _showingRaw = false;
        RawJsonViewer.Visibility = Visibility.Collapsed;
        AuditView.Visibility = Visibility.Visible;
        BtnToggleRaw.Content = "[ VIEW RAW JSON ]";

        // The raw text is filled in now so that the toggle can show it without reloading.
        RawJsonViewer.Text = archive.RawJson;
        MilestoneHeaderText.Text = $"MILESTONE // {archive.MilestoneTitle}";
        MilestoneMetaText.Text = $"ID: {archive.MilestoneId} // ARCHIVED: {archive.ArchivedAtUtc} UTC // SYMBOLS: {archive.SymbolCount} SNAPSHOTTED";

        // Reuses whatever is in the search box, so the filter carries over to the new archive.
        ApplyTaskFilter();
    }

    // --- FAULT-TOLERANT JSON PARSING HELPERS ---

    private static bool TryProp(in JsonElement element, string name, out JsonElement value)
    {
        // Tries an exact-case lookup first, then scans for a case-insensitive match and takes the
        // first one in document order, so "title" also finds "Title". A non-object element always
        // yields false.
        if (element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out value))
        {
            return true;
        }

        if (element.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in element.EnumerateObject())
            {
                if (prop.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    value = prop.Value;
                    return true;
                }
            }
        }

        // A default JsonElement has ValueKind Undefined, so callers that check the kind reject it.
        value = default;
        return false;
    }

    /// <summary>
    /// Returns the string value, or empty when the property is missing, null, or not a string; a
    /// number such as 5 gives "".
    /// </summary>
    private static string StrProp(in JsonElement element, string name)
    {
        if (TryProp(element, name, out var val) && val.ValueKind == JsonValueKind.String)
        {
            return val.GetString() ?? string.Empty;
        }
        return string.Empty;
    }

    // --- FORENSIC SNAPSHOT PARSER ---

    private static ArchivedSnapshot? ParseArchive(string fileName, string raw)
    {
        // Any exception while reading the document makes the method return null, which the caller
        // reports as an unrecognized format.
        try
        {
            // The JsonDocument is disposed on return, so only strings and numbers copied out of it
            // are kept; the original text goes into RawJson.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;

            string archivedAt = StrProp(root, "archived_at_utc");
            // "--" stands in for a missing timestamp in the meta line.
            if (string.IsNullOrWhiteSpace(archivedAt)) archivedAt = "--";

            if (!TryProp(root, "milestone", out var m) || m.ValueKind != JsonValueKind.Object)
            {
                // Only a missing or non-object milestone rejects the file; every other key falls
                // back to a default.
                return null; // Key is missing; format mismatch
            }

            string milestoneId = StrProp(m, "milestone_id");
            string title = StrProp(m, "title");
            // An untitled milestone shows its id instead, and both can still be empty.
            if (string.IsNullOrWhiteSpace(title)) title = milestoneId;

            int symbolCount = 0;
            // Stays 0 when the manifest is absent, the count is not a number, or it does not fit
            // an Int32, as with 2.5 or 3000000000.
            if (TryProp(root, "symbol_manifest", out var mf) && mf.ValueKind == JsonValueKind.Object)
            {
                if (TryProp(mf, "total_symbol_count", out var sc) && sc.ValueKind == JsonValueKind.Number && sc.TryGetInt32(out var count))
                {
                    symbolCount = count;
                }
            }

            var tasks = new List<ArchivedTaskInfo>();
            // Tasks from all epics go into one flat list in document order, each tagged with its
            // epic label.
            if (TryProp(m, "epics", out var epicsElem) && epicsElem.ValueKind == JsonValueKind.Array)
            {
                foreach (var epic in epicsElem.EnumerateArray())
                {
                    string epicTitle = StrProp(epic, "title");
                    // Label fallback chain: title, then epic_id, then "Unlabeled Epic".
                    if (string.IsNullOrWhiteSpace(epicTitle)) epicTitle = StrProp(epic, "epic_id");
                    if (string.IsNullOrWhiteSpace(epicTitle)) epicTitle = "Unlabeled Epic";

                    if (TryProp(epic, "tasks", out var tasksElem) && tasksElem.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var task in tasksElem.EnumerateArray())
                        {
                            string taskId = StrProp(task, "task_id");
                            string taskTitle = StrProp(task, "title");
                            string status = StrProp(task, "status");

                            // Keys compare case-insensitively, so two deliverables differing only
                            // in case collapse into one entry and the later value wins.
                            var hashDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            string? notes = null;
                            string assertion = string.Empty;

                            if (TryProp(task, "acceptance_verification", out var av) && av.ValueKind == JsonValueKind.Object)
                            {
                                assertion = StrProp(av, "assertion");
                            }

                            if (TryProp(task, "verification_clearance", out var vc) && vc.ValueKind == JsonValueKind.Object)
                            {
                                string n = StrProp(vc, "director_notes");
                                // Blank notes stay null, and ShowTask then shows its placeholder
                                // text.
                                if (!string.IsNullOrWhiteSpace(n)) notes = n;

                                if (TryProp(vc, "signature_hashes_at_clearance", out var sh) && sh.ValueKind == JsonValueKind.Object)
                                {
                                    foreach (var prop in sh.EnumerateObject())
                                    {
                                        // Hash entries whose values are not strings are skipped.
                                        if (prop.Value.ValueKind == JsonValueKind.String)
                                        {
                                            hashDict[prop.Name] = prop.Value.GetString() ?? string.Empty;
                                        }
                                    }
                                }
                            }

                            tasks.Add(new ArchivedTaskInfo(taskId, taskTitle, status, epicTitle, assertion, notes, hashDict));
                        }
                    }
                }
            }

            return new ArchivedSnapshot(fileName, raw, title, milestoneId, archivedAt, symbolCount, tasks);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Rebuilds the list from scratch on every search-box change and on every archive load.
    /// </summary>
    private void ApplyTaskFilter()
    {
        MasterList.Items.Clear();
        _currentView.Clear();

        // Without a snapshot, the list stays empty and the inspector shows its placeholders.
        if (_snapshot is null)
        {
            ResetTaskInspector();
            return;
        }

        // Trimmed query; an empty query matches every task. For example, " 12 " becomes "12" and
        // matches the id "T-12" or any title containing "12", in any case.
        var query = TaskSearchBox.Text?.Trim() ?? string.Empty;

        foreach (var task in _snapshot.Tasks)
        {
            if (string.IsNullOrEmpty(query) ||
                task.TaskId.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                task.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
            {
                _currentView.Add(task);
                var row = BuildTaskRow(task);
                // The Tag carries the task so that OnTaskSelected can read it from the row without
                // relying on indexes.
                row.Tag = task;
                MasterList.Items.Add(row);
            }
        }

        if (MasterList.Items.Count > 0)
        {
            // Selecting the first match fires OnTaskSelected, so the inspector follows the filter.
            MasterList.SelectedIndex = 0;
        }
        else
        {
            // No matches: the inspector is cleared rather than left on a task that is no longer
            // listed.
            ResetTaskInspector();
        }
    }

    private StackPanel BuildTaskRow(ArchivedTaskInfo task)
    {
        var res = Application.Current.Resources;
        var panel = new StackPanel { Spacing = 2 };
        panel.Margin = new Thickness(0, 4, 0, 4);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        header.Children.Add(new TextBlock
        {
            Text = string.IsNullOrWhiteSpace(task.TaskId) ? "[UNASSIGNED]" : task.TaskId,
            FontFamily = (FontFamily)res["MonoFont"],
            FontWeight = FontWeights.Bold,
            FontSize = 11,
            Foreground = (SolidColorBrush)res["BrushCyanPrimary"]
        });

        // Only the status "Verified", in any case, gets the success brush; every other status is
        // muted.
        bool verified = task.Status.Equals("Verified", StringComparison.OrdinalIgnoreCase);
        var statusBorder = new Border
        {
            Background = (SolidColorBrush)res["BrushSurfaceElevated"],
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(4, 1, 4, 1),
            Child = new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(task.Status) ? "Unknown" : task.Status,
                FontFamily = (FontFamily)res["MonoFont"],
                FontSize = 9,
                Foreground = (SolidColorBrush)res[verified ? "BrushGreenSuccess" : "BrushTextMuted"]
            }
        };
        header.Children.Add(statusBorder);

        panel.Children.Add(header);

        panel.Children.Add(new TextBlock
        {
            Text = task.Title,
            FontFamily = (FontFamily)res["MonoFont"],
            FontSize = 11,
            Foreground = (SolidColorBrush)res["BrushTextPrimary"],
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(new TextBlock
        {
            Text = $"EPIC: {task.EpicTitle}",
            FontFamily = (FontFamily)res["MonoFont"],
            FontSize = 10,
            Foreground = (SolidColorBrush)res["BrushTextMuted"]
        });

        return panel;
    }

    private void OnTaskSelected(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // The primary path reads the task from the row's Tag; the index fallback below works
            // only because _currentView and the list share one order.
            if (MasterList.SelectedItem is StackPanel sp && sp.Tag is ArchivedTaskInfo taskTag)
            {
                ShowTask(taskTag);
                return;
            }

            if (MasterList.SelectedIndex >= 0 && MasterList.SelectedIndex < _currentView.Count)
            {
                ShowTask(_currentView[MasterList.SelectedIndex]);
            }
            else
            {
                ResetTaskInspector();
            }
        }
        catch
        {
            ResetTaskInspector();
        }
    }

    private void ShowTask(ArchivedTaskInfo task)
    {
        var res = Application.Current.Resources;
        _activeSelection = task;
        TaskHeaderText.Text = $"TASK: {task.TaskId} // {task.Title}";

        bool verified = task.Status.Equals("Verified", StringComparison.OrdinalIgnoreCase);
        // A blank status shows "--"; any other status is shown in upper case.
        TaskStatusText.Text = "STATUS: " + (string.IsNullOrWhiteSpace(task.Status) ? "--" : task.Status.ToUpperInvariant());
        TaskStatusText.Foreground = (SolidColorBrush)res[verified ? "BrushGreenSuccess" : "BrushTextMuted"];

        AssertionText.Text = string.IsNullOrWhiteSpace(task.AcceptanceAssertion) ? "No acceptance assertion." : task.AcceptanceAssertion;
        DirectorNotesText.Text = string.IsNullOrWhiteSpace(task.DirectorNotes) ? "No director notes recorded." : task.DirectorNotes;

        // Old drift rows are cleared first; after that there is one row per recorded hash, or one
        // placeholder line.
        DriftRows.Children.Clear();
        if (task.Hashes.Count == 0)
        {
            DriftRows.Children.Add(new TextBlock
            {
                Text = "No deliverable hashes recorded at clearance.",
                FontFamily = (FontFamily)res["MonoFont"],
                FontSize = 11,
                Foreground = (SolidColorBrush)res["BrushTextMuted"]
            });
            return;
        }

        foreach (var kvp in task.Hashes)
        {
            DriftRows.Children.Add(BuildDriftRow(kvp.Key, kvp.Value));
        }
    }

    /// <summary>
    /// Builds one drift row and hashes the deliverable synchronously, reading the whole file each
    /// time a task is shown.
    /// </summary>
    private StackPanel BuildDriftRow(string deliverable, string recordedHash)
    {
        var res = Application.Current.Resources;
        var panel = new StackPanel { Spacing = 2 };
        panel.Margin = new Thickness(0, 2, 0, 6);

        panel.Children.Add(new TextBlock
        {
            Text = deliverable,
            FontFamily = (FontFamily)res["MonoFont"],
            FontSize = 11,
            Foreground = (SolidColorBrush)res["BrushTextPrimary"],
            TextWrapping = TextWrapping.Wrap
        });

        panel.Children.Add(new TextBlock
        {
            Text = $"RECORDED: {recordedHash}",
            FontFamily = (FontFamily)res["MonoFont"],
            FontSize = 10,
            Foreground = (SolidColorBrush)res["BrushTextMuted"],
            TextWrapping = TextWrapping.Wrap
        });

        string statusStr;
        string statusColor;

        // Relative deliverable paths are resolved against the store root; "src/a.cs" becomes
        // RootPath combined with "src/a.cs".
        string fullPath = Path.IsPathFullyQualified(deliverable) ? deliverable : Path.Combine(_store.RootPath, deliverable);

        bool exists;
        // An exception while checking for the file counts as the file being missing.
        try
        {
            exists = File.Exists(fullPath);
        }
        catch
        {
            exists = false;
        }

        if (!exists)
        {
            statusStr = "[ MISSING ]";
            statusColor = "BrushRedError";
        }
        else
        {
            string currentHash;
            try
            {
                using var sha = SHA256.Create();
                // FileShare.ReadWrite lets the hash be read while another process has the file
                // open for writing.
                using var fs = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                // Lower-case hex of the SHA-256 digest, 64 characters, compared without regard to
                // case below.
                currentHash = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
            }
            catch
            {
                currentHash = string.Empty;
            }

            // There are three outcomes: equal hashes mean IN-SYNC, a different hash means
            // MODIFIED, and a file that exists but could not be read also counts as MISSING.
            if (!string.IsNullOrEmpty(currentHash) && currentHash.Equals(recordedHash, StringComparison.OrdinalIgnoreCase))
            {
                statusStr = "[ IN-SYNC ]";
                statusColor = "BrushGreenSuccess";
            }
            else if (!string.IsNullOrEmpty(currentHash))
            {
                statusStr = "[ MODIFIED ]";
                statusColor = "BrushCyanPrimary";
            }
            else
            {
                statusStr = "[ MISSING ]";
                statusColor = "BrushRedError";
            }
        }

        panel.Children.Add(new Border
        {
            Background = (SolidColorBrush)res["BrushSurfaceElevated"],
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(4, 1, 4, 1),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = statusStr,
                FontFamily = (FontFamily)res["MonoFont"],
                FontSize = 10,
                Foreground = (SolidColorBrush)res[statusColor]
            }
        });

        return panel;
    }

    private void ToggleRawView()
    {
        // Switches between exactly two views; the button label always names the view that is
        // hidden.
        _showingRaw = !_showingRaw;
        AuditView.Visibility = _showingRaw ? Visibility.Collapsed : Visibility.Visible;
        RawJsonViewer.Visibility = _showingRaw ? Visibility.Visible : Visibility.Collapsed;
        BtnToggleRaw.Content = _showingRaw ? "[ VIEW AUDIT DETAILS ]" : "[ VIEW RAW JSON ]";
    }

    /// <summary>
    /// async void, so the catch keeps clipboard exceptions from escaping the event handler. The
    /// label resets after 900 ms, and every click schedules its own reset.
    /// </summary>
    private async void OnCopyJsonClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no snapshot or empty raw text, there is nothing to copy and the button label
            // does not change.
            if (_snapshot is null || string.IsNullOrEmpty(_snapshot.RawJson)) return;
            var dp = new Windows.ApplicationModel.DataTransfer.DataPackage();
            dp.SetText(_snapshot.RawJson);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(dp);

            BtnCopyJson.Content = "[ COPIED ]";
            await Task.Delay(900);
            BtnCopyJson.Content = "[ COPY JSON ]";
        }
        catch { }
    }

    public void ShowOverlay(Grid hostRoot)
    {
        // A second call while the overlay is shown does nothing.
        if (_dimmer is not null) return; // already showing
        _hostRoot = hostRoot;
        var res = Application.Current.Resources;

        _dimmer = new Grid
        {
            Background = (SolidColorBrush)res["BrushOverlayDimmer"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Spans every row so the dimmer covers the whole host; Math.Max keeps the span at 1 for a
        // grid with no row definitions.
        Grid.SetRowSpan(_dimmer, Math.Max(1, hostRoot.RowDefinitions.Count));

        // The box becomes this control's parent, which is why CloseOverlay has to detach the
        // control before it can be shown again.
        var box = new Border
        {
            Background = (SolidColorBrush)res["BrushSurfaceBg"],
            BorderBrush = (SolidColorBrush)res["BrushBorderSlate"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = this
        };

        _dimmer.Children.Add(box);
        // Added as the last child, so it draws above the host's existing content.
        hostRoot.Children.Add(_dimmer);
    }

    public void CloseOverlay()
    {
        // Closing when the overlay is not shown does nothing and does not raise Closed.
        if (_dimmer is null) return;
        _hostRoot?.Children.Remove(_dimmer);
        // The box lets go of this control, so a later ShowOverlay can give it a new box.
        if (Parent is Border box) box.Child = null;
        // Clearing both references lets a later ShowOverlay run again, possibly on a different
        // host.
        _dimmer = null;
        _hostRoot = null;
        Closed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Hashes maps each deliverable path, relative or absolute, to the hash recorded when the task
    /// was cleared.
    /// </summary>
    private sealed record ArchivedTaskInfo(
        string TaskId,
        string Title,
        string Status,
        string EpicTitle,
        string AcceptanceAssertion,
        string? DirectorNotes,
        Dictionary<string, string> Hashes);

    /// <summary>
    /// Holds the parsed fields together with the original text, and the copy and raw-view features
    /// read that text.
    /// </summary>
    private sealed record ArchivedSnapshot(
        string FileName,
        string RawJson,
        string MilestoneTitle,
        string MilestoneId,
        string ArchivedAtUtc,
        int SymbolCount,
        List<ArchivedTaskInfo> Tasks);
}
