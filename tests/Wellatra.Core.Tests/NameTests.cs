/*
 * Checks how game ids and codes become display text: which source wins for a name and what
 * fallback text appears when none matches. GameNames.Learn runs first and feeds static state, so
 * the later Item and Npc calls in the same test see the learned names. Further cases cover loot,
 * labels, fail reasons, ship stats, captain and task naming, price and time formatting, and the
 * bounds CaptainConfig.Validate refuses.
 */
using Wellatra.Core;

namespace Wellatra.Core.Tests;

public class NameTests
{
    [Fact]
    public void GameNames_TakeLiveThenResolvedCatalogThenKnowledgeThenFallback()
    {
        // Learned names are trimmed before use, and the whitespace-only name given for NPC 131
        // does not replace the fallback, as the Npc(131) assertion below shows.
        GameNames.Learn([new("BALLS", 1, " Canlı Gülle "), new("NPC", 130, "Canlı Gemi"), new("NPC", 0, "yok"), new("NPC", 131, " ")]);
        // Only BALLS 1 comes from the learned set; the other hits come from built-in tables, and
        // an id no source knows gets a kind-specific word plus "#id", as GEMS 5 shows.
        Assert.Equal(["Canlı Gülle", "Hafif Torpido", "Yanıcı Gülle", "Zincirli Gülle", "Taş #5", "Gizli Ada"],
            new[] { GameNames.Item("BALLS", 1), GameNames.Item("TORPEDOES", 1), GameNames.Item("BALLS", 3), GameNames.Item("BALLS", 2), GameNames.Item("GEMS", 5), GameNames.Item("BONUSMAPS", 9) });
        Assert.Equal(["Canlı Gemi", "Korsan Brigantini", "Gözcü Gemisi", "NPC #120", "NPC #131"],
            new[] { GameNames.Npc(130), GameNames.Npc(101), GameNames.Npc(104), GameNames.Npc(120), GameNames.Npc(131) });
        // Box and Monster use different fallback words, so an unknown id's text depends on which
        // lookup is called, not only on the number.
        Assert.Equal(["Hazine Sandığı", "Gizemli Sandık", "Öğe #399", "Deniz Yılanı", "Kraken", "Canavar #599"],
            new[] { GameNames.Box(301), GameNames.Box(303), GameNames.Box(399), GameNames.Monster(501), GameNames.Monster(502), GameNames.Monster(599) });
        // Map 10 resolves while 11 falls back, so fallback is decided per id.
        Assert.Equal(["Kuzey Denizi", "Amiral Karasakal Limanı", "Harita #11", "Harita #99"],
            new[] { GameNames.Map(2), GameNames.Map(10), GameNames.Map(11), GameNames.Map(99) });
    }

    [Fact]
    public void GameNames_NameLootLabelsReasonsAndStats()
    {
        // Loot accepts numeric kind codes as well as names: "7" with id 3 yields the same text as
        // Item("BALLS", 3), while code "27" with id 4 comes back as a bare kind name.
        Assert.Equal(["Yanıcı Gülle", "Kraliyet Donanması itibarı", "Tecrübe", "Premium üyelik", "SPAWNQUEUE"],
            new[] { GameNames.Loot("7", 3), GameNames.Loot("FACTIONREPUTATION", 1), GameNames.Loot("2", 0), GameNames.Loot("PREMIUM", 0), GameNames.Loot("27", 4) });
        // Label returns null for a key it lacks instead of echoing it, unlike FailReason and
        // ShipStat below, which return the input unchanged.
        Assert.Equal(("Hız", null), (GameNames.Label("Captain.Perks", "SPEED"), GameNames.Label("Captain.Perks", "LUCK")));
        Assert.Equal(("Yeterli altın yok", "BILINMEZ"), (GameNames.FailReason("NOT_ENOUGH_GOLD"), GameNames.FailReason("BILINMEZ")));
        Assert.Equal(("Pervane kapasitesi", "aim_arc"), (GameNames.ShipStat("propcapacity"), GameNames.ShipStat("aim_arc")));
        // Knowledge returns null for map 11, whereas Map(11) above builds a fallback string from
        // the same miss.
        Assert.Null(GameNames.Knowledge("Maps", 11));
        // InventoryKind maps the numeric code "40" to a kind and returns an empty string, not
        // null, for "EXP".
        Assert.Equal(("QUESTITEMS", ""), (QuestKnowledge.InventoryKind("40"), QuestKnowledge.InventoryKind("EXP")));
        // GameCatalog.Name takes lowercase kind keys and falls back with the same word Box uses.
        Assert.Equal(("Kara Kalyon", "Öğe #999"), (GameCatalog.Name("npc", 102), GameCatalog.Name("box", 999)));
    }

