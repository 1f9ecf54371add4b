using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// Message server for history checks: a long saved-messages chat served through PostgREST-style
/// filters, plus the account's stars. Rows and Stars are the server state, so writes are read back.
/// The static query helpers are shared by the other fixtures that serve tables.
/// </summary>
internal sealed class HistoryUiFixture
{
    public bool Enabled;
    public List<JsonObject> Rows;
    public HashSet<string> Stars = [];

    /// <summary>
    /// Ids are padded to twelve digits, e.g. 11 gives 42000000-0000-0000-0000-000000000011.
    /// </summary>
    public static string Id(int n) => $"42000000-0000-0000-0000-{n:D12}";

    /// <summary>
    /// Ninety rows one minute apart: 11 is the trip plan, 20 a photo, 30 the only video, the rest text.
    /// </summary>
    public HistoryUiFixture() => Rows = Enumerable.Range(1, 90).Select(n => Json.Obj(("id", Id(n)),
        ("conversation_id", OfflineFixture.Chat), ("sender_id", OfflineFixture.Owner),
        ("message_type", n == 20 ? "image" : n == 30 ? "video" : "text"),
        ("content", n switch { 11 => "План поездки на выходные", 20 => "Фото заката", 30 => "Видео прогулки", _ => $"Сообщение истории {n}" }),
        ("media_url", n == 20 ? "chat-media/test.png" : n == 30 ? "chat-media/test.mp4" : null),
        ("created_at", DateTimeOffset.Parse("2026-10-01T09:00:00Z").AddMinutes(n).ToString("O")))).ToList();

    public async Task<HttpResponseMessage> Reply(HttpRequestMessage request)
    {
        var query = Query(request);
        bool stars = request.RequestUri!.AbsolutePath.EndsWith("/starred_messages");
        // Stars are kept as message ids; their rows are built on each request from the message rows.
        List<JsonObject> table = stars ? Stars.Select(id => Json.Obj(("user_id", OfflineFixture.Owner), ("message_id", id),
            ("conversation_id", Json.Text(Rows.FirstOrDefault(r => Json.Text(r, "id") == id), "conversation_id", OfflineFixture.Chat)))).ToList() : Rows;
        if (request.Method == HttpMethod.Get) return Ok(new JsonArray(Select(table, query).Select(r => r.DeepClone()).ToArray()));
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync());
        var written = (body as JsonArray)?.OfType<JsonObject>().ToList() ?? (body is JsonObject one ? [one] : []);
        if (request.Method == HttpMethod.Post)
        {
            foreach (var row in written)
            {
                if (stars) { Stars.Add(Json.Text(row, "message_id")); continue; }
                // The server owns the timestamp, as the default fixture does.
                row["created_at"] = DateTimeOffset.UtcNow.ToString("O");
                Rows.Add((JsonObject)row.DeepClone());
            }
            return Ok(new JsonArray(written.Select(r => r.DeepClone()).ToArray()));
        }
        var matched = Select(table, query).ToList();
        if (request.Method == HttpMethod.Delete)
            foreach (var row in matched) { if (stars) Stars.Remove(Json.Text(row, "message_id")); else Rows.Remove(row); }
        else if (request.Method == HttpMethod.Patch && !stars)
            foreach (var row in matched) foreach (var (key, value) in written.SingleOrDefault() ?? new JsonObject()) row[key] = value?.DeepClone();
        return Ok(new JsonArray(matched.Select(r => r.DeepClone()).ToArray()));
    }

    public static HttpResponseMessage Ok(JsonNode body) => new(HttpStatusCode.OK) { Content = new StringContent(body.ToJsonString()) };

    /// <summary>
    /// Query parameters as unescaped keys and values; a repeated key keeps the last value.
    /// </summary>
    public static Dictionary<string, string> Query(HttpRequestMessage request) => request.RequestUri!.Query.TrimStart('?')
        .Split('&', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
        .GroupBy(p => Uri.UnescapeDataString(p[0])).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.Last().ElementAtOrDefault(1) ?? ""));

    /// <summary>
    /// Applies the PostgREST filters (eq, neq, lt, lte, gt, gte, in, is, ilike, not., and=(), or=()),
    /// then order, offset and limit.
    /// </summary>
    public static IEnumerable<JsonObject> Select(IEnumerable<JsonObject> rows, Dictionary<string, string> query)
    {
        var result = rows.Where(row => query.All(q => q.Key switch
        {
            "select" or "order" or "limit" or "offset" or "on_conflict" => true,
            "and" => Parts(q.Value).All(c => Condition(row, c)),
            "or" => Parts(q.Value).Any(c => Condition(row, c)),
            _ => Condition(row, q.Key + "." + q.Value),
        }));
        if (query.TryGetValue("order", out var order))
            foreach (var key in order.Split(',').Reverse())
            {
                var (column, descending) = (key.Split('.')[0], key.EndsWith(".desc"));
                result = descending ? result.OrderByDescending(r => Json.Text(r, column), Comparer<string>.Create(Compare))
                    : result.OrderBy(r => Json.Text(r, column), Comparer<string>.Create(Compare));
            }
        result = result.Skip(int.Parse(query.GetValueOrDefault("offset", "0")));
        return query.TryGetValue("limit", out var limit) ? result.Take(int.Parse(limit)) : result;
    }

    static IEnumerable<string> Parts(string group) => group.Trim('(', ')').Split(',', StringSplitOptions.RemoveEmptyEntries);

    /// <summary>
    /// One "column.operator.value" condition; a quoted value loses its quotes, in.(…) values are listed without.
    /// </summary>
    static bool Condition(JsonObject row, string condition)
    {
        var column = condition[..condition.IndexOf('.')];
        var expression = condition[(column.Length + 1)..];
        bool negate = expression.StartsWith("not.");
        if (negate) expression = expression[4..];
        var (op, value) = (expression[..expression.IndexOf('.')], expression[(expression.IndexOf('.') + 1)..].Trim('"'));
        string field = Json.Text(row, column);
        bool result = op switch
        {
            "eq" => field == value,
            "neq" => field != value,
            "lt" => Compare(field, value) < 0,
            "lte" => Compare(field, value) <= 0,
            "gt" => Compare(field, value) > 0,
            "gte" => Compare(field, value) >= 0,
            "in" => Parts(value).Contains(field),
            "is" => value == "null" ? row[column] is null : Json.Flag(row, column) == (value == "true"),
            "ilike" => Regex.IsMatch(field, "^" + Regex.Escape(value).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase),
            _ => throw new InvalidOperationException("Unsupported filter " + op),
        };
        return result != negate;
    }

    /// <summary>
    /// Numbers compare as numbers and timestamps as instants, so "…Z" and "…+00:00" forms agree.
    /// </summary>
    static int Compare(string? a, string? b)
    {
        if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out var x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out var y)) return x.CompareTo(y);
        if (DateTimeOffset.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var s) && DateTimeOffset.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t)) return s.CompareTo(t);
        return string.CompareOrdinal(a, b);
    }
}
