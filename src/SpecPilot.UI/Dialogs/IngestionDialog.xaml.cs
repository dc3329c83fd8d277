/*
 * Shows a dialog for pasting a raw text block and returns what
 * PayloadIngestionEngine.IngestRawBlock makes of it with the store, or null when the dialog closes
 * any other way.
 */
namespace SpecPilot.UI.Dialogs
{
    using System.Threading.Tasks;
    using Microsoft.UI.Xaml.Controls;
    using SpecPilot.Core.Ingestion;
    using SpecPilot.Core.Storage;

    public sealed partial class IngestionDialog : ContentDialog
    {
        private readonly WorkspaceStore _store;

        public IngestionDialog(WorkspaceStore store, Microsoft.UI.Xaml.XamlRoot xamlRoot)
        {
            this._store = store;
            this.InitializeComponent();
            this.XamlRoot = xamlRoot;
        }

        public async Task<IngestionResult?> ShowAndGetResultAsync()
        {
            var result = await this.ShowAsync();
            // Blank or whitespace-only input counts the same as cancelling, so the engine is never
            // called with it.
            if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(this.InputTextBox.Text))
            {
                return PayloadIngestionEngine.IngestRawBlock(this.InputTextBox.Text, this._store);
            }
            return null;
        }
    }
}
