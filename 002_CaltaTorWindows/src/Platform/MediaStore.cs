using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;

/// <summary>
/// Authorised media of one account generation. Acquire downloads a row's media_url once into a
/// private folder %TEMP%\CaltaTor-media-* and hands out counted handles: concurrent callers share
/// one download, the last released handle deletes the file, disposing the store keeps files still
/// held, and retiring the lease cancels the downloads and deletes everything. Read streams a
/// media_url straight from the backend to a player.
/// </summary>
public sealed class MediaStore : IDisposable
{
    private readonly BackendClient api;
    private readonly Accounts accounts;
    private readonly Lease lease;
    private readonly CancellationTokenSource lifetime;
    // Guarded by locking the dictionary itself.
    private readonly Dictionary<string, Entry> entries = [];
    private string? folder;
    private bool disposed;

    internal sealed class Entry(string url, string path, CancellationTokenSource cancel)
    {
        public readonly string Url = url, Path = path;
        public readonly CancellationTokenSource Cancel = cancel;
        public Task Download = Task.CompletedTask;
        public int Holders;
        public long Downloaded;
        public long? Total;
    }

    /// <summary>A pinned local copy; the file stays until the last handle of its download is disposed.</summary>
    public sealed class Handle : IDisposable
    {
        private readonly MediaStore store;
        private readonly Entry entry;
        private int released;
        internal Handle(MediaStore store, Entry entry) { this.store = store; this.entry = entry; }
        public string Path => entry.Path;
        public void Dispose() { if (Interlocked.Exchange(ref released, 1) == 0) store.Release(entry); }
    }

    public MediaStore(BackendClient api, Accounts accounts, Lease lease)
    {
        this.api = api; this.accounts = accounts; this.lease = lease;
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(lease.Token);
        lease.Token.Register(Retire);
    }

    public async Task<Handle> Acquire(string url, CancellationToken token = default)
    {
        var uri = api.Media(url) ?? throw new ClientException("Медиафайл недоступен.");
        Entry entry;
        lock (entries)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (!entries.TryGetValue(url, out entry!))
            {
                folder ??= Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "CaltaTor-media-" + Guid.NewGuid().ToString("N"))).FullName;
                var extension = System.IO.Path.GetExtension(uri.AbsolutePath).ToLowerInvariant();
                entry = new(url, System.IO.Path.Combine(folder, Guid.NewGuid().ToString("N") + (Regex.IsMatch(extension, @"^\.[a-z0-9]{1,5}$") ? extension : "")),
                    CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token));
                entries[url] = entry;
                var started = entry;
                entry.Download = Task.Run(() => Fetch(started, uri));
            }
            entry.Holders++;
        }
        try
        {
            await entry.Download.WaitAsync(token);
            accounts.Check(lease);
            return new Handle(this, entry);
        }
        catch { Release(entry); throw; }
    }

    /// <summary>A handle on the copy of url that the store holds or is downloading, or null without one.</summary>
    public async Task<Handle?> Held(string url, CancellationToken token)
    {
        lock (entries) if (disposed || !entries.ContainsKey(url)) return null;
        return await Acquire(url, token);
    }

    private async Task Fetch(Entry entry, Uri uri)
    {
        var token = entry.Cancel.Token;
        using var response = await api.Stream(lease with { Token = token }, uri);
        entry.Total = response.Content.Headers.ContentLength;
        await using var source = await response.Content.ReadAsStreamAsync(token);
        await using var target = new FileStream(entry.Path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous);
        var buffer = new byte[81920];
        for (int read; (read = await source.ReadAsync(buffer, token)) > 0;)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), token);
            Interlocked.Add(ref entry.Downloaded, read);
        }
    }

    /// <summary>Bytes received so far and the announced size of a download in progress or held.</summary>
    public (long Downloaded, long? Total)? Progress(string url)
    {
        lock (entries) return entries.TryGetValue(url, out var entry) ? (Interlocked.Read(ref entry.Downloaded), entry.Total) : null;
    }

    /// <summary>
    /// A small frozen bitmap for a tile and the handle that keeps its file while the tile holds it.
    /// Videos have no poster in a media_url, so they give nulls without any request and the tile
    /// captures a frame itself.
    /// </summary>
    public async Task<(BitmapSource? Bitmap, Handle? Held)> Preview(string url, bool video, CancellationToken token)
    {
        if (video) return (null, null);
        var handle = await Acquire(url, token);
        try { return (await Task.Run(() => Decode(handle.Path, 1024), token), handle); }
        catch { handle.Dispose(); throw; }
    }

    /// <summary>Decodes a still image with its longer side at most maximum pixels; the result is frozen.</summary>
    public static BitmapSource Decode(string path, int maximum)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        var frame = BitmapDecoder.Create(file, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        // The same side and area caps as the editor keep a crafted image from exhausting memory.
        if (frame.PixelWidth is < 1 or > 16384 || frame.PixelHeight is < 1 or > 16384 || (long)frame.PixelWidth * frame.PixelHeight > 100_000_000)
            throw new ClientException("Изображение слишком велико.");
        file.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = file;
        if (Math.Max(frame.PixelWidth, frame.PixelHeight) > maximum)
        {
            if (frame.PixelWidth >= frame.PixelHeight) image.DecodePixelWidth = maximum;
            else image.DecodePixelHeight = maximum;
        }
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// One authorised read for a player; the caller disposes the response, which ends the read. An
    /// address the backend cannot serve fails as invalid input.
    /// </summary>
    internal async Task<HttpResponseMessage> Read(string url, CancellationToken token)
    {
        var uri = api.Media(url) ?? throw new MediaPlaybackException(new(MediaPlaybackFailureKind.InvalidMedia, MediaPlaybackPhase.Input));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token, token);
        return await api.Stream(lease with { Token = linked.Token }, uri);
    }

    private void Release(Entry entry)
    {
        lock (entries)
        {
            if (--entry.Holders > 0) return;
            if (entries.TryGetValue(entry.Url, out var current) && current == entry) entries.Remove(entry.Url);
        }
        Discard(entry);
    }

    /// <summary>
    /// A finished file is deleted at once, so it is gone when the last Dispose returns; a running
    /// download is cancelled first and its file deleted when it stops.
    /// </summary>
    private void Discard(Entry entry)
    {
        entry.Cancel.Cancel();
        if (entry.Download.IsCompleted) Delete(entry.Path);
        else entry.Download.ContinueWith(_ => Delete(entry.Path), TaskScheduler.Default);
    }

    private void Delete(string path)
    {
        try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        RemoveFolder();
    }

    /// <summary>Only an empty folder of a closed store is removed; a held file keeps it until its release.</summary>
    private void RemoveFolder()
    {
        lock (entries) if (!disposed || entries.Count > 0 || folder is null) return;
        try { Directory.Delete(folder); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Held files stay until their handles are disposed and nothing new can be acquired; retiring
    /// the lease still deletes what is left.
    /// </summary>
    public void Dispose()
    {
        lock (entries) disposed = true;
        RemoveFolder();
    }

    private void Retire()
    {
        Entry[] all;
        lock (entries) { disposed = true; all = [.. entries.Values]; entries.Clear(); }
        foreach (var entry in all) Discard(entry);
    }
}
