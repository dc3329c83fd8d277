namespace SpecPilot.Core.Models;

/// <summary>
/// Configuration for how context bundles are dispatched to LLM consumers.
/// </summary>
public record ToolchainDispatchConfig(
    string DefaultTarget = "DirectorConsultation",
    int MaxContextTokens = 4096,
    string ClipboardFormat = "Markdown");
