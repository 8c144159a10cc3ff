/*
 * Immutable record of what official guides say about one game character, combining descriptive
 * text with links to game type ids and the evidence behind them.
 */
namespace Wellatra.Core;

public sealed record OfficialNpcKnowledge
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
    public IReadOnlyList<string> Aliases { get; init; } = Array.Empty<string>();
    public string World { get; init; } = "";
    /// <summary>
    /// This single optional id is kept apart from NativeBindings, which can hold several ids; the
    /// record does not keep the two in step.
    /// </summary>
    public int? TypeId { get; init; }
    public IReadOnlyList<OfficialNativeBinding> NativeBindings { get; init; } = Array.Empty<OfficialNativeBinding>();
    public string Kind { get; init; } = "";
    public string MapText { get; init; } = "";
    /// <summary>
    /// Nothing here ties these numeric ids to the free-form MapText above.
    /// </summary>
    public IReadOnlyList<int> CandidateMapIds { get; init; } = Array.Empty<int>();
    public string SpawnRequirement { get; init; } = "";
    public IReadOnlyList<string> Facts { get; init; } = Array.Empty<string>();
    public IReadOnlyList<OfficialEvidence> Evidence { get; init; } = Array.Empty<OfficialEvidence>();
    public IReadOnlyList<string> Unknown { get; init; } = Array.Empty<string>();
}
