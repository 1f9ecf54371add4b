/*
 * Shows one photo or video in a borderless maximised window and drives its loading, playback,
 * retry, saving and shutdown. Load is the one path that opens media. It takes an address from
 * Address, which calls the refresh callback or falls back to the fixed url. It then either decodes
 * the photo from a MediaStore handle or builds a new VideoSurface. Each attempt is stamped with
 * the loads counter, so a later attempt or a close makes an earlier one return without touching
 * the window. Failures go through Fail, which keeps the preferred MediaPlaybackFailure, and
 * RetryAsync runs Load again. The lifetime token cancels reads on close, and Closed disposes the
 * player, the local copy and the timers.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

/// <summary>
/// Full-screen viewer of one photo or video. With a refresh callback the media is authorised
/// again before every open and before a save commits, and a gallery item (with navigation) is
/// re-checked every 5 s so a deleted item closes its viewer. A failure keeps its classified
/// MediaPlaybackFailure; Retry opens a new player only when that failure is retryable. Closing or
/// retiring the lease ends every read and releases the local copy.
/// </summary>
public sealed class MediaViewer : Window
{
    private readonly Shell shell; private readonly MediaStore store; private readonly Accounts accounts; private readonly Lease lease;
    private readonly string? url; private readonly bool photo;
    private readonly Func<CancellationToken, Task<string>>? refresh; private readonly MediaViewerNavigation? navigation;
    /// <summary>
    /// lifetime is linked to the lease token, so either a retired lease or the cancel in Closing
    /// ends every read that uses token. retired is the lease registration and is disposed in
    /// Closed.
    /// </summary>
    private readonly CancellationTokenSource lifetime; private readonly CancellationToken token; private readonly CancellationTokenRegistration retired;
    private readonly Grid stage = new() { Tag = "media-viewer-stage", Background = Brushes.Black, ClipToBounds = true };
    private readonly Grid controls = new() { Tag = "media-viewer-controls", Margin = new(16, 8, 16, 8) };
    private readonly Image image = new() { Stretch = Stretch.Uniform };
    private readonly ScrollViewer photoView = new() { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly Border feedback; private readonly TextBlock notice = Ui.Label("", 15);
    private readonly TextBlock loading = Ui.Label("Загрузка…", 15, Brushes.LightGray), saveStatus = Ui.Label("", 13, Brushes.LightGray), clock = Ui.Label("0:00", 13, Brushes.LightGray);
    private readonly Button retry, save, play, mute;
    private readonly Slider position = Ui.AudioSeek("Позиция видео");
    /// <summary>
    /// timer polls the player five times a second to move the slider, the clock and the play glyph.
    /// recheck is started only for a gallery item that also has a refresh callback.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(200) }, recheck = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// video and file are the current player and the photo's local copy; each Load replaces them
    /// and Closed disposes them. retrying holds the running retry so that concurrent calls can
    /// share it.
    /// </summary>
    private VideoSurface? video; private MediaStore.Handle? file; private Task? retrying;
    /// <summary>
    /// loads is the attempt counter: each Load takes ++loads as its version and drops its result
    /// once the counter has moved on, and Closing bumps it too. resume is the position saved at the
    /// last body failure. showsPlaying starts true because the play button is built with the pause
    /// glyph.
    /// </summary>
    private bool userPaused, dragging, checking, shown, showsPlaying = true; private int loads; private double zoom = 1, resume;

    public bool Ready { get; private set; }
    public bool Loading { get; private set; }
    public bool Released { get; private set; }
    public MediaPlaybackFailure? Failure { get; private set; }
    /// <summary>
    /// False while a load runs or after Closed, so Retry cannot start a second open over a live one
    /// or act on a released window.
    /// </summary>
    public bool CanRetry => Failure?.Retryable == true && !Loading && !Released;
    public bool Playing => video?.Playing == true;
    public double PositionSeconds => video?.Position.TotalSeconds ?? 0;

    /// <summary>"m:ss", or "h:mm:ss" from one hour on.</summary>
    public static string Clock(double seconds)
    {
        // Negative, NaN and infinite inputs become 0 and fractions are dropped. For example 59.9
        // shows "0:59", and 3725 is 1 h 2 min 5 s, shown as "1:02:05".
        var time = TimeSpan.FromSeconds(double.IsFinite(seconds) ? Math.Max(0, Math.Floor(seconds)) : 0);
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture) : time.ToString(@"m\:ss", CultureInfo.InvariantCulture);
    }

    public MediaViewer(Shell shell, MediaStore store, Accounts accounts, Lease lease, string? url, string kind, string caption)
        : this(shell, store, accounts, lease, url, kind, caption, null, null, null, null) { }

    /// <summary>Check runs only: the received video the offline fixture serves, authorised through service.</summary>
    internal MediaViewer(Shell shell, MediaStore store, ReceivedMediaService service, Lease lease)
        : this(shell, store, service, lease, shell.Services.Fixture!.ReceivedVideo.Message()) { }

    private MediaViewer(Shell shell, MediaStore store, ReceivedMediaService service, Lease lease, Message message)
        : this(shell, store, shell.Services.Accounts, lease, message.Media, message.Kind, message.Content, null, null, Authorize(service, lease, message), null) { }

    private static Func<CancellationToken, Task<string>> Authorize(ReceivedMediaService service, Lease lease, Message message)
    {
        // The selection is computed once from the message and its conversation_id field. Each
        // refresh then reuses it, with the lease's token replaced by the caller's token, so
        // cancelling the caller cancels the request.
        var selection = service.Select(lease, Json.Text(message.Data, "conversation_id"), message);
        return token => service.Refresh(lease with { Token = token }, selection);
    }

    /// <param name="sender">Shown above the media with time; the kind's name when absent.</param>
    /// <param name="refresh">Authorises the media again and gives the address to read.</param>
    public MediaViewer(Shell shell, MediaStore store, Accounts accounts, Lease lease, string? url, string kind, string caption,
        string? sender, string? time, Func<CancellationToken, Task<string>>? refresh, MediaViewerNavigation? navigation)
    {
        this.shell = shell; this.store = store; this.accounts = accounts; this.lease = lease; this.url = url;
        this.refresh = refresh; this.navigation = navigation; photo = kind == "image";
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(lease.Token); token = lifetime.Token;
        // Owner is set only when the shell window is already loaded.
        if (shell.IsLoaded) Owner = shell;
        Title = (photo ? "Фото" : "Видео") + " — CaltaTor";
        // The size and minimums take effect once ToggleFullScreen switches to a normal bordered
        // window.
        WindowStyle = WindowStyle.None; WindowState = WindowState.Maximized; Width = 960; Height = 640; MinWidth = 420; MinHeight = 320;
        Background = Brushes.Black; Foreground = Brushes.White;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var top = new DockPanel { Margin = new(16, 10, 16, 6) };
        var actions = Ui.Row();
        if (navigation is not null)
        {
            if (navigation.Previous is { } previous) actions.Children.Add(Dark(Ui.Icon("back", "Предыдущее вложение", previous)));
            if (navigation.Next is { } next) actions.Children.Add(Dark(Ui.Icon("forward", "Следующее вложение", next)));
            // menu is declared before it is assigned so that its click lambda can anchor the
            // actions popup to this same button.
            Button menu = null!;
            menu = Dark(Ui.Icon("more", "Действия с вложением", () => { navigation.Actions.PlacementTarget = menu; navigation.Actions.IsOpen = true; }));
            actions.Children.Add(menu);
        }
        actions.Children.Add(Dark(Ui.Icon("fullscreen", "Оконный / полный экран · F11", ToggleFullScreen)));
        actions.Children.Add(Dark(Ui.Icon("close", "Закрыть", Close)));
        DockPanel.SetDock(actions, Dock.Right);
        top.Children.Add(actions);
        var heading = Ui.LineLabel(sender ?? (photo ? "Фото" : "Видео"), 16, Brushes.White);
        heading.FontWeight = FontWeights.SemiBold;
        var details = Ui.Stack(heading);
        if (time is { Length: > 0 }) details.Children.Add(Ui.LineLabel(time, 13, Brushes.LightGray));
        if (navigation is not null) details.Children.Add(Ui.LineLabel(navigation.Label, 13, Brushes.LightGray));
        // Long captions are capped at 60 pixels high so they cannot push the stage down.
        if (caption.Length > 0) { var text = Ui.Label(caption, 14, Brushes.White); text.MaxHeight = 60; details.Children.Add(text); }
        saveStatus.Tag = "media-save-status";
        details.Children.Add(saveStatus);
        top.Children.Add(details);

        // The stage takes what the bar above and the control row below leave.
        photoView.Content = image;
        photoView.Visibility = photo ? Visibility.Visible : Visibility.Collapsed;
        stage.Children.Add(photoView);
        loading.HorizontalAlignment = HorizontalAlignment.Center; loading.VerticalAlignment = VerticalAlignment.Center;
        stage.Children.Add(loading);
        // The discard keeps the click handler synchronous; RetryAsync itself decides whether a
        // retry may start.
        retry = Ui.Button("Повторить", () => _ = RetryAsync());
        notice.Tag = "media-viewer-notice"; notice.TextAlignment = TextAlignment.Center;
        feedback = Ui.Box(Ui.Stack(notice, retry), Ui.Card, 20, 16);
        feedback.Tag = "media-viewer-feedback"; feedback.MaxWidth = 420; feedback.Margin = new(16);
        feedback.HorizontalAlignment = HorizontalAlignment.Center; feedback.VerticalAlignment = VerticalAlignment.Center;
        retry.HorizontalAlignment = HorizontalAlignment.Center; feedback.Visibility = Visibility.Collapsed;
        stage.Children.Add(feedback);
        // The current zoom is applied again on every stage resize so the photo keeps its size
        // relative to the stage.
        stage.SizeChanged += (_, _) => Zoom(zoom);

        controls.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        controls.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        controls.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        // The button starts with the pause glyph. The timer swaps the glyph whenever the player's
        // state differs from showsPlaying.
        play = Dark(Ui.Icon("pause", "Воспроизвести / пауза · Пробел", TogglePlay));
        mute = Dark(Ui.Icon("volume", "Выключить / включить звук", () => { if (video is { } v) { v.IsMuted = !v.IsMuted; mute!.Content = Ui.Symbol(v.IsMuted ? "mute" : "volume", 20, Brushes.White); } }));
        var left = Ui.Row(play, clock); clock.VerticalAlignment = VerticalAlignment.Center;
        position.Margin = new(8, 0, 8, 0); position.IsEnabled = false;
        // dragging stops the timer from moving the thumb under the mouse. The seek is applied on
        // mouse up, or when capture is lost while a drag is still marked.
        position.PreviewMouseLeftButtonDown += (_, _) => dragging = true;
        position.PreviewMouseLeftButtonUp += (_, _) => Seek();
        position.LostMouseCapture += (_, _) => { if (dragging) Seek(); };
        Grid.SetColumn(position, 1);
        save = Ui.Button("Сохранить файл", () => _ = shell.Run(SaveAs), false);
        var right = Ui.Row(mute, save);
        if (photo)
        {
            // Each step multiplies or divides by 1.5 and Zoom clamps the result to 1..8. From 1×,
            // pressing plus gives 1.5, 2.25, 3.375, 5.0625 and 7.59375, and then stops at 8.
            right.Children.Insert(0, Dark(Ui.Icon("add", "Увеличить фото", () => Zoom(zoom * 1.5))));
            var smaller = Ui.Button("−", () => Zoom(zoom / 1.5), false);
            AutomationProperties.SetName(smaller, "Уменьшить фото");
            right.Children.Insert(0, smaller);
            // Photos have no clock, slider or mute control.
            left.Visibility = position.Visibility = mute.Visibility = Visibility.Collapsed;
        }
        Grid.SetColumn(right, 2);
        controls.Children.Add(left); controls.Children.Add(position); controls.Children.Add(right);

        var root = new DockPanel();
        DockPanel.SetDock(top, Dock.Top); DockPanel.SetDock(controls, Dock.Bottom);
        root.Children.Add(top); root.Children.Add(controls); root.Children.Add(stage);
        Content = root;

        timer.Tick += (_, _) =>
        {
            // Before a successful open, or after a failure, the tick does nothing, so the slider
            // stays disabled.
            if (video is not { } v || !Ready) return;
            // The slider gets a range and is enabled only once the player reports a duration;
            // until then the clock shows the position alone.
            if (v.NaturalDuration.HasTimeSpan) { position.Maximum = v.NaturalDuration.TimeSpan.TotalSeconds; position.IsEnabled = true; }
            if (!dragging) position.Value = v.Position.TotalSeconds;
            clock.Text = Clock(v.Position.TotalSeconds) + (v.NaturalDuration.HasTimeSpan ? " / " + Clock(v.NaturalDuration.TimeSpan.TotalSeconds) : "");
            // The glyph is rebuilt only when the state changes, and showsPlaying is updated inside
            // the same condition.
            if (showsPlaying != v.Playing) play.Content = Ui.Symbol((showsPlaying = v.Playing) ? "pause" : "play", 20, Brushes.White);
        };
        recheck.Tick += async (_, _) => await Recheck();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F11) ToggleFullScreen();
            else if (e.Key == Key.Escape) Close();
            else if (e.Key == Key.Space && !photo) TogglePlay();
            else if (e.Key == Key.Left && navigation?.Previous is { } previous) previous();
            else if (e.Key == Key.Right && navigation?.Next is { } next) next();
            else return;
            // Only the listed keys are marked handled; any other key returns early and keeps
            // routing.
            e.Handled = true;
        };
        // The lease ends on the UI thread's next turn, so an account change closes the viewer.
        retired = lease.Token.Register(() => Dispatcher.BeginInvoke(Close));
        // shown makes navigation.Shown run once per window, however many times content is
        // rendered.
        ContentRendered += (_, _) => { if (shown) return; shown = true; navigation?.Shown(); };
        // Loading waits until the window is loaded, so the stage exists in the tree before the
        // first open.
        Loaded += (_, _) => { timer.Start(); if (navigation is not null && refresh is not null) recheck.Start(); _ = Load(); };
        // The cancel ends any read, and the bump makes a pending Load treat its result as stale
        // before Closed frees the resources.
        Closing += (_, _) => { lifetime.Cancel(); loads++; };
        Closed += (_, _) =>
        {
            timer.Stop(); recheck.Stop(); retired.Dispose();
            // Each field is set to null after disposal so later code that checks video or file
            // finds nothing.
            video?.Dispose(); video = null; file?.Dispose(); file = null; image.Source = null;
            lifetime.Dispose(); Released = true;
        };
    }

    private static Button Dark(Button button)
    {
        // Only icon buttons whose content is a TextBlock glyph are recoloured.
        if (button.Content is TextBlock glyph) glyph.Foreground = Brushes.White;
        return button;
    }

    /// <summary>Authorises the media when a refresh is given; without one the address is used as is.</summary>
    private async Task<string> Address(CancellationToken cancellation)
    {
        // With no callback and no url, the failure is classified as NotFound in the Input phase.
        if (refresh is null) return url ?? throw new MediaPlaybackException(new(MediaPlaybackFailureKind.NotFound, MediaPlaybackPhase.Input));
        var address = await refresh(cancellation);
        // The lease is checked again after the await, because the account may have changed while
        // refresh ran.
        accounts.Check(lease);
        return address;
    }

    private async Task Load()
    {
        var version = ++loads;
        // Every attempt clears the previous failure, hides the feedback box and shows the loading
        // text.
        Loading = true; Ready = false; Failure = null; feedback.Visibility = Visibility.Collapsed; loading.Visibility = Visibility.Visible;
        // phase records how far the load got, Session until the address is known and Headers after
        // that, so a failure is classified by the stage it reached.
        var phase = MediaPlaybackPhase.Session;
        try
        {
            var address = await Address(token);
            // A newer attempt or a close has bumped loads, so this attempt stops without touching
            // the window.
            if (version != loads) return;
            phase = MediaPlaybackPhase.Headers;
            if (photo)
            {
                // The previous local copy is released before a new one is acquired.
                file?.Dispose(); file = null;
                var handle = await store.Acquire(address, token);
                // A handle acquired by a stale attempt is disposed at once instead of being
                // stored.
                if (version != loads) { handle.Dispose(); return; }
                file = handle;
                // Decoding runs on the thread pool. The bitmap is assigned only after the lease
                // and version checks pass.
                var bitmap = await Task.Run(() => MediaStore.Decode(handle.Path, 4096), token);
                accounts.Check(lease);
                if (version != loads) return;
                image.Source = bitmap;
            }
            else
            {
                // Every open gets a new player, so nothing of a failed transport is reused.
                if (video is { } old) { stage.Children.Remove(old); old.Dispose(); }
                var surface = new VideoSurface { Stretch = Stretch.Uniform };
                video = surface;
                surface.Clicked += TogglePlay;
                // The surface has already ended its read; the position is kept for Retry.
                surface.MediaFailed += (_, e) => { if (video == surface) { resume = surface.Position.TotalSeconds; Fail(e.ErrorException, MediaPlaybackPhase.Body); } };
                // Index 0 places the player beneath the loading text and the feedback box in the
                // stage.
                stage.Children.Insert(0, surface);
                shell.Audio.Pause();
                // The shell's other audio is paused before opening. resume and !userPaused are
                // passed so a retry keeps the saved position and the user's pause.
                await surface.Open(store, address, token, 0, resume, !userPaused);
                if (version != loads) return;
            }
            Ready = true; loading.Visibility = Visibility.Collapsed;
        }
        // The chat's refresh cancels when the chat changed under the viewer: the media has to be
        // opened again from the chat, which the general playback failure says.
        catch (OperationCanceledException) when (version == loads && !token.IsCancellationRequested) { Fail(null, phase); }
        catch (Exception error) when (version == loads && !token.IsCancellationRequested) { Fail(error, phase); }
        catch (Exception) { }
        finally { if (version == loads) Loading = false; }
    }

    /// <summary>A later, lower-ranked report (such as the browser's own error) never replaces an HTTP cause.</summary>
    private void Fail(Exception? error, MediaPlaybackPhase phase)
    {
        // After Closed the controls are no longer updated.
        if (Released) return;
        Ready = false; Loading = false;
        // A null error comes from a cancelled refresh and becomes a general Playback failure at
        // the given phase. Prefer then chooses between it and the failure already kept.
        Failure = MediaPlaybackFailure.Prefer(Failure, error is null ? new(MediaPlaybackFailureKind.Playback, phase) : MediaPlaybackFailure.FromException(error, phase));
        if (Failure is null) return;
        loading.Visibility = Visibility.Collapsed;
        // A classified MediaPlaybackException, or a cancel, shows the failure's own message; any
        // other exception shows Ui.Error's text.
        notice.Text = error is MediaPlaybackException or null ? Failure.Message : Ui.Error(error);
        retry.Visibility = Failure.Retryable ? Visibility.Visible : Visibility.Collapsed;
        feedback.Visibility = Visibility.Visible;
    }

    /// <summary>Retries a retryable failure once; a second call while it runs joins the first.</summary>
    public Task RetryAsync()
    {
        // A call made during a retry returns the same task instead of starting another Load.
        if (retrying is { IsCompleted: false }) return retrying;
        if (!CanRetry) return Task.CompletedTask;
        return retrying = Load();
    }

    public void TogglePlay()
    {
        if (video is not { } v || !Ready) return;
        // Resuming clears userPaused and pauses the shell's audio, as Load does before opening.
        if (v.Playing) Pause();
        else { userPaused = false; shell.Audio.Pause(); v.Play(); }
    }

    public void Pause()
    {
        // userPaused is set even when no player exists yet, so an open that has not started
        // playing is passed the pause.
        userPaused = true;
        video?.Pause();
    }

    private void Seek()
    {
        dragging = false;
        // The slider value is applied only to a player that is ready.
        if (video is { } v && Ready) v.Position = TimeSpan.FromSeconds(position.Value);
    }

    /// <summary>The photo is sized to the stage times zoom, between 1× and 8×.</summary>
    private void Zoom(double value)
    {
        // The value is clamped before the size check so the stored zoom stays in range even before
        // layout.
        zoom = Math.Clamp(value, 1, 8);
        if (stage.ActualWidth <= 0) return;
        image.Width = stage.ActualWidth * zoom; image.Height = stage.ActualHeight * zoom;
    }

    private void ToggleFullScreen()
    {
        // A border style of None marks the maximised full-screen state, and both style and state
        // are swapped together.
        bool full = WindowStyle == WindowStyle.None;
        WindowStyle = full ? WindowStyle.SingleBorderWindow : WindowStyle.None;
        WindowState = full ? WindowState.Normal : WindowState.Maximized;
    }

    private async Task SaveAs()
    {
        // The suggested file name keeps the url's extension; with no url it has none.
        var extension = Path.GetExtension(url ?? "");
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Сохранить файл", FileName = (photo ? "Фото" : "Видео") + extension, Filter = "Все файлы|*.*", OverwritePrompt = true };
        if (dialog.ShowDialog(this) == true) await SaveToAsync(dialog.FileName);
    }

    /// <summary>
    /// Copies the media to path: the destination changes only after the copy is complete and the
    /// media was authorised again; a failure or a close leaves it as it was.
    /// </summary>
    public async Task SaveToAsync(string path)
    {
        save.IsEnabled = false; saveStatus.Text = "Сохраняем файл…";
        try
        {
            // The media is authorised again before the copy is acquired, and the handle is
            // disposed when the method leaves.
            using var handle = await store.Acquire(await Address(token), token);
            // Copy's callback authorises again with Copy's own token, and only when a refresh
            // callback exists.
            await AtomicFileExport.Copy(handle.Path, path, async check => { if (refresh is not null) await Address(check); }, token);
            accounts.Check(lease);
            saveStatus.Text = "Файл сохранён: " + Path.GetFileName(path);
        }
        catch (Exception error)
        {
            // The error is shown to the user and rethrown to the caller; after Closed the controls
            // are left alone.
            if (!Released) saveStatus.Text = "Не удалось сохранить файл. " + Ui.Error(error);
            throw;
        }
        finally { if (!Released) save.IsEnabled = true; }
    }

    /// <summary>A gallery item that was deleted or lost its access closes; a network hiccup does not.</summary>
    private async Task Recheck()
    {
        // checking stops a tick from starting a second check while an Address call is still
        // running past the 5 s interval.
        if (checking || Released) return;
        checking = true;
        // Only a failure classified as not retryable closes the window; retryable errors and
        // cancellations wait for the next tick.
        try { await Address(token); }
        catch (Exception error) when (!token.IsCancellationRequested && MediaPlaybackFailure.FromException(error, MediaPlaybackPhase.Session) is { Retryable: false }) { Close(); }
        catch (Exception) { }
        finally { checking = false; }
    }
}
