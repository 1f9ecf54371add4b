/*
 * Drives a live session window through a series of scripted live-status HTTP outcomes from the
 * shell's shared fixture, and after each one checks the status card, the presentation phase and
 * which interactions are disabled. Each scenario opens a fresh window with connectOnLoad false,
 * waits for a known chat line to appear, installs a fixture.NextCurrent delegate and then calls
 * Connect itself. A pending response is held open by a gate TaskCompletionSource, while an entered
 * TaskCompletionSource reports that the request has reached the fixture, so the in-flight state
 * can be inspected before the response is released. Each finally block releases the gate, clears
 * NextCurrent and closes its window, so a failed assertion leaves no blocked request and no
 * delegate behind for the next scenario.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks
{
    /// <summary>
    /// Scenarios run one after another and share the fixture and the gate variable, so each must be
    /// fully torn down before the next window opens.
    /// </summary>
    private static async Task CheckLiveStatus(Shell shell, List<string> checks)
    {
        var fixture = shell.Services.Fixture.LiveStatus;
        // With connectOnLoad false, no attempt starts until Connect is called, which lets the
        // fixture response be set up first.
        var window = new LiveSessionWindow(shell, OfflineFixture.LiveItem(), publisher: false, connectOnLoad: false);
        window.Show();
        // Declared outside the try blocks so every finally can release whichever gate is current;
        // it stays null until the first gate is created.
        TaskCompletionSource? gate = null;
        try
        {
            // The fixture chat line appearing shows the window has loaded its content, so the card
            // can then be found with Single.
            await Until(() => Descendants<TextBlock>(window).Any(t => t.Text == "Привет! Хорошо слышно."));
            var card = Descendants<LiveStatusCard>(window).Single();
            // RunContinuationsAsynchronously stops TrySetResult from running the waiting
            // connection code inline on the caller's stack.
            gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The delegate signals entered, waits on the gate and only then returns a 503, so the
            // attempt stays pending for as long as the test needs.
            fixture.NextCurrent = async () => { entered.TrySetResult(); await gate.Task; return LiveStatusUiFixture.Status(503); };
            var attempt = window.Connect();
            // Awaiting entered rather than the attempt ensures the request is in flight when the
            // connecting state is asserted.
            await entered.Task;
            Assert(card.Spinning && window.ConnectionPresentation.Phase == LivePhase.Connecting && !window.ConnectionPresentation.CanRetry,
                "Live pending HTTP access check displays one active circular loader", checks);
            // UpdateLayout forces a measure and arrange pass so that ActualWidth reflects the
            // compact size before the width check.
            window.Width = 840; window.Height = 620; window.UpdateLayout();
            Snapshot(window, "ui-live-connecting-compact.png");
            // The accepted card width is more than 170 and at most 360.
            Assert(card.ActualWidth <= 360 && card.ActualWidth > 170,
                "Live connection card fits the compact video area", checks);
            // The gate is released and the attempt awaited, so the 503 outcome has been applied
            // before the retry state is asserted.
            gate.TrySetResult(); await attempt;
            Assert(!card.Spinning && window.ConnectionPresentation.Title == "Эфир временно недоступен" && window.ConnectionPresentation.CanRetry,
                "Live actual 503 response stops loading and exposes a manual retry", checks);
            Assert(!Descendants<TextBlock>(window).Any(t => t.Text.Contains("LIVE/offer") || t.Text.Contains("503")),
                "Live status view does not expose raw protocol diagnostics", checks);
            // Applies a classified runtime failure directly, without going through the fixture, to
            // check the message shown for that code.
            window.ApplyConnectionPresentation(LivePresentation.Failure(new LiveMediaException(LiveMediaException.ClassifyRuntimeCode("IceTimeout")), true));
            Assert(!card.Spinning && window.ConnectionPresentation.CanRetry &&
                   Descendants<TextBlock>(card).Any(t => t.Text == "Эфир не ответил вовремя. Попробуйте ещё раз") &&
                   !Descendants<TextBlock>(card).Any(t => t.Text.Contains("IceTimeout")),
                "Live ICE timeout shows its actionable reason without raw runtime codes", checks);
            Snapshot(window, "ui-live-ice-timeout-compact.png");
            // An HttpRequestException with the network unavailable is the case that must render
            // as "no internet", not as a server failure.
            window.ApplyConnectionPresentation(LivePresentation.Failure(new System.Net.Http.HttpRequestException(), networkAvailable: false));
            // Switches to the wide size so the offline state is also captured in the larger
            // layout.
            window.Width = 1120; window.Height = 780; window.UpdateLayout();
            Snapshot(window, "ui-live-offline-wide.png");
            Assert(!card.Spinning && Descendants<TextBlock>(window).Any(t => t.Text == "Нет интернета"),
                "Live proven offline presentation is visible without an endless spinner", checks);

            // Fresh sources are needed because the earlier ones are already completed, and a
            // completed gate would no longer block.
            gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            fixture.NextCurrent = async () => { entered.TrySetResult(); await gate.Task; return LiveStatusUiFixture.Ended(); };
            // The retry button is found by its Tag, and Single throws unless exactly one such
            // button is in the card.
            var retry = Descendants<Button>(card).Single(b => b.Tag as string == "live-status-retry");
            // Raising ClickEvent runs the button's routed click handlers the same way a user click
            // would.
            retry.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await entered.Task;
            Assert(card.Spinning && window.ConnectionPresentation.Phase == LivePhase.Reconnecting,
                "Live manual retry starts one new visible connection attempt", checks);
            // Records the read count while the first retry is still blocked on the gate.
            var retryReads = fixture.CurrentReads;
            retry.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The short delay gives a second attempt time to reach the fixture; an unchanged count
            // means none did.
            await Task.Delay(30);
            Assert(fixture.CurrentReads == retryReads, "Live double retry cannot launch a second pending connection", checks);
            // The retry was started by a click, so there is no task to await; the check waits for
            // the Ended phase instead.
            gate.TrySetResult(); await Until(() => window.ConnectionPresentation.Phase == LivePhase.Ended);
            Assert(!card.Spinning && !window.ConnectionPresentation.CanRetry && retry.Visibility == Visibility.Collapsed,
                "Live confirmed ended response stops spinner and removes retry", checks);
            Assert(FullyDisabled(window), "Ended live stream visibly disables comments reactions and viewer actions", checks);
            // A failure arriving after the confirmed end must leave the phase at Ended.
            window.ApplyConnectionPresentation(LivePresentation.Failure(new TimeoutException(), true));
            Assert(window.ConnectionPresentation.Phase == LivePhase.Ended, "Late failure cannot overwrite a confirmed ended live state", checks);
            window.Width = 840; window.Height = 620; window.UpdateLayout();
            Snapshot(window, "ui-live-ended-compact.png");
        }
        finally { gate?.TrySetResult(); fixture.NextCurrent = null; window.Close(); }

        // Close-while-pending scenario: the HTTP response arrives only after the window has been
        // closed.
        var late = new LiveSessionWindow(shell, OfflineFixture.LiveItem(), publisher: false, connectOnLoad: false);
        late.Show();
        try
        {
            await Until(() => Descendants<TextBlock>(late).Any(t => t.Text == "Привет! Хорошо слышно."));
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            fixture.NextCurrent = async () => { entered.TrySetResult(); await gate.Task; return LiveStatusUiFixture.Status(403); };
            var attempt = late.Connect();
            await entered.Task;
            // Order matters: the window is closed first and the gate released second, so the 403
            // arrives after close and must not restore any UI.
            late.Close(); gate.TrySetResult(); await attempt;
            Assert(!late.IsVisible && late.ConnectionPresentation.Phase == LivePhase.Closed,
                "Closing a live attempt fences its late HTTP response without restoring UI", checks);
        }
        finally { gate?.TrySetResult(); fixture.NextCurrent = null; if (late.IsVisible) { late.Close(); } }

        var denied = new LiveSessionWindow(shell, OfflineFixture.LiveItem(), publisher: false, connectOnLoad: false);
        denied.Show();
        try
        {
            await Until(() => Descendants<TextBlock>(denied).Any(t => t.Text == "Привет! Хорошо слышно."));
            // The 403 is returned already completed, so no gate is needed and this finally does
            // not release one.
            fixture.NextCurrent = () => Task.FromResult(LiveStatusUiFixture.Status(403));
            await denied.Connect();
            Assert(denied.ConnectionPresentation.Title == "Нет доступа к эфиру" && !denied.ConnectionPresentation.CanRetry &&
                   !Descendants<LiveStatusCard>(denied).Single().Spinning,
                "Live actual access denial differs from network failure and offers no blind retry", checks);
            Assert(FullyDisabled(denied), "Access-denied live stream disables every interaction in its side panel", checks);
        }
        finally { fixture.NextCurrent = null; denied.Close(); }

        var finishing = new LiveSessionWindow(shell, OfflineFixture.LiveItem(), publisher: false, connectOnLoad: false);
        finishing.Show();
        try
        {
            await Until(() => Descendants<TextBlock>(finishing).Any(t => t.Text == "Привет! Хорошо слышно."));
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // A 200 carrying the serialized live item would normally let the connection go on to
            // media, which is what the finish has to prevent.
            fixture.NextCurrent = async () => { entered.TrySetResult(); await gate.Task; return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(OfflineFixture.LiveItem().ToJsonString()) }; };
            var attempt = finishing.Connect();
            await entered.Task;
            // BeginFinish is called while the metadata request is still blocked, and it must
            // return true.
            Assert(finishing.BeginFinish(), "Confirmed finish cancels the pre-media connection attempt", checks);
            gate.TrySetResult(); await attempt;
            // No RtcSurface may appear anywhere in the window's visual tree.
            Assert(finishing.ConnectionPresentation.Phase == LivePhase.Finishing && !Descendants<CaltaTor.Windows.Platform.RtcSurface>(finishing).Any(),
                "Late live metadata after finish cannot create a camera or media surface", checks);
            Assert(FullyDisabled(finishing), "Pending confirmed finish visibly disables live interactions before its acknowledgement", checks);
        }
        finally { gate?.TrySetResult(); fixture.NextCurrent = null; finishing.Close(); }

        var auth = new LiveSessionWindow(shell, OfflineFixture.LiveItem(), publisher: false, connectOnLoad: false);
        auth.Show();
        try
        {
            await Until(() => Descendants<TextBlock>(auth).Any(t => t.Text == "Привет! Хорошо слышно."));
            // A 401 from the status call is served at once, without a gate.
            fixture.NextCurrent = () => Task.FromResult(LiveStatusUiFixture.Status(401));
            await auth.Connect();
            Assert(auth.ConnectionPresentation.Title == "Нужно войти снова" && FullyDisabled(auth),
                "App-session 401 requires sign-in and visibly disables live interactions", checks);
        }
        finally { fixture.NextCurrent = null; auth.Close(); }

        var retired = new LiveSessionWindow(shell, OfflineFixture.LiveItem(), publisher: false, connectOnLoad: false);
        retired.Show();
        try
        {
            await Until(() => Descendants<TextBlock>(retired).Any(t => t.Text == "Привет! Хорошо слышно."));
            var entered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            gate = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            fixture.NextCurrent = async () => { entered.TrySetResult(); await gate.Task; return new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = new StringContent(OfflineFixture.LiveItem().ToJsonString()) }; };
            var attempt = retired.Connect();
            await entered.Task;
            // Accepting the current account again makes the window close, which the next line
            // waits for before the pending response is released.
            shell.Services.Accounts.Accept(shell.Services.Accounts.Current);
            await Until(() => !retired.IsVisible);
            gate.TrySetResult(); await attempt;
            Assert(retired.ConnectionPresentation.Phase == LivePhase.Closed && !Descendants<CaltaTor.Windows.Platform.RtcSurface>(retired).Any(),
                "Account retirement fences a pending live response before media creation", checks);
        }
        finally { gate?.TrySetResult(); fixture.NextCurrent = null; if (retired.IsVisible) { retired.Close(); } }
        // Switches the shell to its login view and then back to its main view after the account
        // scenario.
        shell.ShowLogin();
        shell.ShowMain();
    }
}
