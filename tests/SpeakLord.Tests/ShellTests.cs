/*
 * Covers the pieces around the main window. IpcService passes commands from a second instance to
 * the running one over its server. DataWipe writes a plan, reads it back and deletes what the plan
 * lists. ThemeService.ResolveLight and EasterEgg are small pure helpers. The wipe test builds a
 * data folder, a local-ai folder and an export folder under one temp root and then checks what is
 * left. It uses the true command and /proc/self/cmdline, so it assumes a Unix-like system.
 */
using System.Diagnostics;
using SpeakLord.Infrastructure;
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Tests;

public class ShellTests
{
    [Fact]
    public async Task Ipc_hands_whole_commands_to_the_running_instance_until_disposed()
    {
        var received = new List<string>();
        // With RunContinuationsAsynchronously, TrySetResult does not run the awaiting test inline
        // inside the handler while the lock is held.
        var second = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var ipc = new IpcService();
        ipc.CommandReceived += command =>
        {
            // The lock guards the list because the handler may be raised on a server thread while
            // the test reads it.
            lock (received)
            {
                received.Add(command);
                if (received.Count == 2) second.TrySetResult(true);
            }
        };
        ipc.StartServer();

        // The path holds spaces and dots, and the handler must receive it whole, exactly as sent.
        string import = "import|" + Path.Combine(Path.GetTempPath(), "Mein Meeting", "Aufnahme vom 3. Mai.m4a");
        Assert.True(IpcService.Send(import, timeoutMs: 2000));
        // The server keeps listening after the first command.
        Assert.True(IpcService.Send("settings:3", timeoutMs: 2000));
        await second.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal([import, "settings:3"], received);

        ipc.Dispose();
        // After Dispose no server listens, so Send gives up within its 300 ms timeout and returns
        // false.
        Assert.False(IpcService.Send("toggle", timeoutMs: 300));
    }

    [Fact]
    public void DataWipe_removes_the_planned_data_keeps_foreign_files_and_reports_what_stayed()
    {
        string root = TestEnvironment.NewFolder();
        // SPEAKLORD_DATA_DIR is set for the test run, so CreatePlan treats the data folder as shared.
        string dataDir = Directory.CreateDirectory(Path.Combine(root, "data")).FullName;
        File.WriteAllText(Path.Combine(dataDir, "settings.json"), "{}");
        File.WriteAllText(Path.Combine(dataDir, "history.db"), "db");
        File.WriteAllText(Path.Combine(dataDir, "settings.json.20250101-120000.defekt"), "{");
        Directory.CreateDirectory(Path.Combine(dataDir, "audio"));
        File.WriteAllText(Path.Combine(dataDir, "audio", "rec_1.wav"), "wav");
        string foreign = Path.Combine(dataDir, "Notizen.txt");
        File.WriteAllText(foreign, "not SpeakLord's");

        string localAi = Path.Combine(root, "local-ai");
        Directory.CreateDirectory(Path.Combine(localAi, "runtime", "llama"));
        File.WriteAllText(Path.Combine(localAi, "runtime", "llama", "llama-server.exe"), "exe");

        string exportDir = Path.Combine(root, "export");
        string markdown = Path.Combine(exportDir, "Kunde A", "Protokoll.md");
        Directory.CreateDirectory(Path.GetDirectoryName(markdown)!);
        File.WriteAllText(markdown, "# Protokoll");
        // A file that nobody may delete, root included.
        const string undeletable = "/proc/self/cmdline";

        WipePlan plan = DataWipe.CreatePlan(dataDir, localAi);
        // The plan names an instance that has already exited, so Run finds no running writer to
        // wait for.
        plan.ProcessId = EndedProcessId();
        plan.Files = [markdown, undeletable];
        string planFile = DataWipe.WritePlan(plan);
        // The plan file must lie outside the data folder, because the wipe empties that folder.
        Assert.False(planFile.StartsWith(dataDir, StringComparison.Ordinal));

        WipeResult result = DataWipe.Run(DataWipe.ReadPlan(planFile)!);

        // Only the file the program did not create survives; settings, history, the .defekt backup
        // and the audio folder are gone.
        Assert.Equal([foreign], Directory.GetFileSystemEntries(dataDir));
        Assert.False(Directory.Exists(localAi));
        Assert.False(File.Exists(markdown));
        // The emptied tag folder and the export folder above it are pruned.
        Assert.False(Directory.Exists(exportDir));
        // A failed deletion does not stop the run: it is listed in result.Failed while the other
        // entries are still removed.
        Assert.Equal([undeletable], result.Failed);

        File.Delete(planFile);
        // ReadPlan returns null for a plan file that no longer exists.
        Assert.Null(DataWipe.ReadPlan(planFile));
    }

    [Fact]
    public void Theme_follows_the_choice_and_the_mic_drop_fires_on_the_phrase_and_on_quick_clicks()
    {
        Assert.Equal((true, false, true, false),
            (ThemeService.ResolveLight(AppTheme.Light, false), ThemeService.ResolveLight(AppTheme.Dark, true),
             ThemeService.ResolveLight(AppTheme.System, true), ThemeService.ResolveLight(AppTheme.System, false)));

        Assert.True(EasterEgg.IsMicDrop(" Mic-Drop! "));
        Assert.False(EasterEgg.IsMicDrop("Und dann kam der Mic Drop."));

        // The settings window's logo: five clicks, each within 450 ms of the one before.
        var start = new DateTime(2026, 12, 14, 12, 0, 0, DateTimeKind.Utc);
        var quick = new EasterEgg.ClickCounter(5, TimeSpan.FromMilliseconds(450));
        // Clicks come 400 ms apart, each within the 450 ms window, so the fifth click completes
        // the count and only it returns true.
        Assert.Equal([false, false, false, false, true], Enumerable.Range(0, 5).Select(i => quick.Push(start.AddMilliseconds(400 * i))));
        var paused = new EasterEgg.ClickCounter(5, TimeSpan.FromMilliseconds(450));
        // The 2200 ms gap after the third click exceeds 450 ms, so the run is broken and no five
        // quick clicks in a row ever occur.
        Assert.DoesNotContain(true, new[] { 0, 400, 800, 3000, 3400 }.Select(ms => paused.Push(start.AddMilliseconds(ms))).ToList());
    }

    /// <summary>The instance that wrote the plan has ended by the time the helper runs.</summary>
    private static int EndedProcessId()
    {
        // UseShellExecute false starts the true command directly; it exits at once, and its id
        // stays readable after the wait.
        using var process = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false })!;
        process.WaitForExit();
        return process.Id;
    }
}
