using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// Picks one reaction for a message: the palette plus reactions already on it, the user's own
/// marked. Choosing one writes it, or removes it when it was the user's, and closes on success.
/// </summary>
public sealed class ReactionPicker : Window
{
    private readonly TaskCompletionSource closed = new();

    public ReactionPicker(Shell shell, BackendClient api, ChatService chats, Lease lease, Message message, bool savedChat = false)
    {
        Owner = shell; Icon = shell.Icon; Title = "Реакция — CaltaTor"; Width = 380; SizeToContent = SizeToContent.Height;
        Background = Ui.Background; WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        string chat = Json.Text(message.Data, "conversation_id");
        var groups = MessageReactionPolicy.Decode(message.Data["windows_reactions"]);
        var status = Ui.Label(savedChat ? "Реакция видна только вам." : "Выберите реакцию.", 13, Ui.Muted);
        var palette = new WrapPanel();
        bool busy = false;
        // Palette emojis come first, then any other emoji already on the message. Distinct keeps
        // an emoji that is in both from getting a second button.
        foreach (var emoji in MessageReactionPolicy.Palette.Concat(groups.Select(group => group.Emoji)).Distinct())
        {
            // Captured per button, and the click writes !reacted. Choosing a marked emoji removes
            // the user's reaction, and choosing any other adds it.
            bool reacted = groups.Any(group => group.Emoji == emoji && group.Reacted);
            var button = Ui.Button(emoji, null, reacted);
            button.FontSize = 20; button.MinWidth = 52; button.Margin = new(0, 0, 6, 6);
            System.Windows.Automation.AutomationProperties.SetName(button, (reacted ? "Убрать реакцию " : "Поставить реакцию ") + emoji);
            button.Click += (_, _) => shell.Run(async () =>
            {
                // One write at a time. The flag and the disabled palette block further clicks
                // until finally re-enables them, which also happens after a failure.
                if (busy) return;
                busy = true; palette.IsEnabled = false; status.Text = "Сохраняем…";
                try
                {
                    await new MessageReactionService(api, shell.Services.Accounts).Set(lease, chat, message.Id, emoji, !reacted);
                    // If the account's lease retired during the write, Check throws
                    // OperationCanceledException and Close is skipped. The catch filter lets that
                    // exception pass to shell.Run instead of showing it as status text.
                    shell.Services.Accounts.Check(lease);
                    Close();
                }
                catch (Exception error) when (error is not OperationCanceledException) { status.Text = Ui.Error(error); }
                finally { busy = false; palette.IsEnabled = true; }
            });
            palette.Children.Add(button);
        }
        var root = Ui.Stack(Ui.Label("Реакция", 22, Ui.Text, true), status, palette, Ui.Button("Отмена", Close, false));
        root.Margin = new(20);
        Content = root;
        Community.CloseOnRetire(this, lease);
        // The task from ShowDialogAsync completes only here, whether the window closes after a
        // write, on Cancel, or through CloseOnRetire.
        Closed += (_, _) => closed.TrySetResult();
    }

    /// <summary>Shows the picker and completes when it closes.</summary>
    public Task ShowDialogAsync()
    {
        // Show, not ShowDialog, so the window is not modal. Callers await the returned task to
        // learn when it has closed.
        Show();
        return closed.Task;
    }
}
