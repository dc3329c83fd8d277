namespace SpecPilot.UI.Dialogs;

using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SpecPilot.Core.Models;
using SpecPilot.Core.Storage;
using SpecPilot.Core.Weaver;

/// <summary>
/// Modal dialog rendering the project constitution editor.
/// The principal can edit the raw constitution notes and initiate a Constitution Interview brief.
/// </summary>
public sealed partial class ConstitutionDialog : UserControl
{
    private readonly WorkspaceStore _store;
    private readonly ProjectProfile _profile;
    private readonly SymbolsCache _symbolsCache;
    private Grid? _dimmer;
    private Grid? _hostRoot;
    private ProjectConstitution? _constitution;

    /// <summary>Raised when the overlay is closed.</summary>
    public event EventHandler? Closed;

    /// <summary>Raised with the assembled interview brief when the principal initiates the interview.</summary>
    public event EventHandler<string>? InterviewInitiated;

    public ConstitutionDialog(WorkspaceStore store, ProjectProfile profile, SymbolsCache symbolsCache)
    {
        _store = store;
        _profile = profile;
        _symbolsCache = symbolsCache;

        InitializeComponent();

        BtnInitiateInterview.Click += OnInitiateInterviewClick;
        BtnSaveNotes.Click += OnSaveNotesClick;
        BtnClose.Click += (s, e) => CloseOverlay();
        BtnCloseOverlay.Click += (s, e) => CloseOverlay();

        ReloadFromStore();
    }

    private void ReloadFromStore()
    {
        _constitution = _store.LoadConstitution();
        TxtRawNotes.Text = _constitution?.RawNotes ?? string.Empty;

        var axiomsCount = _constitution?.CompiledAxioms?.Count ?? 0;
        var patternsCount = _constitution?.ForbiddenPatterns?.Count ?? 0;
        var resources = Application.Current.Resources;

        AxiomsText.Text = $"COMPILED AXIOMS: {axiomsCount} ACTIVE // {patternsCount} FORBIDDEN PATTERNS";
        // Green when anything has been compiled; muted when both counts are zero or no
        // constitution exists.
        AxiomsText.Foreground = (SolidColorBrush)resources[(axiomsCount > 0 || patternsCount > 0) ? "BrushGreenSuccess" : "BrushTextMuted"];

        if (_constitution != null)
        {
            CompiledText.Text = $"LAST COMPILED: {_constitution.UpdatedAtUtc:yyyy-MM-dd HH:mm} UTC";
        }
        else
        {
            CompiledText.Text = "LAST COMPILED: NEVER";
        }
    }

    private bool SaveNotes()
    {
        try
        {
            var rawNotes = TxtRawNotes.Text ?? string.Empty;

            if (_constitution != null)
            {
                // Existing constitutions keep their compiled axioms and forbidden patterns; only
                // the notes and timestamp change.
                _constitution = _constitution with
                {
                    RawNotes = rawNotes,
                    UpdatedAtUtc = DateTime.UtcNow
                };
            }
            else
            {
                // First save creates a constitution with empty axiom and pattern lists, so the
                // status line shows zero counts until they are compiled.
                _constitution = new ProjectConstitution(
                    _profile.ProjectId,
                    rawNotes,
                    Array.Empty<string>(),
                    Array.Empty<string>(),
                    DateTime.UtcNow);
            }

            // Reloading after the save refreshes the counts and timestamp from what the store
            // returns rather than from the in-memory record.
            _store.SaveConstitution(_constitution);
            ReloadFromStore();
            return true;
        }
        catch (Exception ex)
        {
            // The record goes back to what the store holds, and the failure shows in place of the
            // compiled line.
            _constitution = _store.LoadConstitution();
            CompiledText.Text = "SAVE FAILED: " + ex.Message;
            return false;
        }
    }

    private async void OnSaveNotesClick(object sender, RoutedEventArgs e)
    {
        if (!SaveNotes()) return;

        BtnSaveNotes.Content = "[ SAVED ]";
        // The confirmation label reverts after 900 ms; a second click within that window starts
        // another delay.
        await Task.Delay(900);
        BtnSaveNotes.Content = "[ SAVE NOTES ONLY ]";
    }

    private void OnInitiateInterviewClick(object sender, RoutedEventArgs e)
    {
        // A failed save stops here and leaves the dialog open with its message, so no brief is
        // built from notes that were not saved.
        if (!SaveNotes()) return;

        var prompt = PromptWeaver.AssembleConstitutionInterviewBrief(
            _profile.ProjectName,
            TxtRawNotes.Text ?? string.Empty,
            _symbolsCache,
            _store.RootPath);

        // Subscribers receive the brief before the overlay closes and Closed is raised.
        InterviewInitiated?.Invoke(this, prompt);
        CloseOverlay();
    }

    /// <summary>
    /// Presents this dialog as a floating, opaque card inside the supplied host.
    /// </summary>
    public void ShowOverlay(Grid hostRoot)
    {
        // Showing an already open overlay does nothing, so the control is never parented twice and
        // the first host stays the one CloseOverlay removes from.
        if (_dimmer is not null) return;
        _hostRoot = hostRoot;

        var resources = Application.Current.Resources;

        _dimmer = new Grid
        {
            Background = (SolidColorBrush)resources["BrushOverlayDimmer"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };

        // The dimmer spans every host row so it covers the whole host; a host with no row
        // definitions still gets a span of 1.
        Grid.SetRowSpan(_dimmer, Math.Max(1, hostRoot.RowDefinitions.Count));

        var card = new Border
        {
            Background = (SolidColorBrush)resources["BrushSurfaceBg"],
            BorderBrush = (SolidColorBrush)resources["BrushBorderSlate"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = this
        };

        _dimmer.Children.Add(card);
        hostRoot.Children.Add(_dimmer);
    }

    /// <summary>Closes and removes the overlay from the workspace hierarchy.</summary>
    public void CloseOverlay()
    {
        // Closing twice, or before ShowOverlay, is a no-op and raises Closed only once per shown
        // overlay.
        if (_dimmer is null) return;
        _hostRoot?.Children.Remove(_dimmer);
        // The card lets go of this dialog, so a later ShowOverlay can give it a new card.
        if (Parent is Border card) card.Child = null;
        _dimmer = null;
        _hostRoot = null;
        Closed?.Invoke(this, EventArgs.Empty);
    }
}
