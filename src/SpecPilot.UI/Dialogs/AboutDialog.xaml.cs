/*
 * A modal about panel that shows itself inside a Grid supplied by the caller. ShowOverlay wraps
 * the control in a centered card on a dimming layer that spans the host's rows, and adds that
 * layer to the host. CloseOverlay removes the layer, detaches the control from the card, clears
 * both fields and raises Closed. A button copies the detail table's label and value rows to the
 * clipboard as text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace SpecPilot.UI.Dialogs;

public sealed partial class AboutDialog : UserControl
{
    /// <summary>
    /// Set only while the overlay is shown; both ShowOverlay and CloseOverlay check it, so repeated
    /// calls to either do nothing.
    /// </summary>
    private Grid? _dimmer;
    private Grid? _hostRoot;

    public event EventHandler? Closed;

    public AboutDialog()
    {
        InitializeComponent();
        BtnCloseOverlay.Click += (s, e) => CloseOverlay();
        BtnCopyDiagnostics.Click += OnCopyDiagnosticsClick;
    }

    private async void OnCopyDiagnosticsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // One "Label: Value" line per row of the detail table, read from its TextBlocks by
            // Grid.Row and Grid.Column, so the markup stays the only place the text is written.
            var cells = DetailsGrid.Children.OfType<TextBlock>().ToList();
            var lines = cells.Where(label => Grid.GetColumn(label) == 0)
                .OrderBy(label => Grid.GetRow(label))
                .Select(label => $"{label.Text}: {cells.First(value => Grid.GetRow(value) == Grid.GetRow(label) && Grid.GetColumn(value) == 1).Text}");
            var package = new DataPackage();
            package.SetText(string.Join(Environment.NewLine, lines));
            Clipboard.SetContent(package);

            BtnCopyDiagnostics.Content = "[ COPIED ]";
            // The confirmation text stays for 900 ms before the original label returns.
            await Task.Delay(900);
            BtnCopyDiagnostics.Content = "Copy Technical Diagnostics";
        }
        catch { }
    }

    public void ShowOverlay(Grid hostRoot)
    {
        if (_dimmer != null) return;
        _hostRoot = hostRoot;

        var resources = Application.Current.Resources;

        _dimmer = new Grid
        {
            Background = (SolidColorBrush)resources["BrushOverlayDimmer"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Spanning every row lets the dimmer cover the whole host; a host with no row definitions
        // still gets a span of 1.
        Grid.SetRowSpan(_dimmer, Math.Max(1, hostRoot.RowDefinitions.Count));

        var modalCard = new Border
        {
            Background = (SolidColorBrush)resources["BrushSurfaceBg"],
            BorderBrush = (SolidColorBrush)resources["BrushBorderSlate"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = this
        };

        _dimmer.Children.Add(modalCard);
        // Added last, so it draws above the host's existing children that share its ZIndex.
        hostRoot.Children.Add(_dimmer);
    }

    public void CloseOverlay()
    {
        if (_dimmer == null) return;
        _hostRoot?.Children.Remove(_dimmer);
        // The card lets go of this control, so a later ShowOverlay can give it a new card.
        if (Parent is Border card) card.Child = null;
        _dimmer = null;
        _hostRoot = null;
        // Raised after the fields are cleared, so a handler can call ShowOverlay again.
        Closed?.Invoke(this, EventArgs.Empty);
    }
}
