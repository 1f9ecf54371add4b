/*
 * Answers auth and profile HTTP requests with fixed JSON while Enabled is set, and returns null
 * for paths it does not handle so the caller can fall through. Counters tally verify,
 * password-token and user-write calls. FailUser and FailProfile each make the next matching
 * request throw once, then reset. Existing decides whether the phone-entry state reports
 * needs_pin.
 */
using System.Net;
using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows;

internal sealed class AuthUiFixture {
    public bool Enabled;
    public bool Existing;
    public bool FailUser, FailProfile;
    public int Verifies, Writes, Passwords;
    public HttpResponseMessage? Respond(HttpRequestMessage r) {
        if (!Enabled) return null;
        string p = r.RequestUri!.AbsolutePath;
        JsonNode body;
        if (p == "/auth/v1/verify") { Verifies++; body = Token('s'); }
        else if (p == "/auth/v1/token") { Passwords++; body = Token('p'); }
        else if (p == "/auth/v1/otp" || p == "/auth/v1/logout") body = new JsonObject();
        else if (p == "/auth/v1/user") {
            // A PUT only counts a write and never trips FailUser; only other methods on this path
            // can throw.
            if (r.Method == HttpMethod.Put) Writes++;
            else if (FailUser) { FailUser = false; throw new HttpRequestException("offline test"); }
            body = User();
        } else if (p.EndsWith("phone_entry_state_v1")) body = Json.Obj(("version", 1), ("user_id", "10000000-0000-0000-0000-000000000001"),
            ("needs_pin", !Existing));
        else if (p == "/rest/v1/profiles" && FailProfile) { FailProfile = false; throw new HttpRequestException("offline test"); }
        else return null;
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body.ToJsonString()) };
    }
    internal static JsonObject User() => Json.Obj(("id", "10000000-0000-0000-0000-000000000001"), ("phone", "+79990000000"), ("phone_confirmed_at", "2026-01-01"));
    /// <summary>
    /// Both tokens are 32 copies of the given character, so verify ('s') and password ('p')
    /// sessions can be told apart.
    /// </summary>
    internal static JsonObject Token(char ch) => new() { ["user"] = User(), ["access_token"] = new string(ch, 32),
        ["refresh_token"] = new string(ch, 32), ["expires_in"] = 3600 };
}
