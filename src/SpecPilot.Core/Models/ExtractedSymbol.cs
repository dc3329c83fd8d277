namespace SpecPilot.Core.Models;

/// <summary>
/// A single code symbol extracted from a source file by a language adapter.
/// </summary>
public record ExtractedSymbol(
    string Name,
    string Kind,
    string Visibility,
    string Signature,
    int LineNumber,
    string SignatureSha256,
    int? ByteSize = null);
