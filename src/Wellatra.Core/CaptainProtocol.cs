/*
 * Holds a captain state snapshot and the automation settings, whose Validate throws when a limit
 * is out of range, and formats captains, tasks, statuses, times and prices for display. Labels
 * come from GameNames lookups with fallbacks to raw values or id-based text, so a missing label
 * rarely gives an empty result. Countdowns in snapshots are reduced by the time passed since they
 * were observed, and Remaining combines slot and task timers for Clock or Duration.
 */
namespace Wellatra.Core;

public record CaptainSnapshot {
    public bool Ready { get; init; }
    public bool TasksReady { get; init; }
    public long Revision { get; init; }
    public string PlayerId { get; init; } = "";
    public List<CaptainInfo> Captains { get; init; } = new();
    public List<CaptainSlot> Slots { get; init; } = new();
    public List<CaptainTask> Tasks { get; init; } = new();
    public List<CaptainResult> Results { get; init; } = new();
    public CaptainPending Pending { get; init; } = null!;
    public CaptainManeuver Maneuver { get; init; } = null!;
}

public record CaptainConfig {
    public bool Enabled { get; init; }
    public bool AutoCollect { get; init; } = true;
    public bool AutoSend { get; init; } = true;
    public List<string> TaskOrder { get; init; } = new() { "BONUSMAP", "DAILYQUEST", "MISSION" };
    public int MinHealthPercent { get; init; } = 30;
    public int MaxRisk { get; init; } = 100;
    public bool PreferPerkMatch { get; init; } = true;
    public bool AutoBoost { get; init; }
    public int BoostAmount { get; init; } = 3;
    public int BoostUnitsPerTask { get; init; } = 1;
    public int DailyBoostLimit { get; init; } = 10;
    public long DailyBoostBudget { get; init; }

    public void Validate() {
        // Rejects any task type outside the three known ones and any repeat: BONUSMAP, MISSION,
        // BONUSMAP fails because Distinct gives 2 against a count of 3. An empty order passes.
        if (TaskOrder.Any(t => t is not ("BONUSMAP" or "DAILYQUEST" or "MISSION")) || TaskOrder.Distinct().Count() != TaskOrder.Count)
            throw new ArgumentException("Kaptan iş türü sırası geçersiz.");
        // One expression checks every limit, so any failing bound gives the same message. A zero
        // daily limit and a zero budget are accepted.
        if (MinHealthPercent is < 0 or > 100 || MaxRisk is < 0 or > 100 || BoostUnitsPerTask is < 1 or > 10 ||
            BoostAmount is < 1 or > 3 || DailyBoostLimit is < 0 or > 1000 || DailyBoostBudget < 0)
            throw new ArgumentException("Kaptan otomasyon sınırları geçersiz.");
    }
}

public static class CaptainPresentation {
    public static string Name(CaptainInfo c) {
        // A numeric name is a label key, looked up under the captain's gender first and then the
        // male list, and becomes empty if neither has it. A non-numeric name is shown as is.
        string first = int.TryParse(c.Name, out _)
            ? GameNames.Label("Captain." + c.Gender + "FirstName", c.Name) ?? GameNames.Label("Captain.MALEFirstName", c.Name) ?? ""
            : c.Name;
        // A numeric middle name is dropped, not looked up.
        string middle = c.MiddleName.Length > 0 && !int.TryParse(c.MiddleName, out _) ? c.MiddleName : "";
        string type = GameNames.Label("Captain.BaseType", c.BaseType) ?? "";
        // Empty parts are filtered out, so no doubled spaces appear.
        string name = string.Join(" ", new[] { first, middle.Length > 0 ? "“" + middle + "”" : "", type }.Where(v => v.Length > 0));
        // Falls back to the id when every part is empty.
        return name.Length > 0 ? name : "Kaptan #" + c.Id;
    }

    public static string Perk(string perk) => GameNames.Label("Captain.Perks", perk) ?? perk;

    /// <summary>
    /// Unknown types, NONE included, get the empty-slot label.
    /// </summary>
    public static string TypeLabel(string type) => type switch {
        "BONUSMAP" => "Bonus harita",
        "DAILYQUEST" => "Günlük görev",
        "MISSION" => "Sefer",
        _ => "Boş"
    };

    public static string StatusLabel(string status) => status switch {
        "READY" => "Hazır",
        "ON_DUTY" => "Görevde",
        "COOLING_DOWN" => "Dinleniyor",
        "COLLECT_REWARD" => "Ödül hazır",
        "TO_BE_RENTED" => "Kiralanmalı",
        _ => "Bilinmiyor"
    };

