/*
 * Edits the text of the caller's own message while guarding against races and lost replies. Open
 * and Edit check the caller's copy with RequireEditable, check the conversation with RequireWrite,
 * then re-read the stored row through Current, and MessageEditAttempt compares rows on fixed
 * identity fields plus content. Edit sends a PATCH filtered by message, conversation and sender.
 * If the reply does not confirm the change, or a failure leaves the outcome unknown, it reads the
 * row back once before throwing MessageEditUnconfirmed.
 */
namespace CaltaTor.Core;

public sealed record MessageEditAttempt(Message Before, string Content)
{
    /// <summary>
    /// Fields that must match for a stored row and the copy to count as one message; content and
    /// edit fields are left out so that an edited row still matches.
    /// </summary>
    private static readonly string[] Identity = ["id", "conversation_id", "sender_id", "message_type", "media_url", "reply_to_id", "media_group_id"];
    public bool SameIdentity(Message row) => Identity.All(key => System.Text.Json.Nodes.JsonNode.DeepEquals(Before.Data[key], row.Data[key]));
    /// <summary>
    /// Passes only while the stored row still holds the unedited text, so an edit never overwrites
    /// a change made elsewhere.
    /// </summary>
    public bool SameOriginal(Message row) => SameIdentity(row) && Json.Text(row.Data, "content", "") == Json.Text(Before.Data, "content", "");
    /// <summary>
    /// Confirms that the edit landed: same identity, still visible, not a voice_once message, sent
    /// by the owner, holding the new text, with an edited_at that parses as a date. An empty or
    /// missing edited_at fails.
    /// </summary>
    public bool Acknowledges(Message row, string owner) => SameIdentity(row) && row.Visible && !Json.Flag(row.Data, "voice_once", false) && row.Sender == owner && Json.Text(row.Data, "content", "") == Content && DateTimeOffset.TryParse(Json.Text(row.Data, "edited_at", ""), out _);
}
/// <summary>
/// Attempt keeps the text so the caller can retry; Failure holds the last uncertain error, or null
/// when the server answered without confirming.
/// </summary>
public sealed class MessageEditUnconfirmed(MessageEditAttempt attempt, Exception? error = null) : ClientException("Изменение сообщения ещё не подтверждено. Повторите сохранение.")
{
    public MessageEditAttempt Attempt { get; } = attempt;
    public Exception? Failure { get; } = error;
}
public sealed class MessageEditService(BackendClient api, Accounts accounts)
{
    private BackendClient backend = api;
    private Accounts accounts = accounts;
    /// <summary>
    /// Filtering by sender limits every read and the PATCH to rows the lease owner sent.
    /// </summary>
    private Dictionary<string, string> Query(Lease lease, string chat, string id) => new() { ["id"] = "eq." + Json.Id(id), ["conversation_id"] = "eq." + Json.Id(chat), ["sender_id"] = "eq." + lease.Owner };
    private async Task<Message> Current(Lease lease, string chat, string id)
    {
        var rows = await backend.Rows(lease, "messages", Query(lease, chat, id));
        accounts.Check(lease);
        // Zero rows, such as a deleted message or one the owner did not send, and duplicate rows
        // are both reported as unavailable.
        if (rows.Count != 1) throw new ClientException("Сообщение больше недоступно.");
        var row = new Message(rows[0]);
        RequireEditable(lease, chat, row);
        return row;
    }
    private void RequireEditable(Lease lease, string chat, Message row)
    {
        accounts.Check(lease);
        // A non-text message stays editable only while its media still resolves through the
        // backend.
        if (Json.Text(row.Data, "conversation_id", "") != Json.Id(chat) || !MessageActionPolicy.CanEditOwn(row, lease.Owner, backend.Origin) || (row.Kind != "text" && backend.Media(row.Media) is null)) throw new ClientException("Это сообщение нельзя изменить.");
    }
    private async Task RequireWrite(Lease lease, string chat)
    {
        var id = Json.Id(chat);
        var rows = await backend.Rows(lease, "conversations", new() { ["id"] = "eq." + id, ["limit"] = "1" });
        var info = rows.SingleOrDefault();
        // A missing can_send flag counts as allowed; only the four listed conversation types
        // accept edits.
        if (info is null || Json.Text(info, "id", "") != id || Json.Text(info, "type", "") is not ("direct" or "group" or "saved" or "channel") || !Json.Flag(info, "can_send", true)) throw new ClientException("Редактирование в этом разговоре недоступно.");
        var member = (await backend.Rows(lease, "conversation_members", new() { ["conversation_id"] = "eq." + id, ["user_id"] = "eq." + lease.Owner, ["limit"] = "1" })).SingleOrDefault();
        if (member is null || Json.Text(member, "user_id", "") != lease.Owner || Json.Text(member, "conversation_id", "") != id || !Json.Flag(member, "can_send", true)) throw new ClientException("Вы больше не можете писать в этот разговор.");
        // Channels also need publish rights from the management RPC, whose answer must carry the
        // same id.
        if (Json.Text(info, "type", "") == "channel")
        {
            var management = await backend.Rpc(lease, "caltator_channel_management", Json.Obj(("p_channel_id", id)));
            if (Json.Text(management, "id", "") != id || !Json.Flag(management, "can_publish", false)) throw new ClientException("Недостаточно прав для изменения публикации.");
        }
        if (Json.Text(info, "type", "") == "direct")
        {
            // A direct chat needs exactly one other member with a valid GUID; the edit is refused
            // while the owner blocks that user.
            var participants = await backend.Rows(lease, "conversation_members", new() { ["conversation_id"] = "eq." + id, ["user_id"] = "neq." + lease.Owner, ["select"] = "user_id" });
            if (participants.Count != 1 || !Guid.TryParse(Json.Text(participants[0], "user_id", ""), out var user) || user.ToString() == lease.Owner) throw new ClientException("Участник разговора недоступен.");
            var blocks = await backend.Rows(lease, "blocked_users", new() { ["user_id"] = "eq." + lease.Owner, ["blocked_user_id"] = "eq." + user.ToString(), ["select"] = "id", ["limit"] = "1" });
            if (blocks.Count > 0) throw new ClientException("Сначала разблокируйте пользователя.");
        }
        accounts.Check(lease);
    }
    public async Task<Message> Open(Lease lease, string chat, Message original)
    {
        RequireEditable(lease, chat, original);
        await RequireWrite(lease, chat);
        var current = await Current(lease, chat, original.Id);
        // The empty content is unused here, because SameOriginal compares only against the copy's
        // own text.
        if (!new MessageEditAttempt(original, "").SameOriginal(current)) throw new ClientException("Сообщение изменилось. Обновите переписку и откройте редактирование снова.");
        return current;
    }
    /// <summary>
    /// True when the request may have reached the server: any exception that is not an
    /// ApiException, any 5xx status, or 408. For example, 503 counts as uncertain, while 404 is
    /// rethrown.
    /// </summary>
    private static bool Uncertain(Exception error) => error is not ApiException failure || failure.Status >= 500 || failure.Status == 408;
    public async Task<Message> Edit(Lease lease, string chat, Message original, string content, Action? beforeCommit = null)
    {
        RequireEditable(lease, chat, original);
        if (string.IsNullOrWhiteSpace(content)) throw new ClientException("Введите текст подписи.");
        // The deep clone keeps later changes to the caller's message object out of every
        // comparison.
        var attempt = new MessageEditAttempt(new((System.Text.Json.Nodes.JsonObject)original.Data.DeepClone()), content);
        await RequireWrite(lease, chat);
        var current = await Current(lease, chat, original.Id);
        accounts.Check(lease);
        beforeCommit?.Invoke();
        // On a retry after an unconfirmed save, or when the text is already equal, the stored row
        // is returned without writing again.
        if (attempt.Acknowledges(current, lease.Owner) || (attempt.SameOriginal(current) && Json.Text(current.Data, "content", "") == content)) return current;
        if (!attempt.SameOriginal(current)) throw new ClientException("Сообщение изменилось. Откройте редактирование снова; ваш текст сохранён в редакторе.");
        Exception? failure = null;
        try
        {
            accounts.Check(lease);
            beforeCommit?.Invoke();
            var value = await backend.Request(lease, "/rest/v1/messages", "PATCH", Json.Obj(("content", content), ("edited_at", DateTimeOffset.UtcNow.ToString("O"))), Query(lease, chat, original.Id), null);
            accounts.Check(lease);
            // Only a single-row reply that passes Acknowledges is trusted; an empty or different
            // reply falls through to the read-back.
            if (value is System.Text.Json.Nodes.JsonArray rows && rows.Count == 1 && rows[0] is System.Text.Json.Nodes.JsonObject row && attempt.Acknowledges(new(row), lease.Owner)) return new(row);
        }
        catch (OperationCanceledException) when (lease.Token.IsCancellationRequested) { throw; }
        catch (Exception ex) { if (!Uncertain(ex)) throw; failure = ex; }
        // Cancellation of the lease token and definite API failures propagate. Any other error is
        // kept as failure, and the row is read back to learn whether the PATCH applied.
        accounts.Check(lease);
        try
        {
            var fresh = await Current(lease, chat, original.Id);
            accounts.Check(lease);
            if (attempt.Acknowledges(fresh, lease.Owner)) return fresh;
        }
        catch (OperationCanceledException) when (lease.Token.IsCancellationRequested) { throw; }
        catch (Exception ex) { if (!Uncertain(ex)) throw; failure = ex; }
        // Reached when neither the reply nor the read-back confirmed the new text.
        throw new MessageEditUnconfirmed(attempt, failure);
    }
}
