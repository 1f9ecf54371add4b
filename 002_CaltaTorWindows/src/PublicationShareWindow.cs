using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// Sends a story or reel to one chat as a reference (status_id, status_snapshot.reference_only):
/// the media itself is never copied. The message goes through the ordinary outbox and is queued
/// once; a failed send is retried with the same queued message.
/// </summary>
public sealed class PublicationShareWindow : Window
{
    public PublicationShareWindow(Shell shell, Lease lease, Publication item)
    {
        Title = "Поделиться публикацией — CaltaTor";
        Width = 420; Height = 520; MinWidth = 340; MinHeight = 360;
        Background = Ui.Background; Foreground = Ui.Text; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var status = Ui.Label("Загрузка чатов…", 13, Ui.Muted);
        var chats = new ListBox { Background = Ui.Card, Foreground = Ui.Text, BorderThickness = new(0), MinHeight = 200 };
        Pending? queued = null;
        Button send = null!;
        send = Ui.Button("Отправить публикацию", () => _ = shell.Run(async () =>
        {
            if (chats.SelectedItem is not ListBoxItem { Tag: string chat }) return;
            send.IsEnabled = false;
            try
            {
                // The queued message is kept for the chat it was made for, so a retry after a
                // lost reply sends that same message.
                if (queued is null || queued.Chat != Json.Id(chat))
                    queued = shell.Services.Outbox.Queue(lease, chat, Json.Obj(("message_type", "text"), ("content", ""), ("status_id", item.Id),
                        ("status_snapshot", Json.Obj(("reference_only", true), ("content_kind", item.Reel ? "reel" : "story"))),
                        ("created_at", DateTimeOffset.UtcNow.ToString("O"))));
                await shell.Services.Outbox.Send(lease, queued.Id);
                shell.Status("Публикация отправлена");
                Close();
            }
            catch (Exception error) when (error is not OperationCanceledException) { status.Text = Ui.Error(error); }
            finally { send.IsEnabled = chats.SelectedItem is not null; }
        }));
        send.IsEnabled = false;
        chats.SelectionChanged += (_, _) => send.IsEnabled = chats.SelectedItem is not null;
        var layout = new DockPanel { Margin = new(20) };
        var header = Ui.Stack(Ui.Label("Кому отправить", 20, Ui.Text, true), status);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(send, Dock.Bottom);
        send.Margin = new(0, 12, 0, 0);
        layout.Children.Add(header); layout.Children.Add(send); layout.Children.Add(chats);
        Content = layout;
        var retired = lease.Token.Register(() => Dispatcher.BeginInvoke(Close));
        Closed += (_, _) => retired.Dispose();
        Loaded += (_, _) => _ = shell.Run(async () =>
        {
            var inbox = await shell.Services.Chats.Inbox(lease);
            shell.Services.Accounts.Check(lease);
            foreach (var chat in inbox.Where(c => c.Type != "channel" || Json.Flag(c.Data, "can_send", true)))
                chats.Items.Add(new ListBoxItem { Content = chat.Name, Tag = chat.Id, Padding = new(10, 8, 10, 8) });
            status.Text = chats.Items.Count == 0 ? "Нет чатов для отправки" : "";
        });
    }
}
