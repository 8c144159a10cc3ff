/*
 * Immutable link from a guide entry to one game type id, with its confidence, map ids, names and
 * the source file path and SHA-256 hash.
 */
namespace Wellatra.Core;

public sealed record OfficialNativeBinding
{
    public int TypeId { get; init; }
    public string Confidence { get; init; } = "";
    public IReadOnlyList<int> CandidateMapIds { get; init; } = Array.Empty<int>();
    public IReadOnlyList<int> ReportedMapIds { get; init; } = Array.Empty<int>();
    public string NameEn { get; init; } = "";
    public string LocalName { get; init; } = "";
    public string SourcePath { get; init; } = "";
    public string SourceSha256 { get; init; } = "";
    /// <summary>
    /// Null when no generation time was reported.
    /// </summary>
    public DateTimeOffset? ReportedGeneratedAt { get; init; }
}
