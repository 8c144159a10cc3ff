/*
 * Fleet settings record whose defaults are sector mode, mutual aid on, assist distance 45 and aid
 * at 60 percent HP.
 */
namespace Wellatra.Core;

public sealed record FleetConfig
{
	public List<string> MemberIds { get; init; } = [];
	public FleetMode Mode { get; init; } = FleetMode.Sectors;
	public List<int> MapPool { get; init; } = [];
	public bool MutualAid { get; init; } = true;
	public double AssistDistance { get; init; } = 45;
	public int AidHpPercent { get; init; } = 60;
}
