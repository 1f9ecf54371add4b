using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>
/// HTTP client of the backend: PostgREST tables under /rest/v1, functions under /rest/v1/rpc,
/// storage under /storage/v1 and edge functions under /functions/v1. Every call is made for a
/// lease, re-checked before it is sent and cancelled with the lease's token; the active session's
/// access token, renewed shortly before it expires, authorises it. A non-2xx reply raises
/// ApiException; transport failures stay HttpRequestException.
/// </summary>
public sealed class BackendClient
{
    private readonly HttpClient http;
    private readonly Accounts accounts;
    private readonly string? key;
    private readonly SemaphoreSlim renewing = new(1);

    public BackendClient(Uri origin, HttpMessageHandler handler, Accounts accounts, string? key = null)
    {
        Origin = origin;
        http = new HttpClient(handler, disposeHandler: false);
        this.accounts = accounts;
        this.key = key;
    }

    public Uri Origin { get; }

    public Uri Target(string path, Dictionary<string, string>? query = null) => new UriBuilder(new Uri(Origin, path))
    {
        Query = query is null ? "" : string.Join('&', query.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)))
    }.Uri;

    public async Task<List<JsonObject>> Rows(Lease lease, string table, Dictionary<string, string> query)
    {
        if (await Request(lease, "/rest/v1/" + table, "GET", null, query) is not JsonArray rows || rows.Any(row => row is not JsonObject))
            throw new ClientException("Сервер вернул неверный список.");
        var result = rows.Cast<JsonObject>().ToList();
        // Clearing detaches the rows from the array, so callers may put them into other documents.
        rows.Clear();
        return result;
    }

    public Task<JsonNode?> Rpc(Lease lease, string function, JsonObject? args) =>
        Request(lease, "/rest/v1/rpc/" + function, "POST", args ?? new JsonObject());

    /// <summary>
    /// Writes to tables ask for the written rows back, so POST and PATCH answer with the stored
    /// rows; headers may add to or replace that.
    /// </summary>
    public async Task<JsonNode?> Request(Lease lease, string path, string method, JsonNode? body = null, Dictionary<string, string>? query = null, Dictionary<string, string>? headers = null)
    {
        var all = new Dictionary<string, string>();
        if (path.StartsWith("/rest/v1/", StringComparison.Ordinal) && !path.StartsWith("/rest/v1/rpc/", StringComparison.Ordinal) && method != "GET") all["Prefer"] = "return=representation";
        foreach (var (name, value) in headers ?? []) all[name] = value;
        using var response = await Send(lease, new HttpMethod(method), Target(path, query), body is null ? null : new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"), all);
        return Parse(await response.Content.ReadAsStringAsync(lease.Token));
    }

    public async Task<string> Upload(Lease lease, string bucket, string path, byte[] bytes, string mime)
    {
        var content = new ByteArrayContent(bytes);
        content.Headers.ContentType = new MediaTypeHeaderValue(mime);
        using var response = await Send(lease, HttpMethod.Post, Target("/storage/v1/object/" + bucket + "/" + path), content, new() { ["x-upsert"] = "false" });
        return Target("/storage/v1/object/public/" + bucket + "/" + path).ToString();
    }

    /// <summary>
    /// The storage address of a row's media_url: "bucket/path" becomes an object of this backend,
    /// an absolute URL is kept only when it already is one. Anything else gives null.
    /// </summary>
    public Uri? Media(string? mediaUrl)
    {
        if (string.IsNullOrWhiteSpace(mediaUrl)) return null;
        if (mediaUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || mediaUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return Uri.TryCreate(mediaUrl, UriKind.Absolute, out var absolute) && CanStreamMedia(absolute) ? absolute : null;
        var parts = mediaUrl.Split('/');
        if (parts.Length < 2 || parts.Any(part => part is "" or "." or "..") || mediaUrl.IndexOfAny(['?', '#', '\\', '%']) >= 0) return null;
        return Target("/storage/v1/object/" + string.Join('/', parts.Select(Uri.EscapeDataString)));
    }

    public bool CanStreamMedia(Uri url) => url.IsAbsoluteUri && url.Scheme == Origin.Scheme && url.Authority == Origin.Authority
        && url.AbsolutePath.StartsWith("/storage/v1/object/", StringComparison.Ordinal) && !url.AbsolutePath.Contains("/../", StringComparison.Ordinal);

    /// <summary>
    /// An authorised read of a storage object, returned once its headers arrive so the body can
    /// be streamed; from and to ask for a byte range.
    /// </summary>
    public Task<HttpResponseMessage> Stream(Lease lease, Uri url, long? from = null, long? to = null)
    {
        if (!CanStreamMedia(url)) throw new ClientException("Медиафайл недоступен.");
        var headers = from is null && to is null ? null : new Dictionary<string, string> { ["Range"] = $"bytes={from ?? 0}-{to?.ToString() ?? ""}" };
        return Send(lease, HttpMethod.Get, url, null, headers, HttpCompletionOption.ResponseHeadersRead);
    }

    public async Task<JsonObject> VoiceOnceAction(Lease lease, string action, string? id, string? session)
    {
        using var response = await Send(lease, HttpMethod.Post, Target("/functions/v1/voice-once"), VoiceOnceBody(action, id, session), null);
        return Parse(await response.Content.ReadAsStringAsync(lease.Token)) as JsonObject ?? throw new ClientException("Сервер вернул неверный ответ.");
    }

    /// <summary>
    /// The prepared recording arrives as raw audio/mp4 bytes; the caller owns and wipes them.
    /// </summary>
    public async Task<byte[]> PrepareVoiceOnce(Lease lease, string id, string session)
    {
        using var response = await Send(lease, HttpMethod.Post, Target("/functions/v1/voice-once"), VoiceOnceBody("prepare", id, session), null);
        if (response.Content.Headers.ContentType?.MediaType != "audio/mp4") throw new ClientException("Сервер вернул запись в неверном формате.");
        return await response.Content.ReadAsByteArrayAsync(lease.Token);
    }

    private static StringContent VoiceOnceBody(string action, string? id, string? session) =>
        new(Json.Obj(("action", action), ("message_id", id), ("session", session)).ToJsonString(), Encoding.UTF8, "application/json");

    /// <summary>
    /// The active session's access token, renewed first through the refresh grant when it expires
    /// within a minute. One renewal runs at a time and keeps the account generation; a refused
    /// refresh token ends the session like a 401.
    /// </summary>
    internal async Task<string?> AccessToken(Lease lease)
    {
        await renewing.WaitAsync(lease.Token);
        try
        {
            var session = accounts.Current;
            if (session is null || session.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60) return session?.AccessToken;
            JsonNode? reply;
            try
            {
                using var response = await Send(lease, HttpMethod.Post, Target("/auth/v1/token", new() { ["grant_type"] = "refresh_token" }),
                    new StringContent(Json.Obj(("refresh_token", session.RefreshToken)).ToJsonString(), Encoding.UTF8, "application/json"), null, renew: false);
                reply = Parse(await response.Content.ReadAsStringAsync(lease.Token));
            }
            catch (ApiException refused) when (refused.Status is 400 or 401) { throw new ApiException(401, refused.Code, "Сессия завершилась. Войдите снова."); }
            if (Json.Text(reply, "access_token") is not { Length: > 0 } access || Json.Text(reply, "refresh_token") is not { Length: > 0 } refresh)
                throw new ClientException("Сервер вернул неверный ответ.");
            var renewed = session with { AccessToken = access, RefreshToken = refresh, ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)Json.Number(reply, "expires_in", 3600) };
            accounts.Renew(lease, renewed);
            return access;
        }
        finally { renewing.Release(); }
    }

    private async Task<HttpResponseMessage> Send(Lease lease, HttpMethod method, Uri url, HttpContent? content, Dictionary<string, string>? headers, HttpCompletionOption completion = HttpCompletionOption.ResponseContentRead, bool renew = true)
    {
        accounts.Check(lease);
        var token = renew ? await AccessToken(lease) : null;
        using var request = new HttpRequestMessage(method, url) { Content = content };
        if (key is not null) request.Headers.TryAddWithoutValidation("apikey", key);
        if ((token ?? key) is { } bearer) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        foreach (var (name, value) in headers ?? []) request.Headers.TryAddWithoutValidation(name, value);
        var response = await http.SendAsync(request, completion, lease.Token);
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            var status = (int)response.StatusCode;
            JsonNode? body = null;
            try { body = Parse(await response.Content.ReadAsStringAsync(lease.Token)); } catch (System.Text.Json.JsonException) { }
            var code = Json.Text(body, "code") is { Length: > 0 } text ? text : null;
            throw new ApiException(status, code, status switch
            {
                401 => "Сессия завершилась. Войдите снова.",
                403 => "Нет доступа.",
                404 => "Не найдено.",
                409 => "Данные изменились. Обновите и повторите.",
                429 => "Слишком много запросов. Попробуйте чуть позже.",
                >= 500 => "Сервер временно недоступен. Повторите попытку.",
                _ => "Сервер отклонил запрос.",
            });
        }
    }

    private static JsonNode? Parse(string text) => string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
}
