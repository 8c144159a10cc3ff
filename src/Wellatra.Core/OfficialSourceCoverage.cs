/*
 * Immutable summary of how far the official guide material was gathered: link, thread and page
 * counts fetched, counts of unresolved ids, spawn rules and objectives, plus lists of failures,
 * guide links and per-guide coverage.
 */
namespace Wellatra.Core;

public sealed record OfficialSourceCoverage
{
    public int QuestMenuLinks { get; init; }
    public int QuestGuideThreads { get; init; }
    public int QuestGuideThreadsFetched { get; init; }
    public int QuestGuidePagesFetched { get; init; }
    public int NpcPagesFetched { get; init; }
    public bool Complete { get; init; }
    public int UnknownNativeNpcIds { get; init; }
    public int UnknownNativeQuestIds { get; init; }
    public int UnparsedSpawnRules { get; init; }
    public int UnknownObjectiveMappings { get; init; }
    /// <summary>
    /// The lists default to empty arrays, so a record built without them reads as having none.
    /// </summary>
    public IReadOnlyList<OfficialSourceFailure> Failures { get; init; } = Array.Empty<OfficialSourceFailure>();
    public IReadOnlyList<OfficialGuideLink> GuideLinks { get; init; } = Array.Empty<OfficialGuideLink>();
    public IReadOnlyList<OfficialGuideCoverage> GuideCoverage { get; init; } = Array.Empty<OfficialGuideCoverage>();
}
