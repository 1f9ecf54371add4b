using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>
/// One page of a conversation, oldest first. Before is the row to continue below.
/// </summary>
public sealed record HistoryPage(List<Message> Items, JsonObject? Before, bool HasMore);

/// <summary>
/// The owner's conversations, their history pages, drafts (kept in the vault) and the owner's own
/// actions on them. Message editing is MessageEditService's job.
/// </summary>
public sealed class ChatService(BackendClient api, Accounts accounts, IVault vault)
{
    public const int PageSize = 50;

    public string Draft(Lease lease, string chatId)
    {
        accounts.Check(lease);
        return vault.Read<string>(DraftKey(lease, chatId)) ?? "";
    }

    public void Draft(Lease lease, string chatId, string text)
    {
        accounts.Check(lease);
        if (string.IsNullOrEmpty(text)) vault.Delete(DraftKey(lease, chatId)); else vault.Write(DraftKey(lease, chatId), text);
    }

    private static string DraftKey(Lease lease, string chatId) => $"chat-draft-{lease.Owner}-{Json.Id(chatId)}";

    /// <summary>
    /// Every conversation the owner belongs to. Data is the conversation row with the owner's
    /// membership fields (preferences, last_read_at) merged in; a direct chat names its peer and
    /// takes the peer's name and avatar when it has none of its own.
    /// </summary>
    public Task<List<Conversation>> Inbox(Lease lease) => Conversations(lease, null);

    internal async Task<List<Conversation>> Conversations(Lease lease, string? only)
    {
        var membership = new Dictionary<string, string> { ["user_id"] = "eq." + lease.Owner };
        if (only is not null) membership["conversation_id"] = "eq." + Json.Id(only);
        var members = (await api.Rows(lease, "conversation_members", membership))
            .GroupBy(row => Json.Id(Json.Text(row, "conversation_id"))).Where(group => group.Key.Length > 0).ToDictionary(group => group.Key, group => group.First());
        accounts.Check(lease);
        if (members.Count == 0) return [];
        var rows = (await api.Rows(lease, "conversations", new() { ["id"] = "in.(" + string.Join(',', members.Keys) + ")" }))
            .Where(row => members.ContainsKey(Json.Id(Json.Text(row, "id")))).ToList();
        var direct = rows.Where(row => Json.Text(row, "type") == "direct").Select(row => Json.Id(Json.Text(row, "id"))).ToArray();
        Dictionary<string, string> peers = [];
        Dictionary<string, JsonObject> profiles = [];
        if (direct.Length > 0)
        {
            foreach (var row in await api.Rows(lease, "conversation_members", new() { ["conversation_id"] = "in.(" + string.Join(',', direct) + ")", ["user_id"] = "neq." + lease.Owner, ["select"] = "conversation_id,user_id" }))
                peers[Json.Id(Json.Text(row, "conversation_id"))] = Json.Id(Json.Text(row, "user_id"));
            var ids = peers.Values.Where(id => id.Length > 0).Distinct().ToArray();
            if (ids.Length > 0)
                foreach (var row in await api.Rows(lease, "profiles", new() { ["id"] = "in.(" + string.Join(',', ids) + ")", ["select"] = "id,display_name,avatar_url" }))
                    profiles[Json.Id(Json.Text(row, "id"))] = row;
        }
        accounts.Check(lease);
        List<Conversation> result = [];
        foreach (var row in rows)
        {
            string id = Json.Id(Json.Text(row, "id"));
            foreach (var (key, value) in members[id]) if (key is not ("conversation_id" or "user_id" or "id") && !row.ContainsKey(key)) row[key] = value?.DeepClone();
            string? peer = peers.GetValueOrDefault(id);
            var profile = peer is null ? null : profiles.GetValueOrDefault(peer);
            string name = Json.Text(row, "name") is { Length: > 0 } own ? own : Json.Text(profile, "display_name") is { Length: > 0 } other ? other : "Чат";
            result.Add(new Conversation(id, name, Json.Text(row, "type"), peer, Json.Text(row, "avatar_url", Json.Text(profile, "avatar_url")), row));
        }
        return result;
    }

    /// <summary>
    /// The direct chat with a person, created by the server when there is none yet.
    /// </summary>
    public async Task<Conversation> Direct(Lease lease, string userId)
    {
        string person = Json.Id(userId);
        if (person.Length == 0 || person == lease.Owner) throw new ClientException("С этим пользователем нельзя начать чат.");
        var reply = await api.Rpc(lease, "caltator_direct_conversation_v1", Json.Obj(("p_user_id", person)));
        string id = Json.Id(reply is JsonValue value && value.TryGetValue<string>(out var text) ? text : Json.Text(reply, "id"));
        return (await Conversations(lease, id)).SingleOrDefault(chat => id.Length > 0 && chat.Peer == person) ?? throw new ClientException("Чат с этим пользователем недоступен.");
    }

