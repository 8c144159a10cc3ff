/*
 * Shared JSON settings for the embedded data files, the boss-history file and the auction ledger,
 * and the plain-text cleanup that the definition parser applies to matched snippets.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Wellatra.Core;

public static class Wire
{
    /// <summary>Web defaults: camelCase names, case-insensitive reading.</summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads one property of an embedded data file. A missing resource or property throws, which
    /// fails the initializer of the type that loads it.
    /// </summary>
    internal static T Resource<T>(string name, string property)
    {
        using var stream = typeof(Wire).Assembly.GetManifestResourceStream("Wellatra.Core." + name)
            ?? throw new InvalidDataException(name + " bulunamadı.");
        using var document = JsonDocument.Parse(stream);
        return document.RootElement.GetProperty(property).Deserialize<T>(Json)!;
    }
}

public static partial class Cleanup
{
    [GeneratedRegex("<[^>]*>")]
    private static partial Regex Tag();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Space();

    /// <summary>
    /// Tags go first, so an entity-encoded bracket such as &amp;lt;b&amp;gt; survives as text.
    /// </summary>
    public static string PlainText(string text) => Space().Replace(WebUtility.HtmlDecode(Tag().Replace(text, " ")), " ").Trim();
}
