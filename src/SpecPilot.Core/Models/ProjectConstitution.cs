/*
 * An immutable record of a project's raw notes, compiled axioms, forbidden patterns and UTC update
 * time, which WorkspaceStore saves as dna.json.
 */
namespace SpecPilot.Core.Models;

public sealed record ProjectConstitution(
    string ProjectId,
    string RawNotes,
    IReadOnlyList<string> CompiledAxioms,
    IReadOnlyList<string> ForbiddenPatterns,
    DateTime UpdatedAtUtc
);
