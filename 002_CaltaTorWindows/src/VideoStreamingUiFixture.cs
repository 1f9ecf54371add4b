using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace CaltaTor.Windows;

/// <summary>
/// Serves storage reads as lazily streamed bodies with byte ranges. A test can hold a body before
/// its first byte or after a prefix (until Gate completes), pause every body, fail the next open or
/// the next body midway, force a status, or replace the bytes, and reads back the delivered bytes,
/// the open requests and the bodies still open.
/// </summary>
internal sealed class VideoStreamingUiFixture
{
    public TaskCompletionSource Gate = Done();
    public bool HoldBeforeFirstByte, HoldBody, FailOpenOnce, FailBodyOnce;
    public int OpenStatus, OpenRequests, ActiveStreams;
    public long Delivered, Length;
    public byte[]? OverrideBytes;
    public string? OverrideMime;
    private TaskCompletionSource running = Done();

    private static TaskCompletionSource Done() { var done = new TaskCompletionSource(); done.SetResult(); return done; }
    public void Pause() { if (running.Task.IsCompleted) running = new(TaskCreationOptions.RunContinuationsAsynchronously); }
    public void Resume() => running.TrySetResult();
    public void ClearCounters() { Delivered = Length = 0; OpenRequests = 0; }

    public HttpResponseMessage Reply(HttpRequestMessage request, byte[] media)
    {
        OpenRequests++;
        if (OpenStatus != 0) return new((HttpStatusCode)OpenStatus) { Content = new StringContent("{}") };
        if (FailOpenOnce) { FailOpenOnce = false; return new(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("{}") }; }
        string name = Path.GetFileName(request.RequestUri!.AbsolutePath);
        // A file with its own embedded resource (e.g. CaltaTor.Test.streaming-av1.mp4) is served as
        // that resource; anything else gets the bytes the caller picked by extension.
        byte[] bytes = OverrideBytes ?? Resource(name) ?? media;
        long from = 0, to = bytes.Length - 1;
        var range = bytes.Length == 0 ? null : request.Headers.Range?.Ranges.FirstOrDefault();
        if (range != null)
        {
            // "bytes=-n" asks for the last n bytes; an open end runs to the last byte.
            from = range.From ?? Math.Max(0, bytes.Length - (range.To ?? 0));
            to = range.From is null ? bytes.Length - 1 : Math.Min(range.To ?? bytes.Length - 1, bytes.Length - 1);
            if (from >= bytes.Length || to < from)
            {
                var invalid = new HttpResponseMessage(HttpStatusCode.RequestedRangeNotSatisfiable) { Content = new ByteArrayContent([]) };
                invalid.Content.Headers.ContentRange = new(bytes.Length);
                return invalid;
            }
        }
        Length = to - from + 1;
        var response = new HttpResponseMessage(range != null ? HttpStatusCode.PartialContent : HttpStatusCode.OK)
        { Content = new Body(this, bytes, (int)from, (int)Length) };
        response.Headers.AcceptRanges.Add("bytes");
        response.Content.Headers.ContentType = new(OverrideMime ?? Path.GetExtension(name).ToLowerInvariant() switch
        {
            ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".mp4" => "video/mp4", ".webm" => "video/webm",
            ".wav" => "audio/wav", ".m4a" => "audio/mp4", _ => "application/octet-stream",
        });
        if (range != null) response.Content.Headers.ContentRange = new(from, to, bytes.Length);
        return response;
    }

    private static byte[]? Resource(string name)
    {
        using var source = typeof(VideoStreamingUiFixture).Assembly.GetManifestResourceStream("CaltaTor.Test." + name);
        if (source is null) return null;
        using var target = new MemoryStream();
        source.CopyTo(target);
        return target.ToArray();
    }

    private sealed class Body(VideoStreamingUiFixture owner, byte[] bytes, int offset, int count) : HttpContent
    {
        protected override bool TryComputeLength(out long length) { length = count; return true; }
        protected override Task<Stream> CreateContentReadStreamAsync() => Task.FromResult<Stream>(new Reader(owner, bytes, offset, count));
        protected override Stream CreateContentReadStream(CancellationToken token) => new Reader(owner, bytes, offset, count);
        protected override Task SerializeToStreamAsync(Stream target, TransportContext? context) => SerializeToStreamAsync(target, context, default);
        protected override async Task SerializeToStreamAsync(Stream target, TransportContext? context, CancellationToken token)
        {
            await using var reader = new Reader(owner, bytes, offset, count);
            await reader.CopyToAsync(target, token);
        }
    }

    /// <summary>
    /// A body counts as active from its first read until it ends or is disposed; disposing also
    /// ends a read that is waiting on a hold.
    /// </summary>
    private sealed class Reader(VideoStreamingUiFixture owner, byte[] bytes, int offset, int count) : Stream
    {
        private readonly CancellationTokenSource closed = new();
        private int position, active;
        private bool midway;

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken token = default)
        {
            if (Interlocked.CompareExchange(ref active, 1, 0) == 0) Interlocked.Increment(ref owner.ActiveStreams);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(token, closed.Token);
            if (position == 0 && owner.HoldBeforeFirstByte) await owner.Gate.Task.WaitAsync(linked.Token);
            // The hold point is half the body: 128 KiB of a 256 KiB override, and enough of the
            // few-KB test videos for their first frames.
            int prefix = count / 2;
            if (!midway && position >= prefix && position < count)
            {
                midway = true;
                if (owner.HoldBody) await owner.Gate.Task.WaitAsync(linked.Token);
                if (owner.FailBodyOnce) { owner.FailBodyOnce = false; throw new IOException("Synthetic midstream failure"); }
            }
            await owner.running.Task.WaitAsync(linked.Token);
            int limit = !midway && position < prefix ? Math.Min(prefix, count) : count;
            int n = Math.Min(buffer.Length, Math.Min(16 * 1024, limit - position));
            if (n <= 0) { Release(); return 0; }
            bytes.AsMemory(offset + position, n).CopyTo(buffer);
            position += n;
            Interlocked.Add(ref owner.Delivered, n);
            return n;
        }

        private void Release() { if (Interlocked.Exchange(ref active, 2) == 1) Interlocked.Decrement(ref owner.ActiveStreams); }
        protected override void Dispose(bool disposing) { closed.Cancel(); Release(); base.Dispose(disposing); }
        public override int Read(byte[] buffer, int start, int length) => ReadAsync(buffer.AsMemory(start, length)).AsTask().GetAwaiter().GetResult();
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => count;
        public override long Position { get => position; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int start, int length) => throw new NotSupportedException();
    }
}
