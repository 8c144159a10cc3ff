/*
 * Read-only lookups over the embedded data files: game catalog entries per space, knowledge
 * entries per category, work-map names, the guide's quest-giver hints and the official guide's
 * NPC and admiral knowledge. Each file loads once, when its type initializes.
 */
namespace Wellatra.Core;

public static class GameCatalog
{
    private static readonly Dictionary<(string Space, int Id), CatalogItem> Items =
        Wire.Resource<Dictionary<string, List<CatalogItem>>>("game-catalog.json", "spaces")
            .SelectMany(space => space.Value.Select(item => (space.Key, item)))
            .ToDictionary(v => (v.Key, v.item.Id), v => v.item);

    public static CatalogItem? Find(string space, int id) => Items.GetValueOrDefault((space, id));

    /// <summary>The entry's name, resolved or not; else the space's label with the id.</summary>
    public static string Name(string space, int id) => Find(space, id)?.Name ?? space switch
    {
        "npc" => "NPC",
        "box" => "Öğe",
        "monster" => "Canavar",
        "ammo" => "Mühimmat",
        "torpedo" => "Torpido",
        "harpoon" => "Zıpkın",
        _ => "Eşya"
    } + $" #{id}";
}

public record GameKnowledgeEntry(string Name, string Description = "", string Definition = "");

public static class QuestKnowledge
{
    private static readonly Dictionary<string, Dictionary<int, GameKnowledgeEntry>> Categories =
        Wire.Resource<Dictionary<string, Dictionary<int, GameKnowledgeEntry>>>("quest-knowledge.json", "categories");

    public static GameKnowledgeEntry? Find(string category, int id) => Categories.GetValueOrDefault(category)?.GetValueOrDefault(id);

    /// <summary>
    /// Item kind behind a condition's loot type, given by code ("4") or name; empty when the loot
    /// carries no item.
    /// </summary>
    public static string InventoryKind(string itemType) => GameNames.LootKind(GameNames.LootTypeName(itemType)) ?? "";
}

public static class WorkmapCatalog
{
    public static readonly IReadOnlyList<CatalogItem> Maps = Wire.Resource<List<CatalogItem>>("workmaps.json", "maps");

    public static string Name(int id) => Maps.FirstOrDefault(m => m.Id == id)?.Name ?? $"Harita #{id}";
}

/// <summary>NPC type ids where the guide says a quest is accepted and handed in; 0 when unknown.</summary>
public record QuestGiverHint(int QuestId, int AcceptTypeId, int RedeemTypeId);

public static class QuestGiverCatalog
{
    private static readonly Dictionary<int, QuestGiverHint> Hints =
        Wire.Resource<List<QuestGiverHint>>("quest-givers.json", "quests").ToDictionary(h => h.QuestId);

    public static QuestGiverHint? Find(int questId) => Hints.GetValueOrDefault(questId);
}

public sealed record OfficialKnowledge
{
    public static readonly OfficialKnowledge Default = Wire.Resource<OfficialKnowledge>("official-knowledge.json", "knowledge");

    public IReadOnlyList<OfficialNpcKnowledge> Npcs { get; init; } = Array.Empty<OfficialNpcKnowledge>();
    public IReadOnlyList<AdmiralSpawnRule> AdmiralSpawnRules { get; init; } = Array.Empty<AdmiralSpawnRule>();

    /// <summary>
    /// An entry whose own TypeId matches gives its map ids; a matching native binding gives the
    /// binding's map ids.
    /// </summary>
    public IEnumerable<int> CandidateMaps(int typeId) => Npcs
        .SelectMany(n => (n.TypeId == typeId ? n.CandidateMapIds : [])
            .Concat(n.NativeBindings.Where(b => b.TypeId == typeId).SelectMany(b => b.CandidateMapIds)))
        .Distinct();
}
