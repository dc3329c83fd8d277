/*
 * An immutable record that pairs an adapter identifier with the list of file extensions it covers.
 */
namespace SpecPilot.Core.Models;

public record LanguageAdapterConfig(
    string AdapterId,
    IReadOnlyList<string> FileExtensions
);
