using System.Buffers.Binary;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using CaltaTor.Core;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Devices;
using Windows.Media.MediaProperties;
using Windows.Media.Render;
using Windows.Storage.Streams;
using WinBuffer = Windows.Storage.Streams.Buffer;
using Brushes = System.Windows.Media.Brushes;
using PixelFormats = System.Windows.Media.PixelFormats;
using Stretch = System.Windows.Media.Stretch;

namespace CaltaTor.Windows.Platform;

/// <summary>A finished recording: a PCM16 mono WAV for voice, an MP4 for a video note.</summary>
public sealed record RecordedClip(byte[] Bytes, string Mime, TimeSpan Duration);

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
/// Captures a voice message or a round video note. Voice goes through an AudioGraph from the
/// default microphone into memory as PCM16 mono: at the device rate normally, at 48 kHz for a
/// once-only message (what OnceVoiceAacEncoder accepts). The synthetic source, used by the offline
/// checks instead of a microphone, is a 440 Hz tone at 48 kHz. A video note is recorded by
/// MediaCapture as MP4 with a live preview. At most 20 minutes are kept; buffers are wiped on
/// Finish and Dispose.
/// </summary>
public sealed class RecordingSurface : Grid, IDisposable
{
    private const int Seconds = 1200;
    private readonly MemoryStream pcm = new();
    private readonly Image preview = new() { Stretch = Stretch.UniformToFill };
    private readonly Stopwatch clock = new();
    private AudioGraph? graph;
    private AudioFrameOutputNode? output;
    private Timer? tone;
    private MediaCapture? camera;
    private LowLagMediaRecording? recording;
    private InMemoryRandomAccessStream? video;
    private MediaFrameReader? reader;
    private int rate = 48_000, channels = 1, frameBusy;
    private long pcmBytes, toneSamples;
    private bool videoMode, started, finished, paused;

    public RecordingSurface()
    {
        Children.Add(preview);
    }

    public long PcmBytes => Interlocked.Read(ref pcmBytes);
    /// <summary>How far Start got: idle, graph, microphone, synthetic, camera, recording.</summary>
    public string StartupStage { get; private set; } = "idle";
    /// <summary>What delivered the last captured audio: none, microphone, synthetic.</summary>
    public string LastCapturePhase { get; private set; } = "none";
    public TimeSpan Elapsed => videoMode ? clock.Elapsed : TimeSpan.FromSeconds(PcmBytes / (rate * 2.0));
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
            if (recording is not null) _ = value ? recording.PauseAsync(MediaCapturePauseBehavior.RetainHardwareResources).AsTask() : recording.ResumeAsync().AsTask();
        }
    }

    public async Task Start(bool video, CancellationToken token, bool once = false, bool synthetic = false)
    {
        if (started) throw new InvalidOperationException("Запись уже идёт.");
        started = true; videoMode = video;
        if (video) await StartVideo(token);
        else if (synthetic)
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
            if (pcm.Length + bytes.Length > (long)rate * 2 * Seconds) return;
            pcm.Write(bytes);
        }
        Interlocked.Add(ref pcmBytes, bytes.Length);
        Level = peak;
    }

    private async Task StartVideo(CancellationToken token)
    {
        StartupStage = "camera";
        preview.Clip = null;
        SizeChanged += (_, _) => preview.Clip = new System.Windows.Media.EllipseGeometry(new Rect(RenderSize));
        camera = new MediaCapture();
        try
        {
            await camera.InitializeAsync(new MediaCaptureInitializationSettings
            {
                StreamingCaptureMode = StreamingCaptureMode.AudioAndVideo, SharingMode = MediaCaptureSharingMode.ExclusiveControl, MemoryPreference = MediaCaptureMemoryPreference.Cpu
            }).AsTask(token);
        }
        catch (UnauthorizedAccessException) { throw new ClientException("Нет доступа к камере или микрофону. Разрешите их в параметрах конфиденциальности Windows."); }
        catch (COMException) { throw new ClientException("Камера не найдена или занята другим приложением."); }
        video = new InMemoryRandomAccessStream();
        recording = await camera.PrepareLowLagRecordToStreamAsync(MediaEncodingProfile.CreateMp4(VideoEncodingQuality.Vga), video).AsTask(token);
        await recording.StartAsync().AsTask(token);
        // The preview is a convenience: a camera that cannot feed a frame reader still records.
        try
        {
            if (camera.FrameSources.Values.FirstOrDefault(s => s.Info.SourceKind == MediaFrameSourceKind.Color) is { } source)
            {
                reader = await camera.CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8).AsTask(token);
                reader.FrameArrived += (sender, _) => Frame(sender);
                await reader.StartAsync().AsTask(token);
            }
        }
        catch (COMException) { }
    }

    /// <summary>Shows the newest camera frame; frames arriving while one is being drawn are skipped.</summary>
    private void Frame(MediaFrameReader sender)
    {
        if (Interlocked.Exchange(ref frameBusy, 1) == 1) return;
        using var frame = sender.TryAcquireLatestFrame();
        if (frame?.VideoMediaFrame?.SoftwareBitmap is not { } bitmap) { frameBusy = 0; return; }
        using var converted = SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        int width = converted.PixelWidth, height = converted.PixelHeight;
        var buffer = new WinBuffer((uint)(width * height * 4));
        converted.CopyToBuffer(buffer);
        var pixels = buffer.ToArray();
        Dispatcher.InvokeAsync(() =>
        {
            if (preview.Source is not WriteableBitmap target || target.PixelWidth != width || target.PixelHeight != height)
                preview.Source = target = new WriteableBitmap(width, height, 96, 96, PixelFormats.Pbgra32, null);
            target.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
            frameBusy = 0;
        });
    }

    /// <summary>Stops capturing and returns the recording; an empty voice recording throws ClientException.</summary>
    public async Task<RecordedClip> Finish(CancellationToken token)
    {
        if (!started || finished) throw new InvalidOperationException("Запись не идёт.");
        finished = true;
        clock.Stop();
        if (videoMode)
        {
            await recording!.StopAsync().AsTask(token);
            await recording.FinishAsync().AsTask(token);
            var bytes = new byte[video!.Size];
            using (var input = new DataReader(video.GetInputStreamAt(0)))
            {
                await input.LoadAsync((uint)bytes.Length).AsTask(token);
                input.ReadBytes(bytes);
            }
            Stop();
            return new RecordedClip(bytes, "video/mp4", clock.Elapsed);
        }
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
                return new RecordedClip(wav, "audio/wav", Elapsed);
            }
            finally { Wipe(); }
        }
    }

    private void Stop()
    {
        tone?.Dispose(); tone = null;
        graph?.Stop(); graph?.Dispose(); graph = null;
        reader?.Dispose(); reader = null;
        camera?.Dispose(); camera = null;
        video?.Dispose(); video = null;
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
        preview.Source = null;
    }
}
