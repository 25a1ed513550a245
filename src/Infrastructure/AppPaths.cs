using System.IO;

namespace SpeakLord.Infrastructure;

/// <summary>
/// Where SpeakLord keeps its files. Installed: a folder in the user's profile. Portable (a
/// <c>portable.flag</c> beside the EXE): the data lives beside the EXE. <c>SPEAKLORD_DATA_DIR</c>
/// points the data folder elsewhere (development and tests).
/// </summary>
public static class AppPaths
{
    public const string DataDirEnvVar = "SPEAKLORD_DATA_DIR";

    public static string? ExecutablePath => Environment.ProcessPath;

    public static string ExeDirectory => AppContext.BaseDirectory;

    public static bool IsPortable => File.Exists(Path.Combine(ExeDirectory, "portable.flag"));

    /// <summary>The folder is created on first use.</summary>
    public static string DataDir
    {
        get
        {
            var overridden = Environment.GetEnvironmentVariable(DataDirEnvVar);
            var dir = !string.IsNullOrWhiteSpace(overridden) ? Path.GetFullPath(overridden)
                : IsPortable ? ExeDirectory
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SpeakLord");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static string AudioDir => Directory.CreateDirectory(Path.Combine(DataDir, "audio")).FullName;

    public static string LogDir => Directory.CreateDirectory(Path.Combine(DataDir, "logs")).FullName;

    public static string HistoryDb => Path.Combine(DataDir, "history.db");

    public static string DefaultExportDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "SpeakLord");
}
