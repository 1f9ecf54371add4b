/*
 * Checks that a candidate FFmpeg/ffprobe folder can do what the editor needs before the choice is
 * kept. Check first confirms both tools answer -version. It then reads the decoder, encoder and
 * filter lists and compares them with the Required arrays through ContainsNames. Finally it runs a
 * small real export, decode and still-frame job in a throwaway temp folder and checks each result.
 * Any failure is raised as a ClientException, and the temp folder is removed afterwards.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;

public sealed record MediaToolFile(string Name, long Bytes, string Sha256);
public sealed record MediaToolProfile(int Schema, string Directory, MediaToolFile[] Files, string ApprovedAt);
internal sealed record MediaToolSession(MediaToolProfile? Profile, string? Error);

internal static class MediaToolCapabilityProbe
{
    /// <summary>
    /// Each name must match, case-sensitively, a token that ffmpeg prints in its -decoders,
    /// -encoders or -filters listing.
    /// </summary>
    internal static readonly string[] RequiredDecoders = ["h264", "hevc", "aac", "pcm_s16le", "mjpeg", "png"];
    internal static readonly string[] RequiredEncoders = ["h264_mf", "aac", "mjpeg", "png", "rawvideo", "pcm_s16le"];
    internal static readonly string[] RequiredFilters = ["trim", "setpts", "fps", "format", "hflip", "vflip", "transpose", "scale", "colorchannelmixer", "color", "overlay", "drawbox", "split", "maskedmerge", "atrim", "asetpts", "aresample", "apad", "null", "sine"];
    internal static bool ContainsNames(string output, IEnumerable<string> required)
    {
        // Each line is split on whitespace and its second token is kept, so a line like " V....D
        // h264 H.264 ..." gives "h264". A token of comma-joined names adds each name. Lines with
        // fewer than two tokens are skipped.
        var names = output.Split('\n').Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).Where(p => p.Length > 1).SelectMany(p => p[1].Split(',')).ToHashSet(StringComparer.Ordinal);
        // An empty required list always passes.
        return required.All(names.Contains);
    }

    public static async Task Check(MediaToolProfile candidate, CancellationToken cancellation)
    {
        // The 90-second budget covers the whole check on top of each Run timeout. It is linked so
        // the caller's token still cancels it.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        deadline.CancelAfter(TimeSpan.FromSeconds(90));
        var cancel = deadline.Token;
        var tools = new PublicationMediaTool(candidate);
        var root = Path.Combine(Path.GetTempPath(), "CaltaTor-component-probes");
        Directory.CreateDirectory(root);
        var session = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(session);
        try
        {
            // The first pass must print "ffmpeg version " and the second "ffprobe version ". The
            // flag picks which of the two tools answers.
            foreach (bool probe in new[] { false, true })
            {
                var version = await tools.Run(probe, new[] { "-version" }, TimeSpan.FromSeconds(8), cancel);
                if (!version.StartsWith(probe ? "ffprobe version " : "ffmpeg version ", StringComparison.Ordinal))
                    throw new ClientException("В папке не найдена совместимая сборка FFmpeg и ffprobe.");
            }

            foreach (var (flag, required) in new[] { ("-decoders", RequiredDecoders), ("-encoders", RequiredEncoders), ("-filters", RequiredFilters) })
            {
                if (!ContainsNames(await tools.Run(false, ["-hide_banner", flag], TimeSpan.FromSeconds(8), cancel), required))
                    throw new ClientException("В этой сборке FFmpeg отсутствуют функции, необходимые редактору CaltaTor.");
            }
            var input = Path.Combine(session, "input.mp4");
            var output = Path.Combine(session, "output.mp4");
            // The sample clip is an embedded resource. CreateNew fails if input.mp4 already
            // exists, but the session folder is freshly named by a GUID.
            await using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CaltaTor.Test.streaming-h264.mp4") ?? throw new ClientException("Проверочный образец недоступен."))
            { await using var file = new FileStream(input, FileMode.CreateNew, FileAccess.Write, FileShare.None); await stream.CopyToAsync(file, cancel); }

            // This export uses the sample's first video stream plus a 0.4 s generated 440 Hz tone.
            // It exercises scale, both flips and the h264_mf and aac encoders. The output is
            // capped by -fs at the same byte limit that CheckSize enforces.
            await tools.Run(false, new[] { "-nostdin", "-hide_banner", "-v", "error", "-threads", "2", "-filter_threads", "1", "-filter_complex_threads", "1", "-f", "mov", "-enable_drefs", "0", "-use_absolute_path", "0", "-i", input, "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000:duration=0.4", "-map", "0:v:0", "-map", "1:a:0", "-vf", "scale=128:96,hflip,vflip,format=nv12", "-r", "10", "-c:v", "h264_mf", "-b:v", "300k", "-c:a", "aac", "-t", "0.4", "-fs", "2097152", "-movflags", "+faststart", "-y", output }, TimeSpan.FromSeconds(25), cancel);
            CheckSize(output);
            var probed = await tools.InspectVideo(output, cancel);
            // The probe must show the exact 128x96 size from the filter, h264 video and audio. The
            // duration must fall between 0.2 and 0.7 s, around the requested 0.4 s.
            if (probed.Width != 128 || probed.Height != 96 || probed.VideoCodec != "h264" || !probed.HasAudio || probed.Duration is < 0.2 or > 0.7)
                throw new ClientException("Пробный экспорт видео не прошёл проверку.");

            // The new file is decoded to raw video and PCM and thrown away, which only checks that
            // the decode completes.
            await tools.Run(false, new[] { "-nostdin", "-v", "error", "-threads", "2", "-f", "mov", "-enable_drefs", "0", "-use_absolute_path", "0", "-i", output, "-t", "0.4", "-c:v", "rawvideo", "-c:a", "pcm_s16le", "-f", "null", "-" }, TimeSpan.FromSeconds(12), cancel);
            foreach (var (extension, encoder) in new[] { ("jpg", "mjpeg"), ("png", "png") })
            {
                var picture = Path.Combine(session, "frame." + extension);
                await tools.Run(false, new[] { "-nostdin", "-v", "error", "-threads", "2", "-filter_threads", "1", "-f", "mov", "-enable_drefs", "0", "-use_absolute_path", "0", "-i", output, "-frames:v", "1", "-vf", "scale=32:24", "-c:v", encoder, "-fs", "2097152", "-y", picture }, TimeSpan.FromSeconds(12), cancel);
                CheckSize(picture);
                var bytes = await File.ReadAllBytesAsync(picture, cancel);
                // The leading bytes of each picture are compared with a fixed signature for its
                // extension. A file that is too short fails too.
                if (extension == "jpg" ? (bytes.Length < 3 || bytes[0] != 255 || bytes[1] != 216 || bytes[2] != 255) : (bytes.Length < 8 || !bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 })))
                    throw new ClientException("Пробное изображение повреждено.");
            }
            // A deadline that expires just after the last step still counts as a failure here.
            cancel.ThrowIfCancellationRequested();
        }
        catch (OperationCanceledException) when (!cancellation.IsCancellationRequested)
        {
            throw new ClientException("Проверка видеокомпонента заняла слишком много времени. Выбор не сохранён.");
        }
        finally
        {
            // The folder is deleted only when its parent is the probe root, and any deletion error
            // is ignored.
            try { if (Path.GetDirectoryName(session) == Path.GetFullPath(root) && Directory.Exists(session)) Directory.Delete(session, true); } catch { }
        }
    }
    /// <summary>
    /// Both an empty file and one larger than the -fs cap are rejected.
    /// </summary>
    private static void CheckSize(string path) { var length = new FileInfo(path).Length; if (length <= 0 || length > 2097152) throw new ClientException("Пробный файл слишком большой или пустой."); }
}
