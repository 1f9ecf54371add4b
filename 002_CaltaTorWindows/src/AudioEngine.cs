using System.Diagnostics;
using System.Windows.Media;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

/// <summary>
/// The one audio player of the program (voice messages and music), shown by the mini-player. A
/// track belongs to the lease it was started under: retiring that lease stops it and clears it.
/// Position is kept as a clock over the native player, so it is exact right after a seek or pause.
/// </summary>
public sealed class AudioEngine
{
    private readonly Shell shell;
    private readonly MediaPlayer player = new() { Volume = 1 };
    private MediaStore? store;
    private IDisposable? file;
    private CancellationTokenRegistration retire;
    private double anchor;
    private long since;

    internal AudioEngine(Shell shell)
    {
        this.shell = shell;
        player.MediaOpened += (_, _) => { Ready = true; since = Stopwatch.GetTimestamp(); Changed?.Invoke(); };
        player.MediaFailed += (_, _) => { Error = "Не удалось воспроизвести аудио."; Playing = false; Changed?.Invoke(); };
        player.MediaEnded += (_, _) => { player.Pause(); player.Position = TimeSpan.Zero; anchor = 0; Playing = false; Changed?.Invoke(); };
    }

    public event Action? Changed;
    /// <summary>
    /// Raised whenever playback starts or resumes, so other players can fall silent.
    /// </summary>
    public event Action? Started;
    public string Identity { get; private set; } = "";
    public string Chat { get; private set; } = "";
    public string Title { get; private set; } = "";
    public bool Music { get; private set; }
    public bool Ready { get; private set; }
    public bool Playing { get; private set; }
    public string Error { get; private set; } = "";
    public double Speed { get; private set; } = 1;
    public double Duration => player.NaturalDuration.HasTimeSpan ? player.NaturalDuration.TimeSpan.TotalSeconds : 0;
    public double Position => Math.Min(Duration > 0 ? Duration : double.MaxValue, anchor + (Playing && Ready ? Stopwatch.GetElapsedTime(since).TotalSeconds * Speed : 0));
    public double Volume { get => player.Volume; set { player.Volume = Math.Clamp(value, 0, 1); Changed?.Invoke(); } }

    public async Task Play(Lease lease, string id, string chatId, string mediaUrl, string title, bool music)
    {
        Stop();
        var own = store = new MediaStore(shell.Services.Api, shell.Services.Accounts, lease);
        Identity = id; Chat = chatId; Title = title; Music = music;
        retire = lease.Token.Register(() => shell.Dispatcher.BeginInvoke(() => { if (store == own) Stop(); }));
        Changed?.Invoke();
        try
        {
            var handle = await own.Acquire(mediaUrl);
            if (store != own) { handle.Dispose(); return; }
            file = handle;
            player.Open(new Uri(handle.Path));
            player.SpeedRatio = Speed;
            Resume();
        }
        catch (Exception failure)
        {
            // A retired lease or a newer track already cleared this one.
            if (store != own || failure is OperationCanceledException) return;
            Error = Ui.Error(failure);
            Changed?.Invoke();
        }
    }

    public void Seek(double seconds)
    {
        if (file is null) return;
        anchor = Math.Clamp(seconds, 0, Duration > 0 ? Duration : seconds);
        since = Stopwatch.GetTimestamp();
        player.Position = TimeSpan.FromSeconds(anchor);
        Changed?.Invoke();
    }

    public void Pause()
    {
        if (!Playing) return;
        anchor = Position;
        player.Pause();
        Playing = false;
        Changed?.Invoke();
    }

    public void Toggle()
    {
        if (Playing) Pause();
        else if (file is not null) Resume();
    }

    private void Resume()
    {
        since = Stopwatch.GetTimestamp();
        player.Play();
        Playing = true;
        Started?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>
    /// Cycles 1 → 1.5 → 2 → 1.
    /// </summary>
    public void ChangeSpeed()
    {
        anchor = Position;
        since = Stopwatch.GetTimestamp();
        Speed = Speed switch { 1 => 1.5, 1.5 => 2, _ => 1 };
        player.SpeedRatio = Speed;
        Changed?.Invoke();
    }

    public void Stop()
    {
        retire.Dispose();
        player.Close();
        file?.Dispose(); file = null;
        store?.Dispose(); store = null;
        Identity = Chat = Title = Error = "";
        Ready = Playing = false;
        anchor = 0;
        Changed?.Invoke();
    }
}
