using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace CaltaTor.Core;

/// <summary>
/// What a history search looks for, in the order of the search panel's kind list.
/// </summary>
public enum HistoryKind { All, Text, Photos, Videos, Voice, Files, Links, Pinned, Starred }

/// <summary>
/// Sender "" means every author. From and Through are local calendar days; Through is inclusive.
/// </summary>
public sealed record HistoryFilter(string Query, HistoryKind Kind, string Sender, DateTime? From, DateTime? Through);

/// <summary>
/// One search over a conversation, read newest first in pages. The kind, author and period are
/// filtered by the server; the text is matched here after decryption, so end-to-end messages are
/// searched too. Results accumulate across pages up to ResultLimit.
/// </summary>
public sealed class HistorySearch
{
    public const int PageSize = 80, ResultLimit = 500;
    private readonly BackendClient api;
    private readonly Accounts accounts;
    private readonly HistoryService service;
    private readonly ChatCrypto crypto;
    private readonly Lease lease;
    private readonly Conversation chat;
    private readonly HistoryFilter filter;
    private string? before;

    internal HistorySearch(BackendClient api, Accounts accounts, HistoryService service, ChatCrypto crypto, Lease lease, Conversation chat, HistoryFilter filter)
    {
        (this.api, this.accounts, this.service, this.crypto, this.lease, this.chat, this.filter) = (api, accounts, service, crypto, lease, chat, filter);
    }

    public List<Message> Results { get; } = [];
    /// <summary>
    /// Display names of the other authors among the results, by user id.
    /// </summary>
    public Dictionary<string, string> Senders { get; } = [];
    public bool Finished { get; private set; }
    public bool LimitReached => Results.Count >= ResultLimit;
    public int Inspected { get; private set; }
    public int Unreadable { get; private set; }

    public async Task LoadMore()
    {
        if (Finished || LimitReached) return;
        var query = new Dictionary<string, string> { ["conversation_id"] = "eq." + Json.Id(chat.Id), ["order"] = "created_at.desc,id.desc", ["limit"] = PageSize.ToString() };
        if (Json.Id(filter.Sender) is { Length: > 0 } sender) query["sender_id"] = "eq." + sender;
        if (filter.From is { } from) query["and"] = $"(created_at.gte.{Utc(from)})";
        // Each page continues below the oldest row read so far; the first one ends after Through.
        if (before is not null) query["created_at"] = "lt." + before;
        else if (filter.Through is { } through) query["created_at"] = "lt." + Utc(through.AddDays(1));
        switch (filter.Kind)
        {
            case HistoryKind.Text: query["message_type"] = "eq.text"; break;
            case HistoryKind.Photos: query["message_type"] = "eq.image"; break;
            case HistoryKind.Videos: query["message_type"] = "in.(video,video_note)"; break;
            case HistoryKind.Voice: query["message_type"] = "eq.voice"; break;
            case HistoryKind.Files: query["message_type"] = "eq.file"; break;
            case HistoryKind.Pinned: query["pinned_at"] = "not.is.null"; break;
            case HistoryKind.Starred:
                var stars = await api.Rows(lease, "starred_messages", new() { ["user_id"] = "eq." + lease.Owner, ["conversation_id"] = "eq." + Json.Id(chat.Id), ["select"] = "message_id" });
                accounts.Check(lease);
                var ids = stars.Select(row => Json.Id(Json.Text(row, "message_id"))).Where(id => id.Length > 0).Distinct().Take(ResultLimit).ToArray();
                if (ids.Length == 0) { Finished = true; return; }
                query["id"] = "in.(" + string.Join(',', ids) + ")";
                break;
        }
        var rows = await api.Rows(lease, "messages", query);
        accounts.Check(lease);
        var page = rows.Select(row => new Message(row)).ToList();
        await crypto.Decode(lease, chat, page);
        if (filter.Kind == HistoryKind.Starred) foreach (var message in page) message.Data["windows_starred"] = true;
        else try { await service.Decorate(lease, page); } catch (ApiException) { /* The results stay usable without their star marks. */ }
        accounts.Check(lease);
        Inspected += page.Count;
        Unreadable += page.Count(message => Json.Flag(message.Data, "decryption_error"));
        Results.AddRange(page.Where(message => HistoryService.Eligible(message) && Matches(message)).Take(ResultLimit - Results.Count));
        Finished = rows.Count < PageSize;
        if (rows.Count > 0) before = Json.Text(rows[^1], "created_at");
        var unknown = Results.Select(message => Json.Id(message.Sender)).Where(id => id.Length > 0 && id != lease.Owner && !Senders.ContainsKey(id)).Distinct().ToArray();
        if (unknown.Length == 0) return;
        var profiles = await api.Rows(lease, "profiles", new() { ["id"] = "in.(" + string.Join(',', unknown) + ")", ["select"] = "id,display_name" });
        accounts.Check(lease);
        foreach (var profile in profiles)
            if (unknown.Contains(Json.Id(Json.Text(profile, "id"))) && Json.Text(profile, "display_name") is { Length: > 0 } name) Senders[Json.Id(Json.Text(profile, "id"))] = name;
    }

