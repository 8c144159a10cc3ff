/*
 * Turns observed quest data into Turkish display text: type, category, state and condition labels,
 * objective detail lines with progress and inventory stock, reward and precondition strings, and
 * the ways a quest is accepted and handed in. View is the entry point; it runs each condition
 * through Objective and ObjectiveLine, and builds rewards, preconditions and acceptance and
 * completion texts from the smaller helpers. Where observed fields are empty, it falls back to
 * QuestKnowledge and QuestGiverCatalog, and anything taken from the catalog is marked "(rehber
 * bilgisi)". All members are static, and the only shared state is the read-only culture and kind
 * set.
 */
using System.Globalization;

namespace Wellatra.Core;

/// <summary>Türkçe, rehber ve izlenen durumdan üretilmiş oyun içi sunuş.</summary>
public static class QuestPresentation
{
    /// <summary>
    /// Numbers are grouped the Turkish way, with a dot as the thousands separator, so "N0" turns
    /// 1234567 into "1.234.567".
    /// </summary>
    static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// Only these kinds count as done when progress reaches the required count. Every other kind
    /// needs the server state ALREADY_DONE.
    /// </summary>
    static readonly HashSet<string> CombatKinds = new()
    { "KILLNPC", "NPCDAMAGE", "BOARDNPC", "KILLMONSTER", "KILLMONSTERS", "BOX" };

    /// <summary>
    /// Unmapped types pass through unchanged so new server values still show. Empty, UNKNOWN and
    /// UNDEFINED all give the same "unknown type" label.
    /// </summary>
    public static string TypeLabel(string type) => type switch
    {
        "DAILY" => "Günlük",
        "WEEKLY" => "Haftalık",
        "MONTHLY" => "Aylık",
        "PIRATEEXAM" => "Korsan sınavı",
        "EVENT" => "Etkinlik",
        "EPIC" => "Destansı",
        "SECRET" => "Gizli",
        "THREADED" => "Hikâye zinciri",
        "WELCOMEBACK" => "Tekrar hoş geldin",
        "RACE" => "Yarış",
        "NPCKILL" => "NPC avı",
        "MONSTERKILL" => "Canavar avı",
        "REACHPOSITION" => "Keşif",
        "QUESTCOMPLETIONPACKAGE" => "Görev paketi",
        "UNKNOWN" or "UNDEFINED" or "" => "Tür bilinmiyor",
        _ => type
    };

    /// <summary>
    /// Any category not listed, including null, falls into "Diğer".
    /// </summary>
    public static string CategoryLabel(string category) => category switch
    {
        "Exam" => "Sınav",
        "Level" => "Seviye",
        "Daily" => "Günlük",
        _ => "Diğer"
    };

    /// <summary>
    /// The checks run in priority order: completion beats failure, failure beats hand-in readiness,
    /// and readiness beats plain Active. Redeemable, FINISHED and REDEEMABLE only count while the
    /// quest is active. ACCEPTABLE and NOT_ACCEPTABLE are only reached for inactive quests.
    /// </summary>
    public static string StateLabel(QuestInfo q, bool completed = false)
    {
        if (completed || q.State == "COMPLETED") return "Tamamlandı";
        if (q.State == "FAILED") return "Başarısız";
        if (q.Active && (q.Redeemable || q.State is "FINISHED" or "REDEEMABLE"))
            return q.CompletionMode == "Automatic" ? "Otomatik bitiş bekleniyor" : "Teslim edilebilir";
        if (q.Active) return "Aktif";
        return q.State switch
        {
            "ACCEPTABLE" => "Kabul edilebilir",
            "NOT_ACCEPTABLE" => "Ön koşul eksik",
            _ => "Durum bekleniyor"
        };
    }

