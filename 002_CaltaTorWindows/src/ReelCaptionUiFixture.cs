/*
 * Simulates the server side of editing a reel caption: a capabilities probe, an exact read of one
 * publication, a conditional update, and fetches of its cover and original video. Reply routes by
 * path suffix and returns null for anything else, or for everything when Enabled is off. State
 * persists across calls: Content is the current caption, counters and Events record which requests
 * arrived and in what order, and flags switch on denial, an unknown write outcome, withheld media
 * in write replies, or one-shot gates that hold a read or write open.
 */
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows;

internal sealed class ReelCaptionUiFixture
{
    public const string Id="60000000-0000-0000-0000-000000000006";
    public bool Enabled,Supported=true,Denied,UnknownOnce,AckMediaDenied,ReadPending,WritePending;
    public int Reads,Writes,CoverReads,OriginalReads,Uploads;int hiddenReads;
    public string Content="Исходное описание Reels";public readonly List<string>Events=new();
    public System.Threading.Tasks.TaskCompletionSource? ReadGate,WriteGate;
    private static HttpResponseMessage ReplyJson(JsonNode value)=>new(System.Net.HttpStatusCode.OK)
        {Content=new StringContent(value.ToJsonString(),System.Text.Encoding.UTF8,"application/json")};
    private JsonObject Row(bool ack=false)
    {
        // Media is withheld only in update acknowledgements built with ack true while
        // AckMediaDenied is set; exact reads always carry both media paths.
        bool authorized=!ack||!AckMediaDenied;
        return Json.Obj(new("id",Id),new("user_id","10000000-0000-0000-0000-000000000001"),new("media_type","video"),
        new("story_kind","video"),new("content_kind","reel"),new("visibility","everyone"),new("content",Content),
        new("created_at","2026-11-01T10:00:00.000Z"),new("expires_at",null),
        new("media_url",authorized?"stories-media/reel-caption-original.mp4":null),
        new("thumbnail_url",authorized?"stories-media/reel-caption-cover.png":null),new("media_authorized",authorized),
        new("trim_start_pct",0),new("trim_end_pct",100),new("media_duration_seconds",2));
    }
    public async System.Threading.Tasks.Task<HttpResponseMessage?> Reply(HttpRequestMessage request)
    {
        if(!Enabled)return null;
        string path=request.RequestUri!.AbsolutePath;
        if(path.EndsWith("/reel-caption-cover.png",System.StringComparison.Ordinal)){CoverReads++;Events.Add("cover");
            return new(System.Net.HttpStatusCode.OK){Content=new ByteArrayContent(OfflineFixture.Media("png"))
                {Headers={ContentType=new MediaTypeHeaderValue("image/png")}}};}
        if(path.EndsWith("/reel-caption-original.mp4",System.StringComparison.Ordinal)){OriginalReads++;Events.Add("original");
            // The original video always fails with 400, so only the cover image can load.
            return new(System.Net.HttpStatusCode.BadRequest){Content=new StringContent("{}")};}
        // Storage uploads are only counted here; unless a later suffix matches, the request still
        // gets null.
        if(request.Method==HttpMethod.Post&&path.StartsWith("/storage/",System.StringComparison.Ordinal))Uploads++;
        if(path.EndsWith("/caltator_story_engagement_capabilities_v1",System.StringComparison.Ordinal))
            return ReplyJson(Json.Obj(new("version",1),new("reel_caption_edit",Supported)));
        bool read=path.EndsWith("/caltator_story_reel_item_v1",System.StringComparison.Ordinal);
        if(!read&&!path.EndsWith("/caltator_reel_update_v1",System.StringComparison.Ordinal))return null;
        JsonObject body=JsonNode.Parse(await request.Content!.ReadAsStringAsync())!.AsObject();
        // Both reads and updates must name this exact Id, otherwise the call throws rather than
        // answering.
        if(Json.Text(body,"p_status_id")!=Id)throw new InvalidOperationException("Caption fixture requires its exact publication ID.");
        if(read)
        {
            Reads++;Events.Add("exact-read");
            // After an unknown write outcome the next exact read fails once; a read may also be held open by ReadGate.
            if(hiddenReads>0)
            {
                hiddenReads--;
                return new HttpResponseMessage(System.Net.HttpStatusCode.ServiceUnavailable)
                    {Content=new StringContent("{}")};
            }
            JsonObject response=Json.Obj(new("version",1),new("server_now","2026-11-07T10:00:00.000Z"),
                new("item",Row()));
            // The gate is taken and cleared, so only one read waits on it; ReadPending is reset
            // even if the gate task faults or is cancelled.
            var gate=ReadGate;
            if(gate!=null)
            {
                ReadGate=null;
                ReadPending=true;
                try{await gate.Task;}
                finally{ReadPending=false;}
            }
            return ReplyJson(response);
        }
        Writes++;Events.Add("update");
        if(Denied)return new(System.Net.HttpStatusCode.Forbidden){Content=new StringContent("{}")};
        // An update must send exactly three fields, including p_expected_content equal to the
        // current caption. For example, if an earlier write already changed Content, a retry that
        // still expects the old text gets 409.
        if(body.Count!=3||!body.ContainsKey("p_expected_content")
            ||body["p_expected_content"]?.GetValue<string>()!=Content)
            return new(System.Net.HttpStatusCode.Conflict){Content=new StringContent("{}")};
        // Content changes before the write gate is awaited, so an exact read made while the write
        // is held already returns the new caption.
        Content=body["p_content"]!.GetValue<string>();
        var gateWrite=WriteGate;
        if(gateWrite!=null)
        {
            WriteGate=null;
            WritePending=true;
            try{await gateWrite.Task;}
            finally{WritePending=false;}
        }
        // Once, answer with an empty body and fail the next exact read, leaving the outcome unknown.
        if(UnknownOnce)
        {
            UnknownOnce=false;
            hiddenReads=1;
            // An empty object carries no version or item, and the next exact read gets 503.
            return ReplyJson(Json.Obj());
        }
        return ReplyJson(Json.Obj(new("version",1),new("item",Row(true))));
    }
}
