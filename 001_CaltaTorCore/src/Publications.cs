using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>
/// A story or reel as the player needs it. Url is the raw media_url, TrimStart and TrimEnd are
/// percentages of the media's length, and a reel loops instead of ending.
/// </summary>
public sealed class Publication
{
    private readonly DateTimeOffset? expires;

    private Publication(string id, string url, string kind, string caption, double trimStart, double trimEnd, bool reel, DateTimeOffset? expires)
    {
        (Id, Url, Kind, Caption, TrimStart, TrimEnd, Reel) = (id, url, kind, caption, trimStart, trimEnd, reel);
        this.expires = expires;
    }

    public string Id { get; }
    public string Url { get; }
    public string Kind { get; }
    public string Caption { get; }
    public double TrimStart { get; }
    public double TrimEnd { get; }
    public bool Reel { get; }
    public bool Expired(DateTimeOffset now) => expires <= now;
    /// <summary>The same item with a caption saved since it was read.</summary>
    public Publication WithCaption(string caption) => new(Id, Url, Kind, caption, TrimStart, TrimEnd, Reel, expires);

    /// <summary>
    /// Reads a story or reel item with the rules ReelCaptionService applies to reels: a valid id,
    /// trims within 0–100 with the end after the start, and no deleted item.
    /// </summary>
    public static Publication From(JsonObject item)
    {
        string id = ReelCaptionService.Identifier(ReelCaptionService.RequiredString(item, "id"));
        string kind = ReelCaptionService.RequiredString(item, "media_type");
        if (kind is not ("video" or "voice" or "image" or "text") || item["deleted_at"] is not null || Json.Flag(item, "is_deleted")) throw ReelCaptionService.Invalid();
        string url = kind == "text" && item["media_url"] is null ? "" : ReelCaptionService.RequiredString(item, "media_url");
        double start = ReelCaptionService.Number(item, "trim_start_pct", 0), end = ReelCaptionService.Number(item, "trim_end_pct", 100);
        if (start < 0 || end > 100 || end <= start) throw ReelCaptionService.Invalid();
        return new(id, url, kind, item["content"] is null ? "" : ReelCaptionService.RequiredString(item, "content"), start, end, Json.Text(item, "content_kind") == "reel",
            item["expires_at"] is null ? null : ReelCaptionService.Date(ReelCaptionService.RequiredString(item, "expires_at")));
    }
}

public sealed class PublicationService(BackendClient api, Accounts accounts)
{
    /// <summary>
    /// The item as the server has it now; fails when it is gone or not the one asked for.
    /// </summary>
    public async Task<Publication> Current(Lease lease, string statusId)
    {
        var reply = await api.Rpc(lease, "caltator_story_reference_item_v1", Json.Obj(("p_status_id", Json.Id(statusId))));
        accounts.Check(lease);
        if (reply is not JsonObject root || !ReelCaptionService.IsVersionOne(root)) throw ReelCaptionService.Invalid();
        if (root["item"] is not JsonObject item) throw new ClientException("Публикация больше недоступна.");
        var publication = Publication.From(item);
        return publication.Id == Json.Id(statusId) ? publication : throw ReelCaptionService.Invalid();
    }

    /// <summary>
    /// Records that the owner watched the item.
    /// </summary>
    public async Task Viewed(Lease lease, Publication item)
    {
        await api.Rpc(lease, "caltator_story_view_v1", Json.Obj(("p_status_id", item.Id)));
        accounts.Check(lease);
    }

    /// <summary>
    /// Public profiles by user id; ids the server does not return are left out.
    /// </summary>
    public async Task<Dictionary<string, JsonObject>> Profiles(Lease lease, IEnumerable<string> ids)
    {
        var wanted = ids.Select(Json.Id).Where(id => id.Length > 0).Distinct().ToArray();
        if (wanted.Length == 0) return [];
        var rows = await api.Rows(lease, "profiles", new() { ["id"] = "in.(" + string.Join(',', wanted) + ")", ["select"] = "id,display_name,username,avatar_url" });
        accounts.Check(lease);
        return rows.Where(row => wanted.Contains(Json.Id(Json.Text(row, "id")))).GroupBy(row => Json.Id(Json.Text(row, "id"))).ToDictionary(group => group.Key, group => group.First());
    }
}
