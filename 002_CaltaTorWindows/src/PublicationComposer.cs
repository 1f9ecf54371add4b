using System.Globalization;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// A single story or reel whose upload was left unfinished (vault publication-upload-v1-&lt;owner&gt;):
/// Id names both the stored object and the user_statuses row, and Attempted is set before the
/// first insert.
/// </summary>
public sealed record PublicationUploadDraft(string Id, bool Reel, string Mime, byte[] Bytes, string Caption, string Audience, double? Duration, bool Attempted = false);

/// <summary>
/// Finishes or drops such an upload. After an attempt whose reply was lost, the row is looked up
/// by its id first, so a publication is never inserted twice.
/// </summary>
public sealed class PublicationUploadService(BackendClient api, Accounts accounts, IVault vault)
{
    private static string Key(Lease lease) => "publication-upload-v1-" + lease.Owner;

    public PublicationUploadDraft? Pending(Lease lease)
    {
        accounts.Check(lease);
        var item = vault.Read<PublicationUploadDraft>(Key(lease));
        accounts.Check(lease);
        return item;
    }

    public async Task Send(Lease lease)
    {
        var item = Pending(lease) ?? throw new ClientException("Отправка уже завершена.");
        if (item.Attempted)
        {
            var stored = await api.Rows(lease, "user_statuses", new() { ["id"] = "eq." + item.Id, ["user_id"] = "eq." + lease.Owner, ["select"] = "id", ["limit"] = "1" });
            accounts.Check(lease);
            if (stored.Count == 1) { Cancel(lease); return; }
        }
        else vault.Write(Key(lease), item with { Attempted = true });
        bool video = item.Mime == "video/mp4";
        string path = $"{lease.Owner}/windows-upload-{Json.Id(item.Id)}.{(video ? "mp4" : item.Mime == "image/png" ? "png" : "jpg")}";
        string url;
        // A 409 means an earlier attempt already stored the object.
        try { url = await api.Upload(lease, "stories-media", path, item.Bytes, item.Mime); }
        catch (ApiException conflict) when (conflict.Status == 409) { url = api.Target("/storage/v1/object/public/stories-media/" + path).ToString(); }
        accounts.Check(lease);
        await api.Request(lease, "/rest/v1/user_statuses", "POST", new JsonArray(Json.Obj(("id", item.Id), ("user_id", lease.Owner),
            ("media_type", video ? "video" : "image"), ("story_kind", video ? "video" : "image"), ("content_kind", item.Reel ? "reel" : "story"),
            ("content", item.Caption.Length == 0 ? null : item.Caption), ("visibility", item.Audience), ("media_url", url), ("thumbnail_url", video ? null : url),
            ("trim_start_pct", 0), ("trim_end_pct", 100), ("created_at", DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)),
            ("media_duration_seconds", item.Duration), ("background_color", "#000000"), ("text_color", "#FFFFFF"))));
        accounts.Check(lease);
        Cancel(lease);
    }

    public void Cancel(Lease lease)
    {
        accounts.Check(lease);
        vault.Delete(Key(lease));
    }
}

/// <summary>
/// Shown before the editor while a single upload is unfinished: it is checked and completed, or
/// dropped; the editor opens only once it is gone.
/// </summary>
public sealed class PublicationComposer : Window
{
    public PublicationComposer(Shell shell, bool reel, Action complete)
    {
        var lease = shell.Services.Accounts.Capture();
        var uploads = shell.Services.PublicationUpload;
        var pending = uploads.Pending(lease) ?? throw new ClientException("Отправка уже завершена. Откройте создание публикации заново.");
        Owner = shell;
        Title = (reel ? "Новый Reels" : "Новая история") + " — CaltaTor";
        Width = 480; Height = 320; Background = Ui.Background; Foreground = Ui.Text;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var status = Ui.Label($"Есть незавершённая отправка {(pending.Reel ? "Reels" : "истории")}. Завершите её или отмените, прежде чем создавать новую публикацию.");
        Button finish = null!, cancel = null!;
        async Task Act(bool drop)
        {
            finish.IsEnabled = cancel.IsEnabled = false;
            try
            {
                if (drop) uploads.Cancel(lease);
                else { status.Text = "Отправляем…"; await uploads.Send(lease); complete(); }
                Close();
            }
            catch (OperationCanceledException) { Close(); }
            catch (Exception error) { status.Text = Ui.Error(error); finish.IsEnabled = cancel.IsEnabled = true; }
        }
        finish = Ui.Button("Завершить отправку", () => _ = Act(false));
        cancel = Ui.Button("Отменить отправку", () => _ = Act(true), false);
        var panel = Ui.Stack(Ui.Label("Незавершённая публикация", 20, Ui.Text, true), status, Ui.Row(finish, cancel));
        panel.Margin = new(24);
        Content = panel;
        var retired = lease.Token.Register(() => Dispatcher.BeginInvoke(Close));
        Closed += (_, _) => retired.Dispose();
    }
}
