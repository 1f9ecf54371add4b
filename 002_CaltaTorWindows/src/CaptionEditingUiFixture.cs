/*
 * Serves conversation, member, profile and message requests from six in-memory rows while Enabled
 * is set, and returns null for unhandled paths. Query parameters become a dictionary of filters
 * prefixed eq., in. or neq., and these choose which rows answer. A PATCH on messages writes its
 * body into the one selected row. Flags can then deny it, hold its reply on AckGate, drop the
 * reply, or report it unconfirmed so the next exact read comes back empty. Writes, storage Uploads
 * and HideExactReads count what happened.
 */
using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows;

internal sealed class CaptionEditingUiFixture {
    public const string Peer = "20000000-0000-0000-0000-000000000002";
    public bool Enabled, Denied, LostAck, AckPending, UnconfirmedOnce;
    public int Writes, Uploads, HideExactReads;
    public TaskCompletionSource? AckGate;
    public JsonNode? OwnPublicKey, PeerPublicKey;
    public readonly List<JsonObject> Rows;

    /// <summary>
    /// Pads n to twelve digits, so Id(4) ends in 000000000004 and ids never share a prefix.
    /// </summary>
    public static string Id(int n) => $"40000000-0000-0000-0000-{n:000000000000}";
    /// <summary>
    /// Only image and video rows get media_url and the shared media_group_id. Every row replies to
    /// row 4, and n sets the seconds of created_at.
    /// </summary>
    static JsonObject Row(int n, string kind, string content, string? sender = null) => Json.Obj(
        ("id", Id(n)), ("conversation_id", "30000000-0000-0000-0000-000000000003"),
        ("sender_id", sender ?? "10000000-0000-0000-0000-000000000001"), ("message_type", kind), ("content", content),
        ("media_url", kind == "image" ? "chat-media/caption-photo.png" : kind == "video" ? "chat-media/caption-video.mp4" : null),
        ("created_at", $"2026-11-06T10:00:{n:00}Z"), ("reply_to_id", Id(4)),
        ("media_group_id", kind is "image" or "video" ? "30000000-0000-0000-0000-000000000003" : null));

    public async Task<HttpResponseMessage?> Reply(HttpRequestMessage request) {
        if (!Enabled) return null;
        string path = request.RequestUri!.AbsolutePath;
        // Each parameter needs an '=' and may appear once, because ToDictionary throws on a
        // repeated key.
        var q = request.RequestUri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => p.Split('=', 2)).ToDictionary(p => Uri.UnescapeDataString(p[0]), p => Uri.UnescapeDataString(p[1]));
        if (request.Method == HttpMethod.Post && path.StartsWith("/storage/"))
            Uploads++;
        JsonNode body;
        if (path.EndsWith("/conversations")) body = new JsonArray(Json.Obj(("id", "30000000-0000-0000-0000-000000000003"), ("type", "direct"),
            ("name", "Тестовый собеседник")));
        else if (path.EndsWith("/conversation_members")) body = new JsonArray(
            Json.Obj(("conversation_id", "30000000-0000-0000-0000-000000000003"),
            ("user_id", q.GetValueOrDefault("user_id", "").StartsWith("neq.") ? Peer : "10000000-0000-0000-0000-000000000001")));
        else if (path.EndsWith("/blocked_users")) body = new JsonArray();
        else if (path.EndsWith("/profiles")) {
            bool own = q.GetValueOrDefault("id", "").Contains("10000000-0000-0000-0000-000000000001");
            // Keys are deep-cloned because a JsonNode that already has a parent cannot be added to
            // another.
            body = new JsonArray(Json.Obj(("id", own ? "10000000-0000-0000-0000-000000000001" : Peer),
                ("display_name", "Тестовый собеседник"), ("public_key", (own ? OwnPublicKey : PeerPublicKey)?.DeepClone())));
        }
        else if (path.EndsWith("/messages")) {
            // With no id filter every row is selected. "eq.<id>" matches exactly, and "in.(...)"
            // matches any row whose id appears in the list text.
            string? ids = q.GetValueOrDefault("id"); var selected = Rows.Where(r => ids == null || ids == "eq." + Json.Text(r, "id") ||
                ids.StartsWith("in.") && ids.Contains(Json.Text(r, "id"))).ToArray();
            // Only GETs with an exact id filter are hidden, one per count, so a PATCH still goes
            // through.
            if (request.Method == HttpMethod.Get && HideExactReads > 0 && ids?.StartsWith("eq.") == true) {
                HideExactReads--; return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("[]") };
            }
            if (request.Method == HttpMethod.Patch) {
                Writes++;
                if (Denied)
                    return new HttpResponseMessage(System.Net.HttpStatusCode.Forbidden) { Content = new StringContent("{}") };
                // Rejects an edit unless it targets exactly one row and filters sender_id to the
                // own user.
                if (selected.Length != 1 || q.GetValueOrDefault("sender_id") != "eq.10000000-0000-0000-0000-000000000001")
                    throw new InvalidOperationException("Incorrect edit write scope");
                var edit = JsonNode.Parse(await request.Content!.ReadAsStringAsync())!.AsObject();
                // The body must hold exactly two properties. Each is cloned into the stored row,
                // since the parsed nodes still belong to edit.
                if (edit.Count != 2)
                    throw new InvalidOperationException("Unexpected edit body");
                foreach (var (k, v) in edit)
                    selected[0][k] = v?.DeepClone();
                // The gate is cleared before awaiting, so only one PATCH blocks. The row is
                // already edited while AckPending is true, so reads made meanwhile see the new
                // content.
                if (AckGate != null) {
                    var gate = AckGate;
                    AckGate = null;
                    AckPending = true;
                    try { await gate.Task; }
                    finally { AckPending = false; }
                }
                // The row keeps the edit, but the caller gets an exception, once.
                if (LostAck) {
                    LostAck = false;
                    throw new HttpRequestException("Synthetic lost PATCH acknowledgement");
                }
                // The PATCH returns no rows and HideExactReads becomes 1, so the next exact read
                // is also empty.
                if (UnconfirmedOnce) {
                    UnconfirmedOnce = false;
                    HideExactReads = 1;
                    return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent("[]") };
                }
            }
            // Rows are cloned so that stored objects never gain a parent array.
            body = new JsonArray(selected.Select(row => row.DeepClone()).ToArray());
        }
        else if (path.EndsWith("/message_reactions") || path.EndsWith("/starred_messages")) body = new JsonArray();
        else return null;
        return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(body.ToJsonString()) };
    }

    public CaptionEditingUiFixture() {
        // Row 1 is an image with an empty caption. Row 4 is the only one sent by Peer, and file
        // and voice rows carry no media_url.
        Rows = [Row(1, "image", ""), Row(2, "video", "Исходная подпись видео"), Row(3, "text", "Исходный текст"),
            Row(4, "text", "Сообщение собеседника", Peer), Row(5, "file", "Документ"), Row(6, "voice", "Голосовое")];
    }
}
