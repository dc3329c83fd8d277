namespace SpecPilot.Core.Models;

/// <summary>
/// Defines a project invariant document by path, category, and inclusion rule.
/// </summary>
public record InvariantSpec(
    string DocId,
    string Path,
    string Category,
    bool AlwaysInclude = true);
