using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// A single story or reel upload left unfinished under the vault key
/// publication-upload-v1-&lt;owner&gt;. Nothing in this program writes that key: the editor publishes
/// through PublicationBatchUpload, whose interrupted sends PublicationRecoveryWindow handles. What
/// such an entry holds is not known here, so it can only be dropped.
/// </summary>
public sealed class PublicationUploadService(Accounts accounts, IVault vault)
{
    private static string Key(Lease lease) => "publication-upload-v1-" + lease.Owner;

    public JsonNode? Pending(Lease lease)
    {
        accounts.Check(lease);
        return vault.Read<JsonNode>(Key(lease));
    }

    public void Cancel(Lease lease)
    {
        accounts.Check(lease);
        vault.Delete(Key(lease));
    }
}

/// <summary>
/// Shown instead of the editor while such an upload is left: it can only be dropped; creating a
/// publication then opens the editor as usual.
/// </summary>
public sealed class PublicationComposer : Window
{
    public PublicationComposer(Shell shell, bool reel, Action complete)
    {
        var lease = shell.Services.Accounts.Capture();
        Owner = shell;
        Title = (reel ? "Новый Reels" : "Новая история") + " — CaltaTor";
        Width = 480; Height = 320; Background = Ui.Background; Foreground = Ui.Text;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var status = Ui.Label("Осталась незавершённая отправка публикации. Завершить её здесь нельзя — отмените её, чтобы создать новую публикацию.");
        var cancel = Ui.Button("Отменить отправку", () =>
        {
            try { shell.Services.PublicationUpload.Cancel(lease); Close(); }
            catch (OperationCanceledException) { Close(); }
            catch (Exception error) { status.Text = Ui.Error(error); }
        });
        var panel = Ui.Stack(Ui.Label("Незавершённая публикация", 20, Ui.Text, true), status, cancel);
        panel.Margin = new(24);
        Content = panel;
        var retired = lease.Token.Register(() => Dispatcher.BeginInvoke(Close));
        Closed += (_, _) => retired.Dispose();
    }
}
