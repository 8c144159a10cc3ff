/*
 * Pulls quest facts out of raw definition text with regular expressions and returns small record
 * structs for display. Each public method works on its own over the same text, and blank input
 * gives an empty result, never null. ParseMetadata combines attribute-style key="value" pairs with
 * element-style tags. ParseTree walks nested treeText tags, and the objective and reward parsers
 * scan for call-like snippets and click tags. Matched text goes through Cleanup.PlainText before
 * it is kept, except objective values, which stay as matched.
 */
using System.Text.RegularExpressions;

namespace Wellatra.Core;

/// <summary>
/// Every field is null when its item is absent, and blank input returns default(QuestMetadata) with
/// all fields null.
/// </summary>
internal readonly record struct QuestMetadata(
    string? Name,
    string? Type,
    string? Category,
    int? RequiredLevel,
    string? Acceptance,
    string? Completion,
    string? Description);

internal readonly record struct QuestTreeItem(string Label, string Title);

/// <summary>
/// ActionHint names which pattern matched, and Line keeps the whole matched snippet.
/// </summary>
internal readonly record struct QuestObjectiveCandidate(string ActionHint, string Value, string Line);

internal readonly record struct QuestRewardCandidate(string Type, string Label);

internal static class QuestDefinitionParser
{
    /// <summary>
    /// Matches the attribute form key="value" or key='value'; sub-type can match here, but no case
    /// in ParseMetadata stores it.
    /// </summary>
    private static readonly Regex MetaRegex = new(
        @"(?<name>name|type|sub-type|category|required-level|acceptance|completion)\s*=\s*[""'](?<value>.*?)[""']",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex OpenGalaxyMapRegex = new(
        @"openGalaxyMap\s*\(\s*[""'](?<map>[^""']+)[""']",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// The \b and the required opening parenthesis keep openGalaxyMap( from also counting as a
    /// screen action.
    /// </summary>
    private static readonly Regex ScreenKeywordRegex = new(
        @"\b(?:open|show|display|close|hide|button)\s*\(\s*[""'](?<value>[^""']+)[""']",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    private static readonly Regex MoveToRegex = new(
        @"moveToMapXY\s*\(\s*(?<x>-?\d+)\s*,\s*(?<y>-?\d+)",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// The backreference makes the closing tag use the same reward word as the opening one, so
    /// &lt;clickCredits&gt;5&lt;/clickUridium&gt; does not match; Singleline lets a value span
    /// lines.
    /// </summary>
    private static readonly Regex RewardRegex = new(
        @"<click(?<type>Credits|Uridium|Experience|Honor)>(?<value>.*?)</click\k<type>>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline | RegexOptions.Compiled);

    /// <summary>
    /// Opening and closing names are captured separately, so a mismatched pair can match, and each
    /// caller decides whether the two must agree.
    /// </summary>
    private static readonly Regex MetadataRegex = new(
        @"<(?<name>name|type|sub-type|category|description|required-level|acceptance|completion|phase|conditions|rewards|objectives|preconditions)(?:\s[^>]*)?>(?<value>.*?)</(?<closing>name|type|sub-type|category|description|required-level|acceptance|completion|phase|conditions|rewards|objectives|preconditions)>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline | RegexOptions.Compiled);

    public static QuestMetadata ParseMetadata(string? definitionText)
    {
        if (string.IsNullOrWhiteSpace(definitionText))
            return default;

        string? name = null;
        string? type = null;
        string? category = null;
        int? requiredLevel = null;
        string? acceptance = null;
        string? completion = null;
        string? description = null;

        // The first occurrence of each key wins, because each case fires only while its slot is
        // still null.
        foreach (Match match in MetaRegex.Matches(definitionText))
        {
            string value = Cleanup.PlainText(match.Groups["value"].Value);
            switch (match.Groups["name"].Value.ToLowerInvariant())
            {
                case "name" when name is null: name = value; break;
                case "type" when type is null: type = value; break;
                case "category" when category is null: category = value; break;
                // A level that fails to parse leaves the slot null, so a later valid one still
                // counts: required-level="x" followed by required-level="12" yields 12.
                case "required-level" when requiredLevel is null && int.TryParse(value, out int level): requiredLevel = level; break;
                case "acceptance" when acceptance is null: acceptance = value; break;
                case "completion" when completion is null: completion = value; break;
            }
        }

        // The second pass fills only description and category, so a category from the attribute
        // pass is kept over one from an element.
        foreach (Match match in MetadataRegex.Matches(definitionText))
        {
            // Skips pairs such as <name>..</type>, which the pattern itself allows.
            if (!string.Equals(match.Groups["name"].Value, match.Groups["closing"].Value, StringComparison.OrdinalIgnoreCase))
                continue;

            string key = match.Groups["name"].Value.ToLowerInvariant();
            description ??= key == "description" ? Cleanup.PlainText(match.Groups["value"].Value) : null;
            category ??= key == "category" ? Cleanup.PlainText(match.Groups["value"].Value) : null;
        }

        return new QuestMetadata(name, type, category, requiredLevel, acceptance, completion, description);
    }

    public static IReadOnlyList<QuestTreeItem> ParseTree(string? definitionText)
    {
        if (string.IsNullOrWhiteSpace(definitionText))
            return Array.Empty<QuestTreeItem>();

        var values = new List<QuestTreeItem>();
        var stack = new Stack<string>();
        // Finds opening and closing treeText tags in document order, and the stack depth follows
        // how many are currently open.
        Match match = Regex.Match(definitionText, @"<treeText(?:\s[^>]*)?>|</treeText>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        while (match.Success)
        {
            string tag = match.Value;
            if (string.Equals(tag, "</treeText>", StringComparison.OrdinalIgnoreCase))
            {
                // TryPop keeps a stray closing tag from throwing on an empty stack.
                stack.TryPop(out _);
                match = match.NextMatch();
                continue;
            }

            Match titleMatch = Regex.Match(tag, "title\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            string title = string.Empty;
            if (titleMatch.Success)
            {
                title = Cleanup.PlainText(titleMatch.Groups[1].Value);
                // The label joins the parents' titles from the outermost in, skipping untitled
                // levels, and at the top level the stack is empty, so the label is an empty string.
                values.Add(new QuestTreeItem(string.Join(" > ", stack.Reverse().Where(t => t.Length > 0)), title));
            }

            // The push happens even without a title, so the matching closing tag pops the right
            // level.
            stack.Push(title);
            match = match.NextMatch();
        }

        return values;
    }

    public static IReadOnlyList<string> ParsePlainMetadataText(string? definitionText, string key)
    {
        if (string.IsNullOrWhiteSpace(definitionText))
            return Array.Empty<string>();

        string normalizedKey = key.ToLowerInvariant();
        var values = new List<string>();
        foreach (Match match in MetadataRegex.Matches(definitionText))
        {
            // Only tag names listed in MetadataRegex can ever match, and unlike ParseMetadata the
            // closing name is not compared here.
            if (!string.Equals(match.Groups["name"].Value, normalizedKey, StringComparison.OrdinalIgnoreCase))
                continue;

            string value = Cleanup.PlainText(match.Groups["value"].Value);
            if (!string.IsNullOrWhiteSpace(value))
                values.Add(value);
        }

        return values;
    }

    public static IReadOnlyList<QuestObjectiveCandidate> ParseObjectives(string? definitionText)
    {
        if (string.IsNullOrWhiteSpace(definitionText))
            return Array.Empty<QuestObjectiveCandidate>();

        var values = new List<QuestObjectiveCandidate>();
        // The three patterns run as separate passes, so results are grouped by kind rather than
        // kept in text order.
        foreach (Match match in OpenGalaxyMapRegex.Matches(definitionText))
            values.Add(new QuestObjectiveCandidate("openGalaxyMap", match.Groups["map"].Value, match.Value));
        foreach (Match match in ScreenKeywordRegex.Matches(definitionText))
            values.Add(new QuestObjectiveCandidate("screen", match.Groups["value"].Value, match.Value));
        foreach (Match match in MoveToRegex.Matches(definitionText))
            values.Add(new QuestObjectiveCandidate("moveToMapXY", $"{match.Groups["x"].Value} {match.Groups["y"].Value}", match.Value));

        return values;
    }

    public static IReadOnlyList<QuestRewardCandidate> ParseRewards(string? definitionText)
    {
        if (string.IsNullOrWhiteSpace(definitionText))
            return Array.Empty<QuestRewardCandidate>();

        return RewardRegex.Matches(definitionText)
                          .Select(match => new QuestRewardCandidate(
                              match.Groups["type"].Value,
                              Cleanup.PlainText(match.Groups["value"].Value)))
                          .Where(candidate => !string.IsNullOrWhiteSpace(candidate.Type) && !string.IsNullOrWhiteSpace(candidate.Label))
                          .ToArray();
    }
}
