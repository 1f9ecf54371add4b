using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// The account's activity notifications and their unread counter, which the server owns. A reply
/// that started before a newer refresh or a "read all" is dropped, so it cannot bring back an old count.
/// </summary>
public sealed class NotificationCenter
{
    private readonly Shell shell;
    private long version;
    private bool loaded;

    internal NotificationCenter(Shell shell) => this.shell = shell;

    public int Unread { get; private set; }
    public List<JsonObject> Items { get; private set; } = [];
    public event Action? Changed;

    public async Task Refresh()
    {
        var current = ++version;
        var reply = await shell.Services.Api.Rpc(shell.Services.Accounts.Capture(), "caltator_activity_notifications_v2", new JsonObject());
        if (current != version) return;
        var before = Unread;
        Items = (reply?["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? [];
        Unread = (int)Json.Number(reply, "unread_count");
        // The first load after sign-in is not news; later growth of the counter is.
        if (loaded && Unread > before) shell.Sounds.Notification();
        loaded = true;
        Changed?.Invoke();
    }

    public async Task ReadAll()
    {
        var current = ++version;
        var reply = await shell.Services.Api.Rpc(shell.Services.Accounts.Capture(), "caltator_activity_notifications_read_all_v2", new JsonObject());
        if (current != version) return;
        Unread = (int)Json.Number(reply, "unread_count");
        foreach (var item in Items) item["unread"] = false;
        Changed?.Invoke();
    }

    internal void Clear()
    {
        version++;
        loaded = false;
        Items = [];
        Unread = 0;
        Changed?.Invoke();
    }
}
