/*
 * Drives the Core services the Windows program calls against the offline backend, each test
 * building a fresh Backend, capturing a lease and switching on only the fixture section it needs.
 * Calls go through the services to BackendClient, and each test asserts on both the service's
 * return values and the state the fixture recorded. LosingFirstPost sits in the HTTP pipeline to
 * lose a reply after the server stored it, and Until polls for conditions raised by background
 * work such as the realtime socket. ServiceErrorTests covers input the services refuse and replies
 * they must not trust, all surfacing as ClientException.
 */
using System.Text.Json.Nodes;
using CaltaTor.Windows;

namespace CaltaTor.Core.Tests;

/// <summary>
/// The Core services the Windows program calls, each through BackendClient over the program's
/// offline backend.
/// </summary>
public sealed class ServiceTests
{
    /// <summary>
    /// Aliases for fixture ids so the assertions compare against the same values the offline
    /// backend seeds.
    /// </summary>
    private const string Owner = OfflineFixture.Owner, Chat = OfflineFixture.Chat, Peer = CaptionEditingUiFixture.Peer;
    private static readonly Conversation Saved = new(Chat, "Избранное", "saved", null, "", new());

    /// <summary>
    /// Polls every 20 ms and throws TimeoutException once 10 seconds pass. Because the condition is
    /// checked before each delay, one that is already true returns at once without waiting.
    /// </summary>
    internal static async Task Until(Func<bool> condition)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(10); !condition(); await Task.Delay(20))
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
    }

    /// <summary>
    /// Loses the reply of the first message POST after the server stored it.
    /// </summary>
    private sealed class LosingFirstPost(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        /// <summary>
        /// Counts only POSTs to the messages endpoint, since the increment sits last in a
        /// short-circuit chain, and it is public so the test can prove no second POST happened.
        /// </summary>
        public int Posts;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The request is forwarded first, so the server has stored the message before the
            // reply is discarded.
            var response = await base.SendAsync(request, ct);
            // Only the first matching POST throws, and Posts becomes 1. A later one would raise
            // Posts to 2 and pass through, which the outbox test rules out.
            if (request.Method == HttpMethod.Post && request.RequestUri!.AbsolutePath == "/rest/v1/messages" && ++Posts == 1) throw new HttpRequestException("Reply lost");
            return response;
        }
    }

    [Fact]
    public async Task HistorySearchPagesFindsTextAndFollowsStars()
    {
        var backend = new Backend(); var server = backend.Fixture.History; server.Enabled = true; var lease = backend.Accounts.Capture();
        var service = new HistoryService(backend.Api, backend.Accounts, new ChatCrypto(backend.Api, backend.Accounts, backend.Vault));
        // An empty query of kind All pages the whole saved chat. The first LoadMore is expected to
        // yield 80 results and the second to finish at 90, with all 90 inspected.
        var all = service.Search(lease, Saved, new("", HistoryKind.All, "", null, null));
        await all.LoadMore();
        Assert.Equal((80, false), (all.Results.Count, all.Finished));
        await all.LoadMore();
        Assert.Equal((90, true, 90), (all.Results.Count, all.Finished, all.Inspected));
        // The query is lower-case while the stored content starts with a capital letter, so this
        // expects a case-insensitive match on message 11 only.
        var text = service.Search(lease, Saved, new("план поездки", HistoryKind.All, "", null, null));
        await text.LoadMore();
        Assert.Equal(HistoryUiFixture.Id(11), Assert.Single(text.Results).Id);
        var videos = service.Search(lease, Saved, new("", HistoryKind.Videos, "", null, null));
        await videos.LoadMore();
        Assert.Equal("Видео прогулки", Assert.Single(videos.Results).Content);

        // Starring marks the message with the windows_starred flag seen by a Starred search.
        // Unstarring must leave the server's star list empty.
        await service.SetStar(lease, Chat, HistoryUiFixture.Id(11), true);
        var starred = service.Search(lease, Saved, new("", HistoryKind.Starred, "", null, null));
        await starred.LoadMore();
        Assert.True(Json.Flag(Assert.Single(starred.Results).Data, "windows_starred"));
        await service.SetStar(lease, Chat, HistoryUiFixture.Id(11), false);
        Assert.Empty(server.Stars);

        // Context around message 11 is expected to be ids 1 through 36 in order.
        var context = await service.Context(lease, Saved, HistoryUiFixture.Id(11));
        Assert.Equal(Enumerable.Range(1, 36).Select(HistoryUiFixture.Id), context.Select(message => message.Id));
    }

    [Fact]
    public async Task AReactionIsSetReadBackAndRemoved()
    {
        var backend = new Backend(); backend.Fixture.MessageReactions.Enabled = true; var lease = backend.Accounts.Capture();
        var service = new MessageReactionService(backend.Api, backend.Accounts);
        const string id = "40000000-0000-0000-0000-000000000004", other = "40000000-0000-0000-0000-000000000005";
        // Set returns the message's full groups after the change, an existing thumbs-up from
        // someone else plus the caller's own reaction.
        var saved = await service.Set(lease, Chat, id, "🔥", true);
        Assert.Equal(new MessageReactionGroup[] { new("👍", 1, false), new("🔥", 1, true) }, saved.Groups);
        var read = await service.Read(lease, [id, other]);
        // Encoding and decoding what Read returns must round-trip to the groups Set reported.
        Assert.Equal(saved.Groups, MessageReactionPolicy.Decode(MessageReactionPolicy.Encode(read[id])));
        // A message with no reactions still gets a key in the result, mapped to an empty list.
        Assert.Empty(read[other]);
        await service.Set(lease, Chat, id, "🔥", false);
        Assert.Equal(new MessageReactionGroup[] { new("👍", 1, false) }, (await service.Read(lease, [id]))[id]);
    }

    [Fact]
    public async Task TheRealtimeSocketDeliversChangesAndTyping()
    {
        var backend = new Backend(); var server = backend.Fixture.Realtime; server.Enabled = true;
        using var realtime = new ChatRealtime(backend.Api, backend.Accounts, backend.Accounts.Capture(), Chat, true, new RealtimeConnector(backend.Api.Origin, null, backend.Fixture));
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inline inside the
        // Changed handler on the socket's thread.
        var changed = new TaskCompletionSource<ChatChange>(TaskCreationOptions.RunContinuationsAsynchronously);
        realtime.Changed += change => changed.TrySetResult(change);
        realtime.Start();
        // The server pushes a change only once the socket reports Ready.
        await Until(() => realtime.Ready);
        await server.Change("messages", "INSERT", Json.Obj(("id", HistoryUiFixture.Id(91)), ("conversation_id", Chat)));
        // A message INSERT is expected to flag both the message list and the conversation as
        // changed.
        Assert.Equal(ChatChange.Messages | ChatChange.Conversation, await changed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        realtime.SetTyping(true);
        await server.Activity(true);
        // The check needs both directions: the server recorded one typing signal of true, and the
        // peer's typing shows up as the Activity text.
        await Until(() => server.Typing.SequenceEqual([true]) && realtime.Activity == "печатает…");
    }

    [Fact]
    public async Task LiveCommentsReactionsAndControlsReachTheBroadcast()
    {
        var backend = new Backend(); var fixture = backend.Fixture; var lease = backend.Accounts.Capture(); var live = new LiveService(backend.Api);
        const string pin = "60000000-0000-0000-0000-000000000006";
        Assert.Equal("live", Json.Text(await live.Current(lease, Chat), "state"));
        Assert.Single((await live.Comments(lease, Chat))["items"]!.AsArray());
        // The comment is sent with surrounding spaces and stored trimmed, as the assertion below
        // expects.
        await live.Comment(lease, Chat, "request-1", " Привет ");
        await live.React(lease, Chat, "request-2", "❤️");
        // Passing false switches comments off and pins the given comment; both show in the fixture
        // and in the next comments page.
        await live.Controls(lease, Chat, false, pin);
        Assert.Equal(("request-1", "Привет", 1, false, pin), (fixture.LiveCommentRequests.Single(), fixture.LastLiveComment, fixture.LiveReactionsSent, fixture.LiveCommentsEnabled, fixture.LivePin));
        var after = await live.Comments(lease, Chat, 1);
        Assert.Equal((0, pin), (after["items"]!.AsArray().Count, Json.Text(after["pinned_comment"], "id")));
    }

    [Fact]
    public async Task TheInboxPreferencesDraftsAndHistoryPagesOfAChat()
    {
        var backend = new Backend(); backend.Fixture.History.Enabled = true; var lease = backend.Accounts.Capture();
        var chats = new ChatService(backend.Api, backend.Accounts, backend.Vault);
        var saved = Assert.Single(await chats.Inbox(lease));
        Assert.Equal((Chat, "Избранное", "saved"), (saved.Id, saved.Name, saved.Type));
        // The preference is written on the server and read back as a flag on the conversation's
        // data in the next inbox.
        await chats.SetPreference(lease, Chat, "pinned", true);
        Assert.True(Json.Flag(Assert.Single(await chats.Inbox(lease)).Data, "pinned"));
        // Draft with a text stores it, and the overload without one reads it back.
        chats.Draft(lease, Chat, "Черновик");
        Assert.Equal("Черновик", chats.Draft(lease, Chat));
        // A null cursor loads the newest page, ids 41–90. Its Before cursor then loads the
        // remaining 40, starting at id 1, and HasMore is false.
        var newest = await chats.HistoryPage(lease, Chat, null);
        Assert.Equal(Enumerable.Range(41, 50).Select(HistoryUiFixture.Id), newest.Items.Select(message => message.Id));
        var older = await chats.HistoryPage(lease, Chat, newest.Before);
        Assert.Equal((HistoryUiFixture.Id(1), 40, false), (older.Items[0].Id, older.Items.Count, older.HasMore));
    }

    [Fact]
    public async Task TheOutboxPostsEachMessageOnceEvenWhenTheReplyIsLost()
    {
        var backend = new Backend(); var server = backend.Fixture.History; server.Enabled = true; var lease = backend.Accounts.Capture();
        // LosingFirstPost wraps the Backend's handler, so the server stores the first message POST
        // but the client sees a network failure.
        var losing = new LosingFirstPost(backend);
        var api = new BackendClient(backend.Api.Origin, losing, backend.Accounts);
        var outbox = new Outbox(api, backend.Accounts, backend.Vault);
        var pending = outbox.Stage(lease, Chat, "text", "Привет", HistoryUiFixture.Id(11));
        await Assert.ThrowsAsync<HttpRequestException>(() => outbox.Send(lease, pending.Id));
        // The retry returns the staged id and keeps the reply link, and Posts staying 1 shows the
        // outbox settled the lost reply without posting again.
        var sent = await outbox.Send(lease, pending.Id);
        Assert.Equal((1, pending.Id, HistoryUiFixture.Id(11)), (losing.Posts, sent.Id, Json.Text(sent.Data, "reply_to_id")));
        Assert.Empty(outbox.List(lease));
        // Once sent, the item has left the outbox, so sending its id again is refused as a client
        // error.
        await Assert.ThrowsAsync<ClientException>(() => outbox.Send(lease, pending.Id));
        Assert.Equal(1, losing.Posts);
    }

    [Fact]
    public async Task AForwardedMessageIsQueuedAsACopyAndSent()
    {
        var backend = new Backend(); var server = backend.Fixture.History; server.Enabled = true; var lease = backend.Accounts.Capture();
        var crypto = new ChatCrypto(backend.Api, backend.Accounts, backend.Vault);
        var outbox = new Outbox(backend.Api, backend.Accounts, backend.Vault);
        var forwarding = new ForwardingService(backend.Api, backend.Accounts, new ChatService(backend.Api, backend.Accounts, backend.Vault), crypto, outbox);
        // Prepare stages a copy of message 11 into the outbox, and sending it appends a new server
        // row. That row keeps the original text, points back at the source id, and names the owner
        // as sender.
        var item = await forwarding.Prepare(lease, Chat, HistoryUiFixture.Id(11), Chat);
        await outbox.Send(lease, item.Id);
        var copy = server.Rows[^1];
        Assert.Equal((item.Id, "План поездки на выходные", HistoryUiFixture.Id(11), Owner), (Json.Text(copy, "id"), Json.Text(copy, "content"), Json.Text(copy, "forwarded_from_id"), Json.Text(copy, "sender_id")));
    }

    [Fact]
    public async Task APublicationIsReadWithItsTrimAndExpiry()
    {
        var backend = new Backend(); var now = DateTimeOffset.UtcNow;
        // The trim percentages and an expiry one hour ahead are read back as numbers. Expired is
        // false now and true two hours on.
        backend.Fixture.TestPublication = Json.Obj(("id", Chat), ("user_id", Owner), ("content_kind", "reel"), ("media_type", "video"), ("media_url", "chat-media/reel.mp4"),
            ("content", "Подпись"), ("trim_start_pct", 20), ("trim_end_pct", 70), ("expires_at", now.AddHours(1).ToString("O")));
        var item = await new PublicationService(backend.Api, backend.Accounts).Current(backend.Accounts.Capture(), Chat);
        Assert.Equal((Chat, "chat-media/reel.mp4", "video", "Подпись", 20.0, 70.0, true), (item.Id, item.Url, item.Kind, item.Caption, item.TrimStart, item.TrimEnd, item.Reel));
        Assert.Equal((false, true), (item.Expired(now), item.Expired(now.AddHours(2))));
    }

    [Fact]
    public async Task PresenceSaysOnlineOnlyForARecentVisibleVisit()
    {
        var backend = new Backend(); var contacts = backend.Fixture.Contact; contacts.Enabled = true; var lease = backend.Accounts.Capture();
        // A fixed seen time keeps the subtitles independent of the clock running the test.
        var presence = new PresenceService(backend.Api, backend.Accounts); var seen = DateTimeOffset.Parse("2026-11-01T12:00:00Z");
        var peer = await presence.Read(lease, ContactUiFixture.Peer);
        // Thirty seconds after the visit the peer reads as online. Three minutes after, the
        // subtitle switches to the local time of the visit.
        Assert.Equal("В сети", PresencePolicy.Subtitle(peer, seen.AddSeconds(30)));
        Assert.Equal($"Был(а) в сети в {seen.ToLocalTime():HH:mm}", PresencePolicy.Subtitle(peer, seen.AddMinutes(3)));
        // Even read at the exact moment of its last-seen time, the owner's profile yields the
        // vague wording, not online.
        contacts.Profiles[0]["last_seen_at"] = seen.ToString("O");
        Assert.Equal("Был(а) недавно", PresencePolicy.Subtitle(await presence.Read(lease, Owner), seen));
    }

    [Fact]
    public async Task ADirectTextIsEncryptedWhenSwitchedOnAndOpensForThePeer()
    {
        var backend = new Backend(); var server = backend.Fixture.CaptionEditing; server.Enabled = true; var lease = backend.Accounts.Capture();
        JsonObject own = ChatCrypto.Generate(), peer = ChatCrypto.Generate();
        // Only the owner's private pair goes into the vault, while the server exposes both public
        // keys for the direct chat.
        backend.Vault.Write("keys-" + Owner, own);
        (server.OwnPublicKey, server.PeerPublicKey) = (own["publicKeyJwk"]!.DeepClone(), peer["publicKeyJwk"]!.DeepClone());
        var chat = Assert.Single(await new ChatService(backend.Api, backend.Accounts, backend.Vault).Inbox(lease));
        var crypto = new ChatCrypto(backend.Api, backend.Accounts, backend.Vault);
        // Before the encryption flag is set, text goes out unchanged.
        Assert.Equal("Открыто", await crypto.Prepare(lease, chat, "text", "Открыто", false));
        backend.Vault.Write("encrypted-" + Owner, true);
        // With encryption on, an image caption stays plain and only text becomes the e2e:-prefixed
        // wire form.
        Assert.Equal("Подпись", await crypto.Prepare(lease, chat, "image", "Подпись", false));
        string wire = await crypto.Prepare(lease, chat, "text", "Секрет", false);
        Assert.StartsWith("e2e:", wire);

        // The peer gets its own vault, accounts and client, so opening the text proves the peer's
        // key works, not the sender's state.
        var peerVault = new AccountsTests.MemoryVault();
        peerVault.Write("keys-" + Peer, peer);
        using var peerAccounts = new Accounts(peerVault);
        peerAccounts.Accept(AccountsTests.Account(Peer));
        var received = new Message(Json.Obj(("id", CaptionEditingUiFixture.Id(9)), ("sender_id", Owner), ("content", wire)));
        await new ChatCrypto(new BackendClient(backend.Api.Origin, backend.Fixture, peerAccounts), peerAccounts, peerVault)
            .Decode(peerAccounts.Capture(), chat with { Peer = Owner }, [received]);
        Assert.Equal(("Секрет", true, wire), (received.Content, Json.Flag(received.Data, "is_e2e"), Json.Text(received.Data, "e2e_content")));
    }

    [Fact]
    public async Task TurningEncryptionOnPublishesOneKeyPairAndKeepsIt()
    {
        var backend = new Backend(); var profiles = backend.Fixture.Contact; profiles.Enabled = true; var lease = backend.Accounts.Capture();
        var crypto = new ChatCrypto(backend.Api, backend.Accounts, backend.Vault);

        // Enable runs twice, and the stored pair must be identical afterwards, so a second call
        // reuses the key instead of replacing it.
        await crypto.Enable(lease);
        var pair = backend.Vault.Read<JsonObject>("keys-" + Owner)!;
        await crypto.Enable(lease);

        Assert.True(backend.Vault.Read<bool>("encrypted-" + Owner));
        Assert.Equal(pair.ToJsonString(), backend.Vault.Read<JsonObject>("keys-" + Owner)!.ToJsonString());
        // The published profile key must equal the public half of the kept pair.
        Assert.True(JsonNode.DeepEquals(pair["publicKeyJwk"], profiles.Profiles[0]["public_key"]));
    }

    [Fact]
    public async Task PeopleSearchFindsSearchableOthersByPartOfTheirName()
    {
        var backend = new Backend(); var profiles = backend.Fixture.Contact; profiles.Enabled = true; var lease = backend.Accounts.Capture();
        // The second profile is made unsearchable, so only the other person should match the
        // part-name query.
        profiles.Profiles[1]["searchable"] = false;
        var chats = new ChatService(backend.Api, backend.Accounts, backend.Vault);

        var found = await chats.Search(lease, "знаком");
        // Baseline request count, so the next query can be shown to return nothing without
        // reaching the server.
        int requests = backend.Requests;

        Assert.Equal([ContactUiFixture.Other], found.Select(person => Json.Text(person, "id")));
        Assert.Empty(await chats.Search(lease, " @з "));
        Assert.Equal(requests, backend.Requests);
        Assert.Empty(await chats.Search(lease, "тестов"));
    }
}

