using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using CaltaTor.Core;
using Timer = System.Windows.Threading.DispatcherTimer;
using MediaBrushes = System.Windows.Media.Brushes; using System.Buffers; using System.Collections.Concurrent; using System.Diagnostics; using System.Globalization; using System.Net.Http.Headers; using System.Security.Cryptography; using System.Text.Encodings.Web; using System.Text.Json; using System.Text.Json.Nodes; using System.Text.RegularExpressions; using System.Windows.Automation; using System.Windows.Data; using System.Windows.Media;

namespace CaltaTor.Windows;

public sealed partial class ChatView : Grid, IDisposable
{
    private sealed partial class PreferenceToggle
    {
        internal async Task Apply()
        {
            // The server preference is written first; the local copy and toolbar change only if
            // that call succeeds, so a failure leaves the UI consistent with the server.
            await target.view.S.Chats.SetPreference(target.view.lease, target.chat.Id, @field, !enabled);
            // Both writes store the negation of enabled, so enabled holds the value before the toggle.
            target.chat.Data[@field] = (JsonNode)!enabled; target.view.RenderToolbar(); await target.view.Refresh(true);
        }
    }
    private sealed class MessageActions
    {
        public ChatView view = null!;
        public Message message = null!;
        public Conversation editChat = null!, deleteChat = null!;
        public ContextMenu menu = null!;
        internal void Reply() => view.ReplyTo(message);
        internal void CopyText() => Clipboard.SetText(message.Content);
        internal void Edit() => view.BeginEdit(editChat, message);
        internal void ConfirmDelete()
        {
            // Anything but an explicit Yes, including closing the box, cancels the delete.
            if (MessageBox.Show(view.shell, "Удалить это сообщение у участников чата?", "CaltaTor", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            view.shell.Run(Delete);
        }
        internal async Task Delete()
        {
            await view.S.Chats.DeleteOwn(view.lease, deleteChat.Id, message);
            await view.ShowChanged(view.lease, deleteChat, Json.Obj(("id", message.Id), ("deleted_at", DateTimeOffset.UtcNow.ToString("O")))); await view.Refresh(true);
        }
        internal void StartSaveAs() => view.shell.Run(SaveAs);
        internal Task SaveAs() => view.SaveMedia(message, null);
        internal void Add(string name, Action action)
        {
            var item = new MenuItem { Header = name }; item.Click += (_, _) => action(); menu.Items.Add(item);
        }
    }
    private sealed class ForwardAction
    {
        public string source = "";
        public MessageActions actions = null!;
        internal void Forward() => ForwardDialog.Show(actions.view.shell, source, actions.message);
    }
    private sealed class StarAction
    {
        public string chatId = "";
        public MessageActions actions = null!;
        internal void ToggleStar() => actions.view.SetStar(actions.message, chatId);
    }
    private sealed class AlbumContents
    {
        public ChatAlbum album = null!;
        public ChatView view = null!;
        public Window dialog = null!;
        public TextBlock selectedStatus = null!;
        public Button forward = null!;
        public bool downloading;
        public Button downloadSelected = null!;
        public Button downloadAll = null!;
        public StackPanel list = null!;
        public string intent = "";
        internal void ForwardSelected()
        {
            var selected = album.Items.Where(m => view.selectedAlbumMessages.Contains(m.Id)).ToArray();
            // With nothing selected the dialog stays open and nothing is forwarded.
            if (selected.Length == 0) return;
            dialog.Close();
            ForwardDialog.ShowMany(view.shell, view.current!.Id, selected);
        }
        internal void UpdateSelection()
        {
            // Counts only items loaded in this album, since the selection set can hold ids from
            // outside it.
            var count = album.Items.Count(m => view.selectedAlbumMessages.Contains(m.Id));
            selectedStatus.Text = $"Выбрано {count} из {album.Items.Count} загруженных";
            // Forward and download-selected need at least one selected item and no running
            // download; download-all only needs the latter.
            forward.IsEnabled = count > 0 && !downloading;
            downloadSelected.Content = $"Скачать выбранное ({count})";
            AutomationProperties.SetName(downloadSelected, $"Скачать выбранное ({count})");
            downloadSelected.IsEnabled = count > 0 && !downloading;
            downloadAll.IsEnabled = !downloading;
            list.IsEnabled = !downloading;
        }
        internal async Task Download(bool all)
        {
            if (downloading) return;
            var items = album.Items.Where(m => all || view.selectedAlbumMessages.Contains(m.Id)).ToArray();
            if (items.Length == 0) return;
            downloading = true; UpdateSelection();
            // The flag is set before the await and cleared in finally, so a second click during a
            // download returns at the top instead of starting a parallel download; UpdateSelection runs on
            // both edges to grey out the buttons and list.
            try { await view.DownloadAlbum(items, dialog); }
            finally { downloading = false; if (dialog.IsVisible) UpdateSelection(); }
        }
        internal void StartDownloadAll() => view.shell.Run(DownloadAll);
        internal Task DownloadAll() => Download(true);
        internal void StartDownloadSelected() => view.shell.Run(DownloadSelected);
        internal Task DownloadSelected() => Download(false);
        internal void CloseLater()
        {
            // BeginInvoke throws InvalidOperationException once the dispatcher has shut down; the
            // close is then pointless, so the error is swallowed.
            try { dialog.Dispatcher.BeginInvoke(new Action(CloseIfVisible)); } catch (InvalidOperationException) { }
        }
        internal void CloseIfVisible()
        {
            // Closing an already closed window throws, and this runs queued, so visibility is
            // rechecked at execution time.
            if (dialog.IsVisible) dialog.Close();
        }
    }
    private sealed class SelectionFilter
    {
        public bool all;
        public ChatView.AlbumContents contents = null!;
        internal bool Includes(CaltaTor.Core.Message m) => all || contents.view.selectedAlbumMessages.Contains(m.Id);
    }
    private sealed class AlbumContentsItem
    {
        public Message item = null!;
        public Button action = null!;
        public ChatView.AlbumContents contents = null!;
        internal void Select(object a, RoutedEventArgs b) { contents.view.selectedAlbumMessages.Add(item.Id); contents.UpdateSelection(); }
        internal void Deselect(object a, RoutedEventArgs b) { contents.view.selectedAlbumMessages.Remove(item.Id); contents.UpdateSelection(); }
        internal void StartOpen() { contents.dialog.Close(); contents.view.shell.Run(Open); }
        internal Task Open() => contents.view.OpenMedia(item);
        internal void Act(object a, RoutedEventArgs b)
        {
            // In reply or forward mode a click acts on the item directly; in any other mode it
            // opens the item's context menu anchored to the button.
            if (contents.intent == "reply") { contents.dialog.Close(); contents.view.ReplyTo(item); return; }
            if (contents.intent == "forward") { contents.dialog.Close(); ForwardDialog.Show(contents.view.shell, contents.view.current!.Id, item); return; }
            action.ContextMenu.PlacementTarget = action; action.ContextMenu.IsOpen = true;
        }
    }
    private sealed class MediaRefresh
    {
        public ChatView view = null!;
        public CaltaTor.Core.Conversation chat = null!;
        public long revision;
        public CaltaTor.Core.ReceivedMediaService source = null!;
        public CaltaTor.Core.Lease request;
        public CaltaTor.Core.ReceivedMediaSelection selection;
        internal async Task<string> Refresh(CancellationToken token)
        {
            // The chat or its revision can change while the refresh is queued; throwing
            // cancellation instead of returning lets the caller drop a stale result.
            if (!view.IsCurrent(chat, revision)) throw new OperationCanceledException();
            // The lease is copied with the per-call token so cancelling this refresh does not
            // cancel the shared lease.
            var result = await source.Refresh(request with { Token = token }, selection);
            // Checked again after the await because the user may have switched chats while the
            // request was in flight.
            if (!view.IsCurrent(chat, revision)) throw new OperationCanceledException();
            return result;
        }
        internal async Task Revalidate(CancellationToken token) => await Refresh(token);
    }
    private sealed class AttachMenu
    {
        public ContextMenu menu = null!;
        public ChatView view = null!;
        internal void Add(string text, string icon, Action action)
        {
            var item = new MenuItem { Header = text, Icon = Ui.Symbol(icon, 20, Ui.Text), Padding = new Thickness(12, 10, 18, 10) };
            item.Click += (_, _) => action(); menu.Items.Add(item);
        }
        internal void PickMedia() => view.PickFile("Фото и видео|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp;*.heic;*.mp4;*.mov;*.mkv;*.avi;*.webm|Все файлы|*.*");
        internal void PickAnyFile() => view.PickFile("Все файлы|*.*");
        internal void PickMusic() => view.PickFile("Музыка|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.wma|Все файлы|*.*");
        internal void StartOnceVoice() => view.shell.Run(view.StartOnceCapture);
    }
    private sealed class DropOverlay
    {
        public Border overlay = null!;
        public ChatView view = null!;
        internal void Hide() => overlay.Visibility = Visibility.Collapsed;
        internal void DragOver(object sender, DragEventArgs e)
        {
            // Drops are refused with no open chat or while loading, and only file drops are
            // accepted; the overlay is hidden when refused so it does not linger.
            bool allow = view.current is not null && !view.loading && e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = allow ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            if (!allow) { Hide(); return; }
            // DragOver fires repeatedly; the fade and scale animation only starts on the
            // transition to visible so it does not restart on every event.
            if (overlay.Visibility != Visibility.Visible)
            {
                overlay.Visibility = Visibility.Visible;
                overlay.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)));
                var scale = (ScaleTransform)overlay.RenderTransform;
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(.97, 1, TimeSpan.FromMilliseconds(180)));
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(.97, 1, TimeSpan.FromMilliseconds(180)));
            }
        }
        internal void DragLeave(object a, DragEventArgs b) => Hide();
        internal void Drop(object a, DragEventArgs e)
        {
            Hide(); e.Handled = true;
            // The same conditions as the drag-over check are repeated because the chat may have
            // closed or started loading between hover and drop.
            if (view.current is null || view.loading || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            view.OpenAttachments(paths);
        }
        internal void Unloaded(object a, RoutedEventArgs b) => Hide();
    }
    private sealed partial class NewChatDialog
    {
        public Window window = null!;
        public ChatView view = null!;
        public TextBox query = null!;
        public StackPanel people = null!;
        internal void NewGroup() { window.Close(); CommunityDialogs.Create(view.shell, "group"); }
        internal void NewChannel() { window.Close(); CommunityDialogs.Create(view.shell, "channel"); }
        internal void StartSearch() => view.shell.Run(Search);
        internal async Task Search()
        {
            var rows = await view.S.Chats.Search(view.lease, query.Text);
            ShowPeople(rows);
        }
        internal void StartOpenSaved() => view.shell.Run(OpenSaved);
        internal async void Loaded(object? a, RoutedEventArgs b)
        {
            await view.shell.Run(ShowHint);
        }
        internal void ShowPeople(List<JsonObject> rows)
        {
            people.Children.Clear();
            // Unavailable accounts are filtered out, so an all-unavailable result shows the same
            // hint as an empty one.
            foreach (var person in rows.Where(x => !Json.Flag(x, "is_unavailable")))
            {
                var open = new FoundPerson { dialog = this, person = person };
                people.Children.Add(Ui.Button(Json.Text(open.person, "display_name") + "  @" + Json.Text(open.person, "username"), open.StartOpen, false));
            }
            // The hint appears whenever no rows remain, including before the first search.
            if (people.Children.Count == 0) people.Children.Add(Ui.Label("Введите имя или @username для поиска.", 13, Ui.Muted));
        }
    }
}
