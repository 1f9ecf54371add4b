/*
 * Builds and runs the three-column chat screen: conversation list, open conversation with its
 * floating header and composer, and a history search column. The constructor creates every control
 * and wires input, scrolling, timers and shell events. A three-second timer drives Tick, which
 * calls Refresh for the newest history page, refreshes peer and reactions every fifth tick and
 * reloads the list every tenth. Sends, voice clips and attachments are staged in an outbox and
 * sent by SendPending, which then forces a Refresh. Async work captures the chat and
 * historyRevision and drops its result when IsCurrent rejects them.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

/// <summary>
/// The chat screen's construction, lifetime, rendering, composer, recording and message actions.
/// Three columns: the conversation list, the open conversation and the history search panel.
/// </summary>
public sealed partial class ChatView {
    /// <summary>Slot under the dialog header where the shell hosts its audio mini-player.</summary>
    internal Border AudioHost { get; } = new();
    /// <summary>
    /// Shortcut to the shell's service set; every service call below goes through it together with
    /// the captured lease.
    /// </summary>
    private ShellServices S => shell.Services;
    /// <summary>The chat actions menu of the header; a conversation reload closes it because its entries may be stale.</summary>
    private readonly ContextMenu chatActions = new();
    /// <summary>
    /// Kept as a field so UpdateComposerAction can disable it while editing or recording, and so
    /// attachment and emoji menus can anchor to it.
    /// </summary>
    private readonly Button attachButton;
    private bool handled;
    private string selfId => lease.Owner;
    private bool listVisible => IsVisible;
    /// <summary>
    /// Stays collapsed until ShowUnsent finds outbox or voice-once entries for the open chat;
    /// ShowUnsent replaces its child on each call.
    /// </summary>
    private readonly Border unsentNotice = new() { Visibility = Visibility.Collapsed, Margin = new(14, 0, 14, 6) };

    /// <summary>
    /// Builds the whole tree in a fixed order. Handlers that reference fields created later, such
    /// as scroll or composer, only run after construction ends, so the order of creation matters
    /// only for direct calls made here.
    /// </summary>
    public ChatView(Shell shell) {
        this.shell = shell;
        // The lease is captured once. Every request in this view derives from it, either as is or
        // with its token swapped for the chat lifetime token via a with-expression.
        lease = shell.Services.Accounts.Capture();
        mediaStore = new MediaStore(S.Api, S.Accounts, lease);
        filter = "all";
        sending = []; reactionWrites = []; errors = []; onceSending = []; onceErrors = [];
        // Interval for the background poll; Tick uses multiples of it, so 5 ticks are about 15
        // seconds and 10 ticks about 30 seconds.
        timer = new() { Interval = TimeSpan.FromSeconds(3) };
        realtimeDebounce = new() { Interval = TimeSpan.FromMilliseconds(250) };
        recordTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
        // How long the primary button must be held before a recording starts; a shorter press
        // stays an ordinary click.
        holdTimer = new() { Interval = TimeSpan.FromMilliseconds(350) };
        ColumnDefinitions.Add(new() { Width = new(320) });
        ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        // The search column starts with zero width; searchHost is placed in it further down.
        ColumnDefinitions.Add(new() { Width = new(0) });

        // Conversation list: title with the bell and the new-chat action, search, filters.
        list = new(); listTitle = Ui.Label("Чаты", 22, Ui.Text, true); listTitle.VerticalAlignment = VerticalAlignment.Center;
        search = Ui.Input("Поиск чатов");
        notificationButton = Ui.Icon("bell", "Уведомления", () => shell.Navigate("notifications"));
        notificationDot = new() { Width = 9, Height = 9, CornerRadius = new(4.5), Background = Ui.Accent, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new(0, 6, 6, 0), IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        var bell = new Grid { Children = { notificationButton, notificationDot } };
        var compose = Ui.Icon("edit", "Новый чат", NewChat);
        var head = new DockPanel { Margin = new(0, 0, 0, 10) };
        DockPanel.SetDock(compose, Dock.Right); DockPanel.SetDock(bell, Dock.Right);
        head.Children.Add(compose); head.Children.Add(bell); head.Children.Add(listTitle);
        filterButtons = [];
        var filters = new WrapPanel { Margin = new(0, 8, 0, 8) };
        // Each filter button either replaces the type filter or, for the archive entry, flips the
        // separate archived flag. Because archived is a separate flag, choosing a type while the
        // archive is shown lists only archived chats of that type.
        foreach (var (key, label) in new[] { ("all", "Все"), ("unread", "Непрочитанные"), ("direct", "Личные"), ("group", "Группы"), ("channel", "Каналы"), ("archived", "Архив") }) {
            var button = Ui.Button(label, () => { if (key == "archived") archived = !archived; else filter = key; RenderInbox(); }, false);
            button.MinHeight = 32; button.Padding = new(10, 3, 10, 3); button.Margin = new(0, 0, 6, 6); button.FontSize = 12;
            filterButtons[key] = button; filters.Children.Add(button);
        }
        // Every keystroke re-renders the list; RenderInbox returns early when the visible rows are
        // unchanged, so typing that matches the same chats rebuilds nothing.
        search.TextChanged += (_, _) => RenderInbox();
        var inboxTop = new StackPanel { Children = { head, search, filters } };
        var inboxPanel = new DockPanel { Margin = new(12, 12, 6, 12) };
        DockPanel.SetDock(inboxTop, Dock.Top);
        inboxPanel.Children.Add(inboxTop); inboxPanel.Children.Add(Ui.Scroll(list));
        var inboxColumn = new Border { Background = Ui.Panel, Child = inboxPanel };
        Children.Add(inboxColumn);

        // Dialog header: title and status, avatar, history search and the chat actions menu.
        title = Ui.LineLabel("", 16, Ui.Text); title.FontWeight = FontWeights.SemiBold;
        subtitle = Ui.LineLabel("", 11, Ui.Muted);
        headerAvatar = new() { Width = 36, Height = 36, CornerRadius = new(18), ClipToBounds = true };
        // The menu is rebuilt on every open, so its toggle headers reflect the chat's current
        // flags rather than those of an earlier open.
        moreButton = Ui.Icon("more", "Действия с чатом", () => { if (current is null) return; RenderToolbar(); chatActions.PlacementTarget = moreButton; chatActions.IsOpen = true; });
        var historyButton = Ui.Icon("search", "Поиск в переписке", () => OpenHistory());
        var headerRow = new DockPanel();
        DockPanel.SetDock(moreButton, Dock.Right); DockPanel.SetDock(historyButton, Dock.Right); DockPanel.SetDock(headerAvatar, Dock.Right);
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { title, subtitle } };
        headerRow.Children.Add(moreButton); headerRow.Children.Add(historyButton); headerRow.Children.Add(headerAvatar); headerRow.Children.Add(titles);
        chatHeader = new() { Tag = "dialog-header", Background = Ui.GlassFill(), BorderBrush = Ui.GlassEdge, BorderThickness = new(1), CornerRadius = new(26),
            Padding = new(10, 7, 10, 7), Child = headerRow, Visibility = Visibility.Collapsed };
        historyNotice = new() { Visibility = Visibility.Collapsed };
        reactionNotice = new() { Visibility = Visibility.Collapsed, Margin = new(14, 0, 14, 6) };

        // Messages.
        messages = new() { Margin = new(18, 0, 18, 0) };
        scroll = new() { Content = messages, Tag = "chat-messages-scroll", VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        // userScrollPending is set only by user input: an upward wheel turn (positive Delta), a
        // mouse press, or PageUp, Up or Home. Programmatic scrolls never set it, so they cannot
        // start an older-page load.
        scroll.PreviewMouseWheel += (_, e) => { if (e.Delta > 0) userScrollPending = true; };
        scroll.PreviewMouseLeftButtonDown += (_, _) => userScrollPending = true;
        scroll.PreviewKeyDown += (_, e) => { if (e.Key is Key.PageUp or Key.Up or Key.Home) userScrollPending = true; };
        // Scroll events fired while a render restores its anchor are ignored, so the restore
        // neither triggers paging nor a viewport observation of a half-finished position.
        scroll.ScrollChanged += (_, e) => {
            if (restoringScroll) return;
            // Within 120 pixels of the top after a user gesture, one older page is requested; the
            // flag is cleared first, so one gesture causes at most one LoadOlder call.
            if (userScrollPending && olderAvailable && scroll.VerticalOffset < 120) { userScrollPending = false; _ = LoadOlder(); }
            // Only real movement or a viewport resize reports what is visible; extent-only changes
            // are skipped.
            if (e.VerticalChange != 0 || e.ViewportHeightChange != 0) ObserveViewport();
        };

        // Composer: reply line, attach action, text, primary action and the recording strip.
        replyLabel = Ui.LineLabel("", 12, Ui.Accent); replyLabel.VerticalAlignment = VerticalAlignment.Center;
        cancelEditButton = new();
        AutomationProperties.SetName(cancelEditButton, "Отменить редактирование");
        var replyRow = new DockPanel { Margin = new(12, 0, 12, 4) };
        DockPanel.SetDock(cancelEditButton, Dock.Right);
        replyRow.Children.Add(cancelEditButton); replyRow.Children.Add(replyLabel);
        // The composer is created before the record strip because both share one grid cell below,
        // where the strip covers the text box while recording.
        composer = Ui.Input("Сообщение", "", true);
        composer.MinHeight = 42; composer.MaxHeight = 180; composer.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        composer.BorderThickness = new(0); composer.Background = Brushes.Transparent;
        attachButton = Ui.Icon("attach", "Прикрепить фото, видео или файл", ShowAttachMenu);
        // The button's action routes through shell.Run, so exceptions from Primary go to the
        // shell's handler instead of escaping the click.
        primaryAction = Ui.Button("Записать голосовое сообщение", () => shell.Run(Primary), true);
        primaryAction.Padding = new(0);
        recordingLabel = Ui.LineLabel("", 13, Ui.Accent); recordingLabel.FontWeight = FontWeights.SemiBold;
        recordTime = Ui.Label("0:00", 13, Ui.Text, true);
        recordHint = Ui.LineLabel("Нажмите «Отправить запись» или отмените её", 12, Ui.Muted);
        recordDot = new() { Width = 10, Height = 10, CornerRadius = new(5), Background = Ui.Brush("#E5484D"), Margin = new(4, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        recordWave = new() { Rows = 1, Columns = 24, Height = 22, Margin = new(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        // Gives the idle wave a fixed pattern. The expression is 4 + ((i * 7) % 17); for example
        // bar 3 is 4 + 21 % 17 = 8 pixels and bar 5 is 4 + 35 % 17 = 5 pixels.
        for (int i = 0; i < 24; i++) recordWave.Children.Add(new Border { Width = 3, Height = 4 + i * 7 % 17, CornerRadius = new(1.5), Background = Ui.Accent, VerticalAlignment = VerticalAlignment.Center });
        recordPreview = new() { Width = 0, Height = 0, ClipToBounds = true };
        // Pausing toggles the surface and swaps the icon and accessible name, so a paused
        // recording shows the microphone as its resume action.
        pauseVoice = Ui.Icon("pause", "Приостановить запись", () => {
            // A press with no running capture does nothing.
            if (capture is not { } surface) return;
            surface.Paused = !surface.Paused;
            pauseVoice.Content = Ui.Symbol(surface.Paused ? "mic" : "pause");
            AutomationProperties.SetName(pauseVoice, surface.Paused ? "Продолжить запись" : "Приостановить запись");
        });
        var discard = Ui.Icon("delete", "Отменить запись", CancelVoice);
        var recordRow = new DockPanel { VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(discard, Dock.Right); DockPanel.SetDock(pauseVoice, Dock.Right);
        recordRow.Children.Add(discard); recordRow.Children.Add(pauseVoice);
        // Dot, time, preview and wave dock to the left in that order; the label stack added last
        // fills the remaining width.
        foreach (var part in new FrameworkElement[] { recordDot, recordTime, recordPreview, recordWave }) { DockPanel.SetDock(part, Dock.Left); recordRow.Children.Add(part); }
        recordRow.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { recordingLabel, recordHint } });
        recordHost = new() { Visibility = Visibility.Collapsed, Children = { recordRow } };
        // normalComposer is the text box that StartVoice hides and CancelVoice shows again.
        normalComposer = composer;
        var input = new Grid { Children = { composer, recordHost } };
        var inputRow = new DockPanel();
        DockPanel.SetDock(attachButton, Dock.Left); DockPanel.SetDock(primaryAction, Dock.Right);
        attachButton.VerticalAlignment = primaryAction.VerticalAlignment = VerticalAlignment.Bottom;
        inputRow.Children.Add(attachButton); inputRow.Children.Add(primaryAction); inputRow.Children.Add(input);
        composerHost = new() { Child = new StackPanel { Children = { replyRow, Ui.Glass(inputRow, 6, 24) } }, Visibility = Visibility.Collapsed };
        // composerRevision rises on every change; Primary passes it to EditMessage with
        // editIntentVersion, which lets the edit path tell whether the text moved on since the
        // edit began.
        composer.TextChanged += (_, _) => {
            ++composerRevision;
            // While editing, the composer holds the edited text, so the ordinary draft is left alone.
            if (editing is null && current is not null && !loading) S.Chats.Draft(lease, current.Id, composer.Text);
            UpdateComposerAction(); PublishTyping();
        };
        composer.PreviewKeyDown += (_, e) => {
            // Escape drops a reply when no edit is open (ConfigureEditing handles the edit case).
            if (e.Key == Key.Escape && editing is null && !string.IsNullOrEmpty(reply)) { e.Handled = true; reply = ""; replyLabel.Text = ""; return; }
            // Return with any modifier is left to the text box, so only a bare Return acts.
            if (e.Key != Key.Return || Keyboard.Modifiers != ModifierKeys.None) return;
            e.Handled = true;
            // A bare Return on an empty composer is swallowed and does nothing, so the keyboard
            // never starts a voice recording.
            if (editing is not null || !string.IsNullOrWhiteSpace(composer.Text)) shell.Run(Primary);
        };
        // Losing focus reports the typing state again, as a text change does.
        composer.LostKeyboardFocus += (_, _) => PublishTyping();

        // Chat column: the floating header and composer over the full-height message scroll.
        var main = new Grid();
        Grid.SetColumn(main, 1);
        var bars = new DockPanel();
        // Top bars stack in this order: header, audio player slot, history notice, reaction
        // notice, unsent notice. The composer docks at the bottom and the scroll, added last,
        // fills the rest.
        foreach (var bar in new FrameworkElement[] { chatHeader, AudioHost, historyNotice, reactionNotice, unsentNotice }) { DockPanel.SetDock(bar, Dock.Top); bars.Children.Add(bar); }
        DockPanel.SetDock(composerHost, Dock.Bottom);
        bars.Children.Add(composerHost); bars.Children.Add(scroll);
        // The welcome panel sits in the same grid cell as the bars and shows when no chat is open.
        welcome = new StackPanel {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 420,
            Children = { Ui.Symbol("chat", 56, Ui.Accent), Ui.Label("Всё важное — в одном месте.", 24, Ui.Text, true),
                Ui.Label("Выберите чат слева или начните новый разговор.", 14, Ui.Muted), Ui.Button("Новый чат", NewChat, true) }
        };
        // Gives every welcome child the same bottom gap and centres it.
        foreach (var child in ((StackPanel)welcome).Children.OfType<FrameworkElement>()) { child.Margin = new(0, 0, 0, 12); child.HorizontalAlignment = HorizontalAlignment.Center; }
        // The drop overlay does not take hit tests, so drag events still reach the grid beneath
        // it.
        var overlay = new Border {
            Visibility = Visibility.Collapsed, IsHitTestVisible = false, Margin = new(14), CornerRadius = new(24), BorderThickness = new(2),
            BorderBrush = Ui.Accent, Background = Ui.GlassFill(), RenderTransform = new ScaleTransform(1, 1), RenderTransformOrigin = new(.5, .5),
            Child = Ui.Label("Отпустите файлы, чтобы прикрепить их", 18, Ui.Text, true)
        };
        ((TextBlock)overlay.Child).HorizontalAlignment = HorizontalAlignment.Center; ((TextBlock)overlay.Child).VerticalAlignment = VerticalAlignment.Center;
        // Z-index 4 puts the overlay over the bars; the search host further down uses 5 to sit
        // above it.
        Panel.SetZIndex(overlay, 4);
        main.Children.Add(bars); main.Children.Add(welcome); main.Children.Add(overlay);
        Children.Add(main);
        // Called after bars, welcome and overlay are children of main, so the floating layout can
        // work with the finished column.
        InstallFloatingBars(main, bars);
        var drop = new DropOverlay { overlay = overlay, view = this };
        main.AllowDrop = true;
        // DragEnter and DragOver share one handler, so entering and moving over the column are
        // handled alike.
        main.DragEnter += drop.DragOver; main.DragOver += drop.DragOver; main.DragLeave += drop.DragLeave; main.Drop += drop.Drop; Unloaded += drop.Unloaded;

        searchHost = new() { Visibility = Visibility.Collapsed };
        Grid.SetColumn(searchHost, 2); Panel.SetZIndex(searchHost, 5);
        Children.Add(searchHost);
        // The same menu object is rebuilt by RenderToolbar and opened from moreButton's click.
        moreButton.ContextMenu = chatActions;

        // These sections must be configured before UpdateComposerAction reads the edit and
        // recording state they own.
        ConfigureEditing(); ConfigureReactions(); ConfigureRealtime(); ConfigureHistoryNotice();
        UpdateComposerAction();
        // Tick catches its own exceptions, so the async handler never throws into the dispatcher.
        timer.Tick += async (_, _) => await Tick();
        // Every 250 ms while recording: the clock is updated and the wave scrolls left by one bar.
        recordTimer.Tick += (_, _) => {
            if (capture is not { } surface) return;
            recordTime.Text = MediaViewer.Clock(surface.Elapsed.TotalSeconds);
            // The strip scrolls the latest input level in from the right.
            for (int i = 0; i < recordWave.Children.Count - 1; i++) ((Border)recordWave.Children[i]).Height = ((Border)recordWave.Children[i + 1]).Height;
            ((Border)recordWave.Children[^1]).Height = 4 + 18 * surface.Level;
        };
        // Holding the microphone records: release over the button sends (its click), dragging up
        // locks the recording for hands-free use and dragging left discards it.
        primaryAction.PreviewMouseLeftButtonDown += (_, e) => {
            // A hold starts only when the button would record: no capture, no edit, an open chat
            // and an empty composer.
            if (capture is null && editing is null && current is not null && string.IsNullOrWhiteSpace(composer.Text)) { recordOrigin = e.GetPosition(this); holdTimer.Start(); }
        };
        // Releasing before 350 ms stops the hold timer, so the press stays a click and goes to
        // Primary.
        primaryAction.PreviewMouseLeftButtonUp += (_, _) => holdTimer.Stop();
        // When the hold completes, releaseCapture marks this recording as hold-driven, which
        // enables the drag gestures below; a capture that started meanwhile is left alone.
        holdTimer.Tick += (_, _) => { holdTimer.Stop(); if (capture is null) { releaseCapture = true; shell.Run(() => StartVoice(false)); } };
        primaryAction.PreviewMouseMove += (_, e) => {
            // Gestures only apply to a hold-started recording while the left button is still down.
            if (!releaseCapture || capture is null || e.LeftButton != MouseButtonState.Pressed) return;
            switch (gesture.Track(recordOrigin, e.GetPosition(this))) {
                // Locking clears releaseCapture, so further movement no longer tracks gestures and
                // the recording continues until sent or discarded.
                case RecordingGesture.Outcome.Lock: releaseCapture = false; recordHint.Text = "Запись закреплена · нажмите «Отправить запись»"; break;
                case RecordingGesture.Outcome.Cancel: CancelVoice(); break;
            }
        };
        // Narrow windows shrink the list column: under 1000 pixels wide it is 260 pixels,
        // otherwise 320.
        SizeChanged += (_, _) => { ColumnDefinitions[0].Width = new(ActualWidth < 1000 ? 260 : 320); LayoutSearch(); };
        IsVisibleChanged += (_, _) => {
            // Becoming visible refreshes the chat subtitle and reports the visible messages;
            // becoming hidden calls PublishTyping, as losing composer focus does.
            active = IsVisible;
            if (active) { UpdateChatSubtitle(); ObserveViewport(); } else PublishTyping();
        };
        // Loaded can fire more than once; the IsEnabled guard keeps the poll and the first list
        // load from starting twice, and the disposed guard keeps them from starting after Dispose.
        Loaded += (_, _) => { if (!timer.IsEnabled && !disposed) { timer.Start(); shell.Run(LoadInbox); } };
        shell.Activated += ShellActivated;
        shell.Notifications.Changed += UpdateBell;
        UpdateBell();
    }

    /// <summary>
    /// Runs only once. The draft is saved first, while current still names the open chat; a
    /// cancelled save is ignored so the rest of the teardown still runs.
    /// </summary>
    public void Dispose() {
        if (disposed) return;
        try { if (current is not null && !loading) SaveCurrentDraft(); } catch (OperationCanceledException) { }
        // These teardown steps run before disposed is set.
        CancelVoice(); StopRealtime(); AbandonEditor(); CloseHistory();
        disposed = true;
        // Cancelling the chat lifetime ends requests that carry its token; clearing the field
        // makes later null-conditional uses fall back to the lease token.
        chatLifetime?.Cancel(); chatLifetime?.Dispose(); chatLifetime = null;
        timer.Stop(); recordTimer.Stop(); holdTimer.Stop();
        // Unsubscribing from shell events stops the shell from calling back into a disposed view.
        shell.Activated -= ShellActivated;
        shell.Notifications.Changed -= UpdateBell;
        mediaStore.Dispose();
    }

    private void ShellActivated(object? sender, EventArgs e) => ObserveViewport();

    /// <summary>Opens a conversation by id, loading the conversation list first when it lacks it.</summary>
    internal async Task Open(string conversationId) {
        // The id is normalised through Json.Id before comparing with list rows.
        string id = Json.Id(conversationId);
        // The list is reloaded at most once; if the chat is still absent, a ClientException
        // reaches the caller.
        if (!inbox.Any(c => c.Id == id)) await LoadInbox();
        await OpenChat(inbox.FirstOrDefault(c => c.Id == id) ?? throw new ClientException("Чат недоступен."));
    }

    /// <summary>
    /// Opening a chat, or reopening the current one, always shows its latest page, and offers the
    /// chat's messages still waiting in the outbox for sending.
    /// </summary>
    internal async Task OpenChat(Conversation chat) {
        // The chat loads first, so ShowUnsent sees it as current; ShowUnsent returns without
        // effect for any other chat.
        await LoadInitialChat(chat);
        ShowUnsent(chat);
    }

    private async Task LoadInbox() {
        // The account check runs after the await, before anything is applied, and the result is
        // dropped if the view was disposed meanwhile.
        var loaded = await S.Chats.Load(lease);
        S.Accounts.Check(lease);
        if (disposed) return;
        inbox = loaded;
        // The open chat takes its fresh row, so preferences and names stay current.
        if (current is not null && inbox.FirstOrDefault(c => c.Id == current.Id) is { } fresh) { current = fresh; title.Text = fresh.Name; }
        RenderInbox();
    }

    private async Task Tick() {
        // Skips polling once disposed or once the lease is cancelled.
        if (disposed || lease.Token.IsCancellationRequested) return;
        // The counter chooses the slower work. Tick 5: refresh, peer and reactions. Tick 10: all
        // of those plus the list. Tick 7: only the refresh and viewport report.
        tick++;
        try {
            await Refresh(false);
            if (current is not null && tick % 5 == 0) {
                // Peer and reaction refreshes are started without awaiting; they get the current
                // revision and the chat token, or the lease token if no chat lifetime exists.
                RefreshPeer(current, historyRevision, chatLifetime?.Token ?? lease.Token);
                RefreshReactions(current, historyRevision, chatLifetime?.Token ?? lease.Token);
            }
            if (tick % 10 == 0) await LoadInbox();
            ObserveViewport();
        } catch (Exception) { /* The next tick retries; a failed background poll is not an error the user acted on. */ }
    }

    private void UpdateBell() {
        // The dot and the accessible name follow the shell's unread count; the tooltip repeats the
        // accessible name.
        int unread = shell.Notifications.Unread;
        AutomationProperties.SetName(notificationButton, unread > 0 ? $"Уведомления · непрочитанных: {unread}" : "Уведомления");
        notificationButton.ToolTip = AutomationProperties.GetName(notificationButton);
        notificationDot.Visibility = unread > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---------------------------------------------------------------- conversation list and header

    private static int Unread(Conversation chat) => (int)Json.Number(chat.Data, "unread_count");
    /// <summary>
    /// Sort time for the list: last_message's created_at, else the chat's updated_at; text that
    /// does not parse gives MinValue, which places the chat last.
    /// </summary>
    private static DateTimeOffset Activity(Conversation chat) =>
        DateTimeOffset.TryParse(Json.Text(chat.Data["last_message"], "created_at", Json.Text(chat.Data, "updated_at", "")), out var time) ? time : DateTimeOffset.MinValue;
    /// <summary>
    /// An empty string when the chat has no last_message object.
    /// </summary>
    private static string LastPreview(Conversation chat) => chat.Data["last_message"] is JsonObject last ? Preview(new Message(last)) : "";

    private void RenderInbox() {
        // Filters compose: archive state, then type or unread filter, then a case-insensitive name
        // match in the current culture. Pinned chats come first, each group newest activity first.
        string query = search.Text.Trim();
        var shown = inbox.Where(c => Json.Flag(c.Data, "archived") == archived)
            .Where(c => filter switch { "unread" => Unread(c) > 0, "direct" => c.Type == "direct", "group" => c.Type == "group", "channel" => c.Type == "channel", _ => true })
            .Where(c => query.Length == 0 || c.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase))
            .OrderByDescending(c => Json.Flag(c.Data, "pinned")).ThenByDescending(Activity).ToList();
        listTitle.Text = archived ? "Архив" : "Чаты";
        // Filter buttons are recoloured on every call, even when the rows themselves are
        // unchanged.
        foreach (var (key, button) in filterButtons) {
            bool selected = key == "archived" ? archived : key == filter;
            button.Background = selected ? Ui.Accent : Ui.Card;
            button.Foreground = selected ? DesktopTheme.Current.OnAccent : Ui.Text;
        }
        // The key covers every shown property, including which row is open, so opening another
        // chat changes the key and rebuilds the highlight.
        string inboxKey = string.Join("\n", shown.Select(c => $"{c.Id}|{c.Name}|{Unread(c)}|{LastPreview(c)}|{Json.Flag(c.Data, "pinned")}|{Json.Flag(c.Data, "muted")}|{c.Id == current?.Id}"));
        // An unchanged key leaves the existing row buttons in place.
        if (inboxKey == renderedInbox) return;
        renderedInbox = inboxKey;
        list.Children.Clear();
        foreach (var chat in shown) {
            int unread = Unread(chat);
            // Saved messages get a bookmark symbol and no remote avatar; all other chats start
            // from a name avatar and then get their image applied.
            var avatar = chat.Type == "saved" ? new Border { Width = 44, Height = 44, CornerRadius = new(22), Background = Ui.Card, Child = Ui.Symbol("bookmark", 22, Ui.Accent) } : Ui.Avatar(chat.Name, 44);
            avatar.Margin = new(0, 0, 10, 0);
            if (chat.Type != "saved") S.Avatars.Apply(avatar, lease, chat.Avatar);
            var row = new DockPanel();
            DockPanel.SetDock(avatar, Dock.Left); row.Children.Add(avatar);
            if (unread > 0) {
                // Muted chats show their count in the muted colour; counts above 99 read "99+", so
                // 150 unread shows "99+".
                var badge = new Border { Background = Json.Flag(chat.Data, "muted") ? Ui.Muted : Ui.Accent, CornerRadius = new(10), MinWidth = 20, Padding = new(6, 1, 6, 1),
                    VerticalAlignment = VerticalAlignment.Center, Child = Ui.Label(unread > 99 ? "99+" : unread.ToString(), 11, Ui.Background, true) };
                DockPanel.SetDock(badge, Dock.Right); row.Children.Add(badge);
            }
            var name = Ui.LineLabel((Json.Flag(chat.Data, "pinned") ? "📌 " : "") + chat.Name, 14, Ui.Text);
            name.FontWeight = unread > 0 ? FontWeights.SemiBold : FontWeights.Normal;
            row.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { name, Ui.LineLabel(LastPreview(chat), 12, Ui.Muted) } });
            // Each row button captures its own chat instance; clicking opens it through shell.Run.
            var button = Ui.Button(chat.Name, () => shell.Run(() => OpenChat(chat)), false);
            button.Content = row; button.Tag = "conversation"; button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.Padding = new(10, 8, 10, 8); button.Margin = new(0, 0, 0, 4); button.BorderThickness = new(0);
            button.Background = chat.Id == current?.Id ? Ui.Card : Brushes.Transparent;
            AutomationProperties.SetName(button, unread > 0 ? $"{chat.Name}, непрочитанных: {unread}" : chat.Name);
            list.Children.Add(button);
        }
        // The empty label tells an empty list apart from a filter or search that matched nothing.
        if (shown.Count == 0) list.Children.Add(Ui.Label(inbox.Count == 0 ? "Чатов пока нет" : "Ничего не найдено", 13, Ui.Muted));
    }

    /// <summary>Closure of RenderToolbar: the view and the chat the menu was built for.</summary>
    private sealed class ChatMenuTarget {
        public ChatView view = null!;
        public Conversation chat = null!;
    }
    private sealed partial class PreferenceToggle {
        public ChatMenuTarget target = null!;
        /// <summary>
        /// The JSON flag this toggle changes; enabled is the flag's value when the menu was built,
        /// not at click time.
        /// </summary>
        public string @field = "";
        public bool enabled;
    }

    /// <summary>
    /// Clearing first means no open chat leaves an empty menu.
    /// </summary>
    private void RenderToolbar() {
        chatActions.Items.Clear();
        if (current is not { } chat) return;
        // One target object is shared by every toggle built in this call.
        var target = new ChatMenuTarget { view = this, chat = chat };
        void Toggle(string field, string on, string off) {
            var toggle = new PreferenceToggle { target = target, @field = field, enabled = Json.Flag(chat.Data, field) };
            // The header names the opposite of the current state: a pinned chat shows the unpin
            // entry.
            var item = new MenuItem { Header = toggle.enabled ? off : on };
            // After the preference is applied, the list re-renders so pinning, muting or archiving
            // shows at once.
            item.Click += (_, _) => shell.Run(async () => { await toggle.Apply(); RenderInbox(); });
            chatActions.Items.Add(item);
        }
        void Add(string header, Action action) { var item = new MenuItem { Header = header }; item.Click += (_, _) => action(); chatActions.Items.Add(item); }
        Add("Со звёздочкой", () => OpenHistory(HistoryKind.Starred));
        Toggle("pinned", "Закрепить чат", "Открепить чат");
        Toggle("muted", "Отключить уведомления", "Включить уведомления");
        Toggle("archived", "Перенести в архив", "Вернуть из архива");
        // The member list and invitations are the channel functions (caltator_channel_*).
        if (chat.Type != "channel") return;
        // Confirmation answers true only for Yes; both channel windows receive the same function.
        Func<string, bool> confirm = text => MessageBox.Show(shell, text, "CaltaTor", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
        Add("Участники", () => new CommunityWindow(shell, chat, confirm).Show());
        Add("Ссылки-приглашения", () => new ChannelInvitesWindow(shell, chat.Id, confirm).Show());
    }

    // ---------------------------------------------------------------- rendering

    private static DateTimeOffset Created(Message message) =>
        DateTimeOffset.TryParse(Json.Text(message.Data, "created_at", ""), out var created) ? created : DateTimeOffset.MinValue;

    private void ResetHistoryPaging() {
        // Clears paging and scroll-restore state so nothing carries over into the next history
        // load.
        olderCursor = null; olderAvailable = olderLoading = false; olderRetryAfter = default;
        pendingScrollAnchor = null; pendingAtEnd = false; restoringScroll = false; userScrollPending = false;
    }

    /// <summary>
    /// What a bubble shows, so an unchanged bubble is reused. Local decoration is compared by value
    /// (its keys are added in varying order), and an album card shows neither stars nor reactions.
    /// </summary>
    private string Version(ChatAlbum album) => string.Join("\u0001", album.Items.Select(m => {
        // A clone is edited so the history row keeps its local decoration keys.
        var row = (JsonObject)m.Data.DeepClone();
        row.Remove("windows_starred"); row.Remove("windows_reactions");
        // Voice-once rows include the capability flag, so a changed capability rebuilds exactly
        // those bubbles. Single bubbles also include star, reactions and whether a reaction write
        // is pending; album cards omit these. The final A or M keeps an album and a single bubble
        // for the same first message from sharing a version.
        return row.ToJsonString() + SenderName(m) + (Json.Flag(m.Data, "voice_once") ? onceCapability.ToString() : "")
            + (album.Grouped ? "" : Json.Flag(m.Data, "windows_starred") + m.Data["windows_reactions"]?.ToJsonString() + reactionWrites.Contains(m.Id));
    })) + (album.Grouped ? "A" : "M");

    /// <summary>
    /// Rebuilds the message list unless nothing changed since the last render. Unchanged bubbles are
    /// reused, so their media keep loading. autoScroll and scrollToEnd go to the newest message,
    /// ownMessage does so only when the view already showed the end; otherwise the message nearest
    /// the top of the readable area stays where it was.
    /// </summary>
    private void RenderMessages(bool autoScroll = false, bool ownMessage = false, bool scrollToEnd = false) {
        // Rendering needs an open chat and a live view.
        if (disposed || current is null) return;
        // Messages are grouped into album cards and single bubbles; versions are computed per card
        // in the same order.
        var albums = ChatAlbums.Project(history);
        var versions = albums.Select(Version).ToArray();
        // The history anchor is part of the key, so jumping to another location re-renders even
        // with the same rows.
        string key = string.Join("\n", versions) + "|" + historyAnchor;
        // Counts as at the end within 40 pixels of the bottom.
        bool atEnd = scroll.ScrollableHeight - scroll.VerticalOffset < 40;
        // && binds tighter than ||, so ownMessage scrolls only together with atEnd. Example:
        // ownMessage true and 100 pixels from the end does not scroll; 20 pixels from the end
        // does.
        bool toEnd = scrollToEnd || autoScroll || pendingAtEnd || ownMessage && atEnd;
        // Nothing changed: only the requested scroll runs, and a pending anchor is dropped because
        // nothing moved.
        if (key == rendered) { if (toEnd) { pendingAtEnd = false; scroll.ScrollToEnd(); } pendingScrollAnchor = null; return; }
        // ??= keeps an anchor LoadOlder captured before it changed history, instead of measuring
        // the already changed layout.
        if (!toEnd) pendingScrollAnchor ??= ScrollAnchor();
        // Current elements by message id; for duplicate tags the first is kept.
        var existing = messages.Children.OfType<FrameworkElement>().Where(e => e.Tag is string).GroupBy(e => (string)e.Tag).ToDictionary(g => g.Key, g => g.First());
        var next = new List<UIElement>();
        messageCards.Clear(); visibleMessageElements.Clear();
        for (int index = 0; index < albums.Count; index++) {
            var album = albums[index]; var first = album.Items[0];
            // An element is reused only when its stored version equals the new one, so its media
            // keep loading; otherwise a new bubble or album card is built.
            var element = existing.TryGetValue(first.Id, out var old) && bubbleVersions.GetValueOrDefault(first.Id) == versions[index]
                ? old : album.Grouped ? AlbumBubble(album) : Bubble(first);
            bubbleVersions[first.Id] = versions[index];
            next.Add(element);
            // Album cards register through RegisterCard; single bubbles map their id to the card
            // directly.
            if (album.Grouped) RegisterCard(album, (Border)element);
            else { messageCards[first.Id] = (Border)element; visibleMessageElements[first.Id] = element; }
        }
        // The empty label shows only after loading ends, so a loading chat shows no false empty
        // state.
        if (albums.Count == 0 && !loading) {
            var empty = Ui.Label("Сообщений пока нет", 12, Ui.Muted, true);
            empty.HorizontalAlignment = HorizontalAlignment.Center; empty.Margin = new(0, 8, 0, 10);
            next.Add(empty);
        }
        // Only what changed leaves or enters the panel; kept elements are never detached.
        var keep = next.ToHashSet();
        for (int i = messages.Children.Count - 1; i >= 0; i--) if (!keep.Contains(messages.Children[i])) messages.Children.RemoveAt(i);
        for (int i = 0; i < next.Count; i++) {
            if (i < messages.Children.Count && ReferenceEquals(messages.Children[i], next[i])) continue;
            if (messages.Children.IndexOf(next[i]) is var at and >= 0) messages.Children.RemoveAt(at);
            messages.Children.Insert(i, next[i]);
        }
        rendered = key;
        // Only the newest render's deferred scroll runs; an older one sees a changed renderVersion
        // and stops.
        var version = ++renderVersion;
        pendingAtEnd = false;
        // Loaded priority runs after layout, when the new bubbles have heights.
        Dispatcher.InvokeAsync(() => {
            if (disposed || version != renderVersion) return;
            restoringScroll = true;
            try {
                if (toEnd) scroll.ScrollToEnd();
                else if (pendingScrollAnchor is (string id, double top) && messages.Children.OfType<FrameworkElement>().FirstOrDefault(e => e.Tag as string == id) is { } anchor) {
                    scroll.UpdateLayout();
                    scroll.ScrollToVerticalOffset(scroll.VerticalOffset + anchor.TranslatePoint(new Point(), scroll).Y - top);
                }
            } finally { restoringScroll = false; pendingScrollAnchor = null; }
            ObserveViewport();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>The first message not hidden under the floating bars, with its offset from the viewport top.</summary>
    private (string, double)? ScrollAnchor() {
        // Before the scroll is loaded, positions cannot be measured, so no anchor is taken.
        if (!scroll.IsLoaded) return null;
        double top = ReadableViewport.Top;
        foreach (var element in messages.Children.OfType<FrameworkElement>().Where(e => e.Tag is string)) {
            double y = element.TranslatePoint(new Point(), scroll).Y;
            // The first element whose bottom is below the readable top is the anchor, even if it
            // is partly covered.
            if (y + element.ActualHeight > top) return ((string)element.Tag, y);
        }
        return null;
    }

    private Border Bubble(Message message) {
        // Bubbles of the lease owner go to the right with the card colour; others go left on
        // glass.
        bool mine = message.Sender == lease.Owner;
        var body = new StackPanel();
        // Sender names are shown only on others' messages in groups.
        if (current?.Type is "group" && !mine) body.Children.Add(Ui.Label(SenderName(message), 12, Ui.Accent, true));
        if (message.Data["forwarded_from_id"] is not null) body.Children.Add(Ui.Label("Пересланное сообщение", 11, Ui.Muted));
        // The quote is resolved only in loaded history; a reply to an unloaded message shows a
        // generic line.
        if (Json.Text(message.Data, "reply_to_id") is { Length: > 0 } replyId)
            body.Children.Add(Ui.LineLabel("↳ " + (history.FirstOrDefault(m => m.Id == replyId) is { } target ? SenderName(target) + ": " + Preview(target) : "Ответ на сообщение"), 12, Ui.Muted));
        // A decryption error takes precedence over the message kind, so media or voice that could
        // not be decoded shows only the notice.
        if (Json.Flag(message.Data, "decryption_error"))
            body.Children.Add(Ui.Label("Зашифрованное сообщение — нужны ключи этого аккаунта", 14, Ui.Muted));
        else if (message.Kind is "image" or "video" or "video_note" && message.Media is { } media) {
            body.Children.Add(new MediaPreview(mediaStore, media, message.Kind != "image",
                message.Data["media_duration"] is not null ? MediaViewer.Clock(Json.Number(message.Data, "media_duration")) : "",
                () => shell.Run(() => OpenMedia(message)), message.Kind == "video_note") { Uid = message.Id, ContextMenu = MessageMenu(message) });
            if (message.Content.Length > 0) body.Children.Add(Ui.Label(message.Content, 14));
        } else if (message.Kind == "voice" && Json.Flag(message.Data, "voice_once")) {
            // Only a recipient with a confirmed capability gets the play button; the sender and
            // recipients without it see a label.
            if (!mine && onceCapability) body.Children.Add(Ui.Button("Прослушать один раз", () => shell.Run(() => { new VoiceOnceWindow(shell, lease, message).Show(); return Task.CompletedTask; }), true));
            else body.Children.Add(Ui.Label(mine ? "Одноразовое голосовое сообщение" : "Одноразовое голосовое сообщение. Оно откроется, когда станет доступно на этом устройстве.", 14, Ui.Muted));
        } else if (message.Kind == "voice" && message.Media is not null && current is not null)
            body.Children.Add(new VoiceMessageCard(shell, lease, current.Id, message));
        else if (message.Kind == "file" && message.Media is { } file) {
            // Saving from the bubble passes a null path, so SaveMedia asks where to save.
            var save = Ui.Icon("download", "Сохранить файл", () => shell.Run(() => SaveMedia(message, null)));
            var row = new DockPanel();
            DockPanel.SetDock(save, Dock.Right); row.Children.Add(save);
            row.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = {
                Ui.LineLabel(FileName(message), 14, Ui.Text), Ui.Label("Файл", 11, Ui.Muted) } });
            body.Children.Add(row);
            if (message.Content.Length > 0) body.Children.Add(Ui.Label(message.Content, 14));
        } else body.Children.Add(Ui.Label(message.Content.Length > 0 ? message.Content : Message.PreviewOf(message.Data), 14));
        AddReactionBar(body, message);
        // Footer order: star, edited marker when edited_at is set, then time.
        var footer = Ui.Label((Json.Flag(message.Data, "windows_starred") ? "★ " : "") + (Json.Text(message.Data, "edited_at").Length > 0 ? "изменено · " : "") + message.Time, 11, Ui.Muted);
        footer.HorizontalAlignment = HorizontalAlignment.Right; footer.Margin = new(0, 4, 0, 0);
        body.Children.Add(footer);
        var card = Ui.Box(body, mine ? Ui.Card : Ui.GlassFill(), 10, 16);
        // The message id in Tag is what RenderMessages reuses and ScrollAnchor reports.
        card.MaxWidth = 480; card.Margin = new(0, 0, 0, 8); card.Tag = message.Id; card.ContextMenu = MessageMenu(message);
        card.HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        AutomationProperties.SetName(card, $"{SenderName(message)}, {message.Time}: {Preview(message)}");
        return card;
    }

    private void ApplyReadBarLayout() {
        // Does nothing until the floating bars exist.
        if (floatingReadBars is null) return;
        // The scroll fills the whole column; the insets let the first and last messages scroll
        // clear of the floating header and composer.
        double top = floatingReadBars.IsVisible ? floatingReadBars.ActualHeight : 0;
        double bottom = composerHost.IsVisible ? composerHost.ActualHeight + composerHost.Margin.Top + composerHost.Margin.Bottom : 0;
        // Example: a 60-pixel header and a 70-pixel composer with 10 pixels of margin give a top
        // inset of 64 and a bottom inset of 88.
        messages.Margin = new(18, top + 4, 18, bottom + 8);
        ObserveViewport();
    }

    private void LayoutChatbarBackdrop(Border glass, Grid stack, VisualBrush brush) {
        // Both controls must be loaded before positions can be translated.
        if (!glass.IsLoaded || !scroll.IsLoaded) return;
        // Points the brush's viewbox at the rectangle the glass occupies in scroll coordinates,
        // then sizes the stack to match the glass.
        try { brush.Viewbox = new Rect(glass.TranslatePoint(new Point(), scroll), glass.RenderSize); }
        catch (InvalidOperationException) { /* Not yet in the same tree as the scroll; the next size change retries. */ }
        stack.Width = glass.ActualWidth; stack.Height = glass.ActualHeight;
    }

    // ---------------------------------------------------------------- refresh and realtime

    /// <summary>
    /// Re-reads the latest page and merges it into history, keeping older pages. While realtime is
    /// healthy the poll is skipped unless forced (a failed first load is still retried); a
    /// jumped-to history location is never replaced.
    /// </summary>
    private async Task Refresh(bool force) {
        // Only one refresh at a time, never while loading or paging, and never when a history
        // location is shown.
        if (disposed || refreshing || loading || olderLoading || current is not { } chat || historyAnchor is not null) return;
        // After a failed first load, the full initial load is retried, on force or once
        // retryHistoryAfter has passed; no ordinary refresh runs meanwhile.
        if (initialHistoryFailed) { if (force || DateTimeOffset.UtcNow >= retryHistoryAfter) await LoadInitialChat(chat); return; }
        // A ready realtime connection makes the timer poll unnecessary; forced calls still read.
        if (!force && realtime?.Ready == true) return;
        refreshing = true;
        var revision = historyRevision;
        try {
            // Requests carry the chat lifetime token, so leaving the chat cancels them.
            var request = lease with { Token = chatLifetime?.Token ?? lease.Token };
            var page = await S.Chats.HistoryPage(request, chat.Id, null);
            await S.Crypto.Decode(request, chat, page.Items);
            // Results are dropped if the chat or revision changed during the awaits, or a location
            // was opened meanwhile.
            if (!IsCurrent(chat, revision) || historyAnchor is not null) return;
            // The fresh page replaces the span it covers, so rows deleted there disappear; older pages stay.
            var oldest = page.Items.Count == 0 ? DateTimeOffset.MinValue : page.Items.Min(Created);
            var known = history.ToDictionary(m => m.Id);
            // Local decoration stays on the fresh copies until the next decoration pass replaces it.
            foreach (var fresh in page.Items) if (known.TryGetValue(fresh.Id, out var old))
                foreach (var local in new[] { "windows_starred", "windows_reactions" })
                    if (fresh.Data[local] is null && old.Data[local] is { } value) fresh.Data[local] = value.DeepClone();
            var ids = page.Items.Select(m => m.Id).ToHashSet();
            // Example: history m1 10:00, m2 10:05, m3 10:10; the page holds m2 and m4 with oldest
            // 10:05. m1 stays, m3 is dropped as deleted, and the result is m1, m2 new, m4, sorted
            // by time then id.
            history = history.Where(m => !ids.Contains(m.Id) && Created(m) < oldest).Concat(page.Items)
                .OrderBy(Created).ThenBy(m => m.Id).ToList();
            // A successful read clears the lost-connection state and updates the header only if it
            // had been set.
            bool changed = connectionLost; connectionLost = false;
            if (changed) UpdateChatSubtitle();
            shell.Sounds.Incoming(page.Items);
            // ownMessage scrolls only when the view is already at the end, so a reader higher up
            // keeps their place.
            RenderMessages(ownMessage: true);
            // A forced refresh follows a change (realtime, send, edit, delete), which may also move
            // the conversation list; the list catches up on its next poll if this read fails.
            if (force) try { await LoadInbox(); } catch (Exception) { }
        } catch (Exception error) {
            // A background refresh never fails its caller; the header shows a lost connection.
            if (IsCurrent(chat, revision)) { connectionLost = IsConnectionFailure(error); UpdateChatSubtitle(); }
        } finally { refreshing = false; DrainRealtime(); }
    }

    /// <summary>
    /// Runs the action on the dispatcher after the delay, unless the view was disposed in between.
    /// </summary>
    private void DispatcherAfter(int milliseconds, Action action) =>
        Dispatcher.BeginInvoke(async () => { await Task.Delay(milliseconds); if (!disposed) action(); });

    private void RefreshRemoteStatus() {
        if (disposed) return;
        // The 3-second poll keeps running; Refresh skips it while the connection is healthy.
        remoteActivity = realtime?.Activity ?? "";
        UpdateChatSubtitle();
    }

    private async Task LoadOlder() {
        // Paging needs a cursor, no other load, no history location, and the retry pause to have
        // passed.
        if (olderLoading || !olderAvailable || loading || historyAnchor is not null || current is not { } chat || olderCursor is null || DateTimeOffset.UtcNow < olderRetryAfter) return;
        olderLoading = true;
        var revision = historyRevision;
        try {
            var request = lease with { Token = chatLifetime?.Token ?? lease.Token };
            var page = await S.Chats.HistoryPage(request, chat.Id, olderCursor);
            await S.Crypto.Decode(request, chat, page.Items);
            // A page for a chat or revision no longer current is dropped without changing the
            // cursor.
            if (!IsCurrent(chat, revision)) return;
            // The cursor moves only after success, so a failed page asks for the same cursor next
            // time.
            olderCursor = page.Before; olderAvailable = page.HasMore;
            // The anchor is taken before history changes, so RenderMessages can keep the reader's
            // message in place.
            pendingScrollAnchor = ScrollAnchor();
            var known = history.Select(m => m.Id).ToHashSet();
            // Rows already in history are skipped, so an overlap with the newest page is not
            // duplicated.
            var added = page.Items.Where(m => !known.Contains(m.Id)).ToList();
            history = added.Concat(history).OrderBy(Created).ThenBy(m => m.Id).ToList();
            RenderMessages();
            // Only the new rows are decorated.
            DecorateQuietly(chat, added, revision, chatLifetime?.Token ?? lease.Token);
        } catch (Exception) {
            // A failed page is tried again after a pause, on the next scroll to the top.
            olderRetryAfter = DateTimeOffset.UtcNow.AddSeconds(5);
        } finally { olderLoading = false; DrainRealtime(); }
    }

    // ---------------------------------------------------------------- composer

    private void UpdateComposerAction() {
        // voiceReady keeps the send state while a finished clip is being sent after the strip
        // closed.
        bool recording = capture is not null || voiceReady is not null;
        // Recording beats editing, editing beats text, and an empty composer shows the microphone.
        var (symbol, name) = recording ? ("send", "Отправить запись") : editing is not null ? ("check", "Сохранить изменения")
            : !string.IsNullOrWhiteSpace(composer.Text) ? ("send", "Отправить") : ("mic", "Записать голосовое сообщение");
        primaryAction.Content = Ui.Symbol(symbol, 20, DesktopTheme.Current.OnAccent);
        AutomationProperties.SetName(primaryAction, name); primaryAction.ToolTip = name;
        // No chat means a hidden composer; LoadInitialChat sets the chat after its CancelVoice has
        // already updated this button, so the chat is not part of the condition.
        primaryAction.IsEnabled = !finishingCapture && !staging && !(editing is not null && string.IsNullOrWhiteSpace(composer.Text));
        cancelEditButton.Visibility = editing is null ? Visibility.Collapsed : Visibility.Visible;
        // Attachments are blocked while editing and while recording or sending a clip.
        attachButton.IsEnabled = editing is null && !recording;
    }

    /// <summary>Marks the composer's reply state; the state name is exposed for automation.</summary>
    private void Show(string state) => AutomationProperties.SetItemStatus(composerHost, state);

    /// <summary>
    /// The primary action sends text, saves an edit, starts a voice recording or sends it. A second
    /// press within 0.7 s is ignored, so a double click neither posts twice nor starts recording.
    /// </summary>
    private async Task Primary() {
        // Example: a press at 12.0 s sets the gate to 12.7 s, so a second press at 12.4 s is
        // ignored. Without an open chat nothing happens.
        if (DateTimeOffset.UtcNow < primaryAfter || current is not { } chat) return;
        primaryAfter = DateTimeOffset.UtcNow.AddMilliseconds(700);
        // A running capture turns the press into a send of the recording.
        if (capture is not null) { await FinishVoice(); return; }
        if (editing is { } editor) {
            // Blank edits and a second press during a staged edit are ignored.
            if (staging || string.IsNullOrWhiteSpace(composer.Text)) return;
            staging = true; UpdateComposerAction();
            // staging is cleared in finally, so a failed edit re-enables the button.
            try { await EditMessage(chat, editor, editIntentVersion, composerRevision, composer.Text); }
            finally { staging = false; UpdateComposerAction(); }
            return;
        }
        if (!string.IsNullOrWhiteSpace(composer.Text)) { await SendText(chat); return; }
        // An empty composer without an edit starts a plain recording.
        await StartVoice(false);
    }

    private async Task SendText(Conversation chat) {
        // The reply id is taken before the composer and reply are cleared.
        string text = composer.Text.Trim(); string? replyTo = string.IsNullOrEmpty(reply) ? null : reply;
        // Composer, reply and stored draft are cleared before encryption, so typing that starts
        // during the await is not overwritten.
        composer.Text = ""; reply = ""; replyLabel.Text = ""; S.Chats.Draft(lease, chat.Id, "");
        var request = lease with { Token = chatLifetime?.Token ?? lease.Token };
        string content;
        try {
            // A direct chat's text is encrypted when the owner's end-to-end switch is on.
            content = await S.Crypto.Prepare(request, chat, "text", text, false);
        } catch {
            // Nothing was queued, so the text returns to an untouched composer.
            if (current?.Id == chat.Id && composer.Text.Length == 0) composer.Text = text;
            throw;
        }
        // The prepared content is staged in the outbox before the send, so a failed send leaves it
        // for retry.
        var pending = S.Outbox.Stage(request, chat.Id, "text", content, replyTo);
        await SendPending(chat, pending.Id);
    }

    /// <summary>Sends a queued entry; a failure leaves it queued, and the same entry is retried.</summary>
    private async Task SendPending(Conversation chat, string id) {
        // Uses the chat lifetime token, or the lease token when no chat lifetime exists.
        var request = lease with { Token = chatLifetime?.Token ?? lease.Token };
        // While an id is in sending it is left out of the unsent notice; its old error is cleared.
        sending.Add(id); errors.Remove(id);
        try { await S.Outbox.Send(request, id); }
        catch (Exception error) when (error is not OperationCanceledException) { errors[id] = Ui.Error(error); ShowUnsent(chat); throw; }
        finally { sending.Remove(id); }
        // Marks the next render to scroll to the end, so the sent message comes into view.
        pendingAtEnd = true;
        if (!disposed && current?.Id == chat.Id) await Refresh(true);
    }

    /// <summary>Sends a staged voice-once draft; a failure leaves it in the journal for a retry or cancel.</summary>
    private async Task SendOnce(Conversation chat, string id) {
        // Same flow as SendPending but over the voice-once journal and its own sets.
        var request = lease with { Token = chatLifetime?.Token ?? lease.Token };
        onceSending.Add(id); onceErrors.Remove(id);
        try { await S.VoiceOnceOutbox.Send(request, id); }
        catch (Exception error) when (error is not OperationCanceledException) { onceErrors[id] = Ui.Error(error); ShowUnsent(chat); throw; }
        finally { onceSending.Remove(id); }
        // Only the still-open chat refreshes and scrolls to the end after a send.
        if (!disposed && current?.Id == chat.Id) { pendingAtEnd = true; await Refresh(true); }
    }

    /// <summary>
    /// Unsent outbox entries of the open chat are offered for retry in the history notice area, and
    /// its unsent voice-once drafts each for retry or cancel.
    /// </summary>
    private void ShowUnsent(Conversation chat) {
        // Only the open chat's entries are listed, and entries currently sending are left out.
        if (disposed || current?.Id != chat.Id) return;
        var unsent = S.Outbox.List(lease).Where(p => p.Chat == chat.Id && !sending.Contains(p.Id)).ToList();
        var once = S.VoiceOnceOutbox.List(lease).Where(p => p.Draft.Chat == chat.Id && !onceSending.Contains(p.Draft.Id)).ToList();
        // The notice hides when nothing is left.
        unsentNotice.Visibility = unsent.Count + once.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        if (unsent.Count + once.Count == 0) return;
        var notice = Ui.Stack();
        // One notice covers all ordinary entries and shows the last stored error.
        if (unsent.Count > 0) notice.Children.Add(Ui.Stack(Ui.Label($"Не отправлено: {unsent.Count}. {errors.Values.LastOrDefault()}", 12, Ui.Muted),
            Ui.Button("Повторить отправку", () => shell.Run(async () => { foreach (var item in unsent) await SendPending(chat, item.Id); ShowUnsent(chat); }))));
        // Each voice-once draft gets its own row with its own error.
        foreach (var item in once) notice.Children.Add(Ui.Stack(Ui.Label($"Одноразовое голосовое не отправлено. {onceErrors.GetValueOrDefault(item.Draft.Id)}", 12, Ui.Muted),
            Ui.Row(Ui.Button("Повторить отправку", () => shell.Run(async () => { await SendOnce(chat, item.Draft.Id); ShowUnsent(chat); })),
                Ui.Button("Отменить", () => shell.Run(() => { S.VoiceOnceOutbox.CancelUnsent(lease, item.Draft.Id); onceErrors.Remove(item.Draft.Id); ShowUnsent(chat); return Task.CompletedTask; }), false))));
        unsentNotice.Child = Ui.Glass(notice, 8, 18);
    }

    /// <summary>
    /// Puts the server's copy of a changed message over its row in history, which the newest-page
    /// refresh does not reach for an older row or while a history location is shown.
    /// </summary>
    internal async Task ShowChanged(Lease request, Conversation chat, JsonObject row) {
        // The row is cloned, so decoding never changes the caller's object.
        var copy = new Message((JsonObject)row.DeepClone());
        await S.Crypto.Decode(request, chat, [copy]);
        if (disposed || current?.Id != chat.Id || history.FirstOrDefault(m => m.Id == copy.Id) is not { } shown) return;
        // Keys are copied one by one, so keys the server copy lacks, such as local stars, stay on
        // the shown row.
        foreach (var (key, value) in copy.Data) shown.Data[key] = value?.DeepClone();
        RenderMessages();
    }

    /// <summary>
    /// Throws OperationCanceledException when the lease fails its check, the token is cancelled,
    /// the view is disposed, another chat is open, or a given revision differs; without a revision
    /// only the chat is compared.
    /// </summary>
    private void CheckChatRevision(Lease request, Conversation chat, long? revision = null) {
        S.Accounts.Check(request);
        request.Token.ThrowIfCancellationRequested();
        if (disposed || current?.Id != chat.Id || revision is { } expected && expected != historyRevision) throw new OperationCanceledException();
    }

    // ---------------------------------------------------------------- attachments

    private void ShowAttachMenu() {
        // The menu needs an open chat; the voice-once entry is offered only in direct chats with a
        // confirmed capability.
        if (current is null) return;
        var menu = new AttachMenu { menu = new ContextMenu { PlacementTarget = attachButton, Placement = PlacementMode.Top }, view = this };
        menu.Add("Фото и видео", "photo", menu.PickMedia);
        menu.Add("Файл", "file", menu.PickAnyFile);
        menu.Add("Музыка", "music", menu.PickMusic);
        menu.Add("Эмодзи", "emoji", ShowEmoji);
        if (current.Type == "direct" && onceCapability) menu.Add("Одноразовое голосовое", "mic", menu.StartOnceVoice);
        // Assigned as the button's context menu before opening, so placement uses the button.
        attachButton.ContextMenu = menu.menu;
        menu.menu.IsOpen = true;
    }

    private void ShowEmoji() {
        var menu = new ContextMenu { PlacementTarget = attachButton, Placement = PlacementMode.Top };
        foreach (var emoji in new[] { "😀", "😂", "😍", "👍", "🙏", "🔥", "🎉", "❤️", "😢", "😮", "👏", "🤝" }) {
            var item = new MenuItem { Header = emoji, FontSize = 18 };
            // Inserts at the caret and moves the caret past the emoji. Example: caret 5 and a
            // two-unit emoji leave the caret at 7.
            item.Click += (_, _) => { int at = composer.CaretIndex; composer.Text = composer.Text.Insert(at, emoji); composer.CaretIndex = at + emoji.Length; composer.Focus(); };
            menu.Items.Add(item);
        }
        attachButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    private void PickFile(string filter) {
        // Several files can be picked; a cancelled dialog sends nothing.
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter, Multiselect = true, Title = "Выберите файлы" };
        if (dialog.ShowDialog(shell) == true) OpenAttachments(dialog.FileNames);
    }

    /// <summary>Shows the chosen files for confirmation; nothing is sent before the user confirms.</summary>
    private void OpenAttachments(string[] paths) {
        if (current is not { } chat || paths.Length == 0) return;
        // The reply in effect when the window opens is captured and goes with the batch.
        string? replyTo = string.IsNullOrEmpty(reply) ? null : reply;
        // The batch callback sends to the chat captured here, even if another chat is open when
        // the user confirms.
        new AttachmentComposer(shell, lease, chat.Id, chat.Name, replyTo, paths, batch => shell.Run(() => SendAttachments(chat, replyTo, batch))) { Owner = shell }.Show();
    }

    private async Task SendAttachments(Conversation chat, string? replyTo, (IReadOnlyList<string> Files, string Caption) batch) {
        // The reply line is cleared only if it still names the same message.
        if (replyTo is not null && reply == replyTo) { reply = ""; replyLabel.Text = ""; }
        var request = lease with { Token = chatLifetime?.Token ?? lease.Token };
        // A media group id is created only for more than one file, so the target shows one album.
        var group = batch.Files.Count > 1 ? Guid.NewGuid().ToString() : null;
        for (int index = 0; index < batch.Files.Count; index++) {
            // Only the first file carries the caption; files are staged and sent one after
            // another, and a failure stops the rest.
            var pending = await S.Outbox.StageFile(request, chat.Id, batch.Files[index], index == 0 ? batch.Caption : "", replyTo, group);
            await SendPending(chat, pending.Id);
        }
    }

    // ---------------------------------------------------------------- voice

    private async Task StartVoice(bool once) {
        // A second start while recording does nothing.
        if (capture is not null || current is not { } chat) return;
        // The reply is captured before CancelVoice clears the previous recording's state.
        string? replyTo = string.IsNullOrEmpty(reply) ? null : reply;
        CancelVoice();
        // The capture token is linked to the chat token, so leaving the chat also stops recording.
        captureLifetime = CancellationTokenSource.CreateLinkedTokenSource(chatLifetime?.Token ?? lease.Token);
        var surface = new RecordingSurface();
        capture = surface; onceCapture = once; onceChat = once ? chat : null; onceReply = once ? replyTo : null;
        // Hidden, not Collapsed, keeps the composer's size, so the row does not jump while the
        // strip covers it.
        recordPreview.Child = surface; recordHost.Visibility = Visibility.Visible; normalComposer.Visibility = Visibility.Hidden;
        recordingLabel.Text = once ? "① Одноразовое голосовое · прослушают один раз" : "● Запись";
        recordTime.Text = "0:00"; recordTimer.Start();
        UpdateComposerAction();
        try { await surface.Start(false, captureLifetime.Token, once, S.Fixture is not null); }
        catch { if (ReferenceEquals(capture, surface)) CancelVoice(); throw; }
    }

    internal async Task StartOnceCapture() {
        // Voice-once recording exists only in direct chats with a confirmed capability.
        if (current?.Type != "direct" || !onceCapability) throw new ClientException("Одноразовые голосовые недоступны в этом чате.");
        await StartVoice(true);
    }

    private async Task FinishVoice() {
        if (capture is not { } surface || current is not { } chat || captureLifetime is null) return;
        // A voice-once send goes to the chat and reply stored at start; an ordinary clip uses the
        // open chat and the current reply.
        bool once = onceCapture; var onceTarget = onceChat ?? chat; string? replyTo = onceReply ?? (string.IsNullOrEmpty(reply) ? null : reply);
        // finishingCapture disables the button until the clip is finished or fails.
        finishingCapture = true; UpdateComposerAction();
        RecordedClip clip;
        // The recorder strip closes whether or not the recording could be finished.
        try { clip = await surface.Finish(captureLifetime.Token); }
        finally { finishingCapture = false; CancelVoice(); }
        // voiceReady keeps the send icon and blocks attachments while the clip is sent.
        voiceReady = clip; UpdateComposerAction();
        var request = lease with { Token = chatLifetime?.Token ?? lease.Token };
        try {
            if (once) {
                var encoded = await OnceVoiceAacEncoder.EncodeAsync(clip.Bytes, request.Token);
                // The once recording goes through its own journal, never through the ordinary outbox.
                var item = S.VoiceOnceOutbox.Stage(request, onceTarget.Id, encoded, replyTo!);
                await SendOnce(onceTarget, item.Draft.Id);
            } else {
                // The reply line is cleared only when the user has not picked another reply
                // meanwhile.
                if (reply == replyTo) { reply = ""; replyLabel.Text = ""; }
                var pending = S.Outbox.StageVoice(request, chat.Id, clip.Bytes, clip.Duration.TotalSeconds, replyTo);
                await SendPending(chat, pending.Id);
            }
        } finally {
            // The clip bytes are zeroed after the send attempt, whether it succeeded or failed.
            CryptographicOperations.ZeroMemory(clip.Bytes);
            voiceReady = null; UpdateComposerAction();
        }
    }

    private void CancelVoice() {
        // Cancelling, disposing and clearing in this order makes repeated calls harmless.
        captureLifetime?.Cancel(); captureLifetime?.Dispose(); captureLifetime = null;
        var surface = capture; capture = null;
        // The surface is detached from the preview before disposal.
        if (surface is not null) { recordPreview.Child = null; surface.Dispose(); }
        recordTimer.Stop(); holdTimer.Stop();
        // Voice-once and hold state are reset, so the next recording starts clean.
        releaseCapture = onceCapture = false; onceChat = null; onceReply = null;
        recordHost.Visibility = Visibility.Collapsed; normalComposer.Visibility = Visibility.Visible; recordingLabel.Text = "";
        UpdateComposerAction();
    }

    private async Task LoadOnceCapability(Conversation chat, long revision, CancellationToken cancellation) {
        // Only direct chats ask for the capability.
        if (chat.Type != "direct") return;
        try {
            bool value = await new VoiceOnceService(S.Api, S.Accounts).Capabilities(lease with { Token = cancellation });
            // An answer for a chat no longer current, or one equal to the known value, changes
            // nothing.
            if (!IsCurrent(chat, revision) || value == onceCapability) return;
            onceCapability = value;
            // The capability is part of each voice-once bubble version, so this render rebuilds
            // exactly those bubbles.
            RenderMessages();
        } catch { /* Without a confirmed capability once messages stay unplayable, as before. */ }
    }

    // ---------------------------------------------------------------- message actions and media

    private ContextMenu MessageMenu(Message message) {
        var actions = new MessageActions { view = this, message = message, editChat = current!, deleteChat = current!, menu = new ContextMenu() };
        if (current is not { } chat) return actions.menu;
        // Reply, forward and react come from the received-message state; edit, star, save and
        // delete each have their own check.
        var state = ReceivedMessageMenus.State(message);
        if (state.Reply) actions.Add("Ответить", actions.Reply);
        if (message.Content.Length > 0 && !Json.Flag(message.Data, "decryption_error")) actions.Add("Копировать текст", actions.CopyText);
        if (MessageActionPolicy.CanEditOwn(message, lease.Owner, S.Api.Origin)) actions.Add("Редактировать подпись", actions.Edit);
        if (state.Forward) actions.Add("Переслать", new ForwardAction { actions = actions, source = chat.Id }.Forward);
        if (HistoryService.Eligible(message))
            actions.Add(Json.Flag(message.Data, "windows_starred") ? "Убрать звёздочку" : "Отметить звёздочкой", new StarAction { actions = actions, chatId = chat.Id }.ToggleStar);
        if (message.Media is not null && !Json.Flag(message.Data, "voice_once") && message.Kind is "image" or "video" or "video_note" or "voice" or "file") {
            actions.Add("Сохранить как…", actions.StartSaveAs);
            ((MenuItem)actions.menu.Items[actions.menu.Items.Count - 1]).Tag = "save";
        }
        // Only the sender's own visible messages can be deleted.
        if (message.Sender == lease.Owner && message.Visible) actions.Add("Удалить", actions.ConfirmDelete);
        if (state.React) AddReactionMenu(actions.menu, message);
        // The enabled state is set again each time a menu opens.
        actions.menu.Opened += (_, _) => RefreshMenuEnabledState();
        return actions.menu;
    }

    /// <summary>
    /// Each distinct menu in the message tree is visited once, and its save entries are disabled
    /// while a save or media open runs.
    /// </summary>
    private void RefreshMenuEnabledState() {
        // Saving is single-flight, so save entries wait while a save or media open is running.
        foreach (var menu in ChildrenOf<FrameworkElement>(messages).Select(e => e.ContextMenu).OfType<ContextMenu>().Distinct())
            foreach (var item in menu.Items.OfType<MenuItem>().Where(i => Equals(i.Tag, "save"))) item.IsEnabled = !savingMedia && !openingMedia;
    }

    private async Task OpenMedia(Message message) {
        if (openingMedia || current is not { } chat) return;
        // An album message opens the album viewer under the same openingMedia flag.
        if (ChatAlbums.Scope(message) is not null) { openingMedia = true; try { await OpenAlbumViewer(message); } finally { openingMedia = false; } return; }
        if (message.Media is null || message.Kind is not ("image" or "video" or "video_note")) return;
        openingMedia = true;
        try {
            // Background audio pauses before the viewer opens.
            shell.Audio.Pause();
            var request = lease with { Token = chatLifetime?.Token ?? lease.Token };
            var source = new ReceivedMediaService(S.Api, S.Accounts);
            // The refresh callback carries the chat, current revision and selected attachment, so
            // the viewer can fetch a fresh copy for the same message.
            var refresh = new MediaRefresh { view = this, chat = chat, revision = historyRevision, source = source, request = request, selection = source.SelectAttachment(request, chat.Id, message) };
            var viewer = new MediaViewer(shell, mediaStore, S.Accounts, request, message.Media, message.Kind, message.Content, SenderName(message), message.Time, refresh.Refresh, null) { Uid = message.Id };
            ObserveMediaItem(message);
            // The viewer is modal; the flag stays set until it closes, and visible messages are
            // reported again afterwards.
            viewer.ShowDialog();
        } finally { openingMedia = false; ObserveViewport(); }
    }

    /// <summary>Saves an attachment through a freshly authorised read and an atomic export; a null path asks where.</summary>
    internal async Task SaveMedia(Message message, string? path) {
        // Only one save at a time, and only with an open chat.
        if (savingMedia || current is not { } chat) return;
        if (path is null) {
            string extension = Path.GetExtension(message.Media ?? "");
            // Files keep their stored name; media are named from the message preview plus the
            // media extension.
            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = message.Kind == "file" ? FileName(message) : Message.PreviewOf(message.Data) + extension,
                Filter = "Все файлы|*.*", Title = "Сохранить вложение" };
            if (dialog.ShowDialog(shell) != true) return;
            path = dialog.FileName;
        }
        // The flag is set and every save entry disabled before the download starts.
        savingMedia = true; RefreshMenuEnabledState();
        var request = lease with { Token = chatLifetime?.Token ?? lease.Token };
        try {
            // The source is disposed when the method ends, whether or not the copy succeeded.
            using var source = await new ReceivedMediaService(S.Api, S.Accounts).Get(request, message, chat.Id, message.Sender);
            await AtomicFileExport.Copy(source.Path, path, source.Validate, request.Token);
            shell.Status("Файл сохранён: " + Path.GetFileName(path));
        } finally { savingMedia = false; RefreshMenuEnabledState(); }
    }

    /// <summary>
    /// Prefers file_name; otherwise the last path part of the media, or a fixed placeholder without
    /// media.
    /// </summary>
    private static string FileName(Message message) => Json.Text(message.Data, "file_name") is { Length: > 0 } name ? Path.GetFileName(name) : Path.GetFileName(message.Media ?? "файл");

    private static string Preview(Message message) {
        // Text starting with the e2e: prefix is replaced by the data preview. Line breaks become
        // spaces, and anything past 60 characters is cut with an ellipsis: 75 characters show as
        // 60 plus the ellipsis.
        string text = message.Content.Length > 0 && !message.Content.StartsWith("e2e:") ? message.Content.ReplaceLineEndings(" ") : Message.PreviewOf(message.Data);
        return text.Length > 60 ? text[..60] + "…" : text;
    }

    /// <summary>Message.Visible already counts a passed expires_at.</summary>
    private static bool IsExpired(Message message) => !message.Visible;

    /// <summary>
    /// Returns the value unchanged unless the regex matches; a match throws a ClientException built
    /// from the reason.
    /// </summary>
    private static string MustNot(string value, string pattern, string reason) =>
        System.Text.RegularExpressions.Regex.IsMatch(value, pattern) ? throw new ClientException("Нельзя переслать: " + reason) : value;

    /// <summary>Asks which chat the album goes to; closing the picker cancels.</summary>
    private async Task<Conversation> SelectForwardIdentity(Message carrier) {
        // Validation runs before the chat list is fetched.
        ForwardingService.Validate(carrier);
        var chats = await S.Chats.Inbox(lease);
        var picker = new Window { Owner = shell, Title = "Переслать — CaltaTor", Width = 420, Height = 560, Background = Ui.Background, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Conversation? chosen = null;
        var rows = new StackPanel();
        // Clicking a chat stores it and closes the picker.
        foreach (var chat in chats) rows.Children.Add(Ui.Button(chat.Name, () => { chosen = chat; picker.Close(); }, false));
        var root = Ui.Stack(Ui.Label("Куда переслать?", 22, Ui.Text, true), Ui.Scroll(rows));
        root.Margin = new(20); picker.Content = root;
        // The picker closes when the account's lease retires.
        Community.CloseOnRetire(picker, lease);
        picker.ShowDialog();
        // A closed picker without a choice cancels the caller through OperationCanceledException.
        return chosen ?? throw new OperationCanceledException();
    }

    /// <summary>Forwards the chosen album items one by one through the outbox; an item that fails stays queued in the target chat.</summary>
    private async Task Forward(IReadOnlyList<Message> items, Conversation target, bool grouped, string carrier) {
        // Forwarding needs the source chat open.
        if (current is not { } chat) throw new OperationCanceledException();
        var service = new ForwardingService(S.Api, S.Accounts, S.Chats, S.Crypto, S.Outbox);
        // A grouped forward gives every copy one new media group, so the target shows one album.
        var group = grouped ? Guid.NewGuid().ToString() : null;
        // Each item is prepared, then sent; items go one at a time, and the first failure stops
        // the rest.
        foreach (var item in items) await S.Outbox.Send(lease, (await service.Prepare(lease, chat.Id, item.Id, target.Id, group)).Id);
        // The status names the carrier text only for a grouped forward with a non-empty carrier.
        shell.Status($"Переслано вложений: {items.Count}" + (grouped && carrier.Length > 0 ? $" · «{carrier}»" : ""));
    }

    // ---------------------------------------------------------------- albums

    /// <summary>
    /// The album contents window: every resolved child with its caption, selection with the
    /// loaded count, download of all or the selected children, forwarding and per-item actions.
    /// </summary>
    private async Task ShowContents(ChatAlbum album) {
        // Items are resolved again from the album's first message before the window is built.
        var resolved = album with { Items = await ResolveAlbum(album.Items[0]) };
        var contents = new AlbumContents { album = resolved, view = this, list = new StackPanel(), selectedStatus = Ui.Label("", 13, Ui.Muted) };
        contents.dialog = new Window { Owner = shell, Title = "Вложения альбома — CaltaTor", Width = 540, Height = 690, MinWidth = 420, Background = Ui.Background,
            WindowStartupLocation = WindowStartupLocation.CenterOwner };
        contents.forward = Ui.Button("Переслать выбранные", contents.ForwardSelected, true);
        contents.downloadAll = Ui.Button("Скачать всё", contents.StartDownloadAll, false);
        contents.downloadSelected = Ui.Button("Скачать выбранное (0)", contents.StartDownloadSelected, false);
        for (int index = 0; index < resolved.Items.Count; index++) {
            var item = new AlbumContentsItem { item = resolved.Items[index], contents = contents };
            var select = new CheckBox { Content = Ui.Label($"{index + 1}. {(item.item.Kind == "video" ? "Видео" : "Фото")} · {item.item.Time}", 15, Ui.Text, true),
                IsChecked = selectedAlbumMessages.Contains(item.item.Id), Margin = new(0, 0, 0, 6) };
            AutomationProperties.SetName(select, $"Выбрать вложение {index + 1}");
            select.Checked += item.Select; select.Unchecked += item.Deselect;
            var body = Ui.Stack(select);
            if (item.item.Content.Length > 0) body.Children.Add(Ui.Label(item.item.Content, 13));
            item.action = Ui.Button("Действия", null, false);
            // Each item's action button carries the same menu as its bubble.
            item.action.ContextMenu = MessageMenu(item.item);
            item.action.Click += item.Act;
            body.Children.Add(Ui.Row(Ui.Button("Открыть", item.StartOpen, false), item.action));
            var row = Ui.Box(body, Ui.Card, 10, 14);
            row.Margin = new(0, 0, 0, 8);
            contents.list.Children.Add(row);
        }
        var top = Ui.Stack(Ui.Label("Вложения альбома", 23, Ui.Text, true), contents.selectedStatus, Ui.Row(contents.downloadAll, contents.downloadSelected), contents.forward);
        var root = new DockPanel { Margin = new(20) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top); root.Children.Add(Ui.Scroll(contents.list));
        contents.dialog.Content = root;
        contents.UpdateSelection();
        // Leaving the chat or retiring the account closes the window, whatever is on top of it.
        var registration = (chatLifetime?.Token ?? lease.Token).Register(contents.CloseLater);
        contents.dialog.Closed += (_, _) => registration.Dispose();
        contents.dialog.Show();
    }

    /// <summary>
    /// Example: 3 completed, 1 failed and 1 pending shows "3 of 5 saved" with a retry hint; only
    /// with no failed or pending items does it report the plain count.
    /// </summary>
    private void ShowDownload(AttachmentDownloadResult result) =>
        shell.Notice(result.Failed + result.Pending == 0 ? $"Сохранено вложений: {result.Completed}"
            : $"Сохранено {result.Completed} из {result.Completed + result.Failed + result.Pending}. Остальные можно повторить.");

    /// <summary>Album items need no voice conversion; the export gets a no-op convertor.</summary>
    private static IAsyncDisposable CreateVoiceConvertor() => new NoConversion();
    /// <summary>
    /// Disposal does nothing and finishes at once.
    /// </summary>
    private sealed class NoConversion : IAsyncDisposable { public ValueTask DisposeAsync() => default; }

    // ---------------------------------------------------------------- new chat

    private void NewChat() {
        // The dialog holder keeps the view, query, result list and window for its actions.
        var dialog = new NewChatDialog { view = this, query = Ui.Input("Имя или @username"), people = new StackPanel(),
            window = new Window { Owner = shell, Title = "Новый чат — CaltaTor", Width = 460, Height = 600, MinWidth = 380, Background = Ui.Background, WindowStartupLocation = WindowStartupLocation.CenterOwner } };
        // Return in the query starts a search, as the search button does.
        dialog.query.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; dialog.StartSearch(); } };
        var top = Ui.Stack(Ui.Label("Новый чат", 24, Ui.Text, true),
            Ui.Row(Ui.Button("Новая группа", dialog.NewGroup, false), Ui.Button("Новый канал", dialog.NewChannel, false), Ui.Button("Избранное", dialog.StartOpenSaved, false)),
            dialog.query, Ui.Button("Найти", dialog.StartSearch, true));
        var root = new DockPanel { Margin = new(20) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top); root.Children.Add(Ui.Scroll(dialog.people));
        dialog.window.Content = root;
        // The window's Loaded handler comes from the dialog.
        dialog.window.Loaded += dialog.Loaded;
        // Retiring the lease closes the new chat window.
        Community.CloseOnRetire(dialog.window, lease);
        dialog.window.Show();
    }

    private sealed partial class NewChatDialog {
        /// <summary>Opens the account's saved messages.</summary>
        internal async Task OpenSaved() {
            // Saved messages must already be in the loaded list; otherwise a ClientException is
            // raised before the window closes.
            var saved = view.inbox.FirstOrDefault(c => c.Type == "saved") ?? throw new ClientException("Избранное пока недоступно.");
            // The dialog closes before the chat opens.
            window.Close();
            await view.OpenChat(saved);
        }
        /// <summary>Shows the search hint and focuses the query when the window opens.</summary>
        internal Task ShowHint() { ShowPeople([]); query.Focus(); return Task.CompletedTask; }
    }

    /// <summary>A found person: opening starts or reopens the direct chat with them.</summary>
    private sealed class FoundPerson {
        public NewChatDialog dialog = null!;
        public JsonObject person = null!;
        /// <summary>
        /// Runs the open through the shell, so failures reach its handler.
        /// </summary>
        internal void StartOpen() => dialog.view.shell.Run(Open);
        internal async Task Open() {
            // Gets or creates the direct chat with the found person's id.
            var chat = await dialog.view.S.Chats.Direct(dialog.view.lease, Json.Text(person, "id"));
            dialog.window.Close();
            // Opening by id reloads the list when the chat is new to it.
            await dialog.view.Open(chat.Id);
        }
    }
}

/// <summary>
/// An edit whose acknowledgement was lost: retrying the same editor with the same text resends
/// exactly this wire content instead of preparing (and encrypting) it again.
/// </summary>
internal sealed record UnresolvedEdit(Message Editor, string Text, string WireContent);
