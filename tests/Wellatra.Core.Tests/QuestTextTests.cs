/*
 * Checks quest text: QuestPresentation.View turns a QuestInfo and an optional snapshot into
 * labels, objective lines, a one-line summary, rewards, preconditions and a progress fraction, and
 * Objective with ObjectiveLine render single conditions. QuestDefinitionParser pulls metadata,
 * tree titles, action objectives and reward candidates from loosely formed markup, tolerating
 * repeats and unclosed or mismatched tags.
 */
using Wellatra.Core;

namespace Wellatra.Core.Tests;

public class QuestTextTests
{
    /// <summary>
    /// Doable and supported by default; counts stay null unless given.
    /// </summary>
    static QuestCondition Condition(int id, string kind, long? current = null, long? required = null, bool supported = true) => new()
    {
        Id = id, Kind = kind, State = "DOABLE", Supported = supported, Current = current, Required = required,
    };

    [Fact]
    public void View_DescribesAnActiveQuest()
    {
        // An empty title with id 1001 takes its name, type label and description from built-in
        // knowledge.
        var quest = new QuestInfo(1001, "", "DAILY", false,
            [
                Condition(1, "KILLNPC", 3, 10) with { TargetTypeIds = [101] },
                Condition(2, "DELIVERITEM", 0, 5, supported: false) with { ItemKind = "QUESTITEMS", ItemIds = [601] },
                Condition(3, "BOX", 2, 2) with { TargetTypeIds = [301] },
                Condition(4, "KILLPLAYER", supported: false),
                Condition(5, "RETURNTOQUESTGIVER"),
            ],
            State: "ACCEPTED",
            Preconditions: [new("PLAYERLEVEL", "ALREADY_DONE", new() { ["LEVEL_PROPERTY"] = "10" }),
                new("DELIVERITEM", "DOABLE", new() { ["ITEM_TYPE_PROPERTY"] = "40", ["ID_PROPERTY"] = "601", ["VALUE_PROPERTY"] = "2" })],
            Rewards: [new("CURRENCY", 1, 5000), new("7", 3, 20, Potential: true, Deviation: 5, Unlock: true)],
            FailConditions: [Condition(6, "PLAYER_DIED", supported: false)]);
        // The balance of 2 for QUESTITEMS 601 shows as "stok 2" on the delivery objective.
        var snapshot = new GameSnapshot { InventoryBalances = [new("QUESTITEMS", 601, 2)] };

        var view = QuestPresentation.View(quest, snapshot);

        Assert.Equal(("Korsan Avı", "Günlük", "Günlük", "Aktif", "Kuzey Denizi'ndeki korsanları batırın."),
            (view.Name, view.TypeLabel, view.Category, view.StateLabel, view.Description));
        // RETURNTOQUESTGIVER produces no objective entry.
        Assert.Equal(["NPC batır", "Eşya teslim et", "Öğe topla", "Oyuncu batır"], view.Objectives.Select(o => o.Title));
        // The state label leads, objective parts are joined by " | ", the finished 2/2 BOX
        // condition is left out, and unsupported conditions are marked as manual.
        Assert.Equal("Aktif · NPC batır: 3/10 · Korsan Brigantini · açık | Eşya teslim et: 0/5 · Eski Harita · stok 2 · açık"
            + " | Oyuncu batır: açık · elle yapılmalı", view.Summary);
        // A potential reward is marked as such, with its ± deviation and unlock note; a fixed
        // reward is marked certain.
        Assert.Equal(["Altın 5000 kesin", "Yanıcı Gülle 20 olası · ±5 · kilit açar"], view.Rewards.Select(r => $"{r.Name} {r.Amount} {r.Detail}"));
        // The delivery precondition resolves item type code "40" and id 601 to an item name and
        // shows its value as the count.
        Assert.Equal(["Seviye şartı: en az seviye 10 · sağlandı", "Eşya teslim et: Eski Harita × 2 · sağlanabilir"], view.Preconditions);
        Assert.Equal(["Batırıl: açık · elle yapılmalı"], view.FailConditions);
        Assert.Equal(("Liman Ustası (rehber bilgisi)", "Teslim: Kaptan Derya (rehber bilgisi)"), (view.Acceptance, view.Completion));
        // Progress averages the counted conditions: 3/10 = 0.3, 0/5 = 0 and 2/2 = 1 over 3;
        // conditions without counts are left out.
        Assert.Equal((0.3 + 0 + 1) / 3, view.Progress, 6);
    }

    [Fact]
    public void View_StateAndHandInFollowObservedData()
    {
        // Empty type, every condition done and Automatic completion mode.
        var done = new QuestInfo(7, "Son Görev", "", true, [Condition(1, "MAP") with { State = "ALREADY_DONE", MapId = 9 }],
            Giver: new(110, "", 2), RedeemNpcId: 111, CompletionMode: "Automatic");
        var view = QuestPresentation.View(done);
        // All conditions done gives progress 1.0 and the automatic-completion state label.
        Assert.Equal(("Tür bilinmiyor", "Diğer", "Otomatik bitiş bekleniyor", 1.0), (view.TypeLabel, view.Category, view.StateLabel, view.Progress));
        Assert.Equal("Otomatik bitiş bekleniyor · tüm hedefler tamam", view.Summary);
        // The giver's empty name is filled from knowledge for NPC 110, followed by the name of map
        // 2.
        Assert.Equal(("Liman Ustası · Kuzey Denizi", "Hedefler bitince sunucuda otomatik"), (view.Acceptance, view.Completion));
        Assert.Equal("Haritaya git: Gizli Ada · tamamlandı", QuestPresentation.ObjectiveLine(view.Objectives[0]));
        // With mode Unknown, completion text names the redeem NPC.
        Assert.Equal("Teslim: Kaptan Derya", QuestPresentation.Completion(done with { CompletionMode = "Unknown" }));
        Assert.Equal("Başarısız", QuestPresentation.StateLabel(done with { State = "FAILED" }));
        Assert.Equal("Ön koşul eksik", QuestPresentation.StateLabel(done with { Active = false, State = "NOT_ACCEPTABLE" }));
        // Id 1002 takes its category from knowledge, and DisplayName with a null title falls back
        // to "Görev #" plus the id.
        Assert.Equal(("Sınav", "Görev #8"), (QuestPresentation.View(done with { Id = 1002 }).Category, QuestPresentation.DisplayName(null, 8)));
    }

