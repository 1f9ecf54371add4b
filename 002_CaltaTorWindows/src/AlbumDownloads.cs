using System.Windows;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// The shell's entry to album downloads. It joins onto the chat view's download dialog, which runs
/// Core's AttachmentDownloadBatch; there is no second download path.
/// </summary>
public sealed class AlbumDownloads(Shell shell)
{
    /// <summary>
    /// The batch reads each item through the view's own session, so api, accounts and lease only
    /// have to belong to that session; the folder comes from destinationFolder, then outputFolder.
    /// Album items are photos and videos, which the export copies unchanged.
    /// </summary>
    internal Task<AttachmentDownloadResult?> DownloadAlbum(IReadOnlyList<Message> captured, BackendClient api, Accounts accounts, Lease lease,
        string? destinationFolder, IAsyncDisposable convertor, string? outputFolder = null, bool joinAtpEnvelopes = false, Window? owner = null)
    {
        accounts.Check(lease);
        var view = shell.ChatView ?? throw new OperationCanceledException();
        return view.DownloadAlbum(captured, destinationFolder ?? outputFolder, owner ?? shell);
    }
}
