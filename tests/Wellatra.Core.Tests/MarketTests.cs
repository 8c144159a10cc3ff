/*
 * Tests MarketConfig validation and QuestPurchases. Needs reads quest conditions from a snapshot
 * and lists the items that are missing. Rules picks market packages for those needs, and Merge
 * adds the resulting rules to the user's market config.
 */
using Wellatra.Core;

namespace Wellatra.Core.Tests;

public class MarketTests
{
    /// <summary>
    /// The base rule buys package 5 (100 of item 3) when stock drops below 50, with a cap on cost
    /// per purchase and per day.
    /// </summary>
    static readonly MarketRule Rule = new()
    {
        Id = "r1", PackageId = 5, ItemKind = "BALLS", ItemId = 3, Quantity = 100, Trigger = MarketTrigger.BelowStock, Threshold = 50, Enabled = true,
        Costs = [new() { CurrencyItemId = 1, MaxPerPurchase = 1000, DailyLimit = 5000 }],
    };

    [Fact]
    public void MarketConfig_Validate_AcceptsGoodRulesAndRefusesTheNamedCases()
    {
        // A timer rule passes with a zero threshold, and a disabled rule passes with zero quantity
        // and no costs.
        new MarketConfig { Enabled = true, Rules = [Rule, Rule with { Id = "r2", Trigger = MarketTrigger.Timer, Threshold = 0 }, Rule with { Id = "r3", Enabled = false, Quantity = 0, Costs = [] }] }.Validate();
        MarketRule[] bad =
        [
            Rule with { PackageId = 0 }, Rule with { ItemKind = " " }, Rule with { IntervalSeconds = 0 }, Rule with { Trigger = (MarketTrigger)9 },
            Rule with { Costs = [Rule.Costs[0] with { CurrencyKind = "GEMS" }] }, Rule with { Costs = [Rule.Costs[0], Rule.Costs[0]] },
            Rule with { Quantity = 0 }, Rule with { Costs = [Rule.Costs[0] with { MaxPerPurchase = 0 }] }, Rule with { Threshold = 0 },
        ];
        foreach (var rule in bad) Assert.Throws<ArgumentException>(new MarketConfig { Rules = [rule] }.Validate);
        Assert.Throws<ArgumentException>(new MarketConfig { Rules = [Rule, Rule] }.Validate);
        // 201 rules is one more than the accepted count.
        Assert.Throws<ArgumentException>(new MarketConfig { Rules = [.. Enumerable.Range(0, 201).Select(i => Rule with { Id = "r" + i })] }.Validate);
    }

    static MarketProduct Product(int id, string kind, int item, long units, int currency, long price) => new()
    {
        PackageId = id, Name = "Paket " + id, ItemKind = kind, ItemId = item, UnitsPerPackage = units, Supported = true, Eligible = true,
        MaximumPackages = 5, Costs = [new("CURRENCY", currency, price, currency == QuestPurchases.Gold ? "Altın" : "İnci")],
    };

    static QuestCondition Condition(string kind, long required, string itemKind = "", int item = 0, int box = 0) => new()
    {
        Kind = kind, State = "DOABLE", Supported = true, Required = required, ItemKind = itemKind,
        ItemIds = item > 0 ? [item] : null, TargetTypeIds = box > 0 ? [box] : [], Current = box > 0 ? 1 : null,
    };

    [Fact]
    public void QuestPurchases_TurnMissingQuestMaterialIntoValidMarketRules()
    {
        var snapshot = new GameSnapshot
        {
            QuestStateReady = true,
            InventoryBalances = [new("NONPERISHABLE", 401, 1), new("QUESTITEMS", 601, 2)],
            Quests = [new QuestInfo(1001, "Korsan Avı", "DAILY", false,
                [Condition("BOX", 3, box: 301), Condition("DELIVERITEM", 5, "QUESTITEMS", 601) with { Current = 2 }, Condition("ITEMEQUIPPED", 1, "CANNONS", 9), Condition("ITEMPOSSESION", 1, "CANNONS", 8)],
                ItemSources: [new("CANNONS", 9, "Ödül", 0, [], ""), new("CANNONS", 8, "Ödül", 0, [], "")])],
        };
        // Needs returns nothing until the quest state is ready.
        Assert.Empty(QuestPurchases.Needs(snapshot with { QuestStateReady = false }, 1001));
        var needs = QuestPurchases.Needs(snapshot, 1001);
        // For delivery, 5 required minus 2 done minus 2 held leaves 1. The equip condition needs
        // cannon 9, and the possession condition adds no need here.
        Assert.Equal(["NONPERISHABLE 401 1 Hazine Sandığı anahtarı", "QUESTITEMS 601 1 teslim edilecek eşya", "CANNONS 9 1 donatılacak eşya"],
            needs.Select(n => $"{n.ItemKind} {n.ItemId} {n.Amount} {n.Reason}"));

        var market = new MarketSnapshot
        {
            Products = [Product(11, "NONPERISHABLE", 401, 1, QuestPurchases.Pearls, 1), Product(12, "NONPERISHABLE", 401, 1, QuestPurchases.Gold, 100),
                Product(13, "QUESTITEMS", 601, 3, QuestPurchases.Gold, 300), Product(14, "QUESTITEMS", 601, 10, QuestPurchases.Gold, 500)],
        };
        var rules = QuestPurchases.Rules(needs, new QuestPurchaseConfig { PearlsPerDay = 10 }, market);
        // Package 12 is chosen for item 401 and package 14 for item 601, each with a quantity of
        // its units per package and a daily limit of 5000000.
        Assert.Equal(["12 1 5000000", "14 10 5000000"], rules.Select(r => $"{r.PackageId} {r.Quantity} {r.Costs[0].DailyLimit}"));

        var user = new MarketConfig { Rules = [Rule] };
        var merged = QuestPurchases.Merge(user, needs, rules);
        Assert.True(merged.Enabled && merged.TrackingEnabled);
        // Merging disables the user's own rule and adds enabled quest rules with ids of the form
        // "quest-" plus kind and item.
        Assert.Equal(["r1 False", "quest-NONPERISHABLE-401 True", "quest-QUESTITEMS-601 True"], merged.Rules.Select(r => $"{r.Id} {r.Enabled}"));
        merged.Validate();
        // With no needs, Merge returns the user's config instance unchanged.
        Assert.Same(user, QuestPurchases.Merge(user, [], rules));
    }

    [Fact]
    public void QuestPurchaseConfig_Validate_RefusesOutOfRangeLimits()
    {
        // Daily limits from 0 to 10,000,000 are accepted, and one step past either end is refused.
        new QuestPurchaseConfig { GoldPerDay = 0, PearlsPerDay = 10_000_000 }.Validate();
        Assert.Throws<ArgumentException>(new QuestPurchaseConfig { GoldPerDay = -1 }.Validate);
        Assert.Throws<ArgumentException>(new QuestPurchaseConfig { PearlsPerDay = 10_000_001 }.Validate);
    }
}
