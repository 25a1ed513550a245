/*
 * Exercises StorageService on fresh folders from TestEnvironment.NewFolder. It covers a round trip
 * through a second instance on the same folder, recovery from an unreadable settings.json, and the
 * fallback when the stored mode id matches no mode.
 */
using SpeakLord.Models;
using SpeakLord.Services;

namespace SpeakLord.Tests;

public class SettingsTests
{
    [Fact]
    public void Settings_and_modes_saved_by_one_store_are_what_the_next_one_loads()
    {
        var dir = TestEnvironment.NewFolder();
        var storage = new StorageService(dir);
        storage.Settings.Hotkey = new HotkeyDefinition { Key = "F9", Ctrl = false, Alt = false };
        storage.Settings.Audio.Source = AudioSourceKind.Combined;
        storage.Settings.ModelFallback = FallbackMode.AnyPrice;
        storage.Modes.Add(new VoiceMode { Id = "brief", Name = "Brief", SystemPrompt = "Schreibe einen Brief." });
        // SaveModes and SetLastMode run before the second store is built, because that store is
        // expected to load what the first one wrote to disk.
        storage.SaveModes();
        storage.SetLastMode("brief");

        var loaded = new StorageService(dir);
        Assert.Null(loaded.LoadWarning);
        Assert.Equal("F9", loaded.Settings.Hotkey.ToString());
        Assert.Equal(AudioSourceKind.Combined, loaded.Settings.Audio.Source);
        Assert.Equal(FallbackMode.AnyPrice, loaded.Settings.ModelFallback);
        Assert.Equal(storage.Modes.Select(m => m.Id), loaded.Modes.Select(m => m.Id));
        Assert.Equal("Schreibe einen Brief.", loaded.GetActiveMode().SystemPrompt);
    }

    [Fact]
    public void A_damaged_settings_file_gives_the_defaults_and_says_so()
    {
        var dir = TestEnvironment.NewFolder();
        // The text is not valid JSON, so loading fails and the store has to fall back to defaults.
        File.WriteAllText(Path.Combine(dir, "settings.json"), "{ kaputt");

        var storage = new StorageService(dir);

        Assert.True(storage.SettingsWereReset);
        Assert.NotNull(storage.LoadWarning);
        Assert.Equal("clean", storage.Settings.LastModeId);
        // The damaged file is kept under a name ending in .defekt instead of being overwritten.
        Assert.Single(Directory.GetFiles(dir, "settings.json.*.defekt"));
        // The defaults hold the modes the program relies on.
        Assert.Contains(storage.Modes, m => m.Name == "Reines Transkript" && !m.UseLlm);
        Assert.Contains(storage.Modes, m => m.MeetingMode && m.IdentifySpeakers);
    }

    [Fact]
    public void An_unknown_mode_id_falls_back_to_the_first_mode()
    {
        var storage = new StorageService(TestEnvironment.NewFolder());
        storage.SetLastMode("gibt-es-nicht");

        Assert.Null(storage.FindMode("gibt-es-nicht"));
        Assert.Null(storage.FindMode(null));
        // When LastModeId matches no mode, GetActiveMode returns the first mode object itself.
        Assert.Same(storage.Modes[0], storage.GetActiveMode());
    }
}
