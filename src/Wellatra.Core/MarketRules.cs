/*
 * Describes the settings for automated market purchases and checks them before use. A MarketConfig
 * holds up to 200 MarketRule entries, each naming a package, item, quantity, trigger and
 * per-currency budgets. Validate walks the rules and throws ArgumentException at the first
 * structural or enabled-rule problem. MarketLedgerEntry records one purchase request and its
 * status. MarketRuleCursor holds, per player, server and rule, when that rule is next due and
 * whether it is armed.
 */
namespace Wellatra.Core;

public record MarketRule
{
    /// <summary>
    /// Defaults to a new 32-hex-digit GUID without hyphens, so each rule gets a distinct Id unless
    /// one is set.
    /// </summary>
    public string Id { get; init; } = Guid.NewGuid().ToString("N");
    public int PackageId { get; init; }
    public string Name { get; init; } = "";
    public string ItemKind { get; init; } = "";
    public int ItemId { get; init; }
    public long Quantity { get; init; }
    public MarketTrigger Trigger { get; init; } = MarketTrigger.Timer;
    public int IntervalSeconds { get; init; } = 3600;
    public long Threshold { get; init; } = 100_000;
    public bool Enabled { get; init; }
    public List<MarketBudget> Costs { get; init; } = [];
}

public record MarketConfig
{
    public bool TrackingEnabled { get; init; }
    public bool Enabled { get; init; }
    public List<MarketRule> Rules { get; init; } = [];

    public void Validate()
    {
        // The null checks come first in this short-circuit chain, so the Id distinctness test
        // never dereferences a null rule. Ids are compared ordinally, so "a" and "A" count as
        // different. The interval must lie between 1 and 31,536,000 seconds.
        if (Rules == null || Rules.Count > 200 || Rules.Any(r =>
                r == null ||
                string.IsNullOrWhiteSpace(r.Id) ||
                r.PackageId <= 0 ||
                string.IsNullOrWhiteSpace(r.ItemKind) ||
                r.ItemId <= 0 ||
                r.Quantity < 0 ||
                !Enum.IsDefined(r.Trigger) ||
                r.IntervalSeconds is < 1 or > 31_536_000 ||
                r.Threshold < 0 ||
                r.Costs == null ||
                r.Costs.Count > 16) ||
            Rules.Select(r => r.Id).Distinct().Count() != Rules.Count)
            throw new ArgumentException("Market kuralı geçersiz.");
        foreach (var rule in Rules)
        {
            // Costs is known to be non-null here from the first check. Every budget must use the
            // exact kind "CURRENCY", so in practice the pair distinctness test rejects a repeated
            // currency item id.
            if (rule.Costs.Any(b => b == null ||
                                    b.CurrencyKind != "CURRENCY" ||
                                    b.CurrencyItemId <= 0 ||
                                    b.MaxPerPurchase < 0 ||
                                    b.DailyLimit < 0 ||
                                    b.Reserve < 0) ||
                rule.Costs.Select(b => (b.CurrencyKind, b.CurrencyItemId)).Distinct().Count() !=
                rule.Costs.Count)
                throw new ArgumentException("Market para birimi veya bütçesi geçersiz.");
            // Disabled rules may stay incomplete. Enabling one needs a positive quantity and a
            // positive cap for each currency. A positive threshold is needed only for BelowStock,
            // so a Timer rule with Threshold 0 passes.
            if (rule.Enabled && ((rule.Quantity <= 0 || rule.Costs.Count == 0 ||
                                  rule.Costs.Any(b => b.MaxPerPurchase <= 0)) ||
                                 (rule.Trigger == MarketTrigger.BelowStock && rule.Threshold <= 0)))
                throw new ArgumentException(
                    "Etkin market kuralında adet ve her para birimi için alım sınırı girin.");
        }
    }
}

public record MarketLedgerEntry
{
    public string RequestId { get; init; } = "";
    public string RuleId { get; init; } = "";
    public string PlayerId { get; init; } = "";
    public string ServerId { get; init; } = "";
    public string SessionId { get; init; } = "";
    public int PackageId { get; init; }
    public int PackageCount { get; init; }
    public long Quantity { get; init; }
    public int IntervalSeconds { get; init; } = 3600;
    public MarketTrigger Trigger { get; init; } = MarketTrigger.Timer;
    public List<MarketCost> Costs { get; init; } = [];
    public DateTimeOffset At { get; init; }
    public string Status { get; init; } = "Reserved";
    public string Detail { get; init; } = "";
}

public record MarketRuleCursor(string PlayerId, string ServerId, string RuleId,
    DateTimeOffset NextDue, bool Armed = true);
