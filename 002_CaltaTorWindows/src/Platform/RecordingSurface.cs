using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.MediaProperties;
using Windows.Media.Render;
using WinBuffer = Windows.Storage.Streams.Buffer;

namespace CaltaTor.Windows.Platform;

/// <summary>A finished voice recording: a PCM16 mono WAV.</summary>
public sealed record RecordedClip(byte[] Bytes, TimeSpan Duration);

/// <summary>
/// Press and hold on the microphone button: dragging up past 60 px locks the recording so it goes
/// on hands-free, dragging left past 90 px cancels it, otherwise releasing sends it.
/// </summary>
public sealed class RecordingGesture
{
    public enum Outcome { Hold, Lock, Cancel }

    public Outcome Track(Point origin, Point current) =>
        origin.Y - current.Y > 60 ? Outcome.Lock : origin.X - current.X > 90 ? Outcome.Cancel : Outcome.Hold;
}

/// <summary>
/// Captures a voice message through an AudioGraph from the default microphone into memory as
/// PCM16 mono: at the device rate normally, at 48 kHz for a once-only message (what
/// OnceVoiceAacEncoder accepts). The synthetic source, used by the offline checks instead of a
/// microphone, is a 440 Hz tone at 48 kHz. Video notes are not recorded. At most 20 minutes are
/// kept; buffers are wiped on Finish and Dispose.
/// </summary>
public sealed class RecordingSurface : Grid, IDisposable
{
    private const int MaximumSeconds = 1200;
    private readonly MemoryStream pcm = new();
    private readonly Stopwatch clock = new();
    private AudioGraph? graph;
    private AudioFrameOutputNode? output;
    private Timer? tone;
    private int rate = 48_000, channels = 1;
    private long pcmBytes, toneSamples;
    private bool started, finished, paused;

    public long PcmBytes => Interlocked.Read(ref pcmBytes);
    /// <summary>How far Start got: idle, graph, microphone, synthetic, recording.</summary>
    public string StartupStage { get; private set; } = "idle";
    /// <summary>What delivered the last captured audio: none, microphone, synthetic.</summary>
    public string LastCapturePhase { get; private set; } = "none";
    public TimeSpan Elapsed => TimeSpan.FromSeconds(PcmBytes / (rate * 2.0));
    /// <summary>Peak of the latest audio, 0 to 1, for a level display.</summary>
    public double Level { get; private set; }

    /// <summary>While paused nothing is recorded.</summary>
    public bool Paused
    {
        get => paused;
        set
        {
            paused = value;
            if (value) clock.Stop(); else if (started && !finished) clock.Start();
        }
    }

    /// <summary>Only voice is recorded: video must be false.</summary>
    public async Task Start(bool video, CancellationToken token, bool once = false, bool synthetic = false)
    {
        if (video) throw new NotSupportedException("Видеосообщения не записываются.");
        if (started) throw new InvalidOperationException("Запись уже идёт.");
        started = true;
        if (synthetic)
        {
            StartupStage = "synthetic";
            tone = new Timer(_ => Tone(), null, 0, 20);
        }
        else await StartAudio(once, token);
        clock.Start();
        StartupStage = "recording";
    }

    private async Task StartAudio(bool once, CancellationToken token)
    {
        StartupStage = "graph";
        var settings = new AudioGraphSettings(AudioRenderCategory.Speech);
        if (once)
        {
            var format = AudioEncodingProperties.CreatePcm(48_000, 1, 32);
            format.Subtype = MediaEncodingSubtypes.Float;
            settings.EncodingProperties = format;
        }
        var created = await AudioGraph.CreateAsync(settings).AsTask(token);
        if (created.Status != AudioGraphCreationStatus.Success) throw new ClientException("Не удалось открыть звуковое устройство.");
        graph = created.Graph;
        rate = (int)graph.EncodingProperties.SampleRate; channels = Math.Max(1, (int)graph.EncodingProperties.ChannelCount);
        StartupStage = "microphone";
        var input = await graph.CreateDeviceInputNodeAsync(MediaCategory.Speech).AsTask(token);
        if (input.Status != AudioDeviceNodeCreationStatus.Success)
            throw new ClientException(input.Status == AudioDeviceNodeCreationStatus.AccessDenied ? "Нет доступа к микрофону. Разрешите его в параметрах конфиденциальности Windows." : "Микрофон не найден или занят другим приложением.");
        output = graph.CreateFrameOutputNode();
        input.DeviceInputNode.AddOutgoingConnection(output);
        graph.QuantumStarted += (_, _) => Quantum();
        graph.Start();
    }