    /// <summary>
    /// Labels are lower case because they are placed inside objective lines after a " · "
    /// separator.
    /// </summary>
    public static string ConditionStateLabel(string state) => state switch
    {
        "ALREADY_DONE" => "tamamlandı",
        "DOABLE" => "açık",
        "NOT_DOABLE" => "henüz açılmadı",
        _ => "durum bilinmiyor"
    };

    /// <summary>
    /// Several server kinds share one title. Unknown kinds are returned as raw text rather than
    /// dropped.
    /// </summary>
    public static string KindTitle(string kind)
    {
        return kind switch
        {
            "KILLNPC" => "NPC batır",
            "NPCDAMAGE" => "NPC'lere hasar ver",
            "BOARDNPC" => "NPC ele geçir",
            "KILLMONSTER" or "KILLMONSTERS" => "Canavar avla",
            "BOX" => "Öğe topla",
            "COORDINATE" or "COORDINATERANDOM" => "Koordinata git",
            "COORDINATE_HIDDEN" => "Gizli koordinatı bul",
            "MAP" => "Haritaya git",
            "DELIVERITEM" => "Eşya teslim et",
            "CLOSETONPC" => "NPC'ye yaklaş",
            "ITEMTYPEPOSSESION" or "ITEMPOSSESION" or "ITEMPOSSESION_BOUNDED" => "Eşya edin",
            "ITEMEQUIPPED" => "Ekipman tak",
            "USEACTIONITEM" => "Eşya kullan",
            "REPAIR" => "Tamir et",
            "REPAIRFULLY" => "Tam tamir et",
            "SPENDITEMONQUESTS" => "Eşya harca",
            "KILLPLAYER" or "KILL" => "Oyuncu batır",
            "PLAYERDAMAGE" => "Oyuncuya hasar ver",
            "PLAYER_GOT_DAMAGED" => "Hasar al",
            "PLAYER_DIED" => "Batırıl",
            "PLAYERLEVEL" or "PLAYERLEVELEXACT" or "PLAYERLEVELRANGE" => "Seviye şartı",
            "QUESTDONE" or "ANYQUESTDONE" or "QUESTS_FINISHED" => "Görev tamamla",
            "QUESTNOTDONE" or "QUESTNOTACCEPTED" => "Görev şartı",
            "QUESTACCEPTED" => "Görev kabul edilmiş olmalı",
            "TIMER" => "Süre",
            "GOLD" => "Altın",
            "PEARLS" => "İnci",
            "AMMUNITION" => "Mühimmat",
            "HARPOONS" => "Zıpkın",
            "PIRATES" => "Korsan",
            "ANYCANNON" => "Top",
            "HITPOINTS" => "Can",
            "VOODOOPOINTS" => "Vudu puanı",
            "AT_LEAST_XP" or "AT_MOST_XP" => "Tecrübe şartı",
            "AT_LEAST_BP" => "Savaş puanı şartı",
            "EVENTONDAY" or "EVENTONANDAFTERDAY" or "ANYSUBEVENTRUNNING" or "EVENT" => "Etkinlik şartı",
            "GROUP" => "Grup",
            "WINGROUPMAP" => "Grup haritası kazan",
            "ARENAMAPWIN" => "Arena kazan",
            "COMPLETE_REGATTA" => "Regattayı bitir",
            "WIN_REGATTA" => "Regattayı kazan",
            "MINIGAMESOLVED" => "Mini oyunu çöz",
            "PUZZLEPART" => "Yapboz parçası",
            "OWNGUILDISLAND" => "Donanma adası",
            "FACTION" or "NOT_FACTION" or "FACTIONREPUTATION" => "Fraksiyon şartı",
            "TROPHY" => "Kupa",
            "USECAULDRON" => "Kazanı kullan",
            "CLIENTWINDOWOPENED" => "Pencere aç",
            "LEAVE_MAP" => "Haritadan ayrıl",
            "ONPERSONALMAP" => "Kişisel harita",
            "TOWERDAMAGE" => "Kuleye hasar",
            "CAUSEBREACH" or "EXPLOITBREACH" => "Yarık görevi",
            "CRAFT_SPECIFIC_TYPE" or "CRAFT_CAPTAIN_EQUIPMENT" => "Üretim",
            "COMPANION_UPGRADE_TO_LEVEL" => "Yoldaş geliştir",
            "ITEMIDSUM" or "NOTITEMIDSUM" or "NOTITEMIDCOMBINATION" => "Eşya toplamı şartı",
            "ITEMPOSSESION_DAYSSINCE" => "Eşya süresi",
            "PLATFORMTYPE" => "Platform şartı",
            "USER_LANGUAGE" => "Dil şartı",
            "CANBESTOWMOFBUFF" => "Güçlendirme şartı",
            "WORLDCUPTEAMPOINTS" => "Takım puanı",
            "QUESTPOOL" => "Görev havuzu",
            "PORTALTASKDONE" => "Portal görevi",
            "QUESTGIVER" or "RETURNTOQUESTGIVER" => "Görev vericiye dön",
            "EMPTY" => "Boş adım",
            _ => kind
        };
    }

