/*
 * Runs the offline UI check scenarios for the shell and records their outcome. Run picks one
 * scenario from the command-line flags, testing them in a fixed order. With no recognised flag, it
 * runs the full suite. Most scenarios sign in with the same fixture session, show the main window,
 * call one or more Check methods that share the checks list, and log out. The first exception
 * stops the run and is logged with a screenshot. It then counts as the single failure in
 * ui-test-result.json, which is written in either case before the shell closes. Snapshot,
 * CheckInlineVideo and CheckViewerLayout are helpers used by the checks.
 */
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;
using WpfMedia = System.Windows.Media;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks
{
    public static async Task Run(Shell shell)
    {
        // checks collects the labels reported through Assert, and its count becomes the passed
        // total in the result file.
        var checks = new List<string>();
        // At most one failure is recorded, because the first exception ends the run.
        string? failure = null;
        try
        {
            // The flags are tested with else-if in this order, so if several are given, only the
            // first one in this chain runs, whatever their order on the command line.
            if (Environment.GetCommandLineArgs().Contains("--album-download-check"))
            {
                // Fixture session: an account id, a phone number, two 32-character strings and an
                // expiry one hour past the current Unix time.
                shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
                shell.ShowMain();
                await CheckAlbumDownloads(shell, checks);
                await shell.Logout();
            }
            else if (Environment.GetCommandLineArgs().Contains("--album-check"))
            {
                shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
                shell.ShowMain();
                await CheckChatAlbums(shell, checks);
                await shell.Logout();
            }
            else if (Environment.GetCommandLineArgs().Contains("--content-save-check"))
            {
                shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
                shell.ShowMain();
                await CheckContentSave(shell, checks);
                await shell.Logout();
            }
            else if (Environment.GetCommandLineArgs().Contains("--media-component-check"))
            {
                // This scenario runs without accepting a session or logging out here.
                await CheckMediaToolComponent(shell, checks);
            }
            else if (Environment.GetCommandLineArgs().Contains("--received-video-check"))
            {
                shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
                shell.ShowMain();
                await CheckReceivedVideo(shell, checks);
                await shell.Logout();
            }
            else if (Environment.GetCommandLineArgs().Contains("--live-status-check"))
            {
                shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
                shell.ShowMain();
                await CheckLiveStatus(shell, checks);
                await shell.Logout();
            }
            else if (Environment.GetCommandLineArgs().Contains("--publication-editor-check"))
            {
                // The native editor check and CheckPublicationEditor run first. The latter ends
                // with its own logout, so a new session is accepted before the Reel caption check.
                await CheckPublicationEditorNative(shell, checks);
                await CheckPublicationEditor(shell, checks);
                shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
                shell.ShowMain();
                await CheckReelCaptionEditing(shell, checks);
                await shell.Logout();
            }
            else if (Environment.GetCommandLineArgs().Contains("--voice-once-check"))
            {
                // No session is accepted before the voice checks; only the logout follows them.
                await CheckOnceVoiceAudio(shell, checks);
                await CheckOnceVoiceIntegration(shell, checks);
                await shell.Logout();
            }
            else if (Environment.GetCommandLineArgs().Contains("--streaming-check"))
            {
                shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
                shell.ShowMain();
                await CheckVideoStreaming(shell, checks);
                await shell.Logout();
            }
            else if (Environment.GetCommandLineArgs().Contains("--caption-check"))
            {
                shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
                shell.ShowMain();
                await CheckCaptionEditing(shell, checks);
                await shell.Logout();
            }
            else if (Environment.GetCommandLineArgs().Contains("--realtime-check"))
            {
                shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
                shell.ShowMain();
                // The reaction check runs after the realtime check in the same session.
                await CheckChatRealtime(shell, checks);
                await CheckMessageReactions(shell, checks);
                await shell.Logout();
            }
            else if (Environment.GetCommandLineArgs().Contains("--reaction-check"))
            {
                shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
                shell.ShowMain();
                await CheckMessageReactions(shell, checks);
                await shell.Logout();
                // With this flag, the run also asserts that logout leaves no current account.
                Assert(shell.Services.Accounts.Current is null, "Reactions account logout closes cleanly", checks);
            }
            else
            {
                // After a short 150 ms wait, the full suite starts with the auth entry check,
                // before any session exists.
                await Task.Delay(150);
                await CheckAuthEntry(shell, checks);
                // Writes a throwaway vault entry, reads it back and deletes it, so the key does
                // not remain between runs.
                shell.Services.Vault.Write("ui-roundtrip", "test-only-value");
                Assert(shell.Services.Vault.Read<string>("ui-roundtrip") == "test-only-value", "Windows DPAPI store roundtrip", checks);
                shell.Services.Vault.Delete("ui-roundtrip");

                shell.Services.Accounts.Accept(new Session("10000000-0000-0000-0000-000000000001", "+79990000000", new string('t', 32), new string('r', 32), DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3600));
                shell.ShowMain();
                await Until(() => Descendants<Button>(shell).Any(b => b.Tag as string == "conversation"));
                // Buttons are pressed by raising ButtonBase.ClickEvent directly on the found
                // control.
                Descendants<Button>(shell).First(b => b.Tag as string == "conversation").RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await Until(() => Descendants<TextBlock>(shell).Any(t => t.Text.Contains("Локальная проверка интерфейса. Это")));
                Assert(Descendants<TextBox>(shell).Any(t => t.AcceptsReturn && t.IsEnabled), "Chat opens native composer", checks);
                var input = Descendants<TextBox>(shell).Single(t => t.AcceptsReturn);
                input.Text = "Проверка отправки Windows";
                var send = Descendants<Button>(shell).Single(b => System.Windows.Automation.AutomationProperties.GetName(b) == "Отправить");
                // Send is raised twice in a row: the fixture must record exactly one POST. The
                // second click must not start a recording once the button has switched back to the
                // microphone.
                send.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                send.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                // Waiting for one POST and an empty outbox shows that the send completed and
                // nothing was left queued.
                await Until(() => shell.Services.Fixture!.Posted == 1 && shell.Services.Outbox.List(shell.Services.Accounts.Capture()).Count == 0);
                Assert(input.Text == "" && shell.Services.Fixture.Posted == 1, "Send clears captured draft without duplicate POST", checks);
                Assert(!Descendants<TextBlock>(shell).Any(t => t.Text.StartsWith("● Запись")) && System.Windows.Automation.AutomationProperties.GetName(send).StartsWith("Записать"), "Send changes back to microphone without starting a recording on double click", checks);
                // Shrinking the window to 840×620 checks that the send button is still at least 40
                // high and the input wider than 90.
                shell.Width = 840;
                shell.Height = 620;
                shell.UpdateLayout();
                Assert(send.ActualHeight >= 40 && input.ActualWidth > 90, "Composer fits narrow Windows window", checks);

                // The fixture is expected to start with three unread notifications, and the bell's
                // automation name must show that count.
                await Until(() => shell.Notifications.Unread == 3);
                Assert(Descendants<Button>(shell).Any(b => System.Windows.Automation.AutomationProperties.GetName(b) == "Уведомления · непрочитанных: 3"), "Bell exposes the shared unread counter", checks);
                shell.Navigate("notifications");
                await Until(() => Descendants<TextBlock>(shell).Any(t => t.Text.Contains("Тестовый подписчик")));
                Snapshot(shell, "ui-notifications.png");
                var readAll = Descendants<Button>(shell).Single(b => System.Windows.Automation.AutomationProperties.GetName(b) == "Прочитать все");
                // Read all must bring the unread count to 0 and disable its own button; back on
                // chats, the bell's name loses its counter.
                readAll.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await Until(() => shell.Notifications.Unread == 0);
                Assert(!readAll.IsEnabled, "Read all updates the authoritative unread counter", checks);
                shell.Navigate("chats");
                Assert(Descendants<Button>(shell).Any(b => System.Windows.Automation.AutomationProperties.GetName(b) == "Уведомления"), "Read notifications remove the bell badge", checks);

                shell.Navigate("profile");
                await Until(() => Descendants<TextBox>(shell).Any(t => t.Text == "Тестовый профиль"));
                // The profile page must have exactly three text boxes: name, username and bio.
                Assert(Descendants<TextBox>(shell).Count() == 3, "Profile loads editable name username and bio", checks);
                Assert(Descendants<Button>(shell).Any(b => System.Windows.Automation.AutomationProperties.GetName(b) == "Выбрать аккаунт"), "Profile phone exposes the account picker", checks);

                shell.Navigate("settings");
                // Settings load asynchronously, so the test waits for at least seven check boxes
                // before asserting that count.
                await Until(() => Descendants<CheckBox>(shell).Count() >= 7);
                Assert(Descendants<CheckBox>(shell).Count() >= 7, "Settings load privacy and encryption controls", checks);
                await CheckThemes(shell, checks);
                await CheckSettingsProfileAndSearch(shell, checks);
                await CheckSounds(shell, checks);

                // All seven section names must be present as navigation buttons at the current
                // window size.
                Assert(new[] { "Reels", "Истории", "Звонки", "Контакты", "Чаты", "Профиль", "Настройки" }.All(name => Descendants<Button>(shell).Any(b => System.Windows.Automation.AutomationProperties.GetName(b) == name)), "Expanded desktop navigation includes all seven sections", checks);
                shell.Navigate("contacts");
                await Until(() => Descendants<TextBlock>(shell).Any(t => t.Text.StartsWith("Контактов пока нет")));
                Assert(true, "Contacts render a useful empty state", checks);
                shell.Navigate("stories");
                // Stories and Reels are shown in the separate PublicationViewer window, which is
                // closed before returning to chats.
                await Until(() => Descendants<TextBlock>(shell.PublicationViewer!).Any(t => t.Text == "Пока нет доступных историй"));
                Assert(true, "Stories respect the empty authorized feed", checks);
                shell.Navigate("reels");
                await Until(() => Descendants<TextBlock>(shell.PublicationViewer!).Any(t => t.Text == "Пока нет Reels"));
                Assert(true, "Reels validate and render the feed contract", checks);
                shell.PublicationViewer!.Close();
                shell.Navigate("chats");
                await Until(() => Descendants<TextBox>(shell).Any(t => t.AcceptsReturn));
                var attach = Descendants<Button>(shell).Single(b => System.Windows.Automation.AutomationProperties.GetName(b) == "Прикрепить фото, видео или файл");
                attach.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                await Until(() => attach.ContextMenu?.IsOpen == true);
                // The attachment menu headers must match in exactly this order.
                Assert(attach.ContextMenu!.Items.OfType<MenuItem>().Select(m => m.Header).SequenceEqual(new object[] { "Фото и видео", "Файл", "Музыка", "Эмодзи" }), "Attachment menu exposes supported mobile actions", checks);
                attach.ContextMenu.IsOpen = false;
                // A 3-byte file with an unknown extension is written beside the app and passed to
                // AttachmentComposer. Its callback only counts queued sends, and none may happen
                // while the preview is merely shown. The file is deleted once the composer closes.
                var localFile = Path.Combine(AppContext.BaseDirectory, "attachment-ui-test.unknown");
                await File.WriteAllBytesAsync(localFile, new byte[] { 1, 2, 3 });
                var queued = 0;
                var confirm = new AttachmentComposer(shell, shell.Services.Accounts.Capture(), "30000000-0000-0000-0000-000000000003", "Избранное", null, [localFile], _ => queued++);
                confirm.Show();
                await Until(() => confirm.IsLoaded);
                Assert(queued == 0 && Descendants<TextBlock>(confirm).Any(t => t.Text == "attachment-ui-test.unknown"), "Arbitrary file preview does not send before confirmation", checks);
                confirm.Close();
                File.Delete(localFile);
                // The remaining feature checks run one after another in this order; the first one
                // to throw skips all that follow.
                await CheckContacts(shell, checks);
                await CheckConnection(shell, checks);
                await CheckRecording(shell, checks);
                await CheckMediaViewers(shell, checks);
                await CheckVideoStreaming(shell, checks);
                await CheckReelsReliability(shell, checks);
                await CheckLive(shell, checks);
                await CheckLiveRecovery(shell, checks);
                await CheckLiveStatus(shell, checks);
                await CheckChannels(shell, checks);
                await CheckHistory(shell, checks);
                await CheckCaptionEditing(shell, checks);
                await CheckOnceVoiceAudio(shell, checks);
                await CheckOnceVoiceIntegration(shell, checks);
                await CheckChatRealtime(shell, checks);
                await CheckMessageReactions(shell, checks);
                await CheckReceivedVideo(shell, checks);
                await CheckContentSave(shell, checks);
                await CheckChatAlbums(shell, checks);
                await CheckAlbumDownloads(shell, checks);
                await shell.Logout();
                // After logout, the login view must appear and no account may remain current.
                await Until(() => Descendants<LoginView>(shell).Any());
                Assert(shell.Services.Accounts.Current is null, "Logout returns to login and clears session", checks);
            }
        }
        catch (Exception failureException)
        {
            // The failure text keeps only the exception's type name and message. The full
            // exception goes to ui-failure-details.log, and the window is captured as
            // ui-failure.png.
            failure = $"{failureException.GetType().Name}: {failureException.Message}";
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "ui-failure-details.log"), failureException.ToString());
            Snapshot(shell, "ui-failure.png");
        }
        // The result file is written on both paths: passed is the number of collected checks, and
        // failed is 0 or 1.
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "ui-test-result.json"), JsonSerializer.Serialize(new { passed = checks.Count, failed = failure is null ? 0 : 1, checks, failure }, new JsonSerializerOptions { WriteIndented = true }));
        shell.Close();
    }

    /// <summary>
    /// Runs a layout pass, renders the window through Rendered and saves the image as PNG in the
    /// application directory; File.Create replaces any existing file with that name.
    /// </summary>
    private static void Snapshot(Window window, string name)
    {
        window.UpdateLayout();
        var bitmap = Rendered(window);
        var encoder = new WpfMedia.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(WpfMedia.Imaging.BitmapFrame.Create(bitmap));
        using var stream = File.Create(Path.Combine(AppContext.BaseDirectory, name));
        encoder.Save(stream);
    }

    /// <summary>
    /// Checks that an autoplay inline preview only decodes video while it is scrolled into view.
    /// </summary>
    private static async Task CheckInlineVideo(Shell shell, MediaStore store, List<string> checks)
    {
        var stack = new StackPanel();
        // The 700-high spacer pushes the preview below the viewport of the 440-high window, so it
        // starts off-screen.
        stack.Children.Add(new Border { Height = 700 });
        var preview = new MediaPreview(store, "chat-media/scroll-test.mp4", true, "0:02", () => { }, autoplay: true);
        stack.Children.Add(preview);
        ScrollViewer scroll = Ui.Scroll(stack);
        Window window = new() { Owner = shell, Title = "Проверка автопоказа", Width = 540, Height = 440, Content = scroll, Background = Ui.Background };
        window.Show();
        try
        {
            // Layout is updated after loading, so the off-screen state is checked on a measured
            // page.
            await Until(() => preview.IsLoaded);
            window.UpdateLayout();
            Assert(!preview.AutoPlaying, "Offscreen video does not start a decoder", checks);

            // Scrolling to the end reveals the preview, which must then autoplay muted.
            scroll.ScrollToEnd();
            await Until(() => preview.AutoPlaying);
            Assert(Descendants<VideoSurface>(preview).Single().IsMuted, "Scrolling reveals and autoplays video silently", checks);

            scroll.ScrollToTop();
            await Until(() => !preview.AutoPlaying);
            // Once scrolled away, no VideoSurface may remain in the preview, which shows the
            // decoder was released rather than paused.
            Assert(!Descendants<VideoSurface>(preview).Any(), "Scrolling away releases the inline video decoder", checks);

            scroll.ScrollToEnd();
            await Until(() => preview.AutoPlaying);
            Assert(true, "Returning to a video resumes automatic playback", checks);
        }
        finally
        {
            // The window is closed even if a step fails; the final assertion after it runs only
            // when the steps succeeded.
            window.Close();
        }
        Assert(!preview.AutoPlaying, "Closing its window releases inline playback", checks);
    }

    /// <summary>
    /// Checks the viewer's layout: the controls grid must start at or below the stage's bottom edge
    /// and stay under 110 high, and the stage must be within 60 of the viewer's width.
    /// </summary>
    private static void CheckViewerLayout(MediaViewer viewer, List<string> checks)
    {
        viewer.UpdateLayout();
        var stage = Descendants<Grid>(viewer).Single(g => g.Tag as string == "media-viewer-stage");
        var controls = Descendants<Grid>(viewer).Single(g => g.Tag as string == "media-viewer-controls");
        // Both points are translated into viewer coordinates, so the stage bottom and the controls
        // top are compared in one space.
        double stageBottom = stage.TranslatePoint(new System.Windows.Point(0, stage.ActualHeight), viewer).Y;
        double controlTop = controls.TranslatePoint(new System.Windows.Point(), viewer).Y;
        Assert(controlTop >= stageBottom && controls.ActualHeight < 110 && stage.ActualWidth > viewer.ActualWidth - 60, "Video fills the width with compact controls below it", checks);
    }
}
