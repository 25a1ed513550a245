using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Data.Sqlite;
using SpeakLord.Infrastructure;

namespace SpeakLord.Speakers;

/// <summary>
/// Speicher der erkannten Sprecher in eigenen Tabellen der Verlaufsdatenbank
/// (siehe <see cref="AppPaths.HistoryDb"/>). Jeder Schreibvorgang ist über <c>_gate</c>
/// geschützt, damit die vergleichende Erkennung und das manuelle Zusammenführen einander nie in die Quere kommen.
/// </summary>
public sealed class SpeakerProfileStore
{
    /// <summary>Obergrenze für das Gewicht (Sekunden Sprache) eines Sprechers.</summary>
    private const double MaxWeight = 600;

    private readonly string _connectionString;

    /// <remarks>Ein einziger gesperrter Abschnitt je Prozess: die vergleichende Erkennung, das manuelle
    /// Zusammenführen und das Aufräumen greifen sonst gleichzeitig zu.</remarks>
    private readonly object _gate = new();

    public SpeakerProfileStore() : this(AppPaths.HistoryDb) { }

    /// <param name="dbPath">Pfad der Datenbankdatei.</param>
    public SpeakerProfileStore(string dbPath)
    {
        // ReadWriteCreate creates the database file if it does not exist yet.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadWriteCreate }.ToString();
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = """
            CREATE TABLE IF NOT EXISTS speaker_profiles (
                id            INTEGER PRIMARY KEY AUTOINCREMENT,
                name          TEXT    NOT NULL DEFAULT '',
                is_named      INTEGER NOT NULL DEFAULT 0,
                embedding     BLOB    NOT NULL,
                weight        REAL    NOT NULL DEFAULT 0,
                created_at    TEXT    NOT NULL,
                last_seen_at  TEXT    NOT NULL,
                session_count INTEGER NOT NULL DEFAULT 0,
                sample_text   TEXT    NOT NULL DEFAULT ''
            );
            CREATE TABLE IF NOT EXISTS session_speakers (
                session_id     INTEGER NOT NULL,
                profile_id     INTEGER NOT NULL,
                speech_seconds REAL    NOT NULL DEFAULT 0,
                PRIMARY KEY (session_id, profile_id)
            );
            """;
        cmd.ExecuteNonQuery();
        // Vorhandene Verläufe weiterverwenden: die Spalten kamen erst später dazu.
        EnsureColumn(conn, "session_speakers", "clip_start", "REAL");
        EnsureColumn(conn, "session_speakers", "clip_end", "REAL");
    }

    private static void EnsureColumn(SqliteConnection connection, string table, string column, string type)
    {
        using var info = connection.CreateCommand();
        // Der Tabellen- und der Spaltenname stammen nicht von außen; als SQL-Parameter dürfen sie nicht stehen.
        info.CommandText = $"SELECT COUNT(*) FROM pragma_table_info('{table}') WHERE name = '{column}';";
        // The count is 0 when the column is absent. The null fallback treats an empty result the
        // same way.
        if (Convert.ToInt64(info.ExecuteScalar() ?? 0L) > 0)
        {
            return;
        }
        using var add = connection.CreateCommand();
        add.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {type};";
        add.ExecuteNonQuery();
    }

    /// <summary>Wird nach jeder Änderung ausgelöst — die Übersicht lädt sich dann neu.</summary>
    public event System.Action? Changed;