    /// <summary>
    /// Used for stock counts, for example 2500 becomes "2.500".
    /// </summary>
    static string Count(long value) => value.ToString("N0", Turkish);

    /// <summary>
    /// Duplicates are removed before counting. Up to four names are listed in full; with more, the
    /// first three are shown plus the remainder, so six distinct ids give three names and " +3". No
    /// ids give "".
    /// </summary>
    static string Names(IEnumerable<int> ids, Func<int, string> name)
    {
        var values = ids.Distinct().ToArray();
        if (values.Length == 0) return "";
        if (values.Length <= 4) return string.Join(", ", values.Select(name));
        return string.Join(", ", values.Take(3).Select(name)) + $" +{values.Length - 3}";
    }

    /// <summary>
    /// A target is only produced for monster, box and NPC combat kinds, each named through its own
    /// lookup.
    /// </summary>
    public static string Target(QuestCondition c) => c.Kind switch
    {
        "KILLMONSTER" or "KILLMONSTERS" => Names(c.TargetTypeIds, GameNames.Monster),
        "BOX" => Names(c.TargetTypeIds, GameNames.Box),
        "KILLNPC" or "NPCDAMAGE" or "BOARDNPC" => Names(c.TargetTypeIds, GameNames.Npc),
        _ => ""
    };

