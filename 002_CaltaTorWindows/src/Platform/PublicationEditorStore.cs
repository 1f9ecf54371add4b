/*
 * Stores each account's publication-editor drafts and their source media in a vault, and writes
 * those sources out as temporary files. A draft is kept under a key built from the lease owner and
 * destination. Each source is kept under the owner, draft and asset id, and a per-draft index list
 * caps how many sources there are and their total size. Draft checks and writes run under one
 * lock. Load is called again inside that lock by Save, PutSource, Discard and
 * OpenWorkingDirectory, which works because C# `lock` is reentrant. Temporary files are returned
 * as EditorSourceFile objects, which delete themselves when disposed or when the lease token or
 * the caller's token is canceled.
 */
using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;

public sealed class PublicationEditorStore(IVault vault, Accounts accounts, string temporaryRoot)
{
    private readonly IVault _vault = vault;
    private readonly Accounts _accounts = accounts;
    private readonly string _temporaryRoot = temporaryRoot;
    /// <summary>
    /// Serializes the read-compare-write steps on drafts and source indexes, so two windows cannot
    /// both pass a check and then overwrite each other.
    /// </summary>
    private readonly object _gate = new();
    private string DraftKey(Lease lease, PublicationDestination destination) =>
        "publication-editor-v1-" + lease.Owner + "-" + destination;
    private static string SourceKey(string owner, string draft, string asset) =>
        "publication-editor-source-v1-" + owner + "-" + draft + "-" + asset;
    private static string SourceIndex(string owner, string draft) =>
        "publication-editor-sources-v1-" + owner + "-" + draft;
    /// <summary>
    /// Accepts only a non-empty GUID in hyphenated "D" form and returns its lowercase canonical
    /// text. These values go into vault keys and path segments, so they can never contain
    /// separators or "..".
    /// </summary>
    private static string Id(string value)
    {
        if (!Guid.TryParseExact(value, "D", out var id) || id == Guid.Empty)
            throw new ClientException("Недопустимый идентификатор черновика.");
        return id.ToString();
    }
    /// <summary>
    /// Returns null when nothing is stored for this owner and destination. The serialized bytes are
    /// zeroed in `finally`, whether deserializing succeeds or throws.
    /// </summary>
    public PublicationEditorRecipe? Load(Lease lease, PublicationDestination destination)
    {
        lock (_gate)
        {
            _accounts.Check(lease);
            var bytes = _vault.Read<byte[]>(DraftKey(lease, destination));
            if (bytes == null)
            {
                _accounts.Check(lease);
                return null;
            }
            try
            {
                _accounts.Check(lease);
                var recipe = PublicationEditorModel.Deserialize(bytes, lease.Owner, null);
                // Guards against a stored draft whose payload names a different destination than
                // the key it was read from.
                if (recipe.Destination != destination)
                    throw new ClientException("Черновик относится к другому разделу.");
                _accounts.Check(lease);
                return recipe;
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }
    /// <summary>
    /// Compares two recipes by their serialized bytes. Each recipe is serialized with its own owner
    /// and no draft id, the same form Load reads.
    /// </summary>
    private static bool Same(PublicationEditorRecipe a, PublicationEditorRecipe b) =>
        PublicationEditorModel.Serialize(a, a.Owner, null).AsSpan()
        .SequenceEqual(PublicationEditorModel.Serialize(b, b.Owner, null));
    /// <summary>
    /// Saves with optimistic concurrency: `previous` is the version the caller last loaded. If the
    /// stored draft equals `recipe` (a repeat save) or equals `previous` (a normal edit), the write
    /// goes ahead. Any other stored content means another window changed it.
    /// </summary>
    public void Save(Lease lease, PublicationEditorRecipe recipe, PublicationEditorRecipe? previous = null)
    {
        PublicationEditorModel.Validate(recipe, lease.Owner, null);
        lock (_gate)
        {
            _accounts.Check(lease);
            var existing = Load(lease, recipe.Destination);
            // With nothing stored but a `previous` given, the draft was discarded after the editor
            // opened it. Saving now would bring it back.
            if (existing == null && previous != null)
                throw new ClientException("Черновик уже удалён. Откройте редактор заново.");
            if (existing != null && existing.DraftId != recipe.DraftId)
                throw new ClientException("Другой черновик уже сохранён. Откройте его заново.");
            if (existing != null && !Same(existing, recipe) && (previous == null || !Same(existing, previous)))
                throw new ClientException("Черновик изменён в другом окне. Откройте его заново.");
            var bytes = PublicationEditorModel.Serialize(recipe, lease.Owner, recipe.DraftId);
            try
            {
                _vault.Write(DraftKey(lease, recipe.Destination), bytes);
                // The lease is checked after the write, so the call fails if the account ended
                // during it. The written value stays in the vault.
                _accounts.Check(lease);
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            }
        }
    }
    /// <summary>
    /// Content checks run before the lock. The extension must be on the fixed list, the size must
    /// be 1 byte to 64 MiB and equal asset.Size, and the lowercase hex SHA-256 must equal
    /// asset.Sha256.
    /// </summary>
    public void PutSource(Lease lease, string draftId, PublicationEditorAsset asset,
        string extension, byte[] bytes)
    {
        _accounts.Check(lease);
        PublicationEditorModel.ValidateAsset(asset);
        Id(lease.Owner);
        Id(draftId);
        Id(asset.Id);
        if (extension is not ("jpg" or "jpeg" or "png" or "mp4" or "mov") ||
            bytes.Length is < 1 or > 64 * 1024 * 1024 || bytes.Length != asset.Size ||
            Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)) !=
            asset.Sha256)
            throw new ClientException("Исходный файл изменился или имеет неподдерживаемый формат.");
        lock (_gate)
        {
            _accounts.Check(lease);
            // The draft id must belong to a draft saved under some destination. This stops a late
            // upload from adding sources to a discarded draft.
            if (!Enum.GetValues<PublicationDestination>()
                .Any(destination => Load(lease, destination)?.DraftId == draftId))
                throw new ClientException("Черновик закрыт или удалён. Выберите файл заново.");
            var key = SourceKey(lease.Owner, draftId, asset.Id);
            // A stored source can only be re-put with the same asset, extension and bytes; the
            // call then returns without writing. Its decoded bytes are zeroed either way.
            if (_vault.Read<PublicationEditorSource>(key) is { } existing)
            {
                try
                {
                    if (!(existing.Asset == asset && existing.Extension == extension &&
                         System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                            System.Security.Cryptography.SHA256.HashData(existing.Bytes),
                            System.Security.Cryptography.SHA256.HashData(bytes))))
                        throw new ClientException("Нельзя заменить исходник сохранённого элемента.");
                }
                finally
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(existing.Bytes);
                }
                _accounts.Check(lease);
                return;
            }
            var indexKey = SourceIndex(lease.Owner, draftId);
            var index = _vault.Read<List<PublicationEditorAsset>>(indexKey) ?? new();
            if (index.Any(a => a.Id == asset.Id && a != asset))
                throw new ClientException("Исходник черновика изменился.");
            // Adds the asset only when its id is new, so repeat uploads are not counted twice
            // against the limits.
            if (index.All(a => a.Id != asset.Id)) index.Add(asset);
            // Example: 16 assets of 8 MiB reach exactly 128 MiB and pass. A 17th asset fails on
            // count whatever its size. The sum is taken as long.
            if (index.Count > 16 ||
                index.Sum(a => a.Size) > 128L * 1024 * 1024)
                throw new ClientException("Черновик достиг лимита исходных файлов. Завершите или удалите этот черновик.");
            // The index is written before the source. This way Discard, which reads the index, can
            // find every source that may have been stored.
            _vault.Write(indexKey, index);
            _accounts.Check(lease);
            _vault.Write(key, new PublicationEditorSource(asset, extension, bytes));
            _accounts.Check(lease);
        }
    }
    /// <summary>
    /// Runs without the lock. It checks the stored source again against the caller's asset, size,
    /// hash and extension. On success the caller owns `source.Bytes`; on any failure they are
    /// zeroed before rethrowing.
    /// </summary>
    public PublicationEditorSource ReadSource(Lease lease, string draftId,
        PublicationEditorAsset asset)
    {
        _accounts.Check(lease);
        PublicationEditorModel.ValidateAsset(asset);
        Id(draftId);
        Id(asset.Id);
        var source = _vault.Read<PublicationEditorSource>(SourceKey(lease.Owner, draftId, asset.Id))
            ?? throw new ClientException("Исходник черновика недоступен.");
        try
        {
            _accounts.Check(lease);
            if (source.Asset != asset || source.Bytes.Length != asset.Size ||
                Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(source.Bytes)) !=
                asset.Sha256 ||
                source.Extension is not ("jpg" or "jpeg" or "png" or "mp4" or "mov"))
                throw new ClientException("Исходник черновика повреждён.");
            _accounts.Check(lease);
            return source;
        }
        catch
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(source.Bytes);
            throw;
        }
    }
    /// <summary>
    /// Removes a draft only if the stored copy matches `recipe` exactly. If nothing is stored, it
    /// returns quietly.
    /// </summary>
    public void Discard(Lease lease, PublicationEditorRecipe recipe)
    {
        PublicationEditorModel.Validate(recipe, lease.Owner, null);
        lock (_gate)
        {
            _accounts.Check(lease);
            var existing = Load(lease, recipe.Destination);
            if (existing == null) return;
            if (existing.DraftId != recipe.DraftId || !Same(existing, recipe))
                throw new ClientException("Черновик изменился. Откройте его заново.");
            var indexKey = SourceIndex(lease.Owner, existing.DraftId);
            var indexed = _vault.Read<List<PublicationEditorAsset>>(indexKey)?.Select(asset => asset.Id) ?? [];
            // Deletes the union of the index ids and the recipe's asset ids, so sources missing
            // from either list are still removed. Id rejects any malformed id before it becomes a
            // key.
            foreach (var assetId in indexed.Concat(existing.Assets.Select(asset => asset.Id)).Distinct())
            {
                _accounts.Check(lease);
                _vault.Delete(SourceKey(lease.Owner, existing.DraftId, Id(assetId)));
            }
            _accounts.Check(lease);
            // The draft is deleted after its sources and before the index. If this fails midway,
            // the draft still exists and can be discarded again.
            _vault.Delete(DraftKey(lease, recipe.Destination));
            _accounts.Check(lease);
            _vault.Delete(indexKey);
            _accounts.Check(lease);
        }
    }
    /// <summary>
    /// Writes the verified source to a randomly named file under temp/owner/draft, then reopens it
    /// read-only. The source bytes are always zeroed in `finally`. On failure the partial file is
    /// deleted.
    /// </summary>
    public async Task<EditorSourceFile> OpenWorkingFile(Lease lease, string draftId,
        PublicationEditorAsset asset, CancellationToken cancellation)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lease.Token, cancellation);
        var source = ReadSource(lease, draftId, asset);
        FileStream? file = null; string? path = null;
        try
        {
            var directory = Path.GetFullPath(Path.Combine(_temporaryRoot, Id(lease.Owner), Id(draftId)));
            Directory.CreateDirectory(directory);
            path = Path.Combine(directory, Guid.NewGuid().ToString("N") + "." + source.Extension);
            file = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024,
                FileOptions.Asynchronous);
            await file.WriteAsync(source.Bytes, linked.Token);
            await file.FlushAsync(linked.Token);
            file.Dispose();
            // Reopening read-only with FileShare.Delete lets readers share the file while
            // EditorSourceFile.Dispose can still delete it.
            file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                64 * 1024, FileOptions.Asynchronous);
            _accounts.Check(lease);
            linked.Token.ThrowIfCancellationRequested();
            var owned = new EditorSourceFile(path, file, lease.Token, cancellation);
            // After this, ownership of the stream has passed to `owned`. Clearing `file` keeps the
            // outer catch and `finally` from disposing it a second time.
            file = null;
            try
            {
                _accounts.Check(lease);
                linked.Token.ThrowIfCancellationRequested();
                return owned;
            }
            catch
            {
                owned.Dispose();
                throw;
            }
        }
        catch
        {
            file?.Dispose();
            file = null;
            if (path != null) try { File.Delete(path); } catch { }
            throw;
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(source.Bytes);
            file?.Dispose();
        }
    }
    /// <summary>
    /// The temporary folder of a draft that is still saved; a discarded draft gets none, so a late
    /// import cannot bring it back.
    /// </summary>
    public string OpenWorkingDirectory(Lease lease, string draftId)
    {
        draftId = Id(draftId);
        lock (_gate)
        {
            _accounts.Check(lease);
            if (!Enum.GetValues<PublicationDestination>()
                .Any(destination => Load(lease, destination)?.DraftId == draftId))
                throw new ClientException("Черновик закрыт или удалён. Выберите файл заново.");
            var directory = Path.GetFullPath(Path.Combine(_temporaryRoot, Id(lease.Owner), draftId));
            Directory.CreateDirectory(directory);
            _accounts.Check(lease);
            return directory;
        }
    }
    /// <summary>
    /// Reads a whole file of 1 byte to 64 MiB into memory. If the length changes during the read,
    /// ReadExactlyAsync throws, or ReadByte finds extra bytes and the call throws. The buffer is
    /// zeroed on any failure.
    /// </summary>
    public static async Task<byte[]> CaptureFile(string path, CancellationToken ct)
    {
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        if (source.Length is < 1 or > 64 * 1024 * 1024)
            throw new ClientException("Выберите файл до 64 МБ.");
        var bytes = new byte[checked((int)source.Length)];
        try
        {
            await source.ReadExactlyAsync(bytes, ct);
            if (source.ReadByte() != -1) throw new ClientException("Файл изменился во время выбора.");
            ct.ThrowIfCancellationRequested();
            return bytes;
        }
        catch
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }
    /// <summary>
    /// Works like OpenWorkingFile but writes caller-supplied bytes as .mp4. The directory comes
    /// from OpenWorkingDirectory, so the draft must still be saved. The caller's array is not
    /// zeroed.
    /// </summary>
    public async Task<EditorSourceFile> OpenPreviewFile(Lease lease, string draftId, byte[] bytes,
        CancellationToken cancellation)
    {
        _accounts.Check(lease); Id(draftId);
        if (bytes.Length is < 1 or > 64 * 1024 * 1024) throw new ClientException("Предпросмотр превышает 64 МБ.");
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(lease.Token, cancellation);
        var directory = OpenWorkingDirectory(lease, draftId);
        var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".mp4");
        FileStream? file = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024,
            FileOptions.Asynchronous);
        try
        {
            await file.WriteAsync(bytes, linked.Token); await file.FlushAsync(linked.Token); file.Dispose();
            file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete,
                64 * 1024, FileOptions.Asynchronous);
            _accounts.Check(lease); linked.Token.ThrowIfCancellationRequested();
            var owned = new EditorSourceFile(path, file, lease.Token, cancellation);
            file = null;
            try { _accounts.Check(lease); linked.Token.ThrowIfCancellationRequested(); return owned; }
            catch { owned.Dispose(); throw; }
        }
        catch { file?.Dispose(); file = null; try { File.Delete(path); } catch { } throw; }
        finally { file?.Dispose(); }
    }
}
/// <summary>
/// Owns one temporary file's read handle. The file is removed on Dispose, or when either the
/// account token or the caller's token is canceled.
/// </summary>
public sealed class EditorSourceFile : IDisposable
{
    private FileStream? handle;
    public string Path { get; }
    private readonly CancellationTokenRegistration account, cancel;
    internal EditorSourceFile(string path, FileStream file, CancellationToken owner, CancellationToken lifetime)
    { Path = path; handle = file; account = owner.Register(Dispose); cancel = lifetime.Register(Dispose); }
    public void Dispose()
    {
        try
        {
            // Exchange makes sure only one of several concurrent Dispose calls closes the stream.
            // Every call unregisters and tries the delete, and sharing or access errors are
            // ignored.
            var active = Interlocked.Exchange(ref handle, null);
            active?.Dispose();
        }
        finally
        {
            account.Unregister(); cancel.Unregister();
            try { File.Delete(Path); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
