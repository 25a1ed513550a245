/*
 * Turns device lines such as "CUDA0: NVIDIA GeForce RTX 4070 (12281 MiB, ...)" into records, and
 * selects one device per LocalAiDeviceMode. Cpu yields null. AnyGpu ranks NVIDIA first and then
 * discrete before integrated. Auto drops integrated devices before preferring NVIDIA, and an empty
 * list gives null, meaning CPU.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SpeakLord.Models;

namespace SpeakLord.Services;

/// <summary>GPU-Geräte aus der Ausgabe von <c>llama-server --list-devices</c>.</summary>
public sealed record LocalAiDevice(string Id, string Name, long MemoryMiB)
{
    /// <summary>iGPU/Software-Geräte, die bei <see cref="LocalAiDeviceMode.Auto"/> nicht genutzt werden.</summary>
    public bool IsIntegrated => IsIntegratedName(Name);

    /// <summary>
    /// Matching is case-insensitive. The name counts as integrated if it contains any fragment, or
    /// equals "Intel(R) Graphics" exactly. "AMD Radeon(TM) Graphics" matches, but "AMD Radeon RX
    /// 7900 XTX" does not.
    /// </summary>
    public static bool IsIntegratedName(string name) =>
        name.Contains("Radeon(TM) Graphics", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Radeon Graphics", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Intel(R) UHD", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Intel(R) Iris", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Intel(R) HD", StringComparison.OrdinalIgnoreCase)
        || name.Equals("Intel(R) Graphics", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Microsoft Basic", StringComparison.OrdinalIgnoreCase)
        || name.Contains("Virtual", StringComparison.OrdinalIgnoreCase);

    /// <summary>NVIDIA wird bei der Geräteauswahl bevorzugt.</summary>
    public bool IsNvidia => Name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);

    public static IReadOnlyList<LocalAiDevice> Parse(string output)
    {
        var devices = new List<LocalAiDevice>();
        // Null output gives an empty list. Trimming each line removes a trailing carriage return,
        // so CRLF output parses too.
        foreach (var raw in (output ?? string.Empty).Split('\n'))
        {
            var line = raw.Trim();
            // For "CUDA0: NVIDIA GeForce RTX 4070 (12281 MiB, 11000 MiB free)" this yields id
            // CUDA0, name "NVIDIA GeForce RTX 4070" and 12281 MiB. Lines without a
            // letters-plus-digits id or a MiB figure are skipped.
            var match = Regex.Match(line, @"^(?<id>[A-Za-z]+\d+):\s*(?<name>.+?)\s*\((?<mem>\d+)\s*MiB");
            if (match.Success)
                devices.Add(new LocalAiDevice(
                    match.Groups["id"].Value,
                    match.Groups["name"].Value,
                    long.Parse(match.Groups["mem"].Value, System.Globalization.CultureInfo.InvariantCulture)));
        }
        return devices;
    }

    /// <summary>Auswahl nach <see cref="LocalAiDeviceMode"/> aus der Erkennungsliste; <c>null</c> = CPU.</summary>
    public static LocalAiDevice? Choose(IReadOnlyList<LocalAiDevice> devices, LocalAiDeviceMode mode) => mode switch
    {
        LocalAiDeviceMode.Cpu => null,
        LocalAiDeviceMode.AnyGpu => devices.OrderByDescending(d => d.IsNvidia).ThenBy(d => d.IsIntegrated).FirstOrDefault(),
        _ => devices.Where(d => !d.IsIntegrated).OrderByDescending(d => d.IsNvidia).FirstOrDefault(),
    };
}
