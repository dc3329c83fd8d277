namespace SpecPilot.Core.Tests;

public class SignatureScanTests
{
    [Fact]
    public void ScanWorkspace_FindsTypesAndNonPrivateMethods_UnderTheDeclaredNames()
    {
        using var ws = new TempWorkspace();
        ws.Write("src/Widget.cs", TempWorkspace.WidgetSource);

        var cache = ws.Rescan();

        var file = Assert.Single(cache.Files);
        Assert.Equal(("src/Widget.cs", "csharp", "Demo.Core"), (file.FilePath, file.AdapterId, file.Namespace));
        Assert.Matches("^[0-9a-f]{64}$", file.FileSha256);
        // Hidden is absent because private methods are dropped. Line numbers count the namespace
        // line as 1.
        Assert.Equal(
            [("Widget", "Class", "public", 3), ("Spin", "Method", "public", 5), ("Count", "Method", "protected", 6), ("Reset", "Method", "internal", 7)],
            file.Symbols.Select(s => (s.Name, s.Kind, s.Visibility, s.LineNumber)));
        Assert.Equal("public void Spin(int speed);", file.Symbols[1].Signature);
        Assert.Equal(4, cache.TotalSymbolCount);
        // Reading the saved cache back shows that Rescan persisted it.
        Assert.Equal(4, ws.Store.LoadSymbolsCache().TotalSymbolCount);
    }

    [Fact]
    public void ScanWorkspace_SkipsIgnoredFoldersAndMissingSourceRoots()
    {
        using var ws = new TempWorkspace();
        ws.Write("src/Widget.cs", TempWorkspace.WidgetSource);
        ws.Write("src/bin/Generated.cs", "public class Generated { }");
        ws.Write("src/Obj/Stale.cs", "public class Stale { }");
        // "binary" starts with "bin" but is kept, so patterns match whole folder names. "Obj" is
        // skipped despite the lowercase pattern "obj".
        ws.Write("src/binary/Kept.cs", "public class Kept { }");

        // "missing" does not exist on disk and is skipped without failing the scan.
        var cache = Sentinel.RoslynSignatureExtractor.ScanWorkspace(ws.Root, ["missing", "src"], "demo", ws.Profile.IgnorePatterns);

        // The paths are sorted here because the scan's own order is not asserted.
        Assert.Equal(["src/Widget.cs", "src/binary/Kept.cs"], cache.Files.Select(f => f.FilePath).Order(StringComparer.Ordinal));
    }
}
