/*
 * Drives the chat album UI against offline fixtures and records each outcome in the shared checks
 * list. CheckChatAlbums first runs CheckAlbumPosterLifetime. It then opens a seven-item album and
 * a partly loaded hundred-item album, checking preview counts, read acknowledgements, occlusion,
 * theming, the selection window and the gallery viewer. Both methods change shared fixture state,
 * such as history rows, streaming gates and the theme, and put it back in finally blocks so later
 * checks start from the prior state. Rendering and decoding finish asynchronously on the
 * dispatcher, so layout steps are followed by delays or Until waits before anything is inspected.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks {
    /// <summary>
    /// History rows, the history enabled flag and the theme are captured before they are changed,
    /// so the finally block can restore them. A unique folder under the system temp path receives
    /// the gallery save and is emptied and removed at the end.
    /// </summary>
    private static async Task CheckChatAlbums(Shell shell, List<string> checks) {
        var fixture=shell.Services.Fixture; var source=fixture.Albums;
        var previousRows=fixture.History.Rows;
        var previousEnabled=fixture.History.Enabled;
        var previousTheme=DesktopTheme.Current.Choice;
        string folder=Path.Combine(Path.GetTempPath(),"zallefen-album-ui-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try {
            // The poster-lifetime check runs first, in its own owned window, before any chat is
            // opened here.
            await CheckAlbumPosterLifetime(shell, checks);
            // Every later Descendants search in this section walks the returned ChatView. The
            // resize, the 250 ms delay and UpdateLayout let the tiles measure before they are
            // counted.
            ChatView chat=await Open(7,true);
            shell.Width=840; shell.Height=760; await Task.Delay(250); shell.UpdateLayout();

            // Only previews with a non-empty Uid count as album tiles. The overflow label is total
            // minus the four fully shown tiles: 7 − 4 = 3, so the fifth tile stands for children
            // 5, 6 and 7.
            var tiles=Descendants<MediaPreview>(chat).Where(p=>p.Uid.Length>0).ToArray();
            Assert(tiles.Length==5 && Descendants<TextBlock>(chat).Any(t=>t.Text=="+3"),
                "Seven-item album mounts five previews and the fifth exposes three remaining items",checks);
            Assert(Descendants<TextBlock>(chat).Any(t=>t.Text=="Загружено 7 · 15:00" || t.Text.StartsWith("Загружено 7 ·")) &&
                   Descendants<TextBlock>(chat).Any(t=>t.Text=="Ибрагим"),
                "Album header uses real loaded count and resolved sender identity",checks);
            // The cap of two VideoSurface elements is the same two-decoder bound that
            // CheckAlbumPosterLifetime enforces while thumbnails stall.
            Assert(tiles.All(p=>!p.AutoPlaying) && Descendants<VideoSurface>(chat).Count()<=2,
                "Album thumbnails do not autoplay and temporary still-frame decoders stay bounded",checks);
            // Real Media Foundation paints after its temporary player releases. This waits for both
            // actual video children to retain a still frame, rather than simulating a pixel capture.
            await Until(()=>tiles.Where(p=>Equals(p.Tag,"video-preview")).All(p=>
                p.StillFrame is {} bitmap && HasColorBitmap(bitmap) && !Descendants<VideoSurface>(p).Any()),
                "()=>tiles.Where(p=>Equals(p.Tag,\"video-preview\")).All(p=>p.StillFrame is {} bitmap&&HasColorBitmap(bitmap)&&!Descendants<Platform.VideoSurface>(p).Any())");
            // Assert(true) records the check once the Until above has returned; the proof lies in
            // that wait.
            Assert(true,"Mixed album video previews contain real captured colored frames and release their decoders",checks);
            // Reads must be non-empty first; otherwise the absence check that follows would pass
            // trivially.
            await Until(()=>source.Reads.Count>0, "()=>source.Reads.Count>0");
            // These are the children folded behind the +3 tile. None may appear in any
            // acknowledged read batch, and the watermark may move neither to them nor to the later
            // text message 200.
            string[] overflow=[ChatAlbumUiFixture.Id(5),ChatAlbumUiFixture.Id(6),ChatAlbumUiFixture.Id(7)];
            Assert(!source.Reads.SelectMany(x=>x).Intersect(overflow).Any(),"Overflow tiles never acknowledge hidden children",checks);
            Assert(!source.Watermarks.Any(id=>overflow.Contains(id) || id==ChatAlbumUiFixture.Id(200)),"Visible later text cannot advance legacy watermark past unread album children",checks);

            // A visible prefix is insufficient. Keep the whole album covered by an overlay, then separately by shell chrome.
            var first=tiles[0];
            // The loop walks up the visual tree from the first tile to the ScrollViewer that holds
            // it, and the cast relies on the tile living inside one.
            ScrollViewer scroll; DependencyObject node=first;
            while(node is not ScrollViewer) node=VisualTreeHelper.GetParent(node);
            scroll=(ScrollViewer)node;
            var readable=chat.ReadableViewport;
            var originalTransform=first.RenderTransform;
            // These are the tile's bounds in scroll coordinates before any move. They are used to
            // work out the translate that puts the tile's top at each target.
            var tileInScroll=first.TransformToAncestor(scroll).TransformBounds(new Rect(first.RenderSize));
            // The finally block restores the original transform even when the occlusion fixture
            // throws, so the theme snapshots and size checks see the tile in place.
            try{
                // There are two placements. In the first, the tile's top goes to readable.Top −
                // 10, so its upper 10 units sit under the floating header. In the second, the top
                // goes to readable.Bottom − height + 10, so its lower 10 units sit under the
                // composer. Example: with readable.Top 60 and tileInScroll.Top 300, the translate
                // is 50 − 300 = −250.
                foreach(var cover in new[]{(readable.Top-10,"floating header and audio"),(readable.Bottom-first.ActualHeight+10,"composer")}) {
                    first.RenderTransform=new TranslateTransform(0,cover.Item1-tileInScroll.Top); first.UpdateLayout();
                    var movedBounds=first.TransformToAncestor(scroll).TransformBounds(new Rect(first.RenderSize));
                    // The fixture is rejected unless the moved tile is still wholly inside the
                    // scroll viewport while IsFullyVisibleForRead reports false. This separates
                    // occlusion by chrome from plain scrolling out of view.
                    if(movedBounds.Top<0 || movedBounds.Bottom>scroll.ViewportHeight || chat.IsFullyVisibleForRead(first))
                        throw new InvalidOperationException($"Occlusion fixture {cover.Item2}: tile={movedBounds}, readable={readable}, viewport={scroll.ViewportHeight}, current={chat.ReadableViewport}, eligible={chat.IsFullyVisibleForRead(first)}");
                    Assert(true,$"Album tile covered by {cover.Item2} stays unread despite fitting inside the scroll viewport",checks);
                }
            } finally { first.RenderTransform=originalTransform; }

            // Each theme is set in turn and snapshotted. The outer finally restores previousTheme.
            foreach (ThemeChoice theme in new[]{ThemeChoice.Light,ThemeChoice.Dark}) {
                DesktopTheme.Current.Set(theme); await Task.Delay(100); shell.UpdateLayout();
                Snapshot(shell,$"ui-album-seven-{theme.ToString().ToLowerInvariant()}.png");
            }
            Assert(tiles.All(p=>p.ActualWidth>60 && p.ActualHeight>60),"Compact album tiles retain usable hit targets in both themes",checks);
            // Single throws unless exactly one button carries this accessible name.
            var all=Descendants<Button>(chat).Single(b=>AutomationProperties.GetName(b)=="Все вложения · 7"); Open(all);
            await Until(()=>Application.Current.Windows.OfType<Window>().Any(w=>w.Title=="Вложения альбома — CaltaTor"), "()=>Application.Current.Windows.OfType<Window>().Any(w=>w.Title==\"Вложения альбома — CaltaTor\")");
            Window album=Application.Current.Windows.OfType<Window>().Single(w=>w.Title=="Вложения альбома — CaltaTor");
            // Checking the seventh box selects one child. The window must report one of seven and
            // still list the seventh caption, although that child is collapsed on the card.
            var checkboxes=Descendants<CheckBox>(album).ToArray(); checkboxes[6].IsChecked=true;
            Assert(checkboxes.Length==7 && Descendants<TextBlock>(album).Any(t=>t.Text=="Выбрано 1 из 7 загруженных") && Descendants<TextBlock>(album).Any(t=>t.Text=="Подпись к вложению 7"),"Child selection retains partial state and every collapsed caption",checks);
            // The album window is closed before the viewer phase, so only gallery viewers are open
            // when the one-window count is checked.
            Snapshot(album,"ui-album-selection.png"); album.Close();

            // Tiles are queried again rather than reusing the earlier array. tiles[4] is the +3
            // overflow tile, which must open child 5 exactly.
            tiles=Descendants<MediaPreview>(chat).Where(p=>p.Uid.Length>0).ToArray(); Open(tiles[4]);
            await Until(()=>Viewer()!=null, "()=>Viewer()!=null"); var viewer=Viewer()!; await Until(()=>viewer.Ready, "()=>viewer.Ready");
            Assert(viewer.Uid==ChatAlbumUiFixture.Id(5) && Descendants<TextBlock>(viewer).Any(t=>t.Text=="5 / 7 загруженных"),"Overflow opens its exact fifth child rather than a default album item",checks);
            Snapshot(viewer,"ui-album-viewer-child5.png");
            // The save goes into the temp folder. The bytes must equal the fixture PNG, and the
            // source must have logged a selected read for child 5.
            string target=Path.Combine(folder,"selected.png"); await viewer.SaveToAsync(target);
            Assert(File.ReadAllBytes(target).SequenceEqual(OfflineFixture.Media("png")) && source.SelectedReads.Contains(ChatAlbumUiFixture.Id(5)),"Gallery save uses actual selected child with renewed source authorization",checks);
            // Click is raised directly on the next button rather than simulating mouse input.
            Descendants<Button>(viewer).Single(b=>AutomationProperties.GetName(b)=="Следующее вложение").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(()=>Viewer()?.Uid==ChatAlbumUiFixture.Id(6), "()=>Viewer()?.Uid==ChatAlbumUiFixture.Id(6)");
            viewer=Viewer()!; await Until(()=>viewer.Ready, "()=>viewer.Ready");
            Assert(Application.Current.Windows.OfType<MediaViewer>().Count(w=>w.IsVisible)==1 && source.SelectedReads.Contains(ChatAlbumUiFixture.Id(6)),"Next validates exact child and retains only one active gallery window",checks);
            viewer.Close();
            // This is the group conversation descriptor that FocusMessage needs to jump to child
            // 7.
            var conversation=new Conversation("30000000-0000-0000-0000-000000000003","Работа · группа","group","","",Json.Obj([("id","30000000-0000-0000-0000-000000000003"),("type","group")]));
            chat.FocusMessage(conversation,ChatAlbumUiFixture.Id(7));
            await Until(()=>Viewer()?.Uid==ChatAlbumUiFixture.Id(7), "()=>Viewer()?.Uid==ChatAlbumUiFixture.Id(7)"); viewer=Viewer()!;
            await Until(()=>viewer.Ready, "()=>viewer.Ready");
            Assert(source.SelectedReads.Contains(ChatAlbumUiFixture.Id(7)),"Search jump reveals exact collapsed child through gallery",checks);
            // Child 7's fixture row gets deleted_at in ISO 8601 round-trip form. The open viewer
            // must then close by itself, which the Until waits for.
            source.Rows.Single(r=>Json.Text(r,"id","")==ChatAlbumUiFixture.Id(7))["deleted_at"]=DateTimeOffset.UtcNow.ToString("O");
            await Until(()=>Viewer()==null, "()=>Viewer()==null");
            Assert(true,"Deleting currently viewed child closes its periodically revalidated viewer",checks);

            // The second scenario is a hundred-child album whose history is only partly loaded.
            // The header must show the 49 actually loaded, and no watermark may be written while
            // the album is unresolved.
            chat=await Open(100,false); await Task.Delay(200);
            tiles=Descendants<MediaPreview>(chat).Where(p=>p.Uid.Length>0).ToArray();
            Assert(tiles.Length<=5 && Descendants<TextBlock>(chat).Any(t=>t.Text.StartsWith("Загружено 49 ·")),"Partial history shows only its real loaded count and bounded preview elements",checks);
            Assert(!source.Watermarks.Any(),"Unresolved oldest-page album holds legacy cursor even when later text is visible",checks);
            // Opening the first tile must resolve all 100 children in the viewer while the card
            // keeps only five previews.
            Open(tiles[0]); await Until(()=>Viewer()!=null, "()=>Viewer()!=null"); viewer=Viewer()!; await Until(()=>viewer.Ready, "()=>viewer.Ready");
            Assert(Descendants<TextBlock>(viewer).Any(t=>t.Text.EndsWith("/ 100 загруженных")) && Descendants<MediaPreview>(chat).Count(p=>p.Uid.Length>0)==5,"Opening a partial album resolves all 100 authorized children with only five card previews",checks);
            viewer.Close();
            // The shell is widened before the last snapshot and the overflow label check: 100 − 4
            // fully shown tiles gives +96.
            shell.Width=1280; shell.Height=840; shell.UpdateLayout();
            Snapshot(shell,"ui-album-hundred-wide.png");
            Assert(Descendants<TextBlock>(chat).Any(t=>t.Text=="+96"),"One hundred media use +96 overflow including the fifth represented item",checks);
        } finally {
            // Every visible window other than the shell is closed. The list is copied to an array
            // first, because closing a window changes Application.Windows.
            foreach(Window w in Application.Current.Windows.OfType<Window>().Where(w=>w!=shell && w.IsVisible).ToArray()) w.Close();
            // The album source is switched off and the history fixture state captured at the start
            // is restored.
            source.Active=false; fixture.History.Rows=previousRows; fixture.History.Enabled=previousEnabled;
            DesktopTheme.Current.Set(previousTheme);
            // Files are deleted before the folder because a non-recursive Directory.Delete needs
            // it empty. ShowLogin and then ShowMain return the shell to a fresh main view for the
            // next check.
            foreach(string file in Directory.GetFiles(folder)) File.Delete(file); Directory.Delete(folder); shell.ShowLogin(); shell.ShowMain();
        }
    }

    /// <summary>
    /// Six previews of one streaming video go into a 3×2 grid while the stream is held before its
    /// first byte, and for ten seconds the VideoSurface decoders are sampled. At most two may exist
    /// at once, no byte may be delivered, no still frame may appear, and new surfaces must replace
    /// the first two. Closing the window must then end every stream and surface.
    /// </summary>
    private static async Task CheckAlbumPosterLifetime(Shell shell, List<string> checks) {
        VideoStreamingUiFixture streaming=shell.Services.Fixture.Streaming;
        Lease lease=shell.Services.Accounts.Capture();
        // The store is shared by all six previews and disposed by using when the method exits.
        using var store=new MediaStore(shell.Services.Api,shell.Services.Accounts,lease);
        var grid=new UniformGrid{Columns=3,Rows=2};
        // Six previews of the same video exceed the two decoder slots, so at least four must wait
        // their turn.
        var previews=Enumerable.Range(0,6).Select(_=>new MediaPreview(store,"chat-media/streaming-h264.mp4",true, "", ()=>{},false,false,150)).ToArray();
        foreach(var preview in previews) grid.Children.Add(preview);
        Window window=new(){Owner=shell,Title="Проверка отмены превью",Content=grid,Width=900,Height=400};
        // A fresh gate plus HoldBeforeFirstByte stalls every stream before any data arrives.
        // Delivered is reset to 0, so any byte counted later fails the check.
        streaming.Gate=new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        streaming.HoldBeforeFirstByte=true; streaming.Delivered=0;
        try {
            window.Show(); window.Activate();
            await Until(()=>Descendants<VideoSurface>(window).Count()==2 && streaming.ActiveStreams>0,"()=>Descendants<Platform.VideoSurface>(window).Count()==2&&streaming.ActiveStreams>0");
            // The first two surfaces are remembered. At the end none of them may still be present,
            // which shows the stalled players were disposed rather than kept.
            var firstSurfaces=Descendants<VideoSurface>(window).ToHashSet();
            var everSeen=new HashSet<VideoSurface>(firstSurfaces); int max=0;
            // The sampling window is ten seconds in 25 ms steps. It tracks the peak surface count
            // and every surface ever seen.
            DateTime until=DateTime.UtcNow.AddSeconds(10);
            while(DateTime.UtcNow<until) {
                var current=Descendants<VideoSurface>(window).ToArray(); max=Math.Max(max,current.Length);
                everSeen.UnionWith(current); await Task.Delay(25);
            }
            Assert(max<=2 && streaming.Delivered==0 && previews.All(p=>p.StillFrame==null),
                "Six stalled thumbnails retain at most two decoders without inventing a frame",checks);
            // More than two distinct surfaces across the window means freed slots were taken by
            // new players.
            Assert(everSeen.Count>2 && !Descendants<VideoSurface>(window).Intersect(firstSurfaces).Any(),
                "Poster deadline disposes the exact stalled players before another slot starts",checks);
            // Closing the window unloads every preview, whether it was queued or active.
            window.Close();
            await Until(()=>streaming.ActiveStreams==0 && !previews.Any(p=>Descendants<VideoSurface>(p).Any()),
                "()=>streaming.ActiveStreams==0&&!previews.Any(p=>Descendants<Platform.VideoSurface>(p).Any())");
            Assert(true,"Unloading queued and active thumbnails cancels transport and releases every temporary player",checks);
        } finally {
            if (window.IsVisible) window.Close();
            // The gate is released in finally so any stream still waiting on it can finish,
            // whatever failed above.
            streaming.HoldBeforeFirstByte=false; streaming.Gate.TrySetResult(); shell.Activate();
        }
    }
}
