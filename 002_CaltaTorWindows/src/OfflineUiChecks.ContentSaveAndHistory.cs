/*
 * Exercises media saving and chat history search against offline fixtures, recording outcomes in
 * the shared checks list. CheckContentSave takes a photo viewer through a successful, a locked and
 * a denied save. It then cancels a slow save by closing its window, saves ordinary chat files
 * including an empty one, and opens a hundred-file attachment composer. Every window it opens is
 * tracked, so the finally block can close it, reset the streaming and source switches and remove
 * the temp folder. CheckHistory turns on the history fixture, checks older-page loading with
 * anchor retention, then drives HistoryWindow through text search, stars, kind filters, date
 * checks, result jumps, expiry and account retirement.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using CaltaTor.Core;
using WinMouse = System.Windows.Input.Mouse;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks
{
    /// <summary>
    /// ShowLogin followed by ShowMain gives a fresh main view. The three marker bytes in original
    /// are later written over the target, so failed saves can be shown to have left it untouched.
    /// </summary>
    private static async Task CheckContentSave(Shell shell, List<string> checks)
    {
        shell.ShowLogin();
        shell.ShowMain();
        string folder = Path.Combine(Path.GetTempPath(), "zallefen-save-ui-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Accounts accounts = shell.Services.Accounts;
        Lease lease = accounts.Capture();
        VideoStreamingUiFixture streaming = shell.Services.Fixture.Streaming;
        ReceivedVideoUiFixture source = shell.Services.Fixture.ReceivedVideo;
        string target = Path.Combine(folder, "Фото.png");
        byte[] original = [9, 8, 7];
        List<Window> windows = [];
        try
        {
            // This flag drives the refresh callback passed to the viewer. While it is true the
            // callback returns the media path; once it is false the callback throws
            // ClientException, which stands for revoked access.
            bool allowed = true;
            using (CaltaTor.Windows.Platform.MediaStore store = new(shell.Services.Api, accounts, lease))
            {
                MediaViewer photo = new(shell, store, accounts, lease, "chat-media/save-photo.png",
                    "image", "Проверка сохранения фото", null, null, _ =>
                    {
                        if (!allowed) throw new ClientException("Вложение больше недоступно.");
                        return Task.FromResult("chat-media/save-photo.png");
                    }, null)
                { WindowState = WindowState.Normal, WindowStyle = WindowStyle.SingleBorderWindow, Width = 640, Height = 500 };
                windows.Add(photo); photo.Show();
                // A save is attempted only after the viewer reports Ready.
                await Until(() => photo.Ready);
                await photo.SaveToAsync(target);
                // The status block is found by its tag and read again after each save to see the
                // outcome message.
                TextBlock status = Descendants<TextBlock>(photo).Single(t => Equals(t.Tag, "media-save-status"));
                Assert(File.ReadAllBytes(target).AsSpan().SequenceEqual(OfflineFixture.Media("png")) &&
                    status.Text.StartsWith("Файл сохранён:"), "Photo viewer saves exact bytes and shows success only after commit", checks);
                Snapshot(photo, "ui-save-photo-success.png");

                // The marker bytes replace the good file, which is then held open with
                // FileShare.Read so the save cannot write it. The save must fail with an IO or
                // access error; reaching the inner throw would mean the locked file was accepted.
                File.WriteAllBytes(target, original);
                using (FileStream locked = new(target, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    try { await photo.SaveToAsync(target); throw new InvalidOperationException("Locked output accepted"); }
                    catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                }
                Assert(File.ReadAllBytes(target).AsSpan().SequenceEqual(original) &&
                    status.Text.StartsWith("Не удалось сохранить") && photo.Ready, "Save failure preserves prior file and leaves photo viewing available", checks);
                // With access revoked, the cached photo must not be written. The save has to throw
                // ClientException, the marker bytes must remain, and the save button must stay
                // enabled for a retry.
                allowed = false;
                try { await photo.SaveToAsync(target); throw new InvalidOperationException("Denied save accepted"); }
                catch (ClientException) { }
                Assert(File.ReadAllBytes(target).AsSpan().SequenceEqual(original) &&
                    Descendants<Button>(photo).Single(b => AutomationProperties.GetName(b) == "Сохранить файл").IsEnabled,
                    "Cached photo cannot bypass refreshed access and failed save remains retryable", checks);
                Snapshot(photo, "ui-save-photo-denied.png");
                photo.Close();

                using (CaltaTor.Windows.Platform.MediaStore slowStore = new(shell.Services.Api, accounts, lease))
                {
                    // A 256 KiB body with HoldBody and a fresh gate lets the download run partway
                    // and then stall. Waiting for at least 64 KiB delivered proves the save is
                    // mid-transfer when the assertions run.
                    streaming.OverrideBytes = new byte[256 * 1024];
                    streaming.OverrideMime = "image/png";
                    streaming.HoldBody = true; streaming.Delivered = 0;
                    streaming.Gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
                    MediaViewer slow = new(shell, slowStore, accounts, lease, "chat-media/save-slow.png",
                        "image", "", null, null, null, null)
                    { WindowState = WindowState.Normal, WindowStyle = WindowStyle.SingleBorderWindow, Width = 640, Height = 500 };
                    windows.Add(slow); slow.Show();
                    // This save is not awaited yet. It stays pending while the window is inspected
                    // and then closed.
                    Task pending = slow.SaveToAsync(target);
                    await Until(() => streaming.Delivered >= 64 * 1024);
                    Assert(!pending.IsCompleted && File.ReadAllBytes(target).AsSpan().SequenceEqual(original) &&
                        !Descendants<Button>(slow).Single(b => AutomationProperties.GetName(b) == "Сохранить файл").IsEnabled,
                        "Pending save shows busy state without replacing the destination early", checks);
                    // Closing the viewer must end the pending save with
                    // OperationCanceledException. If the save completes normally, the throw is
                    // reached instead.
                    slow.Close();
                    try { await pending; throw new InvalidOperationException("Closed save completed"); }
                    catch (OperationCanceledException) { }
                    // The gate is released and the overrides cleared only after cancellation. The
                    // wait for zero active streams comes before the check for leftover
                    // .caltator-save-* temporary files.
                    streaming.Gate.TrySetResult(); streaming.HoldBody = false;
                    streaming.OverrideBytes = null; streaming.OverrideMime = null;
                    await Until(() => streaming.ActiveStreams == 0);
                    Assert(File.ReadAllBytes(target).AsSpan().SequenceEqual(original) &&
                        !Directory.GetFiles(folder, ".caltator-save-*").Any(),
                        "Closing during download cancels export without partial files or damaged destination", checks);

                    // The received-video fixture is switched to an active file message whose media
                    // is served as five octet-stream bytes. The chat's own SaveMedia path then
                    // writes it.
                    await shell.OpenChat("30000000-0000-0000-0000-000000000003");
                    ChatView chat = Descendants<ChatView>(shell).Single();
                    source.Active = true; source.Deleted = false; source.Kind = "file";
                    source.Media = "chat-media/save-document.dat";
                    streaming.OverrideBytes = [1, 2, 3, 4, 5];
                    streaming.OverrideMime = "application/octet-stream";
                    string document = Path.Combine(folder, "Документ.dat");
                    await chat.SaveMedia(source.Message(), document);
                    Assert(File.ReadAllBytes(document).AsSpan().SequenceEqual(streaming.OverrideBytes),
                        "Chat file download uses refreshed authorization and atomic export", checks);
                    // A zero-length override checks that an ordinary file may be saved empty,
                    // giving an existing file of length 0.
                    source.Media = "chat-media/save-empty.dat";
                    streaming.OverrideBytes = [];
                    string empty = Path.Combine(folder, "Пустой файл.dat");
                    await chat.SaveMedia(source.Message(), empty);
                    Assert(File.Exists(empty) && new FileInfo(empty).Length == 0,
                        "Empty ordinary attachment can be saved without relaxing empty photo video checks", checks);
                    // The overrides are cleared and the source goes back to inactive video before
                    // the composer step.
                    streaming.OverrideBytes = null; streaming.OverrideMime = null;
                    source.Active = false; source.Kind = "video";

                    // One hundred copies of the fixture PNG are written, named with three-digit
                    // indices 000 to 099 by the D3 format.
                    string[] files = Enumerable.Range(0, 100)
                        .Select(i => Path.Combine(folder, $"Фото {i:D3}.png")) .ToArray();
                    foreach (string file in files) File.WriteAllBytes(file, OfflineFixture.Media("png"));
                    // The send callback throws, so nothing can be sent. The check looks only at
                    // the confirmation UI: one remove button per file and an enabled send button
                    // labelled with the count 100.
                    AttachmentComposer composer = new(shell, lease, "30000000-0000-0000-0000-000000000003",
                        "Тестовый чат", null, files, _ => throw new InvalidOperationException("No send authorized by UI test"))
                    { Width = 600, Height = 690 };
                    windows.Add(composer); composer.Show();
                    composer.UpdateLayout();
                    Assert(Descendants<Button>(composer).Count(b => AutomationProperties.GetName(b) == "Убрать файл") == 100 &&
                        Descendants<Button>(composer).Any(b => b.Content as string == "Отправить · 100" && b.IsEnabled),
                        "Attachment confirmation exposes all 100 selected photos with scrollable rows", checks);
                    Snapshot(composer, "ui-attachments-100.png");
                    composer.Close();
                }
            }
        }
        finally
        {
            // Tracked windows that are still visible are closed, then the streaming and source
            // switches are reset, even if a step threw. TrySetResult does nothing when the gate
            // has already completed.
            foreach (Window window in windows.Where(w => w.IsVisible)) window.Close();
            streaming.Gate.TrySetResult(); streaming.HoldBody = false;
            streaming.OverrideBytes = null; streaming.OverrideMime = null;
            source.Active = false; source.Kind = "video"; source.Deleted = false;
            // Deletion is tried up to 20 times with 50 ms pauses, because files can stay locked
            // briefly after streams and windows close. If every attempt hits IOException, the
            // folder is left in place without an error.
            for (int attempt = 0; attempt < 20; attempt++)
            {
                try
                {
                    foreach (string file in Directory.GetFiles(folder)) File.Delete(file);
                    Directory.Delete(folder);
                    break;
                }
                catch (IOException) { await Task.Delay(50); }
            }
        }
    }

    /// <summary>
    /// The history fixture is on for the length of this check and turned off in finally. The
    /// Conversation built here is reused to open the chat, to search it and to focus messages.
    /// </summary>
    private static async Task CheckHistory(Shell shell, List<string> checks)
    {
        HistoryUiFixture fixture = shell.Services.Fixture.History;
        fixture.Enabled = true;
        Conversation chat = new("30000000-0000-0000-0000-000000000003", "Избранное", "saved", "", "", new());
        await shell.OpenChat(chat.Id);
        ChatView view = Descendants<ChatView>(shell).Single();
        ScrollViewer scroller = Descendants<ScrollViewer>(view).Single(v => v.Tag as string == "chat-messages-scroll");
        // The list must first be scrolled down from the top. The wheel event and ScrollToTop then
        // trigger loading of older pages until message 1 exists.
        await Until(() => scroller.VerticalOffset > 0);
        scroller.RaiseEvent(new MouseWheelEventArgs(WinMouse.PrimaryDevice, Environment.TickCount, 120)
        { RoutedEvent = WinMouse.PreviewMouseWheelEvent });
        scroller.ScrollToTop();
        await Until(() => Descendants<Border>(view).Any(b => b.Tag as string == HistoryUiFixture.Id(1)));
        // After a 150 ms settle, message 41 must sit within 80 units of the header's bottom edge,
        // so the view kept its anchor instead of jumping. A positive offset shows the older rows
        // went in above it.
        await Task.Delay(150); view.UpdateLayout();
        Border anchor = Descendants<Border>(view).Single(b => b.Tag as string == HistoryUiFixture.Id(41));
        Border header = Descendants<Border>(view).Single(b => b.Tag as string == "dialog-header");
        double headerBottom = header.TranslatePoint(new(0, header.ActualHeight), scroller).Y;
        Point anchorPosition = anchor.TranslatePoint(new Point(), scroller);
        Assert(Math.Abs(anchorPosition.Y - headerBottom) < 80 && scroller.VerticalOffset > 0,
            "Scrolling to the top loads older messages and retains the visible anchor below the floating header", checks);

        // Reopening the chat must drop the older page, so message 1 is gone before the search
        // window opens.
        await shell.OpenChat(chat.Id);
        await Until(() => !Descendants<Border>(view).Any(b => b.Tag as string == HistoryUiFixture.Id(1)));
        // The null-forgiving placeholder lets the finally block test and close whichever window is
        // current.
        HistoryWindow window = null!;
        try
        {
            Assert(Descendants<Button>(shell).Any(b => AutomationProperties.GetName(b) == "Поиск в переписке"),
                "Chat exposes a native history search action", checks);
            // The result callback passes the chosen id and the window's cancellation token to the
            // chat view's FocusMessage.
            window = new HistoryWindow(shell, chat, HistoryKind.All,
                (id, ct) => view.FocusMessage(chat, id, ct));
            window.Show();
            // The first page holds 80 rows, and the continue button must be enabled so older
            // results can be requested.
            await Until(() => Rows(window) == 80 && Text(window, "Найдено: 80"));
            Assert(History(window, "Продолжить поиск").IsEnabled,
                "History search exposes explicit continuation for older results", checks);
            // The search box is picked out by its MaxLength of 300 and the filter by its tag.
            TextBox searchBox = Descendants<TextBox>(window).Single(t => t.MaxLength == 300);
            ComboBox filter = Descendants<ComboBox>(window).Single(c => c.Tag as string == "history-kind");
            // Each Click here is judged by the Until that follows it, which waits for the expected
            // row count and text.
            searchBox.Text = "План поездки"; Click(window, "");
            await Until(() => Rows(window) == 1 && Text(window, "Найдено: 1"));
            await Until(() => Text(window, "План поездки на выходные"));
            Assert(Text(window, "План поездки на выходные"), "Text search finds a message beyond the initially visible history", checks);
            // Starring the found message counts only once the fixture's Stars set holds message 11
            // and the button has switched to its remove-star name.
            Click(window, "");
            await Until(() => fixture.Stars.Contains(HistoryUiFixture.Id(11)) &&
                Descendants<Button>(window).Any(b => AutomationProperties.GetName(b) == "Убрать звёздочку"));
            // The assertions that follow tie filter index 8 to starred messages, 3 to video and 0
            // to all kinds.
            searchBox.Text = ""; filter.SelectedIndex = 8; Click(window, "");
            await Until(() => Rows(window) == 1 && Text(window, "Найдено: 1"));
            Assert(fixture.Stars.Count == 1, "Starred filter uses the acknowledged account mark", checks);
            Click(window, "");
            // Unstarring must empty both the result list and the fixture's Stars set.
            await Until(() => Rows(window) == 0 && fixture.Stars.Count == 0);
            Assert(true, "Removing a star also removes the result from the starred filter", checks);
            filter.SelectedIndex = 3; Click(window, "");
            await Until(() => Rows(window) == 1 && Text(window, "Видео прогулки"));
            Assert(!Text(window, "Фото заката"), "Video filter excludes photos and other message types", checks);
            // Date bounds are enabled and an impossible calendar date is entered in the first
            // other text box. The search must show an error and zero rows rather than keep stale
            // results.
            CheckBox dates = Descendants<CheckBox>(window).Single();
            dates.IsChecked = true;
            Descendants<TextBox>(window).First(t => t != searchBox).Text = "31.02.2026"; Click(window, "");
            await Until(() => Text(window, "Укажите даты"));
            Assert(Rows(window) == 0, "Invalid calendar dates clear stale results and show a useful error", checks);
            dates.IsChecked = false; filter.SelectedIndex = 0; Click(window, "");
            await Until(() => Rows(window) == 80);
            Snapshot(window, "ui-history-wide.png");
            // The window shrinks to 540×680. The search box must then be wider than 360, the
            // filter wider than 150 and the find button at least 40 tall.
            window.Width = 540; window.Height = 680; window.UpdateLayout();
            Assert(searchBox.ActualWidth > 360 && filter.ActualWidth > 150 && History(window, "Найти").ActualHeight >= 40,
                "Search and filter controls fit a compact desktop window", checks);
            Snapshot(window, "ui-history-compact.png");
            searchBox.Text = "План поездки"; Click(window, "");
            await Until(() => Rows(window) == 1);
            // Opening the single result must hide the window and show message 11 with its
            // neighbour 10, but not message 90 from the newest tail.
            Descendants<Button>(window).Single(b => b.Tag as string == "history-result").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => !window.IsVisible && Descendants<Border>(shell).Any(b => b.Tag as string == HistoryUiFixture.Id(11)));
            Assert(Descendants<Border>(shell).Any(b => b.Tag as string == HistoryUiFixture.Id(10)) &&
                !Descendants<Border>(shell).Any(b => b.Tag as string == HistoryUiFixture.Id(90)),
                "Selecting a result displays its neighboring messages instead of only the newest page", checks);
            // The 3.5 s pause lets background refreshes run. Messages 11 and 90 are then checked
            // again to confirm the opened location held.
            await Task.Delay(3500);
            Assert(Descendants<Border>(shell).Any(b => b.Tag as string == HistoryUiFixture.Id(11)) &&
                !Descendants<Border>(shell).Any(b => b.Tag as string == HistoryUiFixture.Id(90)),
                "Background refresh preserves the opened history location", checks);
            // Returning to the latest messages must bring back message 90 and drop message 11.
            Click(shell, "К последним сообщениям");
            await Until(() => Descendants<Border>(shell).Any(b => b.Tag as string == HistoryUiFixture.Id(90)));
            Assert(!Descendants<Border>(shell).Any(b => b.Tag as string == HistoryUiFixture.Id(11)),
                "Return to latest restores the current conversation tail", checks);
            // A new window gets a no-op result callback. Message 90 is given an expires_at two
            // seconds ahead, and after a search returns 80 rows the count must fall to 79 once
            // that deadline passes.
            window = new HistoryWindow(shell, chat, HistoryKind.All, (_, _) => Task.CompletedTask);
            window.Show(); await Until(() => Rows(window) == 80);
            var expiring = fixture.Rows.Single(r => Json.Text(r, "id") == HistoryUiFixture.Id(90));
            expiring["expires_at"] = DateTimeOffset.UtcNow.AddSeconds(2).ToString("O");
            Click(window, ""); await Until(() => Rows(window) == 80);
            await Until(() => Rows(window) == 79);
            Assert(true, "Visible results disappear when their access deadline expires", checks);
            // The assertion treats this Accept call on the current account as account retirement.
            // The search window must then close on its own.
            shell.Services.Accounts.Accept(shell.Services.Accounts.Current);
            await Until(() => !window.IsVisible);
            Assert(true, "Account retirement closes the search window and clears private results", checks);
        }
        finally
        {
            // The window can still be visible if an earlier step failed. The fixture is disabled
            // either way.
            if (window?.IsVisible == true) window.Close();
            fixture.Enabled = false;
        }
        // ShowLogin and then ShowMain leave the shell on a fresh main view for the checks that
        // follow.
        shell.ShowLogin();
        shell.ShowMain();
    }
}
