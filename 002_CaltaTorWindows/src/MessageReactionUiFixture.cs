using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// The message_reactions table for reaction checks. Rows is the server state; the flags script a
/// failing read, a failing write and a write whose reply is lost after it was stored, and the gates
/// hold one read or one write open.
/// </summary>
internal sealed class MessageReactionUiFixture
{
    public const string Peer = "20000000-0000-0000-0000-000000000002";
    public bool Enabled, FailReads, FailWrites, LostAck, ReadPending, WritePending;
    public int Reads, Writes;
    public TaskCompletionSource? ReadGate, WriteGate;
    /// <summary>
    /// Starts with one peer reaction on the default fixture's first message.
    /// </summary>
    public readonly List<JsonObject> Rows = [Json.Obj(("message_id", "40000000-0000-0000-0000-000000000004"), ("user_id", Peer), ("emoji", "👍"))];

    public async Task<HttpResponseMessage?> Reply(HttpRequestMessage request)
    {
        if (!Enabled || !request.RequestUri!.AbsolutePath.EndsWith("/message_reactions")) return null;
        var query = HistoryUiFixture.Query(request);
        bool read = request.Method == HttpMethod.Get;
        if (read) Reads++; else Writes++;
        // Each gate is taken and cleared once, so only the next read or write waits on it.
        var gate = read ? ReadGate : WriteGate;
        if (gate != null)
        {
            if (read) { ReadGate = null; ReadPending = true; } else { WriteGate = null; WritePending = true; }
            try { await gate.Task; } finally { if (read) ReadPending = false; else WritePending = false; }
        }
        if (read ? FailReads : FailWrites) return new(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("{}") };
        if (read) return HistoryUiFixture.Ok(new JsonArray(HistoryUiFixture.Select(Rows, query).Select(r => r.DeepClone()).ToArray()));
        List<JsonObject> written = [];
        if (request.Method == HttpMethod.Post)
        {
            var row = JsonNode.Parse(await request.Content!.ReadAsStringAsync())!.AsObject();
            // One reaction per user, message and emoji: a repeated write stores nothing new.
            if (!Rows.Any(r => new[] { "message_id", "user_id", "emoji" }.All(k => Json.Text(r, k) == Json.Text(row, k)))) Rows.Add(row);
            written.Add(row);
        }
        else foreach (var row in HistoryUiFixture.Select(Rows, query).ToList()) { Rows.Remove(row); written.Add(row); }
        // The write is stored before the reply is lost, and the loss fires only once.
        if (LostAck) { LostAck = false; throw new HttpRequestException("Synthetic lost reaction acknowledgement"); }
        return HistoryUiFixture.Ok(new JsonArray(written.Select(r => r.DeepClone()).ToArray()));
    }
}
