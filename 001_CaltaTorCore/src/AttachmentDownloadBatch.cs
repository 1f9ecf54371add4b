/*
 * Saves a fixed list of attachments into one folder, one at a time, and can resume across calls.
 * The constructor turns ids into canonical GUID text and checks names. Run asks the caller's
 * acquire callback for a source per item, copies it with AtomicFileExport.Copy to a free numbered
 * name, and records the success or failure under the shared lock. Items already completed are
 * skipped on later runs, so calling Run again retries only failed or untried items.
 */
using System.IO;

namespace CaltaTor.Core;

public sealed record AttachmentDownloadItem(string Id, string Name);
public sealed record AttachmentDownloadProgress(int Current, int Total, int Completed, string Name);
public sealed record AttachmentDownloadResult(int Completed, int Failed, int Pending, bool Cancelled, bool Paused);
public sealed class AttachmentDownloadSource : IDisposable
{
    private IDisposable? lease;
    public AttachmentDownloadSource(string path, Func<CancellationToken, Task> validate, IDisposable? lease = null)
    {
        Path = System.IO.Path.GetFullPath(path);
        Validate = validate;
        this.lease = lease;
    }
    public string Path { get; }
    public Func<CancellationToken, Task> Validate { get; }
    /// <summary>
    /// Interlocked.Exchange hands the lease to one caller only, so a second Dispose finds null and
    /// does nothing.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref lease, null)?.Dispose();
}
public sealed class AttachmentDownloadBatch
{
    private readonly object state = new();
    private readonly AttachmentDownloadItem[] items;
    private readonly string folder;
    private readonly Dictionary<string, string> completed = [];
    private readonly Dictionary<string, Exception> failures = [];
    private int running;
    private Exception? lastError;
    public AttachmentDownloadBatch(string folder, IReadOnlyList<AttachmentDownloadItem> items)
    {
        this.folder = Path.GetFullPath(folder);
        if (items.Count is < 1 or > 100) throw new ArgumentException("Выберите от 1 до 100 разных вложений.");
        // Parsing and reformatting with "D" makes different spellings of the same GUID produce one
        // string, so the ordinal duplicate check below catches them; an unparsable id throws
        // FormatException.
        this.items = items.Select(item => new AttachmentDownloadItem(Guid.Parse(Json.Id(item.Id)).ToString("D"), SafeName(item.Name))).ToArray();
        if (this.items.Select(i => i.Id).Distinct(StringComparer.Ordinal).Count() != this.items.Length) throw new ArgumentException("Вложение выбрано дважды.");
    }
    private static string SafeName(string name)
    {
        // The name must be a bare file name with no directory part, so Path.Combine in Destination
        // stays inside the folder.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 150 || Path.GetFileName(name) != name || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or ".." || name.EndsWith('.') || name.EndsWith(' ')) throw new ArgumentException("Некорректное имя вложения.");
        return name;
    }
    public int Total => items.Length;
    public bool Running => Volatile.Read(ref running) != 0;
    public IReadOnlyDictionary<string, string> CompletedPaths { get { lock (state) return new Dictionary<string, string>(completed); } }
    public IReadOnlyDictionary<string, Exception> Failures { get { lock (state) return new Dictionary<string, Exception>(failures); } }
    public Exception? LastError { get { lock (state) return lastError; } }
    private string Destination(AttachmentDownloadItem item, int index)
    {
        if (!Directory.Exists(folder)) throw new DirectoryNotFoundException("Папка для сохранения больше недоступна.");
        string extension = Path.GetExtension(item.Name);
        string stem = Path.GetFileNameWithoutExtension(item.Name);
        // For example, the third item "report.pdf" gets "report 003.pdf", then "report 003
        // (2).pdf", "report 003 (3).pdf" and so on while a file or directory already has the name.
        string prefix = $"{stem} {index + 1:000}";
        for (int i = 0; i < 10_000; i++)
        {
            string name = prefix + (i == 0 ? "" : $" ({i + 1})") + extension;
            string path = Path.Combine(folder, name);
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
        }
        throw new IOException("Не удалось подобрать свободное имя файла.");
    }
    /// <summary>
    /// Returns false only for a 404 ApiException or a NotFound or AccessDenied playback failure,
    /// which mark just that item failed while the loop goes on; every other exception, of any type,
    /// pauses the run.
    /// </summary>
    private static bool PauseFor(Exception error) => error is MediaPlaybackException { Failure.Kind: not (MediaPlaybackFailureKind.NotFound or MediaPlaybackFailureKind.AccessDenied) } or ApiException { Status: not 404 } or not (ApiException or MediaPlaybackException);
    public async Task<AttachmentDownloadResult> Run(Func<AttachmentDownloadItem, CancellationToken, Task<AttachmentDownloadSource>> acquire, Action<AttachmentDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Only one Run may be active at a time; the finally block clears the flag even when Run
        // throws.
        if (Interlocked.CompareExchange(ref running, 1, 0) != 0) throw new InvalidOperationException("Скачивание уже выполняется.");
        bool cancelled = false, paused = false;
        try
        {
            lock (state) lastError = null;
            for (int index = 0; index < items.Length; index++)
            {
                var item = items[index];
                lock (state) if (completed.ContainsKey(item.Id)) continue;
                if (cancellationToken.IsCancellationRequested) { cancelled = true; break; }
                int current;
                // A retried item drops its old failure, so while it runs it counts as pending
                // rather than failed.
                lock (state) { failures.Remove(item.Id); current = completed.Count; }
                progress?.Invoke(new(index + 1, items.Length, current, item.Name));
                try
                {
                    var target = Destination(item, index);
                    // Disposing the source at the end of the iteration releases its lease whether
                    // the copy succeeds or throws.
                    using var source = await acquire(item, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    await AtomicFileExport.Copy(source.Path, target, source.Validate, cancellationToken, overwrite: false);
                    lock (state) { completed[item.Id] = target; failures.Remove(item.Id); }
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { cancelled = true; break; }
                catch (Exception ex)
                {
                    // An item already marked completed is not also recorded as failed, so the
                    // completed and failed counts never overlap.
                    lock (state) { if (!completed.ContainsKey(item.Id)) failures[item.Id] = ex; lastError = ex; }
                    if (PauseFor(ex)) { paused = true; break; }
                }
                lock (state) current = completed.Count;
                progress?.Invoke(new(index + 1, items.Length, current, item.Name));
            }
            // With 10 items, 6 completed and 1 failed, Pending is 10 − 6 − 1 = 3.
            lock (state) return new(completed.Count, failures.Count, items.Length - completed.Count - failures.Count, cancelled, paused);
        }
        finally { Interlocked.Exchange(ref running, 0); }
    }
}
