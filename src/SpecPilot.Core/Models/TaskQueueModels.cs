using System.Text.Json.Serialization;

namespace SpecPilot.Core.Models;

/// <summary>
/// Cache index linking source files to extracted symbol table entries.
/// </summary>
public record SymbolsCache(
    string SchemaVersion,
    string ProjectId,
    DateTime IndexedAtUtc,
    int TotalSymbolCount,
    IReadOnlyList<FileSymbolEntry> Files);

/// <summary>
/// Post-execution verification block embedded in atomic tasks.
/// </summary>
public record AcceptanceVerification(
    [property: JsonPropertyName("test_type")]            string TestType,
    [property: JsonPropertyName("assertion")]            string Assertion);

/// <summary>
/// Documentation gate block embedded in atomic tasks.
/// </summary>
public record DocGate(
    [property: JsonPropertyName("required_spec_updates")] IReadOnlyList<string> RequiredSpecUpdates,
    [property: JsonPropertyName("cleared")]              bool Cleared,
    [property: JsonPropertyName("cleared_timestamp_utc")] DateTime? ClearedTimestampUtc = null);

/// <summary>
/// Human verification clearance block.
/// </summary>
public record VerificationClearance(
    [property: JsonPropertyName("verified_at_utc")]      DateTime VerifiedAtUtc,
    [property: JsonPropertyName("director_notes")]       string DirectorNotes,
    [property: JsonPropertyName("signature_hashes_at_clearance")] IReadOnlyDictionary<string, string> SignatureHashesAtClearance);

/// <summary>
/// Atomic task definition — the unit of work within task queues.
/// </summary>
public record AtomicTask(
    [property: JsonPropertyName("task_id")]                 string TaskId,
    [property: JsonPropertyName("title")]                   string Title,
    [property: JsonPropertyName("status")]                  string Status,
    [property: JsonPropertyName("target_deliverables")]     IReadOnlyList<string> TargetDeliverables,
    [property: JsonPropertyName("required_contracts")]      IReadOnlyList<string> RequiredContracts,
    [property: JsonPropertyName("spec_anchors")]             IReadOnlyList<string> SpecAnchors,
    [property: JsonPropertyName("forbidden_patterns")]       IReadOnlyList<string> ForbiddenPatterns,
    [property: JsonPropertyName("acceptance_verification")]  AcceptanceVerification AcceptanceVerification,
    [property: JsonPropertyName("doc_gate")]                 DocGate DocGate,
    [property: JsonPropertyName("verification_clearance")]   VerificationClearance? VerificationClearance = null);

/// <summary>
/// A group of atomic tasks within a milestone.
/// </summary>
public record Epic(
    string EpicId,
    string Title,
    IReadOnlyList<AtomicTask> Tasks);

/// <summary>
/// An ordered milestone holding the epics of one delivery stage; archived whole once every
/// task in it is Verified.
/// </summary>
public record Milestone(
    string MilestoneId,
    string Title,
    int Order,
    string Status,
    IReadOnlyList<Epic> Epics);

/// <summary>
/// Root of ledger.json: the milestones of a workspace and the id of the task in progress.
/// </summary>
public record TaskLedger(
    string Version,
    string ProjectId,
    DateTime LastUpdatedUtc,
    string ActiveTaskId,
    IReadOnlyList<Milestone> Milestones);
