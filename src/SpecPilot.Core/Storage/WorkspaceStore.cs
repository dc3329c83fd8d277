/*
 * Reads and writes the JSON files kept in a .specpilot folder under a root path: the project
 * profile, the task ledger, the symbols cache, the constitution and timestamped milestone
 * archives. All of them share one serializer setup. Saves of the profile, ledger, cache and
 * constitution go through WriteAtomic, while archives are written directly. The profile, ledger
 * and cache saves do not create the folder, so InitializeWorkspace, SaveConstitution or
 * ArchiveCompletedMilestone must have created it first. Profile and ledger loads throw when a file
 * is missing or holds JSON null. The cache load falls back only when its file is missing, and the
 * constitution load falls back on any failure.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SpecPilot.Core.Models;

namespace SpecPilot.Core.Storage;

/// <summary>
/// Manages safe, atomic read and write access to the .specpilot directory contents.
/// </summary>
public class WorkspaceStore
{
    /// <summary>
    /// A single shared instance is used for every read and write. Property names are mapped in
    /// snake case, so ProjectId is stored as "project_id". Null properties are omitted on write,
    /// and name matching is case-insensitive on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNameCaseInsensitive = true
    };

    public string RootPath { get; }
    
    /// <summary>
    /// These paths are rebuilt from RootPath on each access.
    /// </summary>
    public string SpecPilotDir => Path.Combine(RootPath, ".specpilot");
    public string ProjectJsonPath => Path.Combine(SpecPilotDir, "project.json");
    public string LedgerJsonPath => Path.Combine(SpecPilotDir, "ledger.json");
    public string SymbolsCachePath => Path.Combine(SpecPilotDir, "symbols.cache.json");
    public string ConstitutionPath => Path.Combine(SpecPilotDir, "dna.json");
    public WorkspaceStore(string rootPath)
    {
        RootPath = rootPath;
    }

    /// <summary>
    /// The symbols cache and dna.json are not required for a workspace to count as existing.
    /// </summary>
    public bool Exists()
    {
        return Directory.Exists(SpecPilotDir) && 
               File.Exists(ProjectJsonPath) && 
               File.Exists(LedgerJsonPath);
    }

    /// <summary>
    /// The directory is created first because WriteAtomic does not create folders. The profile and
    /// ledger are then written, followed by an empty cache carrying the profile's project id.
    /// </summary>
    public void InitializeWorkspace(ProjectProfile profile, TaskLedger ledger)
    {
        Directory.CreateDirectory(SpecPilotDir);
        SaveProjectProfile(profile);
        SaveLedger(ledger);
        
        // Initialize empty symbol cache
        var initialCache = new SymbolsCache("1.0.0", profile.ProjectId, DateTime.UtcNow, 0, []);
        SaveSymbolsCache(initialCache);
    }

    public ProjectProfile LoadProjectProfile()
    {
        var json = File.ReadAllText(ProjectJsonPath);
        // Deserialize returns null only for a JSON null literal, which is turned into
        // InvalidDataException here. A missing file surfaces as FileNotFoundException from
        // ReadAllText.
        return JsonSerializer.Deserialize<ProjectProfile>(json, JsonOptions)
               ?? throw new InvalidDataException("Failed to deserialize project.json");
    }

    public void SaveProjectProfile(ProjectProfile profile)
    {
        var json = JsonSerializer.Serialize(profile, JsonOptions);
        WriteAtomic(ProjectJsonPath, json);
    }

    public TaskLedger LoadLedger()
    {
        var json = File.ReadAllText(LedgerJsonPath);
        return JsonSerializer.Deserialize<TaskLedger>(json, JsonOptions)
               ?? throw new InvalidDataException("Failed to deserialize ledger.json");
    }

    public void SaveLedger(TaskLedger ledger)
    {
        var json = JsonSerializer.Serialize(ledger, JsonOptions);
        WriteAtomic(LedgerJsonPath, json);
    }

    public SymbolsCache LoadSymbolsCache()
    {
        // When the file is missing, a placeholder with project id "unknown" and zero symbols is
        // returned without being written to disk.
        if (!File.Exists(SymbolsCachePath))
        {
            return new SymbolsCache("1.0.0", "unknown", DateTime.UtcNow, 0, []);
        }

        var json = File.ReadAllText(SymbolsCachePath);
        return JsonSerializer.Deserialize<SymbolsCache>(json, JsonOptions)
               ?? throw new InvalidDataException("Failed to deserialize symbols.cache.json");
    }

    public void SaveSymbolsCache(SymbolsCache cache)
    {
        var json = JsonSerializer.Serialize(cache, JsonOptions);
        WriteAtomic(SymbolsCachePath, json);
    }

    /// <summary>
    /// Writes a completed milestone snapshot to .specpilot/archive/milestone_{id}_{timestamp}.json and returns its path.
    /// </summary>
    public string ArchiveCompletedMilestone(Milestone milestone, SymbolsCache symbolsCache)
    {
        var archiveDir = Path.Combine(SpecPilotDir, "archive");
        Directory.CreateDirectory(archiveDir);

        // The timestamp has one-second precision, so two archives of the same milestone within one
        // second share it.
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        var fileName = $"milestone_{milestone.MilestoneId}_{timestamp}.json";
        var filePath = Path.Combine(archiveDir, fileName);

        // A name collision adds a three-digit suffix: milestone_7_20240101_120000.json is followed
        // by ..._001.json, then ..._002.json.
        int counter = 1;
        while (File.Exists(filePath))
        {
            var candidateFileName = $"milestone_{milestone.MilestoneId}_{timestamp}_{counter:D3}.json";
            filePath = Path.Combine(archiveDir, candidateFileName);
            counter++;
        }

        // With the shared options this serializes as schema_version, archived_at_utc, milestone
        // and symbol_manifest.
        var archiveObj = new
        {
            SchemaVersion = "1.0.0",
            ArchivedAtUtc = DateTime.UtcNow,
            Milestone = milestone,
            SymbolManifest = symbolsCache
        };

        var json = JsonSerializer.Serialize(archiveObj, JsonOptions);
        File.WriteAllText(filePath, json);
        return filePath;
    }

    /// <summary>
    /// Returns archived milestone snapshot file names sorted by newest first.
    /// </summary>
    public IReadOnlyList<string> GetArchivedMilestoneFiles()
    {
        var archiveDir = Path.Combine(SpecPilotDir, "archive");
        if (!Directory.Exists(archiveDir))
        {
            return [];
        }

        try
        {
            // Files are ordered newest first by creation time, with ties broken by name,
            // descending and ignoring case. Any exception while listing yields an empty list.
            return Directory.EnumerateFiles(archiveDir, "*.json", SearchOption.TopDirectoryOnly)
                .Select(f => new FileInfo(f))
                .OrderByDescending(fi => fi.CreationTimeUtc)
                .ThenByDescending(fi => fi.Name, StringComparer.OrdinalIgnoreCase)
                .Select(fi => fi.Name)
                .ToList();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Loads raw JSON content for a specific archived milestone snapshot file.
    /// </summary>
    public string LoadArchivedMilestoneRaw(string fileName)
    {
        // Directory parts are stripped, so "../../project.json" resolves to archive/project.json.
        var safeFileName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeFileName))
        {
            throw new FileNotFoundException($"Archived milestone snapshot not found: {fileName}", fileName);
        }

        var archiveDir = Path.Combine(SpecPilotDir, "archive");
        var filePath = Path.Combine(archiveDir, safeFileName);
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException($"Archived milestone snapshot not found: {safeFileName}", filePath);
        }

        return File.ReadAllText(filePath);
    }

    /// <summary>
    /// Returns null when the file is missing, blank, unreadable or unparsable, so callers cannot
    /// tell these cases apart.
    /// </summary>
    public ProjectConstitution? LoadConstitution()
    {
        if (!File.Exists(ConstitutionPath))
        {
            return null;
        }

        try
        {
            var json = File.ReadAllText(ConstitutionPath);
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }
            return JsonSerializer.Deserialize<ProjectConstitution>(json, JsonOptions);
        }
        catch
        {
            // Defensive parsing: corrupted dna.json returns null
            return null;
        }
    }

    public void SaveConstitution(ProjectConstitution constitution)
    {
        // Unlike the other saves, this one creates the folder itself.
        Directory.CreateDirectory(SpecPilotDir);
        var json = JsonSerializer.Serialize(constitution, JsonOptions);
        WriteAtomic(ConstitutionPath, json);
    }

    /// <summary>
    /// The content goes to a .tmp file first, so the target never holds a partial write.
    /// File.Replace swaps the .tmp file in and keeps the previous version as .bak, replacing any
    /// older backup. Move is used when no target exists yet, because Replace needs an existing
    /// target.
    /// </summary>
    private static void WriteAtomic(string targetPath, string content)
    {
        var tmpPath = targetPath + ".tmp";
        var backupPath = targetPath + ".bak";

        File.WriteAllText(tmpPath, content);

        if (File.Exists(targetPath))
        {
            File.Replace(tmpPath, targetPath, backupPath);
        }
        else
        {
            File.Move(tmpPath, targetPath);
        }
    }
}
