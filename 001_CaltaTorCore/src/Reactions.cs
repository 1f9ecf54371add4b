using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>
/// One emoji on a message: how many people chose it and whether the owner is one of them.
/// </summary>
public sealed record MessageReactionGroup(string Emoji, int Count, bool Reacted);

public sealed record MessageReactionResult(IReadOnlyList<MessageReactionGroup> Groups);

public static class MessageReactionPolicy
{
    public static IReadOnlyList<string> Palette { get; } = ["👍", "❤️", "😂", "😮", "😢", "🔥"];

    /// <summary>
    /// The form kept in a message's windows_reactions.
    /// </summary>
    public static JsonNode Encode(IReadOnlyList<MessageReactionGroup> groups) =>
        new JsonArray(groups.Select(group => (JsonNode)Json.Obj(("emoji", group.Emoji), ("count", group.Count), ("reacted", group.Reacted))).ToArray());

    /// <summary>
    /// Anything that is not an encoded list reads as no reactions; empty entries are dropped.
    /// </summary>
    public static IReadOnlyList<MessageReactionGroup> Decode(JsonNode? value) => value is JsonArray items
        ? items.Select(item => new MessageReactionGroup(Json.Text(item, "emoji"), (int)Json.Number(item, "count"), Json.Flag(item, "reacted")))
            .Where(group => group.Emoji.Length > 0 && group.Count > 0).ToList()
        : [];

    /// <summary>
    /// Groups reaction rows by emoji, most chosen first, counting each person once.
    /// </summary>
    internal static IReadOnlyList<MessageReactionGroup> Group(IEnumerable<JsonObject> rows, string owner) => rows
        .GroupBy(row => Json.Text(row, "emoji")).Where(group => group.Key.Length > 0)
        .Select(group => new MessageReactionGroup(group.Key, group.Select(row => Json.Id(Json.Text(row, "user_id"))).Distinct().Count(),
            group.Any(row => Json.Id(Json.Text(row, "user_id")) == owner)))
        .OrderByDescending(group => group.Count).ThenBy(group => group.Emoji, StringComparer.Ordinal).ToList();
}

/// <summary>
/// Reactions live in the message_reactions table, one row per message, person and emoji.
/// </summary>
public sealed class MessageReactionService(BackendClient api, Accounts accounts)
{
    /// <summary>
    /// The groups of every requested message; a message without reactions gets an empty list.
    /// </summary>
    public async Task<Dictionary<string, IReadOnlyList<MessageReactionGroup>>> Read(Lease lease, string[] ids)
    {
        var wanted = ids.Select(Json.Id).Where(id => id.Length > 0).Distinct().ToArray();
        var result = wanted.ToDictionary(id => id, _ => (IReadOnlyList<MessageReactionGroup>)[]);
        foreach (var chunk in wanted.Chunk(100))
        {
            var rows = await api.Rows(lease, "message_reactions", new() { ["message_id"] = "in.(" + string.Join(',', chunk) + ")", ["select"] = "message_id,user_id,emoji" });
            accounts.Check(lease);
            foreach (var group in rows.GroupBy(row => Json.Id(Json.Text(row, "message_id"))).Where(group => result.ContainsKey(group.Key)))
                result[group.Key] = MessageReactionPolicy.Group(group, lease.Owner);
        }
        return result;
    }

    /// <summary>
    /// Adds or removes the owner's emoji, then returns the message's groups as the server now has them.
    /// </summary>
    public async Task<MessageReactionResult> Set(Lease lease, string chatId, string messageId, string emoji, bool reacted)
    {
        string id = Json.Id(messageId);
        if (id.Length == 0 || string.IsNullOrWhiteSpace(emoji) || emoji.Length > 16) throw new ClientException("Эту реакцию нельзя сохранить.");
        if (reacted)
            await api.Request(lease, "/rest/v1/message_reactions", "POST", Json.Obj(("message_id", id), ("conversation_id", Json.Id(chatId)), ("user_id", lease.Owner), ("emoji", emoji)),
                new() { ["on_conflict"] = "message_id,user_id,emoji" }, new() { ["Prefer"] = "return=representation,resolution=ignore-duplicates" });
        else
            await api.Request(lease, "/rest/v1/message_reactions", "DELETE", null, new() { ["message_id"] = "eq." + id, ["user_id"] = "eq." + lease.Owner, ["emoji"] = "eq." + emoji });
        accounts.Check(lease);
        return new((await Read(lease, [id]))[id]);
    }
}
