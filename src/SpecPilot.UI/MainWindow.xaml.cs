/*
 * Main window of a WinUI 3 desktop app. It loads a project workspace from disk, lists the ledger's
 * tasks, shows each task's contracts and deliverables, and renders a clipboard-ready text payload
 * built by PromptWeaver. The payload depends on the mode picked in CmbCollabMode. ReloadWorkspace
 * is the hub: it reads the profile and ledger through WorkspaceStore, rescans source signatures
 * into _symbolsCache and selects a task. DisplayTaskDetails then chooses a mode through
 * SetCollabMode, which rebuilds the payload in UpdatePayloadDeck. Dialogs that change the profile
 * or ledger save through the store and then reload. Each overlay is tracked in a field so only one
 * of each kind is open at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SpecPilot.Core.Ingestion;
using SpecPilot.Core.Models;
using SpecPilot.Core.Sentinel;
using SpecPilot.Core.Storage;
using SpecPilot.Core.Weaver;
using SpecPilot.UI.Dialogs;

namespace SpecPilot.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stays null until a folder is opened; every workspace action checks it first and reports
    /// through the status bar when it is missing.
    /// </summary>
    private WorkspaceStore? _store;
    private ProjectProfile? _profile;
    private TaskLedger? _ledger;
    /// <summary>
    /// The task whose details are displayed; UpdatePayloadDeck, AdvanceActiveTask and
    /// GetActiveMilestone all work from it.
    /// </summary>
    private AtomicTask? _currentTask;
    /// <summary>
    /// Set only while SetCollabMode changes the combo index, so OnCollabModeChanged skips its own
    /// refresh and the payload is built once, not twice.
    /// </summary>
    private bool _suppressCollabModeEvent;
    /// <summary>
    /// The overlay fields below are non-null while their overlay is open and are cleared by each
    /// overlay's Closed handler; a second click while one is open does nothing.
    /// </summary>
    private SymbolsExplorerDialog? _symbolsOverlay;
    private ArchiveViewerDialog? _archiveViewer;
    private ConstitutionDialog? _constitutionDialog;
    private AboutDialog? _aboutDialog;
    /// <summary>
    /// Rebuilt on every ReloadWorkspace and passed into PromptWeaver and the dialogs; null before
    /// the first load.
    /// </summary>
    private SymbolsCache? _symbolsCache;

    /// <summary>
    /// Switches the combo to a mode index and always rebuilds the payload exactly once. When the
    /// index is already selected, no SelectionChanged fires, so the deck is refreshed directly.
    /// </summary>
    private void SetCollabMode(int index)
    {
        if (CmbCollabMode.SelectedIndex == index)
        {
            UpdatePayloadDeck();
            return;
        }

        // The flag is reset in finally so a throwing setter cannot leave the change handler muted
        // for good.
        _suppressCollabModeEvent = true;
        try
        {
            CmbCollabMode.SelectedIndex = index;
        }
        finally
        {
            _suppressCollabModeEvent = false;
        }
        UpdatePayloadDeck();
    }

    /// <summary>
    /// InitializeComponent must run first because the later steps use the named controls from the
    /// XAML; events are wired last, once the window is set up.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Title = "SpecPilot // Operator Deck";
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1440, 900));
        SetAppIcon();
        ConfigureCustomTitleBar();
        WireEvents();
    }

    /// <summary>
    /// Looks for the icon beside the app binaries; a missing file is skipped and any exception is
    /// swallowed, since the window works without an icon.
    /// </summary>
    private void SetAppIcon()
    {
        try
        {
            string iconPath = Path.Combine(AppContext.BaseDirectory, "SpecPilot_AppIcon.ico");
            if (File.Exists(iconPath))
            {
                AppWindow.SetIcon(iconPath);
            }
        }
        catch
        {
            /* Non-blocking – icon is cosmetic */
        }
    }

    /// <summary>
    /// The XAML element AppTitleBar becomes the drag region. The caption button colors are applied
    /// only where the title bar supports customization, and an alpha of 0 makes the button
    /// backgrounds transparent.
    /// </summary>
    private void ConfigureCustomTitleBar()
    {
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        if (AppWindowTitleBar.IsCustomizationSupported())
        {
            var t = AppWindow.TitleBar;
            t.ButtonBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
            t.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 230, 237, 243); // TextPrimary
            t.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 25, 34, 48); // BgCardHover
            t.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, 0, 210, 255); // AccentPrimary
            t.ButtonPressedBackgroundColor = Windows.UI.Color.FromArgb(255, 14, 19, 27); // BgApp
            t.ButtonPressedForegroundColor = Windows.UI.Color.FromArgb(255, 0, 210, 255); // AccentPrimary
            t.ButtonInactiveBackgroundColor = Windows.UI.Color.FromArgb(0, 0, 0, 0);
            t.ButtonInactiveForegroundColor = Windows.UI.Color.FromArgb(255, 110, 118, 129); // TextMuted
        }
    }

    /// <summary>
    /// Each button is bound to one action; the async actions are awaited inside lambda handlers.
    /// </summary>
    private void WireEvents()
    {
        LstTasks.SelectionChanged += OnTaskSelectionChanged;
        CmbCollabMode.SelectionChanged += OnCollabModeChanged;
        BtnCopyPayload.Click += OnCopyPayloadClicked;
        BtnOpenFolder.Click += async (s, e) => await OpenWorkspaceFolderAsync();
        BtnSettings.Click += async (s, e) => await ShowSettingsDialogAsync();
        BtnSymbols.Click += (s, e) => ShowSymbolsExplorerOverlay();
        BtnConstitution.Click += (s, e) => ShowConstitutionOverlay();
        BtnVersionBadge.Click += (s, e) => ShowAboutOverlay();
        BtnRescan.Click += (s, e) => ReloadWorkspace();
        BtnIngestVerify.Click += async (s, e) => await ShowIngestionDialogAsync();
        BtnAdvanceStage.Click += (s, e) => AdvanceActiveTask();
        BtnProposeFeature.Click += async (s, e) => await ShowProposeFeatureDialogAsync();
        BtnEditLedger.Click += async (s, e) => await ShowLedgerEditorDialogAsync();
        BtnArchiveMilestone.Click += async (s, e) => await ArchiveActiveMilestoneAsync();
        BtnViewArchives.Click += BtnViewArchives_Click;
    }

    /// <summary>
    /// A null result from the editor covers both cancel and a parse failure. A returned ledger is
    /// saved first and then reloaded, so the list shows what is on disk.
    /// </summary>
    private async Task ShowLedgerEditorDialogAsync()
    {
        if (_store == null || !_store.Exists() || _ledger == null)
        {
            SetStatusMessage("CANNOT EDIT: NO WORKSPACE LOADED", "#FF4A60");
            return;
        }

        var dlg = new LedgerEditorDialog(_store, Content.XamlRoot);
        TaskLedger? result = await dlg.ShowAndGetResultAsync();
        if (result != null)
        {
            _store.SaveLedger(result);
            ReloadWorkspace("LEDGER UPDATED ON DISK", "#00FF9D");
        }
        else
        {
            SetStatusMessage("LEDGER EDIT CANCELLED OR PARSE FAILED", "#FF4A60");
        }
    }

    /// <summary>
    /// Collects the Markdown files under the profile's SpecRoots as paths relative to the workspace
    /// root, deduplicated case-insensitively and sorted with the default string comparer. Example
    /// with root C:\ws and SpecRoots ["docs", "."]: docs is searched recursively, giving entries
    /// such as docs\api\x.md, while "." matches only top-level files such as README.md.
    /// </summary>
    private IReadOnlyList<string> DiscoverWorkspaceSpecs()
    {
        if (_store == null || _profile == null) return Array.Empty<string>();
        var workspaceSpecs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string wsRoot = _store.RootPath;
        string wsRootFull = Path.GetFullPath(wsRoot);

        if (_profile.SpecRoots != null)
        {
            foreach (string specRoot in _profile.SpecRoots)
            {
                // Blank entries are skipped and the others are trimmed, so " docs " resolves like
                // "docs".
                if (string.IsNullOrWhiteSpace(specRoot)) continue;
                string rel = specRoot.Trim();
                try
                {
                    string cand = Path.IsPathFullyQualified(rel)
                        ? Path.GetFullPath(rel)
                        : Path.GetFullPath(Path.Combine(wsRoot, rel));
                    // A root marker is "." in either separator style, or any entry that resolves
                    // to the workspace root itself. Such an entry is scanned one level deep only,
                    // so it does not pull in every Markdown file of the project.
                    bool isRootMarker = rel == "." || rel == "./" || rel == ".\\" || cand.Equals(wsRootFull, StringComparison.OrdinalIgnoreCase);
                    string searchRoot = isRootMarker ? wsRootFull : cand;
                    // Roots that do not exist are skipped; any exception while resolving or
                    // enumerating a root drops only that root.
                    if (!Directory.Exists(searchRoot)) continue;
                    var scanOpt = isRootMarker ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
                    foreach (string f in Directory.EnumerateFiles(searchRoot, "*.md", scanOpt))
                    {
                        workspaceSpecs.Add(Path.GetRelativePath(wsRoot, f));
                    }
                }
                catch
                {
                    /* skip unreadable spec roots */
                }
            }
        }
        return workspaceSpecs.OrderBy(s => s).ToList();
    }

    /// <summary>
    /// A null result means the dialog was dismissed and nothing changes; a failed ingestion only
    /// reports its message.
    /// </summary>
    private async Task ShowIngestionDialogAsync()
    {
        if (_store == null || !_store.Exists())
        {
            SetStatusMessage("CANNOT INGEST: NO WORKSPACE LOADED", "#FF4A60");
            return;
        }

        var dlg = new IngestionDialog(_store, Content.XamlRoot);
        IngestionResult? result = await dlg.ShowAndGetResultAsync();

        if (result != null)
        {
            if (result.Success)
            {
                // A contract query that returns a payload is copied and shown in place without
                // reloading, since a reload would select a task and overwrite the rendered payload
                // through the mode switch.
                if (result.Kind == IngestionKind.ContractQuery && !string.IsNullOrWhiteSpace(result.OutputPayload))
                {
                    // Command Pulse Mode intercepted – auto copy and render targeted payload
                    var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
                    // The payload is placed on the clipboard and shown in the deck, and its token
                    // estimate is computed with the same PromptWeaver estimator the deck uses.
                    pkg.SetText(result.OutputPayload);
                    Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);
                    TxtRenderedPayload.Text = result.OutputPayload;
                    int tokens = PromptWeaver.EstimateTokens(result.OutputPayload);
                    TxtTokenWeight.Text = $"~{tokens:N0} TOKENS";
                    SetStatusMessage("TARGETED CONTRACT PACK COPIED TO CLIPBOARD // PASTE TO DIRECTOR", "#00FF9D");
                }
                else
                {
                    // Any other successful ingestion may have changed files on disk, so the whole
                    // workspace is reloaded and rescanned.
                    ReloadWorkspace("INGESTED // " + result.Message.ToUpperInvariant(), "#00FF9D");
                }
            }
            else
            {
                SetStatusMessage("INGEST ERROR: " + result.Message, "#FF4A60");
            }
        }
    }

    /// <summary>
    /// Opens a native Windows folder picker dialog to select a project directory,
    /// auto-initializes a stub workspace if .specpilot/project.json is missing, and reloads the deck seamlessly.
    /// </summary>
    private async Task OpenWorkspaceFolderAsync()
    {
        try
        {
            var folderPicker = new Windows.Storage.Pickers.FolderPicker
            {
                SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary,
                FileTypeFilter = { "*" }
            };

            // Essential: Initialize WinUI 3 Desktop HWND binding
            nint windowHandle = WinRT.Interop.WindowNative.GetWindowHandle(this);
            // Desktop WinUI 3 pickers must be bound to the owning window handle before
            // PickSingleFolderAsync is called.
            WinRT.Interop.InitializeWithWindow.Initialize(folderPicker, windowHandle);

            var selectedFolder = await folderPicker.PickSingleFolderAsync();

            // The picker returns null when the user cancels, and the current workspace is then
            // left as it was.
            if (selectedFolder != null)
            {
                var newStore = new WorkspaceStore(selectedFolder.Path);

                if (!newStore.Exists())
                {
                    // A folder without a stored workspace gets a minimal profile and ledger. The
                    // project id is the folder name in lower case with spaces turned into hyphens,
                    // e.g. "My Project" becomes "my-project".
                    string folderName = Path.GetFileName(selectedFolder.Path);
                    // Zero-state fallback: Seamlessly seed minimal .specpilot/project.json and ledger.json
                    var stubProfile = new ProjectProfile(
                        SchemaVersion: "1.0.0",
                        ProjectId: folderName.ToLowerInvariant().Replace(" ", "-"),
                        ProjectName: folderName,
                        ProjectType: "Native/Managed Solution",
                        RootPath: selectedFolder.Path,
                        SpecRoots: new[] { "spec", "docs" },
                        SourceRoots: new[] { "src" },
                        LanguageAdapters: new List<LanguageAdapterConfig>
                        {
                            new("csharp", new[] { ".cs" })
                        },
                        Invariants: Array.Empty<InvariantSpec>(),
                        ToolchainDispatch: new ToolchainDispatchConfig("DirectorConsultation", 4096, "Markdown"),
                        IgnorePatterns: new[] { "bin", "obj", ".git", "artifacts" }
                    );

                    // The stub ledger has one milestone with no epics and an empty ActiveTaskId,
                    // so the reload that follows finds no tasks and clears the cockpit.
                    var stubLedger = new TaskLedger(
                        Version: "1.0.0",
                        ProjectId: stubProfile.ProjectId,
                        LastUpdatedUtc: DateTime.UtcNow,
                        ActiveTaskId: string.Empty,
                        Milestones: new List<Milestone>
                        {
                            new Milestone("MS-01", "Initial Backlog", 1, "Active", new List<Epic>())
                        }
                    );

                    newStore.InitializeWorkspace(stubProfile, stubLedger);
                    SetStatusMessage("NEW WORKSPACE INITIALIZED: " + selectedFolder.Path, "#00FF9D");
                }

                // The old cache and the current task are dropped before reloading, so if the
                // reload fails nothing from the previous folder stays selected.
                _store = newStore;
                _symbolsCache = null;
                _currentTask = null;
                ReloadWorkspace();
            }
        }
        catch (Exception ex)
        {
            // Picker errors and initialization errors both end up here and only update the status
            // bar.
            SetStatusMessage("OPEN PROJECT FAILED: " + ex.Message, "#FF4A60");
        }
    }

    /// <summary>
    /// Rereads the profile and ledger, rescans the source roots for signatures, and writes the new
    /// cache back through the store. This happens on every call, so each save, settings change or
    /// rescan costs a full scan. The status override is used only when both text and color are
    /// given.
    /// </summary>
    private void ReloadWorkspace(string? statusOverride = null, string? colorOverride = null)
    {
        if (_store == null || !_store.Exists()) return;

        try
        {
            _profile = _store.LoadProjectProfile();
            _ledger = _store.LoadLedger();
            // If the scan throws, _profile and _ledger already hold the newly loaded values while
            // _symbolsCache keeps the previous one.
            _symbolsCache = RoslynSignatureExtractor.ScanWorkspace(_store.RootPath, _profile.SourceRoots, _profile.ProjectId, _profile.IgnorePatterns);
            _store.SaveSymbolsCache(_symbolsCache);

            TxtWorkspaceName.Text = $"WORKSPACE: [{_profile.ProjectId.ToUpperInvariant()}]";

            if (statusOverride != null && colorOverride != null)
            {
                SetStatusMessage(statusOverride, colorOverride);
            }
            else
            {
                SetStatusMessage($"SENTINEL INDEXED: {_symbolsCache.TotalSymbolCount} SIGNATURES // {_store.RootPath}", "#00FF9D");
            }

            // Tasks are flattened in milestone, epic and task order; AdvanceActiveTask relies on
            // this same order to pick the next task.
            var flatTasks = _ledger.Milestones
                .SelectMany(m => m.Epics)
                .SelectMany(e => e.Tasks)
                .ToList();

            LstTasks.ItemsSource = null;
            LstTasks.ItemsSource = flatTasks;

            // Picks the ledger's active task; when no id matches, for example the empty id of a
            // stub ledger, it falls back to the first task. An empty list clears the cockpit.
            var activeTask = flatTasks.FirstOrDefault(t => t.TaskId == _ledger.ActiveTaskId) ?? flatTasks.FirstOrDefault();
            if (activeTask != null)
            {
                // Setting the selection can raise SelectionChanged, which also calls
                // DisplayTaskDetails, so the details may be rendered twice. The direct call makes
                // sure they render even if the event does not fire.
                LstTasks.SelectedItem = activeTask;
                DisplayTaskDetails(activeTask);
            }
            else
            {
                ClearCockpit();
            }
            UpdateArchiveButtonState();
            UpdateArchiveViewButtonState();
        }
        catch (Exception ex)
        {
            SetStatusMessage("LOAD FAILED: " + ex.Message, "#FF4A60");
        }
    }

    /// <summary>
    /// A null result leaves the profile as it was. A saved profile is reloaded at once, so changed
    /// source roots or ignore patterns take effect in the rescan.
    /// </summary>
    private async Task ShowSettingsDialogAsync()
    {
        if (_store == null || !_store.Exists() || _profile == null)
        {
            SetStatusMessage("NO WORKSPACE LOADED TO CONFIGURE", "#FF4A60");
            return;
        }

        var dlg = new SettingsDialog(_store, _profile, Content.XamlRoot);
        ProjectProfile? result = await dlg.ShowAndGetResultAsync();

        if (result != null)
        {
            _store.SaveProjectProfile(result);
            ReloadWorkspace("SETTINGS PERSISTED // SENTINEL RESCANNED", "#00FF9D");
        }
    }

    /// <summary>
    /// Sends the sorted spec list from DiscoverWorkspaceSpecs into the proposal dialog; a non-null
    /// result is the finished inception payload.
    /// </summary>
    private async Task ShowProposeFeatureDialogAsync()
    {
        if (_store == null || !_store.Exists() || _profile == null || _ledger == null)
        {
            SetStatusMessage("CANNOT PROPOSE: NO WORKSPACE LOADED", "#FF4A60");
            return;
        }

        IReadOnlyList<string> workspaceSpecs = DiscoverWorkspaceSpecs();

        var dlg = new ProposeFeatureDialog(_store, _profile, _ledger, _symbolsCache, workspaceSpecs, Content.XamlRoot);
        string? result = await dlg.ShowAndGetResultAsync();

        if (result != null)
        {
            // Inception mode – copy directive payload
            var pkg = new Windows.ApplicationModel.DataTransfer.DataPackage();
            pkg.SetText(result);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(pkg);

            // Switch combo mode to Inception (index 1) for clear feedback
            SetCollabMode(1);

            // The mode switch above comes first because it rebuilds the deck through
            // UpdatePayloadDeck; writing the dialog's payload afterwards keeps it from being
            // replaced.
            TxtRenderedPayload.Text = result;
            int tokens = PromptWeaver.EstimateTokens(result);
            TxtTokenWeight.Text = $"~{tokens:N0} TOKENS";

            // Only the first discovered spec path is named in the status, or NONE when the list is
            // empty.
            SetStatusMessage("INCEPTION PAYLOAD COPIED (SPEC ATTACHED: " + (workspaceSpecs.FirstOrDefault() ?? "NONE") + ") // PASTE INTO DIRECTOR", "#00FF9D");
        }
    }

    /// <summary>
    /// Fills the cockpit for one task, resolves its required contracts against the symbols cache
    /// and the deliverable files on disk, then picks the payload mode from the task status. Null
    /// fields fall back to placeholder text.
    /// </summary>
    private void DisplayTaskDetails(AtomicTask task)
    {
        _currentTask = task;

        TxtCockpitTaskId.Text = "TASK ID: " + (task.TaskId ?? "[UNASSIGNED]");
        TxtCockpitTitle.Text = task.Title ?? "Untitled Task";
        TxtCockpitStatus.Text = "STATUS: " + (task.Status ?? "READY").ToUpperInvariant();

        // Verification-gated advancement state
        if ((task.Status ?? "").Equals("Verified", StringComparison.OrdinalIgnoreCase))
        {
            BtnAdvanceStage.IsEnabled = true;
            BtnAdvanceStage.Content = "[ ADVANCE ACTIVE TASK ]";
            BtnAdvanceStage.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 255, 157)); // AccentCyber
            BtnAdvanceStage.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0, 255, 157));
        }
        else
        {
            BtnAdvanceStage.IsEnabled = false;
            BtnAdvanceStage.Content = "[ ADVANCE STAGE (LOCKED) ]";
            BtnAdvanceStage.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 72, 79, 88)); // TextMuted
            BtnAdvanceStage.BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 28, 38, 54)); // BorderDim
        }

        LstDeliverables.ItemsSource = task.TargetDeliverables ?? Array.Empty<string>();
        TxtAcceptanceAssertion.Text = task.AcceptanceVerification?.Assertion ?? "No active assertion defined.";

        var reqs = task.RequiredContracts ?? Array.Empty<string>();
        var matched = new List<string>();
        int matchCount = 0;

        // Search in-memory symbols cache first
        var allCachedSymbols = _symbolsCache?.Files.SelectMany(f => f.Symbols).ToList() ?? new List<ExtractedSymbol>();

        // Fallback local file read for XAML/AXAML elements and code-behind methods not compiled by Roslyn
        var deliverables = task.TargetDeliverables ?? Array.Empty<string>();
        // Deliverables are read relative to the workspace root unless fully qualified. Files that
        // are missing or unreadable are left out, so their contracts can only resolve through the
        // cache.
        var localContents = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (_store != null)
        {
            foreach (var rel in deliverables)
            {
                string full = Path.IsPathFullyQualified(rel) ? rel : Path.Combine(_store.RootPath, rel);
                if (File.Exists(full))
                {
                    try { localContents[rel] = File.ReadAllText(full); } catch { }
                }
            }
        }

        // Each contract name is tried in order: a cached symbol with that name, an x:Name
        // attribute, any attribute value equal to the name, and a void or Task method in a .cs
        // deliverable. Only these four count as resolved. Example: contracts ["BtnSave", "Widget"]
        // with one .cs deliverable that declares neither name, and a cached symbol BtnSave, give
        // "1 / 2 RESOLVED" and a stub "public record Widget();".
        foreach (var req in reqs)
        {
            var found = allCachedSymbols.FirstOrDefault(s => s.Name.Equals(req, StringComparison.OrdinalIgnoreCase));
            if (found != null)
            {
                matchCount++;
                matched.Add($"// [RESOLVED // Line {found.LineNumber}] ({found.Kind})\n{found.Signature}");
            }
            else if (localContents.Values.Any(content => 
                content.IndexOf($"x:Name=\"{req}\"", StringComparison.OrdinalIgnoreCase) >= 0 || 
                content.IndexOf($"x:Name = \"{req}\"", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                matchCount++;
                matched.Add($"// [RESOLVED // XAML ELEMENT]\n// x:Name=\"{req}\" verified on disk.");
            }
            else if (localContents.Values.Any(content => 
                content.IndexOf($"=\"{req}\"", StringComparison.OrdinalIgnoreCase) >= 0 || 
                content.IndexOf($"= \"{req}\"", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                matchCount++;
                matched.Add($"// [RESOLVED // XAML EVENT BINDING]\n// Direct event wiring \"{req}\" verified in markup.");
            }
            else if (localContents.Where(kv => kv.Key.EndsWith(".cs", StringComparison.OrdinalIgnoreCase))
                .Any(kv => kv.Value.IndexOf($"void {req}", StringComparison.OrdinalIgnoreCase) >= 0 || 
                          kv.Value.IndexOf($"Task {req}", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                matchCount++;
                matched.Add($"// [RESOLVED // CODE-BEHIND HANDLER]\n// Concrete method {req}(...) verified on disk.");
            }
            else if (deliverables.Any(d => d.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
            {
                matched.Add($"// [UNRESOLVED ON DISK // UI CONTRACT]\n// Missing x:Name=\"{req}\" or code-behind handler.");
            }
            else
            {
                matched.Add($"// [UNRESOLVED ON DISK // FALLBACK STUB]\npublic record {req}();");
            }
        }

        TxtMatchedContractsCount.Text = $"{matchCount} / {reqs.Count} RESOLVED";

        if (matched.Count > 0)
        {
            TxtFilteredSignatures.Text = string.Join("\n\n", matched);
        }
        else
        {
            TxtFilteredSignatures.Text = "// No required contracts specified for this task.";
        }

        // Verified tasks open in mode 2 and Active or Ready tasks in mode 0. A null status
        // displays as READY but falls through to the final branch, which keeps the current mode
        // and only refreshes it.
        if ((task.Status ?? "").Equals("Verified", StringComparison.OrdinalIgnoreCase))
        {
            SetCollabMode(2); // Auto-switch to Checkmate for verified tasks
        }
        else if ((task.Status ?? "").Equals("Active", StringComparison.OrdinalIgnoreCase) || (task.Status ?? "").Equals("Ready", StringComparison.OrdinalIgnoreCase))
        {
            SetCollabMode(0); // Auto-switch to Directive Brief for actionable tasks
        }
        else
        {
            UpdatePayloadDeck();
        }

        // The active milestone follows the current task, so the archive button is re-evaluated
        // after each selection.
        UpdateArchiveButtonState();
    }

    private void OnTaskSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A cleared selection, for example while ItemsSource is reset, is ignored and the cockpit
        // keeps the previous task.
        if (LstTasks.SelectedItem is AtomicTask selectedTask)
        {
            DisplayTaskDetails(selectedTask);
        }
    }

    /// <summary>
    /// Fires on user changes; programmatic changes made through SetCollabMode are muted and
    /// refreshed by that method instead.
    /// </summary>
    private void OnCollabModeChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressCollabModeEvent) return;
        UpdatePayloadDeck();
    }

    /// <summary>
    /// Marks the task after the current one in the flattened ledger order as Active, which can
    /// cross into the next epic or milestone, and stores its id as ActiveTaskId. The current task's
    /// own status is not changed.
    /// </summary>
    private void AdvanceActiveTask()
    {
        if (_store == null || _ledger == null || _currentTask == null) return;

        var flat = _ledger.Milestones
            .SelectMany(m => m.Epics)
            .SelectMany(e => e.Tasks)
            .ToList();

        int currentIdx = flat.FindIndex(t => t.TaskId == _currentTask.TaskId);
        // A current task not found by id, or the last task, leaves the ledger untouched and only
        // reports completion.
        if (currentIdx < 0 || (currentIdx + 1) >= flat.Count)
        {
            SetStatusMessage("ALL TASKS IN ACTIVE LEDGER COMPLETED", "#00FF9D");
            return;
        }

        AtomicTask nextTask = flat[currentIdx + 1];

        // Rebuild ledger with updated nested status updates
        var updatedMilestones = _ledger.Milestones.Select(m =>
        {
            var updatedEpics = m.Epics.Select(e =>
            {
                var updatedTasks = e.Tasks.Select(t =>
                {
                    if (t.TaskId == nextTask.TaskId)
                        return t with { Status = "Active" };
                    return t;
                }).ToList();
                return e with { Tasks = updatedTasks };
            }).ToList();
            return m with { Epics = updatedEpics };
        }).ToList();

        var updatedLedger = _ledger with { LastUpdatedUtc = DateTime.UtcNow, ActiveTaskId = nextTask.TaskId, Milestones = updatedMilestones };

        // Saved before the reload so the reload reads the new ledger. Example: with tasks A
        // (Verified) and B (Ready) and A current, B becomes Active, the reload selects B, and mode
        // 0 is set.
        _store.SaveLedger(updatedLedger);
        ReloadWorkspace("ADVANCED ACTIVE TASK TO: " + nextTask.TaskId, "#00D2FF");
        SetCollabMode(0); // Directive Brief
    }

    /// <summary>
    /// Returns the milestone that holds the current task, matching ids case-insensitively, or else
    /// the first milestone. Returns null when there is no ledger or the ledger has no milestones.
    /// </summary>
    private Milestone? GetActiveMilestone()
    {
        if (_ledger == null) return null;
        if (!string.IsNullOrWhiteSpace(_currentTask?.TaskId))
        {
            foreach (var m in _ledger.Milestones)
            {
                if (m.Epics.SelectMany(e => e.Tasks).Any(t => t.TaskId.Equals(_currentTask.TaskId, StringComparison.OrdinalIgnoreCase)))
                    return m;
            }
        }
        return _ledger.Milestones.FirstOrDefault();
    }

    /// <summary>
    /// Enabled only when the active milestone has at least one task and every task is Verified; the
    /// Any check keeps an empty milestone disabled even though All is true on no tasks.
    /// </summary>
    private void UpdateArchiveButtonState()
    {
        var milestone = GetActiveMilestone();
        bool enable = milestone != null && milestone.Epics.SelectMany(e => e.Tasks).Any() &&
            milestone.Epics.SelectMany(e => e.Tasks).All(t => (t.Status ?? string.Empty).Equals("Verified", StringComparison.OrdinalIgnoreCase));
        BtnArchiveMilestone.IsEnabled = enable;
    }

    /// <summary>
    /// Runs synchronously, since the awaited task is already complete. It repeats the button's
    /// checks, so archiving is refused whatever state the button is in.
    /// </summary>
    private async Task ArchiveActiveMilestoneAsync()
    {
        await Task.CompletedTask;
        if (_store == null || !_store.Exists() || _ledger == null)
        {
            SetStatusMessage("CANNOT ARCHIVE: NO WORKSPACE LOADED", "#FF4A60");
            return;
        }
        var milestone = GetActiveMilestone();
        if (milestone == null)
        {
            SetStatusMessage("CANNOT ARCHIVE: NO ACTIVE MILESTONE", "#FF4A60");
            return;
        }
        var tasks = milestone.Epics.SelectMany(e => e.Tasks).ToList();
        if (tasks.Count == 0 || !tasks.All(t => (t.Status ?? string.Empty).Equals("Verified", StringComparison.OrdinalIgnoreCase)))
        {
            SetStatusMessage("ARCHIVE BLOCKED: MILESTONE [" + milestone.MilestoneId + "] NOT FULLY VERIFIED", "#FF4A60");
            return;
        }
        try
        {
            // Only the archive view button is refreshed afterwards; the ledger in memory and the
            // task list are not reloaded here.
            _store.ArchiveCompletedMilestone(milestone, _symbolsCache);
            SetStatusMessage("MILESTONE [" + milestone.MilestoneId + "] ARCHIVED TO DISK // .specpilot/archive/", "#00FF9D");
            UpdateArchiveViewButtonState();
        }
        catch (Exception ex)
        {
            SetStatusMessage("ARCHIVE FAILED: " + ex.Message, "#FF4A60");
        }
    }

    /// <summary>
    /// The view button is enabled only when the store reports at least one archived milestone file.
    /// </summary>
    private void UpdateArchiveViewButtonState()
    {
        int count = 0;
        if (_store != null)
        {
            count = _store.GetArchivedMilestoneFiles().Count;
        }
        BtnViewArchives.IsEnabled = count > 0;
    }

    /// <summary>
    /// The viewer is placed into the window's root Grid, so a root of any other type is reported
    /// instead of opened.
    /// </summary>
    private void BtnViewArchives_Click(object sender, RoutedEventArgs e)
    {
        if (_store == null)
        {
            SetStatusMessage("CANNOT OPEN ARCHIVES: NO WORKSPACE LOADED", "#FF4A60");
            return;
        }
        if (_archiveViewer != null) return;
        if (Content is not Grid root)
        {
            SetStatusMessage("CANNOT OPEN ARCHIVES: WINDOW ROOT UNAVAILABLE", "#FF4A60");
            return;
        }

        var viewer = new ArchiveViewerDialog(_store);
        _archiveViewer = viewer;
        viewer.Closed += (s, args) =>
        {
            // The field is cleared only if it still holds this viewer, so a late Closed event
            // cannot forget a viewer opened after it.
            if (ReferenceEquals(_archiveViewer, viewer))
            {
                _archiveViewer = null;
            }
        };
        viewer.ShowOverlay(root);
    }

    /// <summary>
    /// Resets the cockpit and payload texts to the idle state; the combo mode and the advance
    /// button are left as they were.
    /// </summary>
    private void ClearCockpit()
    {
        _currentTask = null;
        TxtCockpitTaskId.Text = "TASK ID: [NO TASK SELECTED]";
        TxtCockpitTitle.Text = "Select a task from the ledger to inspect contracts and deliverables.";
        TxtCockpitStatus.Text = "STATUS: IDLE";
        LstDeliverables.ItemsSource = null;
        TxtAcceptanceAssertion.Text = "No active assertion.";
        TxtMatchedContractsCount.Text = "0 MATCHED";
        TxtFilteredSignatures.Text = "// Zero-body signatures matching required_contracts will render here.";
        TxtRenderedPayload.Text = string.Empty;
        TxtTokenWeight.Text = "~0 TOKENS";
    }

    /// <summary>
    /// Rebuilds the deck payload for the current mode. It needs a current task, ledger, profile and
    /// store, and silently does nothing without them.
    /// </summary>
    private void UpdatePayloadDeck()
    {
        if (_currentTask == null || _ledger == null || _profile == null || _store == null) return;

        var reqs = _currentTask.RequiredContracts ?? Array.Empty<string>();
        var matchedSignatures = new List<ExtractedSymbol>();
        if (_symbolsCache != null)
        {
            var all = _symbolsCache.Files.SelectMany(f => f.Symbols);
            // Each contract takes its first cached symbol with a matching name, ignoring case;
            // contracts with no match are left out of the brief.
            foreach (var req in reqs)
            {
                var found = all.FirstOrDefault(s => s.Name.Equals(req, StringComparison.OrdinalIgnoreCase));
                if (found != null) matchedSignatures.Add(found);
            }
        }

        // The title always comes from the first milestone, not from GetActiveMilestone.
        string activeMilestoneTitle = _ledger.Milestones.FirstOrDefault()?.Title ?? "Active Milestone";
        // Index 1 is inception with a fixed request text, 2 is the verification snapshot, 3 is the
        // constitution interview, and 0 or any other index is the worker directive brief.
        string payload = CmbCollabMode.SelectedIndex switch
        {
            1 => PromptWeaver.AssembleInceptionPayload(_profile, activeMilestoneTitle, "Implement feature specification.", _symbolsCache),
            2 => PromptWeaver.AssembleVerificationSnapshot(_profile.ProjectId, _currentTask, _store.RootPath, _symbolsCache),
            3 => PromptWeaver.AssembleConstitutionInterviewBrief(_profile.ProjectName, _store.LoadConstitution()?.RawNotes ?? string.Empty, _symbolsCache, _store.RootPath),
            _ => PromptWeaver.AssembleWorkerDirectiveBrief(_profile.ProjectId, activeMilestoneTitle, _currentTask, matchedSignatures, _store.RootPath, _store.LoadConstitution())
        };

        TxtRenderedPayload.Text = payload;
        int tokenWeight = PromptWeaver.EstimateTokens(payload);
        TxtTokenWeight.Text = $"~{tokenWeight:N0} TOKENS";
        BtnCopyPayload.Content = CmbCollabMode.SelectedIndex switch
        {
            1 => "[ COPY INCEPTION PAYLOAD ]",
            2 => "[ COPY VERIFICATION SNAP ]",
            3 => "[ COPY INTERVIEW BRIEF ]",
            _ => "[ COPY BRIEF FOR DIRECTOR ]"
        };
    }

    /// <summary>
    /// A blank payload is not copied. The mode is read before copying so that a copy in mode 0 then
    /// moves the deck to mode 2. The clipboard keeps the brief while the deck shows the rebuilt
    /// verification snapshot.
    /// </summary>
    private void OnCopyPayloadClicked(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(TxtRenderedPayload.Text)) return;

        bool pushToChecksOnCopy = CmbCollabMode.SelectedIndex == 0;

        var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
        package.SetText(TxtRenderedPayload.Text);
        Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
        // The timestamp uses the local clock.
        SetStatusMessage($"PAYLOAD DISPATCHED TO CLIPBOARD // {DateTime.Now:HH:mm:ss}", "#00FF9D");

        if (pushToChecksOnCopy)
        {
            SetCollabMode(2); // Automatically push to Checkmate Mode
        }
    }

    /// <summary>
    /// Projects the Symbol X-Ray overlay into the main window root container for sheet auto-sizing.
    /// </summary>
    private void ShowSymbolsExplorerOverlay()
    {
        // The explorer needs both the cache and the ledger, so it cannot open before the first
        // successful load.
        if (_store == null || _symbolsCache == null || _ledger == null)
        {
            SetStatusMessage("NO SYMBOLS INDEXED // LOAD WORKSPACE FIRST", "#FF4A60");
            return;
        }

        // Only one explorer at a time; the Closed handler below frees the slot only for this same
        // instance.
        if (_symbolsOverlay != null) return;

        if (Content is not Grid rootGrid)
        {
            SetStatusMessage("CANNOT OPEN SYMBOLS: WINDOW ROOT UNAVAILABLE", "#FF4A60");
            return;
        }

        var overlay = new SymbolsExplorerDialog(_symbolsCache, _ledger);
        _symbolsOverlay = overlay;
        overlay.Closed += (s, e) =>
        {
            if (ReferenceEquals(_symbolsOverlay, overlay))
            {
                _symbolsOverlay = null;
            }
        };

        overlay.ShowOverlay(rootGrid);
    }

    /// <summary>
    /// Projects the Constitution Workbench overlay into the main window root container.
    /// </summary>
    private void ShowConstitutionOverlay()
    {
        // The profile is required because the workbench is built from it together with the store
        // and cache.
        if (_store == null || !_store.Exists() || _profile == null)
        {
            SetStatusMessage("CANNOT OPEN CONSTITUTION: NO WORKSPACE LOADED", "#FF4A60");
            return;
        }

        if (_constitutionDialog != null) return;

        if (Content is not Grid rootGrid)
        {
            SetStatusMessage("CANNOT OPEN CONSTITUTION: WINDOW ROOT UNAVAILABLE", "#FF4A60");
            return;
        }

        var overlay = new ConstitutionDialog(_store, _profile, _symbolsCache);
        _constitutionDialog = overlay;
        overlay.Closed += (s, e) =>
        {
            if (ReferenceEquals(_constitutionDialog, overlay))
            {
                _constitutionDialog = null;
            }
        };
        overlay.InterviewInitiated += (s, brief) =>
        {
            // The event's brief is written before the mode switch. When a task is selected,
            // SetCollabMode rebuilds the deck and replaces it with the interview brief built from
            // the stored constitution. With no task selected, UpdatePayloadDeck exits early and
            // the event's brief stays.
            TxtRenderedPayload.Text = brief;
            int tokens = PromptWeaver.EstimateTokens(brief);
            TxtTokenWeight.Text = $"~{tokens:N0} TOKENS";
            SetCollabMode(3); // Switch to CONSTITUTION INTERVIEW
            SetStatusMessage("INTERVIEW BRIEF DISPATCHED TO ZONE 3 // PASTE INTO DIRECTOR", "#00FF9D");
        };

        overlay.ShowOverlay(rootGrid);
    }

    /// <summary>
    /// Projects the Credits and Versions overlay into the main window root container.
    /// </summary>
    private void ShowAboutOverlay()
    {
        // Needs no workspace; the only requirement is the root Grid to host the overlay.
        if (_aboutDialog != null) return;

        if (Content is not Grid rootGrid)
        {
            SetStatusMessage("CANNOT OPEN ABOUT: WINDOW ROOT UNAVAILABLE", "#FF4A60");
            return;
        }

        var overlay = new AboutDialog();
        _aboutDialog = overlay;
        overlay.Closed += (s, e) =>
        {
            if (ReferenceEquals(_aboutDialog, overlay))
            {
                _aboutDialog = null;
            }
        };

        overlay.ShowOverlay(rootGrid);
    }

    /// <summary>
    /// The color string is first looked up as an application resource key, and a SolidColorBrush
    /// found there is used as is. Otherwise it is parsed as opaque "#RRGGBB". For example "#FF4A60"
    /// gives r 255, g 74, b 96. Shorter strings or non-hex digits make Substring or Convert throw.
    /// </summary>
    private void SetStatusMessage(string message, string hexColor)
    {
        TxtStatusMessage.Text = message;
        if (Application.Current?.Resources.TryGetValue(hexColor, out object? resourceObj) == true && resourceObj is SolidColorBrush rb)
        {
            TxtStatusMessage.Foreground = rb;
            return;
        }
        byte a = 255, r = Convert.ToByte(hexColor.Substring(1, 2), 16), g = Convert.ToByte(hexColor.Substring(3, 2), 16), b = Convert.ToByte(hexColor.Substring(5, 2), 16);
        TxtStatusMessage.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(a, r, g, b));
    }
}
