/*
 * Resolves the media address of a received message and keeps it bound to the account lease that
 * selected it. Select and SelectAttachment check the lease, the row's conversation, visibility and
 * kind, and capture them with the URL in a ReceivedMediaSelection. Refresh re-reads that row from
 * the backend, and ValidateSelection returns the current address only if the row still points to
 * the same stored object. Get chains these steps and then supplies a local file, either a held
 * copy or a temporary download that is deleted on disposal.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>
/// Owner and Generation must match the lease that later refreshes or validates this selection.
/// </summary>
public sealed record ReceivedMediaSelection(string Owner, long Generation, string Chat, string Id, string Sender, string Kind, Uri Url);

public sealed class ReceivedMediaService
{
    private BackendClient api;
    private Accounts accounts;

    public ReceivedMediaService(BackendClient api, Accounts accounts)
    {
        this.api = api;
        this.accounts = accounts;
    }

    public ReceivedMediaSelection Select(Lease lease, string chat, Message message)
    {
        accounts.Check(lease);
        Uri media = RequireMedia(chat, message);
        return new ReceivedMediaSelection(lease.Owner, lease.Generation, Json.Id(chat), Json.Id(message.Id), message.Sender, message.Kind, media);
    }

    public ReceivedMediaSelection SelectAttachment(Lease lease, string chat, Message message)
    {
        accounts.Check(lease);
        Uri media = RequireMedia(chat, message, attachments: true);
        return new ReceivedMediaSelection(lease.Owner, lease.Generation, Json.Id(chat), Json.Id(message.Id), message.Sender, message.Kind, media);
    }

    public async Task<string> Refresh(Lease lease, ReceivedMediaSelection selection)
    {
        accounts.Check(lease);
        // A selection taken under another owner or an older lease generation counts as
        // cancellation, not as missing media.
        if (selection.Owner != lease.Owner || selection.Generation != lease.Generation) throw new OperationCanceledException();
        // A limit of two is enough to tell one match from several; the check below rejects
        // anything but exactly one row.
        var rows = await api.Rows(lease, "messages", new Dictionary<string, string>
        {
            ["id"] = "eq." + selection.Id,
            ["conversation_id"] = "eq." + selection.Chat,
            ["limit"] = "2"
        });
        // Checked again after the await, so a lease that stopped being valid during the request is
        // not used for validation.
        accounts.Check(lease);
        if (rows.Count != 1) throw Unavailable();
        return ValidateSelection(lease, selection, new Message(rows[0]));
    }

    /// <summary>
    /// Selects the message's media again and re-reads its row, returning the current address. With
    /// playbackOnly only videos qualify; otherwise any attachment does.
    /// </summary>
    public Task<string> RenderAsync(Lease lease, string chat, Message message, bool playbackOnly, CancellationToken cancellationToken)
    {
        // The copied lease carries the caller's token, so the checks and the request observe that
        // cancellation.
        var scoped = lease with { Token = cancellationToken };
        return Refresh(scoped, playbackOnly ? Select(scoped, chat, message) : SelectAttachment(scoped, chat, message));
    }

    /// <summary>
    /// A freshly authorised attachment of the given sender as a local file. A copy that held finds
    /// for the row's media_url (a tile's) is used as it is; other media is downloaded into a private
    /// temporary file. The source re-validates the row before an export commits and releases the
    /// copy when disposed. An expired or deleted message fails before any request; a photo or video
    /// must not be empty.
    /// </summary>
    public async Task<AttachmentDownloadSource> Get(Lease lease, Message message, string chat, string sender,
        Func<string, CancellationToken, Task<(string Path, IDisposable Hold)?>>? held = null)
    {
        // Senders are compared as normalized ids, before any request is made.
        if (Json.Id(message.Sender) != Json.Id(sender)) throw Unavailable();
        var selection = SelectAttachment(lease, chat, message);
        var url = new Uri(await Refresh(lease, selection));
        // A held copy is used when the callback exists and returns one; a null result falls back
        // to downloading the refreshed URL.
        var (path, hold) = (held is null ? null : await held(message.Media!, lease.Token)) ?? await Download(lease, url);
        // If the size check or construction fails, the hold is released, which deletes a temporary
        // download.
        try
        {
            // Only images and videos are rejected when empty; voice and file attachments may be
            // zero bytes.
            if (new FileInfo(path).Length == 0 && message.Kind is "image" or "video" or "video_note") throw Unavailable();
            return new AttachmentDownloadSource(path, token => Refresh(lease with { Token = token }, selection), hold);
        }
        catch { hold.Dispose(); throw; }
    }

    private async Task<(string Path, IDisposable Hold)> Download(Lease lease, Uri url)
    {
        // The random name plus FileMode.CreateNew means an existing file is never overwritten.
        string path = Path.Combine(Path.GetTempPath(), "caltator-download-" + Guid.NewGuid().ToString("N") + ".tmp");
        // On any failure, including cancellation mid-copy, the partial file is deleted before
        // rethrowing.
        try
        {
            using (var response = await api.Stream(lease, url))
            await using (var input = await response.Content.ReadAsStreamAsync(lease.Token))
            await using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                await input.CopyToAsync(output, lease.Token);
            return (path, new TemporaryFile(path));
        }
        catch { File.Delete(path); throw; }
    }

    private sealed class TemporaryFile(string path) : IDisposable
    {
        /// <summary>
        /// Only I/O and permission errors are swallowed; other exceptions still propagate.
        /// </summary>
        public void Dispose() { try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    public string ValidateSelection(Lease lease, ReceivedMediaSelection selection, Message row)
    {
        accounts.Check(lease);
        if (selection.Owner != lease.Owner || selection.Generation != lease.Generation) throw new OperationCanceledException();
        // Attachment kinds are accepted here even for playback selections; the Kind comparison
        // below keeps the kind unchanged.
        Uri current = RequireMedia(selection.Chat, row, attachments: true);
        if (row.Id != selection.Id || row.Sender != selection.Sender || row.Kind != selection.Kind || !SameObject(selection.Url, current)) throw Unavailable();
        accounts.Check(lease);
        return current.ToString();
    }

    private Uri RequireMedia(string chat, Message row, bool attachments = false)
    {
        // A missing media_authorized counts as authorised. Videos and video notes qualify by kind;
        // images, voice and files only when attachments is true.
        if (Json.Text(row.Data, "conversation_id", "") != Json.Id(chat) || !row.Visible || Json.Flag(row.Data, "voice_once", false)
            || (row.Kind != "video" && row.Kind != "video_note" && (!attachments || (row.Kind != "image" && row.Kind != "voice" && row.Kind != "file"))) || !Json.Flag(row.Data, "media_authorized", true)) throw Unavailable();
        Uri? media = api.Media(row.Media);
        if (media == null || !api.CanStreamMedia(media)) throw Unavailable();
        return media;
    }

    /// <summary>
    /// Every rejection becomes the same NotFound failure in the input phase, so callers cannot tell
    /// which check failed.
    /// </summary>
    private static MediaPlaybackException Unavailable() => new(new MediaPlaybackFailure(MediaPlaybackFailureKind.NotFound, MediaPlaybackPhase.Input));

    internal static bool SameObject(Uri left, Uri right)
    {
        // Signed storage URLs compare their queries without the token, so a re-signed link still
        // matches: ?token=a&download=x equals ?token=b&download=x. Other URLs must be fully equal.
        if (left.GetLeftPart(UriPartial.Path) != right.GetLeftPart(UriPartial.Path)) return false;
        if (!left.AbsolutePath.StartsWith("/storage/v1/object/sign/", StringComparison.Ordinal)) return left == right;
        string? leftQuery = QueryWithoutToken(left);
        string? rightQuery = QueryWithoutToken(right);
        return leftQuery is not null && rightQuery is not null && leftQuery == rightQuery;
    }

    internal static string? QueryWithoutToken(Uri uri)
    {
        // Keys are unescaped before comparison; other parameters keep their order and raw
        // encoding. Example: ?token=a&t=1 gives t=1, while ?t=1 or ?token=a&token=b give null.
        int tokens = 0;
        var parts = new List<string>();
        foreach (string part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string key = Uri.UnescapeDataString(part.Split('=', 2)[0]);
            if (key == "token") { if (++tokens > 1) return null; continue; }
            parts.Add(part);
        }
        return tokens == 1 ? string.Join('&', parts) : null;
    }
}