    /// <summary>
    /// Builds a detail string from optional parts joined by " · ", then works out done, progress
    /// fraction, open and automated flags for the view.
    /// </summary>
    public static QuestObjectiveView Objective(QuestCondition c, GameSnapshot? s = null)
    {
        var title = KindTitle(c.Kind);
        var parts = new List<string>();
        var target = Target(c);
        if (target.Length > 0) parts.Add(target);
        // Item names are only added when both an item kind and at least one item id are present.
        if (c.ItemKind.Length > 0 && c.ItemIds is { Count: > 0 } items)
        {
            parts.Add(Names(items, id => GameNames.Item(c.ItemKind, id)));
            // Stock is only computed when a snapshot is supplied and the kind is one that consumes
            // or checks items already held.
            if (s is not null && c.Kind is "ITEMPOSSESION" or "ITEMPOSSESION_BOUNDED" or "DELIVERITEM" or "ITEMEQUIPPED" or "SPENDITEMONQUESTS")
            {
                // Negative balances are clamped to zero before summing, so balances of 5, -2 and 3
                // give 8. If the snapshot has no balances at all, no stock is shown instead of
                // "stok 0".
                long stock = s.InventoryBalances.Where(v => v.Kind == c.ItemKind && items.Contains(v.ItemId)).Sum(v => Math.Max(0, v.Amount));
                if (s.InventoryBalances.Count > 0) parts.Add("stok " + Count(stock));
            }
        }
        if (c.TargetNpcId > 0) parts.Add(GameNames.Npc(c.TargetNpcId));
        if (c.MapId > 0) parts.Add(GameNames.Map(c.MapId));
        if (c.Kind is "COORDINATE" or "COORDINATE_HIDDEN" or "COORDINATERANDOM")
        {
            // A known coordinate is printed with at most one decimal, for example (12.34, 7) gives
            // "(12.3, 7)", after the display text if there is one. Without a coordinate, the line
            // says the position is not yet revealed.
            parts.Add(c.Coordinate is { } p ? (c.CoordinateDisplay.Length > 0 ? c.CoordinateDisplay + " · " : "") + $"({p.X:0.#}, {p.Y:0.#})" : "konum henüz açıklanmadı");
        }
        // The level is read from the first of LEVEL, VALUE or MIN that exists. Only the exact kind
        // gets "tam seviye"; the others read as a minimum.
        if (c.Kind is "PLAYERLEVEL" or "PLAYERLEVELEXACT" or "PLAYERLEVELRANGE" && c.Properties is { } values &&
            (values.GetValueOrDefault("LEVEL_PROPERTY") ?? values.GetValueOrDefault("VALUE_PROPERTY") ?? values.GetValueOrDefault("MIN_PROPERTY")) is { } level)
            parts.Add((c.Kind == "PLAYERLEVELEXACT" ? "tam seviye " : "seviye ≥ ") + level);
        // A quest id that cannot be parsed adds nothing. A parsed id without a known name is shown
        // as "görev #id".
        if (c.Kind is "QUESTDONE" or "QUESTNOTDONE" or "QUESTACCEPTED" or "QUESTNOTACCEPTED" &&
            c.Properties?.GetValueOrDefault("ID_PROPERTY") is { } idText && int.TryParse(idText, out var questId))
            parts.Add(QuestKnowledge.Find("Quests", questId)?.Name ?? $"görev #{questId}");
        // The radius only matters for approach and delivery kinds.
        if (c.Radius > 0 && c.Kind is "CLOSETONPC" or "DELIVERITEM") parts.Add($"yarıçap {c.Radius:0.#}");
        if (c.Hidden) parts.Add("gizli işaret");
        // && binds tighter than ||. KILLNPC at 10/10 with state DOABLE counts as done, while
        // DELIVERITEM at 10/10 stays open until the server says ALREADY_DONE.
        bool done = c.State == "ALREADY_DONE" || c.Current is { } && c.Required is > 0 && c.Current >= c.Required && CombatKinds.Contains(c.Kind);
        // 3 of 4 gives 0.75, 12 of 10 is clamped to 1, and a missing count or a required value of
        // zero gives 0.
        double fraction = done
            ? 1
            : c.Current is { } current && c.Required is > 0 ? Math.Clamp(current / (double)c.Required, 0, 1) : 0;
        // Kinds marked Supported, plus the listed interaction kinds, count as automated, so they
        // do not get the "must be done by hand" suffix.
        bool automated = c.Supported || c.Kind is "DELIVERITEM" or "CLOSETONPC" or "USEACTIONITEM" or "ITEMEQUIPPED" or "REPAIR" or "REPAIRFULLY";
        // Open means the server reports DOABLE and the objective is not already done by the rule
        // above.
        return new QuestObjectiveView(c.Id, c.Kind, title, string.Join(" · ", parts), c.Current, c.Required, fraction,
            c.State, ConditionStateLabel(c.State), done, c.State == "DOABLE" && !done, automated);
    }

    public static string ObjectiveLine(QuestObjectiveView o)
    {
        // The progress prefix appears only when a required count exists, with a missing current
        // value shown as 0, for example "3/10 · ".
        string progress = o.Required is > 0 ? $"{o.Current.GetValueOrDefault().ToString("N0", Turkish)}/{o.Required.Value.ToString("N0", Turkish)} · " : "";
        // Example: "NPC batır: 3/10 · <targets> · açık · elle yapılmalı", where the last part
        // appears only for open, non-automated objectives.
        return $"{o.Title}: {progress}{(o.Detail.Length > 0 ? o.Detail + " · " : "")}{o.StateLabel}" + (o.Open && !o.Automated ? " · elle yapılmalı" : "");
    }

