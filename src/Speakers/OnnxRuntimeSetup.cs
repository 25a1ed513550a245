/*
 * Performs a one-time, lock-guarded ONNX Runtime setup that turns off telemetry events before
 * sessions are created.
 */
using Microsoft.ML.OnnxRuntime;
using SpeakLord.Infrastructure;

namespace SpeakLord.Speakers;

/// <summary>
/// Disables ONNX Runtime telemetry events once, before the first inference session is created.
/// </summary>
internal static class OnnxRuntimeSetup
{
    private static readonly object Gate = new();
    private static bool _done;
    internal static bool TelemetryDisabled { get; private set; }

    public static void EnsureConfigured()
    {
        lock (Gate)
        {
            if (_done)
            {
                return;
            }

            // Set before the attempt, so a failure is logged once and never retried, and
            // TelemetryDisabled then stays false.
            _done = true;
            try
            {
                OrtEnv.Instance().DisableTelemetryEvents();
                TelemetryDisabled = true;
            }
            catch (Exception ex)
            {
                Log.Warn("ONNX Runtime: Telemetrie ließ sich nicht abschalten.", ex);
            }
        }
    }
}
