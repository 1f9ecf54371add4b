/*
 * Checks the media tool bundle embedded in the executable, covering the manifest's size limits,
 * cancelled extraction, concurrent extraction into one directory, verification against the
 * manifest, the source archive's digest, running the extracted ffprobe, path traversal rejection
 * and detection of a modified file. Later steps reuse the directory returned by the concurrent
 * extraction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks
{
    /// <summary>
    /// The bundle is extracted under root/embedded; the default-root checks use a separate
    /// location.
    /// </summary>
    private static async Task CheckMediaBundle(List<string> checks, string root)
    {
        var manifest = MediaToolBundle.ReadManifest();
        // 23 manifest entries whose combined size is at most 64 MiB, which is 67,108,864 bytes.
        Assert(manifest.Files.Length == 23 && manifest.Files.Sum(f => f.Bytes) <= 64L * 1024 * 1024,
            "Single EXE embeds bounded exact runtime licenses and corresponding source", checks);
        var parent = Path.Combine(root, "embedded");
        // The token is cancelled before Ensure runs, so Ensure must throw
        // OperationCanceledException and must not create the parent directory.
        using (var cancelled = new CancellationTokenSource()) { cancelled.Cancel();
            var rejected = false; try { await MediaToolBundle.Ensure(cancelled.Token, parent); } catch (OperationCanceledException) { rejected = true; }
            Assert(rejected && !Directory.Exists(parent), "Cancelled extraction creates no published bundle or partial files", checks);
        }
        // Two Ensure calls on the same parent run at once, and both must return the same path with
        // only one directory created.
        var paths = await Task.WhenAll(MediaToolBundle.Ensure(CancellationToken.None, parent), MediaToolBundle.Ensure(CancellationToken.None, parent));
        Assert(paths[0] == paths[1] && Directory.GetDirectories(parent).Length == 1, "Concurrent first uses publish one content-addressed complete bundle", checks);
        // Awaited without a catch, so any exception from verification ends the whole check.
        await MediaToolBundle.VerifyDirectory(paths[0], manifest, CancellationToken.None);
        Assert(Directory.GetFiles(paths[0], "*", SearchOption.AllDirectories).Length == 23, "Extraction preserves all 23 manifest file identities", checks);
        // Compares the lowercase hex SHA-256 of the extracted source archive with a fixed digest.
        Assert(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(await File.ReadAllBytesAsync(Path.Combine(paths[0], "ThirdParty", "FFmpeg", "caltator-ffmpeg-minimal-source.zip")))) == "7c3464ab7bcf8df6c2c09353161e0bb96fbbfd35f94fdf6f18d7edc5e00cca60",
            "Embedded corresponding source is identical to the verified distribution archive", checks);
        Assert((await new PublicationMediaTool(Path.Combine(paths[0], "MediaTools")).Run(true, ["-version"], TimeSpan.FromSeconds(8), CancellationToken.None)).StartsWith("ffprobe version "),
            "Extracted factory runtime executes without adjacent installation files", checks);
        // The default-root path is compared case-insensitively against the temp-path prefix.
        Assert((await new PublicationMediaTool().Run(true, ["-version"], TimeSpan.FromSeconds(8), CancellationToken.None)).StartsWith("ffprobe version ") &&
            MediaToolBundle.DefaultRoot.StartsWith(Path.Combine(Path.GetTempPath(), "CaltaTor-ui-media"), StringComparison.OrdinalIgnoreCase),
            "Default constructor resolves embedded runtime through isolated test data without adjacent files", checks);
        Assert(File.Exists(Path.Combine(await MediaToolBundle.Ensure(CancellationToken.None), "ThirdParty", "FFmpeg", "caltator-ffmpeg-minimal-source.zip")),
            "Default About and runtime share the verified embedded source bundle", checks);
        // A with-expression copy of the manifest changes only the first entry's path so that it
        // holds a parent-directory segment, and ValidateManifest must throw ClientException for
        // it.
        var traversal = false; try { MediaToolBundle.ValidateManifest(manifest with { Files = [.. manifest.Files.Select((f, i) => i == 0 ? f with { Path = "MediaTools/../outside.exe" } : f)] }); } catch (ClientException) { traversal = true; }
        Assert(traversal, "Bundle rejects traversal before extraction", checks);
        // A tampered published bundle must fail closed and never be silently repaired.
        using (var f = new FileStream(Path.Combine(paths[0], "MediaTools", "ffprobe.exe"), FileMode.Append, FileAccess.Write)) { f.WriteByte(0); }
        var changed = false; try { await MediaToolBundle.Ensure(CancellationToken.None, parent); } catch (ClientException) { changed = true; }
        // After the failure, no directory whose name starts with .extract- may be left under the
        // parent.
        Assert(changed && !Directory.GetDirectories(parent).Any(p => Path.GetFileName(p).StartsWith(".extract-", StringComparison.Ordinal)),
            "Tampered published bundle fails closed without silent repair or duplicate extraction", checks);
    }
}
