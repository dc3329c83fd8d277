/*
 * Lets the user view and hand-edit the task ledger as JSON text, then parses it back into a
 * TaskLedger on confirm. On load the box is filled from the store's ledger file, or with an empty
 * object when the file is absent. The strip action parses the current text, drops tasks with blank
 * or unassigned ids, and writes the re-serialized ledger back into the box without saving
 * anything. Both parse paths use the same snake_case, case-insensitive options, so text written by
 * the strip action parses the same way on confirm.
 */
namespace SpecPilot.UI.Dialogs
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using System.Threading.Tasks;
    using Microsoft.UI.Xaml;
    using Microsoft.UI.Xaml.Controls;
    using SpecPilot.Core.Models;
    using SpecPilot.Core.Storage;

    public sealed partial class LedgerEditorDialog : ContentDialog
    {
        private readonly WorkspaceStore _store;
        private readonly string _ledgerJsonPath;

        public LedgerEditorDialog(WorkspaceStore store, XamlRoot xamlRoot)
        {
            this._store = store;
            this._ledgerJsonPath = store.LedgerJsonPath;
            this.InitializeComponent();
            this.XamlRoot = xamlRoot;

            this.Loaded += this.OnLoaded;
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (File.Exists(this._ledgerJsonPath))
            {
                this.TxtJson.Text = await File.ReadAllTextAsync(this._ledgerJsonPath);
            }
            else
            {
                this.TxtJson.Text = "{}";
            }
        }

        private void BtnStripGhosts_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Clears any failure message left on the button by an earlier click.
                this.BtnStripGhosts.Content = "[ STRIP UNASSIGNED TASKS ]";
                var options = new JsonSerializerOptions
                {
                    WriteIndented = true,
                    PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                    PropertyNameCaseInsensitive = true
                };

                // JSON text that is the literal null deserializes to null, which leaves the box
                // unchanged.
                TaskLedger ledger = JsonSerializer.Deserialize<TaskLedger>(this.TxtJson.Text, options);
                if (ledger != null)
                {
                    var cleanedMilestones = ledger.Milestones.Select(m =>
                    {
                        var cleanedEpics = m.Epics.Select(ep =>
                        {
                            // Drops a task whose id is null, empty, whitespace or contains the
                            // marker in any letter case, for example "t-[unassigned]-3".
                            var cleanedTasks = ep.Tasks.Where(t =>
                                !string.IsNullOrWhiteSpace(t.TaskId) &&
                                !t.TaskId.Contains("[UNASSIGNED]", StringComparison.OrdinalIgnoreCase)).ToList();

                            // Records are rebuilt with `with`, so only the task lists change and
                            // milestones and epics keep their other values.
                            return ep with { Tasks = cleanedTasks };
                        }).ToList();

                        return m with { Epics = cleanedEpics };
                    }).ToList();

                    TaskLedger cleanedLedger = ledger with { Milestones = cleanedMilestones };
                    this.TxtJson.Text = JsonSerializer.Serialize(cleanedLedger, options);
                }
            }
            catch (Exception)
            {
                // Malformed JSON, or a ledger without its epics or tasks, leaves the text as it is;
                // the button says so until the next click.
                this.BtnStripGhosts.Content = "[ STRIP FAILED: LEDGER JSON NOT READABLE ]";
            }
        }

        public async Task<TaskLedger?> ShowAndGetResultAsync()
        {
            var result = await this.ShowAsync();
            if (result == ContentDialogResult.Primary && !string.IsNullOrWhiteSpace(this.TxtJson.Text))
            {
                try
                {
                    var options = new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                        PropertyNameCaseInsensitive = true
                    };
                    // Malformed text yields null below, the same as cancelling, so the caller
                    // cannot tell a parse failure from a dismissal.
                    return JsonSerializer.Deserialize<TaskLedger>(this.TxtJson.Text, options);
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }
    }
}
