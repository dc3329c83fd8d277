namespace SpecPilot.Core.Ingestion;

/// <summary>
/// The kind of fenced block an ingestion read; None when the text held no specpilot block.
/// </summary>
public enum IngestionKind
{
    None,
    TaskManifest,
    ContractQuery,
    VerificationClaim,
    Constitution
}

/// <summary>
/// Outcome of ingesting one pasted block. OutputPayload is set only for a contract query, whose
/// pack goes back to the director instead of onto disk.
/// </summary>
public record IngestionResult(
    bool Success,
    IngestionKind Kind,
    string Message,
    string? OutputPayload = null);
