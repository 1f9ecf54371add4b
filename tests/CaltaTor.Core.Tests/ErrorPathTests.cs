/*
 * Checks that the Core jobs fail without side effects when the account is retired, the server
 * refuses, or a reply is lost. Each scenario builds its own Backend and captures an account lease.
 * It switches on one fixture section (voice-once, caption editing, reel captions, or the status
 * batch from CoreJobTests). It then asserts both the exception the service raises and the counters
 * the fixture kept, so a change that throws correctly but still writes will fail.
 */
using System.Text.Json.Nodes;
using CaltaTor.Windows;
using static CaltaTor.Core.Tests.CoreJobTests;

namespace CaltaTor.Core.Tests;

public sealed class ErrorPathTests
{
    /// <summary>
    /// Deep-cloning row 2 gives the editor a detached copy, because a JsonNode that already has a
    /// parent cannot be attached elsewhere, and the fixture's stored row stays unchanged until the
    /// server itself writes.
    /// </summary>
    private static Message Own(CaptionEditingUiFixture server) => new((JsonObject)server.Rows[2].DeepClone());

    [Fact]
    public async Task RetiringTheAccountStopsEveryJobBeforeItReachesTheServer()
    {
        // The lease is captured before the account is retired, so every job below runs under a
        // lease that has gone stale.
        var backend = new Backend(); var fixture = backend.Fixture; var lease = backend.Accounts.Capture();
        fixture.VoiceOnce.Enabled = true; fixture.VoiceOnce.Audio = Mp4(48); fixture.CaptionEditing.Enabled = true;
        var session = new VoiceOnceService(backend.Api, backend.Accounts).Open(lease, VoiceOnceUiFixture.Incoming());
        // The buffer returned by PrepareAsync is kept so the test can check that retiring wipes
        // the audio already fetched.
        var heard = await session.PrepareAsync(); bool closed = false; session.Closed += () => closed = true;
        var media = new ReceivedMediaService(backend.Api, backend.Accounts);
        var selection = media.Select(lease, Chat, fixture.ReceivedVideo.Message());
        // Baseline request count; after retiring, the assertion below expects it not to grow.
        int sent = backend.Requests;

        // Accepting the current account again is the event under test, and the assertions below
        // expect it to close and cancel everything tied to the older lease.
        backend.Accounts.Accept(backend.Accounts.Current!);

        Assert.Equal((VoiceOnceState.Closed, true), (session.State, closed));
        // Every byte of the prepared audio must read zero, so heard audio does not outlive the
        // account.
        Assert.All(heard.ToArray(), b => Assert.Equal(0, b));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => backend.Api.Rows(lease, "messages", []));
        // Even a freshly captured lease cannot refresh a selection made under the retired one.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => media.Refresh(backend.Accounts.Capture(), selection));
        await session.CloseAsync();
        // Closing the session afterwards must not reach the server, so neither a request nor a
        // voice-once release is counted.
        Assert.Equal((sent, 0), (backend.Requests, fixture.VoiceOnce.Releases));
        var current = backend.Accounts.Capture();
        // The callback re-accepts the account while the edit is in flight, so the edit must cancel
        // before its write, as the zero write count then shows.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new MessageEditService(backend.Api, backend.Accounts)
            .Edit(current, Chat, Own(fixture.CaptionEditing), "Новый текст", () => backend.Accounts.Accept(backend.Accounts.Current!)));
        Assert.Equal(0, fixture.CaptionEditing.Writes);
    }

    [Fact]
    public async Task RejectedRepliesSurfaceAsTheyAreAndChangeNothing()
    {
        // Denied makes the caption server refuse the write, and the test expects the status to
        // surface unchanged as 403.
        var edits = new Backend(); var editServer = edits.Fixture.CaptionEditing; editServer.Enabled = editServer.Denied = true;
        var denied = await Assert.ThrowsAsync<ApiException>(() => new MessageEditService(edits.Api, edits.Accounts).Edit(edits.Accounts.Capture(), Chat, Own(editServer), "Новый текст"));
        Assert.Equal((403, "Исходный текст"), (denied.Status, editServer.Rows[2].Text("content")));

        var reels = new Backend(); var reelServer = reels.Fixture.ReelCaptions; reelServer.Enabled = true; var reelLease = reels.Accounts.Capture();
        var captions = new ReelCaptionService(reels.Api, reels.Accounts); var opened = await captions.Open(reelLease, ReelCaptionUiFixture.Id);
        reelServer.Denied = true;
        Assert.Equal(403, (await Assert.ThrowsAsync<ApiException>(() => captions.Edit(reelLease, opened, "Новое описание"))).Status);
        Assert.Equal("Исходное описание Reels", reelServer.Content);
        // ReadGate holds the server's read open, and the loop waits until that read is pending.
        // Changing the content then simulates another device editing between read and write.
        var held = new TaskCompletionSource(); reelServer.Denied = false; reelServer.ReadGate = held;
        var edit = captions.Edit(reelLease, opened, "Новое описание");
        while (!reelServer.ReadPending) await Task.Delay(5);
        reelServer.Content = "Описание с другого устройства"; held.SetResult();
        // The edit must report a conflict instead of overwriting, and the other device's text
        // survives.
        await Assert.ThrowsAsync<ReelCaptionConflict>(() => edit);
        Assert.Equal(("Описание с другого устройства", 2), (reelServer.Content, reelServer.Writes));

        // ReserveForbidden refuses the reservation step, so the send must stop before any upload
        // or publish.
        var voice = new Backend(); var voiceServer = voice.Fixture.VoiceOnce; voiceServer.Enabled = voiceServer.ReserveForbidden = true;
        var voiceLease = voice.Accounts.Capture(); byte[] recording = Mp4(64);
        var draft = VoiceOnceService.CreateDraft(voiceLease, Chat, Guid.NewGuid().ToString(), 3, null, 0, recording);
        await Assert.ThrowsAsync<VoiceOncePrePublicationRejected>(() => new VoiceOnceService(voice.Api, voice.Accounts).Send(voiceLease, draft, recording));
        Assert.Equal((0, 0), (voiceServer.Uploads, voiceServer.Publishes));

        // RejectNextPost makes the batch's next POST fail. The status and code on the exception
        // come straight from that reply.
        var statuses = new Backend(); var (batch, _) = Staged(statuses); var batchLease = statuses.Accounts.Capture(); statuses.RejectNextPost = true;
        var rejected = await Assert.ThrowsAsync<ApiException>(() => batch.Send(batchLease));
        Assert.Equal((400, "23514"), (rejected.Status, rejected.Code));
        // Cancelling after the rejection must clear the pending batch and leave no stored
        // statuses.
        await batch.Cancel(batchLease);
        Assert.Null(batch.Pending(batchLease));
        Assert.Empty(statuses.Statuses);
    }

    [Fact]
    public async Task LostAcknowledgementsAreSettledWithoutWritingTwice()
    {
        // LostAck drops the acknowledgement of a write the server kept, and the editor is still
        // expected to return the new content.
        var edits = new Backend(); var editServer = edits.Fixture.CaptionEditing; editServer.Enabled = editServer.LostAck = true;
        var editor = new MessageEditService(edits.Api, edits.Accounts); var editLease = edits.Accounts.Capture();
        Assert.Equal("Новый текст", (await editor.Edit(editLease, Chat, Own(editServer), "Новый текст")).Content);
        editServer.UnconfirmedOnce = true;
        // The unconfirmed exception carries the attempt's prior message and content, which is
        // exactly what a retry needs. Two edits end in two writes, so neither the lost
        // acknowledgement nor the retry adds an extra one.
        var unconfirmed = await Assert.ThrowsAsync<MessageEditUnconfirmed>(() => editor.Edit(editLease, Chat, Own(editServer), "Другой текст"));
        Assert.Equal("Другой текст", (await editor.Edit(editLease, Chat, unconfirmed.Attempt.Before, unconfirmed.Attempt.Content)).Content);
        Assert.Equal(2, editServer.Writes);

        var reels = new Backend(); var reelServer = reels.Fixture.ReelCaptions; reelServer.Enabled = reelServer.UnknownOnce = true; var reelLease = reels.Accounts.Capture();
        var captions = new ReelCaptionService(reels.Api, reels.Accounts);
        // UnknownOnce leaves the first edit's outcome unknown; Retry with the carried attempt
        // settles it, and the single write count shows no second write.
        var unknown = await Assert.ThrowsAsync<ReelCaptionUnconfirmed>(async () => await captions.Edit(reelLease, await captions.Open(reelLease, ReelCaptionUiFixture.Id), "Новое описание"));
        Assert.Equal("Новое описание", (await captions.Retry(reelLease, unknown.Attempt)).Caption);
        Assert.Equal(1, reelServer.Writes);

        var voice = new Backend(); var voiceServer = voice.Fixture.VoiceOnce; voiceServer.Enabled = voiceServer.LostPublish = voiceServer.LostStart = true; voiceServer.Audio = Mp4(48);
        var voiceLease = voice.Accounts.Capture(); var sender = new VoiceOnceService(voice.Api, voice.Accounts); byte[] recording = Mp4(64);
        var draft = VoiceOnceService.CreateDraft(voiceLease, Chat, Guid.NewGuid().ToString(), 3, null, 0, recording);
        // With LostPublish, the first send throws after the server has acted. The second send of
        // the same draft returns the same id, with one upload and one publish in total.
        await Assert.ThrowsAsync<HttpRequestException>(() => sender.Send(voiceLease, draft, recording));
        Assert.Equal(draft.Id, (await sender.Send(voiceLease, draft, recording)).Id);
        Assert.Equal((1, 1), (voiceServer.Uploads, voiceServer.Publishes));
        using var session = sender.Open(voiceLease, VoiceOnceUiFixture.Incoming());
        await session.PrepareAsync();
        session.ValidatePlayback(TimeSpan.FromSeconds(3), audioOnly: true);
        // LostStart makes the first start unconfirmed, and CanRetryStart must allow a second call.
        // The server counts two starts and the session ends Opened.
        await Assert.ThrowsAsync<VoiceOnceStartUnconfirmed>(session.StartAsync);
        Assert.True(session.CanRetryStart);
        await session.StartAsync();
        Assert.Equal((VoiceOnceState.Opened, 2), (session.State, voiceServer.Starts));

        // LoseNextPost drops the reply of a stored POST; Send must still return the intent's ids
        // while exactly one status exists.
        var statuses = new Backend(); var (batch, intent) = Staged(statuses); statuses.LoseNextPost = true;
        Assert.Equal(intent.Ids, await batch.Send(statuses.Accounts.Capture()));
        Assert.Single(statuses.Statuses);
    }
}
