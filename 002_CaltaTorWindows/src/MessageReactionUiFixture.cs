using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// The message_reactions table for reaction checks. Rows is the server state; FailWrites refuses
/// writes and Writes counts them.
/// </summary>
internal sealed class MessageReactionUiFixture
{
    public const string Peer = "20000000-0000-0000-0000-000000000002";
    public bool Enabled, FailWrites;
    public int Writes;
    /// <summary>
    /// Starts with one peer reaction on the default fixture's first message.
    /// </summary>
    public readonly List<JsonObject> Rows = [Json.Obj(("message_id", "40000000-0000-0000-0000-000000000004"), ("user_id", Peer), ("emoji", "👍"))];

    public async Task<HttpResponseMessage?> Reply(HttpRequestMessage request)
    {
        if (!Enabled || !request.RequestUri!.AbsolutePath.EndsWith("/message_reactions")) return null;
        var query = HistoryUiFixture.Query(request);
        if (request.Method == HttpMethod.Get) return HistoryUiFixture.Ok(new JsonArray(HistoryUiFixture.Select(Rows, query).Select(r => r.DeepClone()).ToArray()));
        Writes++;
        if (FailWrites) return new(HttpStatusCode.ServiceUnavailable) { Content = new StringContent("{}") };
        List<JsonObject> written = [];
        if (request.Method == HttpMethod.Post)
        {
            var row = JsonNode.Parse(await request.Content!.ReadAsStringAsync())!.AsObject();
            // One reaction per user, message and emoji: a repeated write stores nothing new.
            if (!Rows.Any(r => new[] { "message_id", "user_id", "emoji" }.All(k => Json.Text(r, k) == Json.Text(row, k)))) Rows.Add(row);
            written.Add(row);
        }
        else foreach (var row in HistoryUiFixture.Select(Rows, query).ToList()) { Rows.Remove(row); written.Add(row); }
        return HistoryUiFixture.Ok(new JsonArray(written.Select(r => r.DeepClone()).ToArray()));
    }
}
