/*
 * The game client's snapshot that the rules read: session identity, auction and inventory state,
 * quests with their conditions, work maps and the entities and announcements seen on the map.
 * Lists default to empty, so a snapshot built before any data arrives reads as having none.
 */
namespace Wellatra.Core;

public record GameSnapshot
{
    public bool Ready { get; init; }
    public bool Connected { get; init; }
    public string PlayerId { get; init; } = "";
    public string ServerId { get; init; } = "";
    public string SessionId { get; init; } = "";
    public int MapId { get; init; }
    public DateTimeOffset ReceivedAt { get; init; } = DateTimeOffset.MinValue;
    public AuctionSnapshot Auction { get; init; } = new();
    public List<InventoryBalance> InventoryBalances { get; init; } = [];
    public List<InventoryChange> InventoryChanges { get; init; } = [];
    public long InventorySequence { get; init; }
    public string StatisticsFeedId { get; init; } = "";
    public List<QuestInfo> Quests { get; init; } = [];
    public bool QuestStateReady { get; init; }
    public List<QuestNpcMap> QuestNpcMaps { get; init; } = [];
    public List<WorkMap> WorkMaps { get; init; } = [];
    public bool WorkMapStateReady { get; init; }
    public List<GameEntity> Npcs { get; init; } = [];
    public List<GameEntity> Monsters { get; init; } = [];
    public List<GameEntity> Boxes { get; init; } = [];
    public List<HuntAnnouncement> HuntAnnouncements { get; init; } = [];
    public List<AdmiralDeath> AdmiralDeaths { get; init; } = [];
}

public record GameEntity(string Id, int TypeId, int InstanceId, bool Visible, bool Attackable);

/// <summary>A map on which a quest target type was observed.</summary>
public record QuestNpcMap(int TypeId, int MapId);

/// <summary>Links lists the maps reachable from this one in a single hop.</summary>
public record WorkMap(int Id, bool Accessible, bool SafeHaven, List<int> Links);

public record HuntAnnouncement(string Source, string PlayerId, string ServerId, int TypeId, int MapId,
    DateTimeOffset ReceivedAt, long Sequence, string Name, string EntityId, int InstanceId);

public record AdmiralDeath(bool Verified, string Source, string PlayerId, string ServerId, string EntityId,
    int InstanceId, int TypeId, int MapId, DateTimeOffset ReceivedAt, long Sequence);

public record QuestCondition
{
    public int Id { get; init; }
    public string Kind { get; init; } = "";
    public string State { get; init; } = "UNKNOWN";
    public bool Supported { get; init; }
    public long? Current { get; init; }
    public long? Required { get; init; }
    public int MapId { get; init; }
    public List<int> TargetTypeIds { get; init; } = [];
    public string ItemKind { get; init; } = "";
    public List<int>? ItemIds { get; init; }
    public int TargetNpcId { get; init; }
    public Position? Coordinate { get; init; }
    public string CoordinateDisplay { get; init; } = "";
    public Dictionary<string, string>? Properties { get; init; }
    public double Radius { get; init; }
    public bool Hidden { get; init; }
}

public record QuestRequirement(string Kind, string State, Dictionary<string, string> Properties);

public record QuestGiver(int TypeId, string Name, int MapId);

/// <summary>Kind is "npc" or "monster"; each kind and type id appears once in quest-spawns.json.</summary>
public record QuestSpawnLocation(string Kind, int TypeId, List<int> MapIds);
