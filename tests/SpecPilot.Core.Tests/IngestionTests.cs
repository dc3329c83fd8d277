using System.Security.Cryptography;
using SpecPilot.Core.Ingestion;

namespace SpecPilot.Core.Tests;

/// <summary>
/// Pasted director answers through IngestRawBlock, as IngestionDialog hands them on, read back
/// from disk.
/// </summary>
public class IngestionTests
{
    /// <summary>
    /// Chatter sits before and after the fence, so every test also checks that the block is found
    /// inside surrounding text.
    /// </summary>
    private static string Block(string kind, string json) => $"Director says:\n```specpilot-{kind}\n{json}\n```\nDone.";

    /// <summary>
    /// In the $$ raw strings only {{ }} are holes, so the JSON's own braces need no escaping. Every
    /// task gets the same fixed blocks, so tests vary only ids and titles.
    /// </summary>
    private static string Manifest(string milestoneId, string epicId, params (string Id, string Title)[] tasks) => Block("manifest", $$"""
        {
          "milestone_id": "{{milestoneId}}", "milestone_title": "Title {{milestoneId}}",
          "epic_id": "{{epicId}}", "epic_title": "Title {{epicId}}",
          "tasks": [{{string.Join(",", tasks.Select(t => $$"""
            { "task_id": "{{t.Id}}", "title": "{{t.Title}}", "status": "Ready",
              "target_deliverables": ["src/Widget.cs"], "required_contracts": ["Widget"],
              "spec_anchors": [], "forbidden_patterns": [],
              "acceptance_verification": { "test_type": "CompilationCheck", "assertion": "builds" } }
            """))}}]
        }
        """);

    [Fact]
    public void Manifest_MergesMilestoneEpicAndTasksIntoTheLedger()
    {
        using var ws = new TempWorkspace();

        // The second ingest repeats MS-01/EP-01 with T-1 retitled, and the third brings a new
        // milestone. The asserts check that these merge rather than replace.
        var first = PayloadIngestionEngine.IngestRawBlock(Manifest("MS-01", "EP-01", ("T-1", "Spin"), ("T-2", "Stop")), ws.Store);
        PayloadIngestionEngine.IngestRawBlock(Manifest("MS-01", "EP-01", ("T-1", "Spin faster")), ws.Store);
        PayloadIngestionEngine.IngestRawBlock(Manifest("MS-02", "EP-02", ("T-3", "Gears")), ws.Store);

        // A manifest yields no output payload; its only effect is the ledger write.
        Assert.Equal((true, IngestionKind.TaskManifest, null), (first.Success, first.Kind, first.OutputPayload));
        var ledger = ws.Store.LoadLedger();
        // The active task is set from the first task of the first ingest, and the later ingests
        // leave it at T-1.
        Assert.Equal("T-1", ledger.ActiveTaskId);
        Assert.Equal(["MS-01", "MS-02"], ledger.Milestones.Select(m => m.MilestoneId));
        var existing = Assert.Single(ledger.Milestones[0].Epics);
        // The seeded milestone keeps "Initial Backlog" instead of taking "Title MS-01" from the
        // manifest. EP-01 is added into it because the seed has no epics.
        Assert.Equal(("EP-01", "Initial Backlog"), (existing.EpicId, ledger.Milestones[0].Title));
        // T-1 is retitled in place and keeps its position. T-2 survives although the second
        // manifest leaves it out.
        Assert.Equal([("T-1", "Spin faster"), ("T-2", "Stop")], existing.Tasks.Select(t => (t.TaskId, t.Title)));
        Assert.Equal("builds", existing.Tasks[1].AcceptanceVerification.Assertion);
        var added = ledger.Milestones[1];
        // A new milestone takes the manifest title and the next order (2, after the seeded 1), and
        // it starts as Active.
        Assert.Equal(("Title MS-02", 2, "Active"), (added.Title, added.Order, added.Status));
        Assert.Equal("T-3", Assert.Single(Assert.Single(added.Epics).Tasks).TaskId);
    }

    [Fact]
    public void Query_ReturnsTheContractPackAndWritesNothing()
    {
        using var ws = new TempWorkspace();
        ws.Write("src/Widget.cs", TempWorkspace.WidgetSource);
        ws.Rescan();
        // This snapshot of the ledger file is compared after the query to show that nothing was
        // written.
        var ledgerBefore = File.ReadAllText(ws.Store.LedgerJsonPath);

        // "Widget.cs" has no src/ prefix yet still resolves to src/Widget.cs. An unknown path is
        // listed as not found instead of failing the query.
        var result = PayloadIngestionEngine.IngestRawBlock(Block("query", """{ "requested_files": ["Widget.cs", "src/Unknown.cs"] }"""), ws.Store);

        Assert.Equal((true, IngestionKind.ContractQuery), (result.Success, result.Kind));
        Assert.Contains("Project: demo", result.OutputPayload);
        Assert.Contains("#### FILE: src/Widget.cs", result.OutputPayload);
        Assert.Contains("// Line 5 (Method)" + Environment.NewLine + "public void Spin(int speed);", result.OutputPayload);
        Assert.Contains("#### FILE: src/Unknown.cs [NOT FOUND IN SENTINEL CACHE]", result.OutputPayload);
        Assert.Equal(ledgerBefore, File.ReadAllText(ws.Store.LedgerJsonPath));
    }

