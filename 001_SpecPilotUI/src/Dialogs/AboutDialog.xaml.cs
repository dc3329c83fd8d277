using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace SpecPilot.UI.Dialogs;

public sealed partial class AboutDialog : UserControl
{
    private Grid? _dimmer;
    private Grid? _hostRoot;

    public event EventHandler? Closed;

    public AboutDialog()
    {
        InitializeComponent();
        BtnCloseOverlay.Click += (s, e) => CloseOverlay();
    }

    public void ShowOverlay(Grid hostRoot)
    {
        // Showing twice is ignored while an overlay is up, so only one dimmer is ever added.
        if (_dimmer != null) return;
        _hostRoot = hostRoot;

        var resources = Application.Current.Resources;

        _dimmer = new Grid
        {
            Background = (SolidColorBrush)resources["BrushOverlayDimmer"],
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        // Span every row of the host so the dimmer covers the whole window; a host with no row
        // definitions reports 0 and still needs a span of 1.
        Grid.SetRowSpan(_dimmer, Math.Max(1, hostRoot.RowDefinitions.Count));

        // The card takes this control as its child, so it is parented here rather than by the
        // host.
        var modalCard = new Microsoft.UI.Xaml.Controls.Border
        {
            Background = (SolidColorBrush)resources["BrushSurfaceBg"],
            BorderBrush = (SolidColorBrush)resources["BrushBorderSlate"],
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(8),
            Padding = new Microsoft.UI.Xaml.Thickness(24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = this
        };

        _dimmer.Children.Add(modalCard);
        hostRoot.Children.Add(_dimmer);
    }

    public void CloseOverlay()
    {
        if (_dimmer == null) return;
        _hostRoot?.Children.Remove(_dimmer);
        _dimmer = null;
        _hostRoot = null;
        // Raised only after the dimmer is removed and fields cleared, so a handler may call
        // ShowOverlay again.
        Closed?.Invoke(this, EventArgs.Empty);
    }
}
