/*
 * Drives the core services through Backend, switching on one offline fixture per test and
 * asserting both the returned value and what the fixture recorded (writes, uploads, reads, opens).
 * Mp4, Draft and Staged build the smallest inputs the services accept: a media header, a one-item
 * publication recipe, and a batch staged against its serialized hash. Most tests capture a lease
 * once and pass it to every call. Pure-model tests (album grouping, watermark, editor history and
 * geometry, failure mapping) use no backend at all.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using CaltaTor.Windows;

namespace CaltaTor.Core.Tests;

public sealed class CoreJobTests
{
    /// <summary>
    /// Aliases for the fixture's owner and chat ids, so built drafts and rows match what the
    /// fixture serves.
    /// </summary>
    internal const string Owner = OfflineFixture.Owner, Chat = OfflineFixture.Chat;

    /// <summary>
    /// A zeroed buffer of the given size whose first four bytes hold 16 big-endian and bytes 4..7
    /// hold "ftyp"; distinct sizes such as 48 and 64 let tests tell uploads from downloads by
    /// length.
    /// </summary>
    internal static byte[] Mp4(int size)
    {
        var bytes = new byte[size];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, 16);
        "ftyp"u8.CopyTo(bytes.AsSpan(4));
        return bytes;
    }

    internal static PublicationEditorRecipe Draft(PublicationAssetKind kind = PublicationAssetKind.Image, double seconds = 0)
    {
        // Asset of 4096 bytes at 1920×1080 with a 64-character hash; the item references it and
        // spans 0..seconds.
        var asset = new PublicationEditorAsset(Guid.NewGuid().ToString(), kind, new string('a', 64), 4096, 1920, 1080, seconds);
        var item = new PublicationEditorItem(Guid.NewGuid().ToString(), asset.Id, new(), new(), new(0, seconds), []);
        return PublicationEditorModel.Create(Owner, PublicationDestination.Story) with { CurrentItemId = item.Id, Items = [item], Assets = [asset] };
    }

    internal static (PublicationBatchUpload Batch, PublicationBatchIntent Intent) Staged(Backend backend)
    {
        var recipe = Draft();
        // Hex SHA-256 of the serialized recipe, so the staged upload is tied to exactly this
        // recipe's stored form.
        string hash = Convert.ToHexStringLower(SHA256.HashData(PublicationEditorModel.Serialize(recipe, Owner)));
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 1, 2, 3];
        var batch = new PublicationBatchUpload(backend.Api, backend.Accounts, backend.Vault);
        // One upload entry for the first item at index 0, with an 11-byte image body.
        return (batch, batch.Stage(backend.Accounts.Capture(), recipe, [new(recipe.Items[0].Id, 0, hash, PublicationAssetKind.Image, "image/png", png, null)]));
    }

    [Fact]
    public async Task EditingAnOwnMessageIsConfirmedByTheStoredRow()
    {
        var backend = new Backend(); var server = backend.Fixture.CaptionEditing; server.Enabled = true;
        var service = new MessageEditService(backend.Api, backend.Accounts); var lease = backend.Accounts.Capture();
        // Opening from a clone leaves the fixture's row to change only through Edit.
        var opened = await service.Open(lease, Chat, new Message((JsonObject)server.Rows[2].DeepClone()));

        var edited = await service.Edit(lease, Chat, opened, "Новый текст");

        Assert.Equal(("Новый текст", "Новый текст", 1), (edited.Content, server.Rows[2].Text("content"), server.Writes));
    }

    [Fact]
    public async Task EditingAReelCaptionWritesAgainstTheOpenedCaption()
    {
        var backend = new Backend(); var server = backend.Fixture.ReelCaptions; server.Enabled = true;
        var service = new ReelCaptionService(backend.Api, backend.Accounts); var lease = backend.Accounts.Capture();
        var opened = await service.Open(lease, ReelCaptionUiFixture.Id);

        var saved = await service.Edit(lease, opened, "Новое описание");

        Assert.Equal(("Исходное описание Reels", "Новое описание", "Новое описание", 1), (opened.Caption, saved.Caption, server.Content, server.Writes));
    }

    [Fact]
    public async Task AVoiceOnceMessageIsSentOnceAndHeardOnce()
    {
        var backend = new Backend(); var server = backend.Fixture.VoiceOnce; server.Enabled = true; server.Audio = Mp4(48);
        var service = new VoiceOnceService(backend.Api, backend.Accounts); var lease = backend.Accounts.Capture();
        byte[] recording = Mp4(64);
        var draft = VoiceOnceService.CreateDraft(lease, Chat, Guid.NewGuid().ToString(), 3, null, 0, recording);

        var sent = await service.Send(lease, draft, recording);
        // One upload of the 64-byte recording and one publish, keeping the draft id.
        Assert.Equal((draft.Id, 1, 64, 1), (sent.Id, server.Uploads, server.LastUploadBytes, server.Publishes));

        var session = service.Open(lease, VoiceOnceUiFixture.Incoming());
        var heard = await session.PrepareAsync();
        Assert.Equal(server.Audio, heard.ToArray());
        session.ValidatePlayback(TimeSpan.FromSeconds(3), audioOnly: true);
        await session.StartAsync();
        Assert.Equal(VoiceOnceState.Opened, session.State);
        await session.CloseAsync();
        Assert.Equal((VoiceOnceState.Closed, 1, 1, 1), (session.State, server.Prepares, server.Starts, server.Releases));
        // After CloseAsync every byte of the buffer PrepareAsync returned is zero, so closing
        // wipes the audio it handed out.
        Assert.All(heard.ToArray(), b => Assert.Equal(0, b));
    }

    [Fact]
    public void AlbumItemsGroupIntoOneAlbumWithAnOverflowTile()
    {
        var server = new ChatAlbumUiFixture(); server.Populate(7);

        var albums = ChatAlbums.Project(server.Rows.Select(row => new Message(row)));

        // Seven album rows form one album plus one separate item; the album shows 4 tiles and an
        // overflow of 3 (7 − 4).
        Assert.Equal([7, 1], albums.Select(album => album.Items.Count));
        Assert.Equal((4, 3), (albums[0].DirectlyVisible.Count, albums[0].Overflow));
    }

    [Theory]
    [InlineData("forwarded_from_id", "\"20000000-0000-0000-0000-000000000002\"")]
    [InlineData("reply_to_id", "\"20000000-0000-0000-0000-000000000002\"")]
    [InlineData("voice_once", "true")]
    [InlineData("status_id", "\"20000000-0000-0000-0000-000000000002\"")]
    public void AnItemThatDiffersFromItsNeighboursSplitsTheAlbum(string key, string value)
    {
        var server = new ChatAlbumUiFixture(); server.Populate(3);
        // Changing one key on the middle row makes it stand alone, and its neighbours can't join
        // across it, so the three rows plus the extra item give four single groups.
        server.Rows[1][key] = JsonNode.Parse(value);

        Assert.Equal([1, 1, 1, 1], ChatAlbums.Project(server.Rows.Select(row => new Message(row))).Select(album => album.Items.Count));
    }

    [Fact]
    public async Task AnAlbumBatchSavesEachItemThatIsStillAuthorizedBesideExistingFiles()
    {
        var backend = new Backend(); var albums = backend.Fixture.Albums; albums.Populate(3); albums.Active = true;
        // History serves the same rows, so refreshing a selection sees later changes such as
        // deleted_at.
        backend.Fixture.History.Rows = albums.Rows; backend.Fixture.History.Enabled = true;
        var media = new ReceivedMediaService(backend.Api, backend.Accounts); var lease = backend.Accounts.Capture();
        var selections = albums.Rows.Take(3).Select(row => media.SelectAttachment(lease, Chat, new Message(row))).ToDictionary(s => s.Id);
        // A file already named like the first output; it must stay untouched and push that output
        // to a " (2)" name.
        string folder = Directory.CreateTempSubdirectory().FullName, sentinel = Path.Combine(folder, "Фото 001.png");
        File.WriteAllBytes(sentinel, [9, 8, 7]);
        // Deleted after selection, so its refresh fails and no file numbered 002 is written.
        albums.Rows[1]["deleted_at"] = DateTimeOffset.UtcNow.ToString("O");
        var batch = new AttachmentDownloadBatch(folder, selections.Keys.Select(id => new AttachmentDownloadItem(id, "Фото.png")).ToArray());

        var result = await batch.Run(async (item, ct) =>
        {
            // Each source file holds the selection's URL as text, which is why the saved third
            // file ends with the media path; the refresh callback runs under the batch's token.
            string copy = Path.Combine(Directory.CreateDirectory(Path.Combine(folder, "sources")).FullName, item.Id);
            await File.WriteAllTextAsync(copy, selections[item.Id].Url.ToString(), ct);
            return new AttachmentDownloadSource(copy, token => media.Refresh(lease with { Token = token }, selections[item.Id]));
        });

        Assert.Equal(new AttachmentDownloadResult(2, 1, 0, false, false), result);
        // Every selection was read back from the server, including the deleted one.
        Assert.Equal(selections.Keys, albums.SelectedReads);
        Assert.Equal([9, 8, 7], File.ReadAllBytes(sentinel));
        // Names are numbered by item position: 001 collides with the sentinel and becomes "Фото
        // 001 (2).png", 002 is missing, 003 keeps its number.
        Assert.Equal(["Фото 001 (2).png", "Фото 001.png", "Фото 003.png"], Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.EndsWith("/chat-media/album-photo.png", File.ReadAllText(Path.Combine(folder, "Фото 003.png")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task AHeldCopyIsSavedWithoutAStorageReadAndMediaNotHeldIsRead()
    {
        var backend = new Backend(); var albums = backend.Fixture.Albums; albums.Populate(2, false); albums.Active = true;
        backend.Fixture.History.Rows = albums.Rows; backend.Fixture.History.Enabled = true;
        // Only the first row keeps album-photo.png, so only it has a held local copy.
        albums.Rows[1]["media_url"] = "chat-media/album-last.png";
        var media = new ReceivedMediaService(backend.Api, backend.Accounts); var lease = backend.Accounts.Capture();
        var rows = albums.Rows.Take(2).ToDictionary(row => Json.Text(row, "id"), row => new Message(row));
        string folder = Directory.CreateTempSubdirectory().FullName, tile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "tile.png");
        File.WriteAllBytes(tile, [1, 2, 3]);
        var hold = new CancellationTokenSource();
        var batch = new AttachmentDownloadBatch(folder, rows.Keys.Select(id => new AttachmentDownloadItem(id, "Фото.png")).ToArray());

        // The lookup offers the local tile with hold as its handle for album-photo.png only; the
        // second item falls through to a storage read.
        var result = await batch.Run((item, ct) => media.Get(lease with { Token = ct }, rows[item.Id], Chat, ChatAlbumUiFixture.Sender,
            (url, _) => Task.FromResult<(string, IDisposable)?>(url == "chat-media/album-photo.png" ? (tile, hold) : null)));

        Assert.Equal(new AttachmentDownloadResult(2, 0, 0, false, false), result);
        // Exactly one storage open, for the item without a held copy.
        Assert.Equal((1, 4), (backend.Fixture.Streaming.OpenRequests, albums.SelectedReads.Count));
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(folder, "Фото 001.png")));
        // The saved file is as long as the bytes the streaming fixture delivered.
        Assert.Equal(backend.Fixture.Streaming.Delivered, new FileInfo(Path.Combine(folder, "Фото 002.png")).Length);
        // Token throws only after the CancellationTokenSource is disposed, so Get released the
        // held handle.
        Assert.Throws<ObjectDisposedException>(() => hold.Token);
        Directory.Delete(folder, true);
    }

    [Fact]
    public async Task ReadReceiptsAcknowledgeTheAlbumAndMoveTheWatermarkPastIt()
    {
        var backend = new Backend(); var server = backend.Fixture.Albums; server.Populate(3); server.Active = true;
        var receipts = new MessageReadReceipts(backend.Api, backend.Accounts, backend.Vault); var lease = backend.Accounts.Capture();
        var rows = server.Rows.Select(row => new Message(row)).ToArray();
        var chat = new Conversation(Chat, "Работа · группа", "group", null, "", Json.Obj(("last_read_at", "2026-11-01T12:00:00Z")));

        // Ids are passed newest-first; the server records one read call whose ids come out in
        // sorted order.
        var acknowledged = await receipts.Read(lease, Chat, rows.Select(m => m.Id).Reverse().ToArray());
        var watermark = ChatAlbums.SafeWatermark(rows, acknowledged.ToHashSet(), receipts.Confirmed(lease, chat), null, lease.Owner);
        receipts.Remember(lease, Chat, await new ChatService(backend.Api, backend.Accounts, backend.Vault).MarkRead(lease, Chat, watermark!.Id));

        Assert.Equal(rows.Select(m => m.Id).Order(), server.Reads.Single());
        Assert.Equal(ChatAlbumUiFixture.Id(200), watermark.Id);
        // Remember stores MarkRead's answer, so Confirmed reports the server's time rather than
        // the conversation's last_read_at.
        Assert.Equal(DateTimeOffset.Parse("2026-11-01T12:10:00Z"), receipts.Confirmed(lease, chat));
    }

    [Fact]
    public void AWatermarkStopsBeforeAnAlbumItemNotYetSeen()
    {
        var server = new ChatAlbumUiFixture(); server.Populate(4);
        var rows = server.Rows.Select(row => new Message(row)).ToArray();

        // Items 2 and 4 are unacknowledged: the watermark stops at 1, since unseen item 2 blocks
        // moving past it to 3.
        var watermark = ChatAlbums.SafeWatermark(rows, rows.Where(m => m.Id != ChatAlbumUiFixture.Id(2) && m.Id != ChatAlbumUiFixture.Id(4)).Select(m => m.Id).ToHashSet());

        Assert.Equal(ChatAlbumUiFixture.Id(1), watermark!.Id);
    }

    [Fact]
    public async Task AReceivedVideoIsRefreshedAgainstItsStoredRow()
    {
        var backend = new Backend(); var server = backend.Fixture.ReceivedVideo; server.Active = true;
        var service = new ReceivedMediaService(backend.Api, backend.Accounts); var lease = backend.Accounts.Capture();
        var selection = service.Select(lease, Chat, server.Message());

        Assert.Equal("https://offline-test.invalid/storage/v1/object/chat-media/streaming-h264.mp4", await service.Refresh(lease, selection));
        server.Deleted = true;
        var gone = await Assert.ThrowsAsync<MediaPlaybackException>(() => service.Refresh(lease, selection));
        // After deletion the refresh fails as NotFound; both refreshes read the stored row, giving
        // two reads.
        Assert.Equal((MediaPlaybackFailureKind.NotFound, 2), (gone.Failure.Kind, server.Reads));
    }

    [Fact]
    public async Task AReSignedAddressOfTheSameObjectIsAcceptedAndAnotherObjectIsNot()
    {
        var backend = new Backend(); var server = backend.Fixture.ReceivedVideo; server.Active = true;
        server.Media = "https://offline-test.invalid/storage/v1/object/sign/chat-media/v.mp4?token=a";
        var service = new ReceivedMediaService(backend.Api, backend.Accounts); var lease = backend.Accounts.Capture();
        var selection = service.Select(lease, Chat, server.Message());

        server.Media = "https://offline-test.invalid/storage/v1/object/sign/chat-media/v.mp4?token=b";
        // Same object path with a new token is accepted and the new address returned; another
        // object path is refused.
        Assert.EndsWith("token=b", await service.Refresh(lease, selection));
        server.Media = "https://offline-test.invalid/storage/v1/object/sign/chat-media/other.mp4?token=b";
        await Assert.ThrowsAsync<MediaPlaybackException>(() => service.Refresh(lease, selection));
    }

    [Theory]
    [InlineData("https://elsewhere.invalid/storage/v1/object/chat-media/v.mp4")]
    [InlineData("chat-media/../private/v.mp4")]
    [InlineData("https://offline-test.invalid/auth/v1/user")]
    public void MediaThatIsNotAnObjectOfThisBackendIsRefused(string media)
    {
        // Another host, a path containing "..", and a non-storage endpoint are each refused by
        // Select before any request.
        var backend = new Backend(); var server = backend.Fixture.ReceivedVideo; server.Media = media;

        Assert.Throws<MediaPlaybackException>(() => new ReceivedMediaService(backend.Api, backend.Accounts).Select(backend.Accounts.Capture(), Chat, server.Message()));
    }

    [Fact]
    public async Task AStagedPublicationBatchIsPostedOnceAndRecordedAsComplete()
    {
        var backend = new Backend(); var (batch, intent) = Staged(backend); var lease = backend.Accounts.Capture();

        var ids = await batch.Send(lease);

        // Send returns the staged ids, and the stored rows keep that order.
        Assert.Equal(intent.Ids, ids);
        Assert.Equal(ids, backend.Statuses.Select(row => row.Text("id")));
        // One uploaded object; the staged intent is cleared and recorded as completed.
        Assert.Single(backend.Objects);
        Assert.Null(batch.Pending(lease));
        Assert.True(batch.Completed(lease, intent.DraftId)!.Completed);
    }

    [Fact]
    public async Task TheDailyLimitKeepsABatchStagedAndUnsent()
    {
        var backend = new Backend(); var (batch, intent) = Staged(backend); var lease = backend.Accounts.Capture();
        // Thirty statuses by the owner created now; with them stored, Send is refused.
        backend.Statuses.AddRange(Enumerable.Range(0, 30).Select(_ => Json.Obj(("id", Guid.NewGuid().ToString()), ("user_id", Owner), ("created_at", DateTimeOffset.UtcNow.ToString("O")))));

        await Assert.ThrowsAsync<ClientException>(() => batch.Send(lease));

        // No row posted and nothing uploaded; the batch stays pending with the same ids.
        Assert.Equal((30, 0), (backend.Statuses.Count, backend.Objects.Count));
        Assert.Equal<string>(intent.Ids, batch.Pending(lease)!.Ids);
    }

    [Fact]
    public void TheEditorModelKeepsHistoryGeometryAndItsStoredForm()
    {
        // A 130-second video for a story splits into segments of 60, 60 and 10 seconds.
        var recipe = Draft(PublicationAssetKind.Video, 130);
        var history = new PublicationEditorHistory(recipe);
        history.Set(history.Value with { Caption = "Подпись" });
        history.BeginGesture();
        history.Preview(history.Value with { Audience = "nobody" });
        // A gesture's previews are committed as one history step; the tool's edit is rolled back
        // by CancelTool.
        Assert.True(history.CommitGesture());
        history.BeginTool();
        history.Set(history.Value with { Caption = "Отменится" });
        history.CancelTool();

        Assert.True(history.Undo());
        // Undo reverts only the gesture, so the audience returns to its default while the caption
        // stays and Redo is possible.
        Assert.Equal(("Подпись", "contacts", true), (history.Value.Caption, history.Value.Audience, history.CanRedo));
        Assert.True(history.Redo());
        var stored = PublicationEditorModel.Serialize(history.Value, Owner);
        // Serializing, reading back with the draft id and serializing again yields the same bytes.
        Assert.Equal(stored, PublicationEditorModel.Serialize(PublicationEditorModel.Deserialize(stored, Owner, recipe.DraftId), Owner));
        Assert.Equal([60.0, 60.0, 10.0], PublicationEditorGeometry.Segments(recipe.Items[0], recipe.Assets[0], PublicationDestination.Story).Select(s => s.Duration));
        var view = PublicationEditorGeometry.Create(recipe.Assets[0], new PublicationCrop(QuarterTurns: 1, Aspect: 1));
        // One quarter turn makes the 1920×1080 frame 1080 wide and 1920 tall; a square 1080
        // viewport sits at y = (1920 − 1080) / 2 = 420.
        Assert.Equal(new PublicationRect(0, 420, 1080, 1080), view.Viewport);
        // Content 1080 × 1080 / 1920 = 607.5 wide, centred at x = (1080 − 607.5) / 2 = 236.25.
        Assert.Equal((236.25, 420.0, 607.5, 1080.0), (view.ContentBounds.X, view.ContentBounds.Y, view.ContentBounds.Width, view.ContentBounds.Height));
        // The turn puts the source origin at the content's right edge: 236.25 + 607.5 = 843.75.
        Assert.Equal(new PublicationPoint(843.75, 420), view.Matrix.Transform(new PublicationPoint(0, 0)));
        // The viewport point (540, 960) maps back to the source's horizontal centre 960, checked
        // to 9 decimal places.
        Assert.Equal(960, view.Inverse.Transform(new PublicationPoint(540, 960)).X, 9);
    }

    [Fact]
    public void AlteredStoredDraftsAreRefused()
    {
        string json = System.Text.Encoding.UTF8.GetString(PublicationEditorModel.Serialize(Draft(), Owner));
        // Inserts text just before the caption key, making a duplicate caption, an unknown key, or
        // (with empty text) an unchanged body read as another owner.
        byte[] With(string insert) => System.Text.Encoding.UTF8.GetBytes(json.Replace("\"caption\":", insert + "\"caption\":"));

        Assert.Throws<ClientException>(() => PublicationEditorModel.Deserialize(With("\"caption\":\"x\","), Owner));
        Assert.Throws<ClientException>(() => PublicationEditorModel.Deserialize(With("\"extra\":0,"), Owner));
        Assert.Throws<ClientException>(() => PublicationEditorModel.Deserialize(With(""), "20000000-0000-0000-0000-000000000002"));
    }

    [Fact]
    public void LiveFailuresSayWhetherRetryingCanHelp()
    {
        var gateway = LivePresentation.Failure(new ApiException(401, "live-gateway", ""));
        var signedOut = LivePresentation.Failure(new ApiException(401, null, ""));
        var permission = LivePresentation.Failure(new LiveMediaException(LiveMediaException.ClassifyRuntimeCode("NotAllowedError")));
        var offline = LivePresentation.Failure(new HttpRequestException(), networkAvailable: false);

        // A 401 from the live gateway is retryable with an HTTP diagnostic; a plain 401 means
        // signing in again and is not.
        Assert.Equal((true, "media-http-401"), (gateway.CanRetry, gateway.Diagnostic));
        Assert.Equal((false, "Нужно войти снова"), (signedOut.CanRetry, signedOut.Title));
        Assert.Equal((false, "device-permission"), (permission.CanRetry, permission.Diagnostic));
        // With the network unavailable a request failure becomes a retryable Failed phase.
        Assert.Equal((LivePhase.Failed, "Нет интернета", true), (offline.Phase, offline.Title, offline.CanRetry));
    }

    [Fact]
    public void PlaybackFailuresKeepTheirCauseAndTheStrongestOneIsShown()
    {
        var expired = MediaPlaybackFailure.FromException(new ApiException(401, null, ""))!;
        var carried = new MediaPlaybackFailure(MediaPlaybackFailureKind.NotFound, MediaPlaybackPhase.Input);
        var browser = MediaPlaybackFailure.FromBrowser(2)!;

        Assert.Equal("Доступ к видео истёк. Откройте сообщение заново, чтобы обновить доступ.", expired.Message);
        Assert.Equal(MediaPlaybackFailureKind.Authentication, MediaPlaybackFailure.FromStatus(401, MediaPlaybackPhase.Session).Kind);
        Assert.Same(carried, MediaPlaybackFailure.FromException(new MediaPlaybackException(carried)));
        // Cancellation maps to no failure at all.
        Assert.Null(MediaPlaybackFailure.FromException(new TaskCanceledException()));
        // Prefer keeps the carried input failure over the browser's whichever order they come in,
        // and over a 403 status failure.
        Assert.Same(carried, MediaPlaybackFailure.Prefer(browser, carried));
        Assert.Same(carried, MediaPlaybackFailure.Prefer(carried, browser));
        Assert.Same(carried, MediaPlaybackFailure.Prefer(carried, MediaPlaybackFailure.FromStatus(403)));
        Assert.True(browser.Retryable && !carried.Retryable);
    }
}
