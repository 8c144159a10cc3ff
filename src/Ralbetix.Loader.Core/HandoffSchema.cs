using System.Text.Json.Serialization;

namespace Ralbetix.Loader.Core;

/// <summary>
/// Guncelle-ve-yeniden-baslat icin saha surecinin Loader'a devrettigi bilet.
/// </summary>
public sealed record UpdateTicket(
    [property: JsonPropertyName("Target")]       string Target,
    [property: JsonPropertyName("Stage")]        string Stage,        // indirilmis gecici dizin veya zip yolu
    [property: JsonPropertyName("ParentPid")]    int    ParentPid,    // guncellemeyi baslatan saha sureci PID
    [property: JsonPropertyName("ParentStart")]  long   ParentStart,  // saha sureci baslangic zamani
    [property: JsonPropertyName("OriginalHash")] string OriginalHash, // beklenen SHA256
    [property: JsonPropertyName("CreatedAt")]    long   CreatedAt);

/// <summary>
/// Basarisiz bir guncellemenin JSON kaydi.
/// </summary>
public sealed record UpdateFailure(
    [property: JsonPropertyName("Version")] string Version, // basarisiz aday surum
    [property: JsonPropertyName("At")]      long   At,      // basarisiz zaman damgasi
    [property: JsonPropertyName("Reason")]  string Reason);
