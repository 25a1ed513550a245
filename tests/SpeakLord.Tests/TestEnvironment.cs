using System.Runtime.CompilerServices;
using SpeakLord.Infrastructure;

namespace SpeakLord.Tests;

/// <summary>Points the program's data folder at a fresh temporary folder for the whole test run.</summary>
internal static class TestEnvironment
{
    public static string DataDir { get; } = Path.Combine(Path.GetTempPath(), "speaklord-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable(AppPaths.DataDirEnvVar, DataDir);

    /// <summary>A new empty folder below the test data folder.</summary>
    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(DataDir, Guid.NewGuid().ToString("N"))).FullName;
}
