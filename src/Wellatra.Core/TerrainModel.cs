/*
 * Plain data describing a map snapshot and its blocked cells by grid coordinates.
 */
namespace Wellatra.Core;

public readonly record struct TerrainCell(int X, int Y);

public sealed record TerrainSnapshot(bool Ready, int MapId, long Revision, List<TerrainCell> BlockedCells,
    string Status = "Unknown", bool CoordinateVerified = false, long Epoch = 0);