    [Fact]
    public void Verify_ClearsTheTaskWithTheDeliverablesSha256()
    {
        // T-1 also names a file that is never written. T-2 is a bystander whose status must stay
        // Ready.
        using var ws = new TempWorkspace(TempWorkspace.Task("T-1", "src/Widget.cs", "src/Gone.cs"), TempWorkspace.Task("T-2"));
        var widget = ws.Write("src/Widget.cs", TempWorkspace.WidgetSource);

        var result = PayloadIngestionEngine.IngestRawBlock(
            Block("verify", """{ "task_id": "T-1", "clearance": "Verified", "director_notes": "Looks right." }"""), ws.Store);

        Assert.Equal((true, IngestionKind.VerificationClaim, null), (result.Success, result.Kind, result.OutputPayload));
        var tasks = ws.Store.LoadLedger().Milestones[0].Epics[0].Tasks;
        Assert.Equal(("Verified", "Ready"), (tasks[0].Status, tasks[1].Status));
        var clearance = tasks[0].VerificationClearance!;
        Assert.Equal("Looks right.", clearance.DirectorNotes);
        Assert.InRange(clearance.VerifiedAtUtc, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        // Only the deliverable that exists is hashed, so src/Gone.cs gets no entry.
        var hash = Assert.Single(clearance.SignatureHashesAtClearance);
        Assert.Equal("src/Widget.cs", hash.Key);
        // The expected value is the lowercase hex SHA-256 of the file bytes as written.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(widget))).ToLowerInvariant(), hash.Value);
    }

    [Fact]
    public void Dna_SavesTheConstitution()
    {
        using var ws = new TempWorkspace();

        var result = PayloadIngestionEngine.IngestRawBlock(Block("dna", """
            { "project_id": "demo", "raw_notes": "terse", "compiled_axioms": ["AXIOM-01: records"],
              "forbidden_patterns": ["FORBIDDEN-01: statics", "FORBIDDEN-02: reflection"] }
            """), ws.Store);

        Assert.Equal((true, IngestionKind.Constitution), (result.Success, result.Kind));
        var dna = ws.Store.LoadConstitution()!;
        Assert.Equal(("demo", "terse"), (dna.ProjectId, dna.RawNotes));
        Assert.Equal(["AXIOM-01: records"], dna.CompiledAxioms);
        Assert.Equal(2, dna.ForbiddenPatterns.Count);
        Assert.InRange(dna.UpdatedAtUtc, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
    }

    [Theory]
    [InlineData("```specpilot-unknown\n{}\n```", IngestionKind.None, "No ```specpilot")]
    [InlineData("```specpilot-manifest\n{ \"milestone_id\": \n```", IngestionKind.TaskManifest, "Malformed JSON in specpilot-manifest")]
    [InlineData("```specpilot-dna\nnull\n```", IngestionKind.Constitution, "Malformed JSON in specpilot-dna")]
    [InlineData("```specpilot-manifest\n{ \"milestone_id\": \"MS-01\", \"tasks\": [] }\n```", IngestionKind.TaskManifest, "no tasks")]
    [InlineData("```specpilot-verify\n{ \"task_id\": \"T-404\", \"clearance\": \"Verified\" }\n```", IngestionKind.VerificationClaim, "Unknown task_id \"T-404\"")]
    [InlineData("```specpilot-verify\n{ \"task_id\": \"T-1\", \"clearance\": \"Rejected\" }\n```", IngestionKind.VerificationClaim, "not Verified")]
    public void Refused_SaysWhyAndWritesNothing(string text, IngestionKind kind, string reason)
    {
        // T-1 exists, so the Rejected case fails only on its clearance value, not on the task id.
        using var ws = new TempWorkspace(TempWorkspace.Task("T-1", "src/Widget.cs"));
        ws.Write("src/Widget.cs", TempWorkspace.WidgetSource);
        var ledgerBefore = File.ReadAllText(ws.Store.LedgerJsonPath);

        var result = PayloadIngestionEngine.IngestRawBlock(text, ws.Store);

        Assert.Equal((false, kind), (result.Success, result.Kind));
        Assert.Contains(reason, result.Message);
        Assert.Equal(ledgerBefore, File.ReadAllText(ws.Store.LedgerJsonPath));
        // No case may create the constitution file, the dna case included.
        Assert.False(File.Exists(ws.Store.ConstitutionPath));
    }
}
