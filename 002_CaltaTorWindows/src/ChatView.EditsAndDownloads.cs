using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Threading;
using CaltaTor.Core;

namespace CaltaTor.Windows;

public sealed partial class ChatView : Grid, IDisposable
{
    private async Task EditMessage(Conversation chat, Message editor, long intent, long revision, string text)
    {
        // Cancellation comes from the edit's lifetime, then the chat's, then the lease's,
        // whichever exists first.
        var request = lease with { Token = editLifetime?.Token ?? chatLifetime?.Token ?? lease.Token };
        void Check() => CheckChatRevision(request, chat);
        var cached = unresolvedEdit;
        // Reuse the stored wire content only when the same editor object is retrying the same
        // text. A retry after an unconfirmed edit then resends exactly what was sent before
        // instead of preparing new content. Any other text is prepared fresh, and is encrypted as
        // end-to-end when a text message's content starts with "e2e:" or it carries the is_e2e
        // flag.
        var material = cached is not null && ReferenceEquals(cached.Editor, editor) && cached.Text == text
            ? cached.WireContent
            : await S.Crypto.Prepare(request, chat, editor.Kind, text, editor.Kind == "text" && (Json.Text(editor.Data, "content", "").StartsWith("e2e:") || Json.Flag(editor.Data, "is_e2e")));
        // Preparing is async, so check again that the chat has not changed before sending.
        Check();
        try
        {
            var updated = await S.Chats.Edit(request, chat.Id, editor, material, Check);
            S.Accounts.Check(request);
            if (SameEditor(chat, editor, intent))
            {
                // A confirmed edit makes any stored unconfirmed attempt obsolete.
                unresolvedEdit = null;
                // Close the composer only if nothing was typed since the edit started. Otherwise
                // keep editing, now against the server's updated message.
                if (composerRevision == revision) CancelEdit(); else editing = updated;
            }
            await ShowChanged(request, chat, updated.Data);
            if (!disposed && current?.Id == chat.Id) await Refresh(true);
        }
        catch (MessageEditUnconfirmed ex)
        {
            // Keep the attempt's content only while this editor is still the active one, so the
            // next EditMessage with the same text picks it up. Rethrow so the caller still sees
            // that the edit was unconfirmed.
            if (SameEditor(chat, editor, intent)) unresolvedEdit = new UnresolvedEdit(editor, text, ex.Attempt.Content);
            throw;
        }
    }

