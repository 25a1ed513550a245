using System.Media;
using SpeakLord.Infrastructure;

namespace SpeakLord.Services;

/// <summary>
/// Akustische Rückmeldung ohne Assets: Die Töne werden zur Laufzeit als
/// WAV-Datenströme erzeugt (sanfte Sinusglocke mit Ein-/Ausblendung) und mit
/// SoundPlayer (WinMM, kein zusätzliches Paket) abgespielt.
/// </summary>
public sealed class ChimeService : IDisposable
{
    private const int SampleRate = 44_100;

    // Dauer des Start-Tons (0,07 s + 0,10 s)
    public static TimeSpan StartChimeDuration => TimeSpan.FromMilliseconds(170);

    private readonly StorageService _storage;
    private readonly SoundPlayer _start;
    private readonly SoundPlayer _stop;
    private readonly SoundPlayer _error;
    private readonly SoundPlayer _done;
    private SoundPlayer[]? _thumps;

    public ChimeService(StorageService storage)
    {
        _storage = storage;
        // Each pair is (Hz, seconds). 0.07 + 0.10 s must stay equal to StartChimeDuration.
        _start = Create(new (double, double)[] { (660, 0.07), (990, 0.10) }, 0.16);   // steigend = los
        _stop = Create(new (double, double)[] { (880, 0.07), (587, 0.10) }, 0.16);    // fallend = halt
        _error = Create(new (double, double)[] { (330, 0.10), (262, 0.14) }, 0.18);   // dumpf fallend
        _done = Create(DoneNotes, 0.11);              // C6 E6 G6 glitzernd = Ergebnis fertig
    }

    /// <summary>Tonfolge des Fertig-Tons.</summary>
    internal static readonly (double Frequency, double Seconds)[] DoneNotes =
        { (1046.50, 0.06), (1318.50, 0.06), (1568.00, 0.14) };

    public void PlayStart() => Play(_start);
    public void PlayStop() => Play(_stop);
    public void PlayError() => Play(_error);
    public void PlayDone() => Play(_done);

    /// <summary>Vorschau aus den Einstellungen – spielt auch bei abgeschalteten Tönen.</summary>
    public void Preview(ChimeCue cue) => Play(cue switch
    {
        ChimeCue.Start => _start,
        ChimeCue.Stop => _stop,
        _ => _done,
    }, preview: true);

    /// <summary>
    /// A preview plays even when sounds are switched off in the settings.
    /// </summary>
    internal static bool ShouldPlay(bool playSounds, bool preview) => playSounds || preview;

    /// <summary>
    /// Mic Drop: tiefer, gedämpfter Plop je Einschlag. Die vier Lautstärken
    /// werden erst beim ersten Einschlag erzeugt.
    /// </summary>
    public void PlayMicDropThump(int impact)
    {
        _thumps ??= new[] { 0.55, 0.30, 0.16, 0.08 }.Select(volume => Create(BuildThump(volume))).ToArray();
        // Impact 1 uses the loudest thump (0.55). Impacts of 4 and above use the quietest, and
        // values of 0 or below use the loudest.
        Play(_thumps[Math.Clamp(impact - 1, 0, _thumps.Length - 1)]);
    }

    private void Play(SoundPlayer player, bool preview = false)
    {
        if (!ShouldPlay(_storage.Settings.Audio.PlaySounds, preview)) return;
        // Playback errors are only logged, so a missing sound never interrupts the caller.
        try { player.Play(); }
        catch (Exception ex) { Log.Warn("Chime konnte nicht abgespielt werden.", ex); }
    }

    // --- Synthese ---

    private static SoundPlayer Create((double Frequency, double Seconds)[] notes, double volume) =>
        Create(BuildWav(notes, volume));

    // Der MemoryStream wird nicht entsorgt: der SoundPlayer liest aus ihm.
    private static SoundPlayer Create(byte[] wav)
    {
        var player = new SoundPlayer(new MemoryStream(wav));
        // A failed preload is ignored. The next Play tries again and logs its own error.
        try { player.Load(); } catch { }
        return player;
    }

    /// <summary>
    /// Ein Mic-Drop-Einschlag: 52+130·e^(-30t) Hz, ~0,26 s, leicht
    /// gedämpft. Deterministisch – jeder Einschlag klingt gleich, nur lauter.
    /// </summary>
    internal static byte[] BuildThump(double volume)
    {
        // 0.26 s × 44,100 Hz.
        const int samples = 11_466; // 0,26 s
        var values = new List<short>(samples);
        // The fixed seed gives identical noise on every build.
        var random = new Random(7);
        double phase = 0;
        for (var i = 0; i < samples; i++)
        {
            var t = i / (double)SampleRate;
            var frequency = 52 + 130 * Math.Exp(-t * 30);
            phase += 2 * Math.PI * frequency / SampleRate;
            var body = Math.Sin(phase) * Math.Exp(-t * 15);
            var noise = (random.NextDouble() * 2 - 1) * Math.Exp(-t * 320) * 0.5;
            // 882 samples are 20 ms at 44.1 kHz.
            var fade = Math.Min(1, (samples - i) / 882.0); // 20 ms Ausklang am Schwanz
            var sample = Math.Clamp((body + noise) * volume * fade, -1, 1);
            values.Add((short)(sample * short.MaxValue));
        }
        return ToWav(values);
    }

    internal static byte[] BuildWav((double Frequency, double Seconds)[] notes, double volume)
    {
        var values = new List<short>();
        foreach (var (frequency, seconds) in notes)
        {
            var count = (int)(SampleRate * seconds);
            // The attack lasts 6 ms (264 samples). The quadratic release covers the last 55 % of
            // each note, for example 1,697 of 3,087 samples at 0.07 s.
            var attack = Math.Max(1, (int)(SampleRate * 0.006));
            var release = Math.Max(1, (int)(count * 0.55));
            for (var i = 0; i < count; i++)
            {
                double envelope = 1;
                if (i < attack) envelope = i / (double)attack;
                var tail = count - i;
                if (tail < release)
                {
                    var r = tail / (double)release;
                    envelope *= r * r;
                }

                var t = i / (double)SampleRate;
                // Grundton + leichte Oberton-Schicht für den Glockencharakter
                var sample = (Math.Sin(2 * Math.PI * frequency * t) * 0.85 +
                              Math.Sin(2 * Math.PI * frequency * 2 * t) * 0.15) * envelope * volume;
                // The weights 0.85 + 0.15 peak at 1, so any volume up to 1 stays within short
                // range.
                values.Add((short)(sample * short.MaxValue));
            }
        }

        return ToWav(values);
    }

    private static byte[] ToWav(List<short> samples)
    {
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream, System.Text.Encoding.ASCII, leaveOpen: true);
        var dataSize = samples.Count * 2;
        w.Write("RIFF"u8);
        // The RIFF size excludes its own 8-byte header: 44 − 8 = 36 plus the data.
        w.Write(36 + dataSize);
        w.Write("WAVE"u8);
        w.Write("fmt "u8);
        w.Write(16);
        w.Write((short)1);          // PCM
        w.Write((short)1);          // Mono
        w.Write(SampleRate);
        w.Write(SampleRate * 2);    // Bytes/s
        w.Write((short)2);          // Block align
        w.Write((short)16);         // Bits
        w.Write("data"u8);
        w.Write(dataSize);
        foreach (var sample in samples) w.Write(sample);
        return stream.ToArray();
    }

    public void Dispose()
    {
        _start.Dispose();
        _stop.Dispose();
        _error.Dispose();
        _done.Dispose();
        if (_thumps is not null) foreach (var player in _thumps) player.Dispose();
    }
}
