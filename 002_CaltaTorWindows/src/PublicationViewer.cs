/*
 * Shows the Stories or Reels feed in its own window, and the global alias lets the rest of the
 * program use the name PublicationsWindow for the viewer. PublicationViewer only hosts a
 * PublicationFeedView, disposes it on Closed and then marks itself Released. The feed view
 * captures one account lease, pages through the feed RPC into a list, and shows one
 * PublicationPlayer at a time. For each shown item it loads counts and comments under a per-item
 * cancellation source that is linked to the lease. Show must run before LoadCounts, LoadComments
 * or SendComment, because they read that source. When the lease ends, the window is closed through
 * the dispatcher, and closing disposes everything.
 */
global using PublicationsWindow = CaltaTor.Windows.PublicationViewer;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

/// <summary>
/// The Stories or Reels feed in its own borderless full-screen window, independent of the main
/// window. It closes when the account lease ends and is Released once its players and media are
/// gone.
/// </summary>
public sealed class PublicationViewer : Window
{
    /// <summary>
    /// Created once in the constructor and disposed by the Closed handler, so it must not be used
    /// after the window closes.
    /// </summary>
    public PublicationFeedView Viewer { get; }
    /// <summary>
    /// Set only after Viewer.Dispose has returned, so true means the players and the media store
    /// are already gone.
    /// </summary>
    public bool Released { get; private set; }

    public PublicationViewer(Shell shell, bool reels)
    {
        Title = (reels ? "Reels" : "Истории") + " — CaltaTor";
        Width = 1100; Height = 760; MinWidth = 720; MinHeight = 520;
        // The window opens borderless and maximized; the Width and Height above apply only after
        // ToggleFullScreen switches to a normal window.
        WindowStyle = WindowStyle.None; WindowState = WindowState.Maximized; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.Background; Foreground = Ui.Text; Icon = Ui.Logo(32).Source;
        Content = Viewer = new PublicationFeedView(shell, this, reels);
        // Escape closes the window, and the Closed handler then disposes the feed view; F11 and
        // Escape get here because the feed view's PreviewKeyDown leaves them unhandled.
        KeyDown += (_, e) => { if (e.Key == Key.F11) ToggleFullScreen(); else if (e.Key == Key.Escape) Close(); };
        Closed += (_, _) => { Viewer.Dispose(); Released = true; };
    }

    /// <summary>Switches between borderless full screen and an ordinary resizable window.</summary>
    public void ToggleFullScreen()
    {
        // The window style tells the current mode: None means full screen, so for example a
        // borderless maximized window becomes a bordered Normal one.
        bool full = WindowStyle == WindowStyle.None;
        WindowStyle = full ? WindowStyle.SingleBorderWindow : WindowStyle.None;
        WindowState = full ? WindowState.Normal : WindowState.Maximized;
    }
}

/// <summary>
/// One publication at a time: its player on the left, caption, counts, share and comments on the
/// right. The mouse wheel over the player moves through the feed; every player of the feed shares
/// one PublicationPlaybackPreferences, so mute and volume carry over.
/// </summary>
public sealed class PublicationFeedView : DockPanel, IDisposable
{
    private readonly Shell shell; private readonly Window window; private readonly bool reels;
    private readonly Lease lease; private readonly MediaStore store; private readonly CancellationTokenRegistration retired;
    /// <summary>
    /// One preferences object is passed to every player that Show creates, which is how mute and
    /// volume survive a move.
    /// </summary>
    private readonly PublicationPlaybackPreferences preferences = new();
    private readonly List<Publication> items = [];
    private readonly Border stage = new() { Background = Brushes.Black };
    private readonly DockPanel side = new() { Width = 340, Margin = new(16, 0, 0, 0) };
    private readonly TextBlock caption = Ui.Label("", 16), counts = Ui.Label("", 13, Ui.Muted), commentsStatus = Ui.Label("", 13, Ui.Muted);
    private readonly StackPanel comments = new();
    private readonly WrapPanel live = new() { Margin = new(0, 0, 0, 12), Visibility = Visibility.Collapsed };
    private readonly ScrollViewer commentScroll;
    private readonly Button more, retryComments, send, editCaption;
    /// <summary>
    /// Ids of items posted by the lease owner, collected over all pages; Reload does not clear it.
    /// </summary>
    private readonly HashSet<string> own = [];
    private readonly TextBox input = Ui.Input("Комментарий…");
    /// <summary>
    /// work is replaced by each Show and cancelled on a move, on Reload and on Dispose, so replies
    /// for an item that was left are dropped.
    /// </summary>
    private PublicationPlayer? player; private CancellationTokenSource? work;
    /// <summary>
    /// A null feedCursor asks for the first page; failedCursor keeps the cursor of the comment page
    /// that failed, so Retry asks for the same page.
    /// </summary>
    private string? feedCursor, commentCursor, failedCursor; private bool feedMore, loadingFeed, disposed;
    /// <summary>
    /// Holds the client-made comment id together with its text until a send succeeds.
    /// </summary>
    private (string Id, string Text)? pendingComment;
    /// <summary>
    /// index -1 means nothing is shown yet; movedAt is stamped by Show and used to debounce the
    /// wheel.
    /// </summary>
    private int index = -1; private DateTime movedAt;

