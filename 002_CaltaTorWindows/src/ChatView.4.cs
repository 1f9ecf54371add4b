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
    private sealed partial class je
    {
        internal async Task dou()
        {
            // The server preference is written first; the local copy and toolbar change only if
            // that call succeeds, so a failure leaves the UI consistent with the server.
            await dof.dnu.S.Chats.SetPreference(dof.dnu.lease, dof.c.Id, @field, !v);
            // Both writes store the negation of v, so v holds the value before the toggle.
            dof.c.Data[@field] = (JsonNode)!v; dof.dnu.RenderToolbar(); await dof.dnu.Refresh(true);
        }
    }
    private sealed class ji
    {
        public ChatView dpe = null!;
        public Message message = null!;
        public Conversation editChat = null!, deleteChat = null!;
        public ContextMenu menu = null!;
        internal void dph() => dpe.ReplyTo(message);
        internal void dpi() => Clipboard.SetText(message.Content);
        internal void dpj() => dpe.BeginEdit(editChat, message);
        internal void dpk()
        {
            // Anything but an explicit Yes, including closing the box, cancels the delete.
            if (MessageBox.Show(dpe.shell, "Удалить это сообщение у участников чата?", "CaltaTor", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            dpe.shell.Run(dpl);
        }
        internal async Task dpl()
        {
            await dpe.S.Chats.DeleteOwn(dpe.lease, deleteChat.Id, message);
            await dpe.ShowChanged(dpe.lease, deleteChat, Json.Obj(("id", message.Id), ("deleted_at", DateTimeOffset.UtcNow.ToString("O")))); await dpe.Refresh(true);
        }
        internal void dpm() => dpe.shell.Run(dpn);
        internal Task dpn() => dpe.SaveMedia(message, null);
        internal void dpo(string name, Action action)
        {
            var item = new MenuItem { Header = name }; item.Click += (_, _) => action(); menu.Items.Add(item);
        }
    }
    private sealed class jj
    {
        public string source = "";
        public ji dpp = null!;
        internal void dpq() => ForwardDialog.Show(dpp.dpe.shell, source, dpp.message);
    }
    private sealed class jk
    {
        public string chatId = "";
        public ji dpr = null!;
        internal void dps() => dpr.dpe.SetStar(dpr.message, chatId);
    }
    private sealed class jm
    {
        public ChatAlbum album = null!;
        public ChatView dpu = null!;
        public Window dialog = null!;
        public TextBlock selectedStatus = null!;
        public Button forward = null!;
        public bool downloading;
        public Button downloadSelected = null!;
        public Button downloadAll = null!;
        public StackPanel list = null!;
        public string intent = "";
        internal void dpz()
        {
            var selected = album.Items.Where(m => dpu.selectedAlbumMessages.Contains(m.Id)).ToArray();
            // With nothing selected the dialog stays open and nothing is forwarded.
            if (selected.Length == 0) return;
            dialog.Close();
            ForwardDialog.ShowMany(dpu.shell, dpu.current!.Id, selected);
        }
        internal void dqb()
        {
            // Counts only items loaded in this album, since the selection set can hold ids from
            // outside it.
            var count = album.Items.Count(m => dpu.selectedAlbumMessages.Contains(m.Id));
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
        internal async Task dqd(bool all)
        {
            if (downloading) return;
            var items = album.Items.Where(m => all || dpu.selectedAlbumMessages.Contains(m.Id)).ToArray();
            if (items.Length == 0) return;
            downloading = true; dqb();
            // The flag is set before the await and cleared in finally, so a second click during a
            // download returns at the top instead of starting a parallel download; dqb runs on
            // both edges to grey out the buttons and list.
            try { await dpu.DownloadAlbum(items, dialog); }
            finally { downloading = false; if (dialog.IsVisible) dqb(); }
        }
        internal void dqe() => dpu.shell.Run(dqf);
        internal Task dqf() => dqd(true);
        internal void dqg() => dpu.shell.Run(dqh);
        internal Task dqh() => dqd(false);
        internal void dqi()
        {
            // BeginInvoke throws InvalidOperationException once the dispatcher has shut down; the
            // close is then pointless, so the error is swallowed.
            try { dialog.Dispatcher.BeginInvoke(new Action(dqj)); } catch (InvalidOperationException) { }
        }
        internal void dqj()
        {
            // Closing an already closed window throws, and this runs queued, so visibility is
            // rechecked at execution time.
            if (dialog.IsVisible) dialog.Close();
        }
    }
    private sealed class jn
    {
        public bool all;
        public ChatView.jm dqk = null!;
        internal bool dql(CaltaTor.Core.Message m) => all || dqk.dpu.selectedAlbumMessages.Contains(m.Id);
    }
    private sealed class jo
    {
        public Message item = null!;
        public Button action = null!;
        public ChatView.jm dqm = null!;
        internal void dqo(object a, RoutedEventArgs b) { dqm.dpu.selectedAlbumMessages.Add(item.Id); dqm.dqb(); }
        internal void dqp(object a, RoutedEventArgs b) { dqm.dpu.selectedAlbumMessages.Remove(item.Id); dqm.dqb(); }
        internal void dqq() { dqm.dialog.Close(); dqm.dpu.shell.Run(dqr); }
        internal Task dqr() => dqm.dpu.OpenMedia(item);
        internal void dqs(object a, RoutedEventArgs b)
        {
            // In reply or forward mode a click acts on the item directly; in any other mode it
            // opens the item's context menu anchored to the button.
            if (dqm.intent == "reply") { dqm.dialog.Close(); dqm.dpu.ReplyTo(item); return; }
            if (dqm.intent == "forward") { dqm.dialog.Close(); ForwardDialog.Show(dqm.dpu.shell, dqm.dpu.current!.Id, item); return; }
            action.ContextMenu.PlacementTarget = action; action.ContextMenu.IsOpen = true;
        }
    }
    private sealed class jp
    {
        public ChatView dqt = null!;
        public CaltaTor.Core.Conversation chat = null!;
        public long revision;
        public CaltaTor.Core.ReceivedMediaService source = null!;
        public CaltaTor.Core.Lease request;
        public CaltaTor.Core.ReceivedMediaSelection selection;
        internal async Task<string> dqu(CancellationToken token)
        {
            // The chat or its revision can change while the refresh is queued; throwing
            // cancellation instead of returning lets the caller drop a stale result.
            if (!dqt.IsCurrent(chat, revision)) throw new OperationCanceledException();
            // The lease is copied with the per-call token so cancelling this refresh does not
            // cancel the shared lease.
            var result = await source.Refresh(request with { Token = token }, selection);
            // Checked again after the await because the user may have switched chats while the
            // request was in flight.
            if (!dqt.IsCurrent(chat, revision)) throw new OperationCanceledException();
            return result;
        }
        internal async Task dqv(CancellationToken token) => await dqu(token);
    }
    private sealed class jr
    {
        public ContextMenu menu = null!;
        public ChatView dqy = null!;
        internal void dqz(string text, string icon, Action action)
        {
            var item = new MenuItem { Header = text, Icon = Ui.Symbol(icon, 20, Ui.Text), Padding = new Thickness(12, 10, 18, 10) };
            item.Click += (_, _) => action(); menu.Items.Add(item);
        }
        internal void dra() => dqy.PickFile("Фото и видео|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp;*.heic;*.mp4;*.mov;*.mkv;*.avi;*.webm|Все файлы|*.*");
        internal void drb() => dqy.PickFile("Все файлы|*.*");
        internal void drc() => dqy.PickFile("Музыка|*.mp3;*.m4a;*.aac;*.wav;*.flac;*.ogg;*.wma|Все файлы|*.*");
        internal void drd() => dqy.shell.Run(dqy.StartOnceCapture);
    }
    private sealed class jv
    {
        public Border overlay = null!;
        public ChatView dri = null!;
        internal void drj() => overlay.Visibility = Visibility.Collapsed;
        internal void drk(object sender, DragEventArgs e)
        {
            // Drops are refused with no open chat or while loading, and only file drops are
            // accepted; the overlay is hidden when refused so it does not linger.
            bool allow = dri.current is not null && !dri.loading && e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effects = allow ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
            if (!allow) { drj(); return; }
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
        internal void drl(object a, DragEventArgs b) => drj();
        internal void drm(object a, DragEventArgs e)
        {
            drj(); e.Handled = true;
            // The same conditions as the drag-over check are repeated because the chat may have
            // closed or started loading between hover and drop.
            if (dri.current is null || dri.loading || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
            dri.OpenAttachments(paths);
        }
        internal void drn(object a, RoutedEventArgs b) => drj();
    }
    private sealed partial class jx
    {
        public Window window = null!;
        public ChatView drr = null!;
        public TextBox query = null!;
        public StackPanel people = null!;
        internal void drv() { window.Close(); CommunityDialogs.Create(drr.shell, "group"); }
        internal void drw() { window.Close(); CommunityDialogs.Create(drr.shell, "channel"); }
        internal void drx() => drr.shell.Run(dry);
        internal async Task dry()
        {
            var rows = await drr.S.Chats.Search(drr.lease, query.Text);
            dsd(rows);
        }
        internal void drz() => drr.shell.Run(dsa);
        internal async void dsb(object? a, RoutedEventArgs b)
        {
            await drr.shell.Run(dsc);
        }
        internal void dsd(List<JsonObject> rows)
        {
            people.Children.Clear();
            // Unavailable accounts are filtered out, so an all-unavailable result shows the same
            // hint as an empty one.
            foreach (var person in rows.Where(x => !Json.Flag(x, "is_unavailable")))
            {
                var open = new jz { dsf = this, person = person };
                var b = Ui.Button(Json.Text(open.person, "display_name") + "  @" + Json.Text(open.person, "username"), open.dsh, false); people.Children.Add(b);
            }
            // The hint appears whenever no rows remain, including before the first search.
            if (people.Children.Count == 0) people.Children.Add(Ui.Label("Введите имя или @username для поиска.", 13, Ui.Muted));
        }
    }
}
