using System.Text.Json.Nodes;
using CaltaTor.Core;
using Microsoft.Web.WebView2.Core;

namespace CaltaTor.Windows.Platform;

/// <summary>
/// The picture of a live stream: a WebRTC peer connection in the surface's page. A publisher sends
/// camera and microphone and sees itself muted; a viewer only receives.
/// </summary>
public sealed class RtcSurface : WebSurface
{
    private TaskCompletionSource<string>? offer;

    /// <summary>The browser refused to start the sound without a click; Play() is the click.</summary>
    public event Action? PlayRequired;
    internal event Action<string>? StateChanged;
    internal event Action<Exception>? Failed;

    /// <summary>The local offer once ICE gathering is complete (at most 3 s); failures are LiveMediaException.</summary>
    internal async Task<string> Offer(bool publisher, CancellationToken token)
    {
        try { await Start(token); }
        catch (WebView2RuntimeNotFoundException) { throw new LiveMediaException(LiveMediaFailure.Runtime); }
        offer = new(TaskCreationOptions.RunContinuationsAsynchronously);
        await Script($"offer({Literal(publisher)})");
        return await offer.Task.WaitAsync(token);
    }

    internal Task Answer(string sdp) => Script($"answer({Literal(sdp)})");

    public void Play() => _ = Script("play()");

    /// <summary>Switches the published microphone off (true) or on.</summary>
    public void Mute(bool muted) => _ = Script($"mute({Literal(muted)})");

    public void Camera(bool on) => _ = Script($"camera({Literal(on)})");

    protected override void Received(JsonObject message)
    {
        switch (Json.Text(message, "e"))
        {
            case "offer": offer?.TrySetResult(Json.Text(message, "sdp")); break;
            case "state": StateChanged?.Invoke(Json.Text(message, "v")); break;
            case "play": PlayRequired?.Invoke(); break;
            case "fail":
                var error = new LiveMediaException(LiveMediaException.ClassifyRuntimeCode(Json.Text(message, "n")));
                if (offer?.TrySetException(error) != true) Failed?.Invoke(error);
                break;
        }
    }

    public override void Dispose()
    {
        offer?.TrySetCanceled();
        base.Dispose();
    }

    protected override string Page => """
        <!doctype html><meta charset="utf-8">
        <style>html,body{margin:0;height:100%;background:#000;overflow:hidden}video{width:100%;height:100%;object-fit:contain}</style>
        <video id="v" playsinline autoplay></video>
        <script>
        const v = document.getElementById('v'); let pc = null, local = null;
        const post = (e, o) => chrome.webview.postMessage(Object.assign({ e }, o));
        const fail = e => post('fail', { n: (e && e.name) || 'Error' });
        async function offer(publisher) {
          try {
            pc = new RTCPeerConnection();
            pc.onconnectionstatechange = () => post('state', { v: pc.connectionState });
            if (publisher) {
              local = await navigator.mediaDevices.getUserMedia({ video: true, audio: true });
              local.getTracks().forEach(t => pc.addTrack(t, local));
              v.muted = true; v.srcObject = local;
            } else {
              pc.addTransceiver('video', { direction: 'recvonly' }); pc.addTransceiver('audio', { direction: 'recvonly' });
              pc.ontrack = e => { if (v.srcObject !== e.streams[0]) { v.srcObject = e.streams[0]; play(); } };
            }
            await pc.setLocalDescription(await pc.createOffer());
            await new Promise(done => {
              if (pc.iceGatheringState === 'complete') return done();
              pc.onicegatheringstatechange = () => { if (pc.iceGatheringState === 'complete') done(); };
              setTimeout(done, 3000);
            });
            post('offer', { sdp: pc.localDescription.sdp });
          } catch (e) { fail(e); }
        }
        async function answer(sdp) { try { await pc.setRemoteDescription({ type: 'answer', sdp }); } catch (e) { fail(e); } }
        function play() { if (local) return; v.muted = false; v.play().catch(() => { v.muted = true; v.play(); post('play', {}); }); }
        function mute(m) { if (local) local.getAudioTracks().forEach(t => t.enabled = !m); }
        function camera(on) { if (local) local.getVideoTracks().forEach(t => t.enabled = on); }
        </script>
        """;
}

/// <summary>
/// One media session of a live stream. The page's offer goes to the backend's live gateway
/// (edge function live-gateway: live_id, role "publish" or "watch", sdp) and its answer completes
/// the connection; a gateway 401 (the media credential expired) is thrown as ApiException with code
/// "live-gateway", any other gateway refusal and media failures as LiveMediaException, as
/// LivePresentation.Failure expects. Run ends when the peer connection closes and throws when it
/// fails.
/// </summary>
public sealed class LiveConnection(BackendClient api, Accounts accounts, Lease lease, string id, bool publisher) : IDisposable
{
    public RtcSurface Surface { get; } = new();
    public event Action<LivePresentation>? Changed;

    public async Task Run()
    {
        var token = lease.Token;
        var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var cancel = token.Register(() => ended.TrySetCanceled(token));
        Surface.Failed += error => ended.TrySetException(error);
        Surface.StateChanged += state =>
        {
            switch (state)
            {
                case "connected": connected.TrySetResult(); Changed?.Invoke(LivePresentation.Connected(publisher)); break;
                case "disconnected": Changed?.Invoke(LivePresentation.Connecting(true)); break;
                case "failed": ended.TrySetException(new LiveMediaException(connected.Task.IsCompleted ? LiveMediaFailure.Connection : LiveMediaFailure.Timeout)); break;
                case "closed": ended.TrySetResult(); break;
            }
        };
        var offer = await Surface.Offer(publisher, token);
        accounts.Check(lease);
        // BackendClient throws ApiException for any non-2xx reply; the gateway's refusals are about
        // the media connection, not the broadcast, so they are mapped before they leave here.
        JsonNode? reply;
        try { reply = await api.Request(lease, "/functions/v1/live-gateway", "POST", Json.Obj(("live_id", id), ("role", publisher ? "publish" : "watch"), ("sdp", offer))); }
        catch (ApiException refused) when (refused.Status == 401) { throw new ApiException(401, "live-gateway", "Срок медиаподключения истёк."); }
        catch (ApiException) { throw new LiveMediaException(LiveMediaFailure.Connection); }
        var answer = Json.Text(reply, "sdp");
        if (answer.Length == 0) throw new LiveMediaException(LiveMediaFailure.Connection);
        accounts.Check(lease);
        await Surface.Answer(answer);
        // ICE gets 20 seconds to connect.
        var first = await Task.WhenAny(connected.Task, ended.Task, Task.Delay(TimeSpan.FromSeconds(20), token));
        token.ThrowIfCancellationRequested();
        if (first != connected.Task && first != ended.Task) throw new LiveMediaException(LiveMediaFailure.Timeout);
        await ended.Task;
    }

    public void Dispose() => Surface.Dispose();
}