    /// <summary>
    /// Empty when nothing is shown, so comparing it with a real id is false.
    /// </summary>
    public string CurrentId => index >= 0 && index < items.Count ? items[index].Id : "";

    internal PublicationFeedView(Shell shell, Window window, bool reels)
    {
        this.shell = shell; this.window = window; this.reels = reels;
        lease = shell.Services.Accounts.Capture();
        // The view owns this store and disposes it in Dispose after the player that may use it.
        store = new MediaStore(shell.Services.Api, shell.Services.Accounts, lease);
        Margin = new(16);
        var top = new DockPanel { Margin = new(0, 0, 0, 12) };
        // A new publication is made in the editor; once it is sent the feed is read again.
        var create = Ui.Button(reels ? "Создать Reels" : "Создать историю", () => _ = shell.Run(() => { PublicationEditorWindow.Open(shell, reels, Reload); return Task.CompletedTask; }), false);
        var actions = Ui.Row(create, Ui.Icon("fullscreen", "Оконный / полный экран · F11", () => (window as PublicationViewer)?.ToggleFullScreen()), Ui.Icon("close", "Закрыть", window.Close));
        DockPanel.SetDock(actions, Dock.Right);
        top.Children.Add(actions);
        top.Children.Add(Ui.Label(reels ? "Reels" : "Истории", 22, Ui.Text, true));
        SetDock(top, Dock.Top);
        Children.Add(top);
        if (!reels) { SetDock(live, Dock.Top); Children.Add(live); }

        var share = Ui.Button("Поделиться", Share, false);
        share.MinWidth = 60; share.HorizontalAlignment = HorizontalAlignment.Left;
        // Only a reel of the signed-in owner offers its caption editor.
        editCaption = Ui.Button("Изменить описание", EditCaption, false);
        editCaption.HorizontalAlignment = HorizontalAlignment.Left; editCaption.Visibility = Visibility.Collapsed;
        var header = Ui.Stack(caption, counts, share, editCaption, Ui.Label("Комментарии", 16, Ui.Text, true));
        SetDock(header, Dock.Top);
        side.Children.Add(header);
        send = Ui.Button("Отправить", () => _ = SendComment());
        input.MaxLength = 1000;
        input.KeyDown += (_, e) => { if (e.Key == Key.Return) { e.Handled = true; _ = SendComment(); } };
        var compose = Ui.Stack(input, send);
        SetDock(compose, Dock.Bottom);
        side.Children.Add(compose);
        more = Ui.Button("Показать ещё", () => _ = LoadComments(commentCursor), false);
        retryComments = Ui.Button("Повторить", () => _ = LoadComments(failedCursor), false);
        more.Visibility = retryComments.Visibility = Visibility.Collapsed;
        commentScroll = Ui.Scroll(Ui.Stack(comments, commentsStatus, retryComments, more));
        commentScroll.Tag = "publication-comments";
        side.Children.Add(commentScroll);
        SetDock(side, Dock.Right);
        Children.Add(side);
        Children.Add(stage);
        // The side panel stays hidden until Show has an item to describe.
        side.Visibility = Visibility.Collapsed;

        // A notch moves one item; notches arriving right after a move are taken as the same turn.
        stage.PreviewMouseWheel += (_, e) =>
        {
            e.Handled = true;
            // The event is marked handled first, so a notch that is ignored still does not scroll.
            // For example, notches at 0, 200 and 400 ms move once at 0 and again at 400.
            if (DateTime.UtcNow - movedAt < TimeSpan.FromMilliseconds(350)) return;
            Move(e.Delta < 0 ? 1 : -1);
        };
        window.PreviewKeyDown += (_, e) =>
        {
            // Keys typed into the comment box are left to the box.
            if (e.OriginalSource is TextBox) return;
            if (e.Key is Key.Down or Key.PageDown) Move(1);
            else if (e.Key is Key.Up or Key.PageUp) Move(-1);
            else if (e.Key == Key.Space) player?.Toggle();
            else if (e.Key == Key.M) ToggleMute();
            else return;
            // Only the keys handled above are marked, so F11 and Escape still reach the window's
            // KeyDown.
            e.Handled = true;
        };
        // The registration is disposed in Dispose; BeginInvoke runs the close on the window's
        // dispatcher, whatever thread cancels the token.
        retired = lease.Token.Register(() => Dispatcher.BeginInvoke(window.Close));
        // Loaded can fire again, for example after the window is re-parented; these checks keep it
        // from starting a second feed or live load.
        Loaded += (_, _) => { if (index < 0 && !loadingFeed) _ = LoadFeed(); if (!reels && live.Children.Count == 0) _ = LoadLive(); };
    }

