/*
 * Shows a card-styled bar that mirrors the shared audio engine's state and sends the user's
 * actions back to it. The constructor builds the buttons, the seek slider and a context menu
 * holding volume and a jump to the track's chat, then subscribes Update to the engine's Changed
 * event and to a 250 ms timer. The timer runs only while audio plays, so the clock and slider keep
 * moving between engine events. Update writes slider values inside the updating flag so that its
 * own writes are not taken for user seeks.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;

namespace CaltaTor.Windows.Chrome;

/// <summary>
/// The compact player of shell.Audio. There is one, owned by the shell: it sits under the chat
/// header in the chats section and above the page elsewhere, and shows while a track is loaded.
/// Volume and "go to chat" live in its context menu to keep the row to four buttons.
/// </summary>
public sealed class AudioMiniPlayer : Border
{
    private readonly AudioEngine audio;
    private readonly Button play, speed;
    private readonly Slider progress = Ui.AudioSeek("Позиция аудио");
    private readonly TextBlock title = Ui.LineLabel("", 14, Ui.Text), time = Ui.LineLabel("", 12, Ui.Muted);
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    /// <summary>
    /// True only while Update writes Maximum and Value, so the ValueChanged handler ignores those
    /// writes instead of seeking back to them.
    /// </summary>
    private bool updating;

    internal AudioMiniPlayer(Shell shell)
    {
        audio = shell.Audio;
        Background = Ui.Card;
        CornerRadius = new(16);
        Padding = new(8, 4, 8, 4);
        MaxHeight = 68;
        play = Ui.Icon("play", "Воспроизвести", audio.Toggle);
        // Math.Max clamps the jump at the start, e.g. at 9 s it seeks to 0, not −6.
        var back = Ui.Button("−15 с", () => audio.Seek(Math.Max(0, audio.Position - 15)), false);
        speed = Ui.Button("1×", audio.ChangeSpeed, false);
        var close = Ui.Icon("close", "Закрыть плеер", audio.Stop);
        foreach (var button in new[] { play, back, speed, close }) { button.MinHeight = 44; button.MinWidth = 44; button.Margin = new(2, 0, 2, 0); }
        progress.Minimum = 0;
        progress.ValueChanged += (_, e) => { if (!updating) audio.Seek(e.NewValue); };
        var volume = new Slider { Minimum = 0, Maximum = 1, Width = 140, Value = audio.Volume };
        AutomationProperties.SetName(volume, "Громкость аудио");
        volume.ValueChanged += (_, e) => audio.Volume = e.NewValue;
        ContextMenu = new ContextMenu();
        ContextMenu.Items.Add(new MenuItem { Header = Ui.Row(Ui.Label("Громкость", 13, Ui.Text), volume), StaysOpenOnClick = true });
        var toChat = new MenuItem { Header = "Перейти к чату" };
        // An empty Chat means the track has no chat, so the item does nothing.
        toChat.Click += (_, _) => { if (audio.Chat.Length > 0) _ = shell.Run(() => shell.OpenChat(audio.Chat)); };
        ContextMenu.Items.Add(toChat);
        var middle = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(6, 0, 6, 0) };
        middle.Children.Add(new DockPanel { Children = { time, title } });
        DockPanel.SetDock(time, Dock.Right);
        middle.Children.Add(progress);
        var row = new DockPanel();
        // Docking follows insertion order: play then back on the left, close outermost on the
        // right with speed inside it; middle, added last, fills the remaining width.
        foreach (var (button, dock) in new[] { (play, Dock.Left), (back, Dock.Left), (close, Dock.Right), (speed, Dock.Right) }) { DockPanel.SetDock(button, dock); row.Children.Add(button); }
        row.Children.Add(middle);
        Child = row;
        timer.Tick += (_, _) => Update();
        audio.Changed += Update;
        Update();
    }

    private void Update()
    {
        // The player stays collapsed while no track identity is set.
        Visibility = audio.Identity.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        if (audio.Playing) timer.Start(); else timer.Stop();
        // Priority is error text, then track title, then a generic music or voice-message label
        // chosen by the Music flag.
        title.Text = audio.Error.Length > 0 ? audio.Error : audio.Title.Length > 0 ? audio.Title : audio.Music ? "Музыка" : "Голосовое сообщение";
        time.Text = Clock(audio.Position) + " / " + Clock(audio.Duration);
        play.Content = Ui.Symbol(audio.Playing ? "pause" : "play", 20, Ui.Text);
        AutomationProperties.SetName(play, audio.Playing ? "Пауза" : "Воспроизвести");
        speed.Content = audio.Speed.ToString("0.#") + "×";
        updating = true;
        // The 0.1 floor keeps Maximum above Minimum when the duration is still 0.
        progress.Maximum = Math.Max(audio.Duration, 0.1);
        progress.Value = audio.Position;
        updating = false;
    }

    /// <summary>
    /// Custom TimeSpan minutes only count 0–59, so an hour or more needs the hour field: 75 s gives
    /// 1:15, 3725 s gives 1:02:05.
    /// </summary>
    private static string Clock(double seconds) => TimeSpan.FromSeconds(seconds).ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
}
