using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// The caltator_channel_* functions for one channel owned by the test account with one member:
/// management rights, the member list, role changes and the private invitation link.
/// </summary>
internal sealed class ChannelUiFixture
{
    public const string Member = "20000000-0000-0000-0000-000000000022";
    public int RoleWrites, Replacements, Days, Limit, Revocations;
    public string Role = "member";
    public JsonObject? Invite;

    public HttpResponseMessage Reply(string path, JsonNode? body)
    {
        string channel = Json.Text(body, "p_channel_id");
        JsonNode? result = path[(path.LastIndexOf('/') + 1)..] switch
        {
            "caltator_channel_management" => Json.Obj(("id", channel), ("role", "owner"), ("can_publish", true), ("can_manage", true)),
            "caltator_channel_members_v1" => Json.Obj(("items", new JsonArray(
                Json.Obj(("user_id", OfflineFixture.Owner), ("display_name", "Тестовый профиль"), ("role", "owner")),
                Json.Obj(("user_id", Member), ("display_name", "Участник сообщества"), ("role", Role))))),
            "caltator_channel_role_set_v1" => SetRole(body),
            "caltator_channel_invite_v1" => Json.Obj(("invite", Invite?.DeepClone())),
            "caltator_channel_invite_replace_v1" => Replace(body),
            "caltator_channel_invite_revoke_v1" => Revoke(),
            _ => null,
        };
        return result is null ? new(HttpStatusCode.NotFound) { Content = new StringContent("{\"code\":\"PGRST202\"}") } : HistoryUiFixture.Ok(result);
    }

    /// <summary>
    /// Only the member's role can change; any other user is answered like an unknown function.
    /// </summary>
    private JsonObject? SetRole(JsonNode? body)
    {
        if (Json.Text(body, "p_user_id") != Member) return null;
        RoleWrites++;
        Role = Json.Text(body, "p_role");
        return Json.Obj(("user_id", Member), ("role", Role));
    }

    /// <summary>
    /// Replacing issues a new link and records the requested expiry in days and the usage limit.
    /// </summary>
    private JsonObject Replace(JsonNode? body)
    {
        Replacements++;
        Days = (int)Json.Number(body, "p_days");
        Limit = (int)Json.Number(body, "p_limit");
        Invite = Json.Obj(("url", $"https://offline-test.invalid/join/{Guid.NewGuid():N}"),
            ("expires_at", DateTimeOffset.UtcNow.AddDays(Days).ToString("O")), ("usage_limit", Limit), ("uses", 0));
        return Json.Obj(("invite", Invite.DeepClone()));
    }

    private JsonObject Revoke()
    {
        Revocations++;
        Invite = null;
        return Json.Obj(("revoked", true));
    }
}
