/*
 * Sends read acknowledgements for a batch of messages in one conversation to a backend RPC and
 * checks that the reply accounts for exactly the requested ids. Each request is tagged with a
 * per-installation id kept in the vault. A local read cursor per owner and conversation is also
 * kept in the vault: Remember writes it from an RPC response, and Confirmed combines it with the
 * server's last_read_at. Each public method checks the lease first.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace CaltaTor.Core;

public sealed class MessageReadReceipts
{
    private readonly BackendClient api;
    private readonly Accounts accounts;
    private readonly IVault vault;

    public MessageReadReceipts(BackendClient api, Accounts accounts, IVault vault)
    {
        this.api = api;
        this.accounts = accounts;
        this.vault = vault;
    }

    private string Installation()
    {
        // A stored id is reused only if it parses as a non-empty Guid; otherwise a fresh one is
        // written back, so later calls send the same value.
        var raw = vault.Read<string>("message-receipt-installation-v1");
        if (Guid.TryParse(raw, out var value) && value != Guid.Empty)
            return value.ToString("D");
        raw = Guid.NewGuid().ToString("D");
        vault.Write("message-receipt-installation-v1", raw);
        return raw;
    }

    public async Task<IReadOnlySet<string>> Read(
        Lease lease, string chat, IReadOnlyCollection<string> ids)
    {
        accounts.Check(lease);
        chat = Json.Id(chat);
        // Ids are normalized and deduplicated ordinally; if any collapse, e.g. three ids with two
        // equal giving a set of two, the count check rejects the batch, as it does for sizes
        // outside 1 to 100.
        var requested = ids.Select(Json.Id).ToHashSet(StringComparer.Ordinal);
        if (requested.Count is < 1 or > 100 || requested.Count != ids.Count)
            throw new ArgumentException("Invalid receipt batch");
        var response = await api.Rpc(lease, "caltator_ack_message_receipts_v1", Json.Obj(
            ("p_conversation_id", chat),
            ("p_message_ids", requested.Order().ToArray()),
            ("p_installation_id", Installation()),
            ("p_state", "read")));
        // The lease is checked again after the await, before the response is used.
        accounts.Check(lease);
        if (Json.Number(response, "version", 0) != 1 ||
            Json.Text(response, "conversation_id", "") != chat ||
            Json.Text(response, "state", "") != "read")
            throw new ClientException("Не удалось подтвердить прочтение.");
        var acknowledged = Strings(response["acknowledged_message_ids"]);
        var ignored = Strings(response["ignored_message_ids"]);
        var all = acknowledged.Concat(ignored).ToArray();
        // Acknowledged plus ignored must be an exact permutation of the request: same count, no
        // repeats, same set. Requesting {a,b} and getting [a] and [a] fails.
        if (all.Length != requested.Count ||
            all.Distinct(StringComparer.Ordinal).Count() != all.Length ||
            !all.ToHashSet(StringComparer.Ordinal).SetEquals(requested))
            throw new ClientException("Ответ о прочтении не совпал с выбранными сообщениями.");
        // Ignored ids are dropped from the result.
        return acknowledged.ToHashSet(StringComparer.Ordinal);
    }

    public DateTimeOffset? Confirmed(Lease lease, Conversation chat)
    {
        accounts.Check(lease);
        DateTimeOffset? cached = DateTimeOffset.TryParse(
            vault.Read<string>($"read-cursor-{lease.Owner}-{chat.Id}"), out var value) ? value : null;
        DateTimeOffset? server = DateTimeOffset.TryParse(
            Json.Text(chat.Data, "last_read_at", ""), out var read) ? read : null;
        // When both exist, the later instant wins; otherwise whichever exists, or null.
        return cached.HasValue && server.HasValue
            ? cached > server ? cached : server
            : cached ?? server;
    }

    public void Remember(Lease lease, string chat, JsonNode? response)
    {
        accounts.Check(lease);
        // A response for another conversation or without a parsable read_at is silently skipped.
        if (Json.Text(response, "conversation_id", "") != chat ||
            !DateTimeOffset.TryParse(Json.Text(response, "read_at", ""), out var value))
            return;
        // The round-trip "O" format keeps the offset, so Confirmed parses the same instant back.
        vault.Write($"read-cursor-{lease.Owner}-{Json.Id(chat)}", value.ToString("O"));
    }

    /// <summary>
    /// A non-array throws; a null element becomes Json.Id("").
    /// </summary>
    internal static string[] Strings(JsonNode? value) =>
        value is JsonArray values
            ? values.Select(x => Json.Id(x?.GetValue<string>() ?? "")).ToArray()
            : throw new ClientException("Неверный ответ о прочтении.");
}
