using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>
/// Presence is the peer's profile: when they were last seen and whether they show it.
/// </summary>
public sealed class PresenceService(BackendClient api, Accounts accounts)
{
    public async Task<JsonObject> Read(Lease lease, string peerId)
    {
        string id = Json.Id(peerId);
        var rows = await api.Rows(lease, "profiles", new() { ["id"] = "eq." + id, ["select"] = "id,last_seen_at,privacy_settings" });
        accounts.Check(lease);
        return rows.SingleOrDefault(row => id.Length > 0 && Json.Id(Json.Text(row, "id")) == id) ?? throw new ClientException("Статус собеседника недоступен.");
    }
}

public static class PresencePolicy
{
    /// <summary>
    /// "В сети" when seen within two minutes; a hidden or unknown time reads "Был(а) недавно".
    /// </summary>
    public static string Subtitle(JsonObject presence, DateTimeOffset now)
    {
        if (!Json.Flag(presence["privacy_settings"], "last_seen_visible", true) || !DateTimeOffset.TryParse(Json.Text(presence, "last_seen_at"), out var seen))
            return "Был(а) недавно";
        if (now - seen < TimeSpan.FromMinutes(2)) return "В сети";
        var local = seen.ToLocalTime();
        return local.Date == now.ToLocalTime().Date ? $"Был(а) в сети в {local:HH:mm}" : $"Был(а) в сети {local:dd.MM.yyyy}";
    }
}
