using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

/// <summary>
/// The harness helpers the check files share, and the checks Run calls that have no body
/// elsewhere.
/// </summary>
internal static partial class OfflineUiChecks
{
    /// <summary>
    /// A failed check throws, so Run records it as the one failure and stops.
    /// </summary>
    static void Assert(bool condition, string name, List<string> checks)
    {
        if (!condition) throw new InvalidOperationException("Check failed: " + name);
        checks.Add(name);
    }

    /// <summary>
    /// Polls on the UI thread for up to 30 seconds, which covers WebView2 start-up and the
    /// five-second fixture expiries. A predicate that throws (an element not built yet) counts as
    /// not yet; on timeout the last such exception is kept as the inner one.
    /// </summary>
    static async Task Until(Func<bool> condition, [CallerArgumentExpression(nameof(condition))] string? description = null)
    {
        Exception? last = null;
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < deadline)
        {
            try { if (condition()) return; last = null; }
            catch (Exception e) { last = e; }
            await Task.Delay(25);
        }
        throw new TimeoutException("Timed out: " + description, last);
    }

    static bool Throws(Action action)
    {
        try { action(); return false; }
        catch { return true; }
    }

    static Shell MainShell => Application.Current.Windows.OfType<Shell>().Single();

    static TextBox Input(Shell shell) => Descendants<TextBox>(shell).Single(t => t.AcceptsReturn);

    static void Cancel(Shell shell) => Descendants<Button>(shell).First(b => b.IsVisible && AutomationProperties.GetName(b) == "Отменить редактирование")
        .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>
    /// Starts the save without waiting for its acknowledgement; callers wait for the state they need.
    /// </summary>
    static Task Save(Shell shell)
    {
        Activate(shell, "Сохранить изменения");
        return Task.CompletedTask;
    }

    /// <summary>
    /// The menu item of a message: a media message carries its menu on the preview, any other on
    /// its bubble.
    /// </summary>
    static MenuItem? EditingMenu(Shell shell, string id, string header) =>
        (Descendants<MediaPreview>(shell).SingleOrDefault(p => p.Uid == id)?.ContextMenu ?? Descendants<Border>(shell).Single(b => b.Tag as string == id).ContextMenu)!
            .Items.OfType<MenuItem>().SingleOrDefault(i => i.Header as string == header);

    static bool Editing() => Descendants<Button>(MainShell).Any(b => b.IsVisible && AutomationProperties.GetName(b) == "Отменить редактирование");

    static async Task EditState(int n)
    {
        EditingMenu(MainShell, CaptionEditingUiFixture.Id(n), "Редактировать подпись")!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Until(Editing);
    }

    static void Open(ButtonBase button) => button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));

    /// <summary>
    /// Opens the album chat with a fresh album of count children (videos on even positions when
    /// mixed) and waits for the resolved sender.
    /// </summary>
    static async Task<ChatView> Open(int count, bool mixed)
    {
        var shell = MainShell;
        var source = shell.Services.Fixture!.Albums;
        source.Populate(count, mixed);
        await shell.ShowChat(OfflineFixture.Chat, source);
        await Until(() => Text(shell, "Ибрагим"));
        return shell.ChatView!;
    }

    /// <summary>
    /// Download buttons open a modal progress dialog, so the click is posted and the check goes on
    /// while the dialog runs.
    /// </summary>
    static class AlbumDownload
    {
        internal static void Save(Button button) => button.Dispatcher.BeginInvoke(() => Open(button));
    }

    sealed partial class AlbumMediaScope
    {
        public Shell shell;
        public OfflineFixture fixture;
        public ChatAlbumUiFixture source;
        public VideoStreamingUiFixture streaming;
    }

    /// <summary>
    /// Mono 16-bit PCM WAV of a 440 Hz tone, so an encoder has real audio to compress.
    /// </summary>
    static byte[] OncePcm(int rate, int seconds)
    {
        int samples = rate * seconds;
        using var wav = new MemoryStream();
        using var writer = new BinaryWriter(wav);
        writer.Write("RIFF"u8); writer.Write(36 + samples * 2); writer.Write("WAVEfmt "u8);
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(rate);
        writer.Write(rate * 2); writer.Write((short)2); writer.Write((short)16);
        writer.Write("data"u8); writer.Write(samples * 2);
        for (int i = 0; i < samples; i++) writer.Write((short)(Math.Sin(2 * Math.PI * 440 * i / rate) * 8000));
        return wav.ToArray();
    }

    /// <summary>
    /// The element as drawn on screen, over the window background, at one pixel per unit.
    /// </summary>
    static RenderTargetBitmap Rendered(FrameworkElement element)
    {
        var area = new Rect(0, 0, element.ActualWidth, element.ActualHeight);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(Ui.Background, null, area);
            context.DrawRectangle(new VisualBrush(element) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = area, Stretch = Stretch.Fill }, null, area);
        }
        // Size is rounded up so fractional widths do not clip the last pixel column; 96 DPI keeps
        // one pixel per device-independent unit, so 840.4 wide becomes 841 pixels.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(area.Width), (int)Math.Ceiling(area.Height), 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        return bitmap;
    }

    /// <summary>
    /// At least a tenth of the pixels are coloured (channels more than 40 apart), as a real
    /// decoded frame of the test media is.
    /// </summary>
    static bool HasColorBitmap(BitmapSource bitmap)
    {
        var pixels = EditorPixels(bitmap);
        int colored = 0;
        for (int i = 0; i < pixels.Length; i += 4)
            if (Math.Max(pixels[i], Math.Max(pixels[i + 1], pixels[i + 2])) - Math.Min(pixels[i], Math.Min(pixels[i + 1], pixels[i + 2])) > 40) colored++;
        return colored * 10 >= pixels.Length / 4;
    }

    static bool HasColorFrame(VideoSurface surface) => surface.ActualWidth >= 1 && surface.ActualHeight >= 1 && HasColorBitmap(Rendered(surface));

    /// <summary>
    /// WCAG contrast between the text colour and the most common rendered pixel of its panel.
    /// </summary>
    static double RenderedContrast(FrameworkElement background, TextBlock text)
    {
        var pixels = EditorPixels(Rendered(background));
        var backdrop = Enumerable.Range(0, pixels.Length / 4).GroupBy(i => BitConverter.ToInt32(pixels, i * 4)).MaxBy(g => g.Count())!.Key;
        var fore = ((SolidColorBrush)text.Foreground).Color;
        static double Channel(int c) => c / 255.0 is var v && v <= .03928 ? v / 12.92 : Math.Pow((v + .055) / 1.055, 2.4);
        static double Luminance(int r, int g, int b) => .2126 * Channel(r) + .7152 * Channel(g) + .0722 * Channel(b);
        double back = Luminance(backdrop >> 16 & 255, backdrop >> 8 & 255, backdrop & 255), front = Luminance(fore.R, fore.G, fore.B);
        return (Math.Max(back, front) + .05) / (Math.Min(back, front) + .05);
    }

    static async Task CheckMediaToolComponent(Shell shell, List<string> checks)
    {
        var root = Path.Combine(Path.GetTempPath(), "CaltaTor-bundle-check-" + Guid.NewGuid().ToString("N"));
        try { await CheckMediaBundle(checks, root); }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        var tools = Path.Combine(await MediaToolBundle.Ensure(CancellationToken.None), "MediaTools");
        var profile = new MediaToolProfileScope { original = await MediaToolSelection.Inspect(tools, CancellationToken.None) };
        Assert(HostileGuardRejected(profile.ValidateEscapingName) && HostileGuardRejected(profile.ValidateDuplicateFile)
            && HostileGuardRejected(profile.ValidateOversizedProbe) && HostileGuardRejected(profile.ValidateMissingProbe),
            "Media tool profiles reject escaping, duplicate, oversized and missing files", checks);
        // The lock shares the files for reading only, so opening one for writing fails while a lock
        // handle is open and succeeds once every handle is closed.
        bool Writable(MediaToolFile f) => !Throws(() => new FileStream(Path.Combine(profile.original.Directory, f.Name), FileMode.Open, FileAccess.Write, FileShare.ReadWrite).Dispose());
        bool held;
        using (await MediaToolSelection.LockFiles(profile.original, CancellationToken.None)) held = !profile.original.Files.Any(Writable);
        await profile.LockOriginal();
        Assert(held && profile.original.Files.All(Writable), "Media tool file locks are released after use", checks);
    }

    static async Task CheckVideoStreaming(Shell shell, List<string> checks)
    {
        var fixture = shell.Services.Fixture!;
        var lease = shell.Services.Accounts.Capture();
        using var store = new MediaStore(shell.Services.Api, shell.Services.Accounts, lease);
        await CheckStreamingRecovery(shell, store, checks);
        // The fixture answers the first read of retry.mp4 with 503.
        fixture.RetryMediaReads = 0;
        var viewer = new MediaViewer(shell, store, shell.Services.Accounts, lease, "chat-media/retry.mp4", "video", "");
        viewer.Show();
        try
        {
            await Until(() => viewer.Ready || viewer.CanRetry);
            if (!viewer.Ready) await viewer.RetryAsync();
            await Until(() => viewer.Ready);
            Assert(fixture.RetryMediaReads >= 2, "A video read that fails once with HTTP503 still plays after recovery", checks);
        }
        finally { viewer.Close(); }
    }

    /// <summary>
    /// HEVC plays only where the Windows HEVC extension is installed, so a clean playback failure
    /// is the other accepted outcome; either is recorded as evidence.
    /// </summary>
    static async Task CheckReceivedHevc(Shell shell, Func<MediaViewer> open, ReceivedVideoUiFixture source, VideoStreamingUiFixture streaming, List<object> evidence, List<string> checks)
    {
        source.Media = "chat-media/streaming-hevc.mp4"; streaming.Delivered = 0;
        var viewer = open(); viewer.Show();
        try
        {
            await Until(() => viewer.Ready && Descendants<VideoSurface>(viewer).Any(v => v.DecodedFrames >= 3 && HasColorFrame(v)) || viewer.Failure is not null && !viewer.Loading);
            var surface = Descendants<VideoSurface>(viewer).SingleOrDefault();
            bool played = viewer.Failure is null;
            Assert(played || viewer.Failure!.Kind is MediaPlaybackFailureKind.Playback or MediaPlaybackFailureKind.InvalidMedia,
                "Received HEVC either shows decoded frames or reports an unsupported format", checks);
            evidence.Add(new { codec = "hevc", outcome = played ? "PLAYED" : "UNSUPPORTED", decoded = surface?.DecodedFrames ?? 0, width = surface?.VideoWidth ?? 0, height = surface?.VideoHeight ?? 0, partialBytes = streaming.Delivered });
        }
        finally { viewer.Close(); source.Media = "chat-media/streaming-h264.mp4"; }
        await Until(() => streaming.ActiveStreams == 0);
    }

    /// <summary>
    /// A new working directory removes only abandoned owned sessions: a live one holds its marker,
    /// and a malformed marker is not ours.
    /// </summary>
    static void CheckPublicationWorkingDirectories(List<string> checks)
    {
        var root = Path.Combine(Path.GetTempPath(), "CaltaTor-editor-check-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        try
        {
            string abandoned = OwnerWorkspace(root), foreign = OwnerWorkspace(root, "CaltaTor.Editor.Workspace.v1\nother\n");
            using (var live = new PublicationWorkingDirectory(root))
            using (new PublicationWorkingDirectory(root))
                Assert(!Directory.Exists(abandoned) && Directory.Exists(foreign) && Directory.Exists(live.Path),
                    "Editor cleanup removes abandoned sessions but keeps live and foreign ones", checks);
            Assert(Throws(() => new PublicationWorkingDirectory(Path.GetPathRoot(root)!).Dispose()), "Editor refuses a drive root as its working directory", checks);
        }
        finally { Directory.Delete(root, true); }
    }

    /// <summary>
    /// A trimmed video followed by a photo renders as two parts in strip order.
    /// </summary>
    static async Task CheckPublicationRenderTimelines(PublicationMediaTool media, string folder, List<string> checks)
    {
        var vault = new EditorTestVault();
        using var accounts = new Accounts(vault);
        accounts.Accept(Session(OfflineFixture.Owner));
        var lease = accounts.Capture();
        var store = new PublicationEditorStore(vault, accounts, folder);
        var draft = PublicationEditorModel.Create(lease.Owner, PublicationDestination.Story);
        store.Save(lease, draft, null);
        byte[] png = PublicationCanvas.Png(EditorPattern()), mp4 = OfflineFixture.Media("mp4");
        var path = Path.Combine(folder, "timeline-source.mp4");
        await File.WriteAllBytesAsync(path, mp4);
        var info = await media.InspectVideo(path, lease.Token);
        File.Delete(path);
        PublicationEditorAsset photo = new(Guid.NewGuid().ToString(), PublicationAssetKind.Image, Convert.ToHexStringLower(SHA256.HashData(png)), png.Length, 320, 240, 0),
            video = new(Guid.NewGuid().ToString(), PublicationAssetKind.Video, Convert.ToHexStringLower(SHA256.HashData(mp4)), mp4.Length, info.Width, info.Height, info.Duration);
        store.PutSource(lease, draft.DraftId, photo, "png", png);
        store.PutSource(lease, draft.DraftId, video, "mp4", mp4);
        PublicationEditorItem clip = new(Guid.NewGuid().ToString(), video.Id, new(), new(), new(.5, 1.5, true), []), still = new(Guid.NewGuid().ToString(), photo.Id, new(), new(), new(), []);
        var recipe = draft with { Items = [clip, still], Assets = [video, photo], CurrentItemId = clip.Id };
        store.Save(lease, recipe, draft);
        var parts = await new PublicationRenderEngine(store, media, accounts, folder).Render(lease, recipe, null, lease.Token);
        try
        {
            Assert(parts.Count == 2 && parts[0].Duration is > .95 and < 1.05 && parts[1].Duration is null && parts[1].Bytes.Length > 100,
                "A video and a photo render as two parts in strip order with the video trimmed", checks);
        }
        finally { foreach (var part in parts) CryptographicOperations.ZeroMemory(part.Bytes); store.Discard(lease, recipe); }
    }

    /// <summary>
    /// Selects a saved drawing in the native layer list, deletes it and closes the editor.
    /// </summary>
    static async Task CheckPublicationEditorControls(Shell shell, List<string> checks)
    {
        if (shell.Services.Accounts.Current is null) shell.Services.Accounts.Accept(Session(OfflineFixture.Owner));
        var lease = shell.Services.Accounts.Capture();
        var store = shell.Services.PublicationEditor;
        if (store.Load(lease, PublicationDestination.Story) is { } stale) store.Discard(lease, stale);
        var draft = PublicationEditorModel.Create(lease.Owner, PublicationDestination.Story);
        store.Save(lease, draft, null);
        var png = PublicationCanvas.Png(EditorPattern());
        PublicationEditorAsset asset = new(Guid.NewGuid().ToString(), PublicationAssetKind.Image, Convert.ToHexStringLower(SHA256.HashData(png)), png.Length, 320, 240, 0);
        store.PutSource(lease, draft.DraftId, asset, "png", png);
        var scope = new EditorScope { drawing = new(Guid.NewGuid().ToString(), PublicationElementKind.Stroke, "", null, "#FFFFFF", .03, .3, .3, 1, 0, [new(.2, .3), new(.4, .3)], 1) };
        PublicationEditorItem item = new(Guid.NewGuid().ToString(), asset.Id, new(), new(), new(), [scope.drawing]);
        store.Save(lease, draft with { Items = [item], Assets = [asset], CurrentItemId = item.Id }, draft);
        scope.editor = Open(shell);
        bool Ready() => Native(scope.editor, "Добавить фото или видео").IsEnabled && Descendants<Image>(scope.editor).Any(i => i.Width == 360 && i.Source is not null);
        try
        {
            await Until(Ready);
            var layers = Descendants<ComboBox>(scope.editor).Single(scope.OffersDrawing);
            layers.SelectedItem = layers.Items.OfType<ComboBoxItem>().Single(i => i.Tag as string == scope.drawing.Id);
            Activate(scope.editor, "Удалить выбранный слой");
            await Until(() => store.Load(lease, PublicationDestination.Story)!.Items.Single().Elements.IsDefaultOrEmpty && Ready());
            Assert(true, "Native layer controls delete the selected drawing from the saved draft", checks);
            scope.editor.Close();
            await Until(scope.EditorClosed);
        }
        finally
        {
            if (scope.editor.IsVisible) scope.editor.Close();
            if (store.Load(lease, PublicationDestination.Story) is { } open) store.Discard(lease, open);
        }
    }

    /// <summary>
    /// Edits the fixture Reel's caption through its window: a save whose acknowledgement is lost
    /// stays unconfirmed, and Save again retries that attempt, confirmed by an exact read without
    /// a second write.
    /// </summary>
    static async Task CheckReelCaptionEditing(Shell shell, List<string> checks)
    {
        var server = shell.Services.Fixture!.ReelCaptions;
        string original = server.Content;
        server.Enabled = server.UnknownOnce = true;
        var window = new ReelCaptionWindow(shell, shell.Services.Accounts.Capture(), ReelCaptionUiFixture.Id);
        TaskCompletionSource? gate = null;
        try
        {
            window.Show();
            await Until(() => CaptionSave(window).IsEnabled);
            Assert(CaptionInput(window).Text == original && CaptionInput(window).MaxLength == ReelCaptionService.CaptionLimit,
                "The caption window opens with the Reel's stored caption", checks);
            CaptionInput(window).Text = "Новое описание Reels";
            // The fixture answers at once, so the write is held until the buttons are checked.
            gate = server.WriteGate = new(TaskCreationOptions.RunContinuationsAsynchronously);
            ClickCaption(CaptionSave(window));
            await Until(() => server.WritePending);
            Assert(!CaptionSave(window).IsEnabled && !CaptionRefresh(window).IsEnabled, "The caption buttons are disabled while a save runs", checks);
            gate.SetResult();
            await Until(() => CaptionSave(window).IsEnabled);
            Assert(server.Writes == 1 && CaptionInput(window).IsReadOnly && CaptionStatus(window).Text.Contains("не подтверждено"),
                "A caption save with a lost acknowledgement stays unconfirmed in the window", checks);
            ClickCaption(CaptionSave(window));
            await Until(() => CaptionSave(window).IsEnabled);
            Assert(server.Writes == 1 && server.Content == "Новое описание Reels" && CaptionStatus(window).Text == "Описание сохранено" && server.OriginalReads == 0,
                "Saving again retries the unconfirmed caption without a second write or an original media read", checks);
        }
        finally { gate?.TrySetResult(); server.WriteGate = null; window.Close(); server.Enabled = server.UnknownOnce = false; server.Content = original; }
    }

    /// <summary>
    /// Plays an encoded once message from memory: it must pass 150 ms, pause, resume past the pause
    /// point and end.
    /// </summary>
    static async Task CheckOnceVoiceAudio(Shell shell, List<string> checks)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var encoded = await OnceVoiceAacEncoder.EncodeAsync(OncePcm(48_000, 2), deadline.Token);
        using var player = new OnceVoiceMemoryPlayer();
        var scope = new OncePlayerScope { player = player };
        player.Ended += scope.MarkEnded;
        await player.PrepareAsync(encoded.Bytes, deadline.Token, muted: true);
        Assert(player.Ready && !player.Playing && player.SampleRate == 48_000, "Once voice prepares encoded audio in memory without playing", checks);
        player.PlayAfterAcknowledgement();
        await Until(scope.Advanced);
        player.Pause();
        await Until(scope.Stopped);
        scope.paused = player.Position;
        player.Resume();
        await Until(scope.ResumedPastPause);
        await Until(scope.Ended);
        Assert(true, "Once voice playback pauses, resumes past its pause point and ends", checks);
    }

    /// <summary>
    /// With the fixture's realtime socket a pushed change shows at once; while the socket is down
    /// the polling fallback still brings new messages, and the socket comes back.
    /// </summary>
    static async Task CheckChatRealtime(Shell shell, List<string> checks)
    {
        var fixture = shell.Services.Fixture!;
        var server = fixture.Realtime;
        JsonObject Row(int n, string text) => Json.Obj(("id", HistoryUiFixture.Id(n)), ("conversation_id", OfflineFixture.Chat), ("sender_id", OfflineFixture.Owner),
            ("message_type", "text"), ("content", text), ("created_at", DateTimeOffset.Parse("2026-10-01T09:00:00Z").AddMinutes(n).ToString("O")));
        JsonObject pushed = Row(91, "Сообщение через realtime"), polled = Row(92, "Сообщение после обрыва");
        server.Enabled = fixture.History.Enabled = true;
        shell.Services.RealtimeConnector = new RealtimeConnector(new Uri("https://offline-test.invalid/"), null, fixture);
        try
        {
            shell.ShowLogin(); shell.ShowMain();
            await shell.OpenChat(OfflineFixture.Chat);
            var view = shell.ChatView!;
            await Until(() => view.RealtimeHealthy && server.Connected);
            fixture.History.Rows.Add(pushed);
            await server.Change("messages", "INSERT", pushed);
            await Until(() => Text(shell, "Сообщение через realtime"));
            Assert(true, "A realtime change shows the new message in the open chat", checks);
            server.Refuse = true; server.Drop();
            await Until(() => !view.RealtimeHealthy);
            fixture.History.Rows.Add(polled);
            // Nothing is pushed while the socket is refused, so only the chat's own poll timer can
            // bring this message.
            await Until(() => Text(shell, "Сообщение после обрыва"));
            Assert(true, "While the realtime socket is down the chat polls for new messages", checks);
            server.Refuse = false;
            await Until(() => view.RealtimeHealthy && server.Connected);
            Assert(server.Connections >= 2, "The chat reconnects its realtime socket", checks);
        }
        finally
        {
            server.Enabled = server.Refuse = fixture.History.Enabled = false;
            fixture.History.Rows.Remove(pushed); fixture.History.Rows.Remove(polled);
            shell.Services.RealtimeConnector = null;
            shell.ShowLogin(); shell.ShowMain();
        }
    }

    /// <summary>
    /// The fixture starts with a peer's 👍 on the default chat's first message.
    /// </summary>
    static async Task CheckMessageReactions(Shell shell, List<string> checks)
    {
        var server = shell.Services.Fixture!.MessageReactions;
        Button Reaction(string name) => MessageReactions(shell).Single(b => ReactionName(b) == name && b.IsEnabled);
        server.Enabled = true;
        try
        {
            shell.ShowLogin(); shell.ShowMain();
            await shell.OpenChat(OfflineFixture.Chat);
            await Until(() => Reaction("Добавить реакцию 👍 · 1") is not null);
            int writes = server.Writes;
            Open(Reaction("Добавить реакцию 👍 · 1"));
            await Until(() => Reaction("Убрать реакцию 👍 · 2") is not null);
            Assert(server.Writes == writes + 1 && server.Rows.Count == 2, "Joining a reaction writes once and shows it as yours", checks);
            server.FailWrites = true;
            Open(Reaction("Убрать реакцию 👍 · 2"));
            await Until(() => server.Writes == writes + 2 && Reaction("Убрать реакцию 👍 · 2") is not null);
            server.FailWrites = false;
            Open(Reaction("Убрать реакцию 👍 · 2"));
            await Until(() => Reaction("Добавить реакцию 👍 · 1") is not null);
            Assert(server.Writes == writes + 3 && server.Rows.Count == 1, "A failed reaction removal keeps the reaction until the same action is retried", checks);
        }
        finally { server.Enabled = server.FailWrites = false; }
    }

    /// <summary>
    /// The theme picker in Settings: Light and Dark keep the page text readable, and System follows
    /// the operating system theme (SystemDark under --ui-test). Each System pick follows a
    /// different one, since picking the selected item again changes nothing.
    /// </summary>
    static async Task CheckThemes(Shell shell, List<string> checks)
    {
        var picker = InstalledReferenceSelector(shell, "Как в Windows");
        int original = picker.SelectedIndex;
        var backgrounds = new List<Color>();
        try
        {
            foreach (var (choice, dark) in new[] { (ThemeChoice.Light, false), (ThemeChoice.System, false), (ThemeChoice.Dark, true), (ThemeChoice.System, true) })
            {
                SystemDark = dark;
                picker.SelectedIndex = (int)choice;
                await Task.Delay(100); shell.UpdateLayout();
                var label = Descendants<TextBlock>(shell).First(t => t.IsVisible && t.Text.Length > 0 && t.Foreground == Ui.Text);
                Assert(DesktopTheme.Current.Choice == choice && RenderedContrast(shell, label) >= 4.5, $"{choice} theme keeps settings text readable (system dark: {dark})", checks);
                backgrounds.Add(((SolidColorBrush)Ui.Background).Color);
            }
            Assert(backgrounds[0] != backgrounds[2] && backgrounds[1] == backgrounds[0] && backgrounds[3] == backgrounds[2], "System theme follows the operating system setting", checks);
        }
        finally { SystemDark = true; picker.SelectedIndex = original; }
    }

    /// <summary>
    /// The settings sections, a profile edit that saves and survives reopening, and the chat
    /// search panel opening and closing inside the shell.
    /// </summary>
    static async Task CheckSettingsProfileAndSearch(Shell shell, List<string> checks)
    {
        var ui = new ProfileScope { shell = shell };
        Assert(ui.SevenSettingsSections(), "Settings list seven named sections", checks);
        shell.Navigate("profile");
        await Until(ui.HasTestProfile);
        Assert(ui.SaveDisabled(), "An unchanged profile keeps its save action disabled", checks);
        Descendants<TextBox>(shell).Single(t => t.Text == "Тестовый профиль").Text = "Профиль Windows";
        ui.Click("Сохранить изменения");
        await Until(ui.WindowsProfileSaved);
        shell.Navigate("settings"); shell.Navigate("profile");
        await Until(ui.HasWindowsProfile);
        Assert(true, "A saved profile name disables its save action and survives reopening", checks);
        Descendants<TextBox>(shell).Single(t => t.Text == "Профиль Windows").Text = "Тестовый профиль";
        ui.Click("Сохранить изменения");
        await Until(() => ui.HasTestProfile() && ui.SaveDisabled());
        await shell.OpenChat(OfflineFixture.Chat);
        await Until(() => Text(shell, "Это тестовые данные"));
        ui.Click("Поиск в переписке");
        await Until(ui.HistoryShown);
        ui.Click("Закрыть поиск");
        await Until(ui.HistoryHidden);
        Assert(true, "Chat search opens and closes its panel inside the main window", checks);
        shell.Navigate("settings");
    }

    /// <summary>
    /// The message sound choice set in Settings is kept when the page is opened again.
    /// </summary>
    static async Task CheckSounds(Shell shell, List<string> checks)
    {
        CheckBox Choice() => Descendants<CheckBox>(shell).Single(c => Equals(c.Content, "Звук новых сообщений"));
        bool original = shell.Sounds.Messages;
        // A user click toggles the box and then raises Click, which is what the page listens to.
        Choice().IsChecked = !original;
        Choice().RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        shell.Navigate("chats"); shell.Navigate("settings");
        await Until(() => Choice().IsChecked == !original);
        Assert(shell.Sounds.Messages == !original, "The message sound setting is saved and shown again", checks);
        shell.Sounds.Messages = original;
    }

    static async Task CheckContacts(Shell shell, List<string> checks)
    {
        var contacts = shell.Services.Fixture!.Contact;
        contacts.Enabled = true;
        try
        {
            shell.Navigate("contacts");
            await Until(() => Text(shell, "Тестовый собеседник"));
            Assert(!Text(shell, "Контактов пока нет") && !Text(shell, "Новый знакомый"), "Contacts list the account's saved contacts by profile name", checks);
        }
        finally { contacts.Enabled = false; shell.Navigate("chats"); }
    }

    /// <summary>
    /// A history read that never answers ends in the connection status, and the chat loads by
    /// itself once the server answers again.
    /// </summary>
    static async Task CheckConnection(Shell shell, List<string> checks)
    {
        var fixture = shell.Services.Fixture!;
        var view = shell.ChatView!;
        var scroll = Descendants<ScrollViewer>(view).Single(v => v.Tag as string == "chat-messages-scroll");
        bool Loaded() => Descendants<TextBlock>(scroll).Any(t => t.Text.Contains("Это тестовые данные"));
        view.InitialLoadTimeout = TimeSpan.FromSeconds(1);
        fixture.DelayMessages = true;
        try
        {
            await shell.OpenChat(OfflineFixture.Chat);
            await Until(() => Text(shell, "Подключение…"));
            Assert(!Loaded(), "A stalled history read shows the connection status", checks);
            fixture.DelayMessages = false;
            await Until(Loaded);
            Assert(!Text(shell, "Подключение…"), "History reloads on its own once the server answers", checks);
        }
        finally { fixture.DelayMessages = false; view.InitialLoadTimeout = TimeSpan.FromSeconds(20); }
    }

    /// <summary>
    /// The ordinary (not once) mode records the synthetic source into a WAV clip.
    /// </summary>
    static async Task CheckRecording(Shell shell, List<string> checks)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var recorder = new RecordingSurface();
        var host = new Window { Owner = shell, Content = recorder, Width = 300, Height = 160, Title = "Synthetic recorder" };
        host.Show();
        try
        {
            await recorder.Start(false, deadline.Token, false, true);
            await Until(() => recorder.PcmBytes >= 48_000);
            var clip = await recorder.Finish(deadline.Token);
            Assert(clip.Bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) && clip.Bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8) && clip.Bytes.Length >= 48_044,
                "An ordinary voice recording captures a WAV clip", checks);
        }
        finally { host.Close(); }
    }

    /// <summary>
    /// A Reel whose video fails once and whose first comment read is held still plays; the
    /// comments then show their first page of 40.
    /// </summary>
    static async Task CheckReelsReliability(Shell shell, List<string> checks)
    {
        var fixture = shell.Services.Fixture!;
        var prior = fixture.TestPublication;
        fixture.TestPublication = Json.Obj(("id", OfflineFixture.Chat), ("user_id", OfflineFixture.Owner), ("content_kind", "reel"), ("visibility", "everyone"),
            ("media_type", "video"), ("media_url", "chat-media/retry.mp4"), ("media_authorized", true), ("content", "Проверка надёжности Reels"),
            ("created_at", DateTimeOffset.UtcNow.AddMinutes(-1)), ("trim_start_pct", 0), ("trim_end_pct", 100));
        fixture.TestComments = Enumerable.Range(1, 90).Select(n => Comment(n)).ToList();
        var gate = fixture.DiscussionGate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        fixture.RetryMediaReads = 0;
        try
        {
            shell.Navigate("reels");
            var viewer = shell.PublicationViewer!;
            await Until(() => Descendants<PublicationPlayer>(viewer).Any(p => p.Ready && p.Playing) && fixture.DiscussionGate is null);
            Assert(fixture.RetryMediaReads >= 2 && !Text(viewer, "Комментарий 1"), "A Reel recovers a failed video read and plays while its comments are still loading", checks);
            gate.SetResult();
            await Until(() => Text(viewer, "Комментарий 1"));
            Assert(!Text(viewer, "Комментарий 41"), "Reel comments show their first page of 40", checks);
        }
        finally
        {
            gate.TrySetResult(); fixture.DiscussionGate = null;
            shell.PublicationViewer?.Close();
            fixture.TestPublication = prior; fixture.TestComments = null;
            shell.Navigate("chats");
        }
    }

    /// <summary>
    /// No media server runs offline, so the connected state the media session would report is
    /// applied directly; comments and reactions then go through the fixture.
    /// </summary>
    static async Task CheckLive(Shell shell, List<string> checks)
    {
        var fixture = shell.Services.Fixture!;
        var live = new LiveSessionWindow(shell, OfflineFixture.LiveItem(), publisher: false, connectOnLoad: false);
        live.Show();
        try
        {
            await Until(() => Text(live, "Привет! Хорошо слышно."));
            live.ApplyConnectionPresentation(LivePresentation.Connected());
            var input = Descendants<TextBox>(live).Single();
            await Until(() => input.IsEnabled);
            int sent = fixture.LiveCommentsSent, reactions = fixture.LiveReactionsSent;
            input.Text = "Проверка эфира";
            fixture.FailLiveComment = true;
            Activate(live, "Отправить");
            await Until(() => Descendants<Button>(live).Single(b => Equals(b.Content, "Повторить отправку")).IsEnabled);
            Assert(!input.IsEnabled && input.Text == "Проверка эфира", "A live comment whose reply is lost keeps its text for the retry", checks);
            Open(Descendants<Button>(live).Single(b => Equals(b.Content, "Повторить отправку")));
            await Until(() => input.IsEnabled && input.Text == "");
            Assert(fixture.LiveCommentsSent == sent + 2 && fixture.LiveCommentRequests.TakeLast(2).Distinct().Count() == 1 && fixture.LastLiveComment == "Проверка эфира",
                "The live comment retry reuses its request id", checks);
            Activate(live, "🔥");
            await Until(() => fixture.LiveReactionsSent > reactions);
            // A duplicate send would follow the first within moments, so the count is read again
            // after a quiet second.
            await Task.Delay(1000);
            Assert(fixture.LiveReactionsSent == reactions + 1, "A live reaction reaches the server once", checks);
        }
        finally { fixture.FailLiveComment = false; live.Close(); }
    }

    /// <summary>
    /// A dropped live connection offers a retry that reconnects in the same window and follows the
    /// server's answer.
    /// </summary>
    static async Task CheckLiveRecovery(Shell shell, List<string> checks)
    {
        var fixture = shell.Services.Fixture!.LiveStatus;
        var gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var live = new LiveSessionWindow(shell, OfflineFixture.LiveItem(), publisher: false, connectOnLoad: false);
        live.Show();
        try
        {
            await Until(() => Text(live, "Привет! Хорошо слышно."));
            live.ApplyConnectionPresentation(LivePresentation.Connected());
            live.ConnectionFailed("Связь с эфиром прервалась.");
            var retry = Descendants<Button>(live).Single(b => b.Tag as string == "live-status-retry");
            Assert(live.ConnectionPresentation.CanRetry && retry.Visibility == Visibility.Visible, "A dropped live connection offers a retry", checks);
            fixture.NextCurrent = async () => { await gate.Task; return LiveStatusUiFixture.Ended(); };
            Open(retry);
            await Until(() => live.ConnectionPresentation.Busy);
            gate.SetResult();
            await Until(() => live.ConnectionPresentation.Phase == LivePhase.Ended);
            Assert(true, "Retry reconnects in the same window and follows the server's ended state", checks);
        }
        finally { gate.TrySetResult(); fixture.NextCurrent = null; live.Close(); }
    }
}
