/*
 * Provides three windows for group and channel conversations: a creation dialog, a channel member
 * list with role changes, and a channel invitation-link editor. Each captures an account lease
 * when it opens and passes it to every server call. It calls Accounts.Check after each awaited
 * call before the reply touches the UI. Each also registers through Community.CloseOnRetire, so
 * the window closes when that lease's token is cancelled. Server work runs inside shell.Run, which
 * receives any exception that a handler does not catch.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>Creating a group or a channel: a name, then the new conversation opens.</summary>
public static class CommunityDialogs
{
    public static void Create(Shell shell, string type)
    {
        // Any type other than "channel" gets the group texts, but the type string itself is sent
        // to the server unchanged.
        bool channel = type == "channel";
        var lease = shell.Services.Accounts.Capture();
        var name = Ui.Input(channel ? "Название канала" : "Название группы");
        name.MaxLength = 80;
        var status = Ui.Label(channel ? "Публикуют владелец и администраторы, подписчики читают." : "Участники группы пишут все вместе.", 13, Ui.Muted);
        var window = new Window { Owner = shell, Icon = shell.Icon, Title = (channel ? "Новый канал" : "Новая группа") + " — CaltaTor", Width = 420,
            SizeToContent = SizeToContent.Height, Background = Ui.Background, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        // Declared before assignment so the click lambda can disable and re-enable the button it
        // belongs to.
        Button create = null!;
        create = Ui.Button("Создать", () => shell.Run(async () =>
        {
            // Whitespace-only names are rejected before the button is disabled, so no request is
            // sent.
            if (name.Text.Trim().Length == 0) { status.Text = "Введите название."; return; }
            create.IsEnabled = false;
            try
            {
                // The server creates the conversation with the owner as its first member and answers its id.
                var reply = await shell.Services.Api.Rpc(lease, "caltator_community_create_v1", Json.Obj(("p_type", type), ("p_name", name.Text.Trim())));
                shell.Services.Accounts.Check(lease);
                // The reply may be a bare string id or an object with an "id" field; both go
                // through Json.Id.
                string id = Json.Id(reply is JsonValue value && value.TryGetValue<string>(out var text) ? text : Json.Text(reply, "id"));
                // A reply with no id becomes an error that the catch below shows in the status
                // line.
                if (id.Length == 0) throw new ClientException("Сервер не подтвердил создание.");
                // The dialog closes before the chat opens, so a failure inside OpenChat is caught
                // below and written to the status of a closed window.
                window.Close();
                await shell.OpenChat(id);
            }
            catch (Exception error) when (error is not OperationCanceledException) { status.Text = Ui.Error(error); }
            finally { create.IsEnabled = true; }
        }));
        var root = Ui.Stack(Ui.Label(channel ? "Новый канал" : "Новая группа", 22, Ui.Text, true), name, status, Ui.Row(Ui.Button("Отмена", window.Close, false), create));
        root.Margin = new(20);
        window.Content = root;
        Community.CloseOnRetire(window, lease);
        window.Show();
        name.Focus();
    }
}

/// <summary>
/// Members of a channel with their roles. The owner can make a member an administrator and take
/// the role back; the search filters the loaded list at once.
/// </summary>
public sealed class CommunityWindow : Window
{
    private readonly Shell shell;
    private readonly Conversation chat;
    private readonly Func<string, bool> confirm;
    private readonly Lease lease;
    private readonly StackPanel rows = new();
    private readonly TextBox search = Ui.Input("Поиск участников");
    private readonly TextBlock status = Ui.Label("Загружаем участников…", 13, Ui.Muted);
    /// <summary>
    /// Holds deep-cloned copies of the reply rows, so they are detached from the reply's JSON tree.
    /// </summary>
    private List<JsonObject> members = [];
    /// <summary>
    /// manage comes from the server's can_manage flag; busy disables every role button while a
    /// change is in flight.
    /// </summary>
    private bool manage, busy;

    public CommunityWindow(Shell shell, Conversation chat, Func<string, bool> confirm)
    {
        this.shell = shell; this.chat = chat; this.confirm = confirm;
        lease = shell.Services.Accounts.Capture();
        Owner = shell; Icon = shell.Icon; Title = "Участники — CaltaTor"; Width = 480; Height = 620; MinWidth = 380; MinHeight = 420;
        Background = Ui.Background; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var header = Ui.Stack(Ui.Label(chat.Name, 22, Ui.Text, true), status, search);
        var root = new DockPanel { Margin = new(20) };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header); root.Children.Add(Ui.Scroll(rows));
        Content = root;
        search.TextChanged += (_, _) => Render();
        Loaded += (_, _) => shell.Run(Load);
        Community.CloseOnRetire(this, lease);
    }

    private async Task Load()
    {
        // The two calls run one after the other, and the lease is checked once after both.
        var management = await shell.Services.Api.Rpc(lease, "caltator_channel_management", Json.Obj(("p_channel_id", chat.Id)));
        var reply = await shell.Services.Api.Rpc(lease, "caltator_channel_members_v1", Json.Obj(("p_channel_id", chat.Id)));
        shell.Services.Accounts.Check(lease);
        manage = Json.Flag(management, "can_manage");
        // A missing "items" array gives an empty list, and entries that are not objects are
        // skipped.
        members = (reply?["items"] as JsonArray ?? []).OfType<JsonObject>().Select(row => (JsonObject)row.DeepClone()).ToList();
        status.Text = $"Участников: {members.Count}";
        Render();
    }

    private static string Role(string role) => role switch { "owner" => "Владелец", "admin" => "Администратор", _ => "Участник" };

    private void Render()
    {
        rows.Children.Clear();
        string query = search.Text.Trim();
        // Matches a case-insensitive substring of the display name only; an empty query shows
        // everyone.
        foreach (var member in members.Where(m => query.Length == 0 || Json.Text(m, "display_name").Contains(query, StringComparison.CurrentCultureIgnoreCase)))
        {
            string id = Json.Text(member, "user_id"), name = Json.Text(member, "display_name", "Участник"), role = Json.Text(member, "role", "member");
            var row = new DockPanel();
            var avatar = Ui.Avatar(name, 40);
            avatar.Margin = new(0, 0, 12, 0);
            DockPanel.SetDock(avatar, Dock.Left); row.Children.Add(avatar);
            // Only plain members and admins get a button, never the owner role or the signed-in
            // account itself.
            if (manage && role is "member" or "admin" && id != lease.Owner)
            {
                bool promote = role == "member";
                var action = Ui.Button(promote ? "Назначить администратором" : "Снять администратора", () => shell.Run(() => SetRole(id, name, promote ? "admin" : "member")), false);
                // Rows are rebuilt on every Render, so toggling busy and re-rendering is what
                // enables or disables these buttons.
                action.IsEnabled = !busy;
                DockPanel.SetDock(action, Dock.Right); row.Children.Add(action);
            }
            row.Children.Add(new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children = { Ui.LineLabel(name, 15, Ui.Text), Ui.Label(Role(role), 12, Ui.Muted) } });
            var box = Ui.Box(row, Ui.Card, 10, 14);
            box.Margin = new(0, 0, 0, 6);
            rows.Children.Add(box);
        }
        // Separates an empty channel from a search with no matches.
        if (rows.Children.Count == 0) rows.Children.Add(Ui.Label(members.Count == 0 ? "Участников пока нет" : "Никого не найдено", 14, Ui.Muted));
    }

    private async Task SetRole(string user, string name, string role)
    {
        // A second click during a change, or a declined confirmation, returns with nothing sent.
        if (busy || !confirm(role == "admin" ? $"Назначить {name} администратором?" : $"Снять с {name} права администратора?")) return;
        busy = true; Render();
        try
        {
            await shell.Services.Api.Rpc(lease, "caltator_channel_role_set_v1", Json.Obj(("p_channel_id", chat.Id), ("p_user_id", user), ("p_role", role)));
            shell.Services.Accounts.Check(lease);
            // Reset before reloading so the Render inside Load draws enabled buttons; the finally
            // resets again when the call or reload throws.
            busy = false;
            await Load();
        }
        finally { busy = false; Render(); }
    }
}

/// <summary>
/// The channel's private invitation link: expiry and usage limit, create or replace, copy, and
/// revoke every link while subscribers stay.
/// </summary>
public sealed class ChannelInvitesWindow : Window
{
    /// <summary>
    /// Parallel to the expiry combo items and indexed by its SelectedIndex, e.g. index 1 sends 30.
    /// </summary>
    private static readonly int[] Days = [7, 30, 90];
    /// <summary>
    /// Parallel to the limit combo items; the first item sends 0.
    /// </summary>
    private static readonly int[] Limits = [0, 10, 100];
    private readonly Shell shell;
    private readonly string channel;
    private readonly Lease lease;
    /// <summary>
    /// Both combos stay disabled until the first server call finishes, when Call enables them.
    /// </summary>
    private readonly ComboBox expiry = new() { ItemsSource = new[] { "7 дней", "30 дней", "90 дней" }, SelectedIndex = 0, IsEnabled = false, MinHeight = 40 };
    private readonly ComboBox limit = new() { ItemsSource = new[] { "Без ограничения", "10 человек", "100 человек" }, SelectedIndex = 0, IsEnabled = false, MinHeight = 40 };
    private readonly TextBlock link = Ui.Label("Ссылки пока нет.", 14, Ui.Text);
    private readonly TextBlock status = Ui.Label("", 13, Ui.Muted);
    private readonly Button copy, create, revoke;
    /// <summary>
    /// Null whenever there is no active link; it drives the copy button.
    /// </summary>
    private string? url;

    public ChannelInvitesWindow(Shell shell, string channelId, Func<string, bool> confirm)
    {
        this.shell = shell; channel = channelId;
        lease = shell.Services.Accounts.Capture();
        Owner = shell; Icon = shell.Icon; Title = "Ссылка-приглашение — CaltaTor"; Width = 520; Height = 600; MinWidth = 400; MinHeight = 480;
        Background = Ui.Background; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        copy = Ui.Button("Скопировать ссылку", () => { if (url is not null) { Clipboard.SetText(url); status.Text = "Ссылка скопирована."; } });
        create = Ui.Button("Создать новую ссылку", () => shell.Run(Replace), false);
        revoke = Ui.Button("Отозвать все ссылки", () => shell.Run(async () =>
        {
            if (!confirm("Отозвать все ссылки-приглашения? Подписчики останутся в канале.")) return;
            // Present(null) clears the shown link before the status message is written.
            await Call("caltator_channel_invite_revoke_v1", Json.Obj(("p_channel_id", channel)));
            Present(null);
            status.Text = "Все ссылки отозваны. Подписчики остались в канале.";
        }), false);
        // All actions start disabled; Call enables create and revoke, and Present enables copy.
        copy.IsEnabled = create.IsEnabled = revoke.IsEnabled = false;
        link.TextWrapping = TextWrapping.Wrap;
        var root = Ui.Stack(Ui.Label("Приглашение в канал", 22, Ui.Text, true), Ui.Label("Срок действия", 12, Ui.Muted), expiry,
            Ui.Label("Сколько человек может войти", 12, Ui.Muted), limit, link, status, copy, create, revoke);
        root.Margin = new(20);
        Content = Ui.Scroll(root);
        // Loads the current invitation on open; a reply without an "invite" object shows no link.
        Loaded += (_, _) => shell.Run(async () => Present((await Call("caltator_channel_invite_v1", Json.Obj(("p_channel_id", channel))))?["invite"] as JsonObject));
        Community.CloseOnRetire(this, lease);
    }

    private async Task<JsonNode?> Call(string function, JsonObject args)
    {
        // Disables create and revoke during the call; the finally enables them and both combos
        // even when the call throws, but leaves copy alone.
        create.IsEnabled = revoke.IsEnabled = false;
        try
        {
            var reply = await shell.Services.Api.Rpc(lease, function, args);
            shell.Services.Accounts.Check(lease);
            return reply;
        }
        finally { create.IsEnabled = revoke.IsEnabled = expiry.IsEnabled = limit.IsEnabled = true; }
    }

    private async Task Replace()
    {
        // Math.Max turns an unselected combo (index −1) into the first option; expiry index 1 with
        // limit index 2 sends 30 days and 100 people.
        var reply = await Call("caltator_channel_invite_replace_v1", Json.Obj(("p_channel_id", channel), ("p_days", Days[Math.Max(0, expiry.SelectedIndex)]),
            ("p_limit", Limits[Math.Max(0, limit.SelectedIndex)])));
        Present(reply?["invite"] as JsonObject);
        // Written after Present, which clears the status line.
        status.Text = "Сохраните ссылку: её можно скопировать, пока она действует. Старые ссылки больше не работают.";
    }

    private void Present(JsonObject? invite)
    {
        // An empty or missing url leaves url null.
        url = Json.Text(invite, "url") is { Length: > 0 } value ? value : null;
        copy.IsEnabled = url is not null;
        // The expiry line appears only when expires_at parses, and the limit suffix only for a
        // positive usage_limit, e.g. a link, then "until" a date, then " · up to 10".
        link.Text = url is null ? "Активной ссылки нет." : url + (DateTimeOffset.TryParse(Json.Text(invite, "expires_at"), out var until)
            ? $"\nДействует до {until.ToLocalTime():d MMMM yyyy}" : "") + (Json.Number(invite, "usage_limit") is > 0 and var most ? $" · до {most} человек" : "");
        status.Text = "";
    }
}

internal static class Community
{
    /// <summary>A window bound to an account generation closes when that generation is retired.</summary>
    internal static void CloseOnRetire(Window window, Lease lease)
    {
        // The token callback runs on whichever thread cancels, so closing is posted to the
        // window's dispatcher; IsVisible skips windows that are already closed.
        var registration = lease.Token.Register(() => window.Dispatcher.BeginInvoke(() => { if (window.IsVisible) window.Close(); }));
        // Disposing on close removes the callback, so the token no longer refers to the closed
        // window.
        window.Closed += (_, _) => registration.Dispose();
    }
}
