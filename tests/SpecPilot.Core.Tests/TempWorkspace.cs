using SpecPilot.Core.Models;
using SpecPilot.Core.Sentinel;
using SpecPilot.Core.Storage;

namespace SpecPilot.Core.Tests;

/// <summary>
/// A workspace in a temporary folder, seeded the way MainWindow seeds a newly opened folder.
/// </summary>
internal sealed class TempWorkspace : IDisposable
{
    public const string WidgetSource = """
        namespace Demo.Core;

        public class Widget
        {
            public void Spin(int speed) { }
            protected int Count() => 0;
            internal void Reset() { }
            private void Hidden() { }
        }
        """;

    /// <summary>
    /// Each instance gets its own fresh temp folder, which Dispose deletes recursively.
    /// </summary>
    public string Root { get; } = Directory.CreateTempSubdirectory("specpilot-").FullName;
    public WorkspaceStore Store { get; }
    public ProjectProfile Profile { get; }

    public TempWorkspace(params AtomicTask[] tasks)
    {
        Store = new WorkspaceStore(Root);
        Profile = new ProjectProfile(
            SchemaVersion: "1.0.0",
            ProjectId: "demo",
            ProjectName: "Demo",
            ProjectType: "Native/Managed Solution",
            RootPath: Root,
            SourceRoots: ["src"],
            SpecRoots: ["spec", "docs"],
            LanguageAdapters: [new LanguageAdapterConfig("csharp", [".cs"])],
            Invariants: [],
            ToolchainDispatch: new ToolchainDispatchConfig(),
            IgnorePatterns: ["bin", "obj", ".git", "artifacts"]);
        // With no tasks the seeded milestone has no epics at all, which lets manifests add EP-01
        // into MS-01.
        Store.InitializeWorkspace(Profile, new TaskLedger("1.0.0", "demo", DateTime.UtcNow, string.Empty,
            [new Milestone("MS-01", "Initial Backlog", 1, "Active", tasks.Length == 0 ? [] : [new Epic("EP-01", "Core", tasks)])]));
    }

    /// <summary>
    /// Every task requires the Widget contract and forbids "Use Reflection". The brief tests rely
    /// on that casing.
    /// </summary>
    public static AtomicTask Task(string id, params string[] deliverables) => new(
        id, "Task " + id, "Ready", deliverables, ["Widget"], [], ["Use Reflection"],
        new AcceptanceVerification("CompilationCheck", "it builds"), new DocGate([], false));

    public string Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        // Parent folders are created so nested paths such as src/bin/ can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// Rescans and saves the cache as MainWindow.ReloadWorkspace does.
    /// </summary>
    public SymbolsCache Rescan()
    {
        var cache = RoslynSignatureExtractor.ScanWorkspace(Root, Profile.SourceRoots, Profile.ProjectId, Profile.IgnorePatterns);
        Store.SaveSymbolsCache(cache);
        return cache;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
