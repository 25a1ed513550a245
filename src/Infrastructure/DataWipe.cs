using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace SpeakLord.Infrastructure;

/// <summary>What the deletion helper (<c>--wipe-data</c>) removes.</summary>
public sealed class WipePlan
{
    /// <summary>The instance that wrote the plan; the helper waits until it has ended.</summary>
    public int ProcessId { get; set; }
    /// <summary>Folders that belong to SpeakLord alone and go whole.</summary>
    public List<string> Directories { get; set; } = new();
    /// <summary>Single files, e.g. the Markdown protocols.</summary>
    public List<string> Files { get; set; } = new();
    /// <summary>The program file, which cannot delete itself; only reported.</summary>
    public string? ExecutablePath { get; set; }
    /// <summary>A data folder that may hold foreign files (portable, beside the EXE): only SpeakLord's entries go.</summary>
    public string? SharedDataDirectory { get; set; }
    /// <summary>A local-AI folder chosen by the user: only its runtimes, models and install record go.</summary>
    public string? SharedLocalAiDirectory { get; set; }
}

public sealed record WipeResult(IReadOnlyList<string> Failed);

/// <summary>Removes all local data through a helper process, so that nothing is in use meanwhile.</summary>
public static class DataWipe
{
    public const string Argument = "--wipe-data";

    private static readonly string[] OwnDataEntries =
        ["settings.json", "modes.json", "history.db", "history.db-wal", "history.db-shm", "audio", "logs", "speakers", "models", "updates", "local-ai", "Lizenzhinweise.txt"];

    private static readonly string[] OwnLocalAiEntries = ["runtime", "models", "installed.json"];

    public static WipePlan CreatePlan(string dataDir, string localAiRoot)
    {
        var plan = new WipePlan();
        // The portable data folder is the EXE's folder, and an overridden one is the user's choice.
        if (IsSameFolder(dataDir, AppPaths.ExeDirectory) || Environment.GetEnvironmentVariable(AppPaths.DataDirEnvVar) is { Length: > 0 })
            plan.SharedDataDirectory = dataDir;
        else
            plan.Directories.Add(dataDir);
        if (!IsInside(localAiRoot, dataDir))
        {
            if (Environment.GetEnvironmentVariable(Services.LocalAiLayout.RootEnvVar) is { Length: > 0 })
                plan.SharedLocalAiDirectory = localAiRoot;
            else
                plan.Directories.Add(localAiRoot);
        }
        return plan;
    }

    /// <summary>Writes the plan to the temp folder, outside the data it deletes.</summary>
    public static string WritePlan(WipePlan plan)
    {
        var path = Path.Combine(Path.GetTempPath(), $"speaklord-wipe-{Guid.NewGuid():N}.json");
        File.WriteAllText(path, JsonSerializer.Serialize(plan));
        return path;
    }

    public static void Launch(string planFile)
    {
        var exe = AppPaths.ExecutablePath ?? throw new InvalidOperationException("Die Programmdatei ist unbekannt.");
        Process.Start(new ProcessStartInfo(exe) { ArgumentList = { Argument, planFile }, UseShellExecute = false })?.Dispose();
    }

    /// <summary>Null when the file is missing or unreadable.</summary>
    public static WipePlan? ReadPlan(string planFile)
    {
        try { return JsonSerializer.Deserialize<WipePlan>(File.ReadAllText(planFile)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    public static WipeResult Run(WipePlan plan)
    {
        try
        {
            using var owner = Process.GetProcessById(plan.ProcessId);
            owner.WaitForExit(TimeSpan.FromSeconds(30));
        }
        catch (ArgumentException)
        {
            // Already gone.
        }

        var failed = new List<string>();
        var targets = plan.Directories
            .Concat(Entries(plan.SharedDataDirectory, OwnDataEntries))
            .Concat(Entries(plan.SharedLocalAiDirectory, OwnLocalAiEntries))
            .Concat(plan.Files);
        foreach (var path in targets)
        {
            try
            {
                if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
                else if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add(path);
            }
        }
        PruneEmptyParents(plan.Files);
        return new WipeResult(failed);
    }

    /// <summary>Removes the folders of these files (and the folder above) once they are empty.</summary>
    public static void PruneEmptyParents(IEnumerable<string> files)
    {
        foreach (var file in files)
        {
            var dir = Path.GetDirectoryName(file);
            for (int level = 0; level < 2 && dir is not null; level++, dir = Path.GetDirectoryName(dir))
            {
                try
                {
                    if (!Directory.Exists(dir) || Directory.EnumerateFileSystemEntries(dir).Any()) break;
                    Directory.Delete(dir);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    break;
                }
            }
        }
    }

    private static IEnumerable<string> Entries(string? folder, string[] names)
        => folder is null ? [] : names.Select(n => Path.Combine(folder, n))
            .Concat(Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*.defekt") : []);

    private static bool IsSameFolder(string a, string b)
        => string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase);

    private static bool IsInside(string path, string folder)
        => Path.GetFullPath(path).StartsWith(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
}
