/*
 * Builds the plain-text markdown briefs that are handed to a director model, along with the small
 * parsers those briefs depend on. Every method is static and no mutable state is shared; each
 * brief is appended section by section to a fresh StringBuilder and returned as a string. Spec
 * text is pulled from disk by ResolveSpecAnchorContent, which reads one file and passes it to
 * ExtractSpecSection to cut out a single heading's section. Symbol data comes from a SymbolsCache
 * supplied by the caller. The briefs ask for replies in fenced blocks tagged specpilot-dna,
 * specpilot-query, specpilot-manifest or specpilot-verify, and the JSON shape of each reply is
 * written out inline.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SpecPilot.Core.Models;

namespace SpecPilot.Core.Weaver;

public static class PromptWeaver
{
    public static string AssembleWorkerDirectiveBrief(
        string projectName,
        string milestoneTitle,
        AtomicTask task,
        IReadOnlyList<ExtractedSymbol> matchedSymbols,
        string? workspaceRoot = null)
    {
        // Forwards with a null constitution, so the brief has no axioms section and lists only the
        // task's own forbidden patterns.
        return AssembleWorkerDirectiveBrief(projectName, milestoneTitle, task, matchedSymbols, workspaceRoot, null);
    }

    public static string AssembleWorkerDirectiveBrief(
        string projectName,
        string milestoneTitle,
        AtomicTask task,
        IReadOnlyList<ExtractedSymbol> matchedSymbols,
        string? workspaceRoot = null,
        ProjectConstitution? constitution = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("### SPECPILOT WORKER DIRECTIVE BRIEF");
        sb.AppendLine($"Project: {projectName}");
        sb.AppendLine($"Milestone: {milestoneTitle}");
        sb.AppendLine($"Active Task: {task.TaskId} - {task.Title}");
        sb.AppendLine();

        // Each anchor is always listed by name. Its text is inlined only when workspaceRoot is set
        // and resolution returns non-blank text. Because ExtractSpecSection falls back to the
        // whole document when no heading matches, an unmatched anchor inlines the entire spec
        // file.
        if (task.SpecAnchors != null && task.SpecAnchors.Count > 0)
        {
            sb.AppendLine("#### AUTHORITATIVE SPECIFICATION BINDINGS");
            foreach (var anchor in task.SpecAnchors)
            {
                sb.AppendLine($"- Spec Reference: {anchor}");
                if (!string.IsNullOrWhiteSpace(workspaceRoot))
                {
                    var content = ResolveSpecAnchorContent(workspaceRoot, anchor);
                    if (!string.IsNullOrWhiteSpace(content))
                    {
                        sb.AppendLine("```markdown");
                        sb.AppendLine(content);
                        sb.AppendLine("```");
                    }
                }
            }
            sb.AppendLine();
        }

        // Constitution Axioms
        var axioms = (constitution?.CompiledAxioms ?? Array.Empty<string>())
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim())
            .ToList();

        // Blank axioms are dropped and the rest are trimmed before counting, so a constitution
        // holding only whitespace entries omits the whole section, heading included.
        if (axioms.Count > 0)
        {
            sb.AppendLine("#### PROJECT CONSTITUTION & INVIOLATE AXIOMS");
            sb.AppendLine("// System invariants enforced across all tasks in this workspace:");
            foreach (var axiom in axioms)
            {
                sb.AppendLine($"- [AXIOM] {axiom}");
            }
            sb.AppendLine();
        }

        sb.AppendLine("#### TARGET DELIVERABLES");
        // A null deliverables list still writes the heading, followed by no items.
        foreach (var d in task.TargetDeliverables ?? Array.Empty<string>())
        {
            sb.AppendLine($"- {d}");
        }
        sb.AppendLine();

        sb.AppendLine("#### INJECTED CONTRACT SIGNATURES (ZERO-BODY ONLY)");
        sb.AppendLine("// The following contracts are required for this task. They must be used as written.");
        // Any deliverable ending in .xaml, in any case, marks the task as UI work. This flag only
        // changes how the fallback contracts below are rendered.
        var xamlTask = (task.TargetDeliverables ?? Array.Empty<string>()).Any(d => d.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase));
        // Matched symbols take precedence: when there is at least one, RequiredContracts is
        // ignored entirely and only the cached signatures with their source lines are shown.
        if (matchedSymbols.Count > 0)
        {
            foreach (var sym in matchedSymbols)
            {
                sb.AppendLine($"// Source Line: {sym.LineNumber}");
                sb.AppendLine(sym.Signature);
                sb.AppendLine();
            }
        }
        else
        {
            // Fallback when no symbols matched. Each contract name becomes a placeholder: a
            // named-element hint for UI tasks, otherwise an empty parameterless record declaration
            // carrying the contract name.
            foreach (var contract in task.RequiredContracts ?? Array.Empty<string>())
            {
                if (xamlTask)
                {
                    sb.AppendLine($"// Required UI Contract / Named Element: [{contract}]");
                    sb.AppendLine($"// Enforce: x:Name=\"{contract}\" or direct concrete code-behind handler.");
                }
                else
                {
                    sb.AppendLine($"// Contract prototype for [{contract}]");
                    sb.AppendLine($"public record {contract}();");
                }
                sb.AppendLine();
            }
        }

        sb.AppendLine("#### FORBIDDEN PATTERNS");
        // Task patterns come first, unchanged and not deduplicated. Non-blank constitution
        // patterns are then appended unless they already appear, compared case-insensitively.
        // Example: task ["use reflection"] plus constitution ["Use Reflection", "block UI"] gives
        // "use reflection", "block UI".
        var aggregatedForbidden = new List<string>(task.ForbiddenPatterns ?? Array.Empty<string>());
        if (constitution?.ForbiddenPatterns != null)
        {
            foreach (var universal in constitution.ForbiddenPatterns)
            {
                if (!string.IsNullOrWhiteSpace(universal) &&
                    !aggregatedForbidden.Any(f => f.Equals(universal, StringComparison.OrdinalIgnoreCase)))
                {
                    aggregatedForbidden.Add(universal);
                }
            }
        }
        // Every entry is prefixed with "DO NOT ", so the stored patterns read as verb phrases.
        foreach (var fb in aggregatedForbidden)
        {
            sb.AppendLine($"- DO NOT {fb}");
        }
        sb.AppendLine();

        sb.AppendLine("#### ACCEPTANCE CRITERIA");
        // Null-safe as in the verification snapshot, so a manifest task without acceptance data
        // still renders.
        sb.AppendLine($"Type: {task.AcceptanceVerification?.TestType ?? "Unspecified"}");
        sb.AppendLine("Assertion:");
        sb.AppendLine("```");
        sb.AppendLine(task.AcceptanceVerification?.Assertion ?? "No acceptance assertion defined.");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("#### INSTRUCTION TO DIRECTOR");
        sb.AppendLine("1. YOU ARE THE ARCHITECT / DIRECTOR, NOT THE IMPLEMENTOR.");
        sb.AppendLine("2. STRICT NEGATIVE CONSTRAINT: DO NOT write, scaffold, or emit source code, classes, methods, or function bodies.");
        sb.AppendLine("3. OpenCode is the active local agent attached directly to the filesystem and compiler toolchain.");
        sb.AppendLine("   - Please wrap the OpenCode Task Directive in 4-tick backticks for ingestion by the local agent.");
        sb.AppendLine("   - Output format must strictly be a 4-tick markdown block:");
        sb.AppendLine("   ````markdown");
        sb.AppendLine("   # OPENCODE TASK DIRECTIVE: <TASK-ID>");
        sb.AppendLine("   ...");
        sb.AppendLine("   ````");
        sb.AppendLine("4. Formulate a concise OpenCode Task Directive containing strictly:");
        sb.AppendLine("   - Architectural objective and deliverable scope");
        sb.AppendLine("   - Spec binding (instructing OpenCode to adhere to the attached specification section)");
        sb.AppendLine("   - Contract bindings to adhere to (referencing the injected signatures)");
        sb.AppendLine("   - Negative constraints and forbidden patterns");
        sb.AppendLine("   - Acceptance verification assertion");
        // Append rather than AppendLine, so the brief ends without a trailing newline.
        sb.Append("5. Let OpenCode write the code and verify the build locally.");

        return sb.ToString();
    }

    /// <summary>
    /// Keeps letters and digits lowercased and turns space, hyphen and underscore into '-'. Every
    /// other character is dropped, runs of '-' are collapsed and edge hyphens are trimmed. Example:
    /// "## Setup_Guide (v2)" becomes "-setup-guide-v2" and then "setup-guide-v2".
    /// </summary>
    private static string NormalizeAnchorSlug(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        var sb = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
            else if (c == ' ' || c == '-' || c == '_')
            {
                sb.Append('-');
            }
        }

        return Regex.Replace(sb.ToString(), @"-+", "-").Trim('-');
    }

    /// <summary>
    /// Returns the section under the heading named by anchor, including the heading itself and any
    /// deeper subheadings. A blank anchor returns the whole content trimmed.
    /// </summary>
    public static string ExtractSpecSection(string fullContent, string? anchor)
    {
        if (string.IsNullOrWhiteSpace(anchor))
            return fullContent.Trim();

        // Leading '#' characters are stripped, so the anchors "## Setup" and "Setup" resolve the
        // same way.
        var targetHeading = anchor.TrimStart('#').Trim();
        var targetSlug = NormalizeAnchorSlug(targetHeading);

        // Splitting on all three line-ending styles lets mixed files parse. The lines that are
        // kept are re-joined with the platform newline by AppendLine.
        var lines = fullContent.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        var sb = new StringBuilder();
        bool captured = false;
        // Holds the '#' count of the matched heading. Capture stops at the next heading with that
        // many or fewer.
        int targetLevel = 0;
        bool inFence = false;
        // An exact slug match anywhere in the document wins over an earlier loose one.
        bool exactExists = lines.Any(l => l.Trim().StartsWith("#") && NormalizeAnchorSlug(l.Trim()).Equals(targetSlug, StringComparison.OrdinalIgnoreCase));

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            // A trimmed line starting with '#' counts as a heading, except inside ``` fenced code
            // blocks, where shell comments and preprocessor lines stay part of the section.
            if (trimmed.StartsWith("```")) inFence = !inFence;
            // The fence toggle runs before the heading test, so the ``` line itself is treated as
            // ordinary text and is kept when capturing.
            if (!inFence && trimmed.StartsWith("#"))
            {
                // The level is the count of leading '#'. A line like "#tag" with no space still
                // counts as a level-1 heading.
                int levelCount = trimmed.TakeWhile(c => c == '#').Count();
                var headingText = trimmed.Substring(levelCount).Trim();
                var currentSlug = NormalizeAnchorSlug(headingText);

                if (!captured)
                {
                    // Matching is loose when no heading matches exactly. Besides exact text or
                    // slug equality, either slug being a prefix of the other is then accepted, so
                    // anchor "setup" also matches "Setup Guide". A heading whose slug is empty
                    // never matches loosely.
                    bool headingMatches = headingText.Equals(targetHeading, StringComparison.OrdinalIgnoreCase) ||
                        currentSlug.Equals(targetSlug, StringComparison.OrdinalIgnoreCase) ||
                        (!exactExists && currentSlug.Length > 0 &&
                         (currentSlug.StartsWith(targetSlug, StringComparison.OrdinalIgnoreCase) ||
                          targetSlug.StartsWith(currentSlug, StringComparison.OrdinalIgnoreCase)));

                    // When the anchor's slug is empty (for example an anchor of "##"), every
                    // heading slug starts with it. The first heading with a non-empty slug then
                    // matches loosely, unless some heading line in the document has an empty slug.
                    if (headingMatches)
                    {
                        captured = true;
                        targetLevel = levelCount;
                        // The heading is appended here and the loop continues, so the shared
                        // append below does not write it a second time.
                        sb.AppendLine(line);
                        continue;
                    }
                }
                else
                {
                    // Deeper headings stay in the section, while equal or shallower ones end it.
                    // For a target "## Setup", a "### Linux" heading is kept and "## Usage" stops
                    // the capture.
                    if (levelCount <= targetLevel)
                    {
                        break;
                    }
                }
            }

            if (captured)
            {
                sb.AppendLine(line);
            }
        }

        var result = sb.ToString().Trim();
        // A miss returns the whole document rather than empty text, so callers cannot tell a
        // matched section from an unmatched anchor.
        return string.IsNullOrWhiteSpace(result) ? fullContent.Trim() : result;
    }

    /// <summary>
    /// Strips a trailing "Declaration", so "ClassDeclaration" becomes "Class" and
    /// "RecordStructDeclaration" becomes "RecordStruct". The fingerprint counts the latter as a
    /// record through its StartsWith check.
    /// </summary>
    private static string NormalizeSymbolKind(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind))
            return string.Empty;

        var normalized = kind.Trim();
        if (normalized.EndsWith("Declaration", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.Substring(0, normalized.Length - "Declaration".Length);
        }

        return normalized;
    }

    /// <summary>
    /// This order also sets the order of entries on the fingerprint's Languages line.
    /// </summary>
    private static readonly string[] FingerprintExtensions = { ".cs", ".xaml", ".frog", ".c", ".h", ".asm", ".s", ".rs", ".json", ".md" };
    /// <summary>
    /// Compared case-insensitively against every segment of a file's relative path, including the
    /// file name itself.
    /// </summary>
    private static readonly string[] FingerprintSkipDirs = { "bin", "obj", ".git", ".vs", "node_modules", "artifacts", "TestResults", "packages" };

    /// <summary>
    /// Returns four lines: Languages (extension counts), Paradigm (symbol kind counts plus
    /// heuristic tags), Frameworks (top namespace roots) and Anchors (sample type names). Extension
    /// counts come from a disk walk, or from the cache when the walk is impossible or fails. Symbol
    /// data always comes from the cache.
    /// </summary>
    private static string GenerateCodebaseFingerprint(SymbolsCache? symbolsCache, string? workspaceRoot)
    {
        var extCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        bool walked = false;

        if (!string.IsNullOrWhiteSpace(workspaceRoot) && Directory.Exists(workspaceRoot))
        {
            try
            {
                int fileCount = 0;
                // The enumeration still descends into skipped directories; their files are only
                // filtered out afterwards. The 5000 cap counts only files outside skipped
                // directories, whatever their extension.
                foreach (var path in Directory.EnumerateFiles(workspaceRoot, "*.*", SearchOption.AllDirectories))
                {
                    var rel = Path.GetRelativePath(workspaceRoot, path);
                    // The test uses the path relative to the root, so the root's own directory
                    // name never causes a skip. Example: "src/obj/x.cs" is skipped because its
                    // "obj" segment matches.
                    if (rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }).Any(seg => FingerprintSkipDirs.Contains(seg, StringComparer.OrdinalIgnoreCase)))
                        continue;
                    var ext = Path.GetExtension(path).ToLowerInvariant();
                    if (FingerprintExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                        extCounts[ext] = extCounts.TryGetValue(ext, out var c) ? c + 1 : 1;
                    if (++fileCount >= 5000) break;
                }
                // Set even when no file matched an extension. A successful but empty walk
                // therefore reports "(no indexed files)" and does not fall back to the cache.
                walked = true;
            }
            // Partial counts from a walk that failed midway are dropped for the cache's.
            catch { walked = false; extCounts.Clear(); }
        }

        // The cache fallback counts one per cache file entry, using its recorded path's extension.
        if (!walked && symbolsCache != null)
        {
            foreach (var f in symbolsCache.Files ?? Array.Empty<FileSymbolEntry>())
            {
                var ext = Path.GetExtension(f.FilePath ?? string.Empty).ToLowerInvariant();
                if (FingerprintExtensions.Contains(ext, StringComparer.OrdinalIgnoreCase))
                    extCounts[ext] = extCounts.TryGetValue(ext, out var c) ? c + 1 : 1;
            }
        }

        // Symbol statistics always come from the cache, whether or not the disk walk succeeded.
        int classes = 0, structs = 0, records = 0, interfaces = 0, enums = 0, methods = 0;
        var namespaceTop = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var symbolNames = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        if (symbolsCache != null)
        {
            foreach (var file in symbolsCache.Files ?? Array.Empty<FileSymbolEntry>())
            {
                if (!string.IsNullOrWhiteSpace(file.Namespace))
                {
                    var parts = file.Namespace.Split('.', StringSplitOptions.RemoveEmptyEntries);
                    // A namespace root is its first two segments: "SpecPilot.Core.Weaver" becomes
                    // "SpecPilot.Core", while a one-part "System" stays "System". Counts are per
                    // file, not per symbol.
                    var root = parts.Length >= 2 ? parts[0] + "." + parts[1] : parts[0];
                    namespaceTop[root] = namespaceTop.TryGetValue(root, out var c) ? c + 1 : 1;
                }
                foreach (var sym in file.Symbols ?? Array.Empty<ExtractedSymbol>())
                {
                    var kind = NormalizeSymbolKind(sym.Kind);
                    if (kind.Equals("Class", StringComparison.OrdinalIgnoreCase)) classes++;
                    else if (kind.Equals("Struct", StringComparison.OrdinalIgnoreCase)) structs++;
                    else if (kind.StartsWith("Record", StringComparison.OrdinalIgnoreCase)) records++;
                    else if (kind.Equals("Interface", StringComparison.OrdinalIgnoreCase)) interfaces++;
                    else if (kind.Equals("Enum", StringComparison.OrdinalIgnoreCase)) enums++;
                    else if (kind.Equals("Method", StringComparison.OrdinalIgnoreCase)) methods++;
                    // Method names are excluded. The case-insensitive sorted set collapses names
                    // that differ only in case, and the first eight in alphabetical order become
                    // the Anchors line.
                    if (!kind.Equals("Method", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(sym.Name))
                        symbolNames.Add(sym.Name);
                }
            }
        }

        // The tags are independent and can stack. Example: 10 classes, 12 structs and 0 interfaces
        // give "Procedural / Systems Layout", and also "Direct Concrete Dispatch" because 22 types
        // exceed 15.
        var paradigm = new List<string>();
        int totalTypes = classes + structs + records + interfaces + enums;
        if (structs > classes) paradigm.Add("Procedural / Systems Layout");
        if (records > classes) paradigm.Add("Immutable Domain / Records");
        if (interfaces == 0 && totalTypes > 15) paradigm.Add("Direct Concrete Dispatch");

        var sb = new StringBuilder();
        // Only extensions seen at least once are listed, in FingerprintExtensions order, for
        // example ".cs (42), .md (3)".
        var languages = FingerprintExtensions.Where(ext => extCounts.TryGetValue(ext, out var c) && c > 0).Select(ext => $"{ext} ({extCounts[ext]})").ToList();
        sb.Append("Languages: ");
        sb.AppendLine(languages.Count > 0 ? string.Join(", ", languages) : "(no indexed files)");
        sb.Append($"Paradigm: classes={classes}, structs={structs}, records={records}, interfaces={interfaces}, enums={enums}, methods={methods}");
        if (paradigm.Count > 0)
            sb.Append($" // {string.Join("; ", paradigm)}");
        sb.AppendLine();
        // Takes the six most frequent namespace roots, breaking ties alphabetically.
        var topRoots = namespaceTop.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).Take(6).Select(kv => kv.Key).ToList();
        sb.Append("Frameworks: ");
        sb.AppendLine(topRoots.Count > 0 ? string.Join(", ", topRoots) : "(none detected)");
        var anchors = symbolNames.Take(8).ToList();
        sb.Append("Anchors: ");
        sb.Append(anchors.Count > 0 ? string.Join(", ", anchors) : "(none detected)");
        // Trimmed, so the caller supplies the line break after the fingerprint.
        return sb.ToString().Trim();
    }

    /// <summary>
    /// Blank or missing notes switch the mode line to cold start and print a placeholder; otherwise
    /// the trimmed notes are quoted verbatim.
    /// </summary>
    public static string AssembleConstitutionInterviewBrief(
        string projectName,
        string? rawNotes,
        SymbolsCache? symbolsCache,
        string? workspaceRoot = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("### SPECPILOT PROJECT CONSTITUTION INTERVIEW BRIEF");
        sb.AppendLine($"Project: {projectName}");
        sb.AppendLine(string.IsNullOrWhiteSpace(rawNotes)
            ? "Mode: Cold-Start Architecture Inception"
            : "Mode: Identity Calibration & Refinement");
        sb.AppendLine();

        sb.AppendLine("#### CODEBASE FINGERPRINT (DETERMINISTIC HEURISTICS)");
        // The fingerprint is deterministic for a given workspace and cache. It is also the only
        // place this brief touches the disk.
        sb.AppendLine(GenerateCodebaseFingerprint(symbolsCache, workspaceRoot));
        sb.AppendLine();

        sb.AppendLine("#### OPERATOR RAW NOTES");
        sb.AppendLine(string.IsNullOrWhiteSpace(rawNotes)
            ? "_No operator notes provided._"
            : rawNotes.Trim());
        sb.AppendLine();

        sb.AppendLine("#### INSTRUCTION TO DIRECTOR");
        sb.AppendLine("1. Conduct a targeted 4-question architectural interview covering: project identity and mission; aesthetic and UX philosophy; architectural boundaries and forbidden patterns; verification and audit expectations.");
        sb.AppendLine("2. Keep each question compact and single-line answerable; prefer multiple-choice options where possible.");
        sb.AppendLine("3. Compile answers into single-line axioms and forbidden patterns (one compact line per entry, no prose paragraphs).");
        sb.AppendLine("4. Once finalized, emit the final result STRICTLY as a valid JSON object wrapped in a ```specpilot-dna code block using this exact schema:");
        sb.AppendLine("```specpilot-dna");
        sb.AppendLine("{");
        // The project name is placed inside the sample JSON so the returned DNA block names this
        // project.
        sb.AppendLine("  \"project_id\": \"" + projectName + "\",");
        sb.AppendLine("  \"raw_notes\": \"<verbatim operator raw notes>\",");
        sb.AppendLine("  \"compiled_axioms\": [");
        sb.AppendLine("    \"AXIOM-01: ...\",");
        sb.AppendLine("    \"AXIOM-02: ...\"");
        sb.AppendLine("  ],");
        sb.AppendLine("  \"forbidden_patterns\": [");
        sb.AppendLine("    \"FORBIDDEN-01: ...\",");
        sb.AppendLine("    \"FORBIDDEN-02: ...\"");
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        sb.AppendLine("```");

        return sb.ToString();
    }

    /// <summary>
    /// Expects "relative/path.md#Heading" and splits on the first '#' only. Example:
    /// "spec/ui.md#Main Window" gives the path "spec/ui.md" and the anchor "Main Window"; with no
    /// '#', the whole file is used.
    /// </summary>
    public static string ResolveSpecAnchorContent(string workspaceRoot, string specAnchorRef)
    {
        if (string.IsNullOrWhiteSpace(workspaceRoot) || string.IsNullOrWhiteSpace(specAnchorRef))
            return string.Empty;

        var parts = specAnchorRef.Split('#', 2);
        var relativePath = parts[0].Trim();
        var anchor = parts.Length > 1 ? parts[1].Trim() : null;

        var fullPath = Path.Combine(workspaceRoot, relativePath);
        // A missing file yields empty text, which the worker brief treats as nothing to inline.
        if (!File.Exists(fullPath))
            return string.Empty;

        try
        {
            var content = File.ReadAllText(fullPath);
            return ExtractSpecSection(content, anchor);
        }
        catch
        {
            // Any read failure is also reported as empty text, never as an exception.
            return string.Empty;
        }
    }

    /// <summary>
    /// Builds the first-stage brief. It carries the proposal, the optional attached spec, the
    /// profile invariants and a catalog of cached files with their root type names. The brief asks
    /// for either a specpilot-query block requesting more signatures or a final specpilot-manifest.
    /// </summary>
    public static string AssembleInceptionPayload(
        ProjectProfile profile,
        string milestoneTitle,
        string proposal,
        SymbolsCache symbolsCache,
        string? attachedSpecPath = null,
        string? attachedSpecContent = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("### SPECPILOT FEATURE INCEPTION DIRECTIVE");
        sb.AppendLine($"Project: {profile.ProjectId} ({profile.ProjectType})");
        sb.AppendLine($"Milestone: {milestoneTitle}");
        if (!string.IsNullOrWhiteSpace(attachedSpecPath))
            sb.AppendLine($"Attached Spec: {attachedSpecPath}");
        sb.AppendLine();

        sb.AppendLine("#### USER FEATURE PROPOSAL");
        sb.AppendLine(proposal);
        sb.AppendLine();

        if (!string.IsNullOrWhiteSpace(attachedSpecContent))
        {
            sb.AppendLine("#### ATTACHED ARCHITECTURAL SPECIFICATION");
            // When content is attached without a path, the label falls back to WORKSPACE_SPEC.
            sb.AppendLine($"--- [SPEC: {attachedSpecPath ?? "WORKSPACE_SPEC"}] ---");
            sb.AppendLine(attachedSpecContent.Trim());
            sb.AppendLine();
        }

        // Invariants are listed by id, category and path only; their file contents are not inlined
        // here.
        if (profile.Invariants != null && profile.Invariants.Count > 0)
        {
            sb.AppendLine("#### ACTIVE PROJECT INVARIANTS");
            foreach (var inv in profile.Invariants)
            {
                sb.AppendLine($"--- [SPEC: {inv.DocId}] ({inv.Category}) ---");
                sb.AppendLine($"Path: {inv.Path} (AlwaysInclude: {inv.AlwaysInclude})");
                sb.AppendLine();
            }
        }

        sb.AppendLine("#### PROJECT FILE & ROOT TYPE CATALOG");
        sb.AppendLine("// Review the project catalog below. If you require full member signatures for candidate files,");
        sb.AppendLine("// output a ```specpilot-query block with the target file paths.");

        if (symbolsCache != null && symbolsCache.Files.Count > 0)
        {
            // Files are listed in path order using the default string comparer, so the catalog
            // order does not depend on cache order.
            foreach (var file in symbolsCache.Files.OrderBy(f => f.FilePath))
            {
                // Kinds are compared exactly and case-sensitively, without the Declaration
                // stripping the fingerprint applies. Only kinds spelled exactly Class, Interface,
                // Struct, Record or Enum are listed, and Distinct drops repeated names such as
                // partial types.
                var rootTypes = file.Symbols
                    .Where(s => s.Kind == "Class" || s.Kind == "Interface" || s.Kind == "Struct" || s.Kind == "Record" || s.Kind == "Enum")
                    .Select(s => s.Name)
                    .Distinct()
                    .ToList();

                var rootLabel = rootTypes.Count > 0 ? string.Join(", ", rootTypes) : "No root types";
                sb.AppendLine($"- {file.FilePath} ({rootLabel})");
            }
        }
        else
        {
            sb.AppendLine("// No indexed files found in symbols cache.");
        }
        sb.AppendLine();

        sb.AppendLine("#### INSTRUCTION TO DIRECTOR");
        sb.AppendLine("1. Review the attached architectural specification and proposal against the existing project catalog.");
        sb.AppendLine("2. The Director is strictly bound by the Attached Architectural Specification for visual layout, UX behavior, and contracts.");
        sb.AppendLine("3. If you need full member signatures for candidate files, emit a query block:");
        sb.AppendLine("```specpilot-query");
        sb.AppendLine("{");
        sb.AppendLine("  \"requested_files\": [ \"Relative/Path/To/File.cs\" ]");
        sb.AppendLine("}");
        sb.AppendLine("```");
        sb.AppendLine("4. If sufficient context is present, design the architecture, document `/spec/`, and emit strictly an ingestible ```specpilot-manifest code block using this exact schema:");
        sb.AppendLine("```specpilot-manifest");
        sb.AppendLine("{");
        sb.AppendLine("  \"milestone_id\": \"MS-...\",");
        sb.AppendLine("  \"milestone_title\": \"...\",");
        sb.AppendLine("  \"epic_id\": \"EPIC-...\",");
        sb.AppendLine("  \"epic_title\": \"...\",");
        sb.AppendLine("  \"tasks\": [");
        sb.AppendLine("    {");
        sb.AppendLine("      \"task_id\": \"...\",");
        sb.AppendLine("      \"title\": \"...\",");
        sb.AppendLine("      \"status\": \"Ready\",");
        sb.AppendLine("      \"target_deliverables\": [ \"Relative/Path.cs\" ],");
        sb.AppendLine("      \"required_contracts\": [ \"SymbolName\" ],");
        sb.AppendLine("      \"spec_anchors\": [ \"spec/doc.md#section\" ],");
        sb.AppendLine("      \"forbidden_patterns\": [ \"...\" ],");
        sb.AppendLine("      \"acceptance_verification\": {");
        sb.AppendLine("        \"test_type\": \"CompilationCheck\",");
        sb.AppendLine("        \"assertion\": \"...\"");
        sb.AppendLine("      }");
        sb.AppendLine("    }");
        sb.AppendLine("  ]");
        sb.AppendLine("}");
        sb.AppendLine("```");
        return sb.ToString();
    }

    /// <summary>
    /// Answers a specpilot-query block. For each requested path it prints every cached symbol's
    /// line, kind and signature of the first matching cache file, or a not-found marker.
    /// </summary>
    public static string AssembleContractQueryPack(
        string projectName,
        IReadOnlyList<string> requestedFiles,
        SymbolsCache symbolsCache)
    {
        var sb = new StringBuilder();
        sb.AppendLine("### SPECPILOT TARGETED CONTRACT PACK");
        sb.AppendLine($"Project: {projectName}");
        // The count includes duplicates, and a path requested twice is rendered twice.
        sb.AppendLine($"Requested Files: {requestedFiles.Count}");
        sb.AppendLine();

        foreach (var reqPath in requestedFiles)
        {
            // Matches on exact path or on a path suffix in either separator style. The suffix test
            // lands on a directory boundary, so "Foo.cs" matches "src/Foo.cs" but not "BarFoo.cs".
            // The first hit in cache order wins.
            var cachedFile = symbolsCache.Files.FirstOrDefault(f =>
                f.FilePath.Equals(reqPath, StringComparison.OrdinalIgnoreCase) ||
                ("\\" + f.FilePath).EndsWith("\\" + reqPath.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase) ||
                ("/" + f.FilePath).EndsWith("/" + reqPath.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase));

            if (cachedFile != null)
            {
                sb.AppendLine($"#### FILE: {cachedFile.FilePath}");
                foreach (var sym in cachedFile.Symbols)
                {
                    sb.AppendLine($"// Line {sym.LineNumber} ({sym.Kind})");
                    sb.AppendLine(sym.Signature);
                    sb.AppendLine();
                }
            }
            else
            {
                // The marker keeps the reply aligned with the request, so the director sees
                // exactly which paths failed to resolve.
                sb.AppendLine($"#### FILE: {reqPath} [NOT FOUND IN SENTINEL CACHE]");
                sb.AppendLine();
            }
        }

        sb.AppendLine("#### INSTRUCTION TO DIRECTOR");
        sb.Append("Use these resolved zero-body signatures to complete the architectural design and emit the final ```specpilot-manifest block.");
        return sb.ToString();
    }

    /// <summary>
    /// Finds the cached symbols for one deliverable path. Both sides have slashes mapped to the
    /// platform separator, are trimmed and have leading separators stripped. A match is raw
    /// equality, normalized equality, or a normalized suffix at a directory boundary. Example:
    /// "/src/Foo.cs" normalizes to "src/Foo.cs" and matches a cache path "repo/src/Foo.cs".
    /// </summary>
    private static IReadOnlyList<ExtractedSymbol> FindDeliverableSymbols(SymbolsCache? symbolsCache, string deliverable)
    {
        if (symbolsCache?.Files == null || string.IsNullOrWhiteSpace(deliverable))
            return Array.Empty<ExtractedSymbol>();

        static string Normalize(string p) => p.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar).Trim().TrimStart(Path.DirectorySeparatorChar);
        var normalizedDeliverable = Normalize(deliverable);
        var suffix = Path.DirectorySeparatorChar + normalizedDeliverable;
        var match = symbolsCache.Files.FirstOrDefault(f =>
            f.FilePath.Equals(deliverable, StringComparison.OrdinalIgnoreCase) ||
            Normalize(f.FilePath).Equals(normalizedDeliverable, StringComparison.OrdinalIgnoreCase) ||
            Normalize(f.FilePath).EndsWith(suffix, StringComparison.OrdinalIgnoreCase));

        // No match, a null cache or a blank deliverable all yield an empty list, so the caller
        // just prints no symbols.
        return match?.Symbols ?? Array.Empty<ExtractedSymbol>();
    }

    /// <summary>
    /// Lists each deliverable as PRESENT or MISSING on disk, with cached symbols under the present
    /// ones. It then prints the acceptance criteria and a prefilled specpilot-verify block for this
    /// task.
    /// </summary>
    public static string AssembleVerificationSnapshot(
        string projectName,
        AtomicTask task,
        string? workspaceRoot = null,
        SymbolsCache? symbolsCache = null)
    {
        var sb = new StringBuilder();
        sb.AppendLine("### SPECPILOT VERIFICATION SNAPSHOT");
        sb.AppendLine($"Project: {projectName}");
        sb.AppendLine($"Task ID: {task.TaskId} - {task.Title}");
        sb.AppendLine("Status: Awaiting Verification");
        sb.AppendLine();

        sb.AppendLine("#### DELIVERABLES TOUCHED ON DISK");
        foreach (var deliverable in task.TargetDeliverables ?? Array.Empty<string>())
        {
            string absolutePath;
            // Fully qualified paths are used as they are. Relative ones are joined to
            // workspaceRoot when it is set; otherwise File.Exists resolves them against the
            // process's current directory.
            if (Path.IsPathFullyQualified(deliverable))
            {
                absolutePath = deliverable;
            }
            else if (!string.IsNullOrWhiteSpace(workspaceRoot))
            {
                absolutePath = Path.Combine(workspaceRoot, deliverable);
            }
            else
            {
                absolutePath = deliverable;
            }

            bool exists;
            try { exists = File.Exists(absolutePath); }
            catch { exists = false; }
            if (!exists)
            {
                sb.AppendLine($"- {deliverable} [MISSING]");
            }
            else
            {
                sb.AppendLine($"- {deliverable} [PRESENT]");
                // Symbols come from the cache lookup, not from reading the file, so only what the
                // cache holds for that path is shown.
                foreach (var symbol in FindDeliverableSymbols(symbolsCache, deliverable))
                {
                    sb.AppendLine($"  // Line {symbol.LineNumber} ({symbol.Kind}) {symbol.Name}");
                    sb.AppendLine($"  {symbol.Signature}");
                }
            }
        }
        sb.AppendLine();

        sb.AppendLine("#### ACCEPTANCE CRITERIA");
        // Null-safe here, as in the worker brief, so a task without acceptance data still
        // renders.
        sb.AppendLine($"Type: {task.AcceptanceVerification?.TestType ?? "Unspecified"}");
        sb.AppendLine("Assertion:");
        sb.AppendLine("```");
        sb.AppendLine(task.AcceptanceVerification?.Assertion ?? "No acceptance assertion defined.");
        sb.AppendLine("```");
        sb.AppendLine();

        sb.AppendLine("#### INSTRUCTION TO DIRECTOR");
        sb.AppendLine("1. Review the attached OpenCode implementation and verification evidence against the task acceptance criteria.");
        sb.AppendLine("2. STRICT CONSTRAINT: DO NOT write implementation code or code patches yourself.");
        sb.AppendLine("3. If fixes are needed, provide a concise directive (guidance only, no code dumps) for OpenCode.");
        sb.AppendLine("4. If verified, output strictly an ingestible ```specpilot-verify clearance block to authorize ledger advancement:");
        sb.AppendLine("```specpilot-verify");
        sb.AppendLine("{");
        // The task id is written into the clearance JSON, so a copied block refers to this task.
        sb.AppendLine($"  \"task_id\": \"{task.TaskId}\",");
        sb.AppendLine("  \"clearance\": \"Verified\",");
        sb.AppendLine("  \"director_notes\": \"<Brief and architectural assessment outcome test>\"");
        sb.AppendLine("}");
        sb.AppendLine("```");
        sb.AppendLine(" ");
        // The snapshot ends with an empty IMPLEMENTOR REPORTING heading, padded by lines holding a
        // single space.
        sb.AppendLine("### IMPLEMENTOR REPORTING");
        sb.AppendLine(" ");

        return sb.ToString();
    }

    /// <summary>
    /// Approximates the token count as characters divided by 3.8, rounded up. Example: 100
    /// characters gives 26.3, which becomes 27; a single character gives 1; null or empty gives 0.
    /// </summary>
    public static int EstimateTokens(string? text)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        return (int)Math.Ceiling(text.Length / 3.8);
    }
}
