/*
 * Plays one voice message from memory, and only once. PrepareAsync copies the bytes into an
 * in-memory stream, attaches it to a MediaPlayer whose system media controls are turned off, and
 * waits up to 20 seconds for Opened to accept the media. Opened requires exactly one AAC audio
 * track, no video, and a duration up to 1202 seconds. Playback starts only through
 * PlayAfterAcknowledgement. Ending, failure, cancellation or explicit disposal all tear everything
 * down through Dispose. Every state change happens under one lock.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using Windows.Media;
using Windows.Media.Core;
using Windows.Media.MediaProperties;
using Windows.Media.Playback;
using Windows.Storage.Streams;
using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;

/// <summary>
/// The encoded bytes of a message and its length in whole seconds.
/// </summary>
public sealed record OnceVoiceEncoded(byte[] Bytes, int Seconds);

public sealed class OnceVoiceMemoryPlayer : IDisposable
{
    private readonly object gate = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps the awaiting PrepareAsync from running inline inside
    /// Opened's lock on the media event thread.
    /// </summary>
    private readonly TaskCompletionSource opened = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    private MediaPlayer? player;
    private MediaSource? source;
    private MediaPlaybackItem? item;
    private InMemoryRandomAccessStream? stream;
    private CancellationTokenRegistration cancellation;
    /// <summary>
    /// prepared is set by Opened, committed by the first acknowledged play, and ended by
    /// MediaEnded; disposed locks out all later calls.
    /// </summary>
    private bool disposed, prepared, committed, ended;

    public event Action? Ended;
    public event Action<Exception>? Failed;

    public TimeSpan Duration { get; private set; }
    public uint SampleRate { get; private set; }
    public uint Channels { get; private set; }
    public string Codec { get; private set; } = "";
    public bool Ready { get { lock (gate) return prepared && !disposed; } }
    public bool Playing { get { lock (gate) return !disposed && player?.PlaybackSession.PlaybackState == MediaPlaybackState.Playing; } }
    public TimeSpan Position { get { lock (gate) return disposed ? TimeSpan.Zero : player?.PlaybackSession.Position ?? TimeSpan.Zero; } }

    internal bool TransportDisabled
    {
        get
        {
            lock (gate)
                return player is not null && !player.CommandManager.IsEnabled
                                          && !player.SystemMediaTransportControls.IsEnabled;
        }
    }

    public async Task PrepareAsync(ReadOnlyMemory<byte> bytes, CancellationToken ct, bool muted = false)
    {
        ct.ThrowIfCancellationRequested();
        // Accepts 16 bytes to 32 MiB.
        if (bytes.Length is < 16 or > 32 * 1024 * 1024)
            throw new ClientException("Голосовое сообщение повреждено или слишком велико.");
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (player is not null) throw new InvalidOperationException("One memory player per visit.");
            stream = new InMemoryRandomAccessStream();
            player = new MediaPlayer
            {
                AutoPlay = false,
                IsLoopingEnabled = false,
                Volume = muted ? 0 : 0.75
            };
            // Turning both off keeps media keys and the system overlay from starting or seeking
            // the clip outside this class.
            player.CommandManager.IsEnabled = false;
            player.SystemMediaTransportControls.IsEnabled = false;
            player.MediaOpened += Opened;
            player.MediaFailed += OnFailed;
            player.MediaEnded += OnEnded;
        }
        // If ct is already cancelled, Register runs Dispose at once, so the disposed check just
        // below throws.
        cancellation = ct.Register(Dispose);
        byte[] bytesCopy = bytes.ToArray();
        try
        {
            InMemoryRandomAccessStream? currentStream;
            lock (gate) { ObjectDisposedException.ThrowIf(disposed, this); currentStream = stream; }
            await currentStream!.WriteAsync(bytesCopy.AsBuffer()).AsTask(ct);
            ct.ThrowIfCancellationRequested();
            lock (gate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                currentStream.Seek(0);
                // The content type is fixed as audio/mp4; Opened then checks the tracks that were
                // actually decoded.
                source = MediaSource.CreateFromStream(currentStream, "audio/mp4");
                item = new MediaPlaybackItem(source);
                player!.Source = item;
            }
            await opened.Task.WaitAsync(TimeSpan.FromSeconds(20), ct);
            ct.ThrowIfCancellationRequested();
        }
        catch { Dispose(); throw; }
        finally { CryptographicOperations.ZeroMemory(bytesCopy); }
    }

    private void Opened(MediaPlayer sender, object args)
    {
        lock (gate)
        {
            if (disposed || sender != player) return;
            try
            {
                TimeSpan duration = sender.PlaybackSession.NaturalDuration;
                // Any failed check goes to the opened task as an exception, so PrepareAsync throws
                // and disposes the player.
                if (item?.AudioTracks.Count != 1 || item.VideoTracks.Count != 0
                    || duration <= TimeSpan.Zero || duration.TotalSeconds > 1202
                    || !string.Equals(item.AudioTracks[0].GetEncodingProperties().Subtype,
                                      "AAC", StringComparison.OrdinalIgnoreCase))
                    throw new ClientException("Одноразовое сообщение должно содержать только голос в формате AAC/M4A.");
                AudioEncodingProperties track = item.AudioTracks[0].GetEncodingProperties();
                Duration = duration;
                SampleRate = track.SampleRate;
                Channels = track.ChannelCount;
                Codec = track.Subtype;
                prepared = true;
                opened.TrySetResult();
            }
            catch (Exception exception) { opened.TrySetException(exception); }
        }
    }

    private void OnFailed(MediaPlayer sender, MediaPlayerFailedEventArgs args)
    {
        Action<Exception>? failed;
        ClientException error = new("Windows не смогла воспроизвести это одноразовое сообщение.");
        // The handler is read under the lock but called after Dispose, outside it, so a subscriber
        // can call back into this object without deadlocking.
        lock (gate) { if (disposed || sender != player) return; opened.TrySetException(error); failed = Failed; }
        Dispose();
        failed?.Invoke(error);
    }

    private void OnEnded(MediaPlayer sender, object args)
    {
        Action? ended;
        // After Dispose, Playing is false and Resume throws, so the clip can't be replayed.
        lock (gate) { if (disposed || sender != player) return; this.ended = true; ended = Ended; }
        Dispose();
        ended?.Invoke();
    }

    public void PlayAfterAcknowledgement()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            // Throws on a second call, so the single acknowledged start can't be repeated; Resume
            // is the only way to continue after Pause.
            if (!prepared || committed || ended) throw new InvalidOperationException(
                "Playback is not ready for its first acknowledged start.");
            committed = true;
            player!.Play();
        }
    }
    /// <summary>
    /// Silently does nothing before the first start or after disposal.
    /// </summary>
    public void Pause() { lock (gate) if (!disposed && committed) player?.Pause(); }
    public void Resume()
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!committed || ended) throw new InvalidOperationException();
            player!.Play();
        }
    }
    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            prepared = false;
            // Cancels a PrepareAsync that is still waiting; a task that has already finished is
            // left as it is.
            opened.TrySetCanceled();
            if (player is not null)
            {
                MediaPlayer currentPlayer = player;
                player = null;
                try
                {
                    currentPlayer.MediaOpened -= Opened;
                    currentPlayer.MediaFailed -= OnFailed;
                    currentPlayer.MediaEnded -= OnEnded;
                }
                catch { }
                try { currentPlayer.Pause(); currentPlayer.Source = null; } catch { }
                try { currentPlayer.Dispose(); } catch { }
            }
            item = null;
            if (source is not null) { MediaSource current = source; source = null; try { current.Dispose(); } catch { } }
            // The stream's size is set to zero before disposal to release its buffer; each cleanup
            // step is wrapped separately so one failure doesn't skip the rest.
            if (stream is not null) { InMemoryRandomAccessStream current = stream; stream = null; try { current.Size = 0; } catch { } try { current.Dispose(); } catch { } }
        }
        // Done outside the lock. When disposal happens before PrepareAsync registers, the
        // registration is still default and Unregister does nothing.
        cancellation.Unregister();
    }
}
