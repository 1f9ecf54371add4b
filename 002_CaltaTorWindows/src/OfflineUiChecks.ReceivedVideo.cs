/*
 * Plays a received chat video in MediaViewer against the local fixture and checks how it streams,
 * fails and is cancelled. The fixture's ReceivedVideo source answers the message lookup, and its
 * Streaming endpoint serves the body. Before each viewer opens, the test sets their flags: held
 * gates, one-shot failures, forced status codes or a deleted message. All viewers come from the
 * local open helper, so the outer finally can close any that are still unreleased. Codec outcomes
 * are collected in evidence and written to received-video-evidence.json even when a step fails.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks
{
    internal static async Task CheckReceivedVideo(ShellWindow shell, List<string> checks)
    {
        // The fixture source is marked active and not deleted. The lease captured here belongs to
        // the account signed in now, and the store is disposed when the method ends.
        var api = shell.Services.Api; var accounts = shell.Services.Accounts; var fixture = shell.Services.Fixture; var source=fixture.ReceivedVideo; var streaming=fixture.Streaming; source.Active=true; source.Deleted=false; var lease=accounts.Capture(); using var store=new MediaStore(api,accounts,lease); var service=new ReceivedMediaService(api,accounts);
        var evidence = new List<object>(); var windows=new List<MediaViewer>();
        // Every viewer is added to windows before it is returned, which lets the outer finally
        // close any that a failing step left open.
        MediaViewer open(){var viewer=new MediaViewer(shell,store,service,lease);windows.Add(viewer);return viewer;}
        try {
            (string Document,string Codec)[] cases={("streaming-h264.mp4","h264"),("streaming-av1.mp4","av1"),("streaming-vp9.webm","vp9")};
            foreach(var (document,codec) in cases){
                // Each case resets the delivered-byte counter and installs a fresh gate created
                // with RunContinuationsAsynchronously, so releasing it does not run the streaming
                // continuations inline. Only H264 holds its body behind the gate, so its playback
                // must begin from a partial response.
                source.Media="chat-media/"+document; streaming.Delivered=0; streaming.Gate=new(TaskCreationOptions.RunContinuationsAsynchronously); streaming.HoldBody=codec=="h264";
                var viewer=open(); viewer.Show();
                try{
                    // Ready alone is not enough: the surface must also show at least three decoded
                    // frames and a colour frame.
                    await Until(()=>viewer.Ready&&Descendants<VideoSurface>(viewer).Any(v=>v.DecodedFrames>=3&&HasColorFrame(v)),"()=>viewer.Ready&&Descendants<VideoSurface>(viewer).Any(v=>v.DecodedFrames>=3&&HasColorFrame(v))");
                    var surface=Enumerable.Single(Descendants<VideoSurface>(viewer)); Assert(viewer.Failure==null&&surface.VideoWidth>0,$"Received {codec} displays visible decoded frames in MediaViewer",checks);
                    // While the body is held, fewer bytes than the full length have been delivered
                    // and the gate is still incomplete, which shows playback began before the
                    // response ended.
                    if(codec=="h264"){Assert(streaming.Delivered<streaming.Length&&!streaming.Gate.Task.IsCompleted,"Received H264 starts before the complete response arrives",checks);Snapshot(viewer,"ui-received-streaming-wide.png");}
                    evidence.Add(new{codec,outcome="PLAYED",decoded=surface.DecodedFrames,width=surface.VideoWidth,height=surface.VideoHeight,partialBytes=streaming.Delivered});
                } finally { viewer.Close(); streaming.HoldBody=false; streaming.Gate.TrySetResult(); }
                await Until(()=>streaming.ActiveStreams==0,"()=>streaming.ActiveStreams==0");
            }
            // FailOpenOnce makes the first stream open fail; the viewer is expected to report this
            // as Unavailable with status 503.
            source.Media="chat-media/streaming-h264.mp4"; streaming.FailOpenOnce=true; var failed=open(); failed.Show();
            try{
                await Until(()=>failed.CanRetry,"()=>failed.CanRetry");
                var originalFailure=failed.Failure; Assert(originalFailure!=null&&originalFailure.Kind==MediaPlaybackFailureKind.Unavailable&&originalFailure.Status==503,"Received HTTP503 retains its real status instead of a codec diagnosis",checks);
                // The 250 ms wait gives any later source error time to arrive; the failure must
                // still carry 503 afterwards.
                await Task.Delay(250);
                Assert(failed.Failure?.Status==503,"Late browser source error cannot replace received HTTP503",checks);
                failed.Width=560; failed.Height=450; failed.UpdateLayout(); var original=DesktopTheme.Current.Choice;
                // Both themes are checked at a compact 560×450 size: the feedback panel must fit
                // inside the window, and its notice must reach a contrast of at least 4.5. The
                // original theme is restored even if an assertion fails.
                try{foreach(var choice in new[]{ThemeChoice.Light,ThemeChoice.Dark}){DesktopTheme.Current.Set(choice);await Task.Delay(100);failed.UpdateLayout();var panel=Enumerable.Single(Descendants<Border>(failed),x=>Equals(x.Tag,"media-viewer-feedback"));var notice=Enumerable.Single(Descendants<TextBlock>(failed),x=>Equals(x.Tag,"media-viewer-notice"));Assert(RenderedContrast(panel,notice)>=4.5&&panel.ActualWidth<failed.ActualWidth,$"Received retry status stays readable and fits compact {choice} theme",checks);Snapshot(failed,$"ui-received-retry-{choice.ToString().ToLowerInvariant()}-compact.png");}}finally{DesktopTheme.Current.Set(original);}
                // Holding the source makes the first retry stop at its message read. A Pause and a
                // second retry issued while that read is pending must not cause another read or
                // autoplay.
                var before=source.Reads; source.Hold=new(TaskCreationOptions.RunContinuationsAsynchronously); var firstRetry=failed.RetryAsync();
                await Until(()=>source.Reads==before+1,"()=>source.Reads==before+1"); failed.Pause(); var secondRetry=failed.RetryAsync(); source.Hold.SetResult(); source.Hold=null; await Task.WhenAll(firstRetry,secondRetry);
                // After the extra 300 ms, exactly one more read and a stopped position under 0.1 s
                // are expected.
                await Until(()=>failed.Ready,"()=>failed.Ready"); await Task.Delay(300); Assert(source.Reads==before+1,"Received Retry refreshes the exact message once despite a double click",checks);Assert(!failed.Playing&&failed.PositionSeconds<0.1,"Pause during pending received authorization survives Retry without autoplay",checks);
            }finally{failed.Close();} await Until(()=>streaming.ActiveStreams==0,"()=>streaming.ActiveStreams==0");

            // The body is held so playback can pass 0.2 s. The test then pauses, notes the
            // position and the surface, and releases the gate with a one-shot body failure.
            streaming.Gate=new(TaskCreationOptions.RunContinuationsAsynchronously); streaming.HoldBody=true; var interrupted=open(); interrupted.Show();
            try{
                await Until(()=>interrupted.Ready&&interrupted.PositionSeconds>.2,"()=>interrupted.Ready&&interrupted.PositionSeconds>.2"); interrupted.Pause(); await Task.Delay(250);
                var before=interrupted.PositionSeconds; var firstSurface=Enumerable.Single(Descendants<VideoSurface>(interrupted)); streaming.FailBodyOnce=true; streaming.Gate.TrySetResult();
                // A Network failure together with a cleared Source on the old surface shows that
                // the first transport was stopped.
                await Until(()=>interrupted.CanRetry,"()=>interrupted.CanRetry"); Assert(interrupted.Failure?.Kind==MediaPlaybackFailureKind.Network&&firstSurface.Source==null,"Received midstream failure stops old transport and exposes Retry",checks);
                streaming.HoldBody=false; await interrupted.RetryAsync(); await Until(()=>interrupted.Ready,"()=>interrupted.Ready"); await Task.Delay(300); var replacement=Enumerable.Single(Descendants<VideoSurface>(interrupted));
                // After the retry, a different VideoSurface instance is expected, still paused and
                // within 0.25 s of the saved position.
                Assert(!ReferenceEquals(firstSurface,replacement)&&!interrupted.Playing&&Math.Abs(interrupted.PositionSeconds-before)<.25,"Received retry preserves paused position on a new fenced player",checks);
            }finally{interrupted.Close(); streaming.HoldBody=false; streaming.FailBodyOnce=false; streaming.Gate.TrySetResult();} await Until(()=>streaming.ActiveStreams==0,"()=>streaming.ActiveStreams==0");

            streaming.OpenStatus=403; var denied=open(); denied.Show();
            try{
                // The open-request count is taken after the 403 is shown, so any request made by
                // the retry would raise it.
                await Until(()=>denied.Failure!=null&&!denied.Loading,"()=>denied.Failure!=null&&!denied.Loading"); var before=streaming.OpenRequests;
                await denied.RetryAsync(); await Task.Delay(200);
                Assert(denied.Failure?.Kind==MediaPlaybackFailureKind.AccessDenied&&denied.Failure.Status==403&&!denied.CanRetry&&streaming.OpenRequests==before,"Received access denial stays terminal without network retries",checks);
            } finally{denied.Close(); streaming.OpenStatus=0;}
            source.Deleted=true;var deleted=open();deleted.Show();try{
                // This count is taken before the load, so reaching NotFound must not open any
                // stream.
                var deletedBefore=streaming.OpenRequests;await Until(()=>deleted.Failure!=null&&!deleted.Loading,"()=>deleted.Failure!=null&&!deleted.Loading");
                Assert(deleted.Failure?.Kind==MediaPlaybackFailureKind.NotFound&&!deleted.CanRetry&&deletedBefore==streaming.OpenRequests,"Deleted received message is rejected before any video download",checks);
            }finally{deleted.Close();source.Deleted=false;}
            // The held source read keeps the viewer waiting on authorization. Closing it at that
            // point and then releasing the hold must not open a stream.
            source.Hold=new(TaskCreationOptions.RunContinuationsAsynchronously); var retiring=open(); var viewerReads=source.Reads; retiring.Show(); await Until(()=>source.Reads>viewerReads,"()=>source.Reads>reads");
            var openBeforeClose=streaming.OpenRequests; retiring.Close(); source.Hold.SetResult(); source.Hold=null; await Task.Delay(300);
            Assert(retiring.Released&&streaming.OpenRequests==openBeforeClose,"Closing received viewer fences a late authorization response before player creation",checks);
            // The HEVC check reuses the same open helper, fixture objects and evidence list.
            await CheckReceivedHevc(shell,open,source,streaming,evidence,checks);
            streaming.Gate=new(TaskCreationOptions.RunContinuationsAsynchronously);
            streaming.HoldBody=true; source.Media="chat-media/streaming-h264.mp4";
            var retired=open(); retired.Show(); await Until(()=>retired.Ready,"()=>retired.Ready");
            // Accepting a new session for the same fixture account retires the lease captured at
            // the start. That must release the viewer and end its held Range stream.
            accounts.Accept(new("10000000-0000-0000-0000-000000000001","+79990000000",new('t',32),new('r',32),DateTimeOffset.UtcNow.ToUnixTimeSeconds()+3600));
            await Until(()=>retired.Released&&streaming.ActiveStreams==0,"()=>retired.Released&&streaming.ActiveStreams==0");
            Assert(!retired.Ready||retired.Released,"Account retirement closes received viewer and cancels Range reads",checks);
        }
        finally{
            // Every fixture switch is reset and any held gate or source read is released, so later
            // checks start from an idle source and stream.
            foreach(var viewer in windows)if(!viewer.Released)viewer.Close(); source.Hold?.TrySetResult();source.Hold=null; source.Active=false;source.Deleted=false;streaming.HoldBody=streaming.FailBodyOnce=streaming.FailOpenOnce=false;streaming.OpenStatus=0;streaming.OverrideBytes=null;streaming.OverrideMime=null;streaming.Gate.TrySetResult();
            // The evidence is written inside finally, so the file exists even when a step threw.
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory,"received-video-evidence.json"),JsonSerializer.Serialize(evidence,new JsonSerializerOptions{WriteIndented=true}));
        }
    }
}
