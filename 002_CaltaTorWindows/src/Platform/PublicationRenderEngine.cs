/*
 * Turns an editor recipe into publishable media: each photo item is rendered to JPEG by the
 * canvas, and each video item is cut into segments that are encoded one at a time by an external
 * media tool, using a filter graph built here, then verified and paired with a poster frame.
 * DecodeImage checks and normalizes image input, and it also decodes the photos referenced during
 * rendering. Render snapshots and validates the recipe, checks the lease before and after, shares
 * a per-call photo cache with Video, and zeroes produced buffers on failure.
 * PublicationWorkingDirectory gives each instance its own session directory, marked by an
 * exclusively held file, and removes it on Dispose; when a new instance is created it also removes
 * abandoned sessions.
 */
using CaltaTor.Core;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CaltaTor.Windows.Platform;

/// <summary>
/// The primary constructor captures store for reading draft sources, tools for running and
/// inspecting videos, accounts for lease checks, and temporaryRoot as the parent of each
/// per-segment work directory.
/// </summary>
public sealed class PublicationRenderEngine(PublicationEditorStore store, PublicationMediaTool tools, Accounts accounts, string temporaryRoot)
{
    /// <summary>
    /// Invariant culture and up to eight fractional digits keep filter arguments dot-decimal
    /// whatever the user's locale; for example 12.5 becomes "12.5" and 3.0 becomes "3".
    /// </summary>
    static string FormatNumber(double number) => number.ToString("0.########", CultureInfo.InvariantCulture);
    public static BitmapSource DecodeImage(byte[] bytes, int maximum = 2160)
    {
        // The type is chosen by leading bytes, not by extension: the eight-byte PNG signature or a
        // three-byte JPEG start.
        bool isPng = bytes.Length >= 8 && bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        bool isJpeg = bytes.Length >= 3 && bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255;
        if (!isPng && !isJpeg) throw new ClientException("Выберите обычное фото JPEG или PNG. Анимированные изображения не поддерживаются.");
        if (isPng)
        {
            // Walks the PNG chunks after the signature; each chunk is a 4-byte big-endian data
            // length, a 4-byte type, the data and a 4-byte CRC, hence the 12 extra bytes per step.
            int offset = 8;
            while (offset + 12 <= bytes.Length)
            {
                uint length = BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(offset, 4));
                // A declared length that runs past the buffer is treated as corruption, so the
                // offset can never jump out of range.
                if (length > bytes.Length - offset - 12) throw new ClientException("Изображение повреждено.");
                // An acTL chunk marks an animated PNG, which would otherwise decode silently as
                // just its first frame.
                if (bytes.AsSpan(offset + 4, 4).SequenceEqual("acTL"u8)) throw new ClientException("Анимированные изображения не поддерживаются.");
                offset += (int)length + 12;
            }
        }
        using MemoryStream source = new(bytes, false);
        // This first pass only reads the frame count, size and metadata; the pixels the method
        // returns come from the decode below.
        BitmapDecoder decoder = BitmapDecoder.Create(source, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
        if (decoder.Frames.Count != 1) throw new ClientException("Анимированные изображения не поддерживаются.");
        BitmapFrame frame = decoder.Frames[0];
        // Each side must be between 1 and 16384 and the area at most 100 million pixels, so 16384
        // by 16384 passes the side check but fails on area. The long cast keeps the product from
        // overflowing int.
        if (frame.PixelWidth is < 1 or > 16384 || frame.PixelHeight is < 1 or > 16384 ||
            (long)frame.PixelWidth * frame.PixelHeight > 100_000_000) throw new ClientException("Изображение слишком велико.");
        int orientation = 1;
        // Orientation stays 1, meaning no transform, when the metadata is missing, unreadable or
        // not convertible, because any exception here is swallowed.
        try { if (frame.Metadata is BitmapMetadata metadata && metadata.ContainsQuery("/app1/ifd/{ushort=274}")) orientation = Convert.ToInt32(metadata.GetQuery("/app1/ifd/{ushort=274}")); }
        catch { }
        // The same stream is rewound and reused for the decode whose pixels are kept.
        source.Position = 0;
        BitmapImage stable = new();
        stable.BeginInit();
        // OnLoad reads every pixel during EndInit, so the stream can be disposed when the method
        // returns.
        stable.CacheOption = BitmapCacheOption.OnLoad;
        stable.StreamSource = source;
        // Only one decode dimension is set, which keeps the aspect ratio; e.g. 4000×3000 with
        // maximum 2160 decodes to 2160×1620.
        if (Math.Max(frame.PixelWidth, frame.PixelHeight) > maximum)
        {
            if (frame.PixelWidth >= frame.PixelHeight) stable.DecodePixelWidth = maximum;
            else stable.DecodePixelHeight = maximum;
        }
        stable.EndInit();
        stable.Freeze();
        BitmapSource result = stable;
        TransformGroup transform = new();
        // Orientation values 2, 4, 5 and 7 include a horizontal mirror, which is added to the
        // group before the rotation.
        if (orientation is 2 or 4 or 5 or 7) transform.Children.Add(new ScaleTransform(-1, 1));
        // Values 3 and 4 rotate 180°, 6 and 7 rotate 90°, and 5 and 8 rotate 270°; any other
        // value, including 1, leaves the angle at 0.
        int angle = orientation switch { 3 or 4 => 180, 6 or 7 => 90, 5 or 8 => 270, _ => 0 };
        if (angle != 0) transform.Children.Add(new RotateTransform(angle));
        // With no transform the frozen stable image is returned as is.
        if (transform.Children.Count > 0) result = new TransformedBitmap(stable, transform);
        result.Freeze();
        return result;
    }
    public async Task<IReadOnlyList<PublicationRenderResult>> Render(Lease lease, PublicationEditorRecipe input, IProgress<string>? progress, CancellationToken cancellation)
    {
        // Working on a snapshot keeps later edits to input from changing what is validated, hashed
        // and rendered.
        PublicationEditorRecipe recipe = PublicationEditorModel.Snapshot(input);
        accounts.Check(lease);
        PublicationEditorModel.Validate(recipe, lease.Owner);
        // The SHA-256 of the serialized recipe is attached to every result, tying each output to
        // this exact recipe and owner.
        string hash = Convert.ToHexStringLower(SHA256.HashData(PublicationEditorModel.Serialize(recipe, lease.Owner)));
        if (recipe.Items.Length == 0) throw new ClientException("Сначала добавьте фото или видео.");
        // Counting before rendering lets the limit of 8 fail fast and gives progress a total. A
        // photo counts 1 and a video counts its segments, so two photos plus a video split into 3
        // segments give 5.
        int count = recipe.Items.Sum(i =>
        {
            PublicationEditorAsset asset = recipe.Assets.Single(a => a.Id == i.AssetId);
            return asset.Kind == PublicationAssetKind.Video ? PublicationEditorGeometry.Segments(i, asset, recipe.Destination).Length : 1;
        });
        if (count > 8) throw new ClientException("После разделения получится больше 8 историй. Сократите видео или количество файлов.");
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(lease.Token, cancellation);
        CancellationToken token = linked.Token;
        List<PublicationRenderResult> result = [];
        Dictionary<string, BitmapSource> photos = [];
        // Decodes each asset at most once per render and caches it by id. The raw source bytes are
        // zeroed as soon as decoding ends, whether it succeeds or fails. This lookup is handed
        // both to photo rendering and to video overlays.
        BitmapSource Photo(string id)
        {
            if (photos.TryGetValue(id, out BitmapSource? cached)) return cached;
            PublicationEditorSource source = store.ReadSource(lease, recipe.DraftId, recipe.Assets.Single(a => a.Id == id));
            try { return photos[id] = DecodeImage(source.Bytes); }
            finally { CryptographicOperations.ZeroMemory(source.Bytes); }
        }
        try
        {
            foreach (PublicationEditorItem item in recipe.Items)
            {
                token.ThrowIfCancellationRequested();
                PublicationEditorAsset asset = recipe.Assets.Single(a => a.Id == item.AssetId);
                if (asset.Kind == PublicationAssetKind.Image)
                {
                    progress?.Report("Подготовка фото…");
                    byte[] jpeg = PublicationCanvas.Jpeg(PublicationCanvas.Render(recipe, item, Photo));
                    result.Add(new(item.Id, 0, hash, asset.Kind, jpeg));
                }
                else
                {
                    using EditorSourceFile source = await store.OpenWorkingFile(lease, recipe.DraftId, asset, token);
                    PublicationMediaInfo info = await tools.InspectVideo(source.Path, token);
                    // The working file is re-inspected and compared with the asset's stored width,
                    // height and duration, within 0.05 s, so segments are never cut from a file
                    // that differs from the recorded one.
                    if (info.Width != asset.Width || info.Height != asset.Height || Math.Abs(info.Duration - asset.DurationSeconds) > .05)
                        throw new ClientException("Свойства исходного видео изменились.");
                    ImmutableArray<PublicationVideoSegment> segments = PublicationEditorGeometry.Segments(item, asset, recipe.Destination);
                    for (int segmentIndex = 0; segmentIndex < segments.Length; segmentIndex++)
                    {
                        progress?.Report($"Обработка видео {result.Count + 1}/{count}…");
                        result.Add(await Video(recipe, item, asset, source.Path, info, segments[segmentIndex], segmentIndex, hash, Photo, token));
                    }
                }
                // Checked after each item: the combined size of all result bytes and posters must
                // stay within 128 MiB, so the render stops at the first item that crosses it.
                if (result.Sum(r => (long)r.Bytes.Length + (r.Poster?.Length ?? 0)) > 128L * 1024 * 1024)
                    throw new ClientException("Готовые публикации превышают 128 МБ. Сократите видео или количество файлов.");
            }
            // The lease is checked again at the end, so no results are returned for a lease that
            // became invalid while rendering.
            accounts.Check(lease);
            token.ThrowIfCancellationRequested();
            return result;
        }
        catch
        {
            // Each result's bytes and poster are wiped, so partial output does not stay in memory
            // after a failure or cancellation.
            foreach (PublicationRenderResult entry in result) { CryptographicOperations.ZeroMemory(entry.Bytes); if (entry.Poster is not null) CryptographicOperations.ZeroMemory(entry.Poster); }
            throw;
        }
        finally { photos.Clear(); }
    }
    /// <summary>
    /// Encodes one segment of a video item in a directory of its own. It trims, orients, scales and
    /// colors the clip, places it on a black canvas, stacks the overlay layers, encodes and
    /// verifies the output, then extracts a poster. The directory is removed afterwards.
    /// </summary>
    async Task<PublicationRenderResult> Video(
        PublicationEditorRecipe recipe,
        PublicationEditorItem item,
        PublicationEditorAsset asset,
        string source,
        PublicationMediaInfo info,
        PublicationVideoSegment segment,
        int index,
        string hash,
        Func<string, BitmapSource> photo,
        CancellationToken token)
    {
        // root is normalized so the cleanup check in the finally block can compare it with the
        // work directory's parent.
        string root = Path.GetFullPath(temporaryRoot);
        // A random directory name per call keeps concurrent segment renders from sharing files.
        string work = Path.GetFullPath(Path.Combine(root, "render-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(work);
        try
        {
            PublicationEditorTransform geometry = PublicationEditorGeometry.Create(asset, item.Crop, PublicationCanvas.Width, PublicationCanvas.Height);
            PublicationRect content = geometry.ContentBounds, viewport = geometry.Viewport;
            // The input is forced through the mov demuxer with data references disabled and only
            // the file and pipe protocols allowed.
            List<string> args =
            [
                "-nostdin", "-hide_banner", "-loglevel", "error",
                "-threads", "2", "-filter_complex_threads", "1", "-protocol_whitelist", "file,pipe",
                "-f", "mov", "-enable_drefs", "0", "-use_absolute_path", "0", "-i", source
            ];
            List<string> graph = [];
            // Trims to the segment, shifts timestamps to start at zero, resamples to 30 fps and
            // converts to RGBA before the geometry filters; e.g. a segment from 60 to 120 s
            // becomes 60 s starting at time 0.
            string video = $"[0:v:0]trim=start={FormatNumber(segment.Start)}:end={FormatNumber(segment.End)},setpts=PTS-{FormatNumber(segment.Start)}/TB,fps=fps=30:start_time=0,format=rgba";
            if (item.Crop.Mirror) video += ",hflip";
            // The mirror is applied before the quarter turns; two quarter turns are done as a
            // horizontal plus a vertical flip, which equals a 180° rotation.
            video += item.Crop.QuarterTurns switch { 1 => ",transpose=clock", 2 => ",hflip,vflip", 3 => ",transpose=cclock", _ => "" };
            // The clip is scaled to the rounded content bounds, never below 1 pixel, then passed
            // through the color filter for the item's filter, giving the label base.
            video += $",scale={Math.Max(1, (int)Math.Round(content.Width))}:{Math.Max(1, (int)Math.Round(content.Height))}:flags=lanczos,{PublicationColors.VideoFilter(item.Filter)}[base]";
            graph.Add(video);
            // A black canvas lasting the segment's duration at 30 fps forms the background.
            graph.Add($"color=c=black:s={PublicationCanvas.Width}x{PublicationCanvas.Height}:r=30:d={FormatNumber(segment.Duration)}[background]");
            // shortest=1 ends the overlay when either of its inputs ends.
            graph.Add($"[background][base]overlay=x={FormatNumber(content.X)}:y={FormatNumber(content.Y)}:shortest=1:format=auto[placed]");
            // Everything outside the rounded viewport is painted black, one band per side. If the
            // canvas were 1080 wide and the viewport ran from x=40 to 1040, a 40-pixel band would
            // be drawn on each side.
            int viewportX = (int)Math.Round(viewport.X), viewportY = (int)Math.Round(viewport.Y);
            int rightBlack = PublicationCanvas.Width - (int)Math.Round(viewport.Right), bottomBlack = PublicationCanvas.Height - (int)Math.Round(viewport.Bottom);
            List<string> blackFilters = [];
            if (viewportX > 0) blackFilters.Add($"drawbox=x=0:y=0:w={viewportX}:h=ih:color=black:t=fill");
            if (rightBlack > 0) blackFilters.Add($"drawbox=x={PublicationCanvas.Width - rightBlack}:y=0:w={rightBlack}:h=ih:color=black:t=fill");
            if (viewportY > 0) blackFilters.Add($"drawbox=x=0:y=0:w=iw:h={viewportY}:color=black:t=fill");
            if (bottomBlack > 0) blackFilters.Add($"drawbox=x=0:y={PublicationCanvas.Height - bottomBlack}:w=iw:h={bottomBlack}:color=black:t=fill");
            // The null filter passes frames through unchanged when no band is needed, so the
            // layer0 label always exists.
            graph.Add("[placed]" + (blackFilters.Count == 0 ? "null" : string.Join(',', blackFilters)) + "[layer0]");
            // Element N is written as layer-N.png and becomes input N+1, since input 0 is the
            // source; layer N combined with input N+1 produces layer N+1.
            for (int layer = 0; layer < item.Elements.Length; layer++)
            {
                PublicationOverlay overlay = item.Elements[layer];
                bool mask = overlay.Kind == PublicationElementKind.Pixelate;
                // Pixelate elements render a mask rather than an image. The PNG buffer is zeroed
                // once it has been written to disk.
                byte[] png = PublicationCanvas.Png(mask ? PublicationCanvas.PixelateMask(overlay) : PublicationCanvas.Overlay(recipe, overlay, photo));
                string path = Path.Combine(work, "layer-" + layer + ".png");
                try { await File.WriteAllBytesAsync(path, png, token); }
                finally { CryptographicOperations.ZeroMemory(png); }
                // -loop 1 repeats the still image so it does not end after one frame.
                args.AddRange(["-protocol_whitelist", "file,pipe", "-loop", "1", "-i", path]);
                if (mask)
                {
                    (int gridWidth, int gridHeight) = PublicationCanvas.PixelGrid();
                    // The current layer is split. One copy is shrunk to the pixel grid and
                    // enlarged back with nearest-neighbor sampling to form blocks, and maskedmerge
                    // takes the blocks where the mask is set and the original elsewhere. All three
                    // inputs are converted to gbrp so they share one planar format.
                    graph.Add($"[layer{layer}]format=gbrp,split=2[original{layer}][pixelin{layer}]");
                    graph.Add($"[pixelin{layer}]scale={gridWidth}:{gridHeight}:flags=bilinear,scale={PublicationCanvas.Width}:{PublicationCanvas.Height}:flags=neighbor[pixels{layer}]");
                    graph.Add($"[{layer + 1}:v]format=gbrp[mask{layer}]");
                    graph.Add($"[original{layer}][pixels{layer}][mask{layer}]maskedmerge[layer{layer + 1}]");
                }
                else graph.Add($"[layer{layer}][{layer + 1}:v]overlay=0:0:shortest=1:format=auto[layer{layer + 1}]");
            }
            // The top layer is set to 30 fps and nv12 before it is passed to the h264_mf encoder.
            graph.Add($"[layer{item.Elements.Length}]fps=30,format=nv12[video]");
            // Audio is trimmed and shifted like the video, resampled from a start of zero, and
            // padded with silence to the full segment duration.
            if (info.HasAudio && !item.Video.Muted) graph.Add($"[0:a:0]atrim=start={FormatNumber(segment.Start)}:end={FormatNumber(segment.End)},asetpts=PTS-{FormatNumber(segment.Start)}/TB,aresample=async=1:first_pts=0,apad=whole_dur={FormatNumber(segment.Duration)}[audio]");
            string output = Path.Combine(work, "output.mp4");
            args.AddRange(["-filter_complex", string.Join(';', graph), "-map", "[video]"]);
            if (info.HasAudio && !item.Video.Muted) args.AddRange(["-map", "[audio]", "-c:a", "aac", "-b:a", "128k"]);
            else args.Add("-an");
            // -t caps the output at the segment duration, source metadata and chapters are
            // dropped, and +faststart puts the index at the front of the file.
            args.AddRange([
                "-c:v", "h264_mf", "-b:v", "2600k", "-t", FormatNumber(segment.Duration), "-map_metadata", "-1", "-map_chapters", "-1",
                "-movflags", "+faststart",
                "-y", output
            ]);
            // The encode is given a 12-minute limit.
            await tools.Run(false, args, TimeSpan.FromMinutes(12), token);
            PublicationMediaInfo actual = await tools.InspectVideo(output, token);
            // The encoded file is verified, not assumed: canvas size, h264, duration within 0.05
            // s, 180 s for Reels or 60 s for stories, and audio only when expected.
            int maximumSeconds = recipe.Destination == PublicationDestination.Reel ? 180 : 60;
            if (actual.Width != PublicationCanvas.Width || actual.Height != PublicationCanvas.Height || actual.VideoCodec != "h264" ||
                Math.Abs(actual.Duration - segment.Duration) > .05 || actual.Duration > maximumSeconds || actual.HasAudio != (info.HasAudio && !item.Video.Muted))
                throw new ClientException("Проверка экспортированного видео не пройдена. Черновик сохранён.");
            // The poster is the first frame of the verified output, scaled to 360×640 and saved as
            // JPEG with quality setting 3.
            string poster = Path.Combine(work, "poster.jpg");
            await tools.Run(false, [
                "-nostdin", "-hide_banner", "-loglevel", "error",
                "-threads", "2", "-protocol_whitelist", "file,pipe",
                "-f", "mov", "-enable_drefs", "0", "-use_absolute_path", "0",
                "-i", output, "-frames:v", "1", "-vf", "scale=360:640", "-q:v", "3", "-y", poster
            ], TimeSpan.FromSeconds(25), token);
            // If reading the poster fails, the video bytes already read are wiped before the
            // exception propagates.
            byte[] bytes = await PublicationEditorStore.CaptureFile(output, token);
            byte[]? cover = null;
            try
            {
                cover = await PublicationEditorStore.CaptureFile(poster, token);
                return new(item.Id, index, hash, PublicationAssetKind.Video, bytes, actual.Duration, cover);
            }
            catch { CryptographicOperations.ZeroMemory(bytes); if (cover is not null) CryptographicOperations.ZeroMemory(cover); throw; }
        }
        finally
        {
            try
            {
                // Deletion runs only when the work directory is a direct child of the normalized
                // root. Errors are ignored, so cleanup never replaces the segment's result or its
                // exception.
                if (Path.GetDirectoryName(work) == root.TrimEnd(Path.DirectorySeparatorChar) && Directory.Exists(work)) Directory.Delete(work, true);
            }
            catch { }
        }
    }
}
/// <summary>
/// Owns one fresh session directory under a dedicated root. A marker file holding a fixed header
/// and the session id stays open with no sharing for the instance's lifetime, which lets later
/// instances tell live sessions from abandoned ones.
/// </summary>
public sealed class PublicationWorkingDirectory : IDisposable
{
    const string Prefix = "session-", MarkerName = ".caltator-editor-owner", Magic = "CaltaTor.Editor.Workspace.v1\n";
    const int MaximumEntries = 4096;
    /// <summary>
    /// Holding this stream with FileShare.None is what keeps the session marked as live.
    /// </summary>
    FileStream? ownership;
    public string Path { get; }
    public PublicationWorkingDirectory(string root)
    {
        // The root must be a real subdirectory; a drive root is refused.
        root = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar);
        if (string.IsNullOrEmpty(root) || root == System.IO.Path.GetPathRoot(root)?.TrimEnd(System.IO.Path.DirectorySeparatorChar))
            throw new IOException("A dedicated editor directory is required.");
        // Links are checked before and after creation, so a reparse point at the root or at any
        // ancestor is refused whether it was there before or appeared in between.
        EnsureNoLinks(root);
        Directory.CreateDirectory(root);
        EnsureNoLinks(root);
        CleanupAbandoned(root);
        string id = Guid.NewGuid().ToString("N");
        Path = System.IO.Path.Combine(root, Prefix + id);
        Directory.CreateDirectory(Path);
        EnsureNoLinks(Path);
        try
        {
            // CreateNew fails if a marker already exists. Write-through and Flush(true) put the
            // content on disk before the constructor returns.
            ownership = new(System.IO.Path.Combine(Path, MarkerName), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 256, FileOptions.WriteThrough);
            ownership.Write(System.Text.Encoding.UTF8.GetBytes(Magic + id + "\n"));
            ownership.Flush(true);
        }
        catch { ownership?.Dispose(); ownership = null; throw; }
    }
    /// <summary>
    /// Walks from path up to the filesystem root and throws if any existing component is a reparse
    /// point; components that do not exist are skipped.
    /// </summary>
    static void EnsureNoLinks(string path)
    {
        for (DirectoryInfo? cursor = new(path); cursor is not null; cursor = cursor.Parent)
            if (cursor.Exists && (cursor.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Editor directories cannot be symbolic links.");
    }
    /// <summary>
    /// Accepts only "session-" followed by the 32-character lowercase N form of a non-empty GUID.
    /// The round-trip comparison rejects uppercase hex, which TryParseExact would accept.
    /// </summary>
    static bool SessionName(string directory, out string id)
    {
        string name = System.IO.Path.GetFileName(directory);
        id = name.StartsWith(Prefix, StringComparison.Ordinal) ? name[Prefix.Length..] : "";
        return id.Length == 32 && Guid.TryParseExact(id, "N", out Guid parsed) && parsed != Guid.Empty && parsed.ToString("N") == id;
    }
    /// <summary>
    /// Examines at most 128 subdirectories per call. A session is removed only when its marker can
    /// be opened exclusively, which fails while the owning instance holds it, and the marker's
    /// content matches the header plus the directory's own id.
    /// </summary>
    static void CleanupAbandoned(string root)
    {
        foreach (string directory in Directory.EnumerateDirectories(root).Take(128))
        {
            if (!SessionName(directory, out string id)) continue;
            FileStream? marker = null;
            try
            {
                EnsureNoLinks(directory);
                string path = System.IO.Path.Combine(directory, MarkerName);
                if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) continue;
                marker = new(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                byte[] expected = System.Text.Encoding.UTF8.GetBytes(Magic + id + "\n");
                if (marker.Length != expected.Length) continue;
                byte[] actual = new byte[expected.Length];
                marker.ReadExactly(actual);
                if (!actual.AsSpan().SequenceEqual(expected)) continue;
                RemoveOwned(directory, marker);
                // RemoveOwned disposes the stream itself, so the local reference is cleared before
                // finally runs.
                marker = null;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            finally { marker?.Dispose(); }
        }
    }
    /// <summary>
    /// Collects every entry first, then deletes files, then subdirectories, and finally releases
    /// and deletes the marker and removes the directory itself. A link, an entry outside the
    /// directory, or more than 4096 entries during collection aborts before anything is deleted.
    /// The marker is disposed in every case.
    /// </summary>
    static void RemoveOwned(string directory, FileStream marker)
    {
        try
        {
            EnsureNoLinks(directory);
            // The trailing separator makes the prefix check exact, so a path under session-abcd is
            // never counted as inside session-abc.
            string owned = System.IO.Path.GetFullPath(directory).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string markerPath = System.IO.Path.Combine(directory, MarkerName);
            List<string> directories = [], files = [];
            Stack<string> pending = [];
            pending.Push(directory);
            int visited = 0;
            while (pending.TryPop(out string? current))
            {
                foreach (string entry in Directory.EnumerateFileSystemEntries(current))
                {
                    if (++visited > MaximumEntries) throw new IOException("Editor cleanup budget exceeded.");
                    string full = System.IO.Path.GetFullPath(entry);
                    // OrdinalIgnoreCase matches the case-insensitive path comparison of Windows.
                    if (!full.StartsWith(owned, StringComparison.OrdinalIgnoreCase)) throw new IOException("Editor cleanup escaped its owned directory.");
                    FileAttributes attributes = File.GetAttributes(full);
                    if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Editor cleanup refuses symbolic links.");
                    if ((attributes & FileAttributes.Directory) != 0) { directories.Add(full); pending.Push(full); }
                    else if (!string.Equals(full, markerPath, StringComparison.OrdinalIgnoreCase)) files.Add(full);
                }
            }
            // Each file and directory is checked again just before deletion, so a link swapped in
            // after enumeration is refused.
            foreach (string file in files)
            {
                EnsureNoLinks(System.IO.Path.GetDirectoryName(file)!);
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw new IOException();
                File.Delete(file);
            }
            // Sorting by descending length deletes children before their parents, since a child
            // path is always longer than its parent's; the non-recursive delete fails if anything
            // is left inside.
            foreach (string item in directories.OrderByDescending(x => x.Length))
            {
                EnsureNoLinks(item);
                Directory.Delete(item, false);
            }
            // The marker is held until all other content is gone, so an abandoned-session sweep
            // cannot open it mid-removal. It must be closed before File.Delete can remove it.
            marker.Dispose();
            File.Delete(markerPath);
            Directory.Delete(directory, false);
        }
        finally { marker.Dispose(); }
    }
    public void Dispose()
    {
        // Interlocked.Exchange hands the marker to exactly one caller, so repeated or concurrent
        // Dispose calls after the first do nothing.
        FileStream? marker = Interlocked.Exchange(ref ownership, null);
        if (marker is null) return;
        // Removal errors are ignored. Anything left behind can be removed by a later instance's
        // sweep only if the marker file and its content remain.
        try { RemoveOwned(Path, marker); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
