/*
 * Runs one live broadcast session in a window, either as its publisher or as a viewer. The window
 * builds its layout in code, opens a media connection through LiveConnection, and polls the
 * broadcast's metadata and comment feed every four seconds. Connect, CancelAttempt and
 * ApplyConnectionPresentation share a revision counter and the current presentation, so callbacks
 * from a superseded attempt are dropped. The side panel also locks while the session is
 * connecting, closed, ended or denied. Poll and UpdateControls share a one-slot gate, so a control
 * change never interleaves with a poll's comment read. A publisher window only closes once
 * allowClose is set, which happens after finishing, a final presentation, the end of the session
 * or cancellation of the captured account token.
 */
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

public sealed class LiveSessionWindow : Window
{
    private readonly Shell shell;
    /// <summary>
    /// Account lease captured at construction. Its token bounds the requests, and its cancellation
    /// closes the window through the registration kept in retired.
    /// </summary>
    private readonly Lease owner;
    private readonly LiveService service;
    private readonly string id;
    private readonly bool publisher;
    private readonly Border video;
    private readonly Border pinnedHost;
    private readonly TextBlock status;
    private readonly TextBlock counts;
    private readonly TextBlock pin;
    private readonly TextBlock error;
    private readonly StackPanel comments;
    private readonly TextBox input;
    private readonly ScrollViewer scroll;
    private readonly Button send;
    private readonly Button playPrompt;
    private readonly Button mute;
    private readonly Button camera;
    private readonly Button commentsToggle;
    private readonly DispatcherTimer timer;
    private readonly Grid videoStage;
    private readonly LiveStatusCard connectionCard;
    /// <summary>
    /// Linked to the owner token and cancelled in Closed. Each connection attempt links its own
    /// source to this one, so closing the window also cancels a running attempt.
    /// </summary>
    private readonly CancellationTokenSource lifetime;
    private readonly TextBlock titleBlock;
    private readonly TextBlock authorBlock;
    private readonly CancellationTokenRegistration retired;
    private readonly Button leave;
    private readonly DockPanel side;
    /// <summary>
    /// Single-slot gate. Poll gives up at once if it is held, while UpdateControls waits for it.
    /// </summary>
    private readonly SemaphoreSlim metadataGate = new(1);
    private LiveConnection? connection;
    private CancellationTokenSource? attemptCancellation;
    /// <summary>
    /// Sequence of the last comment shown, passed to Comments so each poll continues from it. It is
    /// null until the first page has arrived.
    /// </summary>
    private long? after;
    /// <summary>
    /// Bumped by every CancelAttempt. An attempt captures the value when it starts and ignores its
    /// own results once the counter has moved on.
    /// </summary>
    private int connectionRevision;
    private bool playRequired;
    private bool closed;
    private bool polling;
    private bool posting;
    private bool finishing;
    private bool ended;
    private bool allowClose;
    private bool hasAttempt;
    private bool commentsEnabled = true;
    private bool muted;
    private bool cameraOn = true;
    private string? pinnedId;
    /// <summary>
    /// Text of a comment whose send failed, kept with its request id so a retry sends the same text
    /// under the same id rather than whatever is typed now.
    /// </summary>
    private string? pendingText;
    private string commentRequest = Guid.NewGuid().ToString();
    private LivePresentation presentation = LivePresentation.Closed();
    private bool controlsBusy;

    /// <summary>
    /// True while the side panel must be inert: the session has ended or is finishing, the phase is
    /// Connecting or Closed, or the diagnostic is one of the HTTP 401, 403, 404 or 410 strings.
    /// </summary>
    private bool InteractionLocked =>
        ended
        || finishing
        || presentation.Phase is LivePhase.Connecting or LivePhase.Closed
        || presentation.Diagnostic is "http-401" or "http-403" or "http-404" or "http-410";

    internal LivePresentation ConnectionPresentation => presentation;

