/*
 * Plays one video at a time through a web page, backed by an in-memory copy of the media. Begin
 * installs a Session and starts Download in the background, which fills the session's buffer.
 * Serve answers the page's range requests from that buffer, and Received turns the page's posted
 * messages back into player state and completes or fails the pending open. The session field is
 * the shared state: each handler first checks that it still holds the session it was given, so
 * work from a closed or replaced session is dropped. Close is the one place a session ends: it
 * cancels the read and any waiting range request, and it frees the buffer.
 */
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using CaltaTor.Core;
using Microsoft.Web.WebView2.Core;

namespace CaltaTor.Windows.Platform;

/// <summary>
/// Passed with MediaFailed, which is raised only for failures after the open has completed;
/// failures during an open reach the Open caller instead.
/// </summary>
public sealed class VideoFailedEventArgs(Exception? error) : EventArgs
{
    public Exception? ErrorException { get; } = error;
}

/// <summary>
/// A video player shaped like MediaElement that plays through an HTML video element. Each Open
/// makes one read of the media into memory (at most 512 MiB) and the page receives it as byte
/// ranges of https://caltator-video.invalid/media/&lt;id&gt; (editor previews under /editor/), so
/// playback starts with the first bytes and no file path reaches the page. Transport failures win
/// over the browser's own error (MediaPlaybackFailure.Prefer); a failure or Close ends the read and
/// clears Source.
/// </summary>
public sealed class VideoSurface : WebSurface
{
    /// <summary>
    /// The 512 MiB cap is checked against the announced length and again as bytes arrive. Because
    /// it fits in an int, the buffer casts in Download and Serve cannot overflow.
    /// </summary>
    private const long MaximumBytes = 512L * 1024 * 1024;

    /// <summary>
    /// Open is called once, by Download, with the session's own cancellation token, so cancelling
    /// the session ends the backend read.
    /// </summary>
    private sealed class Session(Func<CancellationToken, Task<HttpResponseMessage>> open)
    {
        /// <summary>
        /// The Id is the last path segment of Source and is also tagged on every page message,
        /// which lets Serve and Received tell this session from an older one.
        /// </summary>
        public readonly string Id = Guid.NewGuid().ToString("N");
        public readonly Func<CancellationToken, Task<HttpResponseMessage>> Open = open;
        public readonly CancellationTokenSource Cancel = new();
        /// <summary>
        /// Asynchronous continuations keep the code awaiting an open from running inline inside
        /// Received or Fail when they complete this task.
        /// </summary>
        public readonly TaskCompletionSource Opened = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Owned is disposed by Close, so an editor preview file lives exactly as long as its
        /// session stays installed.
        /// </summary>
        public IDisposable? Owned;
        public MediaPlaybackFailure? Failure;
        // The fields below are guarded by locking the session.
        public readonly MemoryStream Data = new();
        public long? Total;
        public string Type = "video/mp4";
        public bool Complete;
        /// <summary>
        /// Changed is replaced on every Signal; a waiter takes the current task under the lock and
        /// is woken by the next write or completion.
        /// </summary>
        public TaskCompletionSource Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private Session? session;
    private Stretch stretch = Stretch.Uniform;
    private bool muted;
    private double volume = 1;
    private TimeSpan position;

    public event EventHandler? MediaOpened, MediaEnded;
    public event EventHandler<VideoFailedEventArgs>? MediaFailed;
    public event Action? Clicked;
    public event Action<bool>? BufferingChanged;

    public Uri? Source { get; private set; }

    /// <summary>Bytes of the open media received so far and its announced size.</summary>
    public (long Downloaded, long? Total)? Progress
    {
        // The lock gives a consistent pair, because Download updates Data and Total under the same
        // lock.
        get { var current = session; if (current is null) return null; lock (current) return (current.Data.Length, current.Total); }
    }
    public Duration NaturalDuration { get; private set; } = Duration.Automatic;
    public bool Playing { get; private set; }
    public int DecodedFrames { get; private set; }
    public int VideoWidth { get; private set; }
    public int VideoHeight { get; private set; }
    /// <summary>"network", "decoder" or "source" for HTML media errors 2 to 4, "play" when play() was refused.</summary>
    public string? ErrorCode { get; private set; }

