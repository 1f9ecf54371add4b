/*
 * Serves a UI test's HTTP traffic in-process from canned JSON and in-memory state, so no request
 * leaves the machine. SendAsync lets the auth fixture answer first, rejects any host other than
 * the offline test host, then offers the request to each feature fixture in turn and takes the
 * first non-null reply. After that, flag-driven and path-specific branches run, and a final switch
 * supplies fixed answers. Public fields are knobs a test sets before requests and counters or
 * captured bodies it reads afterwards. Branch order matters, because an earlier match hides a
 * later one for the same path.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using CaltaTor.Core;
using CaltaTor.Windows;

namespace CaltaTor.Windows;

/// <summary>
/// Acts as the primary handler of an HttpClient, so every request the app sends reaches SendAsync
/// instead of a socket.
/// </summary>
internal sealed class OfflineFixture : HttpMessageHandler
{
    /// <summary>
    /// Owner and Chat are the ids used as author, sender, member and conversation throughout the
    /// canned responses.
    /// </summary>
    public const string Owner = "10000000-0000-0000-0000-000000000001";
    public const string Chat = "30000000-0000-0000-0000-000000000003";
    /// <summary>
    /// Counts POST requests to a path ending in /messages.
    /// </summary>
    public int Posted;
    public bool EmptyMessages, FailStars, DelayMessages;
    /// <summary>
    /// Counts every request under /storage/v1/, including the one that is deliberately failed for
    /// retry.mp4.
    /// </summary>
    public int MediaReads;
    public int LiveCommentsSent, LiveReactionsSent, LiveControlsSent;
    public bool FailLiveComment;
    /// <summary>
    /// LivePin is null while no comment is pinned; the live comments reply then sends a null
    /// pinned_comment.
    /// </summary>
    public string LastLiveComment = "", LivePin;
    public bool LiveCommentsEnabled = true;
    /// <summary>
    /// Request ids of live comment sends in arrival order, recorded before any simulated failure,
    /// so a retried send shows up as a repeated id.
    /// </summary>
    public List<string> LiveCommentRequests = [];
    public JsonObject LastPosted;
    /// <summary>
    /// A null list turns off the branches that need it, and the request falls through to later
    /// handlers.
    /// </summary>
    public List<JsonObject> TestFeed, TestComments;
    public JsonObject TestPublication;
    /// <summary>
    /// Counts reads of retry.mp4 alone; only the first one gets a 503.
    /// </summary>
    public int RetryMediaReads;
    public AuthUiFixture Auth { get; } = new();
    public ContactUiFixture Contact { get; } = new();
    public HistoryUiFixture History { get; } = new();
    public MessageReactionUiFixture MessageReactions { get; } = new();
    public ChatRealtimeUiFixture Realtime { get; } = new();
    public CaptionEditingUiFixture CaptionEditing { get; } = new();
    public ReelCaptionUiFixture ReelCaptions { get; } = new();
    public LiveStatusUiFixture LiveStatus { get; } = new();
    public VoiceOnceUiFixture VoiceOnce { get; } = new();
    public VideoStreamingUiFixture Streaming { get; } = new();
    public ReceivedVideoUiFixture ReceivedVideo { get; } = new();
    public ChatAlbumUiFixture Albums { get; } = new();
    public ChannelUiFixture Channel { get; } = new();
    public int DiscussionReads;
    /// <summary>
    /// Starts at 3 and drops to 0 after a read-all call, which also flips the notification's unread
    /// flag.
    /// </summary>
    public int ActivityUnread = 3;
    /// <summary>
    /// When set, the next comments page request waits until the test completes this source.
    /// </summary>
    public TaskCompletionSource DiscussionGate;
    /// <summary>
    /// DiscussionUnavailableOnce clears itself after one 503, while DiscussionForbidden keeps
    /// returning 403 until the test resets it.
    /// </summary>
    public bool DiscussionForbidden, DiscussionUnavailableOnce;
    /// <summary>
    /// Not readonly and patched in place by PATCH /profiles, so later reads return the edited
    /// profile.
    /// </summary>
    private JsonObject profile = Json.Obj(("id", Owner), ("display_name", "Тестовый профиль"), ("username", "windows_test"),
        ("status_text", "Локальная проверка интерфейса"), ("searchable", true), ("privacy_settings", new { last_seen_visible = false, stories_allow = true }));
    /// <summary>
    /// The reference is readonly, but PATCH writes into the object, and the switch at the end
    /// returns a copy of it.
    /// </summary>
    private readonly JsonObject membership = Json.Obj(("conversation_id", Chat), ("user_id", Owner));
    /// <summary>
    /// Builds a new object on every call, so each response gets its own node and no node is shared
    /// between two parents.
    /// </summary>
    public static JsonObject LiveItem() => Json.Obj(("id", Chat), ("author_id", Owner), ("state", "live"), ("audience", "public"),
        ("title", "Встреча сообщества CaltaTor"), ("display_name", "Тестовый ведущий"), ("viewer_count", 8), ("reaction_count", 12));
    /// <summary>
    /// Returns media bytes by extension: wav is generated, png loads the embedded photo, and any
    /// other extension loads the embedded video.
    /// </summary>
    public static byte[] Media(string extension)
    {
        if (extension == "wav")
        {
            using var wav = new MemoryStream();
            using var writer = new BinaryWriter(wav);
            // Twelve seconds of mono 16-bit audio at 16000 Hz: 12 × 16000 × 2 = 384000 data bytes,
            // matching the voice message's media_duration of 12.
            int data = 12 * 16000 * sizeof(short);
            // The RIFF size counts everything after that field: 4 bytes for WAVE plus the 24-byte
            // fmt chunk plus the 8-byte data header, which is 36, plus the samples.
            writer.Write("RIFF"u8.ToArray()); writer.Write(data + 36); writer.Write("WAVEfmt "u8.ToArray());
            // A 16-byte fmt chunk describing PCM format 1, one channel and 16000 samples per
            // second.
            writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(16000);
            // Byte rate 32000 is 16000 samples × 2 bytes; block align 2 and 16 bits per sample.
            writer.Write(32000); writer.Write((short)2); writer.Write((short)16);
            // The samples are all zero, so the clip is silence of the stated length.
            writer.Write("data"u8.ToArray()); writer.Write(data); writer.Write(new byte[data]);
            return wav.ToArray();
        }
        using var source = typeof(OfflineFixture).Assembly.GetManifestResourceStream(extension == "png" ? "CaltaTor.Test.photo" : "CaltaTor.Test.video");
        using var target = new MemoryStream();
        source.CopyTo(target);
        return target.ToArray();
    }
    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Replay only the local fixtures and refuse any attempted network access.
        if (Auth.Respond(request) is { } auth) return auth;
        // This check comes after Auth, so the auth fixture can answer hosts that would otherwise
        // be rejected here.
        if (request.RequestUri.Host != "offline-test.invalid")
            throw new InvalidOperationException("Offline test cannot reach a network");
        string path = request.RequestUri.AbsolutePath;
        // Each feature fixture returns null for requests it does not own, and the first non-null
        // reply ends the search.
        if (await Albums.Reply(request) is { } albums) return albums;
        if (await ReceivedVideo.Reply(request) is { } received) return received;
        if (await MessageReactions.Reply(request) is { } reactions) return reactions;
        if (await Realtime.Reply(request) is { } realtime) return realtime;
        if (await CaptionEditing.Reply(request) is { } editing) return editing;
        if (await ReelCaptions.Reply(request) is { } reel) return reel;
        if (await LiveStatus.Reply(request) is { } liveStatus) return liveStatus;
        if (await VoiceOnce.Reply(request) is { } voiceOnce) return voiceOnce;
        // When Contact is enabled, it takes profiles and contacts away from the generic profile
        // branch further down.
        if (Contact.Enabled && (path.EndsWith("/profiles") || path.EndsWith("/contacts") || path.EndsWith("caltator_social_live_follow_state_v1")))
            return await Contact.Reply(request);
        if (path.EndsWith("/messages") && request.Method == HttpMethod.Get)
        {
            // Task.Delay with an infinite timeout only ends when ct is cancelled, and then it
            // throws, so the message fetch never returns data.
            if (DelayMessages) await Task.Delay(Timeout.Infinite, ct);
            // Without these flags, a GET of messages falls through to History or to the canned
            // messages below.
            if (EmptyMessages) return new(HttpStatusCode.OK) { Content = new StringContent("[]") };
        }
        // Checked before History, so a test can fail starred messages even while the history
        // fixture is active.
        if (path.EndsWith("/starred_messages") && FailStars)
            return new(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("{}") };
        if (History.Enabled && (path.EndsWith("/messages") || path.EndsWith("/starred_messages")))
            return await History.Reply(request);
        if (path.StartsWith("/rest/v1/rpc/caltator_channel_"))
            return Channel.Reply(path, JsonNode.Parse(await request.Content.ReadAsStringAsync(ct)));
        if (path.StartsWith("/storage/v1/"))
        {
            MediaReads++;
            // The pre-increment makes only the first retry.mp4 read fail; the second and later
            // reads return video.
            if (path.EndsWith("retry.mp4") && ++RetryMediaReads == 1)
                return new(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("{}") };
            // For example, chat-media/test.wav yields the extension wav and the generated
            // 12-second clip; Streaming then shapes the reply from those bytes.
            return Streaming.Reply(request, Media(Path.GetExtension(path).TrimStart('.')));
        }
        // This branch sits ahead of the TestFeed comments branch, which therefore only answers
        // when TestComments is null.
        if (TestComments != null && path.EndsWith("caltator_story_comments_v1"))
        {
            if (DiscussionUnavailableOnce)
            {
                DiscussionUnavailableOnce = false;
                return new(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("{}") };
            }
            if (DiscussionForbidden)
                return new(HttpStatusCode.Forbidden) { Content = new StringContent("{}") };
            var body = JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            // Only requests that get past the 503 and 403 checks are counted.
            DiscussionReads++;
            // A missing or non-numeric p_cursor starts at offset 0.
            int offset = int.TryParse(Json.Text(body, "p_cursor"), out int cursor) ? cursor : 0;
            var matching = TestComments.Where(c => Json.Text(c, "status_id") == Json.Text(body, "p_status_id") &&
                Json.Text(c, "parent_id") == Json.Text(body, "p_parent_id")).ToList();
            // Pages hold 40 items. With 95 matching comments and cursor 80, Skip and Take give 15
            // items, 95 > 120 is false, and next_cursor is null; with cursor 0 it is "40".
            var hasMore = matching.Count > offset + 40;
            JsonObject response = Json.Obj(("version", 1), ("status_id", Json.Text(body, "p_status_id")),
                ("parent_id", body["p_parent_id"]?.DeepClone()), ("audience_revision", "test"),
                ("items", new JsonArray(matching.Skip(offset).Take(40).Select(c => c.DeepClone()).ToArray())),
                ("has_more", hasMore), ("next_cursor", hasMore ? (offset + 40).ToString() : null));
            // The response is built before waiting, so comments added while the request is held do
            // not appear in it.
            if (DiscussionGate != null)
            {
                // Hold the shaped response until the test opens the gate.
                var gate = DiscussionGate; DiscussionGate = null; await gate.Task;
            }
            return new(HttpStatusCode.OK) { Content = new StringContent(response.ToJsonString()) };
        }
        if (TestComments != null && path.EndsWith("caltator_story_comment_create_v1"))
        {
            var body = JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            // Lookup by p_comment_id makes a repeated create return the stored comment instead of
            // adding a second one.
            var existing = TestComments.SingleOrDefault(c => Json.Text(c, "id") == Json.Text(body, "p_comment_id"));
            if (existing == null)
            {
                existing = Json.Obj(("id", Json.Text(body, "p_comment_id")), ("status_id", Json.Text(body, "p_status_id")),
                    ("parent_id", body["p_parent_id"]?.DeepClone()), ("body", Json.Text(body, "p_body")),
                    ("state", "visible"), ("author", new { display_name = "Вы" }), ("replies_count", 0));
                // Adding to TestComments makes the new comment appear in later pages and in the
                // engagement count.
                TestComments.Add(existing);
            }
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Content = new StringContent(Json.Obj(("item", existing.DeepClone())).ToJsonString());
            return response;
        }
        if (path.EndsWith("/messages") && request.Method == HttpMethod.Post)
        {
            Posted++;
            // Kept so the test can inspect the sent body and so later message fetches echo it
            // back.
            LastPosted = JsonNode.Parse(await request.Content.ReadAsStringAsync(ct)).AsObject();
            // The server owns the message timestamp; stamp it here instead of reusing the request time.
            LastPosted["created_at"] = DateTimeOffset.UtcNow.ToString("o");
            // Replied as a one-element array, with a clone because LastPosted stays stored here.
            return new(HttpStatusCode.OK) { Content = new StringContent(new JsonArray(LastPosted.DeepClone()).ToJsonString()) };
        }
        if (path.EndsWith("/messages"))
        {
            // Only a parameter that starts with id= counts, so a query like conversation_id=eq.x
            // is not taken as an acknowledgement and still gets the full list.
            bool ack = request.RequestUri.Query.TrimStart('?').Split('&').Any(q => q.StartsWith("id="));
            JsonArray fetched = ack ? [] : [Json.Obj(("id", "40000000-0000-0000-0000-000000000004"), ("conversation_id", Chat),
                ("sender_id", Owner), ("message_type", "text"), ("content", "Локальная проверка интерфейса. Это тестовые данные, не переписка пользователя."),
                ("created_at", "2026-11-01T12:00:00Z"))];
            // This voice message's media_url ends in .wav, so loading it goes through the storage
            // branch and gets the generated clip.
            if (!ack) fetched.Add(Json.Obj(("id", "40000000-0000-0000-0000-000000000005"),
                ("conversation_id", Chat), ("sender_id", Owner), ("message_type", "voice"),
                ("media_url", "chat-media/test.wav"), ("media_duration", 12),
                ("content", ""), ("created_at", "2026-11-01T12:01:00Z")));
            // Appends the most recently posted message, with the time stamped by the server, after
            // the two fixed messages.
            if (LastPosted != null && !ack) fetched.Add(LastPosted.DeepClone());
            return new(HttpStatusCode.OK) { Content = new StringContent(fetched.ToJsonString()) };
        }
        if (path.EndsWith("/profiles"))
        {
            // Each top-level key replaces the stored value as a whole, so patching
            // privacy_settings swaps the entire nested object.
            if (request.Method == HttpMethod.Patch)
                foreach (var (key, value) in JsonNode.Parse(await request.Content.ReadAsStringAsync(ct)).AsObject())
                    profile[key] = value?.DeepClone();
            return new(HttpStatusCode.OK) { Content = new StringContent(new JsonArray(profile.DeepClone()).ToJsonString()) };
        }
        // The owner's chat settings (pinned, muted) are written to the one membership row and read back.
        if (path == "/rest/v1/conversation_members" && request.Method == HttpMethod.Patch)
            foreach (var (key, value) in JsonNode.Parse(await request.Content.ReadAsStringAsync(ct)).AsObject())
                membership[key] = value?.DeepClone();
        // Sets ActivityUnread to zero, so later notification fetches report 0 unread and mark the
        // item as read.
        if (path.EndsWith("caltator_activity_notifications_read_all_v2"))
        {
            ActivityUnread = 0;
            return new(HttpStatusCode.OK) { Content = new StringContent(Json.Obj(("schema_version", 2), ("owner_id", Owner),
                ("server_now", DateTimeOffset.UtcNow), ("unread_count", 0), ("marked_count", 3),
                ("seen_ids", new[] { "50000000-0000-0000-0000-000000000005" })).ToJsonString()) };
        }
        if (path.EndsWith("caltator_social_live_comment_send_v1"))
        {
            var body = JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            LiveCommentsSent++;
            LiveCommentRequests.Add(Json.Text(body, "p_request_id"));
            LastLiveComment = Json.Text(body, "p_text");
            // The comment is counted and recorded before the throw, which mimics a server that
            // accepted the comment but whose reply never arrived; the flag clears, so the next
            // attempt succeeds.
            if (FailLiveComment) { FailLiveComment = false; throw new HttpRequestException("Offline reply lost"); }
            return new(HttpStatusCode.OK) { Content = new StringContent(Json.Obj(("id", Json.Text(body, "p_request_id")),
                ("author_id", Owner), ("text", LastLiveComment)).ToJsonString()) };
        }
        if (path.EndsWith("caltator_social_live_reaction_send_v1"))
        {
            LiveReactionsSent++;
            var body = JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            // The counts are fixed; 13 is one more than the reaction_count of 12 in LiveItem.
            return new(HttpStatusCode.OK) { Content = new StringContent(Json.Obj(("emoji", Json.Text(body, "p_emoji")),
                ("reaction_count", 13), ("unique_reactors", 4)).ToJsonString()) };
        }
        if (path.EndsWith("caltator_social_live_controls_set_v1"))
        {
            var body = JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            LiveControlsSent++;
            LiveCommentsEnabled = Json.Flag(body, "p_comments_enabled");
            // A missing or JSON-null p_pinned_comment indexes to null, which clears the pin.
            LivePin = body["p_pinned_comment"]?.GetValue<string>();
            return new(HttpStatusCode.OK) { Content = new StringContent(Json.Obj(("comments_enabled", LiveCommentsEnabled)).ToJsonString()) };
        }
        if (path.EndsWith("caltator_social_live_comments_v1"))
        {
            var body = JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            // Only the first poll, without p_after, gets the single comment; later polls get an
            // empty list with the same next_after.
            return new(HttpStatusCode.OK) { Content = new StringContent(Json.Obj(("items", body["p_after"] == null ? new[] { Json.Obj(
                ("id", "60000000-0000-0000-0000-000000000006"), ("author_id", Owner), ("display_name", "Участник"),
                ("text", "Привет! Хорошо слышно."), ("sequence", 1)) } : Array.Empty<JsonObject>()),
                ("comments_enabled", LiveCommentsEnabled), ("next_after", 1), ("pinned_comment", LivePin == null ? null : Json.Obj(
                    ("id", LivePin), ("author_id", Owner), ("display_name", "Участник"), ("text", "Привет! Хорошо слышно.")))).ToJsonString()) };
        }
        if (TestFeed != null && path.EndsWith("caltator_story_reference_item_v1"))
        {
            var body = JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            // Single needs exactly one feed post whose id equals p_status_id.
            return new(HttpStatusCode.OK) { Content = new StringContent(Json.Obj(("version", 1), ("server_now", DateTimeOffset.UtcNow),
                ("item", TestFeed.Single(p => Json.Text(p, "id") == Json.Text(body, "p_status_id")).DeepClone())).ToJsonString()) };
        }
        if (TestFeed != null && path.EndsWith("caltator_story_engagement_v1"))
        {
            var body = JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            // Only the first id in p_status_ids is answered, with a comments_count of the visible
            // test comments on that post, or 0 when TestComments is null.
            string id = body["p_status_ids"][0].GetValue<string>();
            return new(HttpStatusCode.OK) { Content = new StringContent(Json.Obj(("version", 1), ("items", new[] { Json.Obj(
                ("status_id", id), ("likes_count", 0),
                ("comments_count", TestComments?.Count(c => Json.Text(c, "status_id") == id && Json.Text(c, "state") == "visible") ?? 0),
                ("viewer_liked", false)) })).ToJsonString()) };
        }
        if (TestFeed != null && path.EndsWith("caltator_story_comments_v1"))
        {
            var body = JsonNode.Parse(await request.Content.ReadAsStringAsync(ct));
            return new(HttpStatusCode.OK) { Content = new StringContent(Json.Obj(("version", 1), ("status_id", Json.Text(body, "p_status_id")),
                ("items", new JsonArray()), ("has_more", false)).ToJsonString()) };
        }
        // Exact-path fallbacks for anything not answered above; an unknown path gets an empty
        // array with status 200. A PATCH of conversation_members also lands here and reads back
        // the updated membership row.
        JsonNode result = path switch
        {
            "/rest/v1/rpc/caltator_social_live_feed_v1" => Json.Obj(("items", new[] { LiveItem() }), ("next_after", null)),
            "/rest/v1/rpc/caltator_social_live_item_v1" => LiveItem(),
            "/rest/v1/rpc/caltator_story_engagement_v1" => Json.Obj(("version", 1), ("items", new[] { new { status_id = Chat, likes_count = 0, viewer_liked = false } })),
            "/rest/v1/rpc/caltator_get_unread_counts" => new JsonArray(Json.Obj(("conversation_id", Chat), ("cnt", 0))),
            "/rest/v1/rpc/caltator_story_comments_v1" => Json.Obj(("version", 1), ("status_id", Chat), ("items", new JsonArray()), ("has_more", false)),
            "/rest/v1/rpc/caltator_activity_notifications_v2" => Json.Obj(("schema_version", 2), ("owner_id", Owner),
                ("server_now", DateTimeOffset.UtcNow), ("unread_count", ActivityUnread), ("next_cursor", null),
                ("items", new[] { Json.Obj(("id", "50000000-0000-0000-0000-000000000005"), ("type", "user_follow"),
                    ("created_at", "2026-11-01T10:00:00Z"), ("unread", ActivityUnread > 0),
                    ("actor", new { id = "20000000-0000-0000-0000-000000000002", display_name = "Тестовый подписчик" }),
                    ("target", new { kind = "profile", id = "20000000-0000-0000-0000-000000000002" })) })),
            "/rest/v1/conversation_members" => new JsonArray(membership.DeepClone()),
            "/rest/v1/conversations" => new JsonArray(Json.Obj(("id", Chat), ("type", "saved"), ("name", "Избранное"))),
            "/rest/v1/rpc/get_last_messages" => new JsonArray(),
            "/rest/v1/rpc/caltator_mark_chat_read" => Json.Obj(("conversation_id", Chat), ("read_at", DateTimeOffset.UtcNow.ToString("o")), ("receipts_published", true)),
            "/rest/v1/rpc/caltator_social_reels_feed_v1" => Json.Obj(("version", 1), ("owner_id", Owner), ("server_now", DateTimeOffset.UtcNow),
                ("items", new JsonArray((TestFeed is not null ? TestFeed.Select(p => p.DeepClone()).ToArray()
                    : TestPublication is null ? Array.Empty<JsonNode>() : [TestPublication.DeepClone()]))),
                ("has_more", false), ("next_cursor", null)),
            "/rest/v1/rpc/caltator_story_reference_item_v1" => Json.Obj(("version", 1), ("server_now", DateTimeOffset.UtcNow),
                ("item", TestPublication?.DeepClone())),
            _ => new JsonArray()
        };
        // Every switch result, including the empty-array default, is sent with status 200.
        return new(HttpStatusCode.OK) { Content = new StringContent(result.ToJsonString()) };
    }
}
