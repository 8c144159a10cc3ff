/*
 * Holds one announcement as an immutable record whose trailing sighting and death fields are
 * optional.
 */
namespace Wellatra.Core;

/// <summary>
/// Record equality compares every field, so entries sharing a Key but differing elsewhere are
/// unequal.
/// </summary>
public sealed record AdmiralHistoryEntry(
    string Key,
    int TypeId,
    int MapId,
    DateTimeOffset AnnouncedAt,
    string Name,
    string PlayerId,
    string ServerId,
    long AnnouncementSequence,
    string SessionId,
    string EntityId = "",
    int InstanceId = 0,
    DateTimeOffset? ObservedAt = null,
    DateTimeOffset? DiedAt = null,
    long? DeathSequence = null);
