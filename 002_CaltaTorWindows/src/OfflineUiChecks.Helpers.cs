/*
 * Test helpers for offline UI checks: a streaming-recovery scenario, lookups that find WPF
 * controls by Tag, automation name, content or title, exception-capture wrappers, SHA-256 file
 * fingerprints, fixture builders and an in-memory vault. Most lookups use Single, so they throw
 * when no control or several controls match, and a changed layout fails loudly instead of acting
 * on the wrong control. The streaming check drives a player through fixture flags that the fixture
 * and the player share. It swaps the fixture's test publication and restores it in a finally
 * block, so later checks see the earlier fixture state.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks
{
    /// <summary>
    /// Opens a muted player on a substituted reel and injects two failures: one on open, and one
    /// mid-body, released through Gate. It then checks that the same player recovers, offers a
    /// retry button, and resumes at the saved position while staying paused.
    /// </summary>
    static async Task CheckStreamingRecovery(Shell shell, MediaStore store, List<string> checks)
    {
        var fixture = shell.Services.Fixture.Streaming;
        // Saved so the finally block can put the shared fixture back for later checks.
        var priorPublication = shell.Services.Fixture.TestPublication;
        shell.Services.Fixture.TestPublication = Json.Obj(
            ("id", "30000000-0000-0000-0000-000000000003"), ("user_id", "10000000-0000-0000-0000-000000000001"),
            ("content_kind", "reel"), ("visibility", "everyone"), ("media_type", "video"),
            ("media_url", "chat-media/streaming-h264.mp4"), ("media_authorized", true),
            ("content", "Проверка восстановления видео"), ("created_at", DateTimeOffset.UtcNow.AddMinutes(-1)),
            ("trim_start_pct", 0), ("trim_end_pct", 100));
        var lease = shell.Services.Accounts.Capture();
        var item = await shell.Services.Publications.Current(lease, "30000000-0000-0000-0000-000000000003");
        // RunContinuationsAsynchronously stops TrySetResult, called from this UI-side code, from
        // running whatever awaits Gate inline on this thread.
        fixture.Gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
        fixture.HoldBody = true; fixture.FailOpenOnce = true;
        var player = new PublicationPlayer(shell, lease, store, item,
            new PublicationPlaybackPreferences { Muted = true });
        var window = new Window
        { Owner = shell, Width = 700, Height = 560, Content = player, Title = "Проверка восстановления потока" };
        window.Show();
        try
        {
            await Until(() => player.Ready);
            // FailOpenOnce reading false after Ready shows that the fixture consumed the one-shot
            // open failure.
            Assert(player.Playing && !fixture.FailOpenOnce,
                "Opening HTTP503 recovers on the same player without a duplicate child", checks);
            var video = Descendants<VideoSurface>(player).Single();
            // Waiting past 0.15 s gives a non-zero paused position, so the later resume comparison
            // means something.
            await Until(() => video.Position.TotalSeconds > .15);
            player.Pause();
            var paused = video.Position.TotalSeconds;
            // FailBodyOnce is set before Gate completes, so the failure is already armed when the
            // held body continues.
            fixture.FailBodyOnce = true; fixture.Gate.TrySetResult();
            await Until(() => Descendants<Button>(player).Any(b =>
                Equals(b.Content, "Повторить загрузку") && b.Visibility == Visibility.Visible));
            Assert(!player.Ready, "A midstream network failure exposes an actionable retry", checks);
            // Cleared before the retry so that the retried request is not held as well.
            fixture.HoldBody = false;
            Descendants<Button>(player).Single(b => Equals(b.Content, "Повторить загрузку"))
                .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Until(() => player.Ready);
            // The 250 ms pause gives unwanted autoplay time to show. The position tolerance is 0.1
            // s: paused at 0.30 s, anything from 0.20 s passes.
            await Task.Delay(250);
            Assert(!player.Playing && video.Position.TotalSeconds >= paused - .1,
                "Retry restores the saved position and respects the paused state", checks);
        }
        finally
        {
            // Runs whether or not Gate was completed above; TrySetResult does nothing on a task
            // that has already completed.
            fixture.HoldBody = fixture.FailOpenOnce = fixture.FailBodyOnce = false;
            fixture.Gate.TrySetResult();
            player.Dispose(); window.Close();
            shell.Services.Fixture.TestPublication = priorPublication;
        }
    }

    internal static bool SystemDark = true;

    /// <summary>
    /// Returns null when no visible window has that title, and throws if more than one does.
    /// </summary>
    internal static Window? AlbumDownloadDialog() => Application.Current.Windows.OfType<Window>()
        .SingleOrDefault(w => w.IsVisible && w.Title == "Скачать вложения — CaltaTor");
    internal static string AlbumSummary(Window dialog) => Descendants<TextBlock>(dialog)
        .Single(t => Equals(t.Tag, "album-download-summary")).Text;
    internal static Button AlbumDownloadButton(Window window, string name) => Descendants<Button>(window)
        .Single(b => AutomationProperties.GetName(b) == name);
    internal static Button AlbumAction(Window window, string text) => Descendants<Button>(window)
        .Single(b => b.Content as string == text);
    internal static MediaViewer? Viewer() => Application.Current.Windows.OfType<MediaViewer>()
        .SingleOrDefault(w => w.IsVisible);
    internal static Button History(Window w, string label) => Descendants<Button>(w)
        .Single(b => AutomationProperties.GetName(b) == label);
    internal static int Rows(Window w) => Descendants<Button>(w)
        .Count(b => b.Tag as string == "history-result");
    /// <summary>
    /// string.Contains(string) is an ordinal, case-sensitive substring match.
    /// </summary>
    internal static bool Text(Window w, string value) => Descendants<TextBlock>(w)
        .Any(t => t.Text.Contains(value));
    /// <summary>
    /// UpdateLayout runs after the click so that sizes and visibility reflect the click before the
    /// caller asserts on them.
    /// </summary>
    internal static void Click(Window w, string label) { History(w, label).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); w.UpdateLayout(); }
    /// <summary>
    /// Returns true only if the panel and every button and text box inside it are disabled; All is
    /// true when a panel has no such children.
    /// </summary>
    internal static bool FullyDisabled(LiveSessionWindow view)
    {
        var panel = Descendants<DockPanel>(view).Single(p => p.Tag is "live-interactions");
        return !panel.IsEnabled && Descendants<Button>(panel).All(b => !b.IsEnabled) && Descendants<TextBox>(panel).All(t => !t.IsEnabled);
    }

    /// <summary>
    /// Only ClientException maps to true; any other exception propagates to the caller.
    /// </summary>
    internal static bool CaughtClient(Action action)
    {
        try { action(); return false; } catch (ClientException) { return true; }
    }
    /// <summary>
    /// The action is awaited, so a ClientException faulting the returned task is caught too, not
    /// only a synchronous throw.
    /// </summary>
    internal static async Task<bool> CaughtClient(Func<Task> action)
    {
        try { await action(); return false; } catch (ClientException) { return true; }
    }
    internal static IEnumerable<Button> MessageReactions(Shell shell) =>
        Descendants<Button>(shell).Where(button => button.Tag as string == "message-reaction");
    internal static string ReactionName(Button button) => AutomationProperties.GetName(button);

    /// <summary>
    /// Each entry is the file name plus its SHA-256 hex, sorted by path. Comparing two results
    /// detects a changed byte, an added file or a removed file. Throws if the folder does not
    /// exist.
    /// </summary>
    internal static string VaultFingerprint() => string.Join('|',
        Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "ui-test-vault")).Order()
            .Select(file => Path.GetFileName(file) + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)))));

    /// <summary>
    /// Uses full paths across every matching temp folder; yields an empty string when no such
    /// folders exist.
    /// </summary>
    internal static string TempMediaFingerprint() => string.Join('|',
        Directory.EnumerateDirectories(Path.GetTempPath(), "CaltaTor-media-*").Order()
            .SelectMany(folder => Directory.EnumerateFiles(folder).Order())
            .Select(file => file + Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)))));

    private static PublicationEditorWindow Open(Shell shell)
    {
        // The publish callback throws, so any attempt to publish during the controls test surfaces
        // as an exception.
        var view = new PublicationEditorWindow(shell, false, () => throw new InvalidOperationException("Native editor controls test must not publish"));
        view.Show();
        return view;
    }

    private static System.Windows.Controls.Button Native(System.Windows.Window window, string name) =>
        Descendants<System.Windows.Controls.Button>(window).Single(button => System.Windows.Automation.AutomationProperties.GetName(button) == name);

    internal static void Activate(System.Windows.Window window, string name) =>
        Native(window, name).RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));

    /// <summary>
    /// Items[0] as string is null for non-string items, so such combo boxes never match.
    /// </summary>
    internal static System.Windows.Controls.ComboBox InstalledReferenceSelector(System.Windows.Window window, string first) =>
        Descendants<System.Windows.Controls.ComboBox>(window)
            .Single(combo => combo.Items.Count > 0 && combo.Items[0] as string == first);

    /// <summary>
    /// Builds a session whose expiry is one hour from now in Unix seconds, with 32-character filler
    /// tokens.
    /// </summary>
    internal static CaltaTor.Core.Session Session(string id) => new(id, "+79990000000",
        new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600);
    internal static bool HostileGuardRejected(Action action)
    {
        try { action(); return false; }
        catch (ClientException) { return true; }
    }

    /// <summary>
    /// Creates a uniquely named folder containing a marker file written as UTF-8 without a BOM.
    /// With the default, the marker's second line is the same GUID as the folder name. Any other
    /// contents are written verbatim to produce non-matching markers.
    /// </summary>
    private static string OwnerWorkspace(string root, string contents = "valid")
    {
        var guid = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(root, "session-" + guid);
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, ".caltator-editor-owner"),
            contents == "valid" ? "CaltaTor.Editor.Workspace.v1\n" + guid + "\n" : contents, new UTF8Encoding(false));
        return folder;
    }

    internal static System.Windows.Controls.TextBox CaptionInput(System.Windows.Window window) =>
        Descendants<System.Windows.Controls.TextBox>(window).Single(t => t.Tag as string == "reel-caption-text");
    internal static System.Windows.Controls.Button CaptionSave(System.Windows.Window window) =>
        Descendants<System.Windows.Controls.Button>(window).Single(b => b.Tag as string == "reel-caption-save");
    internal static System.Windows.Controls.Button CaptionRefresh(System.Windows.Window window) =>
        Descendants<System.Windows.Controls.Button>(window).Single(b => b.Tag as string == "reel-caption-refresh");
    internal static System.Windows.Controls.TextBlock CaptionStatus(System.Windows.Window window) =>
        Descendants<System.Windows.Controls.TextBlock>(window).Single(t => t.Tag as string == "reel-caption-status");
    internal static void ClickCaption(System.Windows.Controls.Button button)
    {
        // RaiseEvent runs Click handlers even on a disabled button, so this guard keeps a test
        // from passing through an action the UI would block.
        if (!button.IsEnabled) throw new InvalidOperationException("Caption test tried a disabled action.");
        button.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
    }

    /// <summary>
    /// The id pads n to 12 digits, so n = 7 ends in 000000000007. Only comment 1 reports one reply,
    /// and a null parent marks a top-level comment.
    /// </summary>
    internal static JsonObject Comment(int n, string? parent = null) => Json.Obj(
        ("id", $"70000000-0000-0000-0000-{n:D12}"), ("status_id", "30000000-0000-0000-0000-000000000003"),
        ("parent_id", parent), ("state", "visible"), ("body", $"Комментарий {n}"),
        ("author", new { display_name = "Тестовый зритель" }), ("replies_count", n == 1 ? 1 : 0));

    /// <summary>
    /// An in-memory IVault that stores values as JSON strings. Read returns default for unknown
    /// names. AfterRead fires even on a miss, and AfterWrite fires after the value is stored, so
    /// tests can act between vault operations. Delete fires no hook.
    /// </summary>
    private sealed class EditorTestVault : CaltaTor.Core.IVault
    {
        internal readonly Dictionary<string, string> Data = new();
        internal Action<string>? AfterRead;
        internal Action<string>? AfterWrite;
        public T? Read<T>(string name)
        {
            T? value = Data.TryGetValue(name, out var json) ? JsonSerializer.Deserialize<T>(json) : default;
            AfterRead?.Invoke(name);
            return value;
        }
        public void Write<T>(string name, T value)
        {
            Data[name] = JsonSerializer.Serialize(value);
            AfterWrite?.Invoke(name);
        }
        public void Delete(string name) => Data.Remove(name);
    }
}
