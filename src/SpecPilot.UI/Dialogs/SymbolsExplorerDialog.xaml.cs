/*
 * Lists every symbol from a symbols cache in a searchable, kind-filtered list, marks symbols that
 * ledger tasks cite as required contracts, and shows the selected symbol's details and linked
 * tasks. The constructor flattens the cache into (symbol, file) pairs, builds a case-insensitive
 * map from contract name to the first citing task ID, creates the kind chips, wires events and
 * runs ApplyFilter once. ApplyFilter rebuilds the list rows and _currentView in the same order, so
 * a selection can be resolved by the row's Tag or by its index. ShowSelection stores
 * _activeSelection, which the copy buttons read. ShowOverlay wraps the control in a dimmer inside
 * a host Grid, and CloseOverlay removes it and raises Closed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SpecPilot.Core.Models;
using Windows.ApplicationModel.DataTransfer;

namespace SpecPilot.UI.Dialogs;

/// <summary>
/// High-density modal explorer tracking ledger contract representations across ingested files.
/// Facilitates immediate telemetry, resource filtering, and cross-file zero-body signature views.
/// </summary>
public sealed partial class SymbolsExplorerDialog : UserControl
{
    /// <summary>
    /// Optional ledger; when null, no row gets a task badge and the inspector always reports no
    /// task requirements.
    /// </summary>
    private readonly TaskLedger? _ledger;
    /// <summary>
    /// Every symbol paired with its file path, in cache order; filled once in the constructor and
    /// only read afterwards.
    /// </summary>
    private readonly List<(ExtractedSymbol Symbol, string File)> _symbolUniverse;
    /// <summary>
    /// Contract name to the task ID of the first task citing it, ignoring case; only the row badge
    /// uses it, while ShowSelection rescans the ledger for all citing tasks.
    /// </summary>
    private readonly Dictionary<string, string> _requiredTaskMap;
    /// <summary>
    /// Kept index-aligned with MasterList.Items: entry i is the one shown in row i, which lets
    /// OnSelectionChanged map SelectedIndex back to a symbol.
    /// </summary>
    private readonly List<(ExtractedSymbol Symbol, string File)> _currentView;

    /// <summary>
    /// Entry shown in the inspector; null after a reset, and both copy handlers do nothing while it
    /// is null.
    /// </summary>
    private (ExtractedSymbol Symbol, string File)? _activeSelection;
    /// <summary>
    /// Label of the chosen chip; "ALL" turns kind matching off.
    /// </summary>
    private string _activeKindFilter = "ALL";

    private readonly Dictionary<string, Button> _chipButtons;
    /// <summary>
    /// Non-null exactly while the overlay is shown, so it guards ShowOverlay against double display
    /// and CloseOverlay against a second close.
    /// </summary>
    private Grid? _dimmer;
    private Grid? _hostRoot;

    /// <summary>
    /// Raised only by CloseOverlay after the dimmer leaves the host, so once per shown overlay.
    /// </summary>
    public event EventHandler? Closed;

    public SymbolsExplorerDialog(SymbolsCache symbolsCache, TaskLedger? ledger)
    {
        _ledger = ledger;
        // Must run before TelemetryLabel, ChipRow and the other named controls are touched below.
        this.InitializeComponent();

        // Flatten cached file symbols into the searchable universe
        _symbolUniverse = new List<(ExtractedSymbol, string)>();
        foreach (var fileEntry in symbolsCache.Files)
        {
            // A file whose symbol list is null contributes nothing and raises no error.
            if (fileEntry.Symbols == null) continue;
            foreach (var symbol in fileEntry.Symbols)
            {
                _symbolUniverse.Add((symbol, fileEntry.FilePath));
            }
        }

        // Compile indexed exact-match lookup table for downstream ledger contract strings
        _requiredTaskMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (ledger != null)
        {
            // Milestones, then epics, then tasks are walked in ledger order, which decides which
            // task wins a contract name below.
            var targetTasks = ledger.Milestones.SelectMany(m => m.Epics).SelectMany(e => e.Tasks);
            foreach (var t in targetTasks)
            {
                if (t.RequiredContracts == null) continue;
                foreach (var contractName in t.RequiredContracts)
                {
                    if (string.IsNullOrWhiteSpace(contractName)) continue;
                    // The first task keeps a name: if T1 and then T2 both require "IFoo" (or
                    // "ifoo", since case is ignored), the map holds T1. A null TaskId is stored as
                    // empty, which BuildMasterRow treats as no link.
                    if (!_requiredTaskMap.ContainsKey(contractName))
                    {
                        _requiredTaskMap[contractName] = t.TaskId ?? string.Empty;
                    }
                }
            }
        }

        _currentView = new List<(ExtractedSymbol, string)>();
        TelemetryLabel.Text = $"INDEXED: {symbolsCache.TotalSymbolCount} SYMBOLS ACROSS {symbolsCache.Files.Count} FILES";

        // Initialize terminal quick-chip filter buttons
        _chipButtons = new Dictionary<string, Button>(StringComparer.OrdinalIgnoreCase);
        // Chip labels double as filter values, compared with Symbol.Kind ignoring case.
        string[] kinds = { "ALL", "RECORD", "INTERFACE", "CLASS", "STRUCT", "METHOD" };
        foreach (var kind in kinds)
        {
            var chipBtn = new Button
            {
                Content = kind,
                FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
                FontSize = 10,
                Padding = new Thickness(8, 2, 8, 2),
                Background = (SolidColorBrush)Application.Current.Resources["BrushChipInactiveBg"],
                Foreground = (SolidColorBrush)Application.Current.Resources["BrushChipInactiveFg"],
                BorderBrush = (SolidColorBrush)Application.Current.Resources["BrushChipInactiveBorder"]
            };

            chipBtn.Click += (s, e) =>
            {
                // Each iteration's lambda captures its own kind, so a chip always applies its own
                // label.
                _activeKindFilter = kind;
                RefreshChipVisuals();
                ApplyFilter();
            };

            _chipButtons[kind] = chipBtn;
            ChipRow.Children.Add(chipBtn);
        }
        // Paints "ALL" as active, matching the initial _activeKindFilter value.
        RefreshChipVisuals();

        // Wire up search, selection and button events
        SearchBox.TextChanged += (s, e) => ApplyFilter();
        MasterList.SelectionChanged += OnSelectionChanged;
        BtnCopySignature.Click += OnCopySignatureClick;
        BtnCopyIdentifier.Click += OnCopyIdentifierClick;
        BtnClose.Click += (s, e) => CloseOverlay();
        BtnCloseOverlay.Click += (s, e) => CloseOverlay();

        // First fill: with filter "ALL" and an empty search box every symbol is listed.
        ApplyFilter();
    }

    /// <summary>
    /// Restyles every chip: the one whose label equals the active filter gets the active brushes,
    /// all others the inactive ones, so exactly one chip appears selected.
    /// </summary>
    private void RefreshChipVisuals()
    {
        foreach (var kv in _chipButtons)
        {
            if (kv.Key.Equals(_activeKindFilter, StringComparison.OrdinalIgnoreCase))
            {
                kv.Value.Background = (SolidColorBrush)Application.Current.Resources["BrushChipActiveBg"];
                kv.Value.Foreground = (SolidColorBrush)Application.Current.Resources["BrushChipActiveFg"];
                kv.Value.BorderBrush = (SolidColorBrush)Application.Current.Resources["BrushChipActiveBorder"];
            }
            else
            {
                kv.Value.Background = (SolidColorBrush)Application.Current.Resources["BrushChipInactiveBg"];
                kv.Value.Foreground = (SolidColorBrush)Application.Current.Resources["BrushChipInactiveFg"];
                kv.Value.BorderBrush = (SolidColorBrush)Application.Current.Resources["BrushChipInactiveBorder"];
            }
        }
    }

    private void ApplyFilter()
    {
        // A whitespace-only query trims to empty and so matches every symbol.
        var query = SearchBox.Text?.Trim() ?? string.Empty;

        var matches = _symbolUniverse.Where(entry =>
        {
            bool matchesKind = _activeKindFilter.Equals("ALL", StringComparison.OrdinalIgnoreCase) ||
                               entry.Symbol.Kind.Equals(_activeKindFilter, StringComparison.OrdinalIgnoreCase);

            // Case-insensitive substring match on name or signature; query "user" matches a symbol
            // named "GetUser" and also one whose signature mentions "User".
            bool matchesSearch = string.IsNullOrEmpty(query) ||
                                 entry.Symbol.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                                 entry.Symbol.Signature.Contains(query, StringComparison.OrdinalIgnoreCase);

            return matchesKind && matchesSearch;
        }).ToList();

        // Items and _currentView are cleared and refilled together to keep their indexes aligned.
        MasterList.Items.Clear();
        _currentView.Clear();

        foreach (var entry in matches)
        {
            _currentView.Add(entry);
            var row = BuildMasterRow(entry.Symbol, entry.File);
            // The Tag carries the (symbol, file) tuple so OnSelectionChanged can recover the entry
            // without relying on indexes.
            row.Tag = entry;
            MasterList.Items.Add(row);
        }

        // For example "MATCHES: 3 / 120 SYMBOLS" when three of 120 indexed symbols pass both
        // filters.
        TelemetryLabel.Text = $"MATCHES: {matches.Count} / {_symbolUniverse.Count} SYMBOLS";
    }

    /// <summary>
    /// Row layout: bold name with kind badge, then "path:line", then a green task badge only when
    /// the contract map links the symbol's name to a non-blank task ID.
    /// </summary>
    private StackPanel BuildMasterRow(ExtractedSymbol symbol, string filePath)
    {
        var panel = new StackPanel { Spacing = 2, Margin = new Thickness(0, 4, 0, 4) };

        var topRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var nameText = new TextBlock
        {
            Text = symbol.Name,
            FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
            FontWeight = FontWeights.Bold,
            FontSize = 11,
            Foreground = (SolidColorBrush)Application.Current.Resources["BrushCyanPrimary"]
        };

        var kindBadge = new Border
        {
            Background = (SolidColorBrush)Application.Current.Resources["BrushSurfaceElevated"],
            CornerRadius = new CornerRadius(2),
            Padding = new Thickness(4, 1, 4, 1),
            Child = new TextBlock
            {
                Text = symbol.Kind,
                FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
                FontSize = 9,
                Foreground = (SolidColorBrush)Application.Current.Resources["BrushTextMuted"]
            }
        };
        topRow.Children.Add(nameText);
        topRow.Children.Add(kindBadge);

        var locationText = new TextBlock
        {
            Text = $"{filePath}:{symbol.LineNumber}",
            FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
            FontSize = 10,
            Foreground = (SolidColorBrush)Application.Current.Resources["BrushTextMuted"]
        };

        panel.Children.Add(topRow);
        panel.Children.Add(locationText);

        // CONDITIONAL INLINE RENDER: Show linked task string ONLY if contract is actively cited inside the ledger
        if (_requiredTaskMap.TryGetValue(symbol.Name, out var taskId) &&
            !string.IsNullOrWhiteSpace(taskId))
        {
            var taskText = new TextBlock
            {
                Text = $"[TASK: {taskId}]",
                FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
                FontSize = 10,
                Foreground = (SolidColorBrush)Application.Current.Resources["BrushGreenSuccess"]
            };
            panel.Children.Add(taskText);
        }

        return panel;
    }

    /// <summary>
    /// Resolves the selection through the row's Tag first, then through SelectedIndex into
    /// _currentView; an index out of range (such as -1 when nothing is selected) or any exception
    /// resets the inspector.
    /// </summary>
    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        try
        {
            // A named tuple is a ValueTuple<ExtractedSymbol, string> at runtime, so this type test
            // matches the Tag set in ApplyFilter.
            if (MasterList.SelectedItem is StackPanel row && row.Tag is ValueTuple<ExtractedSymbol, string> tuple)
            {
                ShowSelection(tuple);
                return;
            }

            if (MasterList.SelectedIndex >= 0 && MasterList.SelectedIndex < _currentView.Count)
            {
                ShowSelection(_currentView[MasterList.SelectedIndex]);
            }
            else
            {
                ResetInspectorToPlaceholder();
            }
        }
        catch
        {
            ResetInspectorToPlaceholder();
        }
    }

    /// <summary>
    /// Clearing _activeSelection here is what disables both copy buttons until the next selection.
    /// </summary>
    private void ResetInspectorToPlaceholder()
    {
        _activeSelection = null;
        InspectorHeader.Text = "INSPECTOR // SYMBOL DETAIL";
        LedgerReferencesText.Text = "LEDGER REFERENCES // NO ACTIVE TASK REQUIREMENTS";
        SignatureViewer.Text = "// ZERO-BODY SIGNATURE PREVIEW";
    }

    private void ShowSelection((ExtractedSymbol Symbol, string File) entry)
    {
        _activeSelection = entry;
        // For example "Foo [CLASS] // src/a.cs:42".
        InspectorHeader.Text = $"{entry.Symbol.Name} [{entry.Symbol.Kind}] // {entry.File}:{entry.Symbol.LineNumber}";

        var matchedTasks = new List<AtomicTask>();
        if (_ledger != null)
        {
            // Rescans the whole ledger on each selection and keeps every task citing the name, in
            // ledger order, unlike the row badge, which shows only the first.
            matchedTasks = _ledger.Milestones.SelectMany(m => m.Epics)
                                             .SelectMany(e => e.Tasks)
                                             .Where(t => t.RequiredContracts != null &&
                                                         t.RequiredContracts.Any(c => c.Equals(entry.Symbol.Name, StringComparison.OrdinalIgnoreCase)))
                                             .ToList();
        }

        if (matchedTasks.Count > 0)
        {
            var taskLines = matchedTasks.Select(t => $"[TASK: {t.TaskId}] {t.Title}");
            LedgerReferencesText.Text = "LEDGER REFERENCES //\n" + string.Join("\n", taskLines);
        }
        else
        {
            LedgerReferencesText.Text = "LEDGER REFERENCES // NO ACTIVE TASK REQUIREMENTS";
        }

        // A null signature shows an empty viewer rather than the placeholder.
        SignatureViewer.Text = entry.Symbol.Signature ?? string.Empty;
    }

    /// <summary>
    /// Copies the selected signature to the clipboard and shows "[ COPIED ]" for 900 ms; without a
    /// selection or with an empty signature it does nothing, and any exception is swallowed.
    /// </summary>
    private async void OnCopySignatureClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!_activeSelection.HasValue || string.IsNullOrEmpty(_activeSelection.Value.Symbol.Signature)) return;
            var package = new DataPackage();
            package.SetText(_activeSelection.Value.Symbol.Signature);
            Clipboard.SetContent(package);

            BtnCopySignature.Content = "[ COPIED ]";
            // Each click schedules its own reset, so the label returns after 900 ms from the
            // latest click's start.
            await Task.Delay(900);
            BtnCopySignature.Content = "[ COPY SIGNATURE ]";
        }
        catch { }
    }

    /// <summary>
    /// Same flow as the signature copy, but copies Symbol.Name and restores the identifier button's
    /// label.
    /// </summary>
    private async void OnCopyIdentifierClick(object sender, RoutedEventArgs e)
    {
        try
        {
            if (!_activeSelection.HasValue || string.IsNullOrEmpty(_activeSelection.Value.Symbol.Name)) return;
            var package = new DataPackage();
            package.SetText(_activeSelection.Value.Symbol.Name);
            Clipboard.SetContent(package);

            BtnCopyIdentifier.Content = "[ COPIED ]";
            await Task.Delay(900);
            BtnCopyIdentifier.Content = "[ COPY IDENTIFIER ]";
        }
        catch { }
    }

    public void ShowOverlay(Grid hostRoot)
    {
        // A second call while shown is ignored, so the control is never placed in two borders.
        if (_dimmer != null) return;
        _hostRoot = hostRoot;

        var res = Application.Current.Resources;

        _dimmer = new Grid
        {
            Background = (SolidColorBrush)res["BrushOverlayDimmer"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        // Spanning every row makes the dimmer cover the whole host; Math.Max keeps the span at 1
        // when the host defines no rows.
        Grid.SetRowSpan(_dimmer, Math.Max(1, hostRoot.RowDefinitions.Count));

        var outerBorder = new Border
        {
            Background = (SolidColorBrush)res["BrushSurfaceBg"],
            BorderBrush = (SolidColorBrush)res["BrushBorderSlate"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = this // Implicitly embeds UserControl cleanly inside styled containment
        };

        _dimmer.Children.Add(outerBorder);
        // Added after the host's existing children, so Grid draws it above them.
        hostRoot.Children.Add(_dimmer);
    }

    public void CloseOverlay()
    {
        // Without a shown overlay this returns before Closed, so the event is not raised twice.
        if (_dimmer == null) return;
        _hostRoot?.Children.Remove(_dimmer);
        // The border lets go of this control, so a later ShowOverlay can give it a new border.
        if (Parent is Border border) border.Child = null;
        // Resetting both fields lets a later ShowOverlay build a fresh dimmer and accept a
        // different host.
        _dimmer = null;
        _hostRoot = null;
        Closed?.Invoke(this, EventArgs.Empty);
    }
}
