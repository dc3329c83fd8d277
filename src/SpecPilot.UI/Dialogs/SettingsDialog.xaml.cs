/*
 * A dialog for editing a project profile: the constructor fills text boxes from the given profile,
 * and chip buttons and folder pickers append comma-separated tokens to those boxes.
 * ShowAndGetResultAsync then parses the boxes back into a copy of the profile. The text boxes hold
 * the working lists between steps, and _store.RootPath is the base that picked folders are made
 * relative to. Construct the dialog first, then await ShowAndGetResultAsync.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.IO;
using System.Linq;
using SpecPilot.Core.Models;
using SpecPilot.Core.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SpecPilot.UI.Dialogs;

public sealed partial class SettingsDialog : ContentDialog
{
    /// <summary>
    /// Supplies RootPath, the workspace folder that picked folders are compared against and made
    /// relative to.
    /// </summary>
    private readonly WorkspaceStore _store;
    /// <summary>
    /// Kept as the base for the `with` copy, so fields left blank fall back to their current
    /// values.
    /// </summary>
    private readonly ProjectProfile _currentProfile;

    public SettingsDialog(WorkspaceStore store, ProjectProfile currentProfile, XamlRoot xamlRoot)
    {
        _store = store;
        _currentProfile = currentProfile;
        InitializeComponent();
        // A ContentDialog needs its XamlRoot set before ShowAsync can display it.
        XamlRoot = xamlRoot;

        TxtProjectId.Text = currentProfile.ProjectId;
        TxtProjectName.Text = currentProfile.ProjectName;
        // Lists are shown joined with ", ", and every reader splits on commas with trimming, so
        // the two formats round-trip.
        TxtSourceRoots.Text = string.Join(", ", currentProfile.SourceRoots);
        TxtSpecRoots.Text = string.Join(", ", currentProfile.SpecRoots ?? Array.Empty<string>());
        // When the profile has no ignore list, these four defaults are offered.
        TxtIgnorePatterns.Text = string.Join(", ", currentProfile.IgnorePatterns ?? new[] { "bin", "obj", ".git", "artifacts" });
        BuildIgnoreChips();
    }

    private void BuildIgnoreChips()
    {
        // Each chip appends its label through AppendIgnoreToken, so clicking the same chip twice
        // adds it only once.
        foreach (var name in new[] { "bin", "obj", ".git", "artifacts", "node_modules", ".vs" })
        {
            var btn = new Button
            {
                Content = name,
                FontFamily = (FontFamily)Application.Current.Resources["MonoFont"],
                FontSize = 10,
                Padding = new Thickness(8, 2, 8, 2),
                Background = (Brush)Application.Current.Resources["BrushChipInactiveBg"],
                Foreground = (Brush)Application.Current.Resources["BrushChipInactiveFg"],
                BorderBrush = (Brush)Application.Current.Resources["BrushChipInactiveBorder"]
            };
            // The foreach variable is scoped to each iteration, so each button appends its own
            // label.
            btn.Click += (s, e) => AppendIgnoreToken(name);
            ChipRow.Children.Add(btn);
        }
    }

    /// <summary>
    /// Adds a token unless it is already present, ignoring case. For example, with "bin, obj",
    /// adding "BIN" changes nothing and adding "dist" gives "bin, obj, dist". Rewriting the box
    /// also normalizes its spacing.
    /// </summary>
    private void AppendIgnoreToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            return;

        var clean = token.Trim();
        if (string.IsNullOrEmpty(clean))
            return;

        var tokens = TxtIgnorePatterns.Text
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        if (tokens.Any(x => x.Equals(clean, StringComparison.OrdinalIgnoreCase)))
            return;

        tokens.Add(clean);
        TxtIgnorePatterns.Text = string.Join(", ", tokens);
    }

    /// <summary>
    /// Returns false when App.MainWindow is null, so the callers skip opening the picker.
    /// </summary>
    private static bool TryGetWindowHandle(out IntPtr hwnd)
    {
        var window = App.MainWindow;
        if (window is null)
        {
            hwnd = IntPtr.Zero;
            return false;
        }

        hwnd = WindowNative.GetWindowHandle(window);
        return true;
    }

    private async Task BrowseAndAppendRootAsync(TextBox target)
    {
        if (!TryGetWindowHandle(out var hwnd))
            return;

        var folderPicker = new FolderPicker
        {
            SuggestedStartLocation = PickerLocationId.ComputerFolder,
            FileTypeFilter = { "*" }
        };
        // In a desktop WinUI app, a picker must be tied to an owner window handle before it is
        // shown.
        InitializeWithWindow.Initialize(folderPicker, hwnd);
        var folder = await folderPicker.PickSingleFolderAsync();
        if (folder is null)
            return;

        string normalized;
        // Both paths are made full so that one folder written in different forms still compares
        // equal.
        var workspaceRoot = Path.GetFullPath(_store.RootPath);
        var pickedPath = Path.GetFullPath(folder.Path);

        // The root itself becomes "." and a folder below it becomes relative, e.g. root C:\ws and
        // pick C:\ws\src\app give "src\app". A folder outside the root adds nothing. The appended
        // separator keeps C:\ws2 from counting as inside C:\ws.
        if (pickedPath.Equals(workspaceRoot, StringComparison.OrdinalIgnoreCase))
        {
            normalized = ".";
        }
        else if (pickedPath.StartsWith(workspaceRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            normalized = Path.GetRelativePath(_store.RootPath!, folder.Path);
        }
        else
        {
            return;
        }

        var roots = target.Text
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        if (roots.Any(x => x.Equals(normalized, StringComparison.OrdinalIgnoreCase)))
            return;

        roots.Add(normalized);
        target.Text = string.Join(", ", roots);
    }

    /// <summary>
    /// Both browse buttons share one helper and differ only in the box they fill.
    /// </summary>
    private async void BtnBrowseSource_Click(object sender, RoutedEventArgs e)
        => await BrowseAndAppendRootAsync(TxtSourceRoots);

    private async void BtnBrowseSpec_Click(object sender, RoutedEventArgs e)
        => await BrowseAndAppendRootAsync(TxtSpecRoots);

    private void BtnPickIgnoreFolder_Click(object sender, RoutedEventArgs e)
    {
        if (_store is null)
            return;

        // Started without awaiting; the helper catches its own exceptions.
        _ = BrowseAndAppendIgnoreFolderAsync();
    }

    private async Task BrowseAndAppendIgnoreFolderAsync()
    {
        try
        {
            if (!TryGetWindowHandle(out var hwnd))
                return;

            var folderPicker = new FolderPicker
            {
                SuggestedStartLocation = PickerLocationId.ComputerFolder,
                FileTypeFilter = { "*" }
            };
            InitializeWithWindow.Initialize(folderPicker, hwnd);
            var folder = await folderPicker.PickSingleFolderAsync();
            if (folder is null)
                return;

            var workspaceRoot = Path.GetFullPath(_store.RootPath);
            var pickedPath = Path.GetFullPath(folder.Path);
            string relativeToken;

            // Inside the root the token is a relative path. Outside it, only the last folder name
            // is used, e.g. D:\other\node_modules gives "node_modules".
            if (pickedPath.StartsWith(workspaceRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                relativeToken = Path.GetRelativePath(_store.RootPath!, folder.Path);
            }
            else
            {
                // Trailing separators are trimmed so GetFileName returns the folder name rather
                // than an empty string; a drive root still yields nothing and is skipped.
                relativeToken = Path.GetFileName(pickedPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                if (string.IsNullOrWhiteSpace(relativeToken))
                    return;
            }

            AppendIgnoreToken(relativeToken);
        }
        catch
        {
            // Ignore picker cancellation/incompatibility failures and let dialog flow continue.
        }
    }

    /// <summary>
    /// Returns null for any result other than the primary button.
    /// </summary>
    public async Task<ProjectProfile?> ShowAndGetResultAsync()
    {
        var result = await ShowAsync();
        if (result == ContentDialogResult.Primary)
        {
            var projectId = TxtProjectId.Text.Trim();
            var projectName = TxtProjectName.Text.Trim();
            var srcRoots = TxtSourceRoots.Text
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            var specRoots = TxtSpecRoots.Text
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .ToList();
            // Only ignore patterns are deduplicated here; roots are deduplicated when they are
            // added.
            var ignorePatterns = TxtIgnorePatterns.Text
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // A blank ID or name keeps the old value and empty source roots become "src", while
            // spec roots and ignore patterns may end up as empty lists.
            return _currentProfile with
            {
                ProjectId = string.IsNullOrWhiteSpace(projectId) ? _currentProfile.ProjectId : projectId,
                ProjectName = string.IsNullOrWhiteSpace(projectName) ? _currentProfile.ProjectName : projectName,
                SourceRoots = srcRoots.Count > 0 ? srcRoots : new[] { "src" },
                SpecRoots = specRoots,
                IgnorePatterns = ignorePatterns
            };
        }
        return null;
    }
}
