/*
 * Shows a modal dialog in which the user names a milestone, describes a feature and can attach a
 * spec file, then builds a prompt payload from those inputs, the project profile and the symbols
 * cache. The constructor fills the milestone box and spec list. ShowAndGetResultAsync awaits the
 * dialog and returns the assembled text, or null.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using SpecPilot.Core.Models;
using SpecPilot.Core.Storage;
using SpecPilot.Core.Weaver;

namespace SpecPilot.UI.Dialogs
{
    public sealed partial class ProposeFeatureDialog : ContentDialog
    {
        private readonly WorkspaceStore _store;
        private readonly ProjectProfile _profile;
        private readonly TaskLedger _ledger;
        private readonly SymbolsCache _symbolsCache;
        private readonly IReadOnlyList<string> _specs;

        public ProposeFeatureDialog(WorkspaceStore store, ProjectProfile profile, TaskLedger ledger, SymbolsCache symbolsCache, IReadOnlyList<string> specs, XamlRoot xamlRoot)
        {
            _store = store;
            _profile = profile;
            _ledger = ledger;
            _symbolsCache = symbolsCache;
            _specs = specs;
            InitializeComponent();
            this.XamlRoot = xamlRoot;

            // Defaults to the ledger's first milestone title, falling back to a fixed label when
            // there are no milestones.
            TxtMilestone.Text = _ledger.Milestones.FirstOrDefault()?.Title ?? "Core Implementation";
            // The placeholder takes index 0, so real specs start at index 1.
            CmbSpecs.Items.Add("[ None / Unattached ]");
            foreach (var s in _specs)
            {
                CmbSpecs.Items.Add(s);
            }
            // Preselects the first real spec when one exists. For example, two specs give
            // Items.Count 3, so index 1 is selected.
            CmbSpecs.SelectedIndex = CmbSpecs.Items.Count > 1 ? 1 : 0;
        }

        public async Task<string?> ShowAndGetResultAsync()
        {
            var result = await ShowAsync();
            // Cancelling or leaving the description blank returns null.
            if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(TxtFeatureDescription.Text))
            {
                string? specPath = null;
                string? specSection = null;

                // Index 0 is the placeholder, so specPath and specSection stay null.
                if (CmbSpecs.SelectedIndex > 0 && CmbSpecs.SelectedItem is string selected)
                {
                    specPath = selected;
                    var fullSpec = Path.Combine(_store.RootPath, selected);
                    // The path is relative to the store root. If the file is missing, specPath is
                    // still passed but specSection stays null.
                    if (File.Exists(fullSpec))
                    {
                        var content = await File.ReadAllTextAsync(fullSpec);
                        specSection = PromptWeaver.ExtractSpecSection(content, TxtAnchor.Text);
                    }
                }

                return PromptWeaver.AssembleInceptionPayload(
                    _profile,
                    TxtMilestone.Text.Trim(),
                    TxtFeatureDescription.Text.Trim(),
                    _symbolsCache,
                    specPath,
                    specSection);
            }
            return null;
        }
    }
}
