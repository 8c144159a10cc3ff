/*
 * Validates outgoing chat text, merges chat snapshots into a bounded per-room history, and picks
 * at most one scheduled message per tick. ChatHistory resets when the session id changes, and it
 * drops duplicate ids and rooms that the snapshot no longer lists. ChatScheduler fires a plan when
 * a tick crosses the plan's slot in Turkish time, and it saves the attempted plan-day key to disk
 * before any send.
 */
using System.Text.Json;

namespace Wellatra.Core;

public static class ChatText
{
	public static void Validate(string text)
	{
		// Control characters include line breaks, and a slash that follows leading spaces still
		// counts as a chat command.
		if (string.IsNullOrWhiteSpace(text) || text.Length > 200 || text.Any(char.IsControl) || text.TrimStart().StartsWith('/'))
			throw new ArgumentException("Mesaj 1–200 karakter olmalı; satır sonu ve sohbet komutu içermemeli.");
	}
}

public sealed class ChatHistory
{
	private readonly Dictionary<string, List<ChatMessage>> _rooms = new(StringComparer.Ordinal);
	private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
	public string SessionId { get; private set; } = "";

	public void Apply(ChatSnapshot snapshot)
	{
		// Ids are deduplicated only within one session; a new session id drops all rooms and seen
		// ids.
		if (snapshot.SessionId != SessionId) { _rooms.Clear(); _seen.Clear(); SessionId = snapshot.SessionId; }
		foreach (var message in snapshot.Messages)
		{
			if (!_seen.Add(message.Id)) continue;
			if (!_rooms.TryGetValue(message.RoomPath, out var room)) _rooms[message.RoomPath] = room = [];
			room.Add(message);
			// Sorting by At keeps each room oldest-first, so trimming above 500 drops the oldest
			// message and forgets its id.
			room.Sort((a, b) => a.At.CompareTo(b.At));
			while (room.Count > 500) { _seen.Remove(room[0].Id); room.RemoveAt(0); }
		}

		// ToArray copies the keys because rooms are removed inside the loop.
		foreach (var path in _rooms.Keys.Where(path => !snapshot.Rooms.Any(room => room.Path == path)).ToArray())
		{
			foreach (var message in _rooms[path]) _seen.Remove(message.Id);
			_rooms.Remove(path);
		}
	}

	public IReadOnlyList<ChatMessage> InRoom(string path) => _rooms.TryGetValue(path, out var room) ? room : [];
}

/// <summary>
/// Zamanlı sohbet denetleyicisi. Planlar Türkiye saatine göre değerlendirilir;
/// her plan günde en fazla bir kez denenir ve denenen planlar durum dosyasında
/// saklanır.
/// </summary>
public sealed class ChatScheduler
{
	private readonly HashSet<string> _attempted = new(StringComparer.Ordinal);
	private readonly string? _statePath;
	private DateTimeOffset? _previous;
	private DateTimeOffset? _lastAttemptAt;

	public ChatScheduler(string? statePath = null)
	{
		_statePath = statePath;
		if (statePath != null && File.Exists(statePath))
			foreach (var key in JsonSerializer.Deserialize<List<string>>(File.ReadAllText(statePath)) ?? [])
				_attempted.Add(key);
	}

	/// <summary>
	/// Her tikte bir kez çağrılır. İlk tik, geriye giden saat veya önceki tikten
	/// 5 saniyeden uzun bir boşluk hiçbir gönderi döndürmez.
	/// </summary>
	public ChatSendRequest? Tick(DateTimeOffset now, bool running, ChatSnapshot chat, ChatConfig config, Action<string>? notice = null)
	{
		var previous = _previous;
		_previous = now;

		// _previous is already updated, so a rejected tick still becomes the baseline for the next
		// tick.
		if (previous is null || now <= previous || now - previous > TimeSpan.FromSeconds(5)) return null;
		var zone = TimeZoneInfo.FindSystemTimeZoneById(OperatingSystem.IsWindows() ? "Turkey Standard Time" : "Europe/Istanbul");
		var turkey = TimeZoneInfo.ConvertTime(now, zone);
		ChatSendRequest? request = null;

		foreach (var schedule in config.Schedules.Where(s => s.Enabled))
		{
			var today = turkey.ToString("yyyy-MM-dd");
			if (!schedule.Daily && schedule.Date != today) continue;
			var slot = new DateTimeOffset(turkey.Year, turkey.Month, turkey.Day, TimeOnly.ParseExact(schedule.Time, "HH:mm").Hour,
				TimeOnly.ParseExact(schedule.Time, "HH:mm").Minute, 0, turkey.Offset);

			// Fires only on the tick that crosses the slot: for 12:00, a previous tick at 11:59:58
			// with now at 12:00:01 passes, and now at exactly 12:00 also fires.
			if (previous is not { } prevTick || prevTick >= slot || now < slot) continue;
			var key = $"{schedule.Id}:{today}";
			// The plan-day key is taken before the readiness checks, so a plan skipped below is
			// not retried that day.
			if (!_attempted.Add(key)) continue;
			// Tekrar koruması temel veridir: kaydedilemiyorsa gönderim de atılmaz.
			try { Save(); }
			catch (Exception error) when (error is IOException or UnauthorizedAccessException) { notice?.Invoke("Sohbet gönderimi atlandı: tekrar koruması kaydedilemedi."); continue; }
			// The snapshot must be at most 3 seconds old and must list the plan's room as
			// sendable.
			if (!running || !config.ScheduledSending || !chat.CanSend || now - chat.ReceivedAt > TimeSpan.FromSeconds(3) || !chat.Rooms.Any(r => r.Path == schedule.RoomPath && r.CanSend))
			{
				notice?.Invoke("Zamanlı sohbet atlandı: otomasyon veya kanal hazır değil.");
				continue;
			}
			// Bir tikte en fazla bir gönderi döner; gönderimler arasında en az 30 saniye
			// olmalı. Atlanan plan aynı gün yeniden denenmez.
			if (request is not null || (_lastAttemptAt is { } last && now - last < TimeSpan.FromSeconds(30))) { notice?.Invoke("Zamanlı sohbet atlandı: gönderimler arasında 30 saniye gerekli."); continue; }
			_lastAttemptAt = now;
			request = new ChatSendRequest(chat.SessionId, schedule.RoomPath, schedule.Text);
		}

		return request;
	}

	private void Save()
	{
		if (_statePath is null) return;
		Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_statePath))!);
		var payload = _attempted.OrderByDescending(key => key[(key.LastIndexOf(':') + 1)..], StringComparer.Ordinal).Take(5000).ToArray();
		// The temp file is written first and then moved over the state file, so a failed write
		// leaves the old file intact.
		var temp = _statePath + ".tmp";
		File.WriteAllText(temp, JsonSerializer.Serialize(payload));
		File.Move(temp, _statePath, overwrite: true);
	}
}
