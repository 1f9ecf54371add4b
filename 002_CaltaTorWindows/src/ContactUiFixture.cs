using System.Net.Http;
using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// While enabled, owns all profile, contact and live-follow traffic: Profiles holds the own
/// profile first and two other people, Contacts the owner's contact ids and Follows the followed
/// ids, so every write is read back.
/// </summary>
internal sealed class ContactUiFixture
{
    public const string Peer = "20000000-0000-0000-0000-000000000002", Other = "20000000-0000-0000-0000-000000000012";
    public bool Enabled;
    public readonly HashSet<string> Contacts = [Peer], Follows = [];
    public readonly List<JsonObject> Profiles =
    [
        Json.Obj(("id", OfflineFixture.Owner), ("display_name", "Тестовый профиль"), ("username", "windows_test"), ("searchable", true),
            ("privacy_settings", Json.Obj(("last_seen_visible", false), ("stories_allow", true)))),
        Json.Obj(("id", Peer), ("display_name", "Тестовый собеседник"), ("username", "test_peer"), ("searchable", true),
            ("last_seen_at", "2026-11-01T12:00:00Z"), ("privacy_settings", Json.Obj(("last_seen_visible", true)))),
        Json.Obj(("id", Other), ("display_name", "Новый знакомый"), ("username", "new_person"), ("searchable", true),
            ("privacy_settings", Json.Obj(("last_seen_visible", false)))),
    ];

    public async Task<HttpResponseMessage> Reply(HttpRequestMessage request)
    {
        string path = request.RequestUri!.AbsolutePath;
        var query = HistoryUiFixture.Query(request);
        var body = request.Content is null ? null : JsonNode.Parse(await request.Content.ReadAsStringAsync() is { Length: > 0 } text ? text : "null");
        if (path.EndsWith("caltator_social_live_follow_state_v1"))
        {
            string user = Json.Text(body, "p_user_id");
            // A p_follow flag writes the state; without it the call only reads.
            if (body?["p_follow"] is not null) { if (Json.Flag(body, "p_follow")) Follows.Add(user); else Follows.Remove(user); }
            return HistoryUiFixture.Ok(Json.Obj(("user_id", user), ("following", Follows.Contains(user))));
        }
        if (path.EndsWith("/profiles"))
        {
            // Only the own profile can be changed.
            if (request.Method == HttpMethod.Patch)
                foreach (var (key, value) in body!.AsObject()) Profiles[0][key] = value?.DeepClone();
            var selected = request.Method == HttpMethod.Patch ? new[] { Profiles[0] } : HistoryUiFixture.Select(Profiles, query);
            return HistoryUiFixture.Ok(new JsonArray(selected.Select(p => p.DeepClone()).ToArray()));
        }
        var rows = Contacts.Select(id => Json.Obj(("user_id", OfflineFixture.Owner), ("contact_id", id)));
        return HistoryUiFixture.Ok(new JsonArray(HistoryUiFixture.Select(rows, query).ToArray()));
    }
}
