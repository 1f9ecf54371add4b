using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>
/// The caltator_social_live_* functions of one broadcast. Sends carry the caller's request id, so
/// a retry after a lost reply is recognised by the server instead of posting twice. The caller
/// re-checks its lease after each call.
/// </summary>
public sealed class LiveService(BackendClient api)
{
    /// <summary>
    /// The broadcast: state (live, ended or cancelled), title, author and counters.
    /// </summary>
    public async Task<JsonObject> Current(Lease lease, string id) => Required(await api.Rpc(lease, "caltator_social_live_item_v1", Json.Obj(("p_live_id", Json.Id(id)))), null);

    /// <summary>
    /// The broadcasts on air now (the first page): items of the same shape as Current, and next_after.
    /// </summary>
    public async Task<JsonObject> Feed(Lease lease) => Required(await api.Rpc(lease, "caltator_social_live_feed_v1", Json.Obj(("p_after", null))), "items");

    /// <summary>
    /// Comments after the given sequence number (all recent ones without it), with the pinned
    /// comment and whether comments are enabled.
    /// </summary>
    public async Task<JsonObject> Comments(Lease lease, string id, long? after = null) =>
        Required(await api.Rpc(lease, "caltator_social_live_comments_v1", Json.Obj(("p_live_id", Json.Id(id)), ("p_after", after))), "items");

    public async Task Comment(Lease lease, string id, string requestId, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) throw new ClientException("Введите комментарий.");
        Required(await api.Rpc(lease, "caltator_social_live_comment_send_v1", Json.Obj(("p_live_id", Json.Id(id)), ("p_request_id", requestId), ("p_text", text.Trim()))), null);
    }

    public async Task React(Lease lease, string id, string requestId, string emoji) =>
        Required(await api.Rpc(lease, "caltator_social_live_reaction_send_v1", Json.Obj(("p_live_id", Json.Id(id)), ("p_request_id", requestId), ("p_emoji", emoji))), null);

    /// <summary>
    /// Sets both controls at once; a null pinned comment removes the pin.
    /// </summary>
    public async Task Controls(Lease lease, string id, bool commentsEnabled, string? pinnedCommentId) =>
        Required(await api.Rpc(lease, "caltator_social_live_controls_set_v1", Json.Obj(("p_live_id", Json.Id(id)), ("p_comments_enabled", commentsEnabled), ("p_pinned_comment", pinnedCommentId))), null);

    /// <summary>
    /// The viewer count and the first 50 viewers.
    /// </summary>
    public async Task<JsonObject> Viewers(Lease lease, string id) => Required(await api.Rpc(lease, "caltator_social_live_viewers_v1", Json.Obj(("p_live_id", Json.Id(id)))), "items");

    public async Task Finish(Lease lease, string id) => await api.Rpc(lease, "caltator_social_live_finish_v1", Json.Obj(("p_live_id", Json.Id(id))));

    private static JsonObject Required(JsonNode? reply, string? list) =>
        reply is JsonObject result && (list is null || result[list] is JsonArray) ? result : throw new ClientException("Сервер вернул неверный ответ эфира.");
}
