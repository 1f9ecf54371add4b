/*
 * Gathers chat messages into albums: Scope decides whether an image or video can join a media
 * group and builds a conversation/sender/group key, and Key adds the reply target, forwarded state
 * and local day. Project merges adjacent messages with equal keys into ChatAlbum records.
 * SafeWatermark uses those albums to pick the last observed message dated before any unobserved
 * grouped item from another sender.
 */
namespace CaltaTor.Core;


public sealed record ChatAlbum(string Key, IReadOnlyList<Message> Items)
{
    public bool Grouped => Items.Count > 1;
    public IReadOnlyList<Message> Preview => Items.Take(5).ToArray();
    /// <summary>
    /// With 7 items, DirectlyVisible holds 4 and Overflow is 3, covering all 7; with 5 or fewer,
    /// every item is direct and Overflow is 0.
    /// </summary>
    public int Overflow => Items.Count <= 5 ? 0 : Items.Count - 4;
    public IReadOnlyList<Message> DirectlyVisible => Items.Take(Items.Count > 5 ? 4 : 5).ToArray();
    /// <summary>
    /// The conversation the album belongs to, read from its first item.
    /// </summary>
    public string ChatId => Json.Text(Items[0].Data, "conversation_id");
    /// <summary>
    /// The caption the album carries: the first non-blank caption of its items, or "".
    /// </summary>
    public string Carrier => Items.Select(item => item.Content).FirstOrDefault(text => !string.IsNullOrWhiteSpace(text)) ?? "";
}

public static class ChatAlbums
{
    public static string? Scope(Message message)
    {
        Guid groupId = default;
        bool ineligible = !message.Visible
            || string.IsNullOrWhiteSpace(message.Media)
            || Json.Flag(message.Data, "voice_once", false)
            || message.Kind is not ("image" or "video")
            || !Guid.TryParse(Json.Text(message.Data, "media_group_id", ""), out groupId)
            || groupId == Guid.Empty
            || !Guid.TryParse(message.Sender, out _)
            || !Guid.TryParse(Json.Text(message.Data, "conversation_id", ""), out _)
            || !DateTimeOffset.TryParse(Json.Text(message.Data, "created_at", ""), out _)
            || Json.Flag(message.Data, "failed", false)
            || Json.Flag(message.Data, "uploading", false)
            || Json.Flag(message.Data, "decryption_error", false)
            || Json.Text(message.Data, "upload_status", "") is "failed" or "uploading"
            || Json.Text(message.Data, "local_status", "") is "failed" or "uploading";
        // Status, snapshot or music data rule a message out even when the media checks pass.
        if (ineligible || message.Data["status_id"] is not null || message.Data["status_snapshot"] is not null
            || Json.Flag(message.Data, "music", false) || !string.IsNullOrEmpty(Json.Text(message.Data, "music_attachment_id", "")))
            return null;
        return $"{Json.Text(message.Data, "conversation_id", "")}/{message.Sender}/{groupId:D}";
    }

    public static string? Key(Message message)
    {
        var scope = Scope(message);
        // Parse cannot fail here because Scope already required created_at to parse; converting to
        // local time makes the day split depend on the machine's time zone.
        return scope is null ? null : $"{scope}/{Json.Text(message.Data, "reply_to_id", "")}/"
            + (message.Data["forwarded_from_id"] is null ? "original" : "forwarded")
            + $"/{DateTimeOffset.Parse(Json.Text(message.Data, "created_at", "")).ToLocalTime():yyyy-MM-dd}";
    }

    public static List<ChatAlbum> Project(IEnumerable<Message> messages)
    {
        var output = new List<ChatAlbum>();
        // Duplicate ids keep their last copy at the position of the first, and hidden messages are
        // then dropped.
        foreach (var message in messages.GroupBy(m => m.Id).Select(g => g.Last()).Where(m => m.Visible).ToArray())
        {
            var key = Key(message);
            // Only neighbours merge, so a message with another key in between starts a new album.
            if (key is not null && output.Count > 0 && output[^1].Key == key)
                output[^1] = output[^1] with { Items = output[^1].Items.Append(message).ToArray() };
            else output.Add(new(key ?? message.Id, new[] { message }));
        }
        return output;
    }

    public static Message? SafeWatermark(IReadOnlyList<Message> messages, ISet<string> observed,
        DateTimeOffset? confirmedCursor = null, ISet<string>? unresolvedGroups = null, string? owner = null)
    {
        // Any newer or undated item from another sender in an unresolved group blocks the
        // watermark entirely.
        if (unresolvedGroups is not null && messages.Any(m => m.Sender != owner && Key(m) is { } groupKey && unresolvedGroups.Contains(groupKey)
            && (!DateTimeOffset.TryParse(Json.Text(m.Data, "created_at", ""), out var t) || confirmedCursor is null || t > confirmedCursor))) return null;
        var incomplete = Project(messages).Where(g => g.Grouped).SelectMany(g => g.Items)
            .Where(m => m.Sender != owner && !observed.Contains(m.Id)
                && (!DateTimeOffset.TryParse(Json.Text(m.Data, "created_at", ""), out var t) || confirmedCursor is null || t > confirmedCursor))
            .ToArray();
        // An undated incomplete item gives MinValue, so nothing qualifies; with none, MaxValue
        // imposes no limit.
        var boundary = incomplete.Select(m => DateTimeOffset.TryParse(Json.Text(m.Data, "created_at", ""), out var t) ? t : DateTimeOffset.MinValue).DefaultIfEmpty(DateTimeOffset.MaxValue).Min();
        // The result is the last match in input order, and an item dated exactly at the boundary
        // is excluded.
        return messages.Where(m => m.Visible && observed.Contains(m.Id) && DateTimeOffset.TryParse(Json.Text(m.Data, "created_at", ""), out var t) && t < boundary).LastOrDefault();
    }
}
