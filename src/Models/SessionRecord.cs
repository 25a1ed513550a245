using SpeakLord.Infrastructure;

namespace SpeakLord.Models;

/// <summary>One history entry: a dictation, an edit, a meeting or an import.</summary>
public sealed class SessionRecord
{
    /// <summary>The prefix of <see cref="AudioSource"/> for an imported file.</summary>
    public const string ImportPrefix = "Datei: ";

    /// <summary>0 until the entry is saved.</summary>
    public long Id { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.Now;
    public string ModeId { get; set; } = string.Empty;
    public string ModeName { get; set; } = string.Empty;
    /// <summary>One of <see cref="Workflows"/>.</summary>
    public string Workflow { get; set; } = Workflows.Dictation;
    public string AudioSource { get; set; } = string.Empty;
    public double DurationSeconds { get; set; }
    public string SttProvider { get; set; } = string.Empty;
    public string SttModel { get; set; } = string.Empty;
    /// <summary>Empty when no LLM step ran.</summary>
    public string LlmProvider { get; set; } = string.Empty;
    public string LlmModel { get; set; } = string.Empty;
    public string RawTranscript { get; set => field = value ?? string.Empty; } = string.Empty;
    public string ResultText { get; set => field = value ?? string.Empty; } = string.Empty;
    /// <summary>The selected text an edit started from.</summary>
    public string? OriginalText { get; set; }
    public string? AudioPath { get; set; }
    public string? MarkdownPath { get; set; }
    /// <summary>One of <see cref="SessionStatus"/>.</summary>
    public string Status { get; set; } = SessionStatus.Ok;
    public string? ErrorMessage { get; set; }
    /// <summary>In order; the first decides the Markdown folder. Null: not loaded, left as stored.</summary>
    public IReadOnlyList<string>? Tags { get; set; }

    public bool IsFailed => Status == SessionStatus.Failed;
    public bool IsImported => AudioSource.StartsWith(ImportPrefix, StringComparison.Ordinal);
    public string ImportFileName => IsImported ? AudioSource[ImportPrefix.Length..] : AudioSource;
    public string MainTag => Tags is { Count: > 0 } tags ? tags[0] : string.Empty;

    public string CreatedLabel => CreatedAt.ToString("dd.MM.yyyy HH:mm");
    public string DurationLabel => TextUtil.FormatDuration(TimeSpan.FromSeconds(DurationSeconds));
    public string WorkflowLabel => Workflow switch
    {
        Workflows.Meeting => "Meeting",
        Workflows.Edit => "Edit",
        _ => "Diktat",
    };
}