    [Fact]
    public void Objective_WritesCoordinatesLevelsAndQuestReferences()
    {
        string Line(QuestCondition c) => QuestPresentation.ObjectiveLine(QuestPresentation.Objective(c));
        // The display label comes first, then coordinates with at most one decimal: 12.34 becomes
        // 12.3 and 7 stays 7.
        Assert.Equal("Koordinata git: Batı · (12.3, 7) · açık", Line(Condition(1, "COORDINATE") with { Coordinate = new(12.34, 7), CoordinateDisplay = "Batı" }));
        Assert.Equal("Gizli koordinatı bul: konum henüz açıklanmadı · gizli işaret · açık", Line(Condition(1, "COORDINATE_HIDDEN") with { Hidden = true }));
        Assert.Equal("Seviye şartı: tam seviye 20 · açık · elle yapılmalı",
            Line(Condition(1, "PLAYERLEVELEXACT", supported: false) with { Properties = new() { ["VALUE_PROPERTY"] = "20" } }));
        // The target quest id is read from ID_PROPERTY and named from knowledge.
        Assert.Equal("Görev tamamla: Korsan Avı · açık", Line(Condition(1, "QUESTDONE") with { Properties = new() { ["ID_PROPERTY"] = "1001" } }));
        Assert.Equal("NPC'ye yaklaş: Kaptan Derya · yarıçap 2.5 · açık", Line(Condition(1, "CLOSETONPC") with { TargetNpcId = 111, Radius = 2.5 }));
        // Without item ids, only the counts are shown.
        Assert.Equal("Eşya teslim et: 10/10 · açık", Line(Condition(1, "DELIVERITEM", 10, 10)));
    }

    [Fact]
    public void DefinitionParser_ReadsMetadataTreeObjectivesAndRewards()
    {
        // Has a repeated attribute, tags inside the description, a second description and
        // category, script-style calls, and a reward element closed by a different tag name.
        var text = """
            <quest name="Av &amp; Kaç" type='DAILY' category="Daily" required-level="x" required-level="12" acceptance="NPC" completion="AUTO">
              <description>Bir <b>iki</b>
                üç</description><category>Exam</category><description>ikinci</description>
              <treeText title="Kök"><treeText title="Dal"><treeText><treeText title="Yaprak"></treeText></treeText></treeText></treeText>
              openGalaxyMap('3'); show("envanter"); moveToMapXY(10, -5)
              <clickCredits>5 &amp; 6</clickCredits><clickUridium>1</clickHonor>
            </quest>
            """;
        // The unparsable "x" is passed over for 12; the description drops inner tags and collapses
        // whitespace; the category attribute wins over the element.
        Assert.Equal(new QuestMetadata("Av & Kaç", "DAILY", "Daily", 12, "NPC", "AUTO", "Bir iki üç"), QuestDefinitionParser.ParseMetadata(text));
        // Among category elements, the first wins.
        Assert.Equal("Level", QuestDefinitionParser.ParseMetadata("<category>Level</category><category>Exam</category>").Category);
        // A mismatched closing tag leaves the description null.
        Assert.Null(QuestDefinitionParser.ParseMetadata("<description>a</category>").Description);
        Assert.Equal(["Kök", "Dal", "Yaprak"], QuestDefinitionParser.ParseTree(text).Select(t => t.Title));
        // Each label is the chain of ancestor titles joined by " > "; the untitled node adds
        // nothing to the chain.
        Assert.Equal(["", "Kök", "Kök > Dal"], QuestDefinitionParser.ParseTree(text).Select(t => t.Label));
        // Each call becomes an action hint plus its values, and show(...) is reported as "screen".
        Assert.Equal(["openGalaxyMap 3", "screen envanter", "moveToMapXY 10 -5"], QuestDefinitionParser.ParseObjectives(text).Select(o => $"{o.ActionHint} {o.Value}"));
        // Only the properly closed element counts, and the entity in its value is decoded.
        Assert.Equal([new QuestRewardCandidate("Credits", "5 & 6")], QuestDefinitionParser.ParseRewards(text));
        Assert.Equal(["Bir iki üç", "ikinci"], QuestDefinitionParser.ParsePlainMetadataText(text, "Description"));
        // Blank or null input gives default metadata or empty lists.
        Assert.Equal(default, QuestDefinitionParser.ParseMetadata(" "));
        Assert.Empty(QuestDefinitionParser.ParseTree(null));
        Assert.Empty(QuestDefinitionParser.ParseObjectives(""));
        Assert.Empty(QuestDefinitionParser.ParseRewards(null));
    }
}