    public void ToggleMute() => player?.ToggleMute();

    private void Reload()
    {
        if (disposed) return;
        // The feed restarts from the first page with a null cursor; the ids in own are kept.
        work?.Cancel(); player?.Dispose(); player = null;
        items.Clear(); index = -1; feedCursor = null; feedMore = false; side.Visibility = Visibility.Collapsed;
        _ = LoadFeed();
    }

    /// <summary>Steps through the feed, loading its next page when the end is reached.</summary>
    public void Move(int delta)
    {
        if (disposed || items.Count == 0) return;
        // With 5 items, index 4 and delta 1, target 5 triggers a page load, which then shows the
        // first new item. If there are no more pages, the target is clamped back to 4 and nothing
        // changes.
        int target = index + delta;
        if (target >= items.Count && feedMore) { _ = LoadFeed(); return; }
        target = Math.Clamp(target, 0, items.Count - 1);
        if (target != index) Show(target);
    }

    private async Task LoadFeed()
    {
        // Only one feed request runs at a time; a Move made while one is loading does nothing.
        if (loadingFeed || disposed) return;
        loadingFeed = true;
        // The placeholder replaces the stage only on an empty feed, so loading a later page keeps
        // the current player running.
        if (items.Count == 0) stage.Child = Centered(Ui.Label("Загрузка…", 15, Brushes.LightGray));
        try
        {
            var reply = await shell.Services.Api.Rpc(lease, reels ? "caltator_social_reels_feed_v1" : "caltator_social_stories_feed_v1", Json.Obj(("p_cursor", feedCursor)));
            shell.Services.Accounts.Check(lease);
            // The view may have been disposed while the request was pending; then the reply is
            // dropped.
            if (disposed) return;
            // A server without this feed answers with no object: that is an empty feed.
            if (reply is JsonObject page && Json.Number(page, "version") != 1) throw new ClientException("Лента временно недоступна.");
            int before = items.Count;
            foreach (var row in (reply as JsonObject)?["items"] as JsonArray ?? [])
            {
                // Ownership is noted before parsing, so it is recorded even for a row that
                // Publication.From rejects.
                if (row is JsonObject raw && Json.Id(Json.Text(raw, "user_id")) == lease.Owner) own.Add(Json.Id(Json.Text(raw, "id")));
                // One malformed or deleted item is left out instead of failing the whole feed.
                try { if (row is JsonObject item && Publication.From(item) is var publication && items.All(p => p.Id != publication.Id)) items.Add(publication); }
                catch (ClientException) { }
            }
            // More pages are assumed only when the server says has_more and also gives a non-empty
            // cursor.
            feedMore = Json.Flag(reply, "has_more") && Json.Text(reply, "next_cursor").Length > 0;
            feedCursor = feedMore ? Json.Text(reply, "next_cursor") : null;
            if (items.Count == 0) stage.Child = Centered(Ui.Label(reels ? "Пока нет Reels" : "Пока нет доступных историй", 18, Brushes.White));
            else if (index < 0 || items.Count > before && index == before - 1) Show(index < 0 ? 0 : before);
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            if (disposed) return;
            // A failure with nothing shown offers a retry on the stage; otherwise the current
            // publication stays and the error goes to the status bar.
            if (items.Count == 0) stage.Child = Centered(Ui.Stack(Ui.Label(Ui.Error(error), 15, Brushes.White), Ui.Button("Повторить", () => _ = LoadFeed())));
            else shell.Status(Ui.Error(error), true);
        }
        finally { loadingFeed = false; }
    }

