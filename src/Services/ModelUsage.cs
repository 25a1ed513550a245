namespace SpeakLord.Services;

/// <summary>
/// Collects the models that actually answered during one operation, so the
/// result view and the Markdown note can say which model produced the text —
/// especially when a pricier built-in fallback took over.
/// </summary>
public sealed class ModelUsage
{
    private readonly List<string> _models = new();

    /// <summary>The models used so far, in first-use order (server-corrected names).</summary>
    public IReadOnlyList<string> Models
    {
        // Returns a copy taken under the lock, so callers can enumerate while other threads keep
        // adding.
        get { lock (_models) return _models.ToList(); }
    }

    public void Add(string model)
    {
        lock (_models)
        {
            // Case-insensitive, so the first spelling a model was recorded under is the one kept.
            if (!_models.Contains(model, StringComparer.OrdinalIgnoreCase))
                _models.Add(model);
        }
    }

    /// <summary>True when any recorded model differs from the configured one.</summary>
    public bool UsedFallback(string configured)
        => Models.Any(m => !m.Equals(configured.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The model string to report — fallback names carry an "(instead of …)" marker.</summary>
    public string Describe(string configured)
    {
        configured = configured.Trim();
        var models = Models;
        // With no models recorded this also returns the configured name.
        if (!models.Any(m => !m.Equals(configured, StringComparison.OrdinalIgnoreCase))) return configured;
        // A single substitute reads "other (statt configured)"; several models are joined with " +
        // ", including the configured one only if it answered.
        if (models.Count == 1) return $"{models[0]} (statt {configured})";
        return string.Join(" + ", models);
    }
}