    /// <summary>
    /// Bonus maps listed in WorkmapCatalog use the map name and other bonus maps the item name. Any
    /// other type is treated as a mission.
    /// </summary>
    public static string TaskName(CaptainTask t) => t.Type switch {
        "BONUSMAP" => WorkmapCatalog.Maps.Any(m => m.Id == t.Id) ? GameNames.Map(t.Id) : GameNames.Item("BONUSMAPS", t.Id),
        "DAILYQUEST" => QuestKnowledge.Find("Quests", t.Id)?.Name ?? $"Görev #{t.Id}",
        _ => Mission(t)
    };

    public static string TaskName(string type, int id, IEnumerable<CaptainTask> tasks) {
        var task = tasks.FirstOrDefault(t => t.Type == type && t.Id == id);
        // With no matching task, NONE gives an empty string and other types give a type label plus
        // id, e.g. MISSION 7 becomes Sefer #7.
        return task == null ? type == "NONE" ? "" : $"{TypeLabel(type)} #{id}" : TaskName(task);
    }

    private static string Mission(CaptainTask t) {
        string? core = GameNames.Label("Captain.Missions", t.CoreNameId.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Uses the prefix of the first perk that has one. Null Perks counts as none.
        string? prefix = (t.Perks ?? []).Select(p => GameNames.Label("Captain.Missions.Prefix", p)).FirstOrDefault(v => v != null);
        return core == null ? $"Sefer #{t.Id}" : prefix == null ? core : prefix + " " + core;
    }

    /// <summary>
    /// Missions and perk-free tasks suit any captain. Other tasks need at least one shared perk.
    /// </summary>
    public static bool CanDo(CaptainInfo captain, CaptainTask task) =>
        task.Type == "MISSION" || (task.Perks ?? []).Count == 0 || (task.Perks ?? []).Intersect(captain.Perks ?? []).Any();

    public static string Duration(long seconds) {
        if (seconds <= 0)
            return "—";
        var time = TimeSpan.FromSeconds(seconds);
        // Hours keep counting past a day, so 90061 seconds gives 25 sa 1 dk. Seconds are dropped
        // once an hour is reached.
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours} sa {time.Minutes} dk"
            : time.TotalMinutes >= 1 ? $"{time.Minutes} dk {time.Seconds} sn" : $"{time.Seconds} sn";
    }

    /// <summary>
    /// Subtracts the whole seconds passed since observedAtMs, clamped at zero: 120 seconds observed
    /// 30500 ms ago leaves 90. An observation time of zero returns seconds unchanged.
    /// </summary>
    public static long Left(long seconds, long observedAtMs, DateTimeOffset now) => seconds <= 0 ? 0 : observedAtMs > 0
        ? Math.Max(0, seconds - (now.ToUnixTimeMilliseconds() - observedAtMs) / 1000) : seconds;

    public static CaptainTask? Task(CaptainSlot slot, CaptainSnapshot state) =>
        state.Tasks.FirstOrDefault(t => t.Type == slot.TaskType && t.Id == slot.TaskId);

    public static long Remaining(CaptainSlot slot, CaptainSnapshot state, DateTimeOffset now) {
        // An ongoing task with time left takes priority over the slot's own countdown. Other
        // statuses have no remaining time.
        if (slot.Status == "ON_DUTY" && Task(slot, state) is { Ongoing: true, RemainingSeconds: > 0 } task)
            return Left(task.RemainingSeconds, task.ObservedAtMs, now);
        return slot.Status is "ON_DUTY" or "COOLING_DOWN" ? Left(slot.RemainingSeconds, slot.ObservedAtMs, now) : 0;
    }

    public static long Total(CaptainSlot slot, CaptainSnapshot state) => Task(slot, state)?.TotalSeconds ?? 0;

    public static string Clock(long seconds) {
        if (seconds <= 0)
            return "—";
        var time = TimeSpan.FromSeconds(seconds);
        // 3725 seconds gives 1:02:05.
        return time.TotalHours >= 1 ? $"{(int)time.TotalHours}:{time.Minutes:00}:{time.Seconds:00}" : $"{time.Minutes:00}:{time.Seconds:00}";
    }

    /// <summary>
    /// Each amount is multiplied by times before N0 formatting. A null list yields an empty string.
    /// </summary>
    public static string Prices(IEnumerable<CaptainPrice> prices, int times) => string.Join(" + ", (prices ?? []).Select(p =>
        $"{p.Amount * times:N0} {GameNames.Item(p.Kind, p.ItemId)}"));

    public static string Prices(IEnumerable<CaptainPrice> prices) =>
        string.Join(" + ", (prices ?? []).Select(p => $"{p.Amount:N0} {GameNames.Item(p.Kind, p.ItemId)}"));
}