    /// <summary>Ordner der Hörproben, eine WAV-Datei je Sprecher.</summary>
    public static string ClipDirectory
    {
        get
        {
            var dir = Path.Combine(AppPaths.DataDir, "speakers");
            // CreateDirectory does nothing if the folder exists, so every caller gets an existing
            // path.
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>Pfad der Hörprobe eines Sprechers.</summary>
    public static string ClipPath(long profileId) => Path.Combine(ClipDirectory, $"sprecher_{profileId}.wav");

    private SqliteConnection Open()
    {
        var conn = new SqliteConnection(_connectionString);
        conn.Open();
        return conn;
    }

    /// <summary>Alle Sprecher — zuerst die unbenannten, jeweils die zuletzt gehörten vorn.</summary>
    public List<SpeakerProfile> GetAll()
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT id, name, is_named, embedding, weight, created_at, last_seen_at, session_count, sample_text FROM speaker_profiles ORDER BY is_named ASC, last_seen_at DESC;";
        var list = new List<SpeakerProfile>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            list.Add(new SpeakerProfile
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                IsNamed = reader.GetInt64(2) != 0,
                Embedding = FromBlob((byte[])reader[3]),
                Weight = reader.GetDouble(4),
                CreatedAt = ParseDate(reader.GetString(5)),
                LastSeenAt = ParseDate(reader.GetString(6)),
                SessionCount = reader.GetInt32(7),
                SampleText = reader.GetString(8),
            });
        }
        return list;
    }

    /// <summary>Liefert einen Sprecher anhand seiner Kennung, sonst <c>null</c>.</summary>
    public SpeakerProfile? Get(long id) => GetAll().FirstOrDefault(p => p.Id == id);

    /// <summary>Sitzungen, in denen dieser Sprecher auftritt.</summary>
    public List<long> GetSessionIds(long profileId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT session_id FROM session_speakers WHERE profile_id = $id;";
        cmd.Parameters.AddWithValue("$id", profileId);
        var list = new List<long>();
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(reader.GetInt64(0));
        return list;
    }

    /// <summary>Die im Dialog vorkommenden Sprecher einer Sitzung, die meistredende zuerst. Trägt die Zuordnung
    /// noch den Abschnitt, in dem sich der Sprecher zuletzt gemeldet hat, steht er mit dabei (sonst <c>null</c>).</summary>
    public List<SessionSpeaker> GetSessionSpeakers(long sessionId)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT profile_id, speech_seconds, clip_start, clip_end FROM session_speakers WHERE session_id = $id ORDER BY speech_seconds DESC;";
        cmd.Parameters.AddWithValue("$id", sessionId);
        var links = new List<(long Profile, double Seconds, double? Start, double? End)>();
        using (var reader = cmd.ExecuteReader())
        {
            while (reader.Read())
            {
                links.Add((reader.GetInt64(0), reader.GetDouble(1),
                    reader.IsDBNull(2) ? null : reader.GetDouble(2),
                    reader.IsDBNull(3) ? null : reader.GetDouble(3)));
            }
        }
        if (links.Count == 0) return new List<SessionSpeaker>();

        var profiles = GetAll().ToDictionary(p => p.Id);
        // Links whose profile no longer exists are dropped silently.
        return links.Where(link => profiles.ContainsKey(link.Profile))
                    .Select(link => new SessionSpeaker(profiles[link.Profile], link.Seconds,
                        link.Start is { } s && link.End is { } e && e > s ? (s, e) : null))
                    .ToList();
    }

    /// <summary>Löst alle Zuordnungen einer Sitzung und entfernt danach die Sprecher, die verwaist und unbenannt sind.</summary>
    public void ClearSession(long sessionId) => DeleteIfOrphaned(UnlinkSession(sessionId));

    /// <summary>Löst alle Zuordnungen einer Sitzung und gibt die bisher zugeordneten Sprecher zurück, ohne
    /// verwaiste selbst zu löschen.</summary>
    public List<long> UnlinkSession(long sessionId)
    {
        // Only links whose profile still exists are collected, because GetSessionSpeakers drops
        // the rest. These ids are read before the lock is taken.
        var linkedIds = GetSessionSpeakers(sessionId).Select(s => s.Profile.Id).ToList();
        if (linkedIds.Count == 0) return linkedIds;

        lock (_gate)
        {
            using var conn = Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM session_speakers WHERE session_id = $id;";
                cmd.Parameters.AddWithValue("$id", sessionId);
                cmd.ExecuteNonQuery();
            }
            // Die Zählung stimmt nach der Löschung der Verweise.
            foreach (var id in linkedIds)
            {
                using var cmd = conn.CreateCommand();
                // The count is recounted from the remaining links, so a profile still used by
                // other sessions keeps a correct non-zero count.
                cmd.CommandText = "UPDATE speaker_profiles SET session_count = (SELECT COUNT(*) FROM session_speakers WHERE profile_id = $p) WHERE id = $p;";
                cmd.Parameters.AddWithValue("$p", id);
                cmd.ExecuteNonQuery();
            }
        }
        Changed?.Invoke();
        return linkedIds;
    }

    /// <summary>Entfernt die genannten Sprecher, sofern keine Unterhaltung sie mehr nennt und sie nicht benannt sind.</summary>
    public void DeleteIfOrphaned(IEnumerable<long> profileIds)
    {
        var ids = profileIds.ToHashSet();
        if (ids.Count == 0) return;
        // Named profiles and profiles still linked to a session are kept. Ids that match no
        // profile are ignored.
        foreach (var p in GetAll().Where(p => ids.Contains(p.Id) && !p.IsNamed && p.SessionCount == 0))
        {
            // Each Delete takes the lock on its own and raises Changed once per removed profile.
            Delete(p.Id);
        }
    }

    /// <summary>Legt einen neuen Sprecher mit automatisch vergebenem Namen an.</summary>
    public SpeakerProfile Create(float[] embedding)
    {
        var profile = new SpeakerProfile
        {
            Embedding = SpeakerEmbedder.Normalize(embedding),
            Weight = 0,
        };
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = """
                INSERT INTO speaker_profiles (name, is_named, embedding, weight, created_at, last_seen_at)
                VALUES ('', 0, $embedding, $weight, $now, $now);
                SELECT last_insert_rowid();
                """;
            cmd.Parameters.AddWithValue("$embedding", ToBlob(profile.Embedding));
            cmd.Parameters.AddWithValue("$weight", profile.Weight);
            cmd.Parameters.AddWithValue("$now", FormatDate(profile.CreatedAt));
            // The insert and last_insert_rowid run in one command on the same connection, so the
            // id belongs to this row. The name is written afterwards because it is built from that
            // id.
            profile.Id = (long)(cmd.ExecuteScalar() ?? 0L);
            profile.Name = SpeakerProfile.AutoName(profile.Id);
            using var rename = conn.CreateCommand();
            rename.CommandText = "UPDATE speaker_profiles SET name = $name WHERE id = $id;";
            rename.Parameters.AddWithValue("$name", profile.Name);
            rename.Parameters.AddWithValue("$id", profile.Id);
            rename.ExecuteNonQuery();
        }
        Changed?.Invoke();
        return profile;
    }

    /// <summary>Legt einen neuen Sprecher an; die Sprechzeit bleibt dabei unberücksichtigt.</summary>
    public SpeakerProfile Create(float[] embedding, double speechSeconds) => Create(embedding);

    /// <summary>Bucht eine Hörprobe in einen bestehenden Sprecher und ordnet ihn einer Unterhaltung zu. Steht
    /// <paramref name="embeddingWeight"/> auf 0, fließt die Probe nicht in den Schwerpunkt ein.</summary>
    public void RecordSession(SpeakerProfile profile, long sessionId, float[]? embedding, double speechSeconds, string sampleText, (double Start, double End)? clip = null, double embeddingWeight = 1)
    {
        // A missing fingerprint, or one of a different length, leaves the fingerprint and weight
        // untouched. The session link, sample text and last-seen time are still written.
        if (embedding != null && embedding.Length == profile.Embedding.Length)
        {
            // Each recording counts for at most 120 seconds, scaled by the weight clamped to [0,
            // 1]. For example, 300 s of speech at weight 0.5 adds 60.
            var seconds = Math.Min(speechSeconds, 120) * Math.Clamp(embeddingWeight, 0, 1);
            // This skips the mix when both weights are zero, since the sum would be a zero vector.
            // A fresh profile has weight 0, so its first recording replaces the fingerprint
            // entirely.
            if (profile.Weight + seconds > 0)
            {
                var mixed = new float[embedding.Length];
                for (var i = 0; i < mixed.Length; i++)
                {
                    // This is a weighted sum using seconds of speech as weights. For example, 600
                    // stored against 120 new gives the new sample about 17% of the result before
                    // normalising.
                    mixed[i] = (float)((profile.Embedding[i] * profile.Weight) + (embedding[i] * seconds));
                }
                profile.Embedding = SpeakerEmbedder.Normalize(mixed);
                // The cap keeps a long-known voice adaptable. Above 600 s, new speech still shifts
                // the centre instead of vanishing in the total.
                profile.Weight = Math.Min(profile.Weight + seconds, MaxWeight);
            }
        }
        profile.LastSeenAt = DateTime.Now;
        if (!string.IsNullOrWhiteSpace(sampleText))
        {
            profile.SampleText = sampleText;
        }

        lock (_gate)
        {
            using var conn = Open();
            using (var link = conn.CreateCommand())
            {
                // The WHERE EXISTS inserts no link if the profile was deleted or merged away
                // meanwhile, and the UPDATE below then matches no row. REPLACE overwrites seconds
                // and clip for a session already linked.
                link.CommandText = "INSERT OR REPLACE INTO session_speakers (session_id, profile_id, speech_seconds, clip_start, clip_end) SELECT $s, $p, $sec, $start, $end WHERE EXISTS (SELECT 1 FROM speaker_profiles WHERE id = $p);";
                link.Parameters.AddWithValue("$s", sessionId);
                link.Parameters.AddWithValue("$p", profile.Id);
                link.Parameters.AddWithValue("$sec", speechSeconds);
                link.Parameters.AddWithValue("$start", clip is { } c ? c.Start : DBNull.Value);
                link.Parameters.AddWithValue("$end", clip is { } e ? e.End : DBNull.Value);
                link.ExecuteNonQuery();
            }
            // Die Sitzungszahl wird aus den Zuordnungen neu gezählt.
            using (var count = conn.CreateCommand())
            {
                // The count is recomputed rather than incremented, so recording the same session
                // twice does not count it twice.
                count.CommandText = "SELECT COUNT(*) FROM session_speakers WHERE profile_id = $p;";
                count.Parameters.AddWithValue("$p", profile.Id);
                profile.SessionCount = Convert.ToInt32(count.ExecuteScalar() ?? 0);
            }
            using var update = conn.CreateCommand();
            update.CommandText = """
                UPDATE speaker_profiles SET embedding = $embedding, weight = $weight, last_seen_at = $seen,
                    session_count = $count, sample_text = $sample WHERE id = $id;
                """;
            update.Parameters.AddWithValue("$embedding", ToBlob(profile.Embedding));
            update.Parameters.AddWithValue("$weight", profile.Weight);
            update.Parameters.AddWithValue("$seen", FormatDate(profile.LastSeenAt));
            update.Parameters.AddWithValue("$count", profile.SessionCount);
            update.Parameters.AddWithValue("$sample", profile.SampleText);
            update.Parameters.AddWithValue("$id", profile.Id);
            update.ExecuteNonQuery();
        }
        Changed?.Invoke();
    }

    /// <summary>Gibt einem Sprecher einen eigenen Namen.</summary>
    public void Rename(long id, string name)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE speaker_profiles SET name = $name, is_named = 1 WHERE id = $id;";
            cmd.Parameters.AddWithValue("$name", name);
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        // A named voice keeps its stored clip.
        Changed?.Invoke();
    }

    /// <summary>Führt zwei Sprecher zusammen — etwa, wenn eine Stimme doppelt erkannt wurde. Die
    /// Zuordnung bleibt, nur der Verweis wandert; der entfernte Sprecher wird gelöscht.</summary>
    public void Merge(long fromId, long intoId)
    {
        // Merging a profile into itself would delete its links and the profile itself.
        if (fromId == intoId) return;
        var all = GetAll();
        var from = all.FirstOrDefault(p => p.Id == fromId);
        var into = all.FirstOrDefault(p => p.Id == intoId);
        if (from is null || into is null) return;

        // Schwerpunkt beider Sprecher, gewichtet nach ihrer bisherigen Sprechzeit (mindestens 1).
        var mixed = new float[into.Embedding.Length];
        for (var i = 0; i < mixed.Length; i++)
        {
            // Each weight is floored at 1 so a profile with weight 0 still contributes. Into
            // weight 300 with from weight 0 mixes 300:1.
            mixed[i] = (float)((into.Embedding[i] * Math.Max(into.Weight, 1d)) + (from.Embedding[i] * Math.Max(from.Weight, 1d)));
        }

        lock (_gate)
        {
            using var conn = Open();
            // Moving the links, deleting the old profile and updating the target must succeed or
            // fail together. Otherwise links could point at a deleted profile.
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Die Zuordnung bleibt erhalten — nur der Verweis wandert. Sitzungen, in denen beide auftreten,
            // fassen sie zusammen: die Sprechzeit addiert sich, der durchgehende Abschnitt stammt aus der, die ihn nennt.
            cmd.CommandText = """
                INSERT INTO session_speakers (session_id, profile_id, speech_seconds, clip_start, clip_end)
                    SELECT session_id, $into, speech_seconds, clip_start, clip_end
                      FROM session_speakers WHERE profile_id = $from
                    ON CONFLICT (session_id, profile_id) DO UPDATE SET
                        speech_seconds = speech_seconds + excluded.speech_seconds,
                        clip_start = COALESCE(clip_start, excluded.clip_start),
                        clip_end = COALESCE(clip_end, excluded.clip_end);
                DELETE FROM session_speakers WHERE profile_id = $from;
                DELETE FROM speaker_profiles WHERE id = $from;
                UPDATE speaker_profiles SET embedding = $embedding, weight = $weight,
                    session_count = (SELECT COUNT(*) FROM session_speakers WHERE profile_id = $into)
                    WHERE id = $into;
                """;
            // The WHERE in the SELECT lets SQLite read ON CONFLICT as an upsert clause, not as a
            // join condition. On conflict, the target's existing clip bounds win through COALESCE.
            cmd.Parameters.AddWithValue("$from", fromId);
            cmd.Parameters.AddWithValue("$into", intoId);
            cmd.Parameters.AddWithValue("$embedding", ToBlob(SpeakerEmbedder.Normalize(mixed)));
            // The combined weight is capped like in RecordSession. Two 400 s profiles give 600.
            cmd.Parameters.AddWithValue("$weight", Math.Min(into.Weight + from.Weight, MaxWeight));
            cmd.ExecuteNonQuery();
            tx.Commit();
        }
        // Der Zielsprecher behält seine Hörprobe; die des entfernten wird gelöscht.
        DeleteClip(fromId);
        Changed?.Invoke();
    }

    /// <summary>Löscht einen Sprecher samt seiner Zuordnungen und seiner Hörprobe.</summary>
    public void Delete(long id)
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM session_speakers WHERE profile_id = $id; DELETE FROM speaker_profiles WHERE id = $id;";
            cmd.Parameters.AddWithValue("$id", id);
            cmd.ExecuteNonQuery();
        }
        DeleteClip(id);
        Changed?.Invoke();
    }

    /// <summary>Löscht alle Sprecher.</summary>
    public void DeleteAll()
    {
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM session_speakers; DELETE FROM speaker_profiles;";
            cmd.ExecuteNonQuery();
        }
        try
        {
            // Only files matching the clip naming pattern are removed; other files in the folder
            // stay.
            foreach (var file in Directory.EnumerateFiles(ClipDirectory, "sprecher_*.wav"))
            {
                File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            // The database is already emptied at this point, so a locked file only leaves an
            // orphaned WAV behind.
            Log.Warn("Hörproben konnten nicht vollständig gelöscht werden.", ex);
        }
        Changed?.Invoke();
    }

    /// <summary>Räumt Sprecher ohne Unterhaltung und ohne eigenen Namen weg, die vor mehr als zwölf Stunden angelegt wurden.</summary>
    public void RemoveOrphans()
    {
        List<long> orphans;
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Only unnamed profiles without any session count as orphans.
            cmd.CommandText = "SELECT id FROM speaker_profiles WHERE is_named = 0 AND session_count = 0 AND created_at < $limit;";
            // Created_at is compared as round-trip text, which puts the year first. The 12-hour
            // margin leaves a profile that was created but not yet linked time to get its first
            // session.
            cmd.Parameters.AddWithValue("$limit", FormatDate(DateTime.Now.AddHours(-12)));
            orphans = new List<long>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                orphans.Add(reader.GetInt64(0));
            }
        }
        // Deleting happens after the lock is released, because Delete takes the lock itself and
        // also removes the clip file.
        foreach (var id in orphans)
        {
            Delete(id);
        }
    }

    /// <summary>Löscht die Hörproben unbenannter Sprecher, die zuletzt vor <paramref name="before"/> gehört wurden.
    /// Die Sprecher selbst bleiben. Gibt die Zahl der gelöschten Proben zurück.</summary>
    public int DeleteStaleClips(DateTime before) => DeleteStaleClips(before, ClipDirectory);

    /// <summary>Wie <see cref="DeleteStaleClips(DateTime)"/>, mit eigenem Ordner der Hörproben.</summary>
    internal int DeleteStaleClips(DateTime before, string clipDirectory)
    {
        List<long> stale;
        lock (_gate)
        {
            using var conn = Open();
            using var cmd = conn.CreateCommand();
            // Named voices keep their clip regardless of age.
            cmd.CommandText = "SELECT id FROM speaker_profiles WHERE is_named = 0 AND last_seen_at < $limit;";
            cmd.Parameters.AddWithValue("$limit", FormatDate(before));
            stale = new List<long>();
            using var reader = cmd.ExecuteReader();
            while (reader.Read()) stale.Add(reader.GetInt64(0));
        }
        var removed = 0;
        foreach (var id in stale)
        {
            var file = Path.Combine(clipDirectory, $"sprecher_{id}.wav");
            // Missing files are skipped and not counted in the returned number.
            if (!File.Exists(file)) continue;
            try { File.Delete(file); removed++; }
            catch (Exception ex) { Log.Warn("Hörprobe konnte nicht gelöscht werden.", ex); }
        }
        // Changed is raised only if at least one file was actually removed.
        if (removed > 0) Changed?.Invoke();
        return removed;
    }

    private static void DeleteClip(long id)
    {
        // File.Delete does not throw for a missing file, so this only logs failures such as a
        // locked or inaccessible file.
        try { File.Delete(ClipPath(id)); }
        catch (Exception ex) { Log.Warn("Hörprobe konnte nicht gelöscht werden.", ex); }
    }

    /// <summary>
    /// The floats are stored as their raw bytes in machine byte order, 4 bytes per value.
    /// </summary>
    private static byte[] ToBlob(float[] values) => MemoryMarshal.AsBytes(values.AsSpan()).ToArray();
    /// <summary>
    /// Cast yields blob length divided by 4 floats, so trailing bytes beyond a multiple of 4 are
    /// dropped.
    /// </summary>
    private static float[] FromBlob(byte[] blob) => MemoryMarshal.Cast<byte, float>(blob).ToArray();
    private static string FormatDate(DateTime value) => value.ToString("o", CultureInfo.InvariantCulture);
    /// <summary>
    /// RoundtripKind restores the DateTimeKind that the "o" format wrote out.
    /// </summary>
    private static DateTime ParseDate(string value) => DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}
