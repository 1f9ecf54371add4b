/*
 * A scripted HTTP responder for UI tests of one-time voice messages: Reply matches the request
 * path and returns canned JSON or audio, and returns null when disabled or when no path matches.
 * Its public fields serve two roles. Some are switches the test sets before a request, such as
 * Supported, the Lost flags, ReserveForbidden and the gates. Others are counters and records the
 * test reads afterwards. A gate is a TaskCompletionSource that holds exactly one request until the
 * test completes it, with its Pending flag true while that request waits. A Lost flag makes one
 * call fail after its effect has been counted.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using CaltaTor.Core;
using CaltaTor.Windows.Native;
namespace CaltaTor.Windows;
internal sealed class VoiceOnceUiFixture
{
    public bool Enabled,Supported=true,LostStart,LostPublish,Uploaded,Published,ReserveForbidden,ReservePending;
    public int Prepares,Starts,Releases,Uploads,Publishes,LastUploadBytes;
    public bool LastUploadM4a;
    public byte[] Audio=[];
    public TaskCompletionSource? StartGate,PrepareGate,ReserveGate;
    public bool StartPending,PreparePending;
    public JsonObject? Sent;
    public readonly List<string> Sessions=[],DraftIds=[];
    public const string MessageId="50000000-0000-0000-0000-000000000005";
    /// <summary>
    /// Builds an incoming voice-once message whose id is MessageId and whose media_url is null.
    /// </summary>
    public static Message Incoming()=>new(Json.Obj(("id",MessageId),("conversation_id","30000000-0000-0000-0000-000000000003"),("sender_id","20000000-0000-0000-0000-000000000002"),("message_type","voice"),("voice_once",true),("media_url",null),("media_duration",3),("created_at","2026-11-06T10:00:00Z")));
    private static HttpResponseMessage JsonReply(JsonNode value)=>new(HttpStatusCode.OK){Content=new StringContent(value.ToJsonString(),Encoding.UTF8,"application/json")};
    public async Task<HttpResponseMessage?> Reply(HttpRequestMessage request)
    {
        if(!Enabled)return null;
        var path=request.RequestUri!.AbsolutePath;
        if(path.EndsWith("/functions/v1/voice-once"))
        {
            var body=JsonNode.Parse(await request.Content!.ReadAsStringAsync())!;
            // Capability checks return before the session is recorded, so Sessions lists only the
            // other actions.
            if(Json.Text(body,"action")=="capabilities")
                return JsonReply(Json.Obj(("version",1),("direct",Supported)));
            Sessions.Add(Json.Text(body,"session"));
            switch(Json.Text(body,"action"))
            {case "prepare":
            Prepares++;
            var preparer=PrepareGate;
            // The gate is taken and cleared before awaiting, so a second prepare arriving
            // meanwhile is not held.
            if(preparer is not null){PrepareGate=null;PreparePending=true;try{await preparer.Task;}finally{PreparePending=false;}}
            var result=new HttpResponseMessage(HttpStatusCode.OK);result.Content=new ByteArrayContent(Audio);result.Content.Headers.ContentType=new("audio/mp4");return result;
            case "start":Starts++;
            var gate=StartGate;if(gate is not null){StartGate=null;StartPending=true;try{await gate.Task;}finally{StartPending=false;}}
            // The flag resets before throwing, so only the first start fails and a retry succeeds;
            // Starts counts both attempts.
            if(LostStart){LostStart=false;throw new HttpRequestException("Synthetic lost start ACK");} return JsonReply(Json.Obj(("opened",true)));
            case "release":Releases++;return JsonReply(Json.Obj(("ok",true)));}
        }
        if(path.EndsWith("/rpc/caltator_voice_once"))
        {
            var raw=await request.Content!.ReadAsStringAsync();
            var body=JsonNode.Parse(raw)!;
            if(Json.Text(body,"p_action")=="reserve")
            {var gate=ReserveGate;if(gate is not null){ReserveGate=null;ReservePending=true;try{await gate.Task;}finally{ReservePending=false;}}if(ReserveForbidden)return new(HttpStatusCode.Forbidden){Content=new StringContent("{\"code\":\"VOICE_ONCE_FORBIDDEN\"}",Encoding.UTF8,"application/json")};}
            var id=Json.Text(body,"p_id");
            DraftIds.Add(id);
            // Only the first call builds the message, so later calls with other ids still receive
            // the first draft, including its duration and reply_to_id.
            Sent??=Json.Obj(("id",id),("conversation_id",Json.Text(body,"p_conversation")),("sender_id","10000000-0000-0000-0000-000000000001"),("message_type","voice"),("voice_once",true),("media_url",null),("media_duration",Json.Number(body,"p_duration")),("reply_to_id",body["p_reply"]?.DeepClone()),("created_at","2026-11-06T10:01:00Z"));
            if(Json.Text(body,"p_action")=="publish")
            {
                Publishes++;
                Published=true;
                // Published is set before the throw, so a retry after a lost acknowledgement
                // receives the published message.
                if(LostPublish){LostPublish=false;throw new HttpRequestException("Synthetic lost publish ACK");}
            }
            // Before publishing, the reply carries the storage path and upload status; afterwards
            // it carries a copy of the sent message.
            return JsonReply(Published?Json.Obj(("message",Sent.DeepClone())):Json.Obj(("path",$"10000000-0000-0000-0000-000000000001/{id}.m4a"),("uploaded",Uploaded)));
        }
        if(path.StartsWith("/storage/v1/object/voice-once/"))
        {
            Uploads++;
            // Single throws unless x-upsert appears exactly once; the upload must be a POST of
            // audio/mp4 that refuses overwrite. Uploads counts rejected attempts too.
            if(request.Method!=HttpMethod.Post||request.Headers.GetValues("x-upsert").Single()!="false"||
                request.Content?.Headers.ContentType?.MediaType!="audio/mp4")throw new InvalidOperationException("Unsafe once upload");
            var bytes=await request.Content.ReadAsByteArrayAsync();
            LastUploadBytes=bytes.Length;
            // Bytes 4 to 7 of an MP4 or M4A file hold the ftyp box type, so this marks uploads
            // that look like M4A audio.
            LastUploadM4a=bytes.Length>12&&bytes.AsSpan(4,4).SequenceEqual("ftyp"u8);
            Uploaded=true;
            return JsonReply(Json.Obj(("Key","private synthetic")));
        }
        if(path.EndsWith("/conversations"))return JsonReply(new JsonArray(Json.Obj(("id","30000000-0000-0000-0000-000000000003"),("type","direct"),("name","Одноразовые записи — тест"))));
        // Returns the single test conversation, and its message list holds only the Incoming
        // message.
        if(path.EndsWith("/messages"))return JsonReply(new JsonArray(Incoming().Data.DeepClone()));return null;
    }
}
