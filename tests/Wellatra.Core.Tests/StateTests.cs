/*
 * Checks saved and derived state. AdmiralHistoryStore records hunt announcements for one player
 * and server, links a later NPC sighting and death to the entry, and saves and loads a file scoped
 * to that pair; SessionStatistics accumulates active time and item gains from inventory changes
 * and can be restored; FeatureFlags.Effective hides quest settings while the quest system is off.
 */
using Wellatra.Core;

namespace Wellatra.Core.Tests;

public sealed class StateTests : IDisposable
{
    static readonly DateTimeOffset Now = new(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);
    readonly string _dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public async Task AdmiralHistory_RecordsOnceLinksSinksAndRoundTrips()
    {
        var profile = Path.Combine(_dir, "profile.json");
        var store = new AdmiralHistoryStore(profile, "p1", "s1");
        var announcement = new HuntAnnouncement("Native", "p1", "s1", 201, 5, Now.AddSeconds(-30), 9, "", "", 0);
        GameSnapshot Snapshot(double seconds, List<GameEntity> npcs, List<AdmiralDeath> deaths) => new()
        {
            Ready = true, Connected = true, PlayerId = "p1", ServerId = "s1", SessionId = "o1", MapId = 5, ReceivedAt = Now.AddSeconds(seconds),
            HuntAnnouncements = [announcement], Npcs = npcs, AdmiralDeaths = deaths,
        };
        // Observe returns true when it adds an entry; seeing the same announcement again adds
        // nothing and returns false.
        Assert.True(store.Observe(Snapshot(0, [], []), Now));
        Assert.False(store.Observe(Snapshot(0, [], []), Now));
        Assert.Equal("Amiral Karasakal", Assert.Single(store.Entries).Name);
        // A type-201 NPC seen on the announced map links its entity and instance and stamps
        // ObservedAt.
        store.Observe(Snapshot(1, [new("e1", 201, 4, true, true)], []), Now.AddSeconds(1));
        Assert.Equal(("e1", 4, Now.AddSeconds(1)), (store.Entries[0].EntityId, store.Entries[0].InstanceId, store.Entries[0].ObservedAt));
        // A death record for that entity fills DiedAt and the death sequence.
        store.Observe(Snapshot(2, [], [new(true, "NativeExplosion", "p1", "s1", "e1", 4, 201, 5, Now.AddSeconds(2), 10)]), Now.AddSeconds(2));
        Assert.Equal((Now.AddSeconds(2), 10L), (store.Entries[0].DiedAt, store.Entries[0].DeathSequence));

        await store.SaveAsync();
        var loaded = new AdmiralHistoryStore(profile, "p1", "s1");
        await loaded.LoadAsync(Now.AddSeconds(3));
        // The loaded entry matches the saved one except ObservedAt, which is not restored.
        Assert.Equal(store.Entries[0] with { ObservedAt = null }, Assert.Single(loaded.Entries));
        var other = new AdmiralHistoryStore(profile, "p2", "s1");
        File.Copy(store.FilePath, other.FilePath);
        // A file written for another player is refused with InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => other.LoadAsync(Now));
        var unsaved = new AdmiralHistoryStore(profile, "p1", "s1");
        unsaved.Observe(Snapshot(3, [], []) with { HuntAnnouncements = [announcement with { Sequence = 11 }] }, Now.AddSeconds(3));
        await unsaved.LoadAsync(Now.AddSeconds(3));
        // An observation made before loading keeps the store dirty after the load.
        Assert.True(unsaved.Dirty);
    }

    [Fact]
    public void AdmiralHistory_LinksNothingWhileTwoSameShipsArePending()
    {
        var store = new AdmiralHistoryStore(Path.Combine(_dir, "profile.json"), "p1", "s1");
        var snapshot = new GameSnapshot
        {
            Ready = true, Connected = true, PlayerId = "p1", ServerId = "s1", MapId = 5, ReceivedAt = Now,
            HuntAnnouncements = [new("Native", "p1", "s1", 201, 5, Now.AddSeconds(-30), 9, "", "", 0), new("Native", "p1", "s1", 201, 5, Now.AddSeconds(-20), 10, "", "", 0)],
            Npcs = [new("e1", 201, 4, true, true)],
        };
        // Two pending announcements for the same ship type on the same map make the sighting
        // ambiguous, so neither is linked.
        store.Observe(snapshot, Now);
        Assert.All(store.Entries, e => Assert.Null(e.ObservedAt));
    }

    [Fact]
    public void SessionStatistics_CountsTimeAndItemsThenRestoresAndClearsOnNewPlayer()
    {
        static GameSnapshot Snapshot(string player, long sequence, params InventoryChange[] changes)
            => new() { Ready = true, PlayerId = player, StatisticsFeedId = "f1", InventorySequence = sequence, InventoryChanges = [.. changes] };
        var statistics = new SessionStatistics();
        statistics.Observe(Snapshot("p1", 5), true, Now);
        // The change with sequence 5 is not above the baseline 5 from the first snapshot and is
        // skipped, so the 99 is never counted; 200 is earned and 40 spent.
        statistics.Observe(Snapshot("p1", 7, new(5, "p1", "CURRENCY", 1, 99, Now), new(6, "p1", "CURRENCY", 1, 200, Now), new(7, "p1", "BALLS", 3, -40, Now)), true, Now.AddSeconds(2));
        statistics.Observe(Snapshot("p1", 7), true, Now.AddSeconds(12));
        var record = statistics.Read();
        // The result is 5, not the 12 seconds between the first and last observation.
        Assert.Equal(5, record.ActiveSeconds);
        Assert.Equal(new EarnedItem[] { new("BALLS", 3, 0, 40), new("CURRENCY", 1, 200, 0) }, record.Items);

        var restored = new SessionStatistics();
        restored.Restore(record);
        Assert.Equal((record.PlayerId, record.ActiveSeconds), (restored.Read().PlayerId, restored.Read().ActiveSeconds));
        Assert.Equal(record.Items, restored.Read().Items);
        restored.Observe(Snapshot("p2", 1), true, Now);
        // A different player id clears the restored time and items.
        Assert.Equal(("p2", 0.0, 0), (restored.Read().PlayerId, restored.Read().ActiveSeconds, restored.Read().Items.Count));
    }

    [Fact]
    public void FeatureFlags_QuestSystemOffTurnsQuestAutomationAndAssistOff()
    {
        var config = new BotConfig { QuestAutomation = new() { Enabled = true }, QuestAssist = true };
        // QuestSystem is static shared state, so its prior value is restored in finally.
        var questSystem = FeatureFlags.QuestSystem;
        try
        {
            FeatureFlags.QuestSystem = true;
            // While the flag is on, the same config instance comes back.
            Assert.Same(config, FeatureFlags.Effective(config));
            FeatureFlags.QuestSystem = false;
            var effective = FeatureFlags.Effective(config);
            // While it is off, both quest automation and quest assist read as disabled.
            Assert.False(effective.QuestAutomation.Enabled || effective.QuestAssist);
        }
        finally { FeatureFlags.QuestSystem = questSystem; }
    }
}