/// <summary>
/// The failures the service jobs rest on: refused input and replies that cannot be trusted.
/// </summary>
public sealed class ServiceErrorTests
{
    /// <summary>
    /// Aliases for the offline fixture's chat and owner ids.
    /// </summary>
    private const string Chat = OfflineFixture.Chat, Owner = OfflineFixture.Owner;

    [Fact]
    public async Task RefusedInputAndUntrustedRepliesFailAsClientErrors()
    {
        var backend = new Backend(); var fixture = backend.Fixture; fixture.History.Enabled = true; var lease = backend.Accounts.Capture();
        var crypto = new ChatCrypto(backend.Api, backend.Accounts, backend.Vault);
        var history = new HistoryService(backend.Api, backend.Accounts, crypto);
        // A search whose start date falls after its end date is refused synchronously, before any
        // request.
        Assert.Throws<ClientException>(() => history.Search(lease, new(Chat, "", "saved", null, "", new()), new("", HistoryKind.All, "", DateTime.Today, DateTime.Today.AddDays(-1))));
        // The first row is marked expired a minute ago, so reading it as current must be refused.
        fixture.History.Rows[0]["expires_at"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O");
        await Assert.ThrowsAsync<ClientException>(() => history.Current(lease, Chat, HistoryUiFixture.Id(1)));
        // A voice-once message cannot be forwarded, nor one whose text failed to decrypt.
        Assert.Throws<ClientException>(() => ForwardingService.Validate(new Message(Json.Obj(("message_type", "voice"), ("voice_once", true)))));
        Assert.Throws<ClientException>(() => ForwardingService.Validate(new Message(Json.Obj(("message_type", "text"), ("decryption_error", true)))));
        // The offline backend answers an unknown function with a list, which is not a viewer page.
        await Assert.ThrowsAsync<ClientException>(() => new LiveService(backend.Api).Viewers(lease, Chat));
        // A trim start past the trim end is refused rather than shown.
        fixture.TestPublication = Json.Obj(("id", Chat), ("media_type", "video"), ("media_url", "chat-media/x.mp4"), ("trim_start_pct", 80), ("trim_end_pct", 20));
        await Assert.ThrowsAsync<ClientException>(() => new PublicationService(backend.Api, backend.Accounts).Current(lease, Chat));
    }

    [Fact]
    public async Task EndToEndTextThatCannotBeOpenedIsMarkedAndNeverSentPlain()
    {
        var backend = new Backend(); var server = backend.Fixture.CaptionEditing; server.Enabled = true; var lease = backend.Accounts.Capture();
        var crypto = new ChatCrypto(backend.Api, backend.Accounts, backend.Vault);
        var chat = new Conversation(Chat, "Собеседник", "direct", CaptionEditingUiFixture.Peer, "", new());
        backend.Vault.Write("encrypted-" + Owner, true);
        // With encryption on but no key pair, Prepare must throw instead of sending the text
        // plain.
        await Assert.ThrowsAsync<ClientException>(() => crypto.Prepare(lease, chat, "text", "Секрет", false));
        JsonObject own = ChatCrypto.Generate();
        backend.Vault.Write("keys-" + Owner, own);
        server.PeerPublicKey = ChatCrypto.Generate()["publicKeyJwk"]!.DeepClone();
        string wire = await crypto.Prepare(lease, chat, "text", "Секрет", false);
        // The first 4 characters are the e2e: prefix; the rest decodes from Base64, and flipping
        // the low bit of the last byte tampers with the sealed text.
        var sealedText = Convert.FromBase64String(wire[4..]);
        sealedText[^1] ^= 1;
        var tampered = new Message(Json.Obj(("content", "e2e:" + Convert.ToBase64String(sealedText))));
        var elsewhere = new Message(Json.Obj(("content", wire)));
        await crypto.Decode(lease, chat, [tampered]);
        // The untouched wire text fails when opened under a different conversation id, so opening
        // depends on the conversation and not only on the keys.
        await crypto.Decode(lease, chat with { Id = "30000000-0000-0000-0000-000000000099" }, [elsewhere]);
        // Both failures keep the e2e: text as content and carry decryption_error, so neither is
        // ever shown as plain.
        Assert.All([tampered, elsewhere], message => Assert.True(Json.Flag(message.Data, "decryption_error") && message.Content.StartsWith("e2e:")));
    }
}
