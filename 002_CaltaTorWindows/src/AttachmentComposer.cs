/*
 * Shows a confirmation window for the files about to be attached. The constructor removes
 * duplicate paths, then builds one card per file with a preview, the file's name and size, and a
 * remove button. All cards share the `chosen` list, and every removal recalculates the send button
 * through `Update`. Pressing send passes a copy of the remaining paths and the trimmed caption to
 * the `queue` callback, then closes the window. The window is also passed with its lease to
 * `Community.CloseOnRetire`.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// Confirms chosen files before anything is queued: every file is listed by name with its size
/// and a remove action, an optional caption goes with the first file, and only "Отправить · N"
/// hands the remaining files to the chat's queue.
/// </summary>
public sealed class AttachmentComposer : Window
{
    private static readonly string[] Pictures = [".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp"];

    public AttachmentComposer(Shell shell, Lease lease, string chatId, string chatTitle, string? replyToId, IReadOnlyList<string> files,
        Action<(IReadOnlyList<string> Files, string Caption)> queue)
    {
        Icon = shell.Icon; Title = "Вложения — CaltaTor"; Width = 560; Height = 640; MinWidth = 420; MinHeight = 420;
        Background = Ui.Background; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Paths that differ only in letter case count as one file, so "A.png" and "a.PNG" produce
        // a single row.
        var chosen = files.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var rows = new StackPanel();
        var caption = Ui.Input("Подпись");
        // The button is assigned further down, and `Update` reads it through the closure, so
        // `Update` runs only after that assignment.
        Button send = null!;
        void Update()
        {
            send.Content = $"Отправить · {chosen.Count}";
            // Sending is allowed for 1 to 100 files; with 101 files the button stays disabled
            // until one is removed.
            send.IsEnabled = chosen.Count is > 0 and <= 100;
        }
        foreach (var file in chosen.ToArray())
        {
            var info = new FileInfo(file);
            FrameworkElement preview = Ui.Symbol("file", 26, Ui.Accent);
            // Only known picture types are decoded, small; anything else is shown as a plain file.
            if (Pictures.Contains(info.Extension.ToLowerInvariant()))
                try { preview = new Image { Source = new BitmapImage(new Uri(info.FullName)) { DecodePixelWidth = 96, CacheOption = BitmapCacheOption.OnLoad }, Stretch = System.Windows.Media.Stretch.UniformToFill }; }
                catch (Exception e) when (e is IOException or NotSupportedException or UriFormatException or UnauthorizedAccessException) { }
            preview.Width = preview.Height = 48; preview.Margin = new(0, 0, 12, 0);
            var row = new DockPanel();
            Border box = null!;
            // Each remove action captures its own file and card. `box` is assigned below, before
            // any click can run.
            var remove = Ui.Icon("close", "Убрать файл", () => { chosen.Remove(file); rows.Children.Remove(box); Update(); });
            DockPanel.SetDock(preview, Dock.Left); DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(preview); row.Children.Add(remove);
            row.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = {
                Ui.LineLabel(info.Name, 14, Ui.Text), Ui.Label(info.Exists ? Size(info.Length) : "Файл недоступен", 12, Ui.Muted) } });
            box = Ui.Box(row, Ui.Card, 8, 14);
            box.Margin = new(0, 0, 0, 6);
            rows.Children.Add(box);
        }
        send = Ui.Button("", () =>
        {
            // This guards against a click that arrives while the list is empty.
            if (chosen.Count == 0) return;
            queue((chosen.ToArray(), caption.Text.Trim()));
            Close();
        });
        Update();
        var header = Ui.Stack(Ui.Label("Отправить в «" + chatTitle + "»", 22, Ui.Text, true),
            Ui.Label(replyToId is null ? "Проверьте файлы перед отправкой." : "Ответ на сообщение · проверьте файлы перед отправкой.", 13, Ui.Muted));
        var footer = Ui.Stack(caption, Ui.Row(Ui.Button("Отмена", Close, false), send));
        var root = new DockPanel { Margin = new(20) };
        DockPanel.SetDock(header, Dock.Top); DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(header); root.Children.Add(footer); root.Children.Add(Ui.Scroll(rows));
        Content = root;
        AutomationProperties.SetName(this, "Вложения для чата " + chatTitle);
        Community.CloseOnRetire(this, lease);
    }

    /// <summary>
    /// Values below 1024 are shown in bytes, larger ones in КБ or МБ with at most one decimal
    /// place: 1536 gives "1.5 КБ" and 3145728 gives "3 МБ".
    /// </summary>
    private static string Size(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} Б",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} КБ",
        _ => $"{bytes / 1048576.0:0.#} МБ",
    };
}
