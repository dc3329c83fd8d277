namespace SpecPilot.Core.Models;

/// <summary>
/// Root project configuration model.
/// </summary>
public record ProjectProfile(
    string SchemaVersion,
    string ProjectId,
    string ProjectName,
    string ProjectType,
    string RootPath,
    IReadOnlyList<string> SourceRoots,
    IReadOnlyList<string> SpecRoots,
    IReadOnlyList<LanguageAdapterConfig> LanguageAdapters,
    IReadOnlyList<InvariantSpec> Invariants,
    ToolchainDispatchConfig ToolchainDispatch,
    IReadOnlyList<string>? IgnorePatterns = null);
