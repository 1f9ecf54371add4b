using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;

/// <summary>
/// Runs ffmpeg or ffprobe as a child process: no shell, no window, a minimal environment, closed
/// input, output capped at 32 MiB (errors at 1 MiB), and the whole process tree killed on
/// cancellation, on timeout or past a cap. The tools come from the folder given to the
/// constructor, else from the given or the user's adopted profile (its files locked and re-hashed
/// for the run), else from the verified embedded bundle.
/// </summary>
public sealed class PublicationMediaTool
{
    private const int OutputBudget = 32 * 1024 * 1024, ErrorBudget = 1024 * 1024;
    private static readonly string[] KeptVariables = ["SystemRoot", "windir", "TEMP", "TMP"];
    private readonly string? directory;
    private readonly MediaToolProfile? profile;

    /// <summary>Receives the error output of a run, line by line.</summary>
    public Action<string>? Diagnostic { get; set; }

    public PublicationMediaTool(string? directory = null) => this.directory = directory;

    public PublicationMediaTool(MediaToolProfile profile) => this.profile = profile;

    /// <summary>Returns the standard output; a non-zero exit code throws ClientException.</summary>
    public async Task<string> Run(bool probe, IReadOnlyList<string> arguments, TimeSpan timeout, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        IDisposable? held = null;
        try
        {
            string folder;
            if (directory is not null) folder = directory;
            else if ((profile ?? Adopted()) is { } chosen) { held = await MediaToolSelection.LockFiles(chosen, cancellation); folder = chosen.Directory; }
            else folder = Path.Combine(await MediaToolBundle.Ensure(cancellation), "MediaTools");
            var file = Path.Combine(folder, probe ? "ffprobe.exe" : "ffmpeg.exe");
            if (!File.Exists(file)) throw new ClientException("Видеокомпонент не найден. Выберите его в настройках.");
            var start = new ProcessStartInfo(file)
            {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = folder,
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true
            };
            foreach (var argument in arguments) start.ArgumentList.Add(argument);
            var kept = KeptVariables.Select(name => (name, value: System.Environment.GetEnvironmentVariable(name))).ToArray();
            start.Environment.Clear();
            foreach (var (name, value) in kept) if (value is not null) start.Environment[name] = value;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            deadline.CancelAfter(timeout);
            using var process = Process.Start(start) ?? throw new ClientException("Не удалось запустить видеокомпонент.");
            process.StandardInput.Close();
            using (deadline.Token.Register(() => Kill(process)))
            {
                var output = Drain(process.StandardOutput.BaseStream, OutputBudget, process);
                var errors = Drain(process.StandardError.BaseStream, ErrorBudget, process);
                Exception? failure = null;
                try { await Task.WhenAll(output, errors); }
                catch (Exception error) { failure = error; Kill(process); }
                await process.WaitForExitAsync(CancellationToken.None);
                cancellation.ThrowIfCancellationRequested();
                if (deadline.IsCancellationRequested) throw new ClientException("Обработка видео заняла слишком много времени.");
                if (failure is not null) ExceptionDispatchInfo.Throw(failure);
                foreach (var line in Encoding.UTF8.GetString(errors.Result).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) Diagnostic?.Invoke(line);
                if (process.ExitCode != 0) throw new ClientException("Видеокомпонент не смог обработать файл.");
                return Encoding.UTF8.GetString(output.Result);
            }
        }
        catch (Win32Exception) { throw new ClientException("Не удалось запустить видеокомпонент."); }
        finally { held?.Dispose(); }
    }

    /// <summary>A broken saved choice is reported rather than silently replaced by the bundle.</summary>
    private static MediaToolProfile? Adopted()
    {
        var session = MediaToolSelection.Default.ReadSession();
        return session.Error is { } error ? throw new ClientException(error) : session.Profile;
    }

    private static async Task<byte[]> Drain(Stream stream, int budget, Process process)
    {
        using var collected = new MemoryStream();
        var buffer = new byte[81920];
        for (int read; (read = await stream.ReadAsync(buffer)) > 0;)
        {
            if (collected.Length + read > budget)
            {
                Kill(process);
                throw new ClientException("Видеокомпонент вернул слишком много данных.");
            }
            collected.Write(buffer, 0, read);
        }
        return collected.ToArray();
    }

    private static void Kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
        catch (Win32Exception) { }
    }

    /// <summary>
    /// Reads the first video stream through the MP4/MOV demuxer only (no references, no other
    /// protocols), so a renamed playlist or another format is refused.
    /// </summary>
    public async Task<PublicationMediaInfo> InspectVideo(string path, CancellationToken cancellation)
    {
        var unreadable = new ClientException("Не удалось прочитать видео. Выберите файл MP4 или MOV.");
        if (!File.Exists(path) || new FileInfo(path).Length == 0) throw unreadable;
        var text = await Run(true, ["-v", "error", "-hide_banner", "-protocol_whitelist", "file,pipe", "-f", "mov", "-enable_drefs", "0", "-use_absolute_path", "0",
            "-show_entries", "stream=codec_type,codec_name,width,height:format=duration", "-of", "json", path], TimeSpan.FromSeconds(20), cancellation);
        JsonNode? root;
        try { root = JsonNode.Parse(text); } catch (JsonException) { throw unreadable; }
        var streams = (root?["streams"] as JsonArray)?.OfType<JsonObject>().ToArray() ?? [];
        var video = streams.FirstOrDefault(s => Json.Text(s, "codec_type") == "video") ?? throw unreadable;
        var info = new PublicationMediaInfo((int)Json.Number(video, "width"), (int)Json.Number(video, "height"), Json.Number(root?["format"], "duration"),
            streams.Any(s => Json.Text(s, "codec_type") == "audio"), Json.Text(video, "codec_name"));
        return info.Width > 0 && info.Height > 0 && info.Duration > 0 ? info : throw unreadable;
    }
}