    /// <summary>
    /// With connectOnLoad false, the window shows a Closed presentation on load, which also sets
    /// allowClose, and no connection starts until Connect is called.
    /// </summary>
    public LiveSessionWindow(Shell shell, JsonObject item, bool publisher, bool connectOnLoad = true)
    {
        this.shell = shell;
        owner = shell.Services.Accounts.Capture();
        service = new LiveService(shell.Services.Api);
        id = Json.Id(Json.Text(item, "id"));
        this.publisher = publisher;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(owner.Token);
        status = Ui.Label("Подключение…", 13, Ui.Muted, false);
        counts = Ui.Label("", 14, Ui.Muted, false);
        pin = Ui.Label("", 14, Ui.Accent, false);
        error = Ui.Label("", 13, Ui.Muted, false);
        comments = new StackPanel();
        input = Ui.Input("Комментарий…", "", false);
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        Owner = shell;
        Title = Json.Text(item, "title") + " — CaltaTor";
        Width = 1120;
        Height = 780;
        MinWidth = 820;
        MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Ui.Background;
        Icon = Ui.Logo(32).Source;
        var layout = new DockPanel { Margin = new Thickness(24) };
        Content = layout;
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
        // Until allowClose is set, the publisher's button starts the finish flow. After that it
        // closes the window, and ApplyConnectionPresentation relabels it.
        leave = Ui.Button(publisher ? "Завершить эфир" : "Закрыть", () =>
        {
            if (publisher && !allowClose) _ = Finish();
            else Close();
        });
        DockPanel.SetDock(leave, Dock.Right);
        header.Children.Add(leave);
        titleBlock = Ui.Label(Json.Text(item, "title"), 24, Ui.Text, true);
        authorBlock = Ui.Label(Json.Text(item, "display_name"), 14, Ui.Muted, false);
        header.Children.Add(Ui.Stack(titleBlock, authorBlock));
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        var footer = Ui.Stack(error, status);
        DockPanel.SetDock(footer, Dock.Bottom);
        layout.Children.Add(footer);
        var main = new Grid();
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        main.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(310) });
        layout.Children.Add(main);
        var left = new DockPanel { Margin = new Thickness(0, 0, 18, 0) };
        var playstrip = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        // Shown only after the surface reports that playback needs a user action. Clicking it
        // starts playback once and hides the prompt again.
        playPrompt = Ui.Button("Включить звук", () => { if (playRequired) { connection?.Surface.Play(); playRequired = false; playPrompt.Visibility = Visibility.Collapsed; } });
        playPrompt.Visibility = Visibility.Collapsed;
        playstrip.Children.Add(playPrompt);
        // Mute and camera state is tracked here and pushed to the surface. Connect resets both to
        // on whenever it builds a new connection.
        mute = Ui.Button("Микрофон вкл.", () => { muted = !muted; connection?.Surface.Mute(muted); mute.Content = muted ? "Микрофон выкл." : "Микрофон вкл."; });
        camera = Ui.Button("Камера вкл.", () => { cameraOn = !cameraOn; connection?.Surface.Camera(cameraOn); camera.Content = cameraOn ? "Камера вкл." : "Камера выкл."; });
        if (publisher)
        {
            playstrip.Children.Add(mute);
            playstrip.Children.Add(camera);
        }
        DockPanel.SetDock(playstrip, Dock.Bottom);
        left.Children.Add(playstrip);
        videoStage = new Grid();
        video = new Border { Background = Ui.Brush("#101216"), CornerRadius = new(24), Child = videoStage };
        // The status card is given Connect as its callback, so a retry goes through the same
        // guards as the first attempt.
        connectionCard = new(() => Connect());
        videoStage.Children.Add(connectionCard);
        left.Children.Add(video);
        main.Children.Add(left);
        side = new DockPanel { Tag = "live-interactions" };
        Grid.SetColumn(side, 1);
        main.Children.Add(side);
        var viewersButton = Ui.Button("Зрители", () => _ = Viewers());
        var viewerRow = Ui.Row(viewersButton, counts);
        DockPanel.SetDock(viewerRow, Dock.Top);
        side.Children.Add(viewerRow);
        pinnedHost = new Border { Child = pin, Background = Ui.Card, CornerRadius = new(16), Padding = new(12), Margin = new(0, 0, 0, 12), Visibility = Visibility.Collapsed };
        DockPanel.SetDock(pinnedHost, Dock.Top);
        side.Children.Add(pinnedHost);
        var compose = new StackPanel();
        input.MaxLength = 1000;
        input.Margin = new(0, 6, 0, 6);
        // Return sends the comment instead of reaching the text box, because Handled is set before
        // Send starts.
        input.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; _ = Send(); } };
        send = Ui.Button("Отправить", () => _ = Send(), true);
        compose.Children.Add(input);
        compose.Children.Add(send);
        var reactions = new WrapPanel();
        // C# scopes the foreach variable per iteration, so each button captures its own emoji.
        foreach (var emoji in new[] { "❤️", "🔥", "👏", "😂", "👍", "🤝" }) reactions.Children.Add(Ui.Button(emoji, () => _ = React(emoji)));
        compose.Children.Add(reactions);
        commentsToggle = Ui.Button("Комментарии вкл.", () => _ = ToggleComments());
        if (publisher)
        {
            compose.Children.Add(commentsToggle);
            compose.Children.Add(Ui.Button("Открепить сообщение", () => _ = SetPin(null)));
        }
        DockPanel.SetDock(compose, Dock.Bottom);
        side.Children.Add(compose);
        scroll = Ui.Scroll(comments);
        side.Children.Add(scroll);
        timer.Tick += async (_, _) => await Poll();
        // The cancellation callback may run off the UI thread, so it marshals to the dispatcher.
        // It sets allowClose before Close so that the Closing handler does not hold a publisher
        // window open.
        retired = owner.Token.Register(() => Dispatcher.BeginInvoke(() => { allowClose = true; Close(); }));
        // Starts the poll timer and the connection without awaiting it, then runs one poll at once
        // instead of waiting for the first tick.
        Loaded += async (_, _) =>
        {
            timer.Start();
            if (connectOnLoad) _ = Connect();
            else ApplyConnectionPresentation(LivePresentation.Closed());
            await Poll();
        };
        // A publisher's close is cancelled and turned into Finish, which asks for confirmation and
        // closes again with allowClose set once the server call returns.
        Closing += (_, e) =>
        {
            if (publisher && !allowClose)
            {
                e.Cancel = true;
                if (!finishing) _ = Finish();
            }
        };
        // Setting closed first makes late callbacks and catch blocks bail out. The static
        // SystemEvents handler is unhooked, since a static event would otherwise keep referencing
        // this window.
        Closed += (_, _) =>
        {
            closed = true;
            presentation = LivePresentation.Closed();
            connectionCard.Apply(presentation);
            timer.Stop();
            CancelAttempt();
            lifetime.Cancel();
            lifetime.Dispose();
            retired.Dispose();
            SystemEvents.PowerModeChanged -= PowerChanged;
        };
        SystemEvents.PowerModeChanged += PowerChanged;
    }

    /// <summary>
    /// SystemEvents raises this off the UI thread. On suspend, the media connection is dropped on
    /// the dispatcher and a Suspended presentation is shown, and Connect has to run again to
    /// resume.
    /// </summary>
    private void PowerChanged(object sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            Dispatcher.BeginInvoke(() =>
            {
                if (closed || ended) return;
                CancelAttempt();
                ApplyConnectionPresentation(LivePresentation.Suspended());
            });
        }
    }

    /// <summary>
    /// Invalidates before disposing: the revision bump makes Valid and the catch in Connect ignore
    /// anything the old attempt still reports. Afterwards the stage holds only the status card.
    /// </summary>
    private void CancelAttempt()
    {
        connectionRevision++;
        var previous = connection;
        connection = null;
        // The attempt's source is only cancelled here; the finally block in Connect disposes it.
        attemptCancellation?.Cancel();
        if (previous is not null) previous.Dispose();
        videoStage.Children.Clear();
        videoStage.Children.Add(connectionCard);
    }

    internal void ApplyConnectionPresentation(LivePresentation value)
    {
        if (closed) return;
        // Once the session has ended, only the Ended presentation itself or a Closed one may be
        // shown. A late Connecting or Failure cannot revive the UI.
        if (ended && value.Phase is not (LivePhase.Closed or LivePhase.Ended)) return;
        presentation = value;
        connectionCard.Apply(value);
        if (connection is not null)
        {
            // The surface stays in the stage but is hidden unless connected, so the status card
            // shows instead.
            connection.Surface.Visibility = value.Phase is LivePhase.Connected ? Visibility.Visible : Visibility.Hidden;
        }
        status.Text = value.Phase is LivePhase.Connected ? value.Title : "";
        mute.IsEnabled = camera.IsEnabled = value.Phase is LivePhase.Connected;
        UpdateInteractions();
        // A Closed phase, or a failure whose CanRetry is false, lets a publisher leave without
        // finishing: the leave button becomes a plain close.
        if (value.Phase is LivePhase.Closed || value.Phase is LivePhase.Failed && !value.CanRetry)
        {
            allowClose = true;
            leave.Content = "Закрыть";
        }
        // Leaving Connected discards any pending play prompt, since it belonged to the media state
        // that is gone.
        if (value.Phase is not LivePhase.Connected)
        {
            playRequired = false;
            playPrompt.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Also gates the poll timer, so no metadata requests run while locked. The IsLoaded check
    /// keeps the timer from starting before Loaded.
    /// </summary>
    private void UpdateInteractions()
    {
        side.IsEnabled = !InteractionLocked;
        if (InteractionLocked) timer.Stop();
        else if (IsLoaded && !closed) timer.Start();
    }

    internal void ConnectionFailed(string message)
    {
        ApplyConnectionPresentation(LivePresentation.Failure(new ClientException(message), true));
    }

    /// <summary>
    /// Runs at most once. ended is set before the presentation changes, so only this Ended value
    /// and a later Closed can pass the guard in ApplyConnectionPresentation. Comments stay disabled
    /// from then on.
    /// </summary>
    private void EndSession()
    {
        if (ended || closed) return;
        ended = true;
        allowClose = true;
        CancelAttempt();
        ApplyConnectionPresentation(LivePresentation.Ended());
        timer.Stop();
        commentsEnabled = false;
        input.IsEnabled = send.IsEnabled = false;
    }

    /// <summary>
    /// Called after each await. Accounts.Check is given the lease, and a closed window becomes
    /// OperationCanceledException, which every caller's catch swallows.
    /// </summary>
    private void Check()
    {
        shell.Services.Accounts.Check(owner);
        if (closed) throw new OperationCanceledException();
    }

    /// <summary>
    /// Refuses to run while closed, ended, finishing or while the current presentation is busy.
    /// Each run cancels the previous attempt, captures the new revision, shows Connecting with
    /// whether an earlier attempt existed, fetches the broadcast, checks ownership for a publisher,
    /// then builds a LiveConnection and awaits Run.
    /// </summary>
    internal async Task Connect()
    {
        if (closed || ended || finishing || presentation.Busy) return;
        CancelAttempt();
        var revision = connectionRevision;
        var attempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        attemptCancellation = attempt;
        var token = attempt.Token;
        // Copy of the lease carrying this attempt's token, so cancelling just this attempt stops
        // its requests.
        var scoped = owner with { Token = token };
        ApplyConnectionPresentation(LivePresentation.Connecting(hasAttempt));
        hasAttempt = true;
        error.Text = "";
        try
        {
            // Used after the fetch and by the event handlers below, which can fire after a newer
            // attempt or the end of the session has superseded this one.
            bool Valid() => !closed && !ended && !finishing && revision == connectionRevision && !token.IsCancellationRequested;
            Check();
            var item = await service.Current(scoped, id);
            Check();
            if (!Valid()) return;
            // A publisher window must belong to the broadcast's author. Otherwise the 403 raised
            // here ends up as a failure presentation through the catch.
            if (publisher && Json.Text(item, "author_id") != owner.Owner) throw new ApiException(403, "live-owner", "Нет доступа к управлению эфиром.");
            titleBlock.Text = Json.Text(item, "title");
            authorBlock.Text = Json.Text(item, "display_name");
            Title = titleBlock.Text + " — CaltaTor";
            var state = Json.Text(item, "state");
            // A broadcast already ended or cancelled on the server ends the session without
            // opening media.
            if (state is "ended" or "cancelled") { EndSession(); return; }
            var live = new LiveConnection(shell.Services.Api, shell.Services.Accounts, scoped, id, publisher);
            connection = live;
            // Index 0 puts the surface beneath the status card in the Grid. It stays hidden until
            // a Connected presentation arrives.
            videoStage.Children.Insert(0, live.Surface);
            live.Surface.Visibility = Visibility.Hidden;
            muted = false;
            cameraOn = true;
            mute.Content = "Микрофон вкл.";
            camera.Content = "Камера вкл.";
            // ReferenceEquals also rejects events from a connection that CancelAttempt has already
            // replaced.
            void Changed(LivePresentation value)
            {
                if (Valid() && ReferenceEquals(connection, live)) ApplyConnectionPresentation(value);
            }
            void NeedsPlay()
            {
                if (Valid() && ReferenceEquals(connection, live) && presentation.Phase is LivePhase.Connected)
                {
                    playRequired = true;
                    status.Text = "Нажмите, чтобы включить звук эфира.";
                    playPrompt.IsEnabled = true;
                    playPrompt.Visibility = Visibility.Visible;
                }
            }
            live.Changed += Changed;
            live.Surface.PlayRequired += NeedsPlay;
            await live.Run();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (!closed && !ended && !finishing && revision == connectionRevision && !token.IsCancellationRequested)
            {
                // The failure is built with whether any network interface is currently available.
                ApplyConnectionPresentation(LivePresentation.Failure(exception, NetworkInterface.GetIsNetworkAvailable()));
            }
        }
        finally
        {
            // Clears the field only if no newer attempt has already stored its own source there.
            if (ReferenceEquals(attemptCancellation, attempt)) attemptCancellation = null;
            attempt.Dispose();
        }
    }

    /// <summary>
    /// Reads metadata first, updating counts and detecting the end of the session, then the
    /// comments after the last seen sequence, appending a card for each. Comment cards get a pin
    /// menu in publisher windows.
    /// </summary>
    private async Task Poll()
    {
        // The zero-timeout wait never blocks behind UpdateControls; a skipped poll is retried on
        // the next tick. The early return happens before the try, so nothing is released that was
        // not taken.
        if (polling || closed || ended || !await metadataGate.WaitAsync(0)) return;
        polling = true;
        var receivedItem = false;
        try
        {
            var item = await service.Current(owner with { Token = lifetime.Token }, id);
            Check();
            receivedItem = true;
            counts.Text = $"{Json.Number(item, "viewer_count")} · ♥ {Json.Number(item, "reaction_count")}";
            var state = Json.Text(item, "state");
            if (state is "ended" or "cancelled") { EndSession(); return; }
            var page = await service.Comments(owner, id, after);
            Check();
            if (ended || finishing) return;
            ApplyControls(page);
            // Measured before adding cards: the view follows new comments only if the user was
            // within 24 pixels of the bottom.
            var bottom = scroll.VerticalOffset >= scroll.ScrollableHeight - 24;
            foreach (var row in page["items"]!.AsArray())
            {
                var comment = row!;
                var stack = Ui.Stack(Ui.Label(Json.Text(comment, "display_name"), 13, Ui.Accent, true), Ui.Label(Json.Text(comment, "text"), 14, null, false));
                if (publisher)
                {
                    var menu = new ContextMenu();
                    var pinItem = new MenuItem { Header = "Закрепить сообщение" };
                    pinItem.Click += (_, _) => _ = SetPin(Json.Text(comment, "id"));
                    menu.Items.Add(pinItem);
                    stack.ContextMenu = menu;
                }
                comments.Children.Add(Ui.Box(stack, Ui.Card, 12, 16));
                // Advances with each row, so after the loop it holds the sequence of the last
                // comment received.
                after = comment["sequence"]!.GetValue<long>();
            }
            while (comments.Children.Count > 160) comments.Children.RemoveAt(0);
            if (bottom) scroll.ScrollToEnd();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (!closed)
            {
                // An authorization or missing-resource status before the metadata arrived means
                // the broadcast is unavailable: the connection is dropped and polling stops.
                // Errors after that point, such as on the comment fetch, only show a message.
                if (!receivedItem && exception is ApiException { Status: 401 or 403 or 404 or 410 })
                {
                    CancelAttempt();
                    ApplyConnectionPresentation(LivePresentation.Failure(exception, true));
                    timer.Stop();
                    return;
                }
                error.Text = LivePresentation.Failure(exception, true).Detail;
            }
        }
        finally
        {
            polling = false;
            metadataGate.Release();
        }
    }

    /// <summary>
    /// The busy flag and the disabled controls keep a second send from starting while one is in
    /// flight.
    /// </summary>
    private async Task Send()
    {
        if (posting || !commentsEnabled || closed || InteractionLocked || string.IsNullOrWhiteSpace(input.Text)) return;
        posting = true;
        send.IsEnabled = false;
        input.IsEnabled = false;
        try
        {
            // On a first try the text and a fresh request id are frozen. After a failure both are
            // reused, so the retry sends exactly what failed under the same id.
            if (pendingText is null)
            {
                pendingText = input.Text;
                commentRequest = Guid.NewGuid().ToString();
            }
            await service.Comment(owner, id, commentRequest, pendingText);
            Check();
            pendingText = null;
            input.Text = "";
            error.Text = "";
            // Refreshes the feed so the new comment appears. Poll may skip if the gate is already
            // held.
            await Poll();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (!closed)
            {
                error.Text = Ui.Error(exception);
                send.Content = "Повторить отправку";
            }
        }
        finally
        {
            posting = false;
            send.IsEnabled = commentsEnabled;
            // The input stays disabled while failed text is pending, so the retry button resends
            // the frozen text.
            input.IsEnabled = commentsEnabled && pendingText is null;
            if (pendingText is null) send.Content = "Отправить";
        }
    }

    private async Task React(string emoji)
    {
        if (closed || InteractionLocked) return;
        try
        {
            // Each reaction gets its own fresh request id.
            await service.React(owner, id, Guid.NewGuid().ToString(), emoji);
            Check();
            await Poll();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (!closed) error.Text = Ui.Error(exception);
        }
    }

    /// <summary>
    /// Applies the comments flag and the pinned comment from a comments page, but only while
    /// interactions are unlocked.
    /// </summary>
    private void ApplyControls(JsonObject page)
    {
        if (closed || InteractionLocked) return;
        commentsEnabled = Json.Flag(page, "comments_enabled");
        input.IsEnabled = commentsEnabled && !posting && pendingText is null;
        send.IsEnabled = commentsEnabled && !posting;
        commentsToggle.Content = commentsEnabled ? "Комментарии вкл." : "Комментарии выкл.";
        var pinned = page["pinned_comment"];
        pinnedId = pinned is null ? null : Json.Text(pinned, "id");
        pinnedHost.Visibility = pinned is null ? Visibility.Collapsed : Visibility.Visible;
        pin.Text = pinned is null ? "" : "📌 " + Json.Text(pinned, "display_name") + "\n" + Json.Text(pinned, "text");
    }

    /// <summary>
    /// The controls call sends both settings at once, so each wrapper passes only the setting it
    /// changes. SetPin(null) unpins.
    /// </summary>
    private Task ToggleComments() => UpdateControls(!commentsEnabled, null, false);

    private Task SetPin(string? comment) => UpdateControls(null, comment, true);

    private async Task UpdateControls(bool? desired, string? comment, bool changePin)
    {
        if (controlsBusy || closed || InteractionLocked) return;
        controlsBusy = true;
        commentsToggle.IsEnabled = false;
        var locked = false;
        try
        {
            // Waits for any running poll to finish so that both comment reads below see a
            // consistent state. A cancelled owner token ends the wait with an exception.
            await metadataGate.WaitAsync(owner.Token);
            locked = true;
            Check();
            var page = await service.Comments(owner, id);
            Check();
            if (InteractionLocked) return;
            // Both values are always sent. For example, toggling comments off while comment c1 is
            // pinned sends false with c1, and SetPin("c2") sends the current flag with c2.
            await service.Controls(owner, id,
                desired ?? Json.Flag(page, "comments_enabled"),
                changePin ? comment : page["pinned_comment"] is { } existing ? Json.Text(existing, "id") : null);
            Check();
            var refreshed = await service.Comments(owner, id);
            Check();
            ApplyControls(refreshed);
            error.Text = "";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!closed) error.Text = Ui.Error(exception); }
        finally
        {
            // locked only becomes true after the wait succeeded, so a cancelled wait never
            // releases a slot it did not take.
            if (locked) metadataGate.Release();
            controlsBusy = false;
            commentsToggle.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the viewer list in a modal dialog owned by this window. The note appears when the
    /// reported count exceeds 50.
    /// </summary>
    private async Task Viewers()
    {
        if (closed || InteractionLocked) return;
        try
        {
            var page = await service.Viewers(owner, id);
            Check();
            if (InteractionLocked) return;
            var stack = new StackPanel { Margin = new Thickness(20) };
            stack.Children.Add(Ui.Label($"Зрители · {Json.Number(page, "count")}", 24, Ui.Text, true));
            foreach (var row in page["items"]!.AsArray()!) stack.Children.Add(Ui.Box(Ui.Label(Json.Text(row, "display_name"), 16, null, false), Ui.Card, 14, 24));
            if (Json.Number(page, "count") > 50) stack.Children.Add(Ui.Label("Показаны первые 50 зрителей", 13, Ui.Muted, false));
            var window = new Window { Owner = this, Title = "Зрители — CaltaTor", Width = 400, Height = 520, Background = Ui.Background, Content = Ui.Scroll(stack), WindowStartupLocation = WindowStartupLocation.CenterOwner };
            window.ShowDialog();
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { if (!closed) error.Text = Ui.Error(exception); }
    }

    /// <summary>
    /// Marks finishing and drops the media connection before the server call. It returns false if
    /// finishing is already under way or the window is closed.
    /// </summary>
    internal bool BeginFinish()
    {
        if (finishing || closed) return false;
        finishing = true;
        CancelAttempt();
        ApplyConnectionPresentation(LivePresentation.Finishing());
        return true;
    }

    /// <summary>
    /// Asks for confirmation, then calls Finish on the server and closes on success. A cancellation
    /// also closes the window, while any other failure shows a failure presentation and leaves the
    /// window open so the publisher can try again.
    /// </summary>
    private async Task Finish()
    {
        if (finishing) return;
        if (MessageBox.Show(this, "Завершить эфир для всех зрителей?", "Завершение эфира", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        if (!BeginFinish()) return;
        try
        {
            await service.Finish(owner, id);
            Check();
            allowClose = true;
            Close();
        }
        catch (OperationCanceledException) { allowClose = true; Close(); }
        catch (Exception exception)
        {
            if (!closed) ApplyConnectionPresentation(LivePresentation.Failure(exception, true));
        }
        finally
        {
            // Clearing finishing lets InteractionLocked be recomputed, so after a failure the side
            // panel follows the failure presentation.
            finishing = false;
            if (!closed) UpdateInteractions();
        }
    }
}
