/*
 * A chat card for one voice message: a 44-pixel play button, a thin progress bar and a time label.
 * A click goes through shell.Run; if the shell's audio engine already holds this message (its
 * Identity equals the message id), the click toggles pause, otherwise it starts playback of the
 * message's media. A 250 ms DispatcherTimer, running only while the card is loaded, calls Update,
 * which polls the engine and redraws the icon, the accessible name, the progress and the remaining
 * time.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// A voice message in the chat: play or pause through the shell's audio engine, its progress and
/// its length. The shell's mini-player takes over once playback starts.
/// </summary>
public sealed class VoiceMessageCard : Border
{
    private readonly Shell shell;
    private readonly Message message;
    private readonly Button play;
    private readonly ProgressBar progress = new() { Height = 4, Minimum = 0, Maximum = 1, MinWidth = 120, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock time;
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly double length;

    public VoiceMessageCard(Shell shell, Lease lease, string chatId, Message message)
    {
        this.shell = shell; this.message = message;
        // The stored duration from media_duration; it is what the card shows whenever this message
        // is not the one loaded in the engine.
        length = Json.Number(message.Data, "media_duration");
        play = Ui.Icon("play", "Воспроизвести голосовое сообщение", () => shell.Run(async () =>
        {
            // Current is read at click time, so a second click on a playing card pauses or resumes
            // it instead of starting it again.
            if (Current) { shell.Audio.Toggle(); return; }
            await shell.Audio.Play(lease, message.Id, chatId, message.Media!, "Голосовое сообщение", false);
        }));
        play.Width = play.Height = 44;
        time = Ui.Label(MediaViewer.Clock(length), 12, Ui.Muted);
        var row = new DockPanel { MaxWidth = 320 };
        DockPanel.SetDock(play, Dock.Left); DockPanel.SetDock(time, Dock.Right);
        time.VerticalAlignment = VerticalAlignment.Center; time.Margin = new(10, 0, 0, 0); progress.Margin = new(8, 0, 0, 0);
        // Progress is added last so that, as the last child of a DockPanel, it fills the width
        // left between the docked button and time label.
        row.Children.Add(play); row.Children.Add(time); row.Children.Add(progress);
        Child = row;
        AutomationProperties.SetName(this, "Голосовое сообщение, " + MediaViewer.Clock(length));
        timer.Tick += (_, _) => Update();
        // Updating on load paints the right state at once instead of after the first 250 ms tick;
        // stopping on unload ends polling for cards that left the view.
        Loaded += (_, _) => { timer.Start(); Update(); };
        Unloaded += (_, _) => timer.Stop();
    }

    private bool Current => shell.Audio.Identity == message.Id;

    private void Update()
    {
        bool playing = Current && shell.Audio.Playing;
        play.Content = Ui.Symbol(playing ? "pause" : "play", 20, Ui.Accent);
        AutomationProperties.SetName(play, playing ? "Пауза" : "Воспроизвести голосовое сообщение");
        // Uses the engine's duration only while it is positive; otherwise the stored length.
        double duration = Current && shell.Audio.Duration > 0 ? shell.Audio.Duration : length;
        // Example: position 3 s of 12 s gives 0.25; the clamp keeps the bar within its 0..1 range.
        progress.Value = Current && duration > 0 ? Math.Clamp(shell.Audio.Position / duration, 0, 1) : 0;
        // Remaining time for the playing message; Max(0) shows 0:00 rather than a negative time if
        // the position passes the duration, e.g. 12.3 s of 12 s.
        time.Text = MediaViewer.Clock(Current ? Math.Max(0, duration - shell.Audio.Position) : length);
    }
}