    private static string Utc(DateTime day) => new DateTimeOffset(DateTime.SpecifyKind(day.Date, DateTimeKind.Local)).UtcDateTime.ToString("O", CultureInfo.InvariantCulture);

    /// <summary>
    /// Unreadable messages never match a text query, because only their ciphertext is known.
    /// </summary>
    private bool Matches(Message message)
    {
        if (filter.Kind == HistoryKind.Links && !Regex.IsMatch(message.Content, @"https?://\S", RegexOptions.IgnoreCase)) return false;
        string text = filter.Query.Trim();
        return text.Length == 0 || !Json.Flag(message.Data, "decryption_error") && CultureInfo.CurrentCulture.CompareInfo.IndexOf(message.Content, text, CompareOptions.IgnoreCase) >= 0;
    }
}

public sealed class HistoryService(BackendClient api, Accounts accounts, ChatCrypto crypto)
{
    private const int ContextSize = 25;

    /// <summary>
    /// A message can be found, reacted to and jumped to only while it is visible and not a
    /// single-view message.
    /// </summary>
    public static bool Eligible(Message message) => message.Visible && !Json.Flag(message.Data, "voice_once");

    public HistorySearch Search(Lease lease, Conversation chat, HistoryFilter filter)
    {
        accounts.Check(lease);
        if (filter.From > filter.Through) throw new ClientException("Начало периода позже его конца.");
        return new(api, accounts, this, crypto, lease, chat, filter);
    }

    /// <summary>
    /// Re-reads one message and fails when it is gone or no longer eligible.
    /// </summary>
    public async Task<Message> Current(Lease lease, string chatId, string messageId)
    {
        var rows = await api.Rows(lease, "messages", new() { ["id"] = "eq." + Json.Id(messageId), ["conversation_id"] = "eq." + Json.Id(chatId), ["limit"] = "2" });
        accounts.Check(lease);
        if (rows.Count != 1 || !Eligible(new Message(rows[0]))) throw new ClientException("Сообщение больше недоступно.");
        return new Message(rows[0]);
    }

    public async Task SetStar(Lease lease, string chatId, string messageId, bool starred)
    {
        string id = Json.Id(messageId);
        if (starred)
            await api.Request(lease, "/rest/v1/starred_messages", "POST", Json.Obj(("user_id", lease.Owner), ("message_id", id), ("conversation_id", Json.Id(chatId))),
                new() { ["on_conflict"] = "user_id,message_id" }, new() { ["Prefer"] = "return=representation,resolution=ignore-duplicates" });
        else
            await api.Request(lease, "/rest/v1/starred_messages", "DELETE", null, new() { ["user_id"] = "eq." + lease.Owner, ["message_id"] = "eq." + id });
        accounts.Check(lease);
    }

    /// <summary>
    /// Fails when the account is no longer a member of the conversation.
    /// </summary>
    public async Task Accessible(Lease lease, string chatId)
    {
        var rows = await api.Rows(lease, "conversation_members", new() { ["conversation_id"] = "eq." + Json.Id(chatId), ["user_id"] = "eq." + lease.Owner, ["limit"] = "1" });
        accounts.Check(lease);
        if (rows.Count != 1) throw new ClientException("Доступ к этой переписке закрыт.");
    }

    /// <summary>
    /// Sets windows_starred on each message from the account's stars.
    /// </summary>
    public async Task Decorate(Lease lease, List<Message> messages)
    {
        var ids = messages.Select(message => Json.Id(message.Id)).Where(id => id.Length > 0).Distinct().ToArray();
        if (ids.Length == 0) return;
        var rows = await api.Rows(lease, "starred_messages", new() { ["user_id"] = "eq." + lease.Owner, ["message_id"] = "in.(" + string.Join(',', ids) + ")", ["select"] = "message_id" });
        accounts.Check(lease);
        var starred = rows.Select(row => Json.Id(Json.Text(row, "message_id"))).ToHashSet();
        foreach (var message in messages) message.Data["windows_starred"] = starred.Contains(Json.Id(message.Id));
    }

    /// <summary>
    /// The message with up to 25 neighbours on each side, oldest first and decrypted.
    /// </summary>
    public async Task<List<Message>> Context(Lease lease, Conversation chat, string id)
    {
        var target = await Current(lease, chat.Id, id);
        string created = Json.Text(target.Data, "created_at");
        Dictionary<string, string> Around(string bound, string order) => new() { ["conversation_id"] = "eq." + Json.Id(chat.Id), ["created_at"] = bound + created, ["order"] = order, ["limit"] = ContextSize.ToString() };
        var older = await api.Rows(lease, "messages", Around("lt.", "created_at.desc,id.desc"));
        var newer = await api.Rows(lease, "messages", Around("gt.", "created_at.asc,id.asc"));
        accounts.Check(lease);
        List<Message> result = [.. older.AsEnumerable().Reverse().Select(row => new Message(row)), target, .. newer.Select(row => new Message(row))];
        await crypto.Decode(lease, chat, result);
        accounts.Check(lease);
        return result;
    }
}