    /// <summary>
    /// Null rewards give an empty list. A reward without its own name is named from its kind and
    /// item id.
    /// </summary>
    public static IReadOnlyList<QuestRewardView> Rewards(QuestInfo q) => (q.Rewards ?? []).Select(r =>
    {
        string name = r.Name.Length > 0 ? r.Name : GameNames.Loot(r.Kind, r.ItemId);
        // A possible reward with deviation 5 that unlocks something reads "olası · ±5 · kilit
        // açar". A deviation of zero is left out.
        string detail = (r.Potential ? "olası" : "kesin") + (r.Deviation != 0 ? " · ±" + r.Deviation.ToString("N0", Turkish) : "") + (r.Unlock ? " · kilit açar" : "");
        return new QuestRewardView(name, r.Amount, r.Potential, detail);
    }).ToArray();

    public static string Requirement(QuestRequirement r)
    {
        var properties = r.Properties;
        // Returns the value of the first key whose value is not blank, or null if every key is
        // missing or blank.
        string? First(params string[] keys) => keys.Select(k => properties.GetValueOrDefault(k)).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
        string value = r.Kind switch
        {
            "PLAYERLEVEL" or "PLAYERLEVELEXACT" => First("LEVEL_PROPERTY", "VALUE_PROPERTY") is { } level
                ? (r.Kind == "PLAYERLEVELEXACT" ? "tam seviye " : "en az seviye ") + level
                : "",
            "PLAYERLEVELRANGE"
                => "seviye " + (First("MIN_PROPERTY") ?? "?") + "–" + (First("MAX_PROPERTY") ?? "?"),
            "QUESTNOTACCEPTED" or "QUESTDONE" or "QUESTNOTDONE" or "QUESTACCEPTED" => First("ID_PROPERTY", "IDS_PROPERTY") is { } q
                ? string.Join(", ", q.Split(',', ';', ' ').Where(v => int.TryParse(v, out _)).Select(v => QuestKnowledge.Find("Quests", int.Parse(v, CultureInfo.InvariantCulture))?.Name ?? "görev #" + v))
                : "",
            "DELIVERITEM" or "ITEMPOSSESION" or "SPENDITEMONQUESTS"
                => QuestKnowledge.InventoryKind(First("ITEM_TYPE_PROPERTY") ?? "") is { Length: > 0 } kind && int.TryParse(First("ID_PROPERTY"), out var id)
                    ? GameNames.Item(kind, id) + " × " + (First("VALUE_PROPERTY") ?? "?")
                    : "",
            _ => ""
        };
        string state = r.State switch { "ALREADY_DONE" => "sağlandı", "DOABLE" => "sağlanabilir", "NOT_DOABLE" => "sağlanmıyor", _ => "" };
        // Example: "Seviye şartı: en az seviye 10 · sağlandı". An empty value drops the colon, and
        // an unknown state drops the suffix.
        return KindTitle(r.Kind) + (value.Length > 0 ? ": " + value : "") + (state.Length > 0 ? " · " + state : "");
    }

    /// <summary>
    /// Sources are tried in order: quest window mode, the observed giver (NPC type name if it has
    /// one, else the giver name, plus the map), the catalog accept NPC, then whether the quest is
    /// already active.
    /// </summary>
    public static string Acceptance(QuestInfo q) => q.AcceptanceMode == "QuestWindow"
        ? "Görev penceresinden"
        : q.Giver is { } g ? (g.TypeId > 0 ? GameNames.Npc(g.TypeId) : g.Name) + " · " + GameNames.Map(g.MapId)
        : QuestGiverCatalog.Find(q.Id) is { AcceptTypeId: > 0 } hint ? GameNames.Npc(hint.AcceptTypeId) + " (rehber bilgisi)"
        : q.Active ? "Kabul edildi" : "Verici henüz bilinmiyor";

