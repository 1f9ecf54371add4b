/*
 * Answers requests to the messages REST path whose query filters on this fixture's Id, but only
 * while Active is set, with a one-element JSON array holding a fixed video message row. Tests can
 * count Reads, hold replies open through Hold, and mark the row Deleted.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows;

// Local UI fixture for one already persisted video.
// It never edits Supabase: it only answers reads, optionally as a tombstone.
internal sealed class ReceivedVideoUiFixture
{
    public const string Id="41000000-0000-0000-0000-000000000041";
    public string Media="chat-media/streaming-h264.mp4", Kind="video";
    public bool Active, Deleted;
    public int Reads;
    public System.Threading.Tasks.TaskCompletionSource? Hold;
    public Message Message()=>new(Json.Obj(new("id",Id),new("conversation_id","30000000-0000-0000-0000-000000000003"),
        new("sender_id","10000000-0000-0000-0000-000000000001"),new("message_type",Kind),new("media_url",Media),
        new("content","Локальная проверка присланного видео")));
    public async System.Threading.Tasks.Task<HttpResponseMessage?> Reply(HttpRequestMessage request)
    {
        // The query is unescaped before matching, so a percent-encoded filter still matches; a
        // null reply means this fixture does not answer the request.
        if(!Active||request.RequestUri!.AbsolutePath!="/rest/v1/messages"
            ||!System.Uri.UnescapeDataString(request.RequestUri!.Query).Contains($"id=eq.{Id}"))return null;
        if(request.Method!=HttpMethod.Get)throw new InvalidOperationException("Received media test permits only reads");
        // Reads is counted before waiting, so a test can observe a held read; Hold is never
        // cleared, so it delays every later read until it completes.
        Reads++;if(Hold!=null)await Hold.Task;var row=Message().Data;
        if(Deleted)row["deleted_at"]=System.DateTimeOffset.UtcNow.ToString("o");
        return new(System.Net.HttpStatusCode.OK){Content=new StringContent(new JsonArray(row).ToJsonString())};
    }
}
