using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;
using SpeakLord.Infrastructure;
using SpeakLord.Models;

namespace SpeakLord.Services;

/// <summary>
/// The history: one row per session in the history database (<see cref="AppPaths.HistoryDb"/>,
/// which also holds the speaker tables), its tags in order in <c>session_tags</c>. Dates are
/// round-trip text, as in <c>SpeakerProfileStore</c>. Tags compare by <see cref="SessionTags.Key"/>.
/// </summary>
public sealed class HistoryStore
{
    /// <summary>What deleting an entry needs to know about it.</summary>
    public sealed record DeletionCandidate(long Id, string? AudioPath, string? MarkdownPath, IReadOnlyList<string> Tags);

    private const string Columns = "id, created_at, mode_id, mode_name, workflow, audio_source, duration_seconds, stt_provider, " +
                                   "stt_model, llm_provider, llm_model, raw_transcript, result_text, original_text, audio_path, " +
                                   "markdown_path, status, error_message";

    private readonly string _connectionString;

    public HistoryStore() : this(AppPaths.HistoryDb) { }

    public HistoryStore(string dbPath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadWriteCreate }.ToString();
        using var conn = Open();
        Execute(conn, """
            CREATE TABLE IF NOT EXISTS sessions (
                id               INTEGER PRIMARY KEY AUTOINCREMENT,
                created_at       TEXT    NOT NULL,
                mode_id          TEXT    NOT NULL DEFAULT '',
                mode_name        TEXT    NOT NULL DEFAULT '',
                workflow         TEXT    NOT NULL DEFAULT '',
                audio_source     TEXT    NOT NULL DEFAULT '',
                duration_seconds REAL    NOT NULL DEFAULT 0,
                stt_provider     TEXT    NOT NULL DEFAULT '',
                stt_model        TEXT    NOT NULL DEFAULT '',
                llm_provider     TEXT    NOT NULL DEFAULT '',
                llm_model        TEXT    NOT NULL DEFAULT '',
                raw_transcript   TEXT    NOT NULL DEFAULT '',
                result_text      TEXT    NOT NULL DEFAULT '',
                original_text    TEXT,
                audio_path       TEXT,
                markdown_path    TEXT,
                status           TEXT    NOT NULL DEFAULT 'ok',
                error_message    TEXT
            );
            CREATE TABLE IF NOT EXISTS session_tags (
                session_id INTEGER NOT NULL,
                position   INTEGER NOT NULL,
                tag        TEXT    NOT NULL,
                PRIMARY KEY (session_id, position)
            );
            """);
    }

    /// <summary>Raised after every write, possibly on a worker thread.</summary>
    public event Action? Changed;

    public SessionRecord? Get(long id)
        => Query($"SELECT {Columns} FROM sessions WHERE id = @id", ("@id", id)).FirstOrDefault();

    /// <summary>Inserts a new entry (and sets its <c>Id</c>) or updates every column of an existing one.
    /// Tags are written in order; null tags leave the stored ones of an existing entry as they are.</summary>
    public void Save(SessionRecord r)
    {
        using (var conn = Open())
        using (var tx = conn.BeginTransaction())
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = r.Id == 0
                ? """
                  INSERT INTO sessions (created_at, mode_id, mode_name, workflow, audio_source, duration_seconds, stt_provider,
                      stt_model, llm_provider, llm_model, raw_transcript, result_text, original_text, audio_path, markdown_path,
                      status, error_message)
                  VALUES (@created, @modeId, @modeName, @workflow, @source, @duration, @sttProvider, @sttModel, @llmProvider,
                      @llmModel, @raw, @result, @original, @audio, @markdown, @status, @error);
                  SELECT last_insert_rowid();
                  """
                : """
                  UPDATE sessions SET created_at = @created, mode_id = @modeId, mode_name = @modeName, workflow = @workflow,
                      audio_source = @source, duration_seconds = @duration, stt_provider = @sttProvider, stt_model = @sttModel,
                      llm_provider = @llmProvider, llm_model = @llmModel, raw_transcript = @raw, result_text = @result,
                      original_text = @original, audio_path = @audio, markdown_path = @markdown, status = @status,
                      error_message = @error
                  WHERE id = @id;
                  SELECT @id;
                  """;
            Bind(cmd, ("@id", r.Id), ("@created", r.CreatedAt.ToString("o", CultureInfo.InvariantCulture)),
                ("@modeId", r.ModeId), ("@modeName", r.ModeName), ("@workflow", r.Workflow), ("@source", r.AudioSource),
                ("@duration", r.DurationSeconds), ("@sttProvider", r.SttProvider), ("@sttModel", r.SttModel),
                ("@llmProvider", r.LlmProvider), ("@llmModel", r.LlmModel), ("@raw", r.RawTranscript), ("@result", r.ResultText),
                ("@original", r.OriginalText), ("@audio", r.AudioPath), ("@markdown", r.MarkdownPath), ("@status", r.Status),
                ("@error", r.ErrorMessage));
            r.Id = Convert.ToInt64(cmd.ExecuteScalar());
            if (r.Tags is not null) WriteTags(conn, r.Id, r.Tags);
            tx.Commit();
        }
        Changed?.Invoke();
    }

    public void Delete(long id) => DeleteMany([id]);

    public void DeleteMany(IEnumerable<long> ids)
    {
        using (var conn = Open())
        using (var tx = conn.BeginTransaction())
        {
            foreach (var id in ids)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM sessions WHERE id = @id; DELETE FROM session_tags WHERE session_id = @id;";
                Bind(cmd, ("@id", id));
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }
        Changed?.Invoke();
    }

    /// <summary>Newest first. The text matches case-insensitively in the texts, mode, source and tags;
    /// an entry must carry every tag given; <paramref name="untagged"/> finds entries without tags instead.</summary>
    public List<SessionRecord> Search(string? query, int limit, string? workflow, IReadOnlyCollection<string> tags, bool untagged)
    {
        var (where, args) = Filter(query, workflow, tags, untagged);
        return Query($"SELECT {Columns} FROM sessions s WHERE {where} ORDER BY created_at DESC, id DESC LIMIT {limit}", args);
    }

    /// <summary>The same filter as <see cref="Search"/>, without a limit.</summary>
    public List<DeletionCandidate> FindForDeletion(string? query, string? workflow, IReadOnlyCollection<string> tags, bool untagged)
    {
        var (where, args) = Filter(query, workflow, tags, untagged);
        return Query($"SELECT {Columns} FROM sessions s WHERE {where} ORDER BY created_at DESC, id DESC", args)
            .Select(r => new DeletionCandidate(r.Id, r.AudioPath, r.MarkdownPath, r.Tags ?? []))
            .ToList();
    }

    public int CountMatching(string? query, string? workflow, IReadOnlyCollection<string> tags, bool untagged)
    {
        var (where, args) = Filter(query, workflow, tags, untagged);
        return Convert.ToInt32(Scalar($"SELECT COUNT(*) FROM sessions s WHERE {where}", args));
    }

    public int CountUntagged()
        => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM sessions s WHERE NOT EXISTS (SELECT 1 FROM session_tags t WHERE t.session_id = s.id)"));

    /// <summary>Each tag once (by key, in its most used spelling) with the number of entries carrying it.</summary>
    public IReadOnlyList<(string Tag, int Count)> GetTagCounts()
        => AllTags().GroupBy(t => SessionTags.Key(t.Tag))
            .Select(g => (Tag: g.GroupBy(t => t.Tag).OrderByDescending(s => s.Count()).First().Key, Count: g.Select(t => t.Id).Distinct().Count()))
            .OrderByDescending(t => t.Count).ThenBy(t => t.Tag, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    public IEnumerable<long> SessionsWithTag(string tag)
        => AllTags().Where(t => SessionTags.Key(t.Tag) == SessionTags.Key(tag)).Select(t => t.Id).Distinct().ToList();

    /// <summary>Renames the tag in place (keeping its position); an entry that already has the new tag keeps it once.
    /// Returns the changed entries.</summary>
    public List<long> RenameTag(string oldTag, string newTag)
        => ChangeTag(oldTag, tags => SessionTags.CleanList(tags.Select(t => SessionTags.Key(t) == SessionTags.Key(oldTag) ? newTag : t)));

    /// <summary>Removes the tag from every entry; the entries stay. Returns the changed entries.</summary>
    public List<long> DeleteTag(string tag)
        => ChangeTag(tag, tags => tags.Where(t => SessionTags.Key(t) != SessionTags.Key(tag)).ToList());

    public void SetTags(long id, IEnumerable<string> tags)
    {
        using (var conn = Open())
        using (var tx = conn.BeginTransaction())
        {
            WriteTags(conn, id, tags.ToList());
            tx.Commit();
        }
        Changed?.Invoke();
    }

    /// <summary>Imported entries, newest first.</summary>
    public IEnumerable<SessionRecord> GetImported(int limit)
        => Query($"SELECT {Columns} FROM sessions WHERE audio_source LIKE @prefix ORDER BY created_at DESC, id DESC LIMIT {limit}",
            ("@prefix", SessionRecord.ImportPrefix + "%"));

    /// <summary>Finished entries older than the cutoff that still keep their recording.</summary>
    public IEnumerable<SessionRecord> GetKeptAudioOlderThan(DateTime cutoff) => AudioOlderThan(SessionStatus.Ok, cutoff);

    /// <summary>Failed entries older than the cutoff that still keep their recording.</summary>
    public IEnumerable<SessionRecord> GetUnprocessedAudioOlderThan(DateTime cutoff) => AudioOlderThan(SessionStatus.Failed, cutoff);

    /// <summary>Points recordings at <paramref name="audioDir"/> where the data folder moved and the file is there.</summary>
    public int RelocateAudioPaths(string audioDir)
    {
        var moved = Query($"SELECT {Columns} FROM sessions WHERE audio_path IS NOT NULL")
            .Select(r => (r.Id, Path: Path.Combine(audioDir, Path.GetFileName(r.AudioPath!)), Old: r.AudioPath!))
            .Where(r => !string.Equals(Path.GetDirectoryName(r.Old), Path.GetFullPath(audioDir).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase) && File.Exists(r.Path))
            .ToList();
        if (moved.Count == 0) return 0;
        using (var conn = Open())
        {
            foreach (var (id, path, _) in moved)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE sessions SET audio_path = @path WHERE id = @id";
                Bind(cmd, ("@path", path), ("@id", id));
                cmd.ExecuteNonQuery();
            }
        }
        Changed?.Invoke();
        return moved.Count;
    }

    public IEnumerable<string> GetReferencedAudioPaths()
        => Column("SELECT audio_path FROM sessions WHERE audio_path IS NOT NULL AND audio_path <> ''");

    public IEnumerable<string> GetMarkdownPaths()
        => Column("SELECT markdown_path FROM sessions WHERE markdown_path IS NOT NULL AND markdown_path <> ''");

    /// <summary>The result of the newest finished entry that has one.</summary>
    public string? GetLatestResultText()
        => Scalar("SELECT result_text FROM sessions WHERE status = @ok AND TRIM(result_text) <> '' ORDER BY created_at DESC, id DESC LIMIT 1",
            ("@ok", SessionStatus.Ok)) as string;

    private IEnumerable<SessionRecord> AudioOlderThan(string status, DateTime cutoff)
        => Query($"SELECT {Columns} FROM sessions WHERE status = @status AND audio_path IS NOT NULL AND created_at < @cutoff",
            ("@status", status), ("@cutoff", cutoff.ToString("o", CultureInfo.InvariantCulture)));

    private List<long> ChangeTag(string tag, Func<IReadOnlyList<string>, List<string>> change)
    {
        var ids = SessionsWithTag(tag).ToList();
        using (var conn = Open())
        using (var tx = conn.BeginTransaction())
        {
            foreach (var id in ids)
                WriteTags(conn, id, change(ReadTags(conn, id)));
            tx.Commit();
        }
        Changed?.Invoke();
        return ids;
    }

    private static (string Where, (string, object?)[] Args) Filter(string? query, string? workflow, IReadOnlyCollection<string> tags, bool untagged)
    {
        var where = new List<string> { "1 = 1" };
        var args = new List<(string, object?)>();
        if (!string.IsNullOrWhiteSpace(query))
        {
            where.Add("""
                (instr(fold(result_text), @q) > 0 OR instr(fold(raw_transcript), @q) > 0 OR instr(fold(COALESCE(original_text, '')), @q) > 0
                 OR instr(fold(mode_name), @q) > 0 OR instr(fold(audio_source), @q) > 0
                 OR EXISTS (SELECT 1 FROM session_tags t WHERE t.session_id = s.id AND instr(fold(t.tag), @q) > 0))
                """);
            args.Add(("@q", query.Trim().ToLowerInvariant()));
        }
        if (!string.IsNullOrEmpty(workflow))
        {
            where.Add("workflow = @workflow");
            args.Add(("@workflow", workflow));
        }
        if (untagged)
            where.Add("NOT EXISTS (SELECT 1 FROM session_tags t WHERE t.session_id = s.id)");
        else
            foreach (var (tag, i) in tags.Select((t, i) => (t, i)))
            {
                where.Add($"EXISTS (SELECT 1 FROM session_tags t WHERE t.session_id = s.id AND fold(t.tag) = @tag{i})");
                args.Add(($"@tag{i}", SessionTags.Key(tag)));
            }
        return (string.Join(" AND ", where), args.ToArray());
    }

    private List<(long Id, string Tag)> AllTags()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT session_id, tag FROM session_tags";
        using var reader = cmd.ExecuteReader();
        var list = new List<(long, string)>();
        while (reader.Read()) list.Add((reader.GetInt64(0), reader.GetString(1)));
        return list;
    }

    private static List<string> ReadTags(SqliteConnection conn, long id)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT tag FROM session_tags WHERE session_id = @id ORDER BY position";
        Bind(cmd, ("@id", id));
        using var reader = cmd.ExecuteReader();
        var tags = new List<string>();
        while (reader.Read()) tags.Add(reader.GetString(0));
        return tags;
    }

    private static void WriteTags(SqliteConnection conn, long id, IEnumerable<string> tags)
    {
        using var delete = conn.CreateCommand();
        delete.CommandText = "DELETE FROM session_tags WHERE session_id = @id";
        Bind(delete, ("@id", id));
        delete.ExecuteNonQuery();
        foreach (var (tag, position) in SessionTags.CleanList(tags).Select((t, i) => (t, i)))
        {
            using var insert = conn.CreateCommand();
            insert.CommandText = "INSERT INTO session_tags (session_id, position, tag) VALUES (@id, @position, @tag)";
            Bind(insert, ("@id", id), ("@position", position), ("@tag", tag));
            insert.ExecuteNonQuery();
        }
    }

    private List<SessionRecord> Query(string sql, params (string, object?)[] args)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        Bind(cmd, args);
        var records = new List<SessionRecord>();
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
                records.Add(new SessionRecord
                {
                    Id = reader.GetInt64(0),
                    CreatedAt = DateTime.Parse(reader.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                    ModeId = reader.GetString(2),
                    ModeName = reader.GetString(3),
                    Workflow = reader.GetString(4),
                    AudioSource = reader.GetString(5),
                    DurationSeconds = reader.GetDouble(6),
                    SttProvider = reader.GetString(7),
                    SttModel = reader.GetString(8),
                    LlmProvider = reader.GetString(9),
                    LlmModel = reader.GetString(10),
                    RawTranscript = reader.GetString(11),
                    ResultText = reader.GetString(12),
                    OriginalText = reader.IsDBNull(13) ? null : reader.GetString(13),
                    AudioPath = reader.IsDBNull(14) ? null : reader.GetString(14),
                    MarkdownPath = reader.IsDBNull(15) ? null : reader.GetString(15),
                    Status = reader.GetString(16),
                    ErrorMessage = reader.IsDBNull(17) ? null : reader.GetString(17),
                });
        foreach (var record in records)
            record.Tags = ReadTags(conn, record.Id);
        return records;
    }

    private List<string> Column(string sql)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = cmd.ExecuteReader();
        var values = new List<string>();
        while (reader.Read()) values.Add(reader.GetString(0));
        return values;
    }

    private object? Scalar(string sql, params (string, object?)[] args)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        Bind(cmd, args);
        return cmd.ExecuteScalar();
    }

    private static void Execute(SqliteConnection conn, string sql)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    private static void Bind(SqliteCommand cmd, params (string Name, object? Value)[] args)
    {
        foreach (var (name, value) in args)
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
    }

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        // Case folding that knows more than ASCII, for the search.
        conn.CreateFunction("fold", (string? text) => text?.ToLowerInvariant());
        return conn;
    }
}
