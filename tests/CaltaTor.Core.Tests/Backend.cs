/*
 * Wraps the offline fixture as a DelegatingHandler: the constructor signs in the fixture's owner
 * and builds a BackendClient that sends through this handler. SendAsync counts every request,
 * answers the publication capabilities call itself unless the reel-caption fixture is enabled,
 * keeps stories-media uploads in Objects by path, appends posted user_statuses rows to Statuses
 * and answers their reads from there, and passes anything else to the fixture. LoseNextPost and
 * RejectNextPost make only the next status post fail.
 */
using System.Net;
using System.Text.Json.Nodes;
using CaltaTor.Windows;

namespace CaltaTor.Core.Tests;

/// <summary>
/// The program's offline backend (OfflineFixture) with one signed-in account. No fixture answers the
/// publication batch, so for user_statuses, stories-media uploads and the publication capabilities this
/// handler does the server's part: it stores what is posted and answers reads from what it stored.
/// </summary>
internal sealed class Backend : DelegatingHandler
{
    public readonly OfflineFixture Fixture = new();
    public readonly AccountsTests.MemoryVault Vault = new();
    public readonly Accounts Accounts;
    public readonly BackendClient Api;
    public readonly List<JsonObject> Statuses = [];
    public readonly Dictionary<string, byte[]> Objects = [];
    public bool LoseNextPost, RejectNextPost;
    public int Requests;

    public Backend()
    {
        // Must be set before Api sends, since base.SendAsync forwards to the inner handler.
        InnerHandler = Fixture;
        Accounts = new(Vault);
        // The fixture's owner id, so rows the fixture serves belong to the signed-in account.
        Accounts.Accept(AccountsTests.Account(OfflineFixture.Owner));
        Api = new(new Uri("https://offline-test.invalid"), this, Accounts);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests++;
        string path = request.RequestUri!.AbsolutePath;
        // With reel captions enabled, this call falls through to the fixture instead.
        if (path == "/rest/v1/rpc/caltator_story_engagement_capabilities_v1" && !Fixture.ReelCaptions.Enabled)
            return Reply(Json.Obj(("version", 1), ("publication_kinds", true), ("reel_max_seconds", 180)));
        if (path.StartsWith("/storage/v1/object/stories-media/") && request.Method == HttpMethod.Post)
        {
            // A second upload to the same path answers 409 Conflict and keeps the first bytes, so
            // a repeated upload shows in tests.
            if (!Objects.TryAdd(path, await request.Content!.ReadAsByteArrayAsync(ct))) return new(HttpStatusCode.Conflict) { Content = new StringContent("{}") };
            return Reply(Json.Obj(("Key", path)));
        }
        if (path != "/rest/v1/user_statuses") return await base.SendAsync(request, ct);
        if (request.Method == HttpMethod.Post)
        {
            // Rejects one post with 400 and stores nothing; the flag resets so the retry succeeds.
            if (RejectNextPost) { RejectNextPost = false; return new(HttpStatusCode.BadRequest) { Content = new StringContent("{\"code\":\"23514\"}") }; }
            var rows = JsonNode.Parse(await request.Content!.ReadAsStringAsync(ct))!.AsArray();
            // Rows are cloned, so later changes by the sender don't alter them, and stored before
            // LoseNextPost throws: a lost reply still leaves the rows on the server side.
            Statuses.AddRange(rows.Select(row => row!.DeepClone().AsObject()));
            if (LoseNextPost) { LoseNextPost = false; throw new HttpRequestException("Reply lost"); }
            return Reply(rows);
        }
        // Reads are filtered by the query parsed from the request and answered with clones,
        // leaving Statuses unchanged.
        return Reply(new JsonArray(HistoryUiFixture.Select(Statuses, HistoryUiFixture.Query(request)).Select(row => row.DeepClone()).ToArray()));
    }

    private static HttpResponseMessage Reply(JsonNode value) => new(HttpStatusCode.OK) { Content = new StringContent(value.ToJsonString()) };
}
