/*
 * One fired shot: its sequence, session, map, entity, instance, source and timestamp.
 */
namespace Wellatra.Core;

public record CombatShot(
    long Sequence,
    string SessionId,
    int MapId,
    string EntityId,
    int InstanceId,
    string Source,
    DateTimeOffset At);
