/*
 * Runs one long offline check of the publication editor against an in-memory test vault and the
 * native media tools, adding each named result to the shared checks list through Assert. It first
 * drives the draft store through save, source import, reload, stale-revision rejection, corruption
 * detection, discard, and cancellation when the account is retired during a vault read or write.
 * It then renders canvases to check pixelation masks, text centering and preview-versus-export
 * agreement. Next it imports a bundled MP4, renders an edited video and compares its first frame
 * with a canvas render of the source frame. Last it checks that native child processes stop
 * promptly, plays the result in a preview window, zeroes rendered bytes, discards the draft and
 * runs further checks.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks
{
    /// <summary>
    /// Steps run strictly in order and share one vault, store, lease and folder, so each step
    /// relies on the drafts, sources and account state that earlier steps left behind.
    /// </summary>
    private static async Task CheckPublicationEditorNative(Shell shell, List<string> checks)
    {
        CheckPublicationWorkingDirectories(checks);
        var vault = new EditorTestVault();
        using var accounts = new Accounts(vault);
        // The store takes a lease captured from the active account, and each later store call is
        // made through that lease.
        accounts.Accept(Session("10000000-0000-0000-0000-000000000001"));
        var lease = accounts.Capture();
        // Artifacts written below (preview PNG, rendered video, cover, frames, transform-error
        // JSON) stay in this folder after the run, and CreateDirectory leaves an existing folder
        // as it is.
        var folder = Path.Combine(AppContext.BaseDirectory, "editor-native-check");
        Directory.CreateDirectory(folder);
        var store = new PublicationEditorStore(vault, accounts, folder);
        var draft = PublicationEditorModel.Create(
            "10000000-0000-0000-0000-000000000001",
            PublicationDestination.Story
           );
        // A null previous revision marks a first save; later saves pass the revision they replace.
        store.Save(lease, draft, null);
        // The asset records the lowercase hex SHA-256 and the byte length of exactly these PNG
        // bytes, so the same asset id with any changed field is a different description of the
        // same content.
        var bytes = PublicationCanvas.Png(EditorPattern(320, 240));
        PublicationEditorAsset asset = new(
            Guid.NewGuid().ToString(),
            PublicationAssetKind.Image,
            Convert.ToHexStringLower(SHA256.HashData(bytes)),
            bytes.Length,
            320,
            240,
            0
           );
        store.PutSource(lease, draft.DraftId, asset, "png", bytes);
        PublicationEditorItem item = new(
            Guid.NewGuid().ToString(),
            asset.Id,
            new(
                0,
                false,
                PublicationFit.Fit,
                1,
                0,
                0,
                0.5625
               ),
            new(PublicationEditorFilter.Vivid, 0.7),
            new(0, 0, false),
            []
           );
        // The with-expression keeps the draft's DraftId, and passing draft as the previous
        // revision makes this an update of that revision.
        var recipe = draft with { Items = [item], Assets = [asset], CurrentItemId = item.Id };
        store.Save(lease, recipe, draft);
        var loaded = store.Load(lease, PublicationDestination.Story);
        // Load looks the draft up by destination rather than by id, and the source is compared
        // byte for byte with the original PNG.
        Assert(
            loaded is { Items.Length: 1 }
            && store
                .ReadSource(lease, recipe.DraftId, asset)
                .Bytes.SequenceEqual(bytes),
            "Editor durable recipe and immutable source survive reload",
            checks
           );
        Assert(
            Throws(() => store.Save(lease, draft with { Caption = null })),
            "Editor store rejects invalid asset metadata before persistence",
            checks
           );
        Assert(
            Throws(
                () =>
                    store.PutSource(lease, draft.DraftId, asset with { Width = 0 }, "png", bytes)
               ),
            "Editor cannot reuse asset identity with changed metadata",
            checks
           );
        // Saving next over recipe makes recipe stale, so both saving recipe as new and discarding
        // recipe must throw, and the later Load must still return next's caption.
        var next = recipe with { Caption = "Новая подпись" };
        store.Save(lease, next, recipe);
        Assert(
            Throws(() => store.Save(lease, recipe, null)),
            "Editor save rejects a stale same-draft revision",
            checks
           );
        Assert(
            Throws(() => store.Discard(lease, recipe))
                   && store.Load(lease, PublicationDestination.Story)?.Caption == next.Caption,
            "Stale discard preserves newer editable draft and source",
            checks
           );

        // Cancel is followed at once by the existence check with no await, so the working file
        // must be deleted by the time Cancel returns.
        using (var cancel = new CancellationTokenSource())
        {
            using var working = await store.OpenWorkingFile(lease, next.DraftId, asset, cancel.Token);
            Assert(File.Exists(working.Path), "Editor creates a scoped temporary decoder input", checks);
            cancel.Cancel();
            Assert(
                !File.Exists(working.Path),
                "Editor cancellation closes and deletes its temporary decoder input",
                checks
               );
        }

        // Single throws unless exactly one vault key has the source prefix; only the PNG source
        // has been stored so far, because the changed-metadata PutSource threw.
        var key = vault.Data.Keys.Single(k => k.StartsWith(
            "publication-editor-source-v1-",
            StringComparison.Ordinal
           ));
        var original = vault.Data[key];
        // Flipping the low bit of the first source byte keeps the JSON valid, so the test expects
        // Load itself to throw, rather than deserialization.
        var protectedSource = JsonSerializer.Deserialize<PublicationEditorSource>(original)!;
        protectedSource.Bytes[0] ^= 1;
        vault.Data[key] = JsonSerializer.Serialize(protectedSource);
        Assert(
            Throws(() => store.Load(lease, PublicationDestination.Story)),
            "Editor detects protected-source byte corruption",
            checks
           );
        // The intact entry is put back so that Discard works on uncorrupted data.
        vault.Data[key] = original;
        store.Discard(lease, next);
        // After discard no vault key may start with the editor prefix, and opening a working
        // directory for the discarded draft id must throw.
        Assert(
            !vault.Data.Keys.Any(k => k.StartsWith("publication-editor-", StringComparison.Ordinal))
           && Throws(() => store.OpenWorkingDirectory(lease, next.DraftId)),
            "Discard removes owned orphan registry and refuses late import resurrection",
            checks
           );
        Assert(
            Throws(() => store.Save(lease, next, null)),
            "Late save cannot resurrect a discarded draft",
            checks
           );
        store.Save(lease, draft, null);
        // The AfterRead hook retires the account once the vault read completes, so Load must throw
        // OperationCanceledException; any other exception escapes this method.
        vault.AfterRead = _ => accounts.CloseActive();
        var cancelled = false;
        try { store.Load(lease, PublicationDestination.Story); }
        catch (OperationCanceledException) { cancelled = true; }
        Assert(cancelled, "Editor rejects a vault read completed after account retirement", checks);

        // CloseActive ended the previous session, so a new session is accepted and a fresh lease
        // captured before the store is used again.
        accounts.Accept(Session("10000000-0000-0000-0000-000000000001"));
        lease = accounts.Capture();
        // Here the account is retired after the vault write instead, so Save must not return
        // normally.
        vault.AfterWrite = _ => accounts.CloseActive();
        cancelled = false;
        try { store.Save(lease, draft, null); }
        catch (OperationCanceledException) { cancelled = true; }
        Assert(
            cancelled,
            "Editor save cannot report success after account retirement during vault write",
            checks
           );

        // The account is restored, then the PNG source and the recipe are stored again for the
        // canvas and video steps.
        accounts.Accept(Session("10000000-0000-0000-0000-000000000001"));
        lease = accounts.Capture();
        store.PutSource(lease, draft.DraftId, asset, "png", bytes);
        store.Save(lease, recipe, draft);

        PublicationOverlay squareMask = new(
            Guid.NewGuid().ToString(),
            PublicationElementKind.Pixelate,
            "",
            null,
            "#FFFFFF",
            .12,
            .5,
            .5,
            1,
            0,
            [new(.5, .5)],
            1
           );
        // The index (160 * 180 + 90) * 4 = 115560 is the first byte of the pixel at row 160,
        // column 90, the center of the 180x320 mask; index 0 is the top-left pixel, which must
        // stay empty.
        var maskImage =
            EditorPixels(PublicationCanvas.PixelateMask(squareMask, 180, 320));
        Assert(
            maskImage[(160 * 180 + 90) * 4] > 245 && maskImage[0] == 0,
            "Pixelation single-point mask has a filled center without even-odd holes",
            checks
           );
        var strokeMask = squareMask with
        {
            Points = [new(.3, .5), new(.7, .5)]
        };
        // On a 180-pixel-wide mask the points at .3 and .7 land on columns 54 and 126, so the
        // probes cover both endpoints, their neighbours 55 and 125, and the midpoint 90.
        var linePixels =
            EditorPixels(PublicationCanvas.PixelateMask(strokeMask, 180, 320));
        Assert(
            new[] { 54, 55, 90, 125, 126 }.All(column => linePixels[(160 * 180 + column) * 4] > 245),
            "Pixelation stroke and round endpoints remain filled at overlaps",
            checks
           );
        PublicationOverlay text = new(
            Guid.NewGuid().ToString(),
            PublicationElementKind.Text,
            "ЦЕНТР\nТЕКСТ",
            null,
            "#FFFFFF",
            .12,
            .5,
            .5,
            1,
            0,
            [],
            1
           );
        var textImage = EditorPixels(
            PublicationCanvas.Overlay(recipe, text, _ => EditorPattern(320, 240), 360, 640)
           );
        // Every x with a fourth byte above 220 is collected over the full 360x640 image, and the
        // midpoint of the leftmost and rightmost hit must lie within 5 pixels of column 180.
        var xs = new List<int>();
        for (var y = 0; y < 640; y++)
        {
            for (var x = 0; x < 360; x++)
            {
                if (textImage[(y * 360 + x) * 4 + 3] > 220) { xs.Add(x); }
            }
        }
        Assert(
            xs.Count > 0
            && Math.Abs((xs.Min() + xs.Max()) / 2.0 - 180) < 5,
            "Multiline text remains centered on the output canvas",
            checks
           );

        // This item changes the crop and filter and carries both the text and the stroke mask, so
        // one render exercises all layers together.
        var filtered = recipe with
        {
            Items =
            [
                item with
                {
                    Crop = new(
                        1,
                        true,
                        PublicationFit.Fit,
                        1,
                        0,
                        0,
                        0.5625
                       ),
                    Filter = new(PublicationEditorFilter.Mono, .8),
                    Elements = [text, strokeMask]
                }
            ]
        };
        var first = PublicationCanvas.Render(
            filtered,
            filtered.Items[0],
            _ => EditorPattern(320, 240),
            360,
            640
           );
        // The render is encoded to JPEG and decoded again under a 2160 limit, and the decoded size
        // must still be 360x640.
        var decoded = PublicationRenderEngine.DecodeImage(PublicationCanvas.Jpeg(first), 2160);
        Assert(
            decoded.PixelWidth == 360
            && decoded.PixelHeight == 640,
            "Photo crop filter text and pixelation export to a real JPEG",
            checks
           );
        File.WriteAllBytes(Path.Combine(folder, "photo-editor-preview.png"), PublicationCanvas.Png(first));

        // Deterministic noise: each channel is a different linear function of x and y taken modulo
        // 256, with alpha fixed at 255, so neighbouring pixels differ and a pixelation grid shows
        // clearly.
        var noise = new byte[320 * 240 * 4];
        for (var y = 0; y < 240; y++)
        {
            for (var x = 0; x < 320; x++)
            {
                var o = (y * 320 + x) * 4;
                noise[o] = (byte)((x * 31 + y * 17) % 256);
                noise[o + 1] = (byte)((x * 7 + y * 13) % 256);
                noise[o + 2] = (byte)((x * 19 + y * 23) % 256);
                noise[o + 3] = 255;
            }
        }
        // The stride of 1280 is 320 pixels times 4 bytes per Bgra32 pixel.
        var noisy = BitmapSource.Create(
            320,
            240,
            96,
            96,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            noise,
            1280
           );
        noisy.Freeze();
        // The stroke runs from .05 to .95 of the width at mid-height, with Size .25, so the mask
        // covers nearly the whole center band.
        var edgeItem = item with
        {
            Crop = new(
                0,
                false,
                PublicationFit.Fit,
                1,
                0,
                0,
                0.5625
               ),
            Elements =
            [
                strokeMask with
                {
                    Size = .25,
                    Points = [new(.05, .5), new(.95, .5)]
                }
            ]
        };
        var preview = recipe with { Items = [edgeItem] };
        // The preview at 360x640 and the export at 1080x1920 differ by exactly a factor of 3 on
        // each axis, which the sampling below depends on.
        var previewBitmap =
            PublicationCanvas.Render(preview, edgeItem, _ => noisy, 360, 640);
        var export = EditorPixels(
            PublicationCanvas.Render(preview, edgeItem, _ => noisy, 1080, 1920)
           );
        var previewPixels = EditorPixels(previewBitmap);
        // Every third pixel in rows 300 to 339 and columns 30 to 329 is compared with the export
        // pixel at (3x+1, 3y+1), the center of its 3x3 block; preview (30, 300) maps to export
        // (91, 901), and the mean absolute difference over three bytes must stay below 12.
        double drift = 0; var samples = 0;
        for (var y=300; y<340; y+=3) for (var x=30; x<330; x+=3)
        { for (var i=0; i<3; i++) drift += Math.Abs(previewPixels[(y*360+x)*4+i]-export[(y*3+1)*1080*4+(x*3+1)*4+i]); samples += 3; }
        Assert(drift/samples < 12, "Pixelation preview and full export retain the same normalized privacy grid", checks);

        // A "--media-tool-root" argument must be followed by a directory; given as the last
        // argument it throws, and without it the tool gets null.
        var commandLine = Environment.GetCommandLineArgs();
        var toolOverride = Array.IndexOf(commandLine, "--media-tool-root");
        if (toolOverride >= 0 && toolOverride + 1 >= commandLine.Length)
            throw new ClientException("The MediaTools override requires a directory.");
        var media = new PublicationMediaTool(toolOverride >= 0 ? commandLine[toolOverride + 1] : null);
        var stderr = new List<string>();
        // Diagnostic messages from the media tool are collected into this list.
        media.Diagnostic = message => stderr.Add(message);
        // The embedded MP4 is copied into memory, written to disk only for inspection, and deleted
        // right after.
        using var resource = typeof(Shell).Assembly.GetManifestResourceStream(
            "CaltaTor.Test.streaming-h264.mp4"
           )!;
        using var stream = new MemoryStream();
        resource.CopyTo(stream);
        var mp4 = stream.ToArray();
        var sourcePath = Path.Combine(folder, "synthetic-source.mp4");
        await File.WriteAllBytesAsync(sourcePath, mp4);
        var info = await media.InspectVideo(sourcePath, lease.Token);
        File.Delete(sourcePath);
        var renamedPlaylist = Path.Combine(folder, "renamed-playlist.mp4");
        // A text playlist saved with an .mp4 name must make InspectVideo throw ClientException;
        // any other exception type escapes the method.
        await File.WriteAllTextAsync(
            renamedPlaylist,
            "#EXTM3U\n#EXTINF:1,\nmissing-local-segment.ts\n"
           );
        var demuxerRejectedRenamedPlaylist = false;
        try
        {
            await media.InspectVideo(renamedPlaylist, lease.Token);
        }
        catch (ClientException) { demuxerRejectedRenamedPlaylist = true; }
        File.Delete(renamedPlaylist);
        Assert(
            demuxerRejectedRenamedPlaylist,
            "MP4 input demuxer rejects a renamed playlist before following segments",
            checks
           );
        // The video asset takes its width, height and duration from the inspection, and its hash
        // and length from the in-memory bytes.
        var sourceAsset = new PublicationEditorAsset(
            Guid.NewGuid().ToString(),
            PublicationAssetKind.Video,
            Convert.ToHexStringLower(SHA256.HashData(mp4)),
            mp4.Length,
            info.Width,
            info.Height,
            info.Duration
           );
        store.PutSource(lease, recipe.DraftId, sourceAsset, "mp4", mp4);
        // The assertion below expects about 1.5 seconds of output, the span between .25 and 1.75.
        var editedVideo = new PublicationEditorItem(
            Guid.NewGuid().ToString(),
            sourceAsset.Id,
            new(
                1,
                true,
                PublicationFit.Fit,
                1,
                0,
                0,
                0.5625
               ),
            new(PublicationEditorFilter.Warm, .7),
            new(.25, 1.75, true),
            [text, strokeMask]
           );
        var privateVideo = recipe with
        {
            Items = [editedVideo],
            Assets = [sourceAsset],
            CurrentItemId = editedVideo.Id
        };
        store.Save(lease, privateVideo, recipe);
        // Single requires the render to produce exactly one result.
        var rendered = await new PublicationRenderEngine(
            store,
            media,
            accounts,
            folder
           ).Render(lease, privateVideo, null, lease.Token);
        var video = rendered.Single();
        Assert(
            video.Duration is { } duration
            && duration > 1.45
            && duration <= 1.55
            && video.Poster?.Length > 100
            && video.Bytes.Length > 1000,
            "Native editor renders trimmed muted H264 plus actual cover bytes",
            checks
           );
        var output = Path.Combine(folder, "rendered-video.mp4");
        await File.WriteAllBytesAsync(output, video.Bytes);
        // The written output is inspected again to check its 1080x1920 size, h264 codec and
        // absence of an audio track.
        var outputInfo = await media.InspectVideo(output, lease.Token);
        Assert(
            outputInfo.Width == 1080
            && outputInfo.Height == 1920
            && !outputInfo.HasAudio
            && outputInfo.VideoCodec == "h264",
            "Rendered editor video has required dimensions codec and no muted audio track",
            checks
           );
        // This decodes every frame into the null muxer; if Run throws, the method stops, so the
        // following Assert(true) is recorded only after a full decode.
        await media.Run(
            false,
            [
            "-nostdin", "-v", "error", "-protocol_whitelist", "file,pipe",
            "-i", output, "-c:v", "rawvideo", "-c:a", "pcm_s16le", "-f", "null", "-"
            ],
            TimeSpan.FromSeconds(30),
            lease.Token
           );
        Assert(true, "Full native decoder accepts every exported frame", checks);
        await File.WriteAllBytesAsync(
            Path.Combine(folder, "rendered-cover.jpg"),
            video.Poster!
           );
        // The source working file is held open across the frame comparison and disposed in the
        // finally block.
        var source = await store.OpenWorkingFile(lease, privateVideo.DraftId, sourceAsset, lease.Token);
        try
        {
        var sourceFramePath = Path.Combine(folder, "source-trim-frame.png");
        var exportFramePath = Path.Combine(folder, "export-first-frame.png");
        // Seeking to 0.25 seconds matches the trim start, and forcing the mov demuxer with data
        // references disabled keeps ffmpeg from opening other files named inside the container.
        await media.Run(
            false,
            [
            "-nostdin", "-v", "error", "-ss", "0.25", "-f", "mov", "-enable_drefs", "0",
            "-use_absolute_path", "0", "-i", source.Path, "-frames:v", "1", "-y", sourceFramePath
            ],
            TimeSpan.FromSeconds(25),
            lease.Token
           );
        await media.Run(
            false,
            [
            "-nostdin", "-v", "error", "-f", "mov", "-enable_drefs", "0",
            "-use_absolute_path", "0", "-i", output, "-frames:v", "1", "-y", exportFramePath
            ],
            TimeSpan.FromSeconds(25),
            lease.Token
           );
        var sourceFrame = PublicationRenderEngine.DecodeImage(
            await File.ReadAllBytesAsync(sourceFramePath),
            2160
           );
        // The expected frame is the photo canvas render of the source frame with the video item's
        // crop, mirror, filter and layers at export size.
        var expected = PublicationCanvas.Render(
            privateVideo,
            editedVideo,
            _ => sourceFrame,
            1080,
            1920
           );
        var actualFrame = await File.ReadAllBytesAsync(exportFramePath);
        var actual = PublicationRenderEngine.DecodeImage(actualFrame, 2160);
        var expectedPixels = EditorPixels(expected);
        var actualPixels = EditorPixels(actual);
        double error = 0;
        var pixels = 0;
        // Every fourth pixel on both axes is sampled, an 8-pixel border is skipped, and each of
        // three channels counts as one sample, so pixels counts channel samples and the mean error
        // must stay below 20.
        for (var y = 8; y < 1920 - 8; y += 4)
        {
            for (var x = 8; x < 1080 - 8; x += 4)
            {
                for (var i = 0; i < 3; i++)
                {
                    error += Math.Abs(
                        expectedPixels[(y * 1080 + x) * 4 + i]
                        - actualPixels[(y * 1080 + x) * 4 + i]
                       );
                    pixels++;
                }
            }
        }
        // The error figures and expected frame are written before the assertion, so they exist
        // whether it passes or fails.
        File.WriteAllText(
            Path.Combine(folder, "transform-error.json"),
            JsonSerializer.Serialize(new { meanAverage = error / pixels, channelSamples = pixels })
           );
        File.WriteAllBytes(
            Path.Combine(folder, "expected-export-frame.png"),
            PublicationCanvas.Png(expected)
           );
        Assert(
            error / pixels < 20,
            "Video export pixels agree with photo preview crop mirror filter layers and privacy mask",
            checks
           );
        }
        finally { source.Dispose(); }

        // With -re the 30-second test source is read at its native rate, so the run can only end
        // early through the 200 ms cancellation, which must take effect within 8 seconds.
        using (var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(200)))
        {
            var stopwatch = Stopwatch.StartNew();
            cancelled = false;
            try
            {
                await media.Run(
                    false,
                    [
                    "-nostdin", "-v", "error", "-re", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25",
                    "-t", "30", "-c:v", "rawvideo", "-c:a", "pcm_s16le", "-f", "null", "-"
                    ],
                    TimeSpan.FromSeconds(40),
                    timeout.Token
                   );
            }
            catch (OperationCanceledException) { cancelled = true; }
            Assert(
                cancelled && stopwatch.Elapsed < TimeSpan.FromSeconds(8),
                "Editor cancellation terminates an active native child promptly",
                checks
               );
        }

        // Raw frames are sent to pipe:1 for 30 seconds, and the assertion expects a
        // ClientException within 8 seconds, naming the output budget as the cause.
        var budgetStopwatch = Stopwatch.StartNew();
        var budgetFailed = false;
        try
        {
            await media.Run(
                false,
                [
                "-nostdin", "-v", "error", "-f", "lavfi", "-i", "testsrc2=size=320x240:rate=25",
                "-t", "30", "-f", "rawvideo", "pipe:1"
                ],
                TimeSpan.FromSeconds(30),
                lease.Token
               );
        }
        catch (ClientException) { budgetFailed = true; }
        Assert(
            budgetFailed && budgetStopwatch.Elapsed < TimeSpan.FromSeconds(8),
            "Native output budget failure cancels sibling readers and process promptly",
            checks
           );

        {
            // The muted player sits in a window owned by the shell, and the finally block closes
            // that window.
            using var player = new VideoSurface()
                { IsMuted = true, Height = 480,Width=270 };
            var previewWindow = new Window
            {
                    Owner = shell, Content = player, Width = 310, Height = 530,
                    Title = "Synthetic editor preview"
                };
            previewWindow.Show();
            try
            {
            var previewFile = await store.OpenPreviewFile(
                lease,
                privateVideo.DraftId,
                video.Bytes,
                lease.Token
               );
            await player.OpenEditorPreview(previewFile, lease.Token, true);
            // Until waits until at least three frames have been decoded.
            await Until(() => player.DecodedFrames >= 3, "()=>player.DecodedFrames>=3");
            // The player's source must be the virtual host with an /editor/ path, and it must be
            // playing.
            Assert(
                player.Source?.Host == "caltator-video.invalid"
                && player.Source.AbsolutePath.StartsWith("/editor/")
                && player.Playing,
                "Edited video preview decodes through a private virtual resource without exposing its file path",
                checks
               );
            // The first delay lets the pause take effect; two position readings 160 ms apart must
            // then differ by less than 50 ms.
            player.Pause();
            await Task.Delay(120);
            var held = player.Position;
            await Task.Delay(160);
            Assert(
                Math.Abs((player.Position - held).TotalMilliseconds) < 50,
                "Edited video preview pause holds its position",
                checks
               );
            Snapshot(previewWindow, "ui-publication-editor-video.png");
            }
            finally { previewWindow.Close(); }
        }

        // Rendered video and poster arrays are cleared in place once the preview and file checks
        // are done.
        foreach (var result in rendered)
        {
            CryptographicOperations.ZeroMemory(result.Bytes);
            if (result.Poster is not null) CryptographicOperations.ZeroMemory(result.Poster);
        }
        // The video draft is discarded before the remaining editor checks run in order.
        store.Discard(lease, privateVideo);
        await CheckPublicationRenderTimelines(media, folder, checks);
        await CheckPublicationHevc(media, folder, checks);
        await CheckPublicationEditorControls(shell, checks);
    }
}
