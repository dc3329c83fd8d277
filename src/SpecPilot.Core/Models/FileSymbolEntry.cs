namespace SpecPilot.Core.Models;

/// <summary>
/// Symbols extracted from a single source file, grouped with SHA-256 and namespace metadata.
/// </summary>
public record FileSymbolEntry(
    string FilePath,
    string FileSha256,
    string AdapterId,
    string Namespace,
    IReadOnlyList<ExtractedSymbol> Symbols);
