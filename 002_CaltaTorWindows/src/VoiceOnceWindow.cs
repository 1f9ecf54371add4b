/*
 * Plays one voice message a single time in a window tied to a lease. The constructor opens the
 * session, and Loaded subscribes to app deactivation, Windows session switches and default audio
 * device changes before Prepare loads the audio. The action button first confirms the start with
 * StartAsync and then switches between pause and resume. Every ending path goes through Retire,
 * which runs once, guarded by the retired flag. Retire releases the player, the cancellation
 * source and the session, then posts the UI cleanup to the dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

public sealed class VoiceOnceWindow : Window
{
    private readonly Shell shell;
    private readonly Lease lease;
    private readonly VoiceOnceSession session;
    private readonly OnceVoiceMemoryPlayer player = new();
    private readonly System.Threading.CancellationTokenSource lifetime;
    private readonly System.Threading.CancellationToken token;
    /// <summary>
    /// Zero until Retire swaps it to 1 with Interlocked.Exchange. Other reads use Volatile.Read
    /// because Retire may be entered from any event source.
    /// </summary>
    private int retired;

    internal bool PlaybackReady => player.Ready;
    internal bool PlaybackPlaying => player.Playing;
    internal bool Retired => System.Threading.Volatile.Read(ref retired) != 0;
    internal bool Busy => busy;
    internal string SessionId => session.SessionId;
    /// <summary>
    /// Raises the Click event directly, so Act runs as if a user had pressed the button.
    /// </summary>
    internal void PressActionForCheck() => action.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    private readonly TextBlock status = Ui.Label("Подготовка записи…", 15, Ui.Muted), clock = Ui.Label("", 28, Ui.Text, true);
    private readonly Button action;
    private readonly bool muted;
    private readonly System.Windows.Threading.DispatcherTimer timer = new()
    {
        Interval = TimeSpan.FromMilliseconds(150)
    };
    /// <summary>
    /// busy keeps Prepare and Act from overlapping across their awaits. playing tracks the pause
    /// toggle. attached is true only while the global handlers are subscribed.
    /// </summary>
    private bool busy, playing, attached;

    public VoiceOnceWindow(Shell shell, Lease lease, Message message, bool muted = false)
    {
        this.shell = shell;
        this.lease = lease;
        this.muted = muted;
        // The session exists before Loaded, so if it closes early, SessionClosed can retire the
        // window before any handler is attached.
        session = shell.Services.VoiceOnce.Open(lease, message);
        // Linked to the lease token, so cancelling the lease or calling Retire cancels the
        // player's preparation through token.
        lifetime = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(lease.Token);
        token = lifetime.Token;
        Owner = shell;
        Title = "Одноразовое голосовое — CaltaTor";
        Width = 440; Height = 360; ResizeMode = ResizeMode.NoResize;
        Background = Ui.Background; Foreground = Ui.Text;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var header = Ui.Label("Прослушать один раз", 24, Ui.Text, true);
        var note = Ui.Label("После начала запись нельзя открыть заново. Закрытие окна или выход из приложения завершит прослушивание.", 13, Ui.Muted);
        note.Margin = new(0, 14, 0, 20);
        status.Margin = new(0, 14, 0, 12);
        action = Ui.Button("Начать прослушивание", () => Act(), true);
        action.IsEnabled = false;
        var close = Ui.Button("Закрыть", Close);
        var stack = Ui.Stack(header, note, clock, status, Ui.Row(action, close));
        stack.Margin = new(26);
        Content = stack;
        session.Closed += SessionClosed;
        player.Ended += () => Retire("Запись прослушана.");
        player.Failed += _ => Retire("Воспроизведение завершено из-за ошибки.");
        Loaded += async (_, _) =>
        {
            // A window retired before it loads never subscribes to the global events and never
            // prepares audio.
            if (System.Threading.Volatile.Read(ref retired) != 0) return;
            attached = true;
            Application.Current.Deactivated += AppDeactivated;
            Microsoft.Win32.SystemEvents.SessionSwitch += SessionSwitch;
            global::Windows.Media.Devices.MediaDevice.DefaultAudioRenderDeviceChanged += RouteChanged;
            await Prepare();
        };
        // Closing by any route retires the window. Because Retire runs only once, a window already
        // retired with a reason simply closes.
        Closing += (_, _) => Retire();
        // Unsubscribe may already have run from Retire; the attached flag makes a second call do
        // nothing.
        Closed += (_, _) => { Unsubscribe(); shell.OnceVoiceClosed(this); };
        // Every 150 ms the account is rechecked against the lease. An OperationCanceledException
        // from that check retires the window instead of updating the clock.
        timer.Tick += (_, _) =>
        {
            if (System.Threading.Volatile.Read(ref retired) != 0) return;
            try
            {
                shell.Services.Accounts.Check(lease);
                clock.Text = MediaViewer.Clock(player.Position.TotalSeconds) + " / " + MediaViewer.Clock(player.Duration.TotalSeconds);
            }
            catch (OperationCanceledException) { Retire("Аккаунт изменился."); }
        };
    }

    /// <summary>
    /// Three stages each run a Check afterwards, so cancellation, an account change or retirement
    /// during an await stops the sequence before the next stage. The button is enabled only after
    /// all three succeed.
    /// </summary>
    private async System.Threading.Tasks.Task Prepare()
    {
        if (busy) return;
        busy = true;
        try
        {
            var bytes = await session.PrepareAsync();
            Check();
            await player.PrepareAsync(bytes, token, muted);
            Check();
            session.ValidatePlayback(player.Duration, true);
            Check();
            clock.Text = MediaViewer.Clock(player.Duration.TotalSeconds);
            status.Text = "Готово к однократному прослушиванию.";
            action.IsEnabled = true;
        }
        catch (Exception error)
        {
            // Skipped when already retired, so the first retirement reason stays on screen.
            if (System.Threading.Volatile.Read(ref retired) == 0) Retire(Ui.Error(error));
        }
        finally { busy = false; }
    }
    /// <summary>
    /// Order matters: token first, then account, then the retired flag. A retirement turns into
    /// OperationCanceledException, which the callers' catch blocks ignore because retired is
    /// already set.
    /// </summary>
    private void Check()
    {
        token.ThrowIfCancellationRequested();
        shell.Services.Accounts.Check(lease);
        if (System.Threading.Volatile.Read(ref retired) != 0) throw new OperationCanceledException();
    }
    /// <summary>
    /// While the session is Opened, the button only toggles pause and resume locally. Otherwise it
    /// asks the server to confirm the start, then plays and starts the clock timer.
    /// </summary>
    private async System.Threading.Tasks.Task Act()
    {
        if (busy || System.Threading.Volatile.Read(ref retired) != 0) return;
        busy = true;
        // Disabled for the whole await so a second click cannot start twice. The finally block
        // re-enables it only if the window is still live.
        action.IsEnabled = false;
        try
        {
            Check();
            if (session.State is VoiceOnceState.Opened)
            {
                if (playing) player.Pause(); else player.Resume();
                playing = !playing;
            }
            else
            {
                status.Text = "Подтверждаем начало…";
                await session.StartAsync();
                Check();
                // Audio starts only after StartAsync has moved the session to Opened; any other
                // state ends the window and nothing plays.
                if (session.State is not VoiceOnceState.Opened) throw new OperationCanceledException();
                player.PlayAfterAcknowledgement();
                playing = true;
                timer.Start();
            }
            // After the first successful start, playing is true, so the button reads "Пауза". The
            // next press flips it to "Продолжить".
            ActionTitle(playing ? "Пауза" : "Продолжить");
            status.Text = playing ? "Одноразовое прослушивание" : "Пауза · запись остаётся доступной только в этом окне";
        }
        catch (VoiceOnceStartUnconfirmed unconfirmed)
        {
            // A start that the server did not confirm keeps the window usable only while the
            // session still allows a retry; otherwise the window retires.
            if (System.Threading.Volatile.Read(ref retired) == 0 && session.CanRetryStart)
            {
                status.Text = unconfirmed.Message;
                ActionTitle("Повторить начало");
            }
            else if (System.Threading.Volatile.Read(ref retired) == 0) Retire(Ui.Error(unconfirmed));
        }
        catch (Exception error)
        {
            if (System.Threading.Volatile.Read(ref retired) == 0) Retire(Ui.Error(error));
        }
        finally
        {
            busy = false;
            if (System.Threading.Volatile.Read(ref retired) == 0) action.IsEnabled = true;
        }
    }

    /// <summary>
    /// Also sets the automation name so assistive tools announce the changed label.
    /// </summary>
    private void ActionTitle(string text)
    {
        action.Content = text;
        System.Windows.Automation.AutomationProperties.SetName(action, text);
    }
    private void SessionClosed() => Retire();
    private void AppDeactivated(object? sender, EventArgs e) => Retire("Прослушивание завершено при выходе из приложения.");
    /// <summary>
    /// Only disconnects, logoff and lock end playback. Other reasons, such as unlock or connect,
    /// are ignored.
    /// </summary>
    private void SessionSwitch(object? sender, Microsoft.Win32.SessionSwitchEventArgs e)
    {
        if (e.Reason is Microsoft.Win32.SessionSwitchReason.ConsoleDisconnect or
            Microsoft.Win32.SessionSwitchReason.RemoteDisconnect or
            Microsoft.Win32.SessionSwitchReason.SessionLogoff or
            Microsoft.Win32.SessionSwitchReason.SessionLock)
            Retire("Сеанс Windows завершён или заблокирован.");
    }
    /// <summary>
    /// Any change of the default output device ends playback.
    /// </summary>
    private void RouteChanged(object? sender, global::Windows.Media.Devices.DefaultAudioRenderDeviceChangedEventArgs e)
    {
        Retire("Устройство звука изменилось. Прослушивание завершено.");
    }
    /// <summary>
    /// The nested finally blocks make sure cancel, lifetime disposal and session disposal still run
    /// if player.Dispose throws. UI work is posted through Dispatcher.BeginInvoke so it runs on the
    /// window's thread whichever thread called Retire. With a reason, the window stays open showing
    /// it; without one, it closes if visible.
    /// </summary>
    public void Retire(string? reason = null)
    {
        if (System.Threading.Interlocked.Exchange(ref retired, 1) != 0) return;
        try { player.Dispose(); }
        finally
        {
            try { lifetime.Cancel(); }
            finally
            {
                lifetime.Dispose(); session.Dispose();
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    timer.Stop();
                    Unsubscribe();
                    action.IsEnabled = false;
                    if (reason is not null) status.Text = reason;
                    else if (IsVisible) Close();
                }));
            }
        }
    }
    private void Unsubscribe()
    {
        // Clearing attached first makes repeated calls from Retire and Closed harmless.
        if (!attached) return;
        attached = false;
        Application.Current.Deactivated -= AppDeactivated;
        Microsoft.Win32.SystemEvents.SessionSwitch -= SessionSwitch;
        global::Windows.Media.Devices.MediaDevice.DefaultAudioRenderDeviceChanged -= RouteChanged;
    }
}