    public TimeSpan Position
    {
        get => position;
        // Received updates the position field directly rather than through this setter, so
        // reported positions never cause a seek back to the page.
        set { position = value; _ = Script($"v.currentTime={Literal(value.TotalSeconds)}"); }
    }

    public bool IsMuted
    {
        get => muted;
        set { muted = value; _ = Script($"v.muted={Literal(value)}"); }
    }

    public double Volume
    {
        get => volume;
        // Clamped before it is stored, so the field and the page always hold the same value.
        set { volume = Math.Clamp(value, 0, 1); _ = Script($"v.volume={Literal(volume)}"); }
    }

    public Stretch Stretch
    {
        get => stretch;
        set { stretch = value; _ = Script($"v.style.objectFit={Literal(Fit)}"); }
    }

    /// <summary>
    /// Uniform and any other value map to contain, which matches the page's default style.
    /// </summary>
    private string Fit => stretch switch { Stretch.Fill => "fill", Stretch.UniformToFill => "cover", Stretch.None => "none", _ => "contain" };

    /// <summary>
    /// Completes once the media is open, seeked to max(resumeSeconds, duration × trimStartPercent
    /// / 100) and, with autoplay, playing; throws MediaPlaybackException when it cannot open.
    /// </summary>
    public Task Open(MediaStore store, string url, CancellationToken token, double trimStartPercent, double resumeSeconds, bool autoplay) =>
        Begin("media", new Session(cancel => store.Read(url, cancel)), token, trimStartPercent, resumeSeconds, autoplay);

