using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>
/// A message row as the backend returns it. Data is shared, not copied, and the computed members
/// read it at call time, so Visible changes once expires_at passes.
/// </summary>
public sealed class Message(JsonObject data)
{
    public JsonObject Data { get; } = data;
    public string Id => Json.Text(Data, "id");
    public string Sender => Json.Text(Data, "sender_id");
    public string Kind => Json.Text(Data, "message_type", "text");
    public string Content => Json.Text(Data, "content");
    public string? Media => Json.Text(Data, "media_url") is { Length: > 0 } url ? url : null;
    public bool Visible => string.IsNullOrEmpty(Json.Text(Data, "deleted_at")) && !Json.Flag(Data, "is_deleted")
        && !(DateTimeOffset.TryParse(Json.Text(Data, "expires_at"), out var expires) && expires <= DateTimeOffset.UtcNow);
    public string Time => DateTimeOffset.TryParse(Json.Text(Data, "created_at"), out var created) ? created.ToLocalTime().ToString("HH:mm") : "";

    /// <summary>
    /// The text shown for a message without a body: a label for its kind.
    /// </summary>
    public static string PreviewOf(JsonObject data) => Json.Text(data, "message_type", "text") switch
    {
        "image" => "Фото",
        "video" => "Видео",
        "video_note" => "Видеосообщение",
        "voice" => "Голосовое сообщение",
        "file" => "Файл",
        _ => data["status_id"] is not null ? "Публикация" : "Сообщение",
    };
}

/// <summary>
/// A conversation; Peer is the other member of a direct chat and Data the raw row.
/// </summary>
public sealed record Conversation(string Id, string Name, string Type, string? Peer, string Avatar, JsonObject Data);

public static class MessageActionPolicy
{
    /// <summary>
    /// Only the owner's own visible text, photo or video can be edited, never a single-view
    /// one, and media must be stored on the given backend.
    /// </summary>
    public static bool CanEditOwn(Message row, string owner, Uri origin) =>
        row.Sender == owner && row.Visible && !Json.Flag(row.Data, "voice_once")
        && (row.Kind == "text" || (row.Kind is "image" or "video" && Uri.TryCreate(origin, row.Media, out var media) && media.Host == origin.Host));
}
