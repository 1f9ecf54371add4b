using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>
/// A message waiting to be sent: Id is the message id it will be stored under, Chat the target
/// conversation and Row the message row to post. Upload names the chat-media object still to be
/// uploaded from the vault before the post, and Attempted is set before the first POST.
/// </summary>
public sealed record Pending(string Id, string Chat, JsonObject Row, bool Attempted = false, string? Upload = null, string? Mime = null);

/// <summary>
/// Messages queued per account in the vault (outbox-v1-&lt;owner&gt;, a voice payload under
/// outbox-payload-&lt;owner&gt;-&lt;id&gt;) until the server stored them. Each send posts once; after an
/// attempt whose reply was lost the message is looked up by its id first, so what was delivered
/// is never posted again.
/// </summary>
public sealed class Outbox(BackendClient api, Accounts accounts, IVault vault)
{
    private const long FileLimit = 200L * 1024 * 1024;
    private readonly object gate = new();
    private readonly SemaphoreSlim dispatch = new(1);

    private static string Key(Lease lease) => "outbox-v1-" + lease.Owner;
    private static string Payload(Lease lease, string id) => $"outbox-payload-{lease.Owner}-{id}";

    public List<Pending> List(Lease lease)
    {
        accounts.Check(lease);
        lock (gate) return vault.Read<List<Pending>>(Key(lease)) ?? [];
    }

    /// <summary>
    /// Queues a text (or any body-only message) with an optional reply.
    /// </summary>
    public Pending Stage(Lease lease, string chatId, string kind, string content, string? replyTo) =>
        Queue(lease, chatId, Json.Obj(("message_type", kind), ("content", content), ("reply_to_id", Reply(replyTo))), null);

    /// <summary>
    /// Uploads a file to chat-media and queues its message: a photo or video by its extension,
    /// any other file as a document. Nothing is queued when the upload fails.
    /// </summary>
    public async Task<Pending> StageFile(Lease lease, string chatId, string path, string caption, string? replyTo, string? group)
    {
        var info = new FileInfo(path);
        if (!info.Exists || info.Length > FileLimit) throw new ClientException("Файл недоступен или больше 200 МБ.");
        string extension = info.Extension.ToLowerInvariant(), id = Guid.NewGuid().ToString();
        var (kind, mime) = extension switch
        {
            ".jpg" or ".jpeg" => ("image", "image/jpeg"), ".png" => ("image", "image/png"), ".gif" => ("image", "image/gif"), ".webp" => ("image", "image/webp"),
            ".mp4" or ".m4v" => ("video", "video/mp4"), ".mov" => ("video", "video/quicktime"), ".webm" => ("video", "video/webm"),
            _ => ("file", "application/octet-stream"),
        };
        string target = $"{Json.Id(chatId)}/{id}{extension}";
        await api.Upload(lease, "chat-media", target, await File.ReadAllBytesAsync(path, lease.Token), mime);
        accounts.Check(lease);
        return Queue(lease, chatId, Json.Obj(("message_type", kind), ("content", caption), ("media_url", "chat-media/" + target), ("file_name", info.Name),
            ("media_group_id", group), ("reply_to_id", Reply(replyTo))), id);
    }

    /// <summary>
    /// Queues a recorded WAV voice message; its bytes wait in the vault until Send uploads them.
    /// </summary>
    public Pending StageVoice(Lease lease, string chatId, byte[] bytes, double seconds, string? replyTo)
    {
        if (bytes.Length == 0 || bytes.Length > FileLimit) throw new ClientException("Запись пустая или слишком длинная.");
        string id = Guid.NewGuid().ToString(), target = $"{Json.Id(chatId)}/{id}.wav";
        accounts.Check(lease);
        vault.Write(Payload(lease, id), bytes);
        return Queue(lease, chatId, Json.Obj(("message_type", "voice"), ("content", ""), ("media_url", "chat-media/" + target),
            ("media_duration", Math.Max(1, (int)Math.Round(seconds))), ("reply_to_id", Reply(replyTo))), id, target, "audio/wav");
    }

    private static string? Reply(string? id) => Json.Id(id ?? "") is { Length: > 0 } reply ? reply : null;

    /// <summary>
    /// Queues any message row (e.g. a shared publication's status_id and status_snapshot); the id,
    /// conversation and sender are filled in here.
    /// </summary>
    public Pending Queue(Lease lease, string chatId, JsonObject row) => Queue(lease, chatId, row, null);

    private Pending Queue(Lease lease, string chatId, JsonObject row, string? id, string? upload = null, string? mime = null)
    {
        id ??= Guid.NewGuid().ToString();
        string chat = Json.Id(chatId);
        if (chat.Length == 0) throw new ClientException("Чат для отправки не выбран.");
        row["id"] = id;
        row["conversation_id"] = chat;
        row["sender_id"] = lease.Owner;
        var item = new Pending(id, chat, row, false, upload, mime);
        Update(lease, items => items.Add(item));
        return item;
    }

