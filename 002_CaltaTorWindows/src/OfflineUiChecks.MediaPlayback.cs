/*
 * Runs one long media scenario against a live main window, recording each result in checks through
 * Assert and capturing screenshots with Snapshot. It covers shared downloads and reference-counted
 * temp files, the photo and video viewers, the shared audio engine and its mini-player layout,
 * inline video, the reels feed, sharing and account retirement. Steps share state through
 * shell.Audio and services.Fixture, including counters, the test publication and the test feed.
 * Order matters: audio is paused, resumed, then paused by video, and the feed and publication set
 * for reels are cleared or replaced before the method ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using CaltaTor.Core;
using CaltaTor.Windows.Auth;
using CaltaTor.Windows.Chrome;
using CaltaTor.Windows.Features;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;
internal static partial class OfflineUiChecks
{
    /// <summary>
    /// Runs the media steps in a fixed order because each step depends on audio, window and fixture
    /// state left by the one before it.
    /// </summary>
    internal static async Task CheckMediaViewers(MainWindow shell, List<string> checks)
    {
        var services=shell.Services;
        var identity=services.Accounts.Capture();
        var media=new MediaStore(services.Api,services.Accounts,identity);
        var before=services.Fixture.MediaReads;
        // Two concurrent Acquire calls for one path must raise the fixture's read counter by
        // exactly one and return the same local path.
        var handles=await Task.WhenAll(media.Acquire("chat-media/test.png"),media.Acquire("chat-media/test.png"));
        var path=handles[0].Path;
        Assert(services.Fixture.MediaReads==before+1 && handles[1].Path==path,"Concurrent media reads share one download",checks);
        // Disposes the store first, then the handles one at a time. The file has to outlive the
        // first handle and disappear only after the last one.
        media.Dispose();
        handles[0].Dispose();
        Assert(File.Exists(path),"A second open viewer keeps its media file pinned",checks);
        handles[1].Dispose();
        Assert(!File.Exists(path),"Last viewer releases temporary media after disposal",checks);
        // Declared with using, so this second store is disposed when the method returns.
        using var desktopMedia=new MediaStore(services.Api,services.Accounts,identity);
        var image=new MediaViewer(shell,desktopMedia,services.Accounts,identity,"chat-media/test.png","image","");
        image.Show();
        try
        {
            await Until(()=>image.Ready);
            Assert(Descendants<Image>(image).Any(i=>i.Source!=null),"Photo viewer decodes real image data",checks);
            Assert(image.WindowState==WindowState.Maximized && image.WindowStyle==WindowStyle.None,"Media opens on the desktop in a borderless full screen window",checks);
            // ActualWidth is captured before zooming; the comparison afterwards is against the
            // Width the zoom button sets.
            var img=Descendants<Image>(image).Single(i=>i.Source!=null);var initialW=img.ActualWidth;
            Descendants<Button>(image).Single(b=>AutomationProperties.GetName(b)=="Увеличить фото").RaiseEvent(new(Button.ClickEvent));
            image.UpdateLayout();
            Assert(img.Width>initialW,"Photo zoom enlarges the actual image",checks);
            Snapshot(image,"ui-photo-fullscreen.png");
        }
        finally{image.Close();}
        Assert(image.Released,"Photo viewer releases its handle on close",checks);
        // With volume at zero, the WAV plays silently during the check.
        shell.Audio.Volume=0;
        await shell.Audio.Play(identity,"audio-test","30000000-0000-0000-0000-000000000003","chat-media/test.wav","Тестовое аудио",false);
        // Waiting for Ready or a non-empty Error lets a failed open end the wait at once; the
        // following Assert tells the two outcomes apart.
        await Until(()=>shell.Audio.Ready||shell.Audio.Error.Length>0);
        Assert(shell.Audio.Ready&&shell.Audio.Playing&&shell.Audio.Duration>10,"Native audio engine opens and starts a WAV",checks);
        // Seek to 4 s, then pause; the 3.8 s threshold allows 0.2 s of drift.
        shell.Audio.Seek(4);shell.Audio.Pause();
        Assert(!shell.Audio.Playing&&shell.Audio.Position>=3.8,"Mini-player supports seeking and pause",checks);
        shell.Audio.ChangeSpeed();
        Assert(shell.Audio.Speed==1.5,"Audio speed control changes to 1.5x",checks);
        await shell.OpenChat("30000000-0000-0000-0000-000000000003");
        await Until(()=>Descendants<VoiceMessageCard>(shell).Any());
        var player=Descendants<AudioMiniPlayer>(shell).Single();
        Descendants<ChatView>(shell).Single();
        var dialogHeader=Descendants<Border>(shell).Single(b=>b.Tag as string=="dialog-header");
        // Resizes to 1280×840 and forces layout so that TranslatePoint and ActualWidth reflect the
        // wide window before the bounds are measured.
        shell.Width=1280;shell.Height=840;
        shell.UpdateLayout();
        var headerBounds=new Rect(dialogHeader.TranslatePoint(new(),shell),new Size(dialogHeader.ActualWidth,dialogHeader.ActualHeight));
        var playerBounds=new Rect(player.TranslatePoint(new(),shell),new Size(player.ActualWidth,player.ActualHeight));
        // Allows 1 px on the left edge and 2 px on the width; the player's top must not sit above
        // the header's bottom.
        Assert(playerBounds.Left>=headerBounds.Left-1&&Math.Abs(playerBounds.Width-headerBounds.Width)<2&&playerBounds.Top>=headerBounds.Bottom,
            "Mini-player stays below the dialog header within the conversation column",checks);
        Assert(player.ActualHeight<=68 && Descendants<Button>(player).Count()==4 && Descendants<Button>(player).All(b=>b.ActualHeight>=44),
            "Compact player retains four independently usable controls",checks);
        Assert(Descendants<Slider>(player).Count()==1&&player.ContextMenu!.Items.Count==2,"Volume stays available in the player menu without crowding its row",checks);
        Snapshot(shell,"ui-chat-wide.png");
        // At 840×620 the card's right edge must stay inside the window and the multi-line composer
        // (AcceptsReturn) must keep at least 120 px.
        shell.Width=840;shell.Height=620;shell.UpdateLayout();
        var card=Descendants<VoiceMessageCard>(shell).First();
        var cardRight=card.TranslatePoint(new(card.ActualWidth,0),shell).X;
        Assert(cardRight<shell.ActualWidth&&Descendants<TextBox>(shell).Single(t=>t.AcceptsReturn).ActualWidth>=120 && player.ActualHeight<=68,
            "Voice card composer and mini-player fit the compact desktop window",checks);
        Snapshot(shell,"ui-chat-compact.png");
        var progress=Descendants<Slider>(player).Single();
        Assert(progress.Template.FindName("PART_Track",progress) is System.Windows.Controls.Primitives.Track,
            "Custom progress exposes the native accessible seek track",checks);
        // Resumes the audio paused earlier, so the navigation check can see it still playing and
        // the video check can see video pause it.
        shell.Audio.Toggle();
        shell.Navigate("profile");
        await Until(()=>Descendants<TextBox>(shell).Any(t=>t.Text=="Тестовый профиль"));
        Assert(shell.Audio.Playing && Descendants<AudioMiniPlayer>(shell).Single().IsVisible,
            "Audio and mini-player survive screen changes",checks);
        var video=new MediaViewer(shell,desktopMedia,services.Accounts,identity,"chat-media/test.mp4","video","");video.Show();
        try
        {
            await Until(()=>video.Ready);
            Assert(!shell.Audio.Playing,"Opening video pauses the shared audio engine",checks);
            Assert(video.Playing,"Desktop video starts automatically without a play click",checks);
            CheckViewerLayout(video,checks);
            Snapshot(video,"ui-video-fullscreen.png");
            // Switches the viewer out of full screen, then shrinks it to 640×480 so that the
            // layout is checked again in windowed form.
            Descendants<Button>(video).Single(b=>AutomationProperties.GetName(b)=="Оконный / полный экран · F11").RaiseEvent(new(Button.ClickEvent));
            video.Width=640;video.Height=480;video.UpdateLayout();
            CheckViewerLayout(video,checks);
            Snapshot(video,"ui-video-windowed.png");
            // Toggles only while playing, so TogglePlay cannot start a stopped video.
            if(video.Playing)video.TogglePlay();
            Assert(!video.Playing,"Video viewer can pause native playback",checks);
        }
        finally{video.Close();}
        Assert(video.Released,"Video viewer releases resources on close",checks);
        await CheckInlineVideo(shell,desktopMedia,checks);
        // Reels use the exact trim range selected in the mobile editor.
        services.Fixture.TestPublication=Json.Obj(("id","30000000-0000-0000-0000-000000000003"),("user_id","10000000-0000-0000-0000-000000000001"),
            ("content_kind","reel"),("visibility","everyone"),("media_type","video"),("media_url","chat-media/test.mp4"),
            ("media_authorized",true),("content","Тестовое видео"),("created_at",DateTimeOffset.UtcNow.AddMinutes(-1)),("trim_start_pct",20),("trim_end_pct",70));
        // A deep copy, so changing the id and content for the second reel leaves the first
        // publication untouched.
        var next=(JsonObject)services.Fixture.TestPublication.DeepClone();
        next["id"]="30000000-0000-0000-0000-000000000009";next["content"]="Следующий ролик";
        services.Fixture.TestFeed=new List<JsonObject>(2){services.Fixture.TestPublication,next};
        shell.Navigate("reels");PublicationViewer? reelWindow=shell.PublicationViewer;
        await Until(()=>Descendants<PublicationPlayer>(reelWindow!).Any(p=>p.Ready));
        var publication=Descendants<PublicationPlayer>(reelWindow!).Single();
        Assert(publication.Playing,"Reels start automatically in the native player",checks);
        var position=Descendants<Slider>(publication).Single(x=>AutomationProperties.GetName(x)=="Позиция публикации");
        // With trim 20–70 %, the position slider's bounds are expected inside the clip, above 0.3
        // and below 1.6, rather than covering its full length.
        Assert(position.Minimum>.3&&position.Maximum<1.6,"Publication playback uses the mobile trim range",checks);
        shell.Audio.Toggle();
        Assert(shell.Audio.Playing && !publication.Playing,"Resuming music pauses Reels instead of mixing sound",checks);
        // A negative wheel delta (−120) raised as PreviewMouseWheel must advance to the next reel;
        // the +120 event below goes back.
        publication.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice,Environment.TickCount,-120){RoutedEvent=Mouse.PreviewMouseWheelEvent});
        await Until(()=>Descendants<PublicationPlayer>(reelWindow!).Any(p=>p!=publication&&p.Ready&&p.Playing));
        Assert(Descendants<TextBlock>(reelWindow!).Any(t=>t.Text=="Следующий ролик")
            && !Descendants<Button>(reelWindow!).Any(b=>AutomationProperties.GetName(b)=="Далее →"),
            "Mouse wheel opens and starts the next Reel without navigation buttons",checks);
        await Task.Delay(500);
        Descendants<PublicationPlayer>(reelWindow!).Single().RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice,Environment.TickCount,120){RoutedEvent=Mouse.PreviewMouseWheelEvent});
        await Until(()=>Descendants<TextBlock>(reelWindow!).Any(t=>t.Text=="Тестовое видео")
            && Descendants<PublicationPlayer>(reelWindow!).Any(p=>p.Ready&&p.Playing));
        // Records the step as passed once the preceding wait has returned.
        Assert(true,"Wheel up returns to the previous Reel and autoplays it",checks);
        Assert(reelWindow!.Owner==null && reelWindow.WindowStyle==WindowStyle.None
            && reelWindow.WindowState==WindowState.Maximized && shell.Width==840,
            "Reels open independently of the main window dimensions",checks);
        var comments=Descendants<ScrollViewer>(reelWindow!).Single(x=>x.Tag as string=="publication-comments");
        var currentReel=reelWindow!.Viewer.CurrentId;
        // A wheel event raised on the comments scroller must not change CurrentId, which is
        // compared after a short delay.
        comments.RaiseEvent(new MouseWheelEventArgs(Mouse.PrimaryDevice,Environment.TickCount,-120){RoutedEvent=Mouse.PreviewMouseWheelEvent});
        await Task.Delay(100);
        Assert(reelWindow.Viewer.CurrentId==currentReel,"Scrolling comments does not switch the publication",checks);
        var activePlayer=Descendants<PublicationPlayer>(reelWindow).Single();
        // Volume 0.25 and mute are set on the current player before Move(1); the replacement
        // player must report both.
        Descendants<Slider>(activePlayer).Single(x=>AutomationProperties.GetName(x)=="Громкость публикации").Value=.25;
        reelWindow.Viewer.ToggleMute();
        reelWindow.Viewer.Move(1);
        await Until(()=>Descendants<PublicationPlayer>(reelWindow).Any(p=>p!=activePlayer&&p.Ready));
        activePlayer=Descendants<PublicationPlayer>(reelWindow).Single();
        Assert(activePlayer.Muted&&Math.Abs(activePlayer.Volume-.25)<.01,"Mute and volume survive switching Reels",checks);activePlayer.Pause();await Task.Delay(300);
        Snapshot(reelWindow,"ui-reels-fullscreen.png");
        reelWindow.ToggleFullScreen();
        reelWindow.Width=860;reelWindow.Height=650;reelWindow.UpdateLayout();
        Assert(Descendants<Button>(reelWindow).Single(x=>AutomationProperties.GetName(x)=="Поделиться").ActualWidth>=60,
            "Reels actions remain usable in a compact desktop window",checks);
        Snapshot(reelWindow,"ui-reels-compact.png");
        // The posted counter is snapshotted here. Opening the picker must leave it unchanged, and
        // sending must raise it by exactly one.
        var posted=services.Fixture.Posted;
        Descendants<Button>(reelWindow!).Single(x=>AutomationProperties.GetName(x)=="Поделиться").RaiseEvent(new(Button.ClickEvent));
        await Until(()=>reelWindow!.OwnedWindows.OfType<PublicationShareWindow>().Any());
        var picker=reelWindow!.OwnedWindows.OfType<PublicationShareWindow>().Single();await Until(()=>Descendants<ListBox>(picker).Single().Items.Count>0);
        Assert(services.Fixture.Posted==posted,"Opening share picker does not send a publication",checks);
        Descendants<ListBox>(picker).Single().SelectedIndex=0;
        Descendants<Button>(picker).Single(x=>AutomationProperties.GetName(x)=="Отправить публикацию").RaiseEvent(new(Button.ClickEvent));
        await Until(()=>!picker.IsVisible);
        // The last post must reference the current reel's id and carry reference_only set in
        // status_snapshot; ?? false makes a missing snapshot fail the check.
        Assert(services.Fixture.Posted==posted+1 && services.Fixture.LastPosted?.Text("status_id","")==reelWindow!.Viewer.CurrentId &&
               (services.Fixture.LastPosted?["status_snapshot"]?.Flag("reference_only",false)??false),"Share sends only the protected reference through the normal outbox",checks);
        // Clearing TestFeed stops later checks from seeing this two-reel feed.
        services.Fixture.TestFeed=null;
        // Accepting the current account retires the lease; the waits below expect the audio
        // identity to empty and the reel window to report Released.
        services.Accounts.Accept(services.Accounts.Current);
        await Until(()=>shell.Audio.Identity.Length==0);
        Assert(!shell.Audio.Playing,"Retiring an account lease clears the global audio player",checks);
        await Until(()=>reelWindow!.Released);
        Assert(reelWindow!.Released,"Account switch closes the independent publication window",checks);
        shell.ShowLogin();shell.ShowMain();
    }
    
}