    public async Task<AttachmentDownloadResult?> DownloadAlbum(IReadOnlyList<Message> captured, string? destinationFolder, Window owner)
    {
        var chat = current ?? throw new OperationCanceledException();
        var revision = historyRevision;
        // Linked so that either the lease ending or the chat closing cancels the whole download.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(lease.Token, chatLifetime?.Token ?? lease.Token);
        var request = lease with { Token = lifetime.Token };
        void Check(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            request.Check();
            CheckChatRevision(request, chat, revision);
        }
        Check(lifetime.Token);
        // The bound of 1 also guarantees messages[0] exists below.
        if (captured.Count is < 1 or > 100) throw new ClientException("Выберите от 1 до 100 вложений.");
        // Deep-clone each row so changes to the caller's messages during the download cannot alter
        // what is saved.
        var messages = captured.Select(m => new Message((JsonObject)m.Data.DeepClone())).ToArray();
        var sender = Json.Id(messages[0].Sender);
        var group = Json.Id(Json.Text(messages[0].Data, "media_group_id", ""));
        // One sender id is passed to every fetch, so all items must share the first item's sender
        // and media group.
        if (messages.Any(m => Json.Id(m.Sender) != sender || Json.Id(Json.Text(m.Data, "media_group_id", "")) != group)) throw new ClientException("Обновите список вложений перед скачиванием.");
        var source = new ReceivedMediaService(S.Api, S.Accounts);
        // ToDictionary throws on a duplicate message id.
        var selectedRows = messages.ToDictionary(m => Json.Id(m.Id));
        if (destinationFolder is null && S.Fixture is not null && OfflineAlbumDownloadFolder is not null) destinationFolder = OfflineAlbumDownloadFolder;
        if (destinationFolder is null)
        {
            var picker = new Microsoft.Win32.OpenFolderDialog { Title = "Выберите папку для вложений альбома", Multiselect = false };
            if (picker.ShowDialog(owner) is not true) return null;
            destinationFolder = picker.FolderName;
        }
        // The folder picker is modal and the chat may change meanwhile, so validate again before
        // starting.
        Check(lifetime.Token);
        // Each file is named by its kind and media extension; the batch numbers them, e.g. "Фото 001.png".
        var batch = new AttachmentDownloadBatch(destinationFolder, messages.Select(m => new AttachmentDownloadItem(Json.Id(m.Id), (m.Kind == "video" ? "Видео" : "Фото") + Path.GetExtension(m.Media ?? ""))).ToArray());
        var summary = Ui.Label($"Сохранено 0 из {batch.Total}", 22, Ui.Text, true);
        summary.Tag = "album-download-summary";
        var detail = Ui.Label("Подготавливаем скачивание…", 14, Ui.Muted, false);
        detail.Tag = "album-download-detail";
        ProgressBar progress = new() { Minimum = 0, Maximum = batch.Total, Height = 6, Margin = new Thickness(0, 14, 0, 14) };
        Window dialog = new() { Owner = owner, Title = "Скачать вложения — CaltaTor", Width = 500, Height = 380, MinWidth = 400, MinHeight = 320, Background = Ui.Background, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var busy = false;
        var closed = false;
        CancellationTokenSource? attempt = null;
        Task? pending = null;
        AttachmentDownloadResult? result = null;
        // Stop ends only the running pass; the dialog stays open so the rest can be retried.
        Button cancel = Ui.Button("Остановить", () => attempt?.Cancel(), false);
        Button close = Ui.Button("Закрыть", () => dialog.Close(), false);
        // Assigned later because RunPass refers to it before the button exists.
        Button retry = null!;
        async Task RunPass()
        {
            busy = true;
            retry.IsEnabled = false;
            RefreshMenuEnabledState();
            // Each pass gets its own token, so Stop cancels only the running pass. The previous
            // source is disposed before it is replaced.
            attempt?.Dispose();
            attempt = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            try
            {
                // The progress callback is posted to the dispatcher and ignored once the dialog
                // has closed. Each item is read again by its exact id with the captured sender; a
                // copy the chat's tiles hold is saved from the view's store without a new read.
                result = await batch.Run((item, token) => source.Get(request with { Token = token }, selectedRows[item.Id], chat.Id, sender,
                    async (url, held) => await mediaStore.Held(url, held) is { } handle ? (handle.Path, handle) : null), step => Dispatcher.BeginInvoke(() =>
                {
                    if (closed) return;
                    progress.Value = step.Completed;
                    summary.Text = $"Сохранено {step.Completed} из {step.Total}";
                    detail.Text = step.Name;
                }), attempt.Token);
                detail.Text = result.Cancelled ? "Уже сохранённые вложения доступны в выбранной папке"
                    : result.Failed + result.Pending == 0 ? "Сохранение завершено" : "Можно повторить оставшиеся";
            }
            catch
            {
                detail.Text = "Сохранение остановлено из-за ошибки подключения";
                result = new AttachmentDownloadResult(batch.CompletedPaths.Count, batch.Failures.Count, batch.Total - batch.CompletedPaths.Count - batch.Failures.Count, false, true);
            }
            finally
            {
                busy = false;
                RefreshMenuEnabledState();
            }
            // Shown after every pass, including a cancelled one. The batch keeps the saved items,
            // so a retry runs only the failed and unfinished ones with the same cloned rows.
            progress.Value = result.Completed;
            summary.Text = $"Сохранено {result.Completed} из {batch.Total}";
            retry.IsEnabled = !closed && result.Completed < batch.Total;
        }
        retry = Ui.Button("Повторить оставшиеся", () => { if (busy || closed || result is null || result.Completed == batch.Total) return; detail.Text = "Повторяем ошибочные вложения"; pending = RunPass(); }, true);
        retry.IsEnabled = false;
        var layout = Ui.Stack(Ui.Label("Скачать вложения", 25, Ui.Text, true), summary, detail, progress, retry, Ui.Row(cancel, close));
        layout.Margin = new Thickness(24);
        dialog.Content = layout;
        dialog.Loaded += (_, _) => { pending = RunPass(); };
        // Closing the dialog ends the whole lifetime, so no further pass can run.
        var shown = new TaskCompletionSource();
        dialog.Closed += (_, _) => { closed = true; lifetime.Cancel(); attempt?.Cancel(); shown.TrySetResult(); };
        // If the chat or lease ends while the dialog is open, close it on the UI thread.
        using var registration = lifetime.Token.Register(() => Dispatcher.BeginInvoke(() => dialog.Close()));
        // The dialog is modeless so the album window stays usable; the download ends when it closes.
        dialog.Show();
        await shown.Task;
        // The dialog can close while a pass is still finishing, so wait for it before reading the
        // result.
        if (pending is not null) await pending;
        attempt?.Dispose();
        return result;
    }

    public async Task ShowAlbum(ChatAlbum album, string intent)
    {
        // The album's items are reloaded from its first item, so the album must not be empty.
        var resolved = album with { Items = await ResolveAlbum(album.Items[0]) };
        album = resolved;
        StackPanel panel = new();
        var selectedStatus = Ui.Label("", 13, Ui.Muted, false);
        StackPanel list = new();
        var downloading = false;
        Window dialog = new() { Owner = shell, Title = "Вложения альбома — CaltaTor", Width = 540, Height = 690, MinWidth = 420, Background = Ui.Background, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Button forward = Ui.Button("Переслать выбранные", () => { handled = true; dialog.DialogResult = true; }, true);
        Button downloadSelected = null!;
        Button downloadAll = null!;
        void UpdateDownloadActions()
        {
            var pageSelected = album.Items.Where(item => selectedAlbumMessages.Contains(item.Id)).ToArray();
            downloadSelected.Content = $"Скачать выбранное ({pageSelected.Length})";
            AutomationProperties.SetName(downloadSelected, $"Скачать выбранное ({pageSelected.Length})");
            downloadAll.IsEnabled = !downloading && current?.Id == album.ChatId;
            // Enabled only when at least one selected item is the user's own and all of the user's
            // own selected items share the same secret state.
            downloadSelected.IsEnabled = !downloading && current?.Id == album.ChatId && pageSelected.Length > 0 && pageSelected.Where(item => Json.Id(item.Sender) == selfId).Select(item => App.IsSecretMessage(item.Data)).Distinct().Count() == 1;
            // Forwarding is blocked if any selected item has expired.
            forward.IsEnabled = !downloading && current?.Id == album.ChatId && pageSelected.Length > 0 && pageSelected.All(item => !IsExpired(item));
            selectedStatus.Text = pageSelected.Length == 0 ? "Ничего не выбрано" : $"Выбрано {pageSelected.Length}";
        }
        downloadAll = Ui.Button("Скачать всё", async () =>
        {
            if (downloading) return;
            try
            {
                downloading = true;
                UpdateDownloadActions();
                var result = await DownloadAlbum(album.Items, OfflineAlbumDownloadFolder, dialog);
                // A null result means the folder picker was cancelled, so the album dialog stays
                // open.
                if (result is not null)
                {
                    forward.IsEnabled = false;
                    dialog.Hide();
                    ShowDownload(result);
                }
            }
            finally
            {
                downloading = false;
                UpdateDownloadActions();
            }
        }, false);
        downloadSelected = Ui.Button("Скачать выбранное (0)", async () =>
        {
            if (downloading) return;
            var selected = album.Items.Where(item => selectedAlbumMessages.Contains(item.Id)).ToArray();
            if (selected.Length == 0) return;
            try
            {
                downloading = true;
                UpdateDownloadActions();
                var result = await DownloadAlbum(selected, OfflineAlbumDownloadFolder, dialog);
                if (result is not null)
                {
                    forward.IsEnabled = false;
                    dialog.Hide();
                    ShowDownload(result);
                }
            }
            finally
            {
                downloading = false;
                UpdateDownloadActions();
            }
        }, false);
        panel.Children.Add(Ui.Label("Вложения альбома", 23, Ui.Text, true));
        panel.Children.Add(selectedStatus);
        panel.Children.Add(Ui.Row(downloadAll, downloadSelected));
        panel.Children.Add(forward);
        DockPanel content = new() { Margin = new Thickness(20) };
        DockPanel.SetDock(panel, Dock.Top);
        content.Children.Add(panel);
        content.Children.Add(Ui.Scroll(list));
        dialog.Content = content;
        for (var i = 0; i < album.Items.Count; i++)
        {
            var item = album.Items[i];
            CheckBox select = new() { Content = Ui.Label($"{i + 1}. {(item.Kind == "video" ? "Видео" : "Фото")} · {item.Time}", 15, Ui.Text, true), IsChecked = selectedAlbumMessages.Contains(item.Id), Margin = new Thickness(0, 0, 0, 6) };
            AutomationProperties.SetName(select, $"Выбрать вложение {i + 1}");
            // Selection only changes while the album's chat is still the current one, but the
            // buttons are refreshed either way.
            select.Checked += (_, _) => { if (current?.Id == album.ChatId) selectedAlbumMessages.Add(item.Id); UpdateDownloadActions(); };
            select.Unchecked += (_, _) => { if (current?.Id == album.ChatId) selectedAlbumMessages.Remove(item.Id); UpdateDownloadActions(); };
            var body = Ui.Stack(select);
            if (item.Content.Length > 0) body.Children.Add(Ui.Label(item.Content, 13, null, false));
            Button open = Ui.Button("Открыть", () => handled = true, false);
            var action = Ui.Button(intent == "reply" ? "Ответить" : intent == "forward" ? "Переслать" : intent == "reaction" ? "Реакция" : "Действия", () => { }, false);
            action.ContextMenu = MessageMenu(item);
            action.Click += (_, _) => { action.ContextMenu!.PlacementTarget = action; action.ContextMenu.IsOpen = true; };
            body.Children.Add(Ui.Row(open, action));
            list.Children.Add(Ui.Box(body, Ui.Card, 10, 14));
        }
        var lifetime = chatLifetime?.Token ?? lease.Token;
        // On chat or lease end, close the dialog once it is loaded, whether or not it is active.
        using var registration = lifetime.Register(() => Dispatcher.BeginInvoke(() => { if (dialog.IsLoaded) dialog.Close(); }));
        UpdateDownloadActions();
        dialog.ShowDialog();
    }
}
