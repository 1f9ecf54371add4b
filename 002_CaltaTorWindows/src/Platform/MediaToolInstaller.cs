/*
 * Unpacks an embedded zip of media tools into a folder named after the zip's SHA-256, checking the
 * zip and every file against an embedded JSON manifest. Ensure validates the manifest and reuses
 * an existing folder only after VerifyDirectory rehashes every file. Otherwise it hashes the zip,
 * extracts it under size caps into a uniquely named temporary folder, verifies that folder and
 * moves it into place. CheckPath runs before and after each filesystem step, and every failure
 * becomes the same ClientException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;

/// <summary>
/// Path uses forward slashes and must match a zip entry name exactly; Bytes is the exact
/// uncompressed size and Sha256 is lowercase hex.
/// </summary>
internal sealed record MediaBundleFile(string Path, long Bytes, string Sha256);
/// <summary>
/// ZipSha256 both authenticates the embedded zip and names the extraction folder, so a different
/// zip lands in a different folder.
/// </summary>
internal sealed record MediaBundleManifest(int Schema, string ZipSha256, long ZipBytes, MediaBundleFile[] Files);

internal static class MediaToolBundle
{
    // Потолок размера, чтобы отвергнуть компонент ещё до записи на диск.
    internal const long MaximumBytes = 64L * 1024 * 1024;
    internal static string DefaultRoot => Path.Combine(MediaToolStorage.Root, "MediaBundles");

    private static Stream Resource(string name) => Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
        ?? throw Invalid();

    // Манифест вшит в исполняемый файл и проверяет сам архив при каждом запуске.
    internal static MediaBundleManifest ReadManifest()
    {
        using var stream = Resource("CaltaTor.MediaBundle.json");
        // The manifest is capped at 64 KiB before it is deserialized.
        if (stream.Length > 65536) throw Invalid();
        var manifest = JsonSerializer.Deserialize<MediaBundleManifest>(stream)
            ?? throw Invalid();
        ValidateManifest(manifest);
        return manifest;
    }

    private static ClientException Invalid() =>
        new("Не удалось проверить встроенный видеокомпонент. В настройках можно выбрать совместимый компонент для обработки видео.");

    /// <summary>
    /// Case-insensitive uniqueness matters because Windows paths are case-insensitive, so two
    /// entries differing only in case would write the same file.
    /// </summary>
    internal static void ValidateManifest(MediaBundleManifest manifest)
    {
        if (manifest.Schema != 1 || manifest.ZipBytes <= 0 || manifest.ZipBytes > MaximumBytes ||
            !Hash(manifest.ZipSha256) || manifest.Files is null || manifest.Files.Length != 23)
            throw Invalid();
        if (manifest.Files.Any(f => f is null || !SafeRelative(f.Path) || f.Bytes <= 0 || f.Bytes > MaximumBytes || !Hash(f.Sha256)) ||
            manifest.Files.Sum(f => f.Bytes) > MaximumBytes ||
            manifest.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != manifest.Files.Length)
            throw Invalid();
        if (!manifest.Files.Any(f => f.Path == "MediaTools/ffmpeg.exe") ||
            !manifest.Files.Any(f => f.Path == "MediaTools/ffprobe.exe") ||
            !manifest.Files.Any(f => f.Path == "ThirdParty/FFmpeg/caltator-ffmpeg-minimal-source.zip" &&
                                     f.Sha256 == "7c3464ab7bcf8df6c2c09353161e0bb96fbbfd35f94fdf6f18d7edc5e00cca60" &&
                                     f.Bytes == 18983704))
            throw Invalid();
    }

    /// <summary>
    /// Only exactly 64 lowercase hex characters pass, because Convert.ToHexStringLower output is
    /// compared to these strings with ordinary equality.
    /// </summary>
    private static bool Hash(string? value) => value is { Length: 64 } && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Windows strips trailing dots and spaces, so such segments could alias other names. For
    /// example, "MediaTools/ffmpeg.exe" passes, while "MediaTools//x" fails on its empty segment
    /// and "MediaTools/a." fails on its trailing dot.
    /// </summary>
    private static bool SafeRelative(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length < 180
        && value.Split('/').All(p => p.Length > 0 && p is not "." and not ".." && !p.EndsWith('.') && !p.EndsWith(' '))
        && !value.Any(c => c is '\\' or ':' || char.IsControl(c))
        && (value.StartsWith("MediaTools/", StringComparison.Ordinal) || value.StartsWith("ThirdParty/FFmpeg/", StringComparison.Ordinal));

    internal static void CheckPath(string path)
    {
        // The path and every existing ancestor up to the root are checked for reparse points such
        // as symlinks and junctions. Components that do not exist yet are skipped, so callers
        // check again after creating directories.
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) throw Invalid();
        for (var directory = new DirectoryInfo(Path.GetFullPath(path)); directory is not null; directory = directory.Parent)
        {
            if (Directory.Exists(directory.FullName) || File.Exists(directory.FullName))
                if ((File.GetAttributes(directory.FullName) & FileAttributes.ReparsePoint) != 0) throw Invalid();
        }
    }

    /// <summary>
    /// This serializes Ensure within one process only; the catch around Directory.Move covers
    /// another process finishing first.
    /// </summary>
    private static readonly SemaphoreSlim gate = new(1);

    internal static async Task<string> Ensure(CancellationToken token, string? rootOverride = null)
    {
        token.ThrowIfCancellationRequested();
        var manifest = ReadManifest();
        var parent = Path.GetFullPath(rootOverride ?? DefaultRoot);
        // This first check happens before waiting; the checks after the wait repeat it because the
        // tree may have changed meanwhile.
        CheckPath(parent);
        await gate.WaitAsync(token);
        string? temporary = null;
        try
        {
            CheckPath(parent);
            Directory.CreateDirectory(parent);
            CheckPath(parent);
            var target = Path.Combine(parent, manifest.ZipSha256);
            CheckPath(target);
            // An existing folder that fails verification throws rather than being rebuilt.
            if (Directory.Exists(target))
            {
                await VerifyDirectory(target, manifest, token);
                return target;
            }

            using var packed = Resource("CaltaTor.MediaBundle.zip");
            // Hashing consumes the stream, so its position is reset before the archive reads it;
            // leaveOpen lets the using on packed own disposal.
            if (packed.Length != manifest.ZipBytes ||
                Convert.ToHexStringLower(await SHA256.HashDataAsync(packed, token)) != manifest.ZipSha256) throw Invalid();
            packed.Position = 0;
            // DeleteOwnedTemporary relies on the ".extract-" prefix and on this folder being a
            // direct child of parent.
            temporary = Path.Combine(parent, ".extract-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temporary);
            CheckPath(temporary);
            using (var archive = new ZipArchive(packed, ZipArchiveMode.Read, true))
            {
                // Equal counts, no duplicate names and an exact manifest match per entry together
                // map the entries one-to-one onto the manifest files.
                if (archive.Entries.Count != manifest.Files.Length ||
                    archive.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != archive.Entries.Count)
                    throw Invalid();
                foreach (var entry in archive.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    // The upper 16 bits of ExternalAttributes hold a Unix mode; file type 0xA000
                    // marks a symlink entry, which is rejected.
                    var spec = manifest.Files.SingleOrDefault(f => f.Path == entry.FullName) ?? throw Invalid();
                    // Размеру записи нельзя верить заранее, поэтому вывод ограничен и при чтении: раздувшийся поток
                    // не займёт диск раньше, чем дело дойдёт до проверки хеша.
                    if (entry.Length != spec.Bytes || ((int)entry.ExternalAttributes >> 16 & 0xF000) == 0xA000) throw Invalid();
                    var destination = Path.Combine(temporary, spec.Path.Replace('/', Path.DirectorySeparatorChar));
                    CheckPath(destination);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    CheckPath(destination);
                    await using var reader = entry.Open();
                    // CreateNew fails if the file already exists, so nothing in the temporary
                    // folder is overwritten.
                    await using var writer = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous);
                    var buffer = new byte[65536];
                    long total = 0;
                    while (true)
                    {
                        var read = await reader.ReadAsync(buffer, token);
                        if (read == 0) break;
                        total += read;
                        // For a 1000-byte spec, a stream that yields 1024 bytes throws at that
                        // read, before the extra bytes are written.
                        if (total > spec.Bytes) throw Invalid();
                        await writer.WriteAsync(buffer.AsMemory(0, read), token);
                    }
                    if (total != spec.Bytes) throw Invalid();
                    await writer.FlushAsync(token);
                }
            }
            // Files are trusted only on their SHA-256 from the manifest, not on the zip's own
            // checks.
            await VerifyDirectory(temporary, manifest, token);
            token.ThrowIfCancellationRequested();
            CheckPath(parent);
            CheckPath(target);
            try
            {
                // Clearing temporary keeps finally from deleting the moved folder. If a concurrent
                // writer created target first, its copy is verified instead and this temporary
                // folder is deleted in finally.
                Directory.Move(temporary, target);
                temporary = null;
            }
            catch (IOException) when (Directory.Exists(target))
            {
                await VerifyDirectory(target, manifest, token);
            }
            await VerifyDirectory(target, manifest, token);
            return target;
        }
        finally
        {
            if (temporary is not null) DeleteOwnedTemporary(parent, temporary);
            gate.Release();
        }
    }

    private static void DeleteOwnedTemporary(string parent, string directory)
    {
        try
        {
            // Only a direct child of parent with the extraction prefix is deleted, and every entry
            // is checked for reparse points first, so the recursive delete cannot follow a link
            // out of the folder.
            if (Path.GetDirectoryName(directory) != parent || !Path.GetFileName(directory).StartsWith(".extract-", StringComparison.Ordinal)) return;
            CheckPath(directory);
            if (!Directory.Exists(directory)) return;
            foreach (var path in Enumerate(directory).ToArray()) CheckPath(path);
            Directory.Delete(directory, true);
        }
        catch
        {
            // Ошибка очистки не должна перечеркнуть уже готовый в общей папке компонент.
        }
    }

    /// <summary>
    /// This is a lazy, stack-based depth-first walk. Each path is checked before it is yielded, so
    /// enumeration stops with Invalid at the first reparse point.
    /// </summary>
    private static IEnumerable<string> Enumerate(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            CheckPath(directory);
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                CheckPath(path);
                yield return path;
                if (Directory.Exists(path)) pending.Push(path);
            }
        }
    }

    internal static async Task VerifyDirectory(string root, MediaBundleManifest manifest, CancellationToken token)
    {
        ValidateManifest(manifest);
        CheckPath(root);
        // The number of files must equal the manifest's count and each listed file must then exist
        // with its size and hash, so no file is missing or extra. Directories do not count because
        // File.Exists is false for them.
        if (Enumerate(root).Where(File.Exists).ToArray().Length != manifest.Files.Length) throw Invalid();
        foreach (var spec in manifest.Files)
        {
            token.ThrowIfCancellationRequested();
            var target = Path.Combine(root, spec.Path.Replace('/', Path.DirectorySeparatorChar));
            CheckPath(target);
            // FileShare.Read blocks writers while the file is being hashed.
            await using var reader = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
            if (reader.Length != spec.Bytes || Convert.ToHexStringLower(await SHA256.HashDataAsync(reader, token)) != spec.Sha256) throw Invalid();
        }
    }
}
