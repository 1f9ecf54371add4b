/*
 * Lets the user pick a chat and forward one message or a batch of them to it, each through a modal
 * WPF window. ShowMany handles a batch of up to 100. It validates every message, loads the inbox
 * and, for the chosen chat, prepares each message once through ForwardingService and sends it
 * through the outbox. It records prepared and sent ids so that a retry resumes after the last sent
 * message. Show handles a single message with a name filter, and once an item has been prepared it
 * points the user to the target chat instead of retrying. Both pass one account capture to every
 * service call.
 */
namespace CaltaTor.Windows;
using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;

static class ForwardDialog {
    public static void ShowMany(Shell shell, string sourceChat, IReadOnlyList<Message> messages) {
        // A single message goes to the searchable single-message window. An empty list or one
        // longer than 100 returns without showing anything.
        if (messages.Count == 1) { Show(shell, sourceChat, messages[0]); return; }
        if (messages.Count is < 1 or > 100) return;
        // Every message passes through Validate before any window opens or anything is prepared.
        foreach (var item in messages) ForwardingService.Validate(item);
        var captured = shell.Services.Accounts.Capture();
        // The linked source is cancelled by the capture's own token or by the Closed handler, and
        // the request copy carries it into every call below.
        using var lifetime = CancellationTokenSource.CreateLinkedTokenSource(captured.Token);
        var request = captured with { Token = lifetime.Token };
        var service = new ForwardingService(shell.Services.Api, shell.Services.Accounts, shell.Services.Chats, shell.Services.Crypto, shell.Services.Outbox);
        var status = Ui.Label($"Выберите чат · вложений: {messages.Count}", 14, Ui.Muted);
        var list = new StackPanel();
        var root = Ui.Stack(Ui.Label("Переслать выбранные", 24, Ui.Text, true), status, Ui.Scroll(list));
        root.Margin = new(24);
        var dialog = new Window { Owner = shell, Title = "Переслать вложения — CaltaTor", Width = 500, Height = 650, Background = Ui.Background, Content = root, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // pending maps a message id to its prepared item, and confirmed holds the ids already
        // sent. A retry therefore skips sent messages and reuses prepared ones instead of
        // preparing them again.
        var pending = new Dictionary<string, Pending>();
        var confirmed = new HashSet<string>();
        string? frozenTarget = null;
        var busy = false;
        var closed = false;
        dialog.Closed += (_, _) => { closed = true; lifetime.Cancel(); };
        async Task Forward(string target) {
            // A call is ignored while a run is in progress, after close, or for any chat other
            // than the first one chosen. For example, if 2 of 5 were sent to chat A, a retry sends
            // only messages 3 to 5, again to chat A.
            if (busy || closed || frozenTarget != null && frozenTarget != target) return;
            busy = true; list.IsEnabled = false; frozenTarget = target;
            try {
                foreach (var message in messages.Where(message => !confirmed.Contains(message.Id))) {
                    request.Token.ThrowIfCancellationRequested();
                    status.Text = $"Пересылаем {confirmed.Count + 1} из {messages.Count}…";
                    // Prepare runs only for a message that has no stored item yet, so a failed
                    // Send does not queue a duplicate on retry.
                    if (!pending.TryGetValue(message.Id, out var item)) pending[message.Id] = item = await service.Prepare(request, sourceChat, message.Id, target);
                    await shell.Services.Outbox.Send(request, item.Id);
                    confirmed.Add(message.Id);
                }
                // Closing sets closed, so the finally block leaves the disabled list as it is.
                busy = false; dialog.Close(); shell.Status($"Переслано вложений: {confirmed.Count}");
            }
            catch (OperationCanceledException) when (closed) { }
            catch (Exception e) {
                // Errors after close stay silent. Otherwise the status shows progress, such as
                // "Переслано 2 из 5", and the chat list becomes a single retry button for the same
                // target.
                if (!closed) {
                    status.Text = $"Переслано {confirmed.Count} из {messages.Count}. {Ui.Error(e)}";
                    list.Children.Clear();
                    list.Children.Add(Ui.Button("Повторить оставшиеся", () => _ = Forward(target), true));
                }
            }
            finally { busy = false; if (!closed) list.IsEnabled = true; }
        }
        dialog.Loaded += async (_, _) => {
            try {
                var inbox = await shell.Services.Chats.Inbox(request);
                // The inbox may arrive after the user has closed the dialog, and this check skips
                // filling that window.
                if (closed) return;
                foreach (var chat in inbox) list.Children.Add(Ui.Button(chat.Name, () => _ = Forward(chat.Id)));
            }
            catch (Exception e) { if (!closed) status.Text = Ui.Error(e); }
        };
        dialog.ShowDialog();
    }

    public static void Show(Shell shell, string sourceChat, Message message) {
        var lease = shell.Services.Accounts.Capture();
        var service = new ForwardingService(shell.Services.Api, shell.Services.Accounts, shell.Services.Chats, shell.Services.Crypto, shell.Services.Outbox);
        var query = Ui.Input("Поиск чата");
        var list = new StackPanel(); var status = Ui.Label("Выберите чат для пересылки", 13, Ui.Muted);
        var root = Ui.Stack(Ui.Label("Переслать", 27, Ui.Text, true), query, status);
        root.Margin = new(24);
        var scroll = Ui.Scroll(list);
        scroll.MaxHeight = 430;
        root.Children.Add(scroll);
        var window = new Window {
            Owner = shell, Icon = shell.Icon, Title = "Переслать — CaltaTor", Width = 490, Height = 650, Background = Ui.Background, Foreground = Ui.Text, Content = root,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        var chats = new List<Conversation>();
        Pending? pending = null;
        var busy = false;
        // Filtering re-renders only until an item is prepared. After that, the list holds the
        // open-chat button and must stay.
        query.TextChanged += (_, _) => { if (pending == null) Render(); };
        // Closing is refused while a send runs. The success path clears busy just before Close for
        // this reason.
        window.Closing += (_, e) => { if (busy) e.Cancel = true; };
        window.Loaded += async (_, _) => {
            try { chats = await shell.Services.Chats.Inbox(lease); Render(); }
            catch (Exception e) { status.Text = Ui.Error(e); }
        };
        window.ShowDialog();

        void Render() {
            list.Children.Clear();
            // This is a case-insensitive substring match in the current culture, so an empty query
            // lists every chat.
            foreach (var chat in chats.Where(x => x.Name.Contains(query.Text, StringComparison.CurrentCultureIgnoreCase))) {
                var button = Ui.Button(chat.Name, () => {});
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Click += async (_, _) => {
                    if (busy) return;
                    busy = true; list.IsEnabled = query.IsEnabled = false;
                    try {
                        status.Text = "Пересылаем…";
                        // ??= prepares at most once, so repeated attempts reuse the same queued
                        // item.
                        pending ??= await service.Prepare(lease, sourceChat, message.Id, chat.Id);
                        await shell.Services.Outbox.Send(lease, pending.Id);
                        busy = false; window.Close();
                        shell.Status("Сообщение переслано");
                    }
                    catch (Exception e) {
                        // Once an item has been prepared it stays queued in the target chat. The
                        // list is replaced by a button that reads that chat before closing this
                        // window and then opens it.
                        status.Text = Ui.Error(e) + (pending != null ? "\nСообщение сохранено в очереди выбранного чата. Повторите отправку там." : "");
                        if (pending != null) { list.Children.Clear(); list.Children.Add(Ui.Button("Открыть чат с отправкой", () => shell.Run(async () => { var target = pending.Chat; window.Close(); await shell.OpenChat(target); }))); }
                    }
                    finally { busy = false; list.IsEnabled = true; query.IsEnabled = pending == null; }
                };
                list.Children.Add(button);
            }
        }
    }
}
