/*
 * Plain records carry chat state between a session and its clients: a snapshot bundles status,
 * rooms and received messages, and a send request names the session, room path and text.
 */
namespace Wellatra.Core;

public record ChatRoom(string Path, string Name, string Type, bool CanSend = false)
{
    /// <summary>
    /// Type is upper-cased before matching, so "guild" and "GUILD" get the same label; any unlisted
    /// type falls back to the room's own Name.
    /// </summary>
    public string DisplayName => Type.ToUpperInvariant() switch
    {
        "GLOBAL" => "Global",
        "INSTANCE" => "Sunucu",
        "GUILD_SEARCH" => "Lonca arama",
        "GUILD" => "Lonca",
        "GROUP" => "Grup",
        "WHISPER" => "Özel mesajlar",
        _ => Name
    };
}

public record ChatMessage(
    string Id,
    string RoomPath,
    DateTimeOffset At,
    string UserName,
    string ClanTag,
    string Text,
    bool Whisper = false);

public record ChatSnapshot
{
    public string SessionId { get; init; } = "";
    public string Status { get; init; } = "Disconnected";
    public string Detail { get; init; } = "Sohbet oturumu bekleniyor.";
    public bool CanSend { get; init; }
    public DateTimeOffset ReceivedAt { get; init; }
    public List<ChatRoom> Rooms { get; init; } = [];
    public List<ChatMessage> Messages { get; init; } = [];
}

public record ChatSendRequest(string SessionId, string RoomPath, string Text);