    [Fact]
    public void CaptainPresentation_NamesCaptainsTasksAndMissions()
    {
        // A given nickname is quoted inside the built name; the numeric third argument "5" is not
        // shown as a nickname; an unknown numeric name id falls back to "Kaptan #" plus the
        // captain id; a non-numeric second argument is used as the name as is.
        Assert.Equal(["Hatice “Deniz” Topçu", "Turgut Dümenci", "Kaptan #c3", "Korsan"],
            new[] { new CaptainInfo("c1", "1", "Deniz", "FEMALE", "GUNNER"), new CaptainInfo("c2", "2", "5", "FEMALE", "NAVIGATOR"),
                new CaptainInfo("c3", "9"), new CaptainInfo("c4", "Korsan") }.Select(CaptainPresentation.Name));
        // Mission 3 gets its name from its perks plus CoreNameId 7: SPEED adds its label while
        // LUCK, which has no label, adds nothing; mission 4 with CoreNameId 8 falls back to "Sefer
        // #" plus the task id.
        CaptainTask[] tasks = [new("BONUSMAP", 2), new("BONUSMAP", 9), new("DAILYQUEST", 1001), new("MISSION", 3, Perks: ["LUCK", "SPEED"], CoreNameId: 7), new("MISSION", 4, CoreNameId: 8)];
        Assert.Equal(["Kuzey Denizi", "Gizli Ada", "Korsan Avı", "Hızlı Kayıp Hazine", "Sefer #4"], tasks.Select(CaptainPresentation.TaskName));
        // This overload finds the matching task in the list; type NONE gives an empty string, and
        // MISSION 7 is absent, so it falls back to "Sefer #7" even though mission 3 carries
        // CoreNameId 7.
        Assert.Equal(("", "Sefer #7", "Gizli Ada"), (CaptainPresentation.TaskName("NONE", 0, tasks), CaptainPresentation.TaskName("MISSION", 7, tasks), CaptainPresentation.TaskName("BONUSMAP", 9, tasks)));
        // Each amount is multiplied by the count: 1500 × 2 = 3000 gold and 20 × 2 = 40 of BALLS 3,
        // formatted with N0 and joined by " + ".
        Assert.Equal($"{3000:N0} Altın + {40:N0} Yanıcı Gülle", CaptainPresentation.Prices([new("CURRENCY", 1, 1500), new("BALLS", 3, 20)], 2));
        // A null list yields an empty string rather than an exception.
        Assert.Equal("", CaptainPresentation.Prices(null!));
    }

    [Fact]
    public void CaptainPresentation_FormatsAndCountsDownTimes()
    {
        var now = new DateTimeOffset(2026, 12, 18, 12, 0, 0, TimeSpan.Zero);
        // At most two units are shown: 90061 s is 25 h 1 min 1 s and prints as "25 sa 1 dk"; zero
        // prints a dash.
        Assert.Equal(["25 sa 1 dk", "1 dk 5 sn", "9 sn", "—"], new long[] { 90061, 65, 9, 0 }.Select(CaptainPresentation.Duration));
        // Hours are unpadded and appear only when nonzero: 3725 s gives 1:02:05 and 65 s gives
        // 01:05; a negative value prints a dash.
        Assert.Equal(["1:02:05", "01:05", "—"], new long[] { 3725, 65, -1 }.Select(CaptainPresentation.Clock));
        // Starting 30.5 s ago leaves 89.5 of 120, returned as 90; a start of 0 returns the full
        // 120; starting 500 s ago clamps to 0.
        Assert.Equal((90, 120, 0), (CaptainPresentation.Left(120, now.ToUnixTimeMilliseconds() - 30500, now), CaptainPresentation.Left(120, 0, now), CaptainPresentation.Left(120, now.ToUnixTimeMilliseconds() - 500_000, now)));
        var state = new CaptainSnapshot { Tasks = [new("MISSION", 3, TotalSeconds: 600, RemainingSeconds: 100, Ongoing: true)] };
        // An on-duty captain whose task matches a snapshot task takes that task's 100 s rather
        // than its own 400; a cooling-down captain keeps its own 50; a READY captain gets 0.
        Assert.Equal((100, 50, 0), (
            CaptainPresentation.Remaining(new(1, Status: "ON_DUTY", TaskType: "MISSION", TaskId: 3, RemainingSeconds: 400), state, now),
            CaptainPresentation.Remaining(new(2, Status: "COOLING_DOWN", RemainingSeconds: 50), state, now),
            CaptainPresentation.Remaining(new(3, Status: "READY", RemainingSeconds: 50), state, now)));
    }

    [Fact]
    public void CaptainConfig_Validate_RefusesOrderAndLimitsOutOfBounds()
    {
        // An empty task order and a zero daily boost limit both pass.
        new CaptainConfig { TaskOrder = [], DailyBoostLimit = 0 }.Validate();
        // Each config breaks one rule: a repeated task type, the unknown type ARENA, health above
        // 100 percent, a boost amount of 4, zero units per task, and a negative daily budget.
        CaptainConfig[] bad = [new() { TaskOrder = ["BONUSMAP", "MISSION", "BONUSMAP"] }, new() { TaskOrder = ["ARENA"] },
            new() { MinHealthPercent = 101 }, new() { BoostAmount = 4 }, new() { BoostUnitsPerTask = 0 }, new() { DailyBoostBudget = -1 }];
        foreach (var config in bad) Assert.Throws<ArgumentException>(config.Validate);
    }
}