    /// <summary>
    /// The broadcasts on air, above the stories; each opens its live window, as host for the
    /// owner's own broadcast.
    /// </summary>
    private async Task LoadLive()
    {
        try
        {
            var page = await new LiveService(shell.Services.Api).Feed(lease);
            shell.Services.Accounts.Check(lease);
            if (disposed) return;
            live.Children.Clear();
            // A missing items array throws here and is swallowed below, leaving the strip hidden.
            foreach (var item in page["items"]!.AsArray().OfType<JsonObject>())
            {
                var entry = Ui.Button("В эфире · " + Json.Text(item, "title") + " · " + Json.Text(item, "display_name"),
                    () => new LiveSessionWindow(shell, item, Json.Id(Json.Text(item, "author_id")) == lease.Owner).Show(), false);
                entry.Margin = new(0, 0, 8, 8);
                live.Children.Add(entry);
            }
            live.Visibility = live.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        // The list is a detail: without it the stories still play.
        catch (Exception) { }
    }

    private static FrameworkElement Centered(FrameworkElement content)
    {
        content.HorizontalAlignment = HorizontalAlignment.Center; content.VerticalAlignment = VerticalAlignment.Center;
        // A text message is centered and wraps at 420 pixels instead of spanning the stage.
        if (content is TextBlock text) { text.TextAlignment = TextAlignment.Center; text.MaxWidth = 420; }
        return content;
    }

    /// <summary>The previous player is disposed before the next one starts, so only one plays.</summary>
    private void Show(int target)
    {
        index = target; movedAt = DateTime.UtcNow;
        // Cancelling the old source drops pending counts and comments of the previous item; the
        // new one is linked so that ending the lease also cancels it.
        work?.Cancel(); work?.Dispose(); work = CancellationTokenSource.CreateLinkedTokenSource(lease.Token);
        player?.Dispose();
        var item = items[target];
        var next = new PublicationPlayer(shell, lease, store, item, preferences);
        // A player that has already been replaced can still raise Ended; the check stops it from
        // moving the feed.
        next.Ended += () => { if (player == next) Move(1); };
        player = next; stage.Child = next;
        caption.Text = item.Caption; counts.Text = "";
        // The editor is shown only in the Reels feed, for a reel whose id is in own.
        editCaption.Visibility = reels && item.Reel && own.Contains(item.Id) ? Visibility.Visible : Visibility.Collapsed;
        comments.Children.Clear(); commentCursor = null; pendingComment = null; input.Text = "";
        side.Visibility = Visibility.Visible;
        _ = LoadCounts(item);
        _ = LoadComments(null);
    }

    private async Task LoadCounts(Publication item)
    {
        // The record copy carries the item's token, so this request stops when the user moves on.
        var request = lease with { Token = work!.Token };
        try
        {
            var reply = await shell.Services.Api.Rpc(request, "caltator_story_engagement_v1", Json.Obj(("p_status_ids", new[] { item.Id })));
            shell.Services.Accounts.Check(request);
            // A reply that arrives after a move, or without an items array, leaves the counts
            // empty.
            if (request.Token.IsCancellationRequested || (reply as JsonObject)?["items"] is not JsonArray rows) return;
            var row = rows.OfType<JsonObject>().FirstOrDefault(r => Json.Text(r, "status_id") == item.Id);
            if (row is not null) counts.Text = $"♥ {Json.Number(row, "likes_count")} · комментариев: {Json.Number(row, "comments_count")}";
        }
        // The counts are a detail: without them the publication still plays and can be discussed.
        catch (Exception) { }
    }

    /// <summary>
    /// Reads one page of 40 top-level comments from cursor; a failure keeps what was shown and
    /// offers to read the same page again.
    /// </summary>
    private async Task LoadComments(string? cursor)
    {
        if (index < 0) return;
        // work is never null here, because index only becomes non-negative through Show, which
        // creates it.
        var item = items[index]; var request = lease with { Token = work!.Token };
        more.Visibility = retryComments.Visibility = Visibility.Collapsed;
        commentsStatus.Text = "Загрузка комментариев…";
        try
        {
            var reply = await shell.Services.Api.Rpc(request, "caltator_story_comments_v1", Json.Obj(("p_status_id", item.Id), ("p_parent_id", null), ("p_cursor", cursor)));
            shell.Services.Accounts.Check(request);
            if (request.Token.IsCancellationRequested) return;
            // A reply that is not version 1 becomes an error, so the Retry button is offered.
            if (reply is not JsonObject page || Json.Number(page, "version") != 1 || page["items"] is not JsonArray rows) throw new ClientException("Комментарии временно недоступны.");
            // Rows without a state count as visible; any other state is left out.
            foreach (var row in rows.OfType<JsonObject>().Where(r => Json.Text(r, "state", "visible") == "visible")) comments.Children.Add(Comment(row));
            commentCursor = Json.Flag(page, "has_more") ? Json.Text(page, "next_cursor") : null;
            // A has_more reply with an empty cursor hides the More button.
            more.Visibility = commentCursor is { Length: > 0 } ? Visibility.Visible : Visibility.Collapsed;
            commentsStatus.Text = comments.Children.Count == 0 ? "Комментариев пока нет" : "";
        }
        catch (Exception) when (request.Token.IsCancellationRequested) { }
        catch (Exception error)
        {
            failedCursor = cursor;
            commentsStatus.Text = Ui.Error(error);
            // Retry is offered for errors other than 401, 403 and 404.
            retryComments.Visibility = error is ApiException { Status: 401 or 403 or 404 } ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private static Border Comment(JsonObject row) =>
        Ui.Box(Ui.Stack(Ui.Label(Json.Text(row["author"], "display_name", "Участник"), 13, Ui.Accent, true), Ui.Label(Json.Text(row, "body"), 14)), Ui.Card, 10, 12);

    /// <summary>A failed comment keeps its id, so sending the same text again cannot post it twice.</summary>
    private async Task SendComment()
    {
        var text = input.Text.Trim();
        // A disabled button means a send is in flight, so Return cannot post a second copy.
        if (index < 0 || text.Length == 0 || !send.IsEnabled) return;
        var item = items[index]; var request = lease with { Token = work!.Token };
        // For example, "hi" fails and is sent again with the same id; changing it to "hello" makes
        // a new id.
        if (pendingComment is not { } pending || pending.Text != text) pendingComment = pending = (Guid.NewGuid().ToString(), text);
        send.IsEnabled = false;
        try
        {
            var reply = await shell.Services.Api.Rpc(request, "caltator_story_comment_create_v1",
                Json.Obj(("p_comment_id", pending.Id), ("p_status_id", item.Id), ("p_parent_id", null), ("p_body", pending.Text)));
            shell.Services.Accounts.Check(request);
            // A reply without an item still counts as success: the text is cleared, but nothing is
            // appended.
            if ((reply as JsonObject)?["item"] is JsonObject row) comments.Children.Add(Comment(row));
            pendingComment = null; input.Text = ""; commentsStatus.Text = "";
            commentScroll.ScrollToEnd();
        }
        catch (Exception) when (request.Token.IsCancellationRequested) { }
        catch (Exception error) { commentsStatus.Text = Ui.Error(error); }
        finally { send.IsEnabled = true; }
    }

    private void Share()
    {
        if (index < 0) return;
        new PublicationShareWindow(shell, lease, items[index]) { Owner = window }.Show();
    }

    private void EditCaption()
    {
        if (index < 0) return;
        var id = items[index].Id;
        var editor = new ReelCaptionWindow(shell, lease, id) { Owner = window };
        // The callback can run after the user has moved on, so it looks the item up by id and not
        // by index.
        editor.Saved += text =>
        {
            // The feed keeps the saved caption, so coming back to this Reel shows it.
            int at = items.FindIndex(item => item.Id == id);
            // The stored Publication is replaced by a copy that has the new caption.
            if (at >= 0) items[at] = items[at].WithCaption(text);
            // The visible caption changes only if this reel is still on screen.
            if (CurrentId == id) caption.Text = text;
        };
        editor.Show();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        // The lease registration and the item work go first, so no callback or reply reaches the
        // view while the player and the store are being torn down.
        retired.Dispose(); work?.Cancel(); work?.Dispose();
        player?.Dispose(); player = null; stage.Child = null;
        store.Dispose();
    }
}
