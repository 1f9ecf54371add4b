using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// Standalone chat-history (search) window.
///
/// The window itself is only a shell: title, size and palette. All of
/// its content comes from <see cref="HistoryPanel"/>. The window closes
/// when the panel asks it to, and disposes the panel once it has closed.
/// </summary>
internal sealed class HistoryWindow : Window
{
    /// <summary>
    /// The open callback goes to the panel unchanged; this window never calls it.
    /// </summary>
    public HistoryWindow(Shell shell, Conversation chat, HistoryKind initial,
        Func<string, CancellationToken, Task> open)
    {
        // Setting Owner keeps the window above the shell and lets CenterOwner place it over the
        // shell.
        Owner = shell;
        Icon = shell.Icon;
        Title = "Поиск в переписке — CaltaTor";
        Width = 580;
        Height = 820;
        MinWidth = 420;
        MinHeight = 580;
        Background = Ui.Background;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var panel = new HistoryPanel(shell, chat, initial, open);
        Content = panel;
        // Closed fires after the window has closed, so the panel is disposed only once.
        panel.CloseRequested += Close;
        Closed += (_, _) => panel.Dispose();
    }
}
