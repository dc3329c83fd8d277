using System.Text.Json;

namespace SpecPilot.Core.Tests;

public class WorkspaceStoreTests
{
    [Fact]
    public void InitializeWorkspace_ThenLoads_ReadBackWhatWasWritten()
    {
        using var ws = new TempWorkspace(TempWorkspace.Task("T-1", "src/Widget.cs"));

        Assert.True(ws.Store.Exists());
        var profile = ws.Store.LoadProjectProfile();
        Assert.Equal("Native/Managed Solution", profile.ProjectType);
        Assert.Equal(["src"], profile.SourceRoots);
        var ledger = ws.Store.LoadLedger();
        var milestone = Assert.Single(ledger.Milestones);
        Assert.Equal(("MS-01", "Initial Backlog", 1), (milestone.MilestoneId, milestone.Title, milestone.Order));
        var task = Assert.Single(Assert.Single(milestone.Epics).Tasks);
        Assert.Equal(["src/Widget.cs"], task.TargetDeliverables);
        Assert.Equal("it builds", task.AcceptanceVerification.Assertion);
        var cache = ws.Store.LoadSymbolsCache();
        Assert.Equal(("demo", 0), (cache.ProjectId, cache.TotalSymbolCount));
        // The ledger file uses snake_case keys with a space after each colon.
        Assert.Contains("\"milestone_id\": \"MS-01\"", File.ReadAllText(ws.Store.LedgerJsonPath));
    }

    [Fact]
    public void SaveLedger_OverExistingLedger_KeepsPreviousAsBak()
    {
        using var ws = new TempWorkspace();
        var ledger = ws.Store.LoadLedger();

        // The seed's ActiveTaskId is empty, and the .bak must still hold that earlier value.
        ws.Store.SaveLedger(ledger with { ActiveTaskId = "T-9" });

        Assert.Equal("T-9", ws.Store.LoadLedger().ActiveTaskId);
        Assert.Contains("\"active_task_id\": \"\"", File.ReadAllText(ws.Store.LedgerJsonPath + ".bak"));
    }

    [Fact]
    public void ArchiveCompletedMilestone_IsListedAndCarriesWhatTheArchiveViewerReads()
    {
        using var ws = new TempWorkspace(TempWorkspace.Task("T-1", "src/Widget.cs"));
        ws.Write("src/Widget.cs", TempWorkspace.WidgetSource);
        // The cache holds Widget's 4 symbols, which the archive must carry as total_symbol_count.
        var cache = ws.Rescan();
        var milestone = ws.Store.LoadLedger().Milestones[0];

        var path = ws.Store.ArchiveCompletedMilestone(milestone, cache);

        var name = Assert.Single(ws.Store.GetArchivedMilestoneFiles());
        Assert.Equal(Path.GetFileName(path), name);
        // Only the "milestone_MS-01_" prefix is fixed, since the rest of the name is not asserted.
        Assert.StartsWith("milestone_MS-01_", name);
        using var doc = JsonDocument.Parse(ws.Store.LoadArchivedMilestoneRaw(name));
        var root = doc.RootElement;
        Assert.Equal("MS-01", root.GetProperty("milestone").GetProperty("milestone_id").GetString());
        Assert.Equal("Initial Backlog", root.GetProperty("milestone").GetProperty("title").GetString());
        var epic = root.GetProperty("milestone").GetProperty("epics")[0];
        Assert.Equal("EP-01", epic.GetProperty("epic_id").GetString());
        Assert.Equal("T-1", epic.GetProperty("tasks")[0].GetProperty("task_id").GetString());
        Assert.Equal(4, root.GetProperty("symbol_manifest").GetProperty("total_symbol_count").GetInt32());
    }

    [Fact]
    public void LoadArchivedMilestoneRaw_KeepsParentPathsInsideTheArchiveFolder()
    {
        using var ws = new TempWorkspace();
        // This archives the epic-less seeded milestone together with the empty initial cache.
        var name = Path.GetFileName(ws.Store.ArchiveCompletedMilestone(ws.Store.LoadLedger().Milestones[0], ws.Store.LoadSymbolsCache()));

        // A leading "../" is dropped, so the same archive is read. Reaching a file above the
        // archive folder, such as ../project.json, throws FileNotFoundException.
        Assert.Equal(ws.Store.LoadArchivedMilestoneRaw(name), ws.Store.LoadArchivedMilestoneRaw("../" + name));
        Assert.Throws<FileNotFoundException>(() => ws.Store.LoadArchivedMilestoneRaw("../project.json"));
    }
}
