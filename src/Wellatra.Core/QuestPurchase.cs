/*
 * Compares what an active quest still lacks with the player's inventory, turns each shortfall into
 * a market buying rule paid in gold or pearls, and merges those rules into the user's market
 * settings. Needs reads the game snapshot, Rules matches its output against the market snapshot,
 * and Merge takes the output of both.
 */
namespace Wellatra.Core;
public record QuestMaterialNeed(int QuestId, string ItemKind, int ItemId, long Amount, string Reason);
public record QuestPurchaseConfig
{
    public bool Enabled { get; init; } = true;
    public long GoldPerDay { get; init; } = 5_000_000;
    public long PearlsPerDay { get; init; }
    public void Validate()
    {
        // A limit of zero is allowed and stops purchases in that currency, because Rules only
        // picks products whose currency has a positive limit.
        if (GoldPerDay < 0 || PearlsPerDay < 0 || GoldPerDay > 10_000_000_000 || PearlsPerDay > 10_000_000) throw new ArgumentException("Görev malzemesi alım sınırları geçersiz.");
    }
}
public static class QuestPurchases
{
    public const int Gold = 1, Pearls = 2;
    /// <summary>
    /// Adds up every matching balance entry and counts negative amounts as zero.
    /// </summary>
    static long Stock(GameSnapshot s, string kind, int id) => s.InventoryBalances.Where(v => v.Kind == kind && v.ItemId == id).Sum(v => Math.Max(0, v.Amount));
    /// <summary>
    /// A null Current counts as zero and overshoot is clamped, so Required 10 with Current 4 gives
    /// 6, and Current 12 gives 0.
    /// </summary>
    static long Remaining(QuestCondition o) => o.Required is { } required ? Math.Max(0, required - (o.Current ?? 0)) : 0;
    public static IReadOnlyList<QuestMaterialNeed> Needs(GameSnapshot s, int questId)
    {
        var q = s.Quests.FirstOrDefault(q => q.Id == questId && q.Active);
        // Returns nothing until quest state is ready, so early snapshots produce no purchases.
        if (q is null || !s.QuestStateReady) return Array.Empty<QuestMaterialNeed>();
        var result = new List<QuestMaterialNeed>();
        foreach (var o in q.Conditions.Where(o => o.State == "DOABLE" && o.Supported))
        {
            if (o.Kind == "BOX")
            {
                var remaining = Remaining(o);
                // Box types missing from the catalog or without a key id are dropped, and the same
                // key is counted once.
                foreach (var id in o.TargetTypeIds.Select(t => GameCatalog.Find("box", t)?.KeyId).OfType<int>().Distinct())
                {
                    var missing = remaining - Stock(s, "NONPERISHABLE", id);
                    if (missing > 0) result.Add(new(q.Id, "NONPERISHABLE", id, missing, GameCatalog.Name("box", o.TargetTypeIds[0]) + " anahtarı"));
                }
            }
            else if ((o.Kind is "ITEMEQUIPPED" or "DELIVERITEM" or "ITEMPOSSESION" or "ITEMPOSSESION_BOUNDED") && o.ItemKind.Length > 0 && o.ItemIds is { Count: 1 } ids && o.Required is { } req)
            {
                var id = ids[0];
                // Items the quest hands out itself are not bought for possession or delivery, but
                // equip conditions are still bought.
                if (o.Kind != "ITEMEQUIPPED" && (q.ItemSources ?? []).Any(v => v.ItemKind == o.ItemKind && v.ItemId == id)) continue;
                // Items already delivered have left the inventory, so a delivery needs only what
                // still remains.
                var missing = (o.Kind == "DELIVERITEM" ? Remaining(o) : req) - Stock(s, o.ItemKind, id);
                if (missing > 0) result.Add(new(q.Id, o.ItemKind, id, missing, o.Kind == "ITEMEQUIPPED" ? "donatılacak eşya" : "teslim edilecek eşya"));
            }
        }
        return result;
    }
    public static IReadOnlyList<MarketRule> Rules(IReadOnlyList<QuestMaterialNeed> needs, QuestPurchaseConfig c, MarketSnapshot m)
    {
        if (!c.Enabled || needs.Count == 0) return Array.Empty<MarketRule>();
        var result = new List<MarketRule>();
        // Needs for the same item keep only the largest amount rather than a sum, so needs of 3
        // and 5 give 5.
        foreach (var need in needs.GroupBy(n => (n.ItemKind, n.ItemId)).Select(g => g.OrderByDescending(n => n.Amount).First()))
        {
            // Gold offers come before pearl offers, then the lowest cost per unit wins.
            var p = m.Products.Where(p => p.Supported && p.Eligible && p.ItemKind == need.ItemKind && p.ItemId == need.ItemId && p.UnitsPerPackage > 0 && p.MaximumPackages > 0 && p.Costs.Count == 1 && p.Costs[0].Kind == "CURRENCY" && p.Costs[0].Amount > 0 && (p.Costs[0].ItemId == Gold && c.GoldPerDay > 0 || p.Costs[0].ItemId == Pearls && c.PearlsPerDay > 0)).OrderBy(p => p.Costs[0].ItemId == Gold ? 0 : 1).ThenBy(p => (double)p.Costs[0].Amount / p.UnitsPerPackage).FirstOrDefault();
            if (p is null) continue;
            // Rounds up to whole packages and caps at MaximumPackages: needing 7 at 3 per package
            // gives 3 packages (9 units), or 2 packages (6 units) if the cap is 2.
            var packages = Math.Min(p.MaximumPackages, (need.Amount + p.UnitsPerPackage - 1) / p.UnitsPerPackage);
            var currency = p.Costs[0].ItemId;
            long daily = currency == Gold ? c.GoldPerDay : c.PearlsPerDay;
            // The whole daily allowance is also the cap for a single purchase.
            result.Add(new() { Id = $"quest-{need.ItemKind}-{need.ItemId}", PackageId = p.PackageId, Name = "Görev malzemesi: " + p.Name, ItemKind = need.ItemKind, ItemId = need.ItemId, Quantity = packages * p.UnitsPerPackage, Trigger = MarketTrigger.Interval, IntervalSeconds = 120, Enabled = true, Costs = [new() { CurrencyItemId = currency, CurrencyName = p.Costs[0].Name, MaxPerPurchase = daily, DailyLimit = daily }] });
        }
        return result;
    }
    public static MarketConfig Merge(MarketConfig user, IReadOnlyList<QuestMaterialNeed> needs, IReadOnlyList<MarketRule> quest)
    {
        // Without needs the user's settings are returned unchanged.
        if (needs.Count == 0) return user;
        // When the user's market was off, their rules are disabled, so turning the market on runs
        // only the quest rules, which go after the user rules.
        return user with { TrackingEnabled = true, Enabled = user.Enabled || quest.Count > 0,
            Rules = [.. user.Enabled ? user.Rules : user.Rules.Select(r => r with { Enabled = false }), .. quest] };
    }
}
