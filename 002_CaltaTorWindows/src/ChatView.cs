/*
 * Builds and drives the media album parts of a WPF chat view, and also saves the composer draft,
 * sets the chat subtitle and checks whether async results still belong to the open chat. An album
 * is drawn as one card holding a six-column tile mosaic, a caption, and action buttons.
 * ResolveAlbum fetches every message of the album's media group, checks the set, merges it into
 * history and re-renders. The viewer, the action dialog and forwarding build on that result. Async
 * work captures the chat and historyRevision before awaiting and checks IsCurrent afterwards, so
 * results for a chat that has been switched or refreshed are dropped. Requests use chatLifetime's
 * token, or lease.Token when there is none.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;
using Win = System.Windows;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;

namespace CaltaTor.Windows;

public sealed partial class ChatView : Controls.Grid, IDisposable {
    private readonly Shell shell;
    private readonly Lease lease;
    private readonly Controls.StackPanel list, messages;
    private readonly Controls.ScrollViewer scroll;
    private readonly Controls.TextBlock title, subtitle, replyLabel, listTitle, recordingLabel;
    private readonly Controls.TextBox search, composer;
    private readonly Controls.Border chatHeader, composerHost, headerAvatar, historyNotice;
    private readonly System.Windows.Threading.DispatcherTimer timer;
    private List<Conversation> inbox = [];
    private List<Message> history = [];
    private readonly HashSet<string> starWrites = [];
    private Conversation? current;
    private string reply = "";
    private Message? editing;
    private bool active, refreshing, loading, disposed, archived, staging, openingMedia;
    private string? historyAnchor;
    /// <summary>
    /// Compared in IsCurrent against the value captured before an await; any change means results
    /// fetched under the old value are stale.
    /// </summary>
    private long historyRevision;
    private int tick;
    private string? rendered, renderedInbox;
    private string filter;
    private readonly Dictionary<string, Controls.Button> filterButtons;
    private readonly HashSet<string> sending, reactionWrites;
    private readonly Dictionary<string, string> errors;
    private readonly Controls.Border searchHost;
    private HistoryPanel? historyPanel;
    /// <summary>
    /// Source of the token for album requests and downloads; when null, lease.Token is used
    /// instead.
    /// </summary>
    private CancellationTokenSource? chatLifetime;
    private readonly MediaStore mediaStore;
    private bool savingMedia, onceCapability, onceCapture;
    private string? onceReply;
    private Conversation? onceChat;
    private readonly HashSet<string> onceSending;
    private readonly Dictionary<string, string> onceErrors;
    private JsonObject? peerPresence;
    private DateTimeOffset peerFetched, retryHistoryAfter;
    private bool connectionLost, initialHistoryFailed, metadataBusy;
    private string headerError = "";
    private readonly Controls.Border reactionNotice;
    private readonly Win.FrameworkElement welcome;
    private readonly Controls.Button cancelEditButton;
    private long composerRevision, editIntentVersion;
    private string? draftBeforeEdit;
    private string? replyBeforeEdit;
    private string? labelBeforeEdit;
    private CancellationTokenSource? editLifetime;
    private UnresolvedEdit? unresolvedEdit;
    private Win.FrameworkElement? floatingReadBars;
    /// <summary>
    /// Maps message ids that are directly visible on screen to the element showing them: a whole
    /// card, or a single tile inside a grouped album.
    /// </summary>
    private readonly Dictionary<string, Win.FrameworkElement> visibleMessageElements = [];
    /// <summary>
    /// Maps the id of every album item to the card that contains it, including items that have no
    /// tile of their own.
    /// </summary>
    private readonly Dictionary<string, Controls.Border> messageCards = [];
    /// <summary>
    /// Profiles keyed by sender id; SenderName reads display_name from them and AlbumBubble reads
    /// avatar_url.
    /// </summary>
    private readonly Dictionary<string, JsonObject> groupProfiles = [];
    /// <summary>
    /// Album keys from ChatAlbums.Key for every message that ResolveAlbum has fetched in full.
    /// </summary>
    private readonly HashSet<string> resolvedAlbums = [];
    private readonly HashSet<string> selectedAlbumMessages = [];
    private long reactionVersion;
    private bool reactionsLoading, reactionsQueued;
    private readonly Dictionary<string, bool> reactionRetry = [];
    private readonly Controls.Button moreButton;
    private readonly Controls.Button primaryAction;
    private readonly Controls.Border notificationDot;
    private Controls.Button notificationButton;
    private DateTimeOffset primaryAfter;
    private readonly HashSet<string> observedMessages = [];
    private readonly HashSet<string> acknowledgedMessages = [];
    private readonly Dictionary<string, DateTimeOffset> receiptRetry = [];
    private bool markingVisible;
    private string? lastWatermark;
    private ChatRealtime? realtime;
    private string remoteActivity = "";
    private ChatChange queuedChanges;
    private readonly System.Windows.Threading.DispatcherTimer realtimeDebounce;
    private readonly System.Windows.Threading.DispatcherTimer recordTimer, holdTimer;
    private readonly RecordingGesture gesture = new();
    private readonly Controls.Grid recordHost;
    private readonly Controls.Border recordPreview, recordDot;
    private readonly Controls.TextBlock recordTime, recordHint;
    private readonly Controls.Primitives.UniformGrid recordWave;
    private Win.FrameworkElement normalComposer = null!;
    private Controls.Button pauseVoice = null!;
    private Win.Point recordOrigin;
    private bool videoMode, recordLocked, releaseCapture, captureStarted, finishingCapture;
    private RecordingSurface? capture;
    private CancellationTokenSource? captureLifetime;
    private RecordedClip? voiceReady;
    private JsonObject? olderCursor;
    private bool olderAvailable, olderLoading, restoringScroll;
    private int renderVersion;
    private (string, double)? pendingScrollAnchor;
    private double pendingScrollOffset;
    private bool pendingAtEnd;
    private DateTimeOffset olderRetryAfter;
    private readonly Dictionary<string, string> bubbleVersions = [];
    private bool userScrollPending;
    private int scrollIntentVersion;

    internal string? UpdateChatId => current?.Id;
    /// <summary>
    /// Updates are allowed only when nothing is in progress: no recording, no staging, no capture
    /// being finished and no message being edited.
    /// </summary>
    internal bool CanUpdate => !HasRecording && !staging && !finishingCapture && editing is null;
    /// <summary>
    /// While an edit is open the composer holds the edited message's text, so the draft saved
    /// instead is the text kept from before the edit, or empty.
    /// </summary>
    internal void SaveCurrentDraft() {
        if (current != null) S.Chats.Draft(lease, current.Id, editing is null ? composer.Text : draftBeforeEdit ?? "");
    }
    internal string? OfflineAlbumDownloadFolder { get; set; }
    /// <summary>
    /// Saves the captured album messages through the shell's download service. The output folder is
    /// the destination argument when given, otherwise OfflineAlbumDownloadFolder.
    /// </summary>
    internal async Task<AttachmentDownloadResult?> DownloadAlbum(
        IReadOnlyList<Message> captured, Win.Window owner, string? destinationFolder = null) {
        // A new voice convertor is created for each download and disposed in the finally block,
        // even when the download throws.
        var convertor = CreateVoiceConvertor();
        try {
            var result = await shell.Downloads.DownloadAlbum(captured, S.Api, S.Accounts,
                lease with { Token = chatLifetime?.Token ?? lease.Token }, destinationFolder,
                convertor, outputFolder: destinationFolder ?? OfflineAlbumDownloadFolder,
                joinAtpEnvelopes: true, owner: owner);
            // A notice is shown only when something was saved. The wording differs when some items
            // failed or were left.
            if (result?.Completed > 0)
                shell.Notice(result.Failed + result.Pending == 0 ? "Вложения сохранены в выбранную папку." :
                             "Часть вложений сохранена в выбранную папку.");
            return result;
        } finally {
            await convertor.DisposeAsync();
        }
    }
    /// <summary>
    /// Own messages get the "Вы" label. Other senders get a non-empty display_name from
    /// groupProfiles when one exists, otherwise a generic participant label.
    /// </summary>
    private string SenderName(Message message) => message.Sender == lease.Owner ? "Вы" :
        groupProfiles.GetValueOrDefault(message.Sender)?.Text("display_name", "") is { Length: > 0 } name ? name : "Участник";
    /// <summary>
    /// Walks the visual tree depth-first in pre-order. It yields each descendant of type T and
    /// keeps descending below matches, so nested matches are returned too. A null root yields
    /// nothing.
    /// </summary>
    internal static IEnumerable<T> ChildrenOf<T>(Win.DependencyObject? root) where T : Win.DependencyObject {
        if (root is null) yield break;
        for (int i = 0; i < Media.VisualTreeHelper.GetChildrenCount(root); i++) {
            var child = Media.VisualTreeHelper.GetChild(root, i);
            if (child is T typed) yield return typed;
            foreach (var nested in ChildrenOf<T>(child)) yield return nested;
        }
    }
    /// <summary>
    /// Every album item maps to the card. A non-grouped album registers only its first item as
    /// visible, using the card itself. A grouped album registers each MediaPreview tile whose Uid,
    /// set from the item id in AlbumBubble, is among the directly visible ids.
    /// </summary>
    private void RegisterCard(ChatAlbum album, Controls.Border card) {
        foreach (var item in album.Items) messageCards[item.Id] = card;
        if (!album.Grouped) { visibleMessageElements[album.Items[0].Id] = card; return; }
        var visibleIds = album.DirectlyVisible.Select(message => message.Id).ToHashSet();
        foreach (var media in ChildrenOf<MediaPreview>(card))
            if (visibleIds.Contains(media.Uid)) visibleMessageElements[media.Uid] = media;
    }
    private Controls.Border AlbumBubble(ChatAlbum album) {
        var first = album.Items[0];
        bool mine = first.Sender == lease.Owner;
        var content = new Controls.StackPanel();
        var header = new Controls.DockPanel { Margin = new Win.Thickness(3, 0, 3, 10) };
        var avatar = Ui.Avatar(SenderName(first), 32);
        avatar.Margin = new Win.Thickness(0, 0, 9, 0);
        Controls.DockPanel.SetDock(avatar, Controls.Dock.Left);
        header.Children.Add(avatar);
        if (groupProfiles.GetValueOrDefault(first.Sender) is { } senderProfile)
            S.Avatars.Apply(avatar, lease, senderProfile.Text("avatar_url", ""));
        header.Children.Add(Ui.Stack(Ui.Label(SenderName(first), 14, Ui.Accent, true),
                           Ui.Label($"Загружено {album.Items.Count} · {first.Time}", 11, Ui.Muted)));
        content.Children.Add(header);
        if (first.Data["reply_to_id"] is not null)
            content.Children.Add(Ui.Label("↳ Ответ на сообщение", 11, Ui.Muted));
        if (first.Data["forwarded_from_id"] is not null)
            content.Children.Add(Ui.Label("Пересланные вложения", 11, Ui.Muted));
        var mosaic = new Controls.Grid();
        // Six equal star columns, so tiles can split a row in halves (span 3) or thirds (span 2).
        for (int column = 0; column < 6; column++)
            mosaic.ColumnDefinitions.Add(new Controls.ColumnDefinition { Width = new Win.GridLength(1, Win.GridUnitType.Star) });
        // Two auto-height rows: the top row holds the first tiles and the second row holds the
        // rest when there are more than three.
        mosaic.RowDefinitions.Add(new Controls.RowDefinition { Height = Win.GridLength.Auto });
        mosaic.RowDefinitions.Add(new Controls.RowDefinition { Height = Win.GridLength.Auto });
        var preview = album.Preview;
        for (int index = 0; index < preview.Count; index++) {
            var item = preview[index];
            // Two or four tiles take half width each. Three tiles take a third each. Any other
            // count gives the first two tiles halves and later tiles thirds. For five tiles:
            // indexes 0–1 span 3 in row 0, and indexes 2–4 span 2 in row 1 at columns 0, 2 and 4.
            // A single tile gets span 3 and fills half the row.
            int span = preview.Count == 2 || preview.Count == 4 ? 3 : preview.Count == 3 ? 2 :
                       index < 2 ? 3 : 2;
            int row = preview.Count > 3 && index >= 2 ? 1 : 0;
            // With up to three tiles, columns run index*span along row 0. With more, the second
            // row starts again at column 0. For four tiles, index 3 lands at column (3-2)*3 = 3.
            int column = preview.Count <= 3 ? index * span : index < 2 ? index * 3 : (index - 2) * span;
            var tile = new MediaPreview(mediaStore, item.Media, item.Kind == "video",
                double.TryParse(item.Data["media_duration"]?.ToString(), NumberStyles.Any,
                    CultureInfo.InvariantCulture, out double duration) ? MediaViewer.Clock(duration) : "",
                () => shell.Run(() => OpenMedia(item)), false, false, row == 0 ? 150 : 98) {
                Uid = item.Id, Margin = new Win.Thickness(2), ContextMenu = MessageMenu(item)
            };
            System.Windows.Automation.AutomationProperties.SetName(tile,
                $"Открыть вложение {index + 1} из {album.Items.Count}: {(item.Kind == "video" ? "видео" : "фото")}");
            var mediaTile = new Controls.Grid();
            mediaTile.Children.Add(tile);
            // The fifth tile carries a dimmed "+N" overlay when the album has more items than the
            // preview shows. IsHitTestVisible is false so clicks still reach the tile underneath.
            // The tile's accessible name is replaced to describe the hidden items.
            if (index == 4 && album.Overflow > 0) {
                var more = Ui.Label("+" + album.Overflow, 28, Media.Brushes.White, true);
                more.HorizontalAlignment = Win.HorizontalAlignment.Center;
                more.VerticalAlignment = Win.VerticalAlignment.Center;
                var overlay = new Controls.Border {
                    Background = new Media.SolidColorBrush(Media.Color.FromArgb(145, 0, 0, 0)),
                    CornerRadius = new Win.CornerRadius(7), Margin = new Win.Thickness(2),
                    Child = more, IsHitTestVisible = false
                };
                mediaTile.Children.Add(overlay);
                System.Windows.Automation.AutomationProperties.SetName(tile,
                    $"Открыть ещё {album.Overflow} вложения, начиная с пятого");
            }
            Controls.Grid.SetColumn(mediaTile, column);
            Controls.Grid.SetColumnSpan(mediaTile, span);
            Controls.Grid.SetRow(mediaTile, row);
            mosaic.Children.Add(mediaTile);
        }
        content.Children.Add(mosaic);
        // Captions are the distinct non-blank contents of all items. Only the first is shown,
        // height-capped at 84, and a count line is added when there are several.
        var distinctCaption = album.Items.Select(message => message.Content)
            .Where(text => !string.IsNullOrWhiteSpace(text)).Distinct().ToArray();
        if (distinctCaption.Length > 0) {
            var useful = Ui.Label(distinctCaption[0], 14, null, false);
            useful.Margin = new Win.Thickness(3, 8, 3, 0); useful.MaxHeight = 84;
            content.Children.Add(useful);
            if (distinctCaption.Length > 1)
                content.Children.Add(Ui.Label($"Подписей: {distinctCaption.Length} · доступны в списке вложений",
                                              11, Ui.Muted));
        }
        var actions = Ui.Row(
            Ui.Button("Ответить", () => AlbumActions(album, "reply"), primary: false),
            Ui.Button("Реакция", () => AlbumActions(album, "reaction"), primary: false),
            Ui.Button("Переслать", () => AlbumActions(album, "forward"), primary: false));
        foreach (var button in actions.Children.OfType<Controls.Button>()) {
            button.Padding = new Win.Thickness(8, 5, 8, 5); button.MinHeight = 34; button.FontSize = 12;
        }
        actions.Margin = new Win.Thickness(0, 7, 0, 0);
        content.Children.Add(actions);
        var viewAll = Ui.Button($"Все вложения · {album.Items.Count}", () => shell.Run(() => ShowContents(album)), primary: false);
        viewAll.Margin = new Win.Thickness(0, 2, 0, 0); viewAll.MinHeight = 32;
        viewAll.Padding = new Win.Thickness(8, 3, 8, 3);
        content.Children.Add(viewAll);
        var card = Ui.Box(content, mine ? Ui.Card : Ui.GlassFill(), 12, 18);
        card.MaxWidth = 380; card.MinWidth = 280;
        card.HorizontalAlignment = mine ? Win.HorizontalAlignment.Right : Win.HorizontalAlignment.Left;
        // Tag holds the first item's id, which identifies the card as a whole.
        card.Margin = new Win.Thickness(0, 0, 0, 10); card.Tag = first.Id;
        System.Windows.Automation.AutomationProperties.SetName(card,
            $"Альбом, {SenderName(first)}, загружено {album.Items.Count} вложений");
        return card;
    }
    /// <summary>
    /// Returns only the selected message when it has no album scope or no chat is open. Otherwise
    /// it fetches the whole media group of that sender in this conversation, oldest first,
    /// excluding deleted rows.
    /// </summary>
    private async Task<IReadOnlyList<Message>> ResolveAlbum(Message selected) {
        string? scope = ChatAlbums.Scope(selected);
        if (scope is null || current is not { } chat) return [selected];
        var request = lease with { Token = chatLifetime?.Token ?? lease.Token };
        long revision = historyRevision;
        var rows = await S.Api.Rows(request, "messages", new Dictionary<string, string> {
            ["conversation_id"] = "eq." + chat.Id, ["sender_id"] = "eq." + selected.Sender,
            ["media_group_id"] = "eq." + Json.Id(selected.Data.Text("media_group_id", "")),
            ["deleted_at"] = "is.null", ["order"] = "created_at.asc,id.asc", ["limit"] = "101"
        });
        // Drops the result when the chat changed, history was reloaded, the view was disposed or
        // the lease was cancelled during the request.
        if (!IsCurrent(chat, revision)) throw new OperationCanceledException();
        var items = rows.Select(row => new Message(row)).Where(m => m.Visible).ToArray();
        // Rejects the album when more than 100 rows came back, ids repeat, any item has a
        // different scope, or the selected message is not among the visible items. The size check
        // counts raw rows, before the Visible filter.
        if (rows.Count > 100 || items.Select(m => m.Id).Distinct().Count() != items.Length
            || items.Any(m => ChatAlbums.Scope(m) != scope) || !items.Any(m => m.Id == selected.Id))
            throw new ClientException("Альбом изменился. Обновите переписку.");
        var mediaService = new ReceivedMediaService(S.Api, S.Accounts);
        // Every item is registered with the media service before the selected one is selected
        // again and validated against its own fetched copy.
        foreach (var item in items) mediaService.SelectAttachment(request, chat.Id, item);
        mediaService.ValidateSelection(request,
            mediaService.SelectAttachment(request, chat.Id, selected),
            items.Single(m => m.Id == selected.Id));
        foreach (string resolved in items.Select(ChatAlbums.Key).OfType<string>()) resolvedAlbums.Add(resolved);
        // Replaces any history entries with the same ids by the fetched copies, then sorts by
        // created_at. Unparsable timestamps sort first as MinValue, and ties are broken by id.
        history = history.Where(m => !items.Any(x => x.Id == m.Id)).Concat(items)
            .OrderBy(m => DateTimeOffset.TryParse(m.Data.Text("created_at", ""), out var d) ? d : DateTimeOffset.MinValue)
            .ThenBy(m => m.Id).ToList();
        rendered = "";
        RenderMessages(false, true);
        return items;
    }
    /// <summary>
    /// Pauses audio and shows the album in a modal viewer, one item at a time. The previous and
    /// next callbacks record nextId and close the viewer. After ShowDialog returns, the album is
    /// resolved again around that item and a new viewer opens. The loop ends when the viewer closes
    /// without navigation.
    /// </summary>
    private async Task OpenAlbumViewer(Message selected) {
        shell.Audio.Pause();
        var items = await ResolveAlbum(selected);
        string? id = selected.Id;
        while (true) {
            // The index is looked up again on each pass because re-resolving may reorder or shrink
            // the list. A missing id throws instead of showing the wrong item.
            int index = items.ToList().FindIndex(message => message.Id == id);
            if (index < 0) throw new ClientException("Вложение больше недоступно.");
            var item = items[index];
            if (current is not { } chat) throw new OperationCanceledException();
            long revision = historyRevision;
            var request = lease with { Token = chatLifetime?.Token ?? lease.Token };
            var source = new ReceivedMediaService(S.Api, S.Accounts);
            source.SelectAttachment(request, chat.Id, item);
            string? nextId = null;
            MediaViewer? viewer = null;
            // Position text is 1-based. For three items viewed at index 1 it reads "2 / 3", with
            // previous leading to items[0] and next to items[2]. The first and last items get a
            // null callback on that side.
            var navigation = new MediaViewerNavigation($"{index + 1} / {items.Count} загруженных",
                index > 0 ? () => {
                    nextId = items[index - 1].Id; viewer?.Close();
                } : null, index + 1 < items.Count ? () => {
                    nextId = items[index + 1].Id; viewer?.Close();
                } : null, MessageMenu(item), () => ObserveMediaItem(item));
            viewer = new MediaViewer(shell, mediaStore, S.Accounts, request, item.Media, item.Kind, item.Content,
                null, null, ct => source.RenderAsync(request, chat.Id, item, false, ct),
                items.Count > 1 ? navigation : null) { Uid = item.Id };
            viewer.ShowDialog();
            if (nextId is null) break;
            items = await ResolveAlbum(items.Single(message => message.Id == nextId));
            id = nextId;
        }
        // After the viewer closes, focus returns to the tile of the message originally selected,
        // if its card is still registered, and visible messages are observed again.
        if (messageCards.TryGetValue(selected.Id, out var card))
            ChildrenOf<MediaPreview>(card).FirstOrDefault(media => media.Uid == selected.Id)?.Focus();
        ObserveViewport();
    }
    private void AlbumActions(ChatAlbum album, string? intent = null) =>
        shell.Run(() => ShowAlbumActions(album, intent));
    /// <summary>
    /// Shows a non-modal dialog listing each item, with reply, reaction and forward actions that
    /// act on the album's first item.
    /// </summary>
    private async Task ShowAlbumActions(ChatAlbum album, string? intent) {
        var carrier = album.Items[0];
        var dialog = new Win.Window {
            Title = "Вложения · " + SenderName(carrier), Owner = shell, MinWidth = 340, MinHeight = 300,
            Width = 380, Height = 460, Background = Ui.Surface, SizeToContent = Win.SizeToContent.Height
        };
        var root = new Controls.StackPanel { Margin = new Win.Thickness(18) };
        root.Children.Add(Ui.Label($"Сообщение содержит {album.Items.Count} вложений.",
            14, Media.Brushes.White, true));
        var items = new Controls.StackPanel();
        foreach (var item in album.Items) {
            var button = new Controls.Button {
                Content = item.Kind == "video" ? "Видео" : "Фото", Padding = new Win.Thickness(12, 8, 12, 8),
                Margin = new Win.Thickness(0, 5, 0, 0), ContextMenu = MessageMenu(item),
            };
            button.Click += async (_, _) => await OpenMedia(item);
            items.Children.Add(button);
        }
        var itemScroll = new Controls.ScrollViewer {
            Content = items, MaxHeight = 230, VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto
        };
        root.Children.Add(itemScroll);
        var action = Ui.Row();
        // Closes the dialog first, then drops the action silently when the first item's menu state
        // disallows it.
        async Task Action(string? value) {
            dialog.Close();
            ReceivedMessageMenuState menu = ReceivedMessageMenus.State(carrier);
            if ((value == "reply" && !menu.Reply) || (value == "reaction" && !menu.React)
                || (value == "forward" && !menu.Forward))
                return;
            if (value == "reply") {
                // Replying targets the first item's id. The label also becomes the tooltip so long
                // previews can be read in full.
                reply = carrier.Id; replyLabel.Text = "К вложениям · " + Preview(carrier);
                replyLabel.ToolTip = replyLabel.Text;
                Show(staging ? "replying" : "replying-existing"); composer.Focus();
            } else if (value == "reaction")
                await new ReactionPicker(shell, S.Api, S.Chats, lease, carrier, savedChat: current?.Type == "saved").ShowDialogAsync();
            else if (value == "forward") {
                bool select = true;
                var selected = new List<Message>();
                // The forward target is chosen before any item selection, so cancelling the item
                // prompt afterwards discards that choice.
                Conversation target = await SelectForwardIdentity(carrier);
                // Grouped albums ask which items to forward, with all boxes checked at first. The
                // toggle decides whether they are sent as one group or as separate messages.
                // Closing the prompt without a valid choice leaves the list empty and ends the
                // action.
                if (album.Grouped) {
                    var prompt = new Win.Window {
                        Title = "Выберите вложения для пересылки", Owner = shell,
                        Width = 430, Height = 500, MinWidth = 390, MinHeight = 430,
                        Background = Ui.Surface
                    };
                    var boxes = new Dictionary<string, (Message Item, Controls.CheckBox Box)>();
                    var groups = new Controls.StackPanel();
                    foreach (var item in album.Items) {
                        var row = new Controls.CheckBox {
                            Content = (item.Kind == "video" ? "Видео " : "Фото ") + Preview(item), IsChecked = true,
                            Margin = new Win.Thickness(0, 5, 0, 0)
                        };
                        boxes[item.Id] = (item, row);
                        groups.Children.Add(row);
                    }
                    var groupScroll = new Controls.ScrollViewer {
                        Content = groups, MaxHeight = 350,
                        VerticalScrollBarVisibility = Controls.ScrollBarVisibility.Auto,
                        HorizontalScrollBarVisibility = Controls.ScrollBarVisibility.Disabled,
                        Margin = new Win.Thickness(0, 12, 0, 0)
                    };
                    bool grouped = true;
                    var toggle = Ui.Button("Разбить на отдельные сообщения", null, primary: false);
                    toggle.Click += (_, _) => {
                        grouped = !grouped; toggle.Content = grouped
                            ? "Разбить на отдельные сообщения" : "Сохранить как группу";
                    };
                    var send = Ui.Button("Выбрать");
                    send.Click += (_, _) => {
                        selected = boxes.Values.Where(item => item.Box.IsChecked == true).Select(item => item.Item)
                                        .ToList();
                        // Pressing the choose button with nothing checked keeps the prompt open.
                        if (selected.Count == 0) return;
                        select = grouped; prompt.Close();
                    };
                    var cancel = Ui.Button("Отмена", prompt.Close, primary: false);
                    prompt.Content = Ui.Stack(Ui.Label("Все вложения уже выбраны.", 13), groupScroll,
                                              toggle, Ui.Row(cancel, send));
                    prompt.ShowDialog();
                    if (selected.Count == 0) return;
                } else selected = album.Items.ToList();
                // When sending as a group, the album's Carrier value is passed after the MustNot
                // call; separate messages get an empty string.
                await Forward(selected, target, select,
                              select ? MustNot(album.Carrier, @"\AlbumCarrier", "это служебный признак") : "");
            }
        }
        // An album that has several items and is not grouped gets a button opening per-item
        // actions in place of a single reaction.
        var reactionButton = album.Items.Count > 1 && !album.Grouped
            ? Ui.Button("Действия с каждым", () => { dialog.Close(); shell.Run(() => ShowContents(album)); })
            : Ui.Button("Реакция", () => shell.Run(() => Action("reaction")), primary: false);
        foreach (var button in new[] {
            Ui.Button("Ответить", () => shell.Run(() => Action("reply")), primary: false), reactionButton,
            Ui.Button("Переслать", () => shell.Run(() => Action("forward")), primary: false)
        }) {
            button.Padding = new Win.Thickness(8, 5, 8, 5); button.MinHeight = 34; button.FontSize = 12;
            action.Children.Add(button);
        }
        root.Children.Add(action);
        dialog.Content = root;
        // A non-empty intent is exposed as the dialog's automation id.
        if (intent is { Length: > 0 }) System.Windows.Automation.AutomationProperties.SetAutomationId(dialog, intent);
        dialog.Show();
    }
    internal TimeSpan InitialLoadTimeout { get; set; } = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Fallback subtitle by chat type; direct chats and unknown types get an empty string.
    /// </summary>
    private string BaseSubtitle => current?.Type switch {
        "saved" => "Сообщения самому себе", "group" => "Групповой чат", "channel" => "Канал", _ => ""
    };
    private void UpdateChatSubtitle() {
        if (disposed) return;
        // Priority order: lost connection, loading, header error, remote activity while the view
        // is active, then presence for direct chats. Presence is used only when it was fetched
        // under 45 seconds ago; for example, presence fetched 50 seconds ago falls back to
        // BaseSubtitle.
        string text = connectionLost ? "Подключение…" : loading ? "Загрузка сообщений…"
            : headerError.Length > 0 ? headerError
            : active && remoteActivity.Length > 0 ? (current?.Type == "group" ? "Участник " : "Собеседник ") + remoteActivity
            : current?.Type == "direct" && peerPresence != null
                && DateTimeOffset.UtcNow - peerFetched < TimeSpan.FromSeconds(45)
                ? PresencePolicy.Subtitle(peerPresence, DateTimeOffset.UtcNow)
                : BaseSubtitle;
        // Only the exact "В сети" text uses the accent colour.
        subtitle.Text = text; subtitle.Foreground = text == "В сети" ? Ui.Accent : Ui.Muted;
        System.Windows.Automation.AutomationProperties.SetName(subtitle, "Статус чата: " + text);
    }
    /// <summary>
    /// True only while the view is alive, the same chat is open, history has not been reloaded
    /// since the revision was taken, and the lease is not cancelled.
    /// </summary>
    private bool IsCurrent(Conversation chat, long revision)
        => !disposed && current?.Id == chat.Id && revision == historyRevision && !lease.Token.IsCancellationRequested;
    /// <summary>
    /// Network errors, cancellations and server-side API errors (status 500 and above) count as
    /// connection failures. Client errors with status below 500 do not.
    /// </summary>
    private static bool IsConnectionFailure(Exception e)
        => e is HttpRequestException or OperationCanceledException or ApiException { Status: >= 500 };
}
