/*
 * Records describing one player control command, with its sequence, session, map, target and
 * control epoch, and a control owner paired with an epoch.
 */
namespace Wellatra.Core;

public sealed record GameControlIntent(
	long Sequence,
	string SessionId,
	int MapId,
	string ServerId,
	string PlayerId,
	string Kind,
	Position? Position = null,
	string? EntityId = null,
	int InstanceId = 0,
	int AmmunitionId = 0,
	string Source = "Human",
	long ControlEpoch = 0,
	int TargetMapId = 0,
	int ItemId = 0);

public record ControlOwnership(string Owner, long Epoch);
