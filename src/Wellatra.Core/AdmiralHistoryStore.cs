/*
 * Records each native boss-ship announcement once, under a key hashed from its sequence, type, map
 * and time. Observe then links current-run entries to one visible ship and, later, to a verified
 * sinking with the same session, entity and instance. LoadAsync merges saved entries with what is
 * in memory. Loaded entries never join _currentObservations, so they are never linked or marked
 * sunk again. Every change bumps _revision, and SaveAsync writes a snapshot only when that differs
 * from _savedRevision.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Wellatra.Core;

/// <summary>Account/server-scoped local admiral history.</summary>
public sealed class AdmiralHistoryStore
{
    public static readonly TimeSpan Retention = TimeSpan.FromDays(7);
    public const int MaximumEntries = 2_000;
    private sealed record HistoryFile(
        int SchemaVersion,
        string PlayerId,
        string ServerId,
        IReadOnlyList<AdmiralHistoryEntry> Entries);

    /// <summary>
    /// Guards _entries, _currentObservations and both revision counters; every reader and writer of
    /// them takes this lock.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Lets only one SaveAsync run at a time, so two saves never overlap.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    private readonly List<AdmiralHistoryEntry> _entries = [];
    /// <summary>
    /// Holds only keys recorded by Observe in this run; only those entries can be linked to a ship
    /// or a sinking.
    /// </summary>
    private readonly HashSet<string> _currentObservations = [];
    private long _revision;
    private long _savedRevision;
    public string PlayerId { get; }
    public string ServerId { get; }
    public string FilePath { get; }
    /// <summary>
    /// Returns a copy sorted newest first, so callers can enumerate it without holding the lock.
    /// </summary>
    public IReadOnlyList<AdmiralHistoryEntry> Entries { get { lock (_gate) return [.. _entries.OrderByDescending(e => e.AnnouncedAt)]; } }
    public bool Dirty { get { lock (_gate) return _revision != _savedRevision; } }

    public AdmiralHistoryStore(string profilePath, string playerId, string serverId)
    {
        if (string.IsNullOrWhiteSpace(playerId) || string.IsNullOrWhiteSpace(serverId)) throw new ArgumentException("History requires account and server identity.");
        PlayerId = playerId; ServerId = serverId;
        // The 0x1F separator keeps ("ab","c") and ("a","bc") apart, and the lowercase hex digest
        // gives a 64-character file name free of path characters.
        var safeIdentity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(playerId + "\u001f" + serverId))).ToLowerInvariant();
        FilePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(profilePath))!, "admiral-history", safeIdentity + ".json");
    }

    public async Task LoadAsync(DateTimeOffset now, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(FilePath)) return;
        await using var stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        // Rejects files over 8 MiB before any JSON is parsed.
        if (stream.Length > 8 * 1024 * 1024) throw new InvalidDataException("Admiral history exceeds bounded file size.");
        var file = await JsonSerializer.DeserializeAsync<HistoryFile>(stream, Wire.Json, cancellationToken);
        // A wrong schema or a file belonging to another account or server throws rather than
        // loading silently.
        if (file is null || file.SchemaVersion != 1 || file.PlayerId != PlayerId || file.ServerId != ServerId) throw new InvalidDataException("Admiral history identity/schema mismatch.");
        lock (_gate)
        {
            var clean = _savedRevision == _revision;
            var existing = _entries.Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
            // Entries are filtered one by one, and keys already in memory are skipped. Take limits
            // how many pass the filter before deduplication. ObservedAt is cleared on every loaded
            // entry.
            foreach (var entry in file.Entries.Where(e => e.PlayerId == PlayerId && e.ServerId == ServerId && e.TypeId > 0 && e.MapId > 0 && e.AnnouncedAt <= now && e.AnnouncedAt >= now - Retention).Take(MaximumEntries)) if (existing.Add(entry.Key)) _entries.Add(entry with { ObservedAt = null });
            // Trim may bump _revision, but copying it to _savedRevision afterwards leaves a store
            // that was clean before the load clean after it; unsaved entries stay dirty.
            Trim(now); if (clean) _savedRevision = _revision;
        }
    }

    /// <summary>Observes only exact native typed-name announcements and native entity visibility.</summary>
    public bool Observe(GameSnapshot snapshot, DateTimeOffset now)
    {
        // Accepts only snapshots for this account and server that are not future-dated and at most
        // 3 seconds old.
        if (!snapshot.Ready || !snapshot.Connected || snapshot.PlayerId != PlayerId || snapshot.ServerId != ServerId || snapshot.ReceivedAt > now || now - snapshot.ReceivedAt > TimeSpan.FromSeconds(3)) return false;
        lock (_gate)
        {
            var before = _revision; Trim(now);
            var knownObservations = _entries.Select(e => e.Key).ToHashSet(StringComparer.Ordinal);
            foreach (var announcement in snapshot.HuntAnnouncements.Where(a =>
                         a.Source == "Native" && a.PlayerId == PlayerId && a.ServerId == ServerId && a.TypeId > 0 && a.MapId > 0 && a.ReceivedAt <= now && a.ReceivedAt >= now - Retention)
                     .OrderByDescending(a => a.ReceivedAt).Take(MaximumEntries))
            {
                // A repeated announcement in later snapshots hashes to the same id and is skipped;
                // the O format keeps the time's offset and full precision.
                var observationId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{announcement.Sequence}|{announcement.TypeId}|{announcement.MapId}|{announcement.ReceivedAt:O}"))).ToLowerInvariant();
                if (!knownObservations.Add(observationId)) continue;
                // Falls back to the catalog name when the announcement carries an empty name.
                _entries.Add(new(observationId, announcement.TypeId, announcement.MapId, announcement.ReceivedAt,
                    announcement.Name.Length > 0 ? announcement.Name : GameCatalog.Name("npc", announcement.TypeId), PlayerId, ServerId,
                    announcement.Sequence, snapshot.SessionId, announcement.EntityId, announcement.InstanceId, null, null, null));
                _currentObservations.Add(observationId);
                _revision++;
            }
            for (var i = 0; i < _entries.Count; i++)
            {
                var entry = _entries[i];
                // Links only a live, not yet observed current-run entry on the player's current
                // map, announced no later than the snapshot and within the last 10 minutes.
                if (!_currentObservations.Contains(entry.Key) || entry.DiedAt is not null || entry.ObservedAt is not null || entry.MapId != snapshot.MapId || entry.AnnouncedAt > snapshot.ReceivedAt || now - entry.AnnouncedAt > TimeSpan.FromMinutes(10)) continue;
                var sameTypePending = _entries.Count(e => _currentObservations.Contains(e.Key) && e.DiedAt is null && e.TypeId == entry.TypeId && e.MapId == entry.MapId && now - e.AnnouncedAt <= TimeSpan.FromMinutes(10));
                var matches = snapshot.Npcs.Where(e => e.TypeId == entry.TypeId && e.Visible && e.InstanceId > 0 && e.Id.Length > 0 &&
                                                       (entry.EntityId.Length == 0 || entry.EntityId == e.Id && entry.InstanceId == e.InstanceId)).ToArray();
                // Without an announced EntityId, a link needs exactly one pending entry of that
                // type and map. For example, two pending type-5 entries on map 3 give
                // sameTypePending = 2, and neither is linked.
                if (matches.Length == 1 && (entry.EntityId.Length > 0 || sameTypePending == 1))
                {
                    // Adopts the snapshot's session so a later death can be matched to that
                    // session.
                    _entries[i] = entry with { EntityId = matches[0].Id, InstanceId = matches[0].InstanceId, ObservedAt = snapshot.ReceivedAt, SessionId = snapshot.SessionId };
                    _revision++;
                }
            }
            // Correlate only exact observed-instance identity; never type/map/time alone.
            foreach (var death in snapshot.AdmiralDeaths.Where(d => d.Verified && d.Source == "NativeExplosion" && d.PlayerId == PlayerId && d.ServerId == ServerId && d.EntityId.Length > 0 && d.InstanceId > 0 && d.ReceivedAt <= now).Take(MaximumEntries))
            {
                for (var i = 0; i < _entries.Count; i++)
                {
                    var e = _entries[i];
                    // Every identity field must match, and the death must come at or after the
                    // sighting and strictly after the announcement.
                    if (!_currentObservations.Contains(e.Key) || e.DiedAt is not null || e.ObservedAt is null || e.SessionId != snapshot.SessionId || e.TypeId != death.TypeId || e.MapId != death.MapId ||
                        e.EntityId != death.EntityId || e.InstanceId != death.InstanceId || death.ReceivedAt < e.ObservedAt || death.ReceivedAt <= e.AnnouncedAt) continue;
                    _entries[i] = e with { DiedAt = death.ReceivedAt, DeathSequence = death.Sequence };
                    _revision++;
                }
            }
            // Trims again, because added entries can push the count past MaximumEntries.
            Trim(now);
            // Also reports true when only trimming changed the list.
            return before != _revision;
        }
    }

    private void Trim(DateTimeOffset now)
    {
        // Drops entries older than the retention window as well as future-dated ones.
        var removed = _entries.RemoveAll(e => e.AnnouncedAt < now - Retention || e.AnnouncedAt > now);
        // Sorts newest first and cuts the oldest; for example, 2,005 entries lose the 5 oldest.
        if (_entries.Count > MaximumEntries) { _entries.Sort((a,b) => b.AnnouncedAt.CompareTo(a.AnnouncedAt)); removed += _entries.Count - MaximumEntries; _entries.RemoveRange(MaximumEntries, _entries.Count - MaximumEntries); }
        if (removed > 0)
        {
            // Forgets keys of removed entries so the set stays a subset of _entries.
            _currentObservations.IntersectWith(_entries.Select(e => e.Key));
            _revision++;
        }
    }

    public async Task SaveAsync(CancellationToken cancellationToken = default)
    {
        await _saveGate.WaitAsync(cancellationToken);
        // A unique temp name keeps leftover or concurrent files from colliding with
        // FileMode.CreateNew.
        var temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            long revision;
            HistoryFile file;
            lock (_gate)
            {
                // Nothing has changed; the finally block still releases _saveGate.
                if (_savedRevision == _revision) return;
                revision = _revision;
                // Takes a snapshot under the lock so serialization and disk I/O run without
                // holding _gate.
                file = new(1, PlayerId, ServerId, _entries.OrderByDescending(e => e.AnnouncedAt).Take(MaximumEntries).ToArray());
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            await using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            {
                await JsonSerializer.SerializeAsync(stream, file, Wire.Json, cancellationToken);
                await stream.FlushAsync(cancellationToken);
            }
            // Overwrites the old file only after the new one is fully written.
            File.Move(temp, FilePath, true);
            // Stores the revision that was captured, so changes made during the write keep Dirty
            // true.
            lock (_gate) _savedRevision = revision;
        }
        finally
        {
            // Removes the temp file when serializing, flushing or moving fails or is cancelled.
            if (File.Exists(temp)) File.Delete(temp);
            _saveGate.Release();
        }
    }
}