    /// <summary>
    /// Automatic completion comes first, then an observed hand-in NPC, then window hand-in, then
    /// the catalog redeem NPC, and finally an unknown completion mode.
    /// </summary>
    public static string Completion(QuestInfo q) => q.CompletionMode == "Automatic"
        ? "Hedefler bitince sunucuda otomatik"
        : q.RedeemNpcId > 0 ? "Teslim: " + GameNames.Npc(q.RedeemNpcId)
        : q.CompletionMode == "QuestWindow" ? "Görev penceresinden ödül al"
        : QuestGiverCatalog.Find(q.Id) is { RedeemTypeId: > 0 } hint ? "Teslim: " + GameNames.Npc(hint.RedeemTypeId) + " (rehber bilgisi)"
        : "Bitiş biçimi henüz bilinmiyor";

    /// <summary>
    /// An observed name that starts with the "title not read" text is treated as missing. The name
    /// then comes from known data, or "Görev #id" as a last resort.
    /// </summary>
    public static string DisplayName(QuestInfo? q, int id)
    {
        string name = q?.Name ?? "";
        return name.Length > 0 && !name.StartsWith("Başlığı okunmadı", StringComparison.Ordinal)
            ? name
            : QuestKnowledge.Find("Quests", id)?.Name is { Length: > 0 } known ? known : $"Görev #{id}";
    }

    /// <summary>
    /// Combines every helper into one view. The snapshot only adds stock figures, and phase is
    /// copied into the view unchanged.
    /// </summary>
    public static QuestView View(QuestInfo q, GameSnapshot? s = null, bool completed = false, string phase = "")
    {
        // Placeholder conditions and return-to-giver conditions are not listed as objectives.
        var objectives = q.Conditions.Where(c => c.Kind is not "EMPTY" and not "RETURNTOQUESTGIVER").Select(c => Objective(c, s)).ToArray();
        // Only objectives with a required count, or already done, feed the average. Counted
        // objectives at 0.5 and 1 give an overall progress of 0.75.
        var counted = objectives.Where(o => o.Required is > 0 || o.Done).ToArray();
        // This repeats the completion and hand-in test from StateLabel, so a quest ready to hand
        // in shows full progress.
        bool done = completed || q.State == "COMPLETED" || (q.Active && (q.Redeemable || q.State is "FINISHED" or "REDEEMABLE"));
        double progress = done ? 1 : counted.Length == 0 ? 0 : counted.Average(o => o.Progress);
        string description = q.Description.Length > 0 ? q.Description : QuestKnowledge.Find("Quests", q.Id)?.Description ?? "";
        string title = DisplayName(q, q.Id);
        string state = StateLabel(q, completed);
        string[] lines = objectives.Where(o => o.Open).Select(ObjectiveLine).ToArray();
        // The summary lists only open objective lines. If none are open and every objective is
        // done, it says all objectives are complete instead.
        string summary = state + (lines.Length > 0
            ? " · " + string.Join(" | ", lines)
            : objectives.Length > 0 && objectives.All(o => o.Done) ? " · tüm hedefler tamam" : "");
        // Fail conditions are rendered with the same objective formatting, and preconditions
        // through Requirement.
        return new QuestView(q.Id, title, q.Type, TypeLabel(q.Type), CategoryLabel(QuestManager.Category(q)),
            q.State, state, phase, description, objectives, Rewards(q),
            (q.Preconditions ?? []).Select(Requirement).ToArray(),
            (q.FailConditions ?? []).Select(c => ObjectiveLine(Objective(c, s))).ToArray(),
            Acceptance(q), Completion(q), q.RequiredLevel, progress, q.Active, q.DetailsKnown, summary);
    }
}
