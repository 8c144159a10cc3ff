/*
 * Tests ChatScheduler, which sends a scheduled text when a tick crosses its slot time. It stores
 * each sent key, made of the schedule Id and the date, in a state file so that a restart does not
 * send again. When not ready it skips with notices, and it spaces out several sends. The tests
 * also cover Validate on plans and texts and ChatHistory's per-room buffer.
 */
using System.Text.Json;
using Wellatra.Core;

namespace Wellatra.Core.Tests;

public sealed class ChatTests : IDisposable
{
    /// <summary>12:00 in Turkey, which is UTC+3 all year.</summary>
    static readonly DateTimeOffset Noon = new(2026, 12, 18, 9, 0, 0, TimeSpan.Zero);
    readonly string _state = Path.Combine(Directory.CreateTempSubdirectory().FullName, "chat.json");

    public void Dispose() => Directory.Delete(Path.GetDirectoryName(_state)!, true);

    /// <summary>
    /// canSend affects only the room, while the snapshot's own CanSend stays true.
    /// </summary>
    static ChatSnapshot Chat(DateTimeOffset at, bool canSend = true) => new()
    {
        SessionId = "o1", CanSend = true, ReceivedAt = at, Rooms = [new("global", "Global", "GLOBAL", canSend)],
    };

    static ChatConfig Config(params string[] texts)
        => new() { ScheduledSending = true, Schedules = [.. texts.Select(t => new ChatSchedule { RoomPath = "global", Time = "12:00", Text = t })] };

    /// <summary>A baseline tick two seconds before noon, then the tick that crosses it.</summary>
    static ChatSendRequest? CrossNoon(ChatScheduler scheduler, ChatConfig config, bool running = true, ChatSnapshot? chat = null, List<string>? notices = null)
    {
        // The tick two seconds before noon sends nothing and serves as the baseline, and the tick
        // one second after noon crosses the slot.
        Assert.Null(scheduler.Tick(Noon.AddSeconds(-2), running, Chat(Noon.AddSeconds(-2)), config));
        return scheduler.Tick(Noon.AddSeconds(1), running, chat ?? Chat(Noon.AddSeconds(1)), config, notices is null ? null : notices.Add);
    }

    [Fact]
    public void Tick_SendsOnCrossingTheSlotAndNotAgainAfterRestart()
    {
        var config = Config("Merhaba");
        Assert.Equal(new ChatSendRequest("o1", "global", "Merhaba"), CrossNoon(new ChatScheduler(_state), config));
        // The state file holds the key of the schedule Id and the date.
        Assert.Contains(config.Schedules[0].Id + ":2026-12-18", File.ReadAllText(_state));
        // A new scheduler reading the same file does not send again.
        Assert.Null(CrossNoon(new ChatScheduler(_state), config));
        // A scheduler with no state whose first tick is already past noon has no baseline, so
        // nothing is sent.
        Assert.Null(new ChatScheduler().Tick(Noon.AddSeconds(1), true, Chat(Noon), config));
    }

    [Fact]
    public void Tick_KeepsTodaysKeyWhenTheStateFileIsFull()
    {
        // Fills the state file with 5000 keys from an older date. Today's key must still be kept,
        // or the second run would send again.
        var older = Enumerable.Range(0, 5000).Select(i => $"{i:x4}".PadLeft(32, 'f') + ":2026-09-01");
        File.WriteAllText(_state, JsonSerializer.Serialize(older));
        var config = Config("Merhaba");
        Assert.NotNull(CrossNoon(new ChatScheduler(_state), config));
        Assert.Null(CrossNoon(new ChatScheduler(_state), config));
    }

    [Fact]
    public void Tick_SkipsWhenNotReadyAndSpacesSends()
    {
        var notices = new List<string>();
        // A stopped program, a room that cannot send and a chat snapshot received before the
        // baseline tick each produce a "not ready" notice and no send.
        Assert.Null(CrossNoon(new ChatScheduler(), Config("a"), running: false, notices: notices));
        Assert.Null(CrossNoon(new ChatScheduler(), Config("a"), chat: Chat(Noon.AddSeconds(1), canSend: false), notices: notices));
        Assert.Null(CrossNoon(new ChatScheduler(), Config("a"), chat: Chat(Noon.AddSeconds(-3)), notices: notices));
        Assert.Equal(3, notices.Count(n => n.Contains("hazır değil")));
        // When two texts share the slot only the first is sent, and the last notice mentions the
        // 30-second spacing.
        Assert.Equal("a", CrossNoon(new ChatScheduler(), Config("a", "b"), notices: notices)!.Text);
        Assert.Contains("30 saniye", notices[^1]);
    }

    [Fact]
    public void Validate_RefusesBadPlansAndTexts()
    {
        Config("Merhaba").Validate();
        new ChatSchedule { RoomPath = "global", Daily = false, Date = "2026-12-31", Time = "09:05", Text = "Yeni yıl" }.Validate();
        var plan = Config("x").Schedules[0];
        ChatConfig[] bad =
        [
            new() { Schedules = [plan, plan] },
            new() { Schedules = [.. Enumerable.Range(0, 51).Select(_ => new ChatSchedule { RoomPath = "g", Text = "x" })] },
            new() { Schedules = [plan with { Time = "9:05" }] },
            new() { Schedules = [plan with { Daily = false, Date = "31.12.2026" }] },
            new() { Schedules = [plan with { RoomPath = "" }] },
        ];
        foreach (var config in bad) Assert.Throws<ArgumentException>(config.Validate);
        foreach (var text in new[] { "", "  /komut", "iki\nsatır", new string('a', 201) })
            Assert.Throws<ArgumentException>(() => ChatText.Validate(text));
    }

    [Fact]
    public void History_KeepsRoomsOldestFirstUniqueAndCapped()
    {
        var history = new ChatHistory();
        List<ChatRoom> rooms = [new("a", "A", "GLOBAL"), new("b", "B", "GUILD")];
        // Message times fall as the index rises, so m0 is the newest and m501 the oldest. The
        // snapshot also repeats m0 and adds one message in room b.
        var messages = Enumerable.Range(0, 502).Select(i => new ChatMessage("m" + i, "a", Noon.AddSeconds(502 - i), "u", "", "x")).ToList();
        history.Apply(new ChatSnapshot { SessionId = "o1", Rooms = rooms, Messages = [.. messages, messages[0], new("b1", "b", Noon, "u", "", "y")] });
        var room = history.InRoom("a");
        // Only the newest 500 are kept, m0 to m499, ordered oldest first, and the repeated m0 is
        // stored once.
        Assert.Equal((500, "m499", "m0"), (room.Count, room[0].Id, room[^1].Id));
        Assert.Equal(500, room.Select(m => m.Id).Distinct().Count());
        // A snapshot that lists only room b drops room a's history, while b keeps its message.
        history.Apply(new ChatSnapshot { SessionId = "o1", Rooms = [rooms[1]] });
        Assert.Equal((0, 1), (history.InRoom("a").Count, history.InRoom("b").Count));
        // A different session id clears every room.
        history.Apply(new ChatSnapshot { SessionId = "o2", Rooms = rooms });
        Assert.Empty(history.InRoom("b"));
    }
}
