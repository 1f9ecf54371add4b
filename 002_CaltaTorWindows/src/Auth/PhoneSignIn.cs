using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows.Auth;

/// <summary>
/// The backend's auth endpoints for phone sign-in: an SMS code proves the number, the PIN is the
/// account password, and the session that signs in comes from the password grant. These calls run
/// before there is a session, so they sit beside BackendClient on the same handler, not in it.
/// </summary>
public sealed class PhoneSignIn(Uri origin, HttpMessageHandler handler, string? key)
{
    private readonly HttpClient http = new(handler, disposeHandler: false);

    public Task SendCode(string phone) => Call(HttpMethod.Post, "/auth/v1/otp", null, Json.Obj(("phone", phone)), "Не удалось отправить SMS. Проверьте номер.");

    public async Task<Session> Verify(string phone, string code) =>
        Read(await Call(HttpMethod.Post, "/auth/v1/verify", null, Json.Obj(("phone", phone), ("token", code), ("type", "sms")), "Код не подошёл. Проверьте его или запросите новый."));

    /// <summary>
    /// Reads the verified user, then asks the backend whether this number still has to create its PIN.
    /// </summary>
    public async Task<bool> NeedsPin(Session verified)
    {
        await Call(HttpMethod.Get, "/auth/v1/user", verified.AccessToken, null, "Сервер не подтвердил номер.");
        return Json.Flag(await Call(HttpMethod.Post, "/rest/v1/rpc/caltator_phone_entry_state_v1", verified.AccessToken, new JsonObject(), "Сервер не подтвердил номер."), "needs_pin");
    }

    public Task SetPin(Session verified, string pin) => Call(HttpMethod.Put, "/auth/v1/user", verified.AccessToken, Json.Obj(("password", pin)), "Не удалось сохранить PIN.");

    public async Task<Session> SignIn(string phone, string pin) =>
        Read(await Call(HttpMethod.Post, "/auth/v1/token?grant_type=password", null, Json.Obj(("phone", phone), ("password", pin)), "Неверный PIN."));

    /// <summary>
    /// The signed-in account must be able to read its own profile before the main window opens.
    /// </summary>
    public Task Profile(Session session) => Call(HttpMethod.Get, "/rest/v1/profiles?select=id&id=eq." + Uri.EscapeDataString(session.UserId), session.AccessToken, null, "Профиль недоступен.");

    public Task Logout(string accessToken) => Call(HttpMethod.Post, "/auth/v1/logout", accessToken, null, "Сервер не завершил сеанс.");

    private static Session Read(JsonNode? reply)
    {
        var user = reply?["user"];
        var access = Json.Text(reply, "access_token");
        var refresh = Json.Text(reply, "refresh_token");
        if (user is null || access.Length == 0 || refresh.Length == 0) throw new ClientException("Сервер вернул неверный ответ.");
        return new(Json.Text(user, "id"), Json.Text(user, "phone"), access, refresh, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (long)Json.Number(reply, "expires_in", 3600));
    }

    private async Task<JsonNode?> Call(HttpMethod method, string path, string? token, JsonNode? body, string refused)
    {
        using var request = new HttpRequestMessage(method, new Uri(origin, path));
        if (body is not null) request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        if (key is not null) request.Headers.TryAddWithoutValidation("apikey", key);
        if ((token ?? key) is { } bearer) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        using var response = await http.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode) throw new ClientException((int)response.StatusCode >= 500 ? "Сервер временно недоступен. Повторите попытку." : refused);
        return string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text);
    }
}
