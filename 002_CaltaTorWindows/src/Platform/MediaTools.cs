/*
 * Saves the user's choice of an external media-tool folder, which must hold ffmpeg.exe and
 * ffprobe.exe, as a small JSON profile, and checks it before each use. Inspect hashes every .exe
 * and .dll in a local fixed-drive folder into a profile. Adopt validates and probes that profile,
 * pins its files with LockFiles, and writes the JSON. Read and ReadSession load it back, and
 * UseFactory deletes it. LockFiles reopens the folder and compares names, sizes and SHA-256 hashes
 * to the profile, keeping the files open until the caller disposes the returned handle.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;

/// <summary>
/// Picks the folder for the saved selection: the per-user local application data folder, or, under
/// --ui-test, a temp folder named by the first 12 hex characters of the SHA-256 of the app's base
/// directory, so separate test builds don't share state.
/// </summary>
internal static class MediaToolStorage
{
    internal static string Root
    {
        get
        {
            if (Environment.GetCommandLineArgs().Contains("--ui-test"))
                return Path.Combine(Path.GetTempPath(), "CaltaTor-ui-media",
                    Convert.ToHexStringLower(SHA256.HashData(
                        Encoding.UTF8.GetBytes(AppContext.BaseDirectory)))[..12]);
            return Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "CaltaTor.Windows");
        }
    }
}
public sealed class MediaToolSelection
{
    /// <summary>
    /// 512 MiB (536,870,912 bytes), the limit for each file and for the sum of all files in a
    /// profile.
    /// </summary>
    internal const long MaximumBytes = 512L * 1024 * 1024;
    private readonly string file;

    public static MediaToolSelection Default { get; } = new(Path.Combine(MediaToolStorage.Root,
        "media-tools.json"));

    public MediaToolSelection(string file) => this.file = file;

    /// <summary>
    /// Returns null when nothing has been saved. Any file over 64 KiB, or JSON that fails to parse
    /// or validate, becomes the same Invalid error, so callers deal with only one failure type.
    /// </summary>
    public MediaToolProfile? Read()
    {
        if (!System.IO.File.Exists(file)) return null;
        if (new FileInfo(file).Length > 65_536)
            throw Invalid();
        try
        {
            MediaToolProfile? profile = JsonSerializer.Deserialize<MediaToolProfile>(
                System.IO.File.ReadAllBytes(file));
            if (profile is null) throw Invalid();
            Validate(profile);
            return Clone(profile);
        }
        catch (System.Exception exception) when (
            exception is JsonException or ArgumentException or NullReferenceException)
        { throw Invalid(); }
    }

    /// <summary>
    /// Never throws: any read failure becomes a session with no profile and a message asking the
    /// user to choose again.
    /// </summary>
    internal MediaToolSession ReadSession()
    {
        try
        {
            return new(Read(), null);
        }
        catch (System.Exception)
        {
            return new(null,
                "Не удалось прочитать выбор видеокомпонента. В настройках выберите папку заново или верните штатный компонент.");
        }
    }

    /// <summary>
    /// Copies the record and gives it a new Files array with each entry copied too, so a caller
    /// that later changes its own array can't change an already validated profile.
    /// </summary>
    internal static MediaToolProfile Clone(MediaToolProfile value) => value with
    {
        Files = [.. value.Files.Select(x => x with { })]
    };
    internal static ClientException Invalid() => new(
        "Выбранный видеокомпонент повреждён или изменён. В настройках выберите папку заново либо верните штатный компонент.");

    /// <summary>
    /// Accepts only a fully qualified, non-UNC path on a fixed drive. A drive root is refused:
    /// "C:\" trims to "C:", which is shorter than 3 characters. Every ancestor up to the root must
    /// exist and must not be a reparse point, such as a junction or symlink.
    /// </summary>
    internal static string LocalDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path) ||
            path.StartsWith("\\\\", StringComparison.Ordinal) ||
            path.StartsWith("//", StringComparison.Ordinal)) throw Invalid();
        string full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        if (full.Length < 3 || new DriveInfo(Path.GetPathRoot(full)!).DriveType != DriveType.Fixed)
            throw Invalid();
        DirectoryInfo? current = new(full);
        while (current is not null)
        {
            if (!current.Exists ||
                (current.Attributes & FileAttributes.ReparsePoint) != 0) throw Invalid();
            current = current.Parent;
        }
        return full;
    }
    /// <summary>
    /// Lists only the top level of the folder, sorted case-insensitively. LockFiles relies on this
    /// order when it compares the listing with the profile. Between 2 and 64 files are required,
    /// including both ffmpeg.exe and ffprobe.exe.
    /// </summary>
    internal static string[] FileNames(string directory)
    {
        string[] names = Directory.EnumerateFiles(directory)
            .Where(p => Path.GetExtension(p).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                        || Path.GetExtension(p).Equals(".dll", StringComparison.OrdinalIgnoreCase))
            .Select(Path.GetFileName).Cast<string>().Order(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (names.Length is < 2 or > 64 ||
            names.Distinct(StringComparer.OrdinalIgnoreCase).Count() != names.Length ||
            !names.Contains("ffmpeg.exe", StringComparer.OrdinalIgnoreCase) ||
            !names.Contains("ffprobe.exe", StringComparer.OrdinalIgnoreCase)) throw Invalid();
        return names;
    }

    internal static void Validate(MediaToolProfile profile)
    {
        // In the file check, && binds tighter than ||, so the two extension tests form one clause:
        // a name fails only if it is neither .exe nor .dll. Names must be bare file names of up to
        // 128 characters, and hashes must be 64 hex digits.
        if (profile.Schema != 1 || profile.Files is null || profile.Files.Length is < 2 or > 64
            || string.IsNullOrWhiteSpace(profile.Directory)
            || !Path.IsPathFullyQualified(profile.Directory)
            || profile.Files.Any(x => x is null || string.IsNullOrWhiteSpace(x.Name) ||
                     x.Name.Length > 128 || Path.GetFileName(x.Name) != x.Name ||
                     x.Name.Contains(':') ||
                     !Path.GetExtension(x.Name).Equals(".exe", StringComparison.OrdinalIgnoreCase)
                     && !Path.GetExtension(x.Name).Equals(".dll", StringComparison.OrdinalIgnoreCase)
                     || x.Bytes is <= 0 or > MaximumBytes ||
                     x.Sha256 is null || x.Sha256.Length != 64 ||
                     x.Sha256.Any(c => !char.IsAsciiHexDigit(c))) ||
            profile.Files.Sum(x => x.Bytes) > MaximumBytes ||
            profile.Files.Select(x => x.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count()
            != profile.Files.Length ||
            !profile.Files.Any(x => x.Name.Equals("ffmpeg.exe", StringComparison.OrdinalIgnoreCase))
            || !profile.Files.Any(x => x.Name.Equals("ffprobe.exe",
                StringComparison.OrdinalIgnoreCase))) throw Invalid();
    }
    public static async Task<MediaToolProfile> Inspect(string directory, CancellationToken token)
    {
        directory = LocalDirectory(directory);
        List<MediaToolFile> files = [];
        long total = 0;
        foreach (string name in FileNames(directory))
        {
            token.ThrowIfCancellationRequested();
            string file = Path.Combine(directory, name);
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw Invalid();
            await using FileStream input = new(file, FileMode.Open, FileAccess.Read,
                FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            // The running total is checked as each file is added, so a folder whose files are each
            // under 512 MiB is still rejected once their sum passes it.
            if (input.Length is <= 0 or > MaximumBytes || (total += input.Length) > MaximumBytes)
                throw Invalid();
            files.Add(new(name, input.Length,
                Convert.ToHexStringLower(await SHA256.HashDataAsync(input, token))));
        }
        MediaToolProfile profile = new(1, directory, files.ToArray(),
            DateTimeOffset.UtcNow.ToString("O"));
        Validate(profile);
        return profile;
    }

    /// <summary>
    /// Fails if the folder now holds any extra or missing .exe/.dll file. Each stream is opened
    /// with FileShare.Read, so other processes can still read the file but can't write to it while
    /// it is held.
    /// </summary>
    internal static async Task<IDisposable> LockFiles(MediaToolProfile profile, CancellationToken token)
    {
        Validate(profile);
        string directory = LocalDirectory(profile.Directory);
        HeldFiles held = new();
        try
        {
            if (!FileNames(directory).SequenceEqual(
                    profile.Files.Select(x => x.Name).Order(StringComparer.OrdinalIgnoreCase),
                    StringComparer.OrdinalIgnoreCase)) throw Invalid();
            foreach (MediaToolFile entry in profile.Files)
            {
                token.ThrowIfCancellationRequested();
                string file = Path.Combine(directory, entry.Name);
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) throw Invalid();
                FileStream input = new(file, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
                // Added before the size and hash check, so a mismatch still closes this stream
                // through the catch block.
                held.Files.Add(input);
                if (input.Length != entry.Bytes || !Convert.ToHexStringLower(
                            await SHA256.HashDataAsync(input, token))
                        .Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw Invalid();
            }
            token.ThrowIfCancellationRequested();
            // The caller owns the result and must dispose it to release the files.
            return held;
        }
        catch
        {
            held.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Works on a private copy. The capability probe runs first, and the files stay locked while
    /// the JSON is written.
    /// </summary>
    public async Task Adopt(MediaToolProfile candidate, bool executeApproved, CancellationToken token)
    {
        if (!executeApproved)
            throw new ClientException("Запуск выбранного компонента не разрешён.");
        candidate = Clone(candidate);
        Validate(candidate);
        await MediaToolCapabilityProbe.Check(candidate, token);
        using IDisposable held = await LockFiles(candidate, token);
        token.ThrowIfCancellationRequested();
        string directory = Path.GetDirectoryName(Path.GetFullPath(file))!;
        Directory.CreateDirectory(directory);
        // The temp file sits in the same folder as the target, so Move with overwrite replaces the
        // saved selection in one step and readers never see half-written JSON.
        string temporary = Path.Combine(directory,
            Path.GetFileName(file) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            await System.IO.File.WriteAllBytesAsync(temporary,
                JsonSerializer.SerializeToUtf8Bytes(candidate), token);
            token.ThrowIfCancellationRequested();
            System.IO.File.Move(temporary, file, true);
        }
        finally
        {
            try
            {
                // Deleting a missing file doesn't throw, so after a successful Move this does
                // nothing; it only clears up after a failed write.
                System.IO.File.Delete(temporary);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Once the file is gone, Read returns null and no external tool is selected.
    /// </summary>
    public void UseFactory()
    {
        if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
    }

    private sealed class HeldFiles : IDisposable
    {
        internal readonly List<FileStream> Files = [];

        public void Dispose()
        {
            foreach (FileStream stream in Files) stream.Dispose();
        }
    }
}
