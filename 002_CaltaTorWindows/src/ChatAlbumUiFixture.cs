/*
 * Serves a group chat while Active is set: an album from one sender, followed by a text message.
 * It logs what the client reads. Populate builds the rows and clears the logs. Reply answers
 * conversation, member, profile, last-message, unread-count, receipt-ack and mark-read requests.
 * It appends each acknowledged id batch to Reads and each mark-read id to Watermarks. Exact
 * message reads are only logged in SelectedReads and left for other handlers.
 */
using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows;

internal sealed class ChatAlbumUiFixture {
    public const string Sender = "21000000-0000-4000-8000-000000000021";
    public const string Group = "22000000-0000-4000-8000-000000000022";
    public bool Active;
    public List<JsonObject> Rows = [];
    public List<string[]> Reads = [];
    public List<string> Watermarks = [];
    public List<string> SelectedReads = [];

    public static string Id(int n) => $"23000000-0000-4000-8000-{n:D12}";
    /// <summary>
    /// Populate(3) gives image, video, image with durations 0, 6, 0, one second apart. A text row
    /// with Id(200) follows. With mixed false, every item is an image with duration 0.
    /// </summary>
    public void Populate(int count, bool mixed = true) {
        Rows = Enumerable.Range(1, count).Select(i => Json.Obj(
            ("id", Id(i)), ("conversation_id", "30000000-0000-0000-0000-000000000003"), ("sender_id", Sender),
            ("message_type", mixed && i % 2 == 0 ? "video" : "image"),
            ("media_url", mixed && i % 2 == 0 ? "chat-media/streaming-h264.mp4" : "chat-media/album-photo.png"),
            ("media_group_id", Group), ("content", $"Подпись к вложению {i}"), ("media_duration", mixed && i % 2 == 0 ? 6 : 0),
            ("created_at", DateTimeOffset.Parse("2026-11-01T12:00:00Z").AddSeconds(i).ToString("O")))).ToList();
        Rows.Add(Json.Obj(("id", Id(200)), ("conversation_id", "30000000-0000-0000-0000-000000000003"), ("sender_id", Sender),
            ("message_type", "text"), ("content", "Сообщение после альбома"), ("created_at", "2026-11-01T12:10:00Z")));
        Reads.Clear(); Watermarks.Clear(); SelectedReads.Clear();
    }
    public async Task<HttpResponseMessage?> Reply(HttpRequestMessage request) {
        if (!Active)
            return null;
        // The whole query is unescaped first, so the Contains checks below compare against plain
        // ids.
        string path = request.RequestUri!.AbsolutePath, query = Uri.UnescapeDataString(request.RequestUri.Query);
        JsonNode? body = null;
        if (path == "/rest/v1/messages" && query.Contains("id=eq.")) {
            var exact = Rows.FirstOrDefault(r => query.Contains("id=eq." + Json.Text(r, "id")));
            if (exact != null)
                SelectedReads.Add(Json.Text(exact, "id"));
            // Returns null even on a match; the read is only recorded, not answered.
            return null;
        }
        if (path == "/rest/v1/conversations") body = new JsonArray(Json.Obj(("id", "30000000-0000-0000-0000-000000000003"),
            ("name", "Работа · группа"), ("type", "group")));
        if (path == "/rest/v1/conversation_members") body = new JsonArray(Json.Obj(("conversation_id", "30000000-0000-0000-0000-000000000003"),
            ("user_id", "10000000-0000-0000-0000-000000000001"), ("role", "member")));
        if (path == "/rest/v1/profiles") body = new JsonArray(Json.Obj(("id", query.Contains(Sender) ? Sender : "10000000-0000-0000-0000-000000000001"),
            ("display_name", query.Contains(Sender) ? "Ибрагим" : "Вы"), ("avatar_url", "")));
        // After Populate the last row is the text message. An empty Rows makes Last throw.
        if (path.EndsWith("/get_last_messages")) body = new JsonArray(Rows.Last().DeepClone());
        // cnt counts every row, including the trailing text message.
        if (path.EndsWith("/caltator_get_unread_counts")) body = new JsonArray(Json.Obj(
            ("conversation_id", "30000000-0000-0000-0000-000000000003"), ("cnt", Rows.Count)));
        if (path.EndsWith("/caltator_ack_message_receipts_v1")) {
            // Every id in p_message_ids is acknowledged and none are ignored.
            string[] ids = JsonNode.Parse(await request.Content!.ReadAsStringAsync())!["p_message_ids"]!.AsArray()
                .Select(x => x!.GetValue<string>()).ToArray();
            Reads.Add(ids);
            body = Json.Obj(("version", 1), ("conversation_id", "30000000-0000-0000-0000-000000000003"), ("state", "read"),
                ("acknowledged_message_ids", ids), ("ignored_message_ids", Array.Empty<string>()));
        }
        if (path.EndsWith("/caltator_mark_chat_read")) {
            var payload = JsonNode.Parse(await request.Content!.ReadAsStringAsync())!;
            string id = Json.Text(payload, "p_message_id");
            Watermarks.Add(id);
            body = Json.Obj(("conversation_id", "30000000-0000-0000-0000-000000000003"),
                ("read_at", Json.Text(Rows.Single(r => Json.Text(r, "id") == id), "created_at")));
        }
        return body == null ? null : new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(body.ToJsonString()) };
    }
}
