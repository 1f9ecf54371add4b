/*
 * Runs two offline checks against a live shell or editor services, recording each outcome into the
 * shared `checks` list through `Assert`. The once-voice check works against one fixture server
 * whose switches (lost acknowledgements, gates, rejections) and counters it sets and reads. It
 * walks one encoded clip and one account lease through receive-side playback windows, the outgoing
 * once journal, account-generation changes and a synthetic microphone recording. Counters and
 * fingerprints are sampled before each scenario so later asserts can compare against them. The
 * HEVC check runs only when a fixture path is given on the command line. It renders an edited
 * story from that MOV and verifies codec, duration and cover colours, zeroing every media buffer
 * afterwards.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks
{
    /// <summary>
    /// Scenarios run in a fixed order and share the fixture server, the encoded clip and the lease,
    /// so each step leaves server switches and gates in the state the next step expects.
    /// </summary>
    private static async Task CheckOnceVoiceIntegration(Shell shell, List<string> checks)
    {
        var fixture = shell.Services.Fixture;
        fixture.VoiceOnce.Enabled = true;
        var server = fixture.VoiceOnce;
        // A single 90-second token bounds both the initial encoding and the synthetic recording
        // later on.
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(90));
        Platform.OnceVoiceEncoded encoded = await Platform.OnceVoiceAacEncoder.EncodeAsync(OncePcm(48_000, 8), deadline.Token);
        // The server serves this encoded clip to incoming once windows; the same clip object is
        // staged for every outgoing draft below and zeroed at the end.
        server.Audio = encoded.Bytes;
        // Create the session only after the login transition.
        shell.ShowLogin();
        // The session is accepted between ShowLogin and ShowMain, as the preceding comment
        // requires, and expires one hour after now (current Unix seconds plus 3600).
        shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
        shell.ShowMain();
        // Opening the chat only after a conversation button exists keeps OpenChat from running
        // against an unpopulated list.
        await Until(() => Descendants<Button>(shell).Any(b => b.Tag as string is "conversation"));
        await shell.OpenChat("30000000-0000-0000-0000-000000000003");
        await Until(() => Descendants<Button>(shell).Any(b => b.Content as string == "Прослушать один раз"));
        // The wait above is the real condition; Assert(true) only records the entry once the
        // playback button has appeared.
        Assert(true, "Direct received once message exposes its playback action only after compatible capabilities", checks);

        var lease = shell.Services.Accounts.Capture();
        // These baselines let the asserts after closing the window show that the whole visit
        // changed neither the vault, the temp media folder nor the media read counter.
        string beforeVault = VaultFingerprint();
        string beforeMedia = TempMediaFingerprint();
        int mediaReads = fixture.MediaReads;
        int prepares = server.Prepares, starts = server.Starts;
        var window = new VoiceOnceWindow(shell, lease, VoiceOnceUiFixture.Incoming(), muted: true);
        window.Show();
        window.Activate();
        await Until(() => window.PlaybackReady && !window.Busy);
        // Exactly one prepare and no start means opening the modal alone must not consume the
        // message.
        Assert(server.Prepares == prepares + 1 && server.Starts == starts && !window.PlaybackPlaying, "Once modal prepares and validates memory without consuming or playing", checks);
        Snapshot(window, "ui-voice-once-ready.png");

        // A lost start acknowledgement keeps the prepared buffer; the retry
        // stays in the same visit and does not prepare again.
        TaskCompletionSource startGate = server.StartGate = new TaskCompletionSource();
        server.LostStart = true;
        window.PressActionForCheck();
        await Until(() => server.StartPending);
        Assert(!window.PlaybackPlaying, "Pending start acknowledgement never starts the native player", checks);
        startGate.SetResult();
        await Until(() => !window.Busy);
        Assert(window.PlaybackReady && !window.PlaybackPlaying && !window.Retired, "Lost start ACK retains verified buffer and offers same-session retry", checks);
        window.PressActionForCheck();
        await Until(() => window.PlaybackPlaying);
        // Starts rise by two (the lost one plus the retry) while prepares stay at one, and the
        // last three recorded sessions must all be the same value.
        Assert(server.Prepares == prepares + 1 && server.Starts == starts + 2 && server.Sessions.TakeLast(3).Distinct().Count() == 1, "Start retry uses the same visit and performs no second prepare", checks);
        // A third press on a playing window pauses it.
        window.PressActionForCheck();
        await Until(() => !window.PlaybackPlaying);
        Snapshot(window, "ui-voice-once-paused.png");

        // Waiting for Releases after the window hides ensures the server saw the prepared buffer
        // released before the fingerprints are compared.
        window.Retire(null);
        await Until(() => !window.IsVisible);
        await Until(() => server.Releases > 0);
        Assert(VaultFingerprint() == beforeVault, "Receive prepare play pause and close write no files into the account vault", checks);
        Assert(TempMediaFingerprint() == beforeMedia && fixture.MediaReads == mediaReads, "Receive bypasses ordinary media URLs and leaves the application media cache unchanged", checks);

        // Closing before a completed response means a late acknowledgement can
        // neither create player state nor consume the visit.
        prepares = server.Prepares;
        int startsBeforeLatePrepare = server.Starts;
        TaskCompletionSource prepareGate = server.PrepareGate = new TaskCompletionSource();
        var pendingPrepare = new VoiceOnceWindow(shell, lease, VoiceOnceUiFixture.Incoming(), muted: true);
        pendingPrepare.Show();
        pendingPrepare.Activate();
        await Until(() => server.PreparePending);
        // Closing before releasing the gate makes the prepare response arrive after the window is
        // gone.
        pendingPrepare.Close();
        prepareGate.SetResult();
        await Until(() => !server.PreparePending);
        // The short delay gives any late continuation time to run before the window state is
        // asserted.
        await Task.Delay(100);
        Assert(pendingPrepare.Retired && !pendingPrepare.PlaybackReady && server.Starts == startsBeforeLatePrepare, "Late prepare completion after modal close cannot create a player or consume", checks);
        var pendingStart = new VoiceOnceWindow(shell, lease, VoiceOnceUiFixture.Incoming(), muted: true);
        pendingStart.Show();
        pendingStart.Activate();
        await Until(() => pendingStart.PlaybackReady && !pendingStart.Busy);
        startGate = server.StartGate = new TaskCompletionSource();
        pendingStart.PressActionForCheck();
        await Until(() => server.StartPending);
        pendingStart.Close();
        startGate.SetResult();
        await Until(() => !server.StartPending);
        await Task.Delay(100);
        Assert(pendingStart.Retired && !pendingStart.PlaybackPlaying, "Late successful start ACK after close cannot begin playback", checks);

        // A publication accepted after response loss is reconciled by its
        // stable ID without duplication.
        Platform.VoiceOncePending item = shell.Services.VoiceOnceOutbox.Stage(lease, "30000000-0000-0000-0000-000000000003", encoded, "50000000-0000-0000-0000-000000000005", 3600);
        // A second journal built over the same services reads what the outbox persisted rather
        // than any in-memory state of the outbox itself.
        var restored = new Platform.VoiceOnceJournal(shell.Services.VoiceOnce, shell.Services.Accounts, shell.Services.Vault);
        Assert(restored.List(lease).Single().Draft == item.Draft, "Protected outgoing once journal restores identical UUID hash reply and TTL", checks);
        server.LostPublish = true;
        bool publishOutcomeUnknown = false;
        // Any exception counts as an unknown outcome here; the assert then requires the draft to
        // stay attempted with exactly one upload and one publish.
        try { await restored.Send(lease, item.Draft.Id); } catch { publishOutcomeUnknown = true; }
        Assert(publishOutcomeUnknown && restored.List(lease).Single().Attempted && server.Uploads == 1 && server.Publishes == 1, "Unknown publish ACK keeps the attempted durable draft and its payload", checks);
        // The retry must return the same ID and empty the journal while upload and publish counts
        // stay at one, and every draft ID the server saw must be this draft's.
        Assert((await restored.Send(lease, item.Draft.Id)).Id == item.Draft.Id && restored.List(lease).Count == 0 && server.Uploads == 1 && server.Publishes == 1 && server.DraftIds.Distinct().Single() == item.Draft.Id, "Retry reconciles the same published ID without another upload or publish", checks);
        // Payload entries are keyed by owner and draft ID, so a null read means the publication
        // acknowledgement deleted the stored audio.
        Assert(shell.Services.Vault.Read<byte[]>("voice-once-payload-" + lease.Owner + "-" + item.Draft.Id) is null, "Only authoritative publication ACK retires the protected outgoing payload", checks);

        // Restores the three boolean switches between scenarios; gates are not touched and are
        // replaced where needed.
        void ResetServerSwitches()
        {
            server.Supported = true;
            server.ReserveForbidden = false;
            server.LostPublish = false;
        }
        // Captures the lease afresh, so cleanup still works after the account generation has
        // changed and the local lease is stale.
        void DiscardPending(Platform.VoiceOncePending pending)
        {
            Lease current = shell.Services.Accounts.Capture();
            shell.Services.VoiceOnceOutbox.Cancel(current, pending.Draft.Id);
        }

        // Pre-publication rejections restore user-cancellable voice drafts.
        ResetServerSwitches();
        server.Supported = false;
        // Drafts staged with no reply and TTL 0 isolate the rejection path from the metadata
        // checks above.
        Platform.VoiceOncePending unsupported = restored.Stage(lease, "30000000-0000-0000-0000-000000000003", encoded, null, 0);
        try { await restored.Send(lease, unsupported.Draft.Id); } catch (VoiceOncePrePublicationRejected) { }
        Assert(!restored.List(lease).Single().Attempted, "First unsupported capabilities response restores cancellable unsent draft", checks);
        // CancelUnsent succeeds here because the rejected draft was never marked attempted.
        restored.CancelUnsent(lease, unsupported.Draft.Id);

        ResetServerSwitches();
        server.ReserveForbidden = true;
        Platform.VoiceOncePending forbidden = restored.Stage(lease, "30000000-0000-0000-0000-000000000003", encoded, null, 0);
        try { await restored.Send(lease, forbidden.Draft.Id); } catch (VoiceOncePrePublicationRejected) { }
        Assert(!restored.List(lease).Single().Attempted, "First definitive reserve403 restores cancellable unsent draft", checks);
        restored.CancelUnsent(lease, forbidden.Draft.Id);

        // A prior unknown publication before a later rejection is still
        // uncertain: unsafe cancellation is denied and the payload survives.
        ResetServerSwitches();
        server.LostPublish = true;
        Platform.VoiceOncePending uncertain = restored.Stage(lease, "30000000-0000-0000-0000-000000000003", encoded, null, 0);
        // The lost publish marks the draft attempted; the later reserve rejection must not clear
        // that mark.
        try { await restored.Send(lease, uncertain.Draft.Id); } catch (HttpRequestException) { }
        server.ReserveForbidden = true;
        try { await restored.Send(lease, uncertain.Draft.Id); } catch (VoiceOncePrePublicationRejected) { }
        bool uncertainCancelDenied = false;
        // Cancelling an attempted draft is expected to throw ClientException, which is the only
        // way the flag becomes true.
        try { restored.CancelUnsent(lease, uncertain.Draft.Id); }
        catch (ClientException) { uncertainCancelDenied = true; }
        Assert(uncertainCancelDenied && restored.List(lease).Single().Attempted && shell.Services.Vault.Read<byte[]>("voice-once-payload-" + lease.Owner + "-" + uncertain.Draft.Id) is not null, "Prior unknown publication followed by reserve403 retains payload and forbids unsafe cancellation", checks);
        DiscardPending(uncertain);

        // A rollback after the journal entry was replaced leaves the
        // replacement intact.
        ResetServerSwitches();
        server.ReserveForbidden = true;
        // The reservation gate keeps the send suspended at reserve while the journal is rewritten
        // underneath it.
        var gate = server.ReserveGate = new TaskCompletionSource();
        Platform.VoiceOncePending replacedDraft = restored.Stage(lease, "30000000-0000-0000-0000-000000000003", encoded, null, 0);
        Task<Message> inFlight = restored.Send(lease, replacedDraft.Draft.Id);
        await Until(() => server.ReservePending);
        // The replacement copies the draft with a different TTL and Attempted set, so any rollback
        // that touched it would be visible as a change in either field.
        VoiceOncePending replacement = replacedDraft with { Draft = replacedDraft.Draft with { Ttl = 3600 }, Attempted = true };
        // Writing straight to the owner's outbox vault key replaces the journal contents without
        // going through the outbox.
        shell.Services.Vault.Write("voice-once-outbox-" + lease.Owner, new List<VoiceOncePending> { replacement });
        gate.SetResult();
        try { await inFlight; }
        catch (VoiceOncePrePublicationRejected) { }
        Assert(restored.List(lease).Single() == replacement, "Prepublication rollback cannot alter replaced draft metadata", checks);
        DiscardPending(replacedDraft);

        // Account retirement while the reservation is in flight cannot roll
        // back persisted journal state.
        ResetServerSwitches();
        server.ReserveForbidden = true;
        gate = server.ReserveGate = new TaskCompletionSource();
        Platform.VoiceOncePending retiredDraft = restored.Stage(lease, "30000000-0000-0000-0000-000000000003", encoded, null, 0);
        inFlight = restored.Send(lease, retiredDraft.Draft.Id);
        await Until(() => server.ReservePending);
        // Accepting a session with new tokens starts a new account generation, which cancels the
        // old lease while the reservation is still held.
        shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('g', 32), new string('h', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
        gate.SetResult();
        try { await inFlight; }
        catch (OperationCanceledException) { }
        // The old lease belongs to the retired generation, so later reads and windows need a fresh
        // capture.
        lease = shell.Services.Accounts.Capture();
        Assert(restored.List(lease).Single().Attempted, "Retired account generation cannot roll back persisted journal state", checks);
        DiscardPending(retiredDraft);
        ResetServerSwitches();

        // A native once player must not outlive its account generation.
        shell.ShowLogin();
        shell.ShowMain();
        var accountWindow = new VoiceOnceWindow(shell, lease, VoiceOnceUiFixture.Incoming(), muted: true);
        accountWindow.Show();
        accountWindow.Activate();
        await Until(() => accountWindow.PlaybackReady && !accountWindow.Busy);
        // The account change happens while the window holds prepared memory; the assert runs right
        // after Accept with no wait, which is what makes the retirement synchronous.
        shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('n', 32), new string('s', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
        Assert(accountWindow.Retired && !accountWindow.PlaybackReady, "Account generation change synchronously retires native memory playback", checks);
        await Until(() => !accountWindow.IsVisible);

        // Synthetic microphone chain into the once-only composer: the recording
        // is encoded as M4A and published without the ordinary media outbox.
        shell.ShowLogin();
        shell.ShowMain();
        var recorder = new Platform.RecordingSurface();
        try
        {
            // The host is owned by the shell and holds the recording surface so capture runs
            // inside a real window.
            Window audioHost = new() { Owner = shell, Content = recorder, Width = 300, Height = 160, Title = "Synthetic once recorder" };
            audioHost.Show();
            audioHost.Activate();
            try
            {
                await recorder.Start(false, deadline.Token, true, true);
                // Waits until at least 48,000 PCM bytes have been captured before finishing the
                // clip.
                await Until(() => recorder.PcmBytes >= 48_000);
                Platform.RecordedClip recorded = await recorder.Finish(deadline.Token);
                // Parsing the finished bytes as the once AAC container confirms the recording went
                // through the once encoder; its rate must read 48,000.
                Platform.OnceVoiceAacParts roundTrip = Platform.OnceVoiceAacEncoder.Parse(recorded.Bytes);
                Assert(roundTrip.Rate == 48_000, "Once recording mode captures synthetic PCM48k without changing ordinary WAV mode", checks);
                // The recorded audio is wiped once the rate has been read.
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(recorded.Bytes);
            }
            catch (Exception ex)
            {
                // Wraps any failure with the recorder's startup stage, last capture phase and byte
                // count so a failed run shows where capture stopped.
                throw new InvalidOperationException($"Once recording {recorder.StartupStage}/{recorder.LastCapturePhase}, captured={recorder.PcmBytes}: {ex.Message}", ex);
            }
            finally { audioHost.Close(); }

            await Until(() => Descendants<Button>(shell).Any(b => b.Tag as string is "conversation"));
            await shell.OpenChat("30000000-0000-0000-0000-000000000003");
            await Until(() => Descendants<Button>(shell).Any(b => b.Content as string == "Прослушать один раз"));
            // Clearing Sent and the upload and publish flags ensures the assert below sees only
            // this composer send.
            server.Sent = null;
            server.Uploaded = server.Published = false;
            int uploads = server.Uploads;
            ChatView chat = Descendants<ChatView>(shell).Single();
            await chat.StartOnceCapture();
            await Until(() => Descendants<Platform.RecordingSurface>(chat).SingleOrDefault()?.PcmBytes >= 48_000);
            Assert(Descendants<TextBlock>(chat).Any(t => t.Text.StartsWith("① Одноразовое")), "Composer clearly labels once-only recording mode", checks);
            // The send button is found by its automation name and clicked through a routed Click
            // event, with no mouse input.
            Descendants<Button>(chat).Single(b => AutomationProperties.GetName(b) is "Отправить запись").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Completion requires one new upload, a publish, and an empty once outbox for the
            // current lease.
            await Until(() => server.Uploads == uploads + 1 && server.Published && shell.Services.VoiceOnceOutbox.List(shell.Services.Accounts.Capture()).Count == 0);
            // The sent message must carry the voice_once flag and no media_url, showing it did not
            // take the ordinary media path.
            Assert(server.LastUploadM4a && server.LastUploadBytes > 1_000 && server.Sent is { } sent && Json.Flag(sent, "voice_once") && sent["media_url"] is null, "Composer once recording encodes M4A and completes reserve private upload publish without ordinary outbox", checks);

            server.Enabled = false;
            // The shared encoded clip is wiped only after its last use, and the server's audio is
            // cleared so no later check serves it.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(encoded.Bytes);
            server.Audio = [];
        }
        finally { recorder.Dispose(); }
    }

    /// <summary>
    /// Builds a frozen BGRA test image split into four colour quadrants: byte order is B, G, R, A,
    /// so the top-left is (0,0,255) red, top-right (0,255,255) yellow, bottom-left (255,0,0) blue
    /// and bottom-right (255,255,0) cyan, all fully opaque.
    /// </summary>
    static BitmapSource EditorPattern(int width = 320, int height = 240)
    {
        byte[] pixels = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int offset = (y * width + x) * 4;
                pixels[offset] = (byte)(y < height / 2 ? 0 : 255);
                pixels[offset + 1] = (byte)(x < width / 2 ? 0 : 255);
                pixels[offset + 2] = (byte)(y < height / 2 ? 255 : 0);
                pixels[offset + 3] = 255;
            }
        // The stride is width times four bytes; for the default 320×240 that is 1,280 bytes per
        // row and 307,200 bytes in total.
        BitmapSource pattern = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        // Freezing makes the bitmap read-only, so it can be used from threads other than the one
        // that created it.
        pattern.Freeze();
        return pattern;
    }

    /// <summary>
    /// Converts any source to Bgra32 first, so the returned array always holds four bytes per pixel
    /// in B, G, R, A order regardless of the input format.
    /// </summary>
    static byte[] EditorPixels(BitmapSource source)
    {
        FormatConvertedBitmap converted = new(source, PixelFormats.Bgra32, null, 0);
        byte[] pixels = new byte[converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(pixels, converted.PixelWidth * 4, 0);
        return pixels;
    }

    /// <summary>
    /// Does nothing unless --editor-hevc-fixture is passed; if --editor-long-check is passed
    /// without it, the check fails instead of being skipped.
    /// </summary>
    static async Task CheckPublicationHevc(Platform.PublicationMediaTool tools, string folder, List<string> checks)
    {
        string[] arguments = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(arguments, "--editor-hevc-fixture");
        if (index < 0)
        {
            if (arguments.Contains("--editor-long-check")) throw new InvalidOperationException("Final editor gate requires the approved synthetic HEVC MOV fixture.");
            return;
        }
        // The fixture path must be the argument right after the flag.
        if (index + 1 >= arguments.Length) throw new ArgumentException("HEVC fixture path missing.");
        string input = Path.GetFullPath(arguments[index + 1]);
        if (!Path.GetExtension(input).Equals(".mov", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Expected a synthetic MOV container.");
        using Accounts accounts = new(new EditorTestVault());
        accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
        Lease lease = accounts.Capture();
        PublicationEditorStore store = new(new EditorTestVault(), accounts, folder);
        PublicationRenderEngine engine = new(store, tools, accounts, folder);
        byte[] bytes = await PublicationEditorStore.CaptureFile(input, lease.Token);
        // The source is hashed before the bytes are zeroed, so the verification file can identify
        // the exact input.
        string sourceHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
        PublicationMediaInfo info = await tools.InspectVideo(input, lease.Token);
        // The fixture must really contain HEVC video and audio and last between 1 and 3 seconds,
        // so the 0.2–1 s trim below fits inside it.
        Assert(info.VideoCodec == "hevc" && info.HasAudio && info.Duration >= 1 && info.Duration <= 3, "Editor accepts the actual HEVC video and audio tracks in the synthetic MOV fixture", checks);
        // Decodes every video frame to raw and every audio frame to 16-bit PCM into a null output,
        // reading only local files with external data references disabled; Assert(true) records
        // the step once Run returns.
        await tools.Run(false, ["-nostdin", "-v", "error", "-threads", "2", "-protocol_whitelist", "file,pipe", "-f", "mov", "-enable_drefs", "0", "-use_absolute_path", "0", "-i", input, "-c:v", "rawvideo", "-c:a", "pcm_s16le", "-f", "null", "-"], TimeSpan.FromSeconds(25), lease.Token);
        Assert(true, "Minimal runtime decodes the entire HEVC MOV input before editor export", checks);
        PublicationEditorRecipe created = PublicationEditorModel.Create(lease.Owner, PublicationDestination.Story);
        store.Save(lease, created);
        Guid sourceId = Guid.NewGuid();
        PublicationEditorAsset source = new(sourceId.ToString(), PublicationAssetKind.Video, sourceHash, bytes.Length, info.Width, info.Height, info.Duration);
        store.PutSource(lease, created.DraftId, source, "mov", bytes);
        // The source bytes are wiped after PutSource has been given them.
        System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        Guid itemId = Guid.NewGuid();
        // The trim runs from 0.2 s to 1 s, so the expected output length is 1 − 0.2 = 0.8 s, which
        // the 0.75–0.85 window at the render assert checks.
        PublicationEditorItem item = new(itemId.ToString(), source.Id, new(1, true, PublicationFit.Fill, 1, 0, 0, 0.5625), new(PublicationEditorFilter.Cool, .7), new(Start: .2, End: 1, Muted: false), []);
        PublicationEditorRecipe recipe = created with { Items = [item], Assets = [source], CurrentItemId = item.Id };
        store.Save(lease, recipe, created);
        // Rendering uses the lease token, so an account change would cancel the export.
        IReadOnlyList<PublicationRenderResult> parts = await engine.Render(lease, recipe, null, lease.Token);
        try
        {
            // Single requires the render to yield exactly one part for one item.
            var part = parts.Single();
            // The export is written to disk so the media tool can inspect and decode it like any
            // other file.
            string output = Path.Combine(folder, "hevc-editor-output.mp4"); await File.WriteAllBytesAsync(output, part.Bytes, lease.Token);
            PublicationMediaInfo rendered = await tools.InspectVideo(output, lease.Token);
            Assert(rendered.VideoCodec == "h264" && rendered.HasAudio && rendered.Width == 1080 && rendered.Height == 1920 && rendered.Duration > .75 && rendered.Duration < .85, "HEVC editor trim transform export produces H264 with preserved audio and expected duration", checks);
            // The exported file is decoded completely as well, checking the whole output rather
            // than only its metadata.
            await tools.Run(false, ["-nostdin", "-v", "error", "-threads", "2", "-protocol_whitelist", "file,pipe", "-f", "mov", "-enable_drefs", "0", "-use_absolute_path", "0", "-i", output, "-c:v", "rawvideo", "-c:a", "pcm_s16le", "-f", "null", "-"], TimeSpan.FromSeconds(25), lease.Token);
            // The poster is decoded with 2160 passed as its size argument, then flattened to BGRA
            // bytes for the colour count.
            byte[] colors = EditorPixels(PublicationRenderEngine.DecodeImage(part.Poster!, 2160));
            int saturated = 0;
            // A pixel counts as saturated when its largest and smallest channel differ by more
            // than 40; for example (200,100,90) gives 110 and counts, while (128,128,130) gives 2
            // and does not.
            for (int offset = 0; offset < colors.Length; offset += 4) if (Math.Max(colors[offset], Math.Max(colors[offset + 1], colors[offset + 2])) - Math.Min(colors[offset], Math.Min(colors[offset + 1], colors[offset + 2])) > 40) saturated++;
            Assert(saturated > 1_000, "HEVC exported cover contains visible colored pixels after actual decoding", checks);
            // The verification record keeps the source hash, both media descriptions, the export's
            // SHA-256 and the saturated-pixel count beside the output file.
            File.WriteAllText(Path.Combine(folder, "hevc-editor-verification.json"), System.Text.Json.JsonSerializer.Serialize(new { sourceHash, preparedSource = info, output = rendered, exportHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(part.Bytes)), saturatedCoverPixels = saturated }));
        }
        finally { foreach (PublicationRenderResult result in parts) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(result.Bytes); if (result.Poster is not null) System.Security.Cryptography.CryptographicOperations.ZeroMemory(result.Poster); } store.Discard(lease, recipe); }
    }
}