    private void Quantum()
    {
        if (output is not { } node || finished) return;
        using var frame = node.GetFrame();
        using var buffer = frame.LockBuffer(AudioBufferAccessMode.Read);
        var copy = WinBuffer.CreateCopyFromMemoryBuffer(buffer);
        var length = (int)Math.Min(buffer.Length, copy.Length);
        if (length < 4) return;
        var samples = MemoryMarshal.Cast<byte, float>(copy.ToArray(0, length).AsSpan());
        var frames = samples.Length / channels;
        var bytes = new byte[frames * 2];
        float peak = 0;
        for (int i = 0; i < frames; i++)
        {
            float sum = 0;
            for (int c = 0; c < channels; c++) sum += samples[i * channels + c];
            var sample = Math.Clamp(sum / channels, -1f, 1f);
            peak = Math.Max(peak, Math.Abs(sample));
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), (short)(sample * short.MaxValue));
        }
        LastCapturePhase = "microphone";
        Append(bytes, peak);
    }

    private void Tone()
    {
        byte[] bytes;
        lock (clock)
        {
            var due = (long)(clock.Elapsed.TotalSeconds * rate);
            if (due <= toneSamples) return;
            bytes = new byte[(due - toneSamples) * 2];
            for (int i = 0; i < bytes.Length / 2; i++)
                BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2), (short)(0.2 * short.MaxValue * Math.Sin(2 * Math.PI * 440 * (toneSamples + i) / rate)));
            toneSamples = due;
        }
        LastCapturePhase = "synthetic";
        Append(bytes, 0.2f);
    }

    private void Append(byte[] bytes, float peak)
    {
        if (paused || finished) return;
        lock (pcm)
        {
            if (pcm.Length + bytes.Length > (long)rate * 2 * MaximumSeconds) return;
            pcm.Write(bytes);
        }
        Interlocked.Add(ref pcmBytes, bytes.Length);
        Level = peak;
    }

    /// <summary>Stops capturing and returns the recording; an empty recording throws ClientException.</summary>
    public Task<RecordedClip> Finish(CancellationToken token)
    {
        if (!started || finished) throw new InvalidOperationException("Запись не идёт.");
        finished = true;
        clock.Stop();
        Stop();
        lock (pcm)
        {
            try
            {
                if (pcm.Length < 2) throw new ClientException("Запись пуста.");
                var data = pcm.GetBuffer().AsSpan(0, (int)pcm.Length);
                var wav = new byte[44 + data.Length];
                "RIFF"u8.CopyTo(wav); BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4), 36 + data.Length);
                "WAVEfmt "u8.CopyTo(wav.AsSpan(8)); BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
                BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20), 1); BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22), 1);
                BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24), rate); BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(28), rate * 2);
                BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(32), 2); BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34), 16);
                "data"u8.CopyTo(wav.AsSpan(36)); BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), data.Length);
                data.CopyTo(wav.AsSpan(44));
                return Task.FromResult(new RecordedClip(wav, Elapsed));
            }
            finally { Wipe(); }
        }
    }

    private void Stop()
    {
        tone?.Dispose(); tone = null;
        graph?.Stop(); graph?.Dispose(); graph = null;
    }

    private void Wipe()
    {
        lock (pcm)
        {
            CryptographicOperations.ZeroMemory(pcm.GetBuffer());
            pcm.SetLength(0);
        }
    }

    public void Dispose()
    {
        finished = true;
        Stop();
        Wipe();
    }
}
