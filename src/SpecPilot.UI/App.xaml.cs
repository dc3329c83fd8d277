using Microsoft.UI.Xaml;

namespace SpecPilot.UI;

public partial class App : Application
{
    /// <summary>
    /// The one operator deck window; dialogs read it for the handle that owns their pickers.
    /// </summary>
    public static Window? MainWindow { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        MainWindow = new MainWindow();
        MainWindow.Activate();
    }
}
