/*
 * Resolves raw game identifiers into display names by trying sources in a fixed order: names the
 * game reported at runtime (stored by Learn), then resolved game-catalog entries, then the
 * knowledge files through Knowledge, and finally a kind label with the id appended. Enum-style
 * labels load once from an embedded JSON resource when the type initializes. Loot rows pass
 * through LootTypeName (numeric code to loot name), then LootKind (loot name to item kind), and
 * then Item or a loot-type label. Live is a concurrent dictionary, so Learn can add names while
 * other threads read them.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Wellatra.Core;

/// <summary>Turns raw game identifiers into player-facing names.</summary>
public static partial class GameNames
{
    /// <summary>
    /// Runs once, from the static initializer of Labels. A missing resource yields an empty table,
    /// so Label then always returns null and Group always returns an empty dictionary. A resource
    /// without a "groups" property makes GetProperty throw, which fails the type's initialization.
    /// </summary>
    private static Dictionary<string, Dictionary<string, string>> LoadLabels()
    {
        using Stream? stream = typeof(GameNames).Assembly.GetManifestResourceStream("Wellatra.Core.game-labels.json");
        if (stream is null)
        {
            return new();
        }

        using JsonDocument document = JsonDocument.Parse(stream);
        return document.RootElement.GetProperty("groups").Deserialize<Dictionary<string, Dictionary<string, string>>>(Wire.Json) ?? new();
    }

    // Names the game itself reported; they outrank the catalog and the knowledge files.
    private static readonly ConcurrentDictionary<(string Kind, int Id), string> Live = new();

    /// <summary>Remembers the names the client had fetched for its own items; the real game gave these.</summary>
    public static void Learn(IEnumerable<GameName>? names)
    {
        if (names is null)
        {
            return;
        }

        foreach (GameName name in names)
        {
            // Entries are skipped unless the id is positive, the kind is 1 to 40 characters long,
            // and the name is non-blank and at most 200 characters.
            if (name.Id <= 0 || name.Kind.Length is not (> 0 and <= 40) || string.IsNullOrWhiteSpace(name.Name) || name.Name.Length > 200)
            {
                continue;
            }

            // A later entry with the same kind and id overwrites the earlier one. The stored name
            // is trimmed.
            Live[(name.Kind, name.Id)] = name.Name.Trim();
        }
    }

    public static int LiveCount => Live.Count;

    private static readonly Dictionary<string, Dictionary<string, string>> Labels = LoadLabels();

    /// <summary>
    /// A value's position in this array is its numeric loot code. LootTypeName maps "2" to "EXP",
    /// and LootTypeLabel uses the position as the knowledge id.
    /// </summary>
    private static readonly string[] LootTypes =
    [
        "VOID", "ELITE_POINTS", "EXP", "ACTION_ITEMS", "NON_PERISHABLE_GOODS", "UNUSED_PERISHABLE_GOODS", "SHIP_DESIGN", "AMMUNITION",
        "HARPOONS", "BONUS_MAPS", "BONUS_MAP_PIECE", "SAILS", "SHIP_EXTENSIONS", "CREW_MEMBER", "BUFFS", "ADMIRAL_POINTS", "PET",
        "PREMIUM", "SUBSCRIPTION", "CANNONS", "BATTLE_POINTS", "EXTENDABLE_DESIGN_UNUSED", "EVENT_PUZZLE", "INCREASED_HP",
        "DECREASED_HP", "LEVEL", "BADGES", "SPAWNQUEUE", "GEM", "FACTIONREPUTATION", "GEMCRAFTINGMATERIAL", "INCREASED_VP",
        "ARENAPOINTS", "UNUSED_COOLDOWNS", "PIRATES", "BOOSTER", "BOOSTERSLOT", "EVENTPOINTS", "CURRENCY", "DEBUFFS", "QUESTITEMS",
        "TROPHY", "TROPHYSLOT", "SHOP_PACKAGES", "SKILLPOINTS", "TOKENS", "ACTION", "CRAFTRECIPES", "CRAFTCOMPONENTS", "POINTS",
        "STATE_PUZZLE", "QUESTXP", "PROPELLERS", "TORPEDOES", "LAUNCHERS", "CORES", "CAPTAIN_MANEUVERS", "PLAYERTITLES"
    ];

    /// <summary>Localized label for an enum-style code, or null when unknown.</summary>
    public static string? Label(string group, string key)
        => Labels.GetValueOrDefault(group)?.GetValueOrDefault(key) is { Length: > 0 } label ? label : null;

    /// <summary>Every label of a group; empty dictionary for unknown groups.</summary>
    public static IReadOnlyDictionary<string, string> Group(string group)
        => Labels.GetValueOrDefault(group) ?? new Dictionary<string, string>();

    /// <summary>Knowledge category for an item kind.</summary>
    public static string Category(string kind) => kind switch
    {
        "ACTIONITEMS" => "ActionItems",
        "BALLS" => "Ammunition",
        "CANNONS" => "Weapons",
        "CURRENCY" => "Currency",
        "CREW" => "CrewMembers",
        "EXTENSIONS" => "ShipExtensions",
        "GEMS" => "Gems",
        "GEMCRAFTINGMATERIALS" => "CraftingMaterials",
        "HARPOONS" => "Harpoons",
        "NONPERISHABLE" => "NonPerishableGoods",
        "PIRATES" => "Pirates",
        "SAILS" => "Sails",
        "PETS" => "pet",
        "QUESTITEMS" => "QuestItems",
        "BOOSTER" => "Booster",
        "TROPHY" => "Trophies",
        "SKILLPOINTS" => "SkillPoints",
        "TOKENS" => "Tokens",
        "CRAFTRECIPES" => "CraftRecipes",
        "CRAFTCOMPONENTS" => "CraftComponents",
        "POINTS" => "Points",
        "BONUSMAPS" => "Maps",
        "BUFFS" => "Buff",
        "STATEPUZZLEPARTS" => "StatePuzzlePart",
        "PROPELLERS" => "Propellers",
        "TORPEDOES" => "Torpedoes",
        "LAUNCHERS" => "Launchers",
        "CORES" => "Cores",
        "SHIPDESIGNS" => "ShipDesigns",
        "PLAYERTITLES" => "PlayerTitles",
        "BADGES" => "Badge",
        "PREMIUM" => "premium",
        "SUBSCRIPTION" => "subscriptions",
        "DEBUFFS" => "Debuff",
        "EVENTPUZZLE" => "EventPuzzle",
        _ => kind
    };

    /// <summary>Player-facing label of an item kind, used when the item's own name is unknown.</summary>
    public static string KindLabel(string kind) => kind switch
    {
        "CURRENCY" => "Para birimi",
        "BALLS" => "Mühimmat",
        "TORPEDOES" => "Torpido",
        "HARPOONS" => "Zıpkın",
        "ACTIONITEMS" => "Aksiyon eşyası",
        "NONPERISHABLE" => "Kalıcı eşya",
        "QUESTITEMS" => "Görev eşyası",
        "GEMS" => "Taş",
        "POINTS" => "Puan",
        "CANNONS" => "Top",
        "CREW" => "Mürettebat",
        "EXTENSIONS" => "Gemi eklentisi",
        "SAILS" => "Yelken",
        "PETS" => "Evcil hayvan",
        "PIRATES" => "Korsan",
        "PROPELLERS" => "Pervane",
        "LAUNCHERS" => "Fırlatıcı",
        "CORES" => "Çekirdek",
        "GEMCRAFTINGMATERIALS" => "Taş malzemesi",
        "CRAFTCOMPONENTS" => "Üretim bileşeni",
        "CRAFTRECIPES" => "Tarif",
        "BOOSTER" => "Destek",
        "TROPHY" => "Kupa",
        "SKILLPOINTS" => "Yetenek puanı",
        "TOKENS" => "Jeton",
        "BONUSMAPS" => "Bonus harita",
        "BUFFS" => "Güçlendirme",
        "STATEPUZZLEPARTS" => "Yapboz parçası",
        "SHIPDESIGNS" => "Gemi tasarımı",
        "PLAYERTITLES" => "Unvan",
        "BADGES" => "Nişan",
        "PREMIUM" => "Premium",
        "SUBSCRIPTION" => "Abonelik",
        _ => kind
    };

    // Item kinds that have their own space in the game catalog.
    private static string? CatalogSpace(string kind) => kind switch
    {
        "BALLS" => "ammo",
        "TORPEDOES" => "torpedo",
        "HARPOONS" => "harpoon",
        "ACTIONITEMS" => "item",
        _ => null
    };

    /// <summary>
    /// The catalog is queried twice. A resolved entry is accepted before the knowledge files; an
    /// unresolved one only after them, as the last named source. Example: Item("BALLS", 7) with no
    /// live name, an unresolved catalog entry and no knowledge entry returns that entry's Name.
    /// Item("GEMS", 5) with nothing known returns "Taş #5".
    /// </summary>
    public static string Item(string kind, int id)
    {
        // The game said it about itself: this is its own name, not a reconstruction from old dumps.
        if (Live.TryGetValue((kind, id), out string? live))
        {
            return live;
        }

        string? space = CatalogSpace(kind);
        if (space is not null && GameCatalog.Find(space, id) is { Resolved: true } resolved)
        {
            return resolved.Name;
        }

        // Bonus maps get a second knowledge lookup under the "Bonusmap" category before the
        // fallbacks run.
        return Knowledge(Category(kind), id) is { } named ? named
            : kind == "BONUSMAPS" && Knowledge("Bonusmap", id) is { } bonusMap ? bonusMap
            : space is not null && GameCatalog.Find(space, id) is { } listed ? listed.Name
            : $"{KindLabel(kind)} #{id}";
    }

    public static string Currency(int id) => Item("CURRENCY", id);

    /// <summary>
    /// Uses the same order as Item, with live names stored under kind "NPC". Unlike Item, an
    /// unresolved catalog entry is never used here; the chain falls through to Knowledge and then
    /// to "NPC #id".
    /// </summary>
    public static string Npc(int typeId)
        => (Live.TryGetValue(("NPC", typeId), out string? live) ? live
            : GameCatalog.Find("npc", typeId) is { Resolved: true } found ? found.Name : null)
        ?? Knowledge("NPCs", typeId) ?? $"NPC #{typeId}";

    /// <summary>
    /// Has no live-name step: a resolved catalog entry, then Knowledge, then a numbered fallback.
    /// Monster below follows the same pattern.
    /// </summary>
    public static string Box(int typeId)
        => GameCatalog.Find("box", typeId) is { Resolved: true } found ? found.Name : Knowledge("Boxes", typeId) ?? $"Öğe #{typeId}";

    public static string Monster(int typeId)
        => GameCatalog.Find("monster", typeId) is { Resolved: true } found ? found.Name : Knowledge("Monsters", typeId) ?? $"Canavar #{typeId}";

    /// <summary>
    /// WorkmapCatalog is consulted only for ids it lists. Other ids go to the knowledge files.
    /// </summary>
    public static string Map(int mapId)
        => WorkmapCatalog.Maps.Any(m => m.Id == mapId) ? WorkmapCatalog.Name(mapId) : Knowledge("Maps", mapId) ?? $"Harita #{mapId}";

    /// <summary>Wellatra's stat keys travel in English (speed, propcapacity, aim_arc); the client shows the player's own language.</summary>
    public static string ShipStat(string attribute) => Label("AmsAttribute", attribute) ?? attribute;

    /// <summary>
    /// Unknown codes come back unchanged, so the caller always gets a string.
    /// </summary>
    public static string FailReason(string code) => Label("UserActionFailedReason", code) ?? code;

    /// <summary>Item kind behind a loot type, or null when the loot carries no item.</summary>
    public static string? LootKind(string lootType) => lootType switch
    {
        "ACTION_ITEMS" => "ACTIONITEMS",
        "NON_PERISHABLE_GOODS" => "NONPERISHABLE",
        "SHIP_DESIGN" => "SHIPDESIGNS",
        "AMMUNITION" => "BALLS",
        "HARPOONS" => "HARPOONS",
        "BONUS_MAPS" => "BONUSMAPS",
        "SAILS" => "SAILS",
        "SHIP_EXTENSIONS" => "EXTENSIONS",
        "CREW_MEMBER" => "CREW",
        "BUFFS" => "BUFFS",
        "PET" => "PETS",
        "CANNONS" => "CANNONS",
        "BADGES" => "BADGES",
        "GEM" => "GEMS",
        "GEMCRAFTINGMATERIAL" => "GEMCRAFTINGMATERIALS",
        "PIRATES" => "PIRATES",
        "BOOSTER" => "BOOSTER",
        "CURRENCY" => "CURRENCY",
        "DEBUFFS" => "DEBUFFS",
        "QUESTITEMS" => "QUESTITEMS",
        "TROPHY" => "TROPHY",
        "SKILLPOINTS" => "SKILLPOINTS",
        "TOKENS" => "TOKENS",
        "CRAFTRECIPES" => "CRAFTRECIPES",
        "CRAFTCOMPONENTS" => "CRAFTCOMPONENTS",
        "POINTS" => "POINTS",
        "STATE_PUZZLE" => "STATEPUZZLEPARTS",
        "PROPELLERS" => "PROPELLERS",
        "TORPEDOES" => "TORPEDOES",
        "LAUNCHERS" => "LAUNCHERS",
        "CORES" => "CORES",
        "PLAYERTITLES" => "PLAYERTITLES",
        "EVENT_PUZZLE" => "EVENTPUZZLE",
        "GEMCRAFTINGMATERIALS" or "ACTIONITEMS" or "SHIPDESIGNS" or "EXTENSIONS" or "BALLS"
            or "BONUSMAPS" or "NONPERISHABLE" or "CREW" or "PETS" or "GEMS" => lootType,
        _ => null
    };

    /// <summary>
    /// Accepts either a numeric code or an already-named loot type. Names, negative numbers and
    /// numbers past the array end pass through unchanged: "7" gives "AMMUNITION", while "-1" stays
    /// "-1".
    /// </summary>
    public static string LootTypeName(string raw) => int.TryParse(raw, out int number) && number >= 0 && number < LootTypes.Length ? LootTypes[number] : raw;

    /// <summary>Player-facing label of a loot type without an item behind it.</summary>
    public static string LootTypeLabel(string lootType)
    {
        string name = LootTypeName(lootType);
        // IndexOf returns -1 for unknown names. Index 0 (VOID) is also excluded below, so neither
        // triggers a knowledge lookup. Example: "PREMIUM" sits at index 17, so
        // Knowledge("LootType", 17) is tried, and the raw name is returned if that fails.
        int index = Array.IndexOf(LootTypes, name);
        return name switch
        {
            "EXP" => "Tecrübe",
            "ELITE_POINTS" => "Elit puanı",
            "LEVEL" => "Seviye",
            "ADMIRAL_POINTS" => "Amiral puanı",
            "BATTLE_POINTS" => "Savaş puanı",
            "QUESTXP" => "Görev tecrübesi",
            "FACTIONREPUTATION" => "İtibar",
            "ARENAPOINTS" => "Arena puanı",
            "EVENTPOINTS" => "Etkinlik puanı",
            _ => (index > 0 ? Knowledge("LootType", index) : null) ?? name
        };
    }

    /// <summary>Name of one loot row: the item when it has one, else the loot type's label.</summary>
    public static string Loot(string lootType, int itemId)
    {
        // Normalizes first, so callers may pass the numeric code or the name.
        string name = LootTypeName(lootType);
        string? kind = LootKind(name);
        // An itemId of zero or less means the row carries no item, so it is labelled by loot type.
        // Example: Loot("7", 12) maps "AMMUNITION" to "BALLS" and returns Item("BALLS", 12).
        if (kind is not null && itemId > 0)
        {
            return Item(kind, itemId);
        }

        // Faction reputation reuses itemId as the faction's id in the knowledge files.
        if (name == "FACTIONREPUTATION" && itemId > 0 && Knowledge("Factions", itemId) is { } faction)
        {
            return faction + " itibarı";
        }

        // The name is already normalized here; passing it to LootTypeLabel's LootTypeName call
        // again leaves it unchanged.
        return LootTypeLabel(name);
    }

    /// <summary>
    /// Captures the referenced category (letters only) and its numeric id, which Knowledge resolves
    /// recursively.
    /// </summary>
    [GeneratedRegex(@"<ref>wellatra\.labels\.([A-Za-z]+)\.(\d+)</ref>")]
    private static partial Regex Reference();

    /// <summary>Name from the knowledge files, with references to other entries resolved; null when unknown.</summary>
    public static string? Knowledge(string category, int id, int depth = 0)
    {
        GameKnowledgeEntry? entry = QuestKnowledge.Find(category, id);
        if (entry is null || string.IsNullOrWhiteSpace(entry.Name))
        {
            return null;
        }

        string name = entry.Name;
        // Each nested reference raises depth. At depth 4 a name is no longer expanded, so a chain
        // more than four references deep leaves a tag in place.
        if (depth < 4 && name.Contains("<ref>", StringComparison.Ordinal))
        {
            // A reference that cannot be resolved keeps its raw tag text; the check below then
            // turns the whole name into null.
            name = Reference().Replace(name, m => Knowledge(m.Groups[1].Value, int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), depth + 1) ?? m.Value);
        }

        // Returns null when any reference tag survives, or when the name is only a placeholder of
        // the form category plus "#number". Example: "Boxes #12" under category "Boxes" counts as
        // unknown, so callers fall back to their own default text.
        return name.Contains("<ref>", StringComparison.Ordinal) || Regex.IsMatch(name, "^" + Regex.Escape(category) + @" #\d+$") ? null : name;
    }
}
