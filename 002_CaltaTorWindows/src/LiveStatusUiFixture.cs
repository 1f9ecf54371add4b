/*
 * Serves queued one-shot replies to live-item requests in tests and counts how many it served,
 * plus helpers that build canned status and ended-item responses. Reply yields null for other
 * paths or when nothing is queued.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace CaltaTor.Windows;

internal sealed class LiveStatusUiFixture
{
    public Func<Task<HttpResponseMessage>>? NextCurrent;
    public int CurrentReads;

    public async Task<HttpResponseMessage?> Reply(HttpRequestMessage request)
    {
        if (!request.RequestUri!.AbsolutePath.EndsWith("/caltator_social_live_item_v1"))
        {
            return null;
        }

        // Clearing the handler before awaiting means each queued reply answers one request only.
        var reply = NextCurrent;
        NextCurrent = null;
        if (reply is null)
        {
            return null;
        }

        CurrentReads++;
        return await reply();
    }

    public static HttpResponseMessage Status(int status) => new((HttpStatusCode)status)
    {
        Content = new StringContent("{}"),
    };

    public static HttpResponseMessage Ended()
    {
        var item = OfflineFixture.LiveItem();
        // Reuses the offline live item, changing only its state.
        item["state"] = "ended";
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(item.ToJsonString()),
        };
    }
}
