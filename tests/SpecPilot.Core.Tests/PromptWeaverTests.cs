using SpecPilot.Core.Ingestion;
using SpecPilot.Core.Models;
using SpecPilot.Core.Weaver;

namespace SpecPilot.Core.Tests;

/// <summary>
/// The four payloads of MainWindow.UpdatePayloadDeck, built from a scanned workspace.
/// </summary>
public class PromptWeaverTests
{
    /// <summary>
    /// Setup holds a deeper ### subsection that must be kept and is followed by a sibling ## that
    /// must be cut.
    /// </summary>
    private const string Spec = """
        # Design
        intro
        ## Setup
        step one
        ### Detail
        kept
        ## Other
        dropped
        """;

    [Fact]
    public void DirectiveBrief_ResolvesSpecAnchorAndMergesConstitution()
    {
        using var ws = new TempWorkspace();
        ws.Write("spec/design.md", Spec);
        ws.Write("src/Widget.cs", TempWorkspace.WidgetSource);
        var widget = ws.Rescan().Files[0].Symbols[0];
        // The anchor is path#heading, with the heading given without its # marks.
        var task = TempWorkspace.Task("T-1", "src/Widget.cs") with { SpecAnchors = ["spec/design.md#Setup"] };
        // The constitution's "use reflection" matches the task's "Use Reflection" regardless of
        // case. The brief shows it once, in the task's casing, followed by Static State.
        var constitution = new ProjectConstitution("demo", "", ["AXIOM-01: records only"], ["use reflection", "Static State"], DateTime.UtcNow);

        var brief = PromptWeaver.AssembleWorkerDirectiveBrief("demo", "Initial Backlog", task, [widget], ws.Root, constitution);

        Assert.Contains("## Setup" + Environment.NewLine + "step one", brief);
        Assert.Contains("kept", brief);
        Assert.DoesNotContain("dropped", brief);
        Assert.Contains("- [AXIOM] AXIOM-01: records only", brief);
        Assert.Contains("// Source Line: 3" + Environment.NewLine + "public class Widget { /* ... */ }", brief);
        Assert.Contains("- DO NOT Use Reflection" + Environment.NewLine + "- DO NOT Static State", brief);
        Assert.DoesNotContain("DO NOT use reflection", brief);
    }

    [Fact]
    public void DirectiveBrief_RendersAManifestTaskThatOmitsItsBlocks()
    {
        using var ws = new TempWorkspace();
        // The task carries only id, title and status. The absent blocks must not break the brief,
        // and the test type falls back to "Unspecified".
        PayloadIngestionEngine.IngestRawBlock("""
            ```specpilot-manifest
            { "milestone_id": "MS-01", "epic_id": "EP-01", "tasks": [{ "task_id": "T-9", "title": "Bare", "status": "Ready" }] }
            ```
            """, ws.Store);
        var task = ws.Store.LoadLedger().Milestones[0].Epics[0].Tasks[0];

        var brief = PromptWeaver.AssembleWorkerDirectiveBrief("demo", "Initial Backlog", task, [], ws.Root, ws.Store.LoadConstitution());

        Assert.Contains("Active Task: T-9 - Bare", brief);
        Assert.Contains("Type: Unspecified", brief);
    }

    [Fact]
    public void InceptionPayload_ListsTheFileCatalogWithRootTypes()
    {
        using var ws = new TempWorkspace();
        ws.Write("src/Widget.cs", TempWorkspace.WidgetSource);
        // A file without types is still listed, marked "No root types".
        ws.Write("src/Empty.cs", "namespace Demo;");

        var payload = PromptWeaver.AssembleInceptionPayload(ws.Profile, "Initial Backlog", "Add gears.", ws.Rescan());

        Assert.Contains("Project: demo (Native/Managed Solution)", payload);
        // Empty.cs is listed before Widget.cs although it was written after it.
        Assert.Contains("- src/Empty.cs (No root types)" + Environment.NewLine + "- src/Widget.cs (Widget)", payload);
        Assert.Contains("```specpilot-manifest", payload);
    }

    [Fact]
    public void VerificationSnapshot_MarksPresentAndMissingDeliverables()
    {
        using var ws = new TempWorkspace();
        ws.Write("src/Widget.cs", TempWorkspace.WidgetSource);

        var snapshot = PromptWeaver.AssembleVerificationSnapshot("demo", TempWorkspace.Task("T-1", "src/Widget.cs", "src/Gone.cs"), ws.Root, ws.Rescan());

        Assert.Contains("- src/Widget.cs [PRESENT]", snapshot);
        // Snapshot entries are indented two spaces and add the symbol name after the kind.
        Assert.Contains("  // Line 5 (Method) Spin" + Environment.NewLine + "  public void Spin(int speed);", snapshot);
        Assert.Contains("- src/Gone.cs [MISSING]", snapshot);
        Assert.Contains("\"task_id\": \"T-1\"", snapshot);
    }

    [Fact]
    public void ConstitutionInterviewBrief_CountsTheCodebaseFingerprint()
    {
        using var ws = new TempWorkspace();
        ws.Write("src/Widget.cs", TempWorkspace.WidgetSource);
        // This file lies under the ignored bin folder, so .cs counts 1.
        ws.Write("src/bin/Generated.cs", "public class Generated { }");

        var brief = PromptWeaver.AssembleConstitutionInterviewBrief("Demo", "", ws.Rescan(), ws.Root);

        Assert.Contains("Mode: Cold-Start Architecture Inception", brief);
        // Only .cs files are written here, so the three .json files are ones the store itself
        // keeps in the workspace.
        Assert.Contains("Languages: .cs (1), .json (3)", brief);
        // Hidden is private and is not scanned, so only 3 of Widget's 4 methods count.
        Assert.Contains("Paradigm: classes=1, structs=0, records=0, interfaces=0, enums=0, methods=3", brief);
        Assert.Contains("Frameworks: Demo.Core", brief);
        Assert.Contains("Anchors: Widget", brief);
    }

    [Fact]
    public void ExtractSpecSection_FollowsHeadingLevels()
    {
        var section = PromptWeaver.ExtractSpecSection(Spec, "## Setup");

        Assert.Equal(string.Join(Environment.NewLine, "## Setup", "step one", "### Detail", "kept"), section);
        // An unknown heading or a null anchor falls back to the whole trimmed spec.
        Assert.Equal(Spec.Trim(), PromptWeaver.ExtractSpecSection(Spec, "Nowhere"));
        Assert.Equal(Spec.Trim(), PromptWeaver.ExtractSpecSection(Spec, null));

        // The "#" line inside the code fence is not a heading, so the section runs on until "##
        // Next".
        var fenced = string.Join(Environment.NewLine, "## Build", "```sh", "# install first", "make", "```", "after", "## Next", "dropped");
        Assert.Equal(string.Join(Environment.NewLine, "## Build", "```sh", "# install first", "make", "```", "after"), PromptWeaver.ExtractSpecSection(fenced, "Build"));
    }
}