    /// <summary>Plays a local editor result; the surface owns the file once this succeeds.</summary>
    public Task OpenEditorPreview(EditorSourceFile file, CancellationToken token, bool autoplay)
    {
        // Answers with a response over the local file, so the editor preview goes through the same
        // Download and Serve path as backend media.
        var preview = new Session(_ =>
        {
            var content = new StreamContent(new FileStream(file.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            content.Headers.ContentType = new("video/mp4");
            return Task.FromResult(new HttpResponseMessage { Content = content });
        }) { Owned = file };
        return Begin("editor", preview, token, 0, 0, autoplay);
    }

    /// <summary>
    /// A new Begin closes the previous session first, so at most one read and one set of page
    /// messages is live.
    /// </summary>
    private async Task Begin(string kind, Session current, CancellationToken token, double trim, double resume, bool autoplay)
    {
        ObjectDisposedException.ThrowIf(Disposed, this);
        Close();
        session = current;
        // Resets the state that Received reports, so values from the previous media never carry
        // over to the new one.
        ErrorCode = null; DecodedFrames = VideoWidth = VideoHeight = 0; NaturalDuration = Duration.Automatic; Playing = false; position = TimeSpan.Zero;
        try
        {
            try { await Start(token); }
            catch (WebView2RuntimeNotFoundException error) { throw new MediaPlaybackException(new(MediaPlaybackFailureKind.RuntimeUnavailable, MediaPlaybackPhase.Player), error); }
            // If another Open or a Close replaced the session during the await, this open is
            // abandoned as cancelled.
            if (session != current) throw new OperationCanceledException();
            _ = Task.Run(() => Download(current));
            Source = new Uri($"{Origin}/{kind}/{current.Id}");
            // load starts the page fetching Source, which routes its range requests to Serve while
            // Download is still filling the buffer.
            await Script($"load({Literal(Source.ToString())},{Literal(Fit)},{Literal(muted)},{Literal(volume)},{Literal(trim)},{Literal(resume)},{Literal(autoplay)})");
            // Opened completes when the page posts "opened", or fails through Fail. Cancelling the
            // token cancels the wait, and the catch below then closes the session.
            using (token.Register(() => current.Opened.TrySetCanceled(token))) await current.Opened.Task;
            MediaOpened?.Invoke(this, EventArgs.Empty);
        }
        catch
        {
            // Close runs only when this session is still current, so a failed open never tears
            // down a newer session.
            if (session == current) Close();
            throw;
        }
    }

    /// <summary>
    /// Reads the whole media once. A failure before the headers counts as a header failure, later
    /// ones as a body failure; both end the session.
    /// </summary>
    private async Task Download(Session current)
    {
        var token = current.Cancel.Token;
        var phase = MediaPlaybackPhase.Headers;
        try
        {
            using var response = await current.Open(token);
            var length = response.Content.Headers.ContentLength;
            // An announced size over the cap fails before any body is read.
            if (length > MaximumBytes) throw new MediaPlaybackException(new(MediaPlaybackFailureKind.TooLarge, MediaPlaybackPhase.Headers));
            lock (current)
            {
                current.Total = length;
                current.Type = response.Content.Headers.ContentType?.MediaType ?? current.Type;
                // Presizing to the announced length avoids regrowing the buffer; the cap check
                // above keeps the int cast in range.
                if (length > 0) current.Data.Capacity = (int)length.Value;
            }
            phase = MediaPlaybackPhase.Body;
            await using var body = await response.Content.ReadAsStreamAsync(token);
            var buffer = new byte[64 * 1024];
            for (int read; (read = await body.ReadAsync(buffer, token)) > 0;)
            {
                lock (current)
                {
                    // Checked under the lock that Close also takes to empty the buffer, so no
                    // chunk is written after Close has cleared it.
                    token.ThrowIfCancellationRequested();
                    if (current.Data.Length + read > MaximumBytes) throw new MediaPlaybackException(new(MediaPlaybackFailureKind.TooLarge, MediaPlaybackPhase.Body));
                    current.Data.Write(buffer, 0, read);
                    Signal(current);
                }
            }
            lock (current)
            {
                // A body shorter or longer than the announced length fails as a network error.
                // Otherwise Total is set to the received length, so media without an announced
                // size can be served once complete.
                if (current.Total is { } total && total != current.Data.Length) throw new MediaPlaybackException(new(MediaPlaybackFailureKind.Network, MediaPlaybackPhase.Body));
                current.Total = current.Data.Length;
                current.Complete = true;
                Signal(current);
            }
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            // Download runs on a pool thread, so the failure is passed to the UI thread where Fail
            // checks and clears the session. A cancelled read ends silently.
            if (MediaPlaybackFailure.FromException(error, phase) is { } failure) _ = Dispatcher.InvokeAsync(() => Fail(current, failure));
        }
        catch (Exception) { }
    }

    private static void Signal(Session current)
    {
        var changed = current.Changed;
        // The replacement is made before the old task completes, so a woken waiter that re-enters
        // the lock sees a fresh task to wait on next.
        current.Changed = new(TaskCreationOptions.RunContinuationsAsynchronously);
        changed.TrySetResult();
    }

    /// <summary>
    /// Answers a range with the bytes already read from that offset (up to 8 MiB), waiting only for
    /// the first of them; the browser asks again for the rest, as it does with any short 206.
    /// </summary>
    protected override async Task<CoreWebView2WebResourceResponse?> Serve(CoreWebView2WebResourceRequest request, CoreWebView2Environment environment)
    {
        var current = session;
        // Only requests for the current session's id are served; requests for an older id fall
        // through to the base class.
        if (current is null || !new Uri(request.Uri).AbsolutePath.EndsWith("/" + current.Id, StringComparison.Ordinal)) return null;
        // Only the start offset of a bytes=N- range is used, and a request without one starts at
        // 0. The answer covers what is available, up to 8 MiB.
        var range = request.Headers.Contains("Range") ? Regex.Match(request.Headers.GetHeader("Range"), @"^bytes=(\d+)-") : Match.Empty;
        long from = range.Success ? long.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
        byte[] bytes; string size, type;
        while (true)
        {
            Task changed;
            lock (current)
            {
                // Without a known size the browser would take a short answer for the end, so such
                // media is answered only once it is complete.
                if (current.Total is not null && current.Data.Length > from || current.Complete)
                {
                    // With a known Total, the first clause needs data past from, so count is at
                    // least 1. A count of 0 arises only for complete media asked from or beyond
                    // its end.
                    int count = (int)Math.Clamp(current.Data.Length - from, 0, 8 * 1024 * 1024);
                    bytes = count == 0 ? [] : current.Data.GetBuffer().AsSpan((int)from, count).ToArray();
                    // Total is never null here: the first clause requires it, and Download sets it
                    // to the received length before setting Complete.
                    size = current.Total!.Value.ToString(CultureInfo.InvariantCulture);
                    type = current.Type;
                    break;
                }
                changed = current.Changed.Task;
            }
            // Close cancels this wait, so a range request does not outlive its session. Example:
            // with Total 10,000,000 and 3,000,000 bytes read, bytes=1000000- gets 206 with
            // Content-Range bytes 1000000-2999999/10000000.
            await changed.WaitAsync(current.Cancel.Token);
        }
        if (bytes.Length == 0) return environment.CreateWebResourceResponse(null, 416, "Range Not Satisfiable", $"Content-Range: bytes */{size}");
        return environment.CreateWebResourceResponse(new MemoryStream(bytes), 206, "Partial Content",
            $"Content-Type: {type}\r\nContent-Length: {bytes.Length}\r\nContent-Range: bytes {from}-{from + bytes.Length - 1}/{size}\r\nAccept-Ranges: bytes\r\nCache-Control: no-store");
    }

    protected override void Received(JsonObject message)
    {
        var current = session;
        // Messages from an earlier load carry their own id and are ignored here.
        if (current is null || Json.Text(message, "s") != current.Id) return;
        switch (Json.Text(message, "e"))
        {
            case "state":
                position = TimeSpan.FromSeconds(Json.Number(message, "t"));
                DecodedFrames = (int)Json.Number(message, "f");
                // The page reports the paused flag, so Playing is its negation.
                Playing = !Json.Flag(message, "p");
                break;
            case "opened":
                var duration = Json.Number(message, "d");
                // A non-finite or zero duration arrives as 0 from the page and becomes Automatic.
                NaturalDuration = duration > 0 ? new Duration(TimeSpan.FromSeconds(duration)) : Duration.Automatic;
                VideoWidth = (int)Json.Number(message, "w"); VideoHeight = (int)Json.Number(message, "h");
                position = TimeSpan.FromSeconds(Json.Number(message, "t"));
                Playing = !Json.Flag(message, "p");
                current.Opened.TrySetResult();
                break;
            case "ended": Playing = false; MediaEnded?.Invoke(this, EventArgs.Empty); break;
            case "buffer": BufferingChanged?.Invoke(Json.Flag(message, "b")); break;
            case "click": Clicked?.Invoke(); break;
            case "play":
                ErrorCode = "play";
                Fail(current, new(MediaPlaybackFailureKind.PlayerStopped, MediaPlaybackPhase.Player));
                break;
            case "error":
                var code = (int)Json.Number(message, "c");
                // Codes that FromBrowser maps to no failure are ignored and playback state is left
                // as it is.
                if (MediaPlaybackFailure.FromBrowser(code) is not { } failure) return;
                ErrorCode = code switch { 2 => "network", 3 => "decoder", _ => "source" };
                Fail(current, failure);
                break;
        }
    }

    private void Fail(Session current, MediaPlaybackFailure failure)
    {
        if (session != current) return;
        // Prefer decides between an earlier recorded failure and this one, so a transport failure
        // from Download is not overwritten by the browser error it caused.
        current.Failure = MediaPlaybackFailure.Prefer(current.Failure, failure);
        var error = new MediaPlaybackException(current.Failure);
        // TrySetException succeeds only while an open is still pending; that failure then reaches
        // the Open caller instead of MediaFailed.
        var opening = current.Opened.TrySetException(error);
        Close();
        // Close runs first, so MediaFailed handlers already see Source as null.
        if (!opening) MediaFailed?.Invoke(this, new(error));
    }

    public void Play() { Playing = true; _ = Script("play()"); }

    public void Pause() { Playing = false; _ = Script("v.pause()"); }

    /// <summary>Stops playback, ends the read and releases what the session owns; Source becomes null.</summary>
    public void Close()
    {
        var current = session;
        if (current is null) return;
        // Clearing the field first makes later Fail, Received and Serve calls for this session do
        // nothing.
        session = null;
        Source = null; Playing = false;
        current.Cancel.Cancel();
        // Cancelling Opened ends a Begin still waiting for the page, which then throws.
        current.Opened.TrySetCanceled();
        current.Owned?.Dispose();
        // Releases the buffered media; Download checks cancellation under this lock and stops
        // writing.
        lock (current) { current.Data.SetLength(0); current.Data.Capacity = 0; }
        // unload clears the page's id, which stops the periodic state posts and the error reports.
        _ = Script("unload()");
    }

    public override void Dispose()
    {
        Close();
        base.Dispose();
    }

    /// <summary>
    /// The page posts state every 100 ms while a session is loaded. On metadata it seeks to
    /// max(resume, duration × trim / 100) and waits for the seek. For example, with a 200 s video,
    /// trim 10 and resume 5, it seeks to 20 s. It then plays if asked, and posts "opened" only if
    /// play was not refused.
    /// </summary>
    protected override string Page => """
        <!doctype html><meta charset="utf-8">
        <style>html,body{margin:0;height:100%;background:#000;overflow:hidden}video{width:100%;height:100%;object-fit:contain}</style>
        <video id="v" playsinline preload="auto"></video>
        <script>
        const v = document.getElementById('v'); let s = '', f = 0;
        const post = (e, o, id) => chrome.webview.postMessage(Object.assign({ e, s: id ?? s }, o));
        const frame = () => { f++; v.requestVideoFrameCallback(frame); };
        v.requestVideoFrameCallback(frame);
        setInterval(() => { if (s) post('state', { t: v.currentTime, f, p: v.paused }); }, 100);
        function load(src, fit, muted, volume, trim, resume, auto) {
          const id = s = src.split('/').pop(); f = 0;
          v.style.objectFit = fit; v.muted = muted; v.volume = volume;
          v.onloadedmetadata = async () => {
            const d = isFinite(v.duration) ? v.duration : 0, t = Math.max(resume, d * trim / 100);
            if (t > 0) { v.currentTime = t; await new Promise(r => v.addEventListener('seeked', r, { once: true })); }
            if (auto) { try { await v.play(); } catch { post('play', {}, id); return; } }
            post('opened', { d, t: v.currentTime, w: v.videoWidth, h: v.videoHeight, p: v.paused }, id);
          };
          v.src = src;
        }
        function play() { const id = s; v.play().catch(() => post('play', {}, id)); }
        function unload() { s = ''; v.onloadedmetadata = null; v.removeAttribute('src'); v.load(); }
        v.onended = () => post('ended', {});
        v.onwaiting = () => post('buffer', { b: true });
        v.onplaying = () => post('buffer', { b: false });
        v.onerror = () => { if (s && v.error) post('error', { c: v.error.code }); };
        v.onclick = () => post('click', {});
        </script>
        """;
}