    public async Task<Message> Send(Lease lease, string id)
    {
        await dispatch.WaitAsync(lease.Token);
        try
        {
            var item = List(lease).SingleOrDefault(pending => pending.Id == id) ?? throw new ClientException("Сообщение уже отправлено или удалено из очереди.");
            if (item.Upload is { } upload)
            {
                var bytes = vault.Read<byte[]>(Payload(lease, id)) ?? throw new ClientException("Запись для отправки потеряна.");
                // A 409 means an earlier attempt already stored this object.
                try { await api.Upload(lease, "chat-media", upload, bytes, item.Mime ?? "application/octet-stream"); }
                catch (ApiException conflict) when (conflict.Status == 409) { }
                finally { Array.Clear(bytes); }
                item = item with { Upload = null };
                Update(lease, items => items[items.FindIndex(pending => pending.Id == id)] = item);
                vault.Delete(Payload(lease, id));
            }
            if (item.Attempted)
            {
                var stored = await api.Rows(lease, "messages", new() { ["id"] = "eq." + item.Id, ["conversation_id"] = "eq." + item.Chat, ["limit"] = "1" });
                accounts.Check(lease);
                if (stored.Count == 1) return Delivered(lease, item, stored[0]);
            }
            else Update(lease, items => items[items.FindIndex(pending => pending.Id == id)] = item with { Attempted = true });
            var reply = await api.Request(lease, "/rest/v1/messages", "POST", item.Row.DeepClone());
            accounts.Check(lease);
            return Delivered(lease, item, reply is JsonArray { Count: 1 } rows && rows[0] is JsonObject row ? (JsonObject)row.DeepClone() : throw new ClientException("Сервер не подтвердил отправку."));
        }
        finally { dispatch.Release(); }
    }

    private Message Delivered(Lease lease, Pending item, JsonObject row)
    {
        Update(lease, items => items.RemoveAll(pending => pending.Id == item.Id));
        return new Message(row);
    }

    private void Update(Lease lease, Action<List<Pending>> change)
    {
        lock (gate)
        {
            accounts.Check(lease);
            var items = vault.Read<List<Pending>>(Key(lease)) ?? [];
            change(items);
            vault.Write(Key(lease), items);
        }
    }
}

/// <summary>
/// Forwards a message into another conversation through the outbox, re-encrypted for the target
/// when its text must be end-to-end.
/// </summary>
public sealed class ForwardingService(BackendClient api, Accounts accounts, ChatService chats, ChatCrypto crypto, Outbox outbox)
{
    /// <summary>
    /// Visible, readable and not a single-view message.
    /// </summary>
    internal static bool Allowed(Message message) => HistoryService.Eligible(message) && !Json.Flag(message.Data, "decryption_error")
        && message.Kind is "text" or "image" or "video" or "video_note" or "voice" or "file";

    public static void Validate(Message message)
    {
        if (!Allowed(message)) throw new ClientException("Это сообщение нельзя переслать.");
    }

    /// <summary>
    /// Reads the message again from its conversation and queues its copy for the target.
    /// </summary>
    public async Task<Pending> Prepare(Lease lease, string sourceChatId, string messageId, string targetChatId, string? group = null)
    {
        var source = (await chats.Conversations(lease, sourceChatId)).SingleOrDefault() ?? throw new ClientException("Исходный чат недоступен.");
        var target = (await chats.Conversations(lease, targetChatId)).SingleOrDefault() ?? throw new ClientException("Этот чат недоступен.");
        var rows = await api.Rows(lease, "messages", new() { ["id"] = "eq." + Json.Id(messageId), ["conversation_id"] = "eq." + source.Id, ["limit"] = "2" });
        accounts.Check(lease);
        if (rows.Count != 1) throw new ClientException("Сообщение больше недоступно.");
        var message = new Message(rows[0]);
        await crypto.Decode(lease, source, [message]);
        Validate(message);
        string content = await crypto.Prepare(lease, target, message.Kind, message.Content, false);
        var row = Json.Obj(("message_type", message.Kind), ("content", content), ("media_url", message.Media), ("media_duration", message.Data["media_duration"]?.DeepClone()),
            ("forwarded_from_id", message.Id), ("media_group_id", group));
        return outbox.Queue(lease, target.Id, row);
    }
}

public sealed record ReceivedMessageMenuState(bool Reply, bool React, bool Forward);

public static class ReceivedMessageMenus
{
    /// <summary>
    /// A received message can be answered and reacted to while it is eligible, and forwarded when
    /// it is also readable.
    /// </summary>
    public static ReceivedMessageMenuState State(Message message) =>
        new(HistoryService.Eligible(message), HistoryService.Eligible(message), ForwardingService.Allowed(message));
}
