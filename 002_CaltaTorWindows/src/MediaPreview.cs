/*
 * A clickable tile shows a photo or video preview and does its loading only while it is loaded,
 * visible and inside its scrolling viewport. Loaded and Unloaded each swap the cancellation source
 * and bump a generation counter, so async work from an older generation discards its results.
 * UpdateVisibility is the hub, called on scroll, resize, visibility change and window activation.
 * It loads a still through MediaStore.Preview. For videos it either plays muted inline (autoplay)
 * or briefly opens a player to capture a rendered frame when no still came back. Failures arm a
 * four-second retry timer, limited to three retries while the tile stays in view.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;
using Size = System.Windows.Size;
namespace CaltaTor.Windows;

public sealed class MediaPreview : Button
{
    /// <summary>
    /// Static, so across all tiles at most two non-autoplay players are open at once to capture a
    /// still frame.
    /// </summary>
    static readonly SemaphoreSlim stillSlots = new(2);
    readonly MediaStore store;
    readonly string url, label;
    readonly bool video, round;
    readonly bool autoplay;
    readonly double? tileHeight;
    readonly Grid frame = new();
    readonly Image image = new() { Stretch = Stretch.UniformToFill };
    readonly TextBlock state = Ui.Label("", 12, Brushes.White, false);
    readonly Border badge; readonly DispatcherTimer retry = new() { Interval = TimeSpan.FromSeconds(4) };
    ScrollViewer viewport; Window window; VideoSurface inline;
    /// <summary>
    /// busy guards TryLoad and starting guards StartInline; failed permits a timed retry, while
    /// inlineFailed blocks every later inline attempt for this tile.
    /// </summary>
    CancellationTokenSource work; bool busy, ready, starting, failed, inlineFailed;
    // The photo's local copy, held while the tile is loaded so other readers share it.
    MediaStore.Handle held;
    /// <summary>
    /// Async methods capture generation and compare it after each await; aspect is width over
    /// height.
    /// </summary>
    int generation, retries; double aspect = 1.5;
    /// <summary>
    /// A video counts as previewed once its player has decoded a frame, even without a still.
    /// </summary>
    public bool HasPreview => image.Source != null || inline?.DecodedFrames > 0;
    internal BitmapSource StillFrame => image.Source as BitmapSource;
    public bool AutoPlaying { get; private set; }

    public MediaPreview(MediaStore store, string url, bool video, string duration,
        Action open, bool round = false, bool autoplay = false, double? tileHeight = null)
    {
        this.store = store; this.url = url; this.video = video; this.round = round;
        // Autoplay is only honoured for videos.
        this.autoplay = autoplay && video; this.tileHeight = tileHeight;
        label = video ? "Видео" + (duration.Length > 0 ? "  ·  " + duration : "") : "Фото";
        badge = Ui.Glass(Ui.Symbol(video ? "play" : "photo", video ? 27 : 24), 15, 32);
        Tag = video ? "video-preview" : "photo-preview";
        AutomationProperties.SetName(this, video ? "Открыть видео" : "Открыть фото");
        Padding = new(0); Margin = new(0, 0, 0, 4); BorderThickness = new(0);
        Background = Brushes.Transparent; HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch; Cursor = Cursors.Hand;
        MinWidth = 130; MaxWidth = round ? 250 : 390;
        frame.Background = new LinearGradientBrush(Color.FromRgb(27, 47, 57), Color.FromRgb(16, 23, 29), 90);
        frame.Children.Add(image);
        frame.Children.Add(new Border { Height = 72, VerticalAlignment = VerticalAlignment.Bottom,
            Background = new LinearGradientBrush(Colors.Transparent, Color.FromArgb(185, 0, 0, 0), 90), IsHitTestVisible = false });
        badge.Width = 64; badge.Height = 64; badge.HorizontalAlignment = HorizontalAlignment.Center;
        badge.VerticalAlignment = VerticalAlignment.Center; badge.Tag = "preview-glyph"; badge.IsHitTestVisible = false;
        badge.Visibility = this.autoplay ? Visibility.Collapsed : Visibility.Visible;
        frame.Children.Add(badge);
        state.Text = label; state.Margin = new(14, 0, 14, 12); state.VerticalAlignment = VerticalAlignment.Bottom;
        state.IsHitTestVisible = false; frame.Children.Add(state); Content = frame;
        // Round tiles stay square, so later bitmap or video sizes never change their aspect.
        if (round) aspect = 1;
        SizeChanged += (_, _) => { ResizeFrame(); UpdateVisibility(); };
        IsVisibleChanged += (_, _) => UpdateVisibility();
        Loaded += (_, _) => {
            // Cancelling and bumping generation makes awaits begun under a previous load drop
            // their results.
            work?.Cancel(); work?.Dispose(); work = new(); generation++;
            viewport = Ancestor<ScrollViewer>(this); window = Window.GetWindow(this);
            if (viewport != null) { viewport.ScrollChanged += Scrolled; viewport.SizeChanged += ViewportSize; }
            if (window != null) { window.Activated += Activation; window.Deactivated += Activation; }
            SizeForViewport();
            // Deferring to ContextIdle lets layout give the tile a real size first; otherwise
            // InViewport would see zero width and report off-screen.
            Dispatcher.BeginInvoke(new Action(UpdateVisibility), DispatcherPriority.ContextIdle);
        };
        Unloaded += (_, _) => {
            // With work null, later token reads fall back to an already-cancelled token.
            work?.Cancel(); work?.Dispose(); work = null; generation++;
            busy = starting = false; retry.Stop();
            if (viewport != null) { viewport.ScrollChanged -= Scrolled; viewport.SizeChanged -= ViewportSize; }
            if (window != null) { window.Activated -= Activation; window.Deactivated -= Activation; }
            viewport = null; window = null; StopInline();
            held?.Dispose(); held = null;
        };
        // Each tick clears failed and reruns UpdateVisibility only while in view; after three
        // retries the tick stops clearing failed until leaving view resets the count.
        retry.Tick += (_, _) => { retry.Stop(); if (InViewport()) { if (retries++ < 3) { failed = false; UpdateVisibility(); } } };
        Click += (_, _) => open();
    }

    void Activation(object sender, EventArgs e) => UpdateVisibility();
    void ViewportSize(object sender, SizeChangedEventArgs e) { SizeForViewport(); UpdateVisibility(); }
    void Scrolled(object sender, ScrollChangedEventArgs e) { SizeForViewport(); UpdateVisibility(); }

    void SizeForViewport()
    {
        // Fixed-height tiles let the layout decide the width.
        if (tileHeight is double) { Width = double.NaN; MinWidth = 0; MaxWidth = double.PositiveInfinity; return; }
        var compact = MaxWidth <= 160;
        // Example: a 500-wide viewport gives capacity 405, clamped to 390; a round tile in a
        // 300-wide viewport gets 205, within 130 to 250.
        var capacity = viewport != null ? viewport.ActualWidth - (compact ? 8 : 95) : (round ? 250 : 360);
        Width = Math.Clamp(capacity, MinWidth, Math.Min(MaxWidth, round ? 250 : 390));
    }
    void ResizeFrame()
    {
        // Example: width 390 at aspect 1.5 gives 260; width 300 at aspect 3 gives 100, raised to
        // the 110 minimum.
        frame.Height = tileHeight ?? Math.Clamp(ActualWidth / aspect, 110, 340);
        frame.Clip = !round
            ? new RectangleGeometry(new(0, 0, ActualWidth, frame.Height), tileHeight is null ? 14 : 7, tileHeight is null ? 14 : 7)
            : new EllipseGeometry(new(0, 0, ActualWidth, frame.Height));
    }

    bool InViewport()
    {
        if (!IsLoaded || !IsVisible || ActualWidth < 1 || ActualHeight < 1) return false;
        if (viewport == null) return true;
        try {
            // Any overlap with the viewport counts as visible; if the transform throws, the tile
            // is treated as off-screen.
            var bounds = TransformToAncestor(viewport).TransformBounds(new Rect(RenderSize));
            return bounds.Bottom > 0 && bounds.Top < viewport.ActualHeight && bounds.Right > 0 && bounds.Left < viewport.ActualWidth;
        } catch (InvalidOperationException) { return false; }
    }

    void UpdateVisibility()
    {
        // Leaving view stops playback and resets the retry count, so a tile scrolled back in gets
        // three fresh retries.
        if (!InViewport()) {
            StopInline(); retry.Stop(); retries = 0;
        } else {
            if (failed && !retry.IsEnabled && retries < 3) retry.Start();
            // Non-autoplay videos load a still and never keep a player while the window is
            // inactive; photos and autoplay videos share the branch below, where only
            // active-window autoplay keeps playing.
            if (video && !autoplay) {
                _ = EnsureStill();
                if (window?.IsActive != true) StopInline();
            } else { _ = TryLoad(); if (video && !failed && !inlineFailed && window?.IsActive == true) _ = StartInline(); if (!video || window?.IsActive != true) StopInline(); }
        }
    }

    async Task EnsureStill()
    {
        if (busy) return;
        await TryLoad();
        // A frame is captured only when the store returned no bitmap.
        if (InViewport() && !failed && !inlineFailed && window?.IsActive == true && image.Source == null) await StartInline();
    }

    async Task TryLoad()
    {
        // ready is not reset on Unloaded, so a successful load happens once per tile instance.
        if (ready || busy || failed) return;
        busy = true;
        var version = generation;
        try {
            // Without live work the token is already cancelled, so Preview is expected to abort.
            var token = work?.Token ?? new CancellationToken(true);
            var (bitmap, handle) = await store.Preview(url, video, token);
            // A stale or unloaded result releases its handle instead of holding it.
            if (!IsLoaded || version != generation) { handle?.Dispose(); return; }
            held = handle;
            if (bitmap != null) {
                // Example: a 1200×800 bitmap gives aspect 1.5.
                image.Source = bitmap; aspect = round ? 1 : (double)bitmap.PixelWidth / bitmap.PixelHeight;
                ResizeFrame(); if (!video) badge.Visibility = Visibility.Collapsed;
            }
            state.Text = label; ready = true;
        } catch (OperationCanceledException) { }
        catch {
            if (IsLoaded && version == generation) { state.Text = "Проверьте подключение · повторяем загрузку"; failed = true; retry.Start(); }
        } finally { if (version == generation) busy = false; }
    }

    async Task StartInline()
    {
        // One player at a time; a capture attempt is pointless once a still exists.
        if (inline != null || starting || inlineFailed || (!autoplay && image.Source != null)) return;
        starting = true; var version = generation; bool slot = false;
        var lifetimeToken = work?.Token ?? new CancellationToken(true);
        VideoSurface player = null;
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(lifetimeToken);
        var token = attempt.Token;
        try {
            if (!autoplay) { await stillSlots.WaitAsync(token); slot = true; }
            // The tile may have scrolled away or the window lost focus while waiting for a slot;
            // returning still releases the slot in finally.
            if (version != generation || !InViewport() || window?.IsActive != true) return;
            // The eight-second limit cancels only the attempt, not the lifetime token, so the
            // catch marks failed and schedules a retry.
            if (!autoplay) attempt.CancelAfter(TimeSpan.FromSeconds(8));
            player = new VideoSurface { Stretch = Stretch.UniformToFill, IsMuted = true, Volume = 0, IsHitTestVisible = false };
            inline = player;
            // Each handler checks inline == player so events from a replaced player are ignored.
            player.MediaOpened += (_, _) => { if (inline == player) { AutoPlaying = autoplay; state.Text = label + (autoplay ? " · без звука" : ""); if (!round && player.VideoWidth > 0 && player.VideoHeight > 0) { aspect = (double)player.VideoWidth / player.VideoHeight; ResizeFrame(); } } };
            // Restarting at zero loops the video.
            player.MediaEnded += (_, _) => { if (inline == player) { player.Position = TimeSpan.Zero; player.Play(); } };
            player.MediaFailed += (_, e) => { if (inline == player) {
                // Network, IO, cancellation and the listed error codes count as retryable;
                // anything else sets inlineFailed and leaves the tile opening on click.
                var retryable = e.ErrorException is MediaPlaybackException playback ? playback.Failure.Retryable
                    : e.ErrorException is HttpRequestException or IOException or OperationCanceledException || player.ErrorCode is "network" or "decoder" or "play";
                inlineFailed = !retryable; failed = retryable; StopInline(); state.Text = label + (retryable ? " · повторяем" : " · открыть"); if (retryable && retries < 3) retry.Start();
            } };
            // Index 1 places the player above the still image but below the gradient, badge and
            // label.
            frame.Children.Insert(1, player);
            await player.Open(store, url, token, 0, 0, autoplay);
            if (!autoplay) {
                // Waits up to 30 × 50 ms = 1.5 s for a first decoded frame, then 150 ms more
                // before capturing.
                for (int i = 0; i < 30 && inline == player && player.DecodedFrames == 0; i++) await Task.Delay(50, token);
                await Task.Delay(150, token);
                if (inline == player && player.DecodedFrames > 0 && player.ActualWidth > 0 && player.ActualHeight > 0) {
                    // The frozen 96-DPI render becomes the still; finally then disposes the
                    // player.
                    var target = new RenderTargetBitmap((int)Math.Ceiling(player.ActualWidth), (int)Math.Ceiling(player.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    target.Render(player); target.Freeze(); image.Source = target;
                } else if (version == generation && !lifetimeToken.IsCancellationRequested) { failed = true; if (retries < 3) retry.Start(); }
            }
        }
        catch (OperationCanceledException) { if (!lifetimeToken.IsCancellationRequested && version == generation) { failed = true; if (retries < 3) retry.Start(); } }
        catch { if (version == generation && !inlineFailed) { if (player != null) StopPlayer(player); failed = true; if (retries < 3) retry.Start(); } }
        finally { if (!autoplay && player != null) StopPlayer(player); if (slot) stillSlots.Release();
            // Unloaded already cleared starting, so an outdated attempt must not clear a newer
            // one's flag.
            if (version == generation) starting = false;
        }
    }

    /// <summary>
    /// State is reset only when the disposed player is the current inline one.
    /// </summary>
    void StopPlayer(VideoSurface player) { player.Dispose(); frame.Children.Remove(player); if (inline == player) { inline = null; AutoPlaying = false; state.Text = label; } }
    void StopInline() { var player = inline; if (player != null) StopPlayer(player); else AutoPlaying = false; }
    /// <summary>
    /// Walks visual parents upward and returns the nearest match, or null at the root.
    /// </summary>
    static T? Ancestor<T>(DependencyObject node) where T : DependencyObject
    {
        for (var parent = VisualTreeHelper.GetParent(node); parent != null; parent = VisualTreeHelper.GetParent(parent))
            if (parent is T match) return match;
        return null;
    }
}