    /// <summary>
    /// The inbox with each conversation's last message (Data.last_message) and unread count
    /// (Data.unread_count), the most recent conversation first.
    /// </summary>
    public async Task<List<Conversation>> Load(Lease lease)
    {
        var chats = await Inbox(lease);
        var last = await api.Rpc(lease, "get_last_messages", new JsonObject()) as JsonArray ?? [];
        var unread = await api.Rpc(lease, "caltator_get_unread_counts", new JsonObject()) as JsonArray ?? [];
        accounts.Check(lease);
        foreach (var chat in chats)
        {
            chat.Data["last_message"] = last.OfType<JsonObject>().FirstOrDefault(row => Json.Id(Json.Text(row, "conversation_id")) == chat.Id)?.DeepClone();
            chat.Data["unread_count"] = (int)Json.Number(unread.OfType<JsonObject>().FirstOrDefault(row => Json.Id(Json.Text(row, "conversation_id")) == chat.Id), "cnt");
        }
        return chats.OrderByDescending(chat => Json.Text(chat.Data["last_message"], "created_at"), StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Up to 50 messages older than before (the newest ones without it).
    /// </summary>
    public async Task<HistoryPage> HistoryPage(Lease lease, string chatId, JsonObject? before)
    {
        var query = new Dictionary<string, string> { ["conversation_id"] = "eq." + Json.Id(chatId), ["order"] = "created_at.desc,id.desc", ["limit"] = (PageSize + 1).ToString() };
        if (before is not null) query["created_at"] = "lt." + Json.Text(before, "created_at");
        var rows = await api.Rows(lease, "messages", query);
        accounts.Check(lease);
        var items = rows.Take(PageSize).Reverse().Select(row => new Message(row)).ToList();
        return new(items, items.FirstOrDefault()?.Data ?? before, rows.Count > PageSize);
    }

    public Task<Message> OpenEdit(Lease lease, string chatId, Message message) => new MessageEditService(api, accounts).Open(lease, chatId, Wire(message));

    public Task<Message> Edit(Lease lease, string chatId, Message editor, string content, Action? beforeCommit = null) =>
        new MessageEditService(api, accounts).Edit(lease, chatId, Wire(editor), content, beforeCommit);

    /// <summary>
    /// A decrypted message compared with the stored row must carry the text that was sent.
    /// </summary>
    private static Message Wire(Message message)
    {
        if (Json.Text(message.Data, "e2e_content") is not { Length: > 0 } wire) return message;
        var data = (JsonObject)message.Data.DeepClone();
        data["content"] = wire;
        return new Message(data);
    }

    public Task<JsonNode?> MarkRead(Lease lease, string chatId, string messageId) =>
        api.Rpc(lease, "caltator_mark_chat_read", Json.Obj(("p_conversation_id", Json.Id(chatId)), ("p_message_id", Json.Id(messageId))));

    /// <summary>
    /// Writes one of the owner's own settings of the conversation (e.g. muted or pinned).
    /// </summary>
    public async Task SetPreference(Lease lease, string chatId, string field, bool value)
    {
        var rows = await api.Request(lease, "/rest/v1/conversation_members", "PATCH", Json.Obj((field, value)),
            new() { ["conversation_id"] = "eq." + Json.Id(chatId), ["user_id"] = "eq." + lease.Owner });
        accounts.Check(lease);
        if (rows is not JsonArray { Count: 1 }) throw new ClientException("Настройку чата не удалось сохранить.");
    }

    /// <summary>
    /// Marks the owner's own message deleted for everyone.
    /// </summary>
    public async Task DeleteOwn(Lease lease, string chatId, Message message)
    {
        if (message.Sender != lease.Owner) throw new ClientException("Удалить можно только своё сообщение.");
        var rows = await api.Request(lease, "/rest/v1/messages", "PATCH", Json.Obj(("deleted_at", DateTimeOffset.UtcNow.ToString("O"))),
            new() { ["id"] = "eq." + Json.Id(message.Id), ["conversation_id"] = "eq." + Json.Id(chatId), ["sender_id"] = "eq." + lease.Owner });
        accounts.Check(lease);
        if (rows is not JsonArray { Count: 1 }) throw new ClientException("Сообщение больше недоступно.");
    }

    /// <summary>
    /// Other people who let themselves be found and whose name or @username contains the query.
    /// </summary>
    public async Task<List<JsonObject>> Search(Lease lease, string query)
    {
        string text = query.Trim().TrimStart('@');
        if (text.Length < 2) return [];
        // A quoted filter value keeps commas and parentheses of the query out of the filter syntax.
        string pattern = "\"*" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "*\"";
        var rows = await api.Rows(lease, "profiles", new()
        {
            ["select"] = "id,display_name,username,avatar_url", ["searchable"] = "eq.true", ["id"] = "neq." + lease.Owner,
            ["or"] = $"(username.ilike.{pattern},display_name.ilike.{pattern})",
        });
        accounts.Check(lease);
        return rows;
    }
}
