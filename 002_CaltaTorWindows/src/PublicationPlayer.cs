/*
 * Shows one publication (a text caption, a decoded image, or video/voice through a video surface)
 * with play, seek, mute and volume controls, and raises Ended when a non-reel finishes. Load
 * resets the view, checks with the publications service that the URL and trim bounds still match,
 * then shows a 7-second still or opens the video, trying up to three times on transient errors.
 * Once ready, a 200 ms timer moves the slider, enforces the trim end or still limit, and every 75
 * ticks rechecks the publication. Errors go through Fail; Dispose cancels a linked token, and
 * async continuations check the disposed flag.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

public sealed class PublicationPlayer : Grid, IDisposable
{
    private readonly Shell shell; private readonly Lease lease; private readonly MediaStore store; private readonly Publication item;
    private readonly VideoSurface video = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock note = Ui.Label("Загрузка…", 14, Ui.Muted);
    private readonly Button play; private readonly Button mute; private readonly Slider position = Ui.AudioSeek("Позиция публикации"), volume = Ui.AudioSeek("Громкость публикации");
    private readonly TextBlock clock = Ui.Label("0:00", 12, Ui.Muted);
    private readonly PublicationPlaybackPreferences preferences;
    private readonly DispatcherTimer downloadTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly ProgressBar downloadProgress = new() { Height = 3, Width = 180, Maximum = 100, IsIndeterminate = true, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 76, 0, 0) };
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// lifetime is linked to the caller's lease token, so Dispose can cancel this player's work
    /// without cancelling the caller's lease.
    /// </summary>
    private readonly CancellationTokenSource lifetime; private readonly Button retry;
    /// <summary>
    /// userPaused survives reloads, so a reopened video stays paused if the user paused it. loading
    /// stops Load from running twice at once. eventsAttached keeps the video handlers from being
    /// added again on each reload.
    /// </summary>
    private MediaStore.Handle? file; private bool disposed, playing, ready, dragging, checking, userPaused, loading, eventsAttached;
    /// <summary>
    /// loadVersion counts Load calls so a delayed check can tell whether its load is still the
    /// latest. startSeconds and endSeconds are the trim bounds in seconds, stillSeconds is the time
    /// shown for a still, and resumeSeconds is where a reopened video resumes.
    /// </summary>
    private int ticks, loadVersion; private double startSeconds, endSeconds, stillSeconds, resumeSeconds; private DateTime lastTick;
    public event Action? Ended;
    public bool Ready => ready;
    public bool Playing => playing;
    public bool Muted => video.IsMuted;
    public double Volume => video.Volume;

    public PublicationPlayer(Shell shell, Lease lease, MediaStore store, Publication item, PublicationPlaybackPreferences? preferences = null)
    {
        this.preferences = preferences ?? new PublicationPlaybackPreferences();
        this.shell = shell;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(lease.Token);
        // Service calls use this copy of the lease, so they stop when either the caller's token or
        // lifetime is cancelled.
        this.lease = lease with { Token = lifetime.Token };
        this.store = store;
        this.item = item;
        Background = Brushes.Black;
        ClipToBounds = true;
        MinHeight = 260;
        RowDefinitions.Add(new RowDefinition { Height = new(1, GridUnitType.Star) });
        RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        note.Foreground = Brushes.LightGray; clock.Foreground = Brushes.LightGray;
        note.HorizontalAlignment = HorizontalAlignment.Center; note.VerticalAlignment = VerticalAlignment.Center; Children.Add(note);
        note.MaxWidth = 340; note.TextAlignment = TextAlignment.Center;
        retry = Ui.Button("Повторить загрузку", () => _ = Load());
        retry.HorizontalAlignment = HorizontalAlignment.Center; retry.VerticalAlignment = VerticalAlignment.Center;
        retry.Margin = new Thickness(0, 100, 0, 0); retry.Visibility = Visibility.Collapsed; Children.Add(retry);

        Grid controls = new() { Margin = new Thickness(14, 4, 14, 10), Tag = "publication-controls" };
        controls.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        controls.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        position.IsEnabled = false; position.Margin = new Thickness(0, 4, 0, 6);
        // While dragging is set, the timer stops writing to the slider, so it does not fight the
        // user's thumb. Releasing the button, or losing capture when the pointer is released
        // elsewhere, applies the seek.
        position.PreviewMouseLeftButtonDown += (_, _) => dragging = true;
        position.PreviewMouseLeftButtonUp += (_, _) => Seek();
        position.LostMouseCapture += (_, _) => { if (dragging) Seek(); };
        position.ValueChanged += (_, _) =>
        {
            if (!ready) return;
            // The clock counts from the trim start, not from zero. With Minimum 10, Maximum 40 and
            // Value 25 it reads 0:15 / 0:30.
            double current = Math.Max(0, position.Value - position.Minimum);
            double total = Math.Max(0, position.Maximum - position.Minimum);
            clock.Text = $"{TimeSpan.FromSeconds(current):m\\:ss} / {TimeSpan.FromSeconds(total):m\\:ss}";
        };
        controls.Children.Add(position);

        DockPanel row = new();
        Grid.SetRow(row, 1); controls.Children.Add(row);
        play = Ui.Icon("pause", "Воспроизвести / пауза · Пробел", Toggle);
        play.Content = Ui.Symbol("pause", 24, Brushes.White); play.IsEnabled = false; play.Margin = new Thickness(0); play.Background = Brushes.Transparent; play.BorderThickness = new Thickness(0); DockPanel.SetDock(play, Dock.Left); row.Children.Add(play);
        StackPanel audio = Ui.Row(); volume.Width = 70; volume.Maximum = 1; volume.SmallChange = .05; volume.LargeChange = .1; volume.Value = this.preferences.Volume; volume.VerticalAlignment = VerticalAlignment.Center; volume.Margin = new Thickness(3, 0, 0, 0);
        video.Volume = this.preferences.Volume; video.IsMuted = this.preferences.Muted;
        mute = Ui.Icon(video.IsMuted ? "mute" : "volume", "Выключить / включить звук · M", ToggleMute); mute.Content = Ui.Symbol(video.IsMuted ? "mute" : "volume", 24, Brushes.White); mute.Margin = new Thickness(0); mute.Background = Brushes.Transparent; mute.BorderThickness = new Thickness(0);
        audio.Children.Add(mute); audio.Children.Add(volume);
        DockPanel.SetDock(audio, Dock.Right); row.Children.Add(audio);
        // Raising the volume above zero also unmutes and saves that choice. Dragging it to zero
        // does not mute.
        volume.ValueChanged += (_, _) => { this.preferences.Volume = video.Volume = volume.Value; if (volume.Value > 0) { this.preferences.Muted = video.IsMuted = false; mute.Content = Ui.Symbol("volume", 24); } };
        clock.Margin = new Thickness(8, 0, 8, 0); row.Children.Add(clock);

        Grid.SetRow(controls, 1); Children.Add(controls);
        // A click on the displayed image toggles playback. Marking the event handled stops it from
        // being processed further.
        PreviewMouseLeftButtonDown += (_, e) => { if (e.OriginalSource is Image) { Toggle(); e.Handled = true; } };
        video.Clicked += Toggle;
        video.BufferingChanged += buffering =>
        {
            if (disposed) return;
            downloadProgress.Visibility = buffering ? Visibility.Visible : Visibility.Collapsed;
            // The buffering note appears only once ready, so it does not overwrite the loading
            // messages.
            if (ready)
            {
                note.Text = "Буферизация…";
                note.Visibility = buffering ? Visibility.Visible : Visibility.Collapsed;
            }
        };
        timer.Tick += async (_, _) =>
        {
            if (disposed) return;
            try
            {
                // Any exception from the account check, the expiry test or the recheck below is
                // handled by the catch at the end of the tick.
                shell.Services.Accounts.Check(this.lease);
                if (item.Expired(DateTimeOffset.UtcNow)) { Fail("Срок истории истёк."); return; }
                DateTime now = DateTime.UtcNow;
                // The step is capped at one second, so a stalled dispatcher cannot jump a still
                // forward by more than a second in one tick.
                double delta = Math.Min(1, (now - lastTick).TotalSeconds);
                lastTick = now;
                if (ready && !dragging && item.Kind is "video" or "voice")
                {
                    position.Value = video.Position.TotalSeconds;
                    // endSeconds stays 0 until the duration is known, so the trim end is not
                    // enforced before then.
                    if (playing && endSeconds > 0 && position.Value >= endSeconds) { Finish(); return; }
                }
                else if (ready && !dragging && playing)
                {
                    stillSeconds += delta;
                    position.Value = stillSeconds;
                    // Stills run for 7 seconds, which matches the slider maximum set in
                    // ReadyStill.
                    if (stillSeconds >= 7) { Finish(); return; }
                }
                // 75 ticks at 200 ms means the publication is rechecked about every 15 seconds.
                // checking stops a slow recheck from overlapping the next one, because the async
                // tick can fire again while it waits.
                if (++ticks % 75 == 0 && !checking)
                {
                    checking = true;
                    try
                    {
                        Publication current = await shell.Services.Publications.Current(this.lease, item.Id);
                        if (disposed) return;
                        if (current.Url != item.Url || current.TrimStart != item.TrimStart || current.TrimEnd != item.TrimEnd) throw new ClientException("Публикация изменилась.");
                    }
                    finally { checking = false; }
                }
            }
            catch (Exception error)
            {
                if (disposed) return;
                // The position is saved before Fail closes the video, so a reload resumes there,
                // never earlier than the trim start.
                resumeSeconds = Math.Max(startSeconds, video.Position.TotalSeconds);
                Fail(FailureText(error), Transient(error));
                // Transient errors reload at once, without waiting for the user to press retry.
                if (Transient(error) && !lifetime.IsCancellationRequested) await Load();
            }
        };
        Children.Add(downloadProgress);
        downloadProgress.Foreground = Ui.Accent;
        downloadTimer.Tick += (_, _) =>
        {
            if (disposed || !loading) return;
            // A photo is fetched into the store; a video is read by the surface itself.
            (long downloaded, long? total)? progress = item.Kind == "image" ? store.Progress(item.Url) : video.Progress;
            if (progress is not { } value) return;
            // Without a known total the bar stays indeterminate. For example, 3 of 12 units
            // downloaded shows 25%. With no total, 5242880 bytes shows 5.0 МБ.
            downloadProgress.IsIndeterminate = value.total is not > 0;
            if (value.total is > 0)
            {
                downloadProgress.Value = 100.0 * value.downloaded / value.total.Value;
                note.Text = $"Загружаем видео · {downloadProgress.Value:0}%";
            }
            else if (value.downloaded > 0) note.Text = $"Загружаем видео · {value.downloaded / 1048576.0:0.0} МБ";
        };
        // Load is also reachable from the retry button. The loading flag makes a second call while
        // one is running a no-op.
        Loaded += async (_, _) => await Load();
    }

    private void Seek()
    {
        // For stills, seeking just moves the elapsed-time counter.
        if (ready && item.Kind is "video" or "voice") video.Position = TimeSpan.FromSeconds(position.Value);
        else if (ready) stillSeconds = position.Value;
        dragging = false;
    }
    private void Finish()
    {
        // Reels loop back to the trim start instead of pausing and raising Ended.
        if (item.Reel) { video.Position = TimeSpan.FromSeconds(startSeconds); return; }
        Pause(); Ended?.Invoke();
    }
    private void ReadyStill()
    {
        // A still starts playing unless the user had paused, and it gets a fixed 7-second slider.
        ready = true; playing = !userPaused; play.IsEnabled = true; position.Maximum = 7; position.IsEnabled = true; lastTick = DateTime.UtcNow; timer.Start();
    }
    private async Task Load()
    {
        if (loading || disposed) return;
        // Bumping loadVersion makes any pending CheckOpening from an earlier load ignore its
        // result. The old video, images and file handle are dropped before anything new is shown.
        loading = true; int version = ++loadVersion; downloadProgress.Visibility = Visibility.Visible; downloadProgress.IsIndeterminate = true; downloadTimer.Start(); retry.Visibility = Visibility.Collapsed; timer.Stop(); video.Close(); Children.Remove(video);
        foreach (Image image in Children.OfType<Image>().ToArray()) Children.Remove(image);
        file?.Dispose(); file = null; ready = playing = false; play.IsEnabled = position.IsEnabled = false; note.Visibility = Visibility.Visible;
        try
        {
            // Up to three attempts. The second waits 2 seconds and the third waits 4, and
            // cancellation cuts the wait short.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    note.Text = attempt == 0 ? "Открываем видео…" : "Восстанавливаем соединение…";
                    if (attempt > 0) await Task.Delay(TimeSpan.FromSeconds(attempt * 2), lifetime.Token);
                    shell.Audio.Pause();
                    Publication current = await shell.Services.Publications.Current(lease, item.Id);
                    if (disposed) return;
                    // If the URL or trim bounds have changed since the feed was loaded, loading is
                    // refused.
                    if (current.Url != item.Url || current.TrimStart != item.TrimStart || current.TrimEnd != item.TrimEnd) throw new ClientException("Публикация изменилась. Обновите ленту.");
                    if (item.Kind == "text")
                    {
                        note.Text = item.Caption; note.Foreground = Brushes.White; note.FontSize = 28; ReadyStill(); RecordView(); return;
                    }
                    if (item.Kind == "image")
                    {
                        MediaStore.Handle image = await store.Acquire(item.Url, lifetime.Token);
                        // If the player was disposed while acquiring, the new handle is released
                        // here, because it was never stored in file.
                        if (disposed) { image.Dispose(); return; }
                        file = image;
                        // Decoding runs off the UI thread, and only the await's continuation
                        // touches the visual tree.
                        BitmapSource source = await Task.Run(() => MediaStore.Decode(file.Path, 2560));
                        if (disposed) return;
                        shell.Services.Accounts.Check(lease);
                        Children.Insert(0, new Image { Source = source, Stretch = Stretch.Uniform });
                        note.Visibility = Visibility.Collapsed; ReadyStill(); RecordView(); return;
                    }
                    if (!Children.Contains(video)) Children.Insert(0, video);
                    if (!eventsAttached)
                    {
                        eventsAttached = true;
                        video.MediaOpened += (_, _) =>
                        {
                            if (disposed) return;
                            // MediaOpened sets playing from userPaused, so a paused user is not
                            // overridden by autoplay.
                            ready = true; playing = !userPaused; play.IsEnabled = true; play.Content = Ui.Symbol(playing ? "pause" : "play", 24, Brushes.White);
                            if (userPaused) video.Pause();
                            note.Visibility = Visibility.Collapsed;
                            retry.Visibility = Visibility.Collapsed;
                            if (video.NaturalDuration.HasTimeSpan)
                            {
                                double total = video.NaturalDuration.TimeSpan.TotalSeconds;
                                // Trim bounds are percentages of the duration. With a 60-second
                                // video, TrimStart 10 and TrimEnd 50 give 6 s and 30 s.
                                startSeconds = total * item.TrimStart / 100.0;
                                endSeconds = total * item.TrimEnd / 100.0;
                                position.Minimum = startSeconds; position.Maximum = endSeconds; position.IsEnabled = true;
                            }
                            lastTick = DateTime.UtcNow; timer.Start(); RecordView();
                        };
                        video.MediaFailed += (_, e) =>
                        {
                            if (!disposed)
                            {
                                resumeSeconds = Math.Max(startSeconds, video.Position.TotalSeconds);
                                string text = Ui.Error(e.ErrorException);
                                // Network, decoder and playback error codes count as retryable, as
                                // do transient exceptions.
                                bool retryable = Transient(e.ErrorException) || video.ErrorCode is "network" or "decoder" or "play";
                                Fail(text, retryable);
                            }
                        };
                        video.MediaEnded += (_, _) => { if (item.Reel) { video.Position = TimeSpan.FromSeconds(startSeconds); video.Play(); } else Finish(); };
                    }
                    // The open is passed the trim start, the saved resume point and whether to
                    // autoplay. A watchdog is then started for this load's version.
                    await video.Open(store, item.Url, lifetime.Token, item.TrimStart, resumeSeconds, !userPaused);
                    _ = CheckOpening(version);
                    return;
                }
                catch (Exception attemptError) when (Transient(attemptError) && !lifetime.IsCancellationRequested && attempt < 2)
                {
                    file?.Dispose(); file = null;
                }
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception error)
        {
            // The retry button is shown only when the error counts as transient.
            if (disposed) return; Fail(FailureText(error)); if (Transient(error)) retry.Visibility = Visibility.Visible;
        }
        finally
        {
            // Whatever the outcome, the loading flag is cleared and the progress display is
            // hidden.
            loading = false; downloadTimer.Stop(); downloadProgress.Visibility = Visibility.Collapsed;
        }
    }
    /// <summary>
    /// Media failures decide retryability for themselves. Otherwise, network, I/O, cancellation and
    /// timeout errors count as transient, as do API responses with status 408 or any 5xx.
    /// </summary>
    private static bool Transient(Exception e) => e is MediaPlaybackException media
        ? media.Failure.Retryable
        : e is HttpRequestException or IOException or OperationCanceledException or TimeoutException || e is ApiException api && (api.Status >= 500 || api.Status == 408);
    /// <summary>
    /// Media failures show their own message. Other transient errors get a generic connection
    /// message, and the rest are formatted by Ui.Error.
    /// </summary>
    private static string FailureText(Exception e) => e is not MediaPlaybackException media ? Transient(e) ? "Не удалось загрузить видео. Проверьте соединение и попробуйте ещё раз." : Ui.Error(e) : media.Failure.Message;
    /// <summary>
    /// Any failure to record the view is swallowed, so it never affects playback. Callers do not
    /// await this call.
    /// </summary>
    private async Task RecordView()
    {
        try { await shell.Services.Publications.Viewed(lease, item); } catch { }
    }
    /// <summary>
    /// This watchdog runs after a video open. If after 20 seconds the same load is still not ready
    /// and a source is set, it reports failure and offers retry.
    /// </summary>
    private async Task CheckOpening(int version)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(20), lifetime.Token);
            if (!disposed && loadVersion == version && !ready && video.Source != null)
            {
                Fail("Не удалось открыть видео. Попробуйте загрузить его снова."); retry.Visibility = Visibility.Visible;
            }
        }
        catch (OperationCanceledException) { }
    }
    public void Pause()
    {
        if (disposed) return;
        // Setting userPaused makes later reloads and MediaOpened keep the player paused.
        userPaused = true; video.Pause(); playing = false; play.Content = Ui.Symbol("play", 24, Brushes.White);
    }
    public void ToggleMute()
    {
        preferences.Muted = video.IsMuted = !video.IsMuted; mute.Content = Ui.Symbol(video.IsMuted ? "mute" : "volume", 24, Brushes.White);
    }
    public void Toggle()
    {
        if (!ready) return;
        if (playing) { Pause(); return; }
        userPaused = false; shell.Audio.Pause();
        if (item.Kind is "video" or "voice") video.Play();
        else if (stillSeconds >= 7) stillSeconds = 0;
        // Resetting lastTick stops the first tick after resuming from counting the paused time.
        playing = true; lastTick = DateTime.UtcNow;
        play.Content = Ui.Symbol("pause", 24, Brushes.White);
    }
    private void Fail(string text, bool retryable = false)
    {
        // Fail leaves the player not ready and stops the timer. Image sources are cleared, but the
        // Image elements stay until the next Load removes them.
        video.Close(); playing = false; ready = false; play.IsEnabled = position.IsEnabled = false; timer.Stop();
        foreach (Image image in Children.OfType<Image>()) image.Source = null;
        note.Text = text; note.Visibility = Visibility.Visible;
        retry.Visibility = retryable ? Visibility.Visible : Visibility.Collapsed;
    }
    public void Dispose()
    {
        // Dispose can safely be called more than once. Cancelling lifetime ends pending loads,
        // delays and watchdogs before the video and file handle are released.
        if (disposed) return;
        disposed = true; lifetime.Cancel(); lifetime.Dispose(); timer.Stop(); downloadTimer.Stop();
        video.Dispose();
        file?.Dispose(); file = null; Children.Clear();
    }
}
