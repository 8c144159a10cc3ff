/*
 * Defines a movement step's outcome: its status, an optional waypoint, reason text, and failure
 * category.
 */
namespace Wellatra.Core;

public enum TerrainFailure { None, Cancelled, Stale, RouteExpired, Unavailable, Unsafe }

public sealed record TerrainMoveDecision(
    TerrainMoveStatus Status,
    Position? Waypoint = null,
    string Reason = "",
    TerrainFailure Failure = TerrainFailure.None);

public enum TerrainMoveStatus { Ready, WaitReplan, Blocked, Arrived }
