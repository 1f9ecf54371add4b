/*
 * Drives the desktop UI against offline fixtures and records each outcome through Assert into the
 * shared checks list. CheckAlbumDownloads opens album contents windows through AlbumMediaScope,
 * ticks children, presses buttons, and waits with Until for the download dialog's summary. It then
 * compares the fixture's read logs and the files on disk, running five scenarios in turn: selected
 * with retry, download-all, expiry, cancel and account retirement. CheckAuthEntry walks phone, SMS
 * and PIN entry with injected failures and counts how often each step reached the fixture. Both
 * methods restore the fixture and shell state they change in their finally blocks.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks {
    /// <summary>
    /// All scenarios share one source and one streaming fixture, so SelectedReads is cleared before
    /// each save to keep only that batch's reads.
    /// </summary>
    private static async Task CheckAlbumDownloads(Shell shell, List<string> checks) {
        var fixture = shell.Services.Fixture; var source = fixture.Albums; var streaming = fixture.Streaming;
        // These originals are put back in the finally block, whichever scenario fails.
        var oldRows = fixture.History.Rows; var oldEnabled = fixture.History.Enabled; var oldTheme = DesktopTheme.Current.Choice;
        // The "N" format gives 32 hex digits without hyphens, so each run gets its own temp root.
        var root = Path.Combine(Path.GetTempPath(), "zallefen-batch-ui-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root); var folders = new List<string>();
        // Folder records every folder it creates, so cleanup can empty and delete each one before
        // the root.
        string Folder(string name){var folder=Path.Combine(root,name);Directory.CreateDirectory(folder);folders.Add(folder);return folder;}
        void Save(Button button)=>AlbumDownload.Save(button);
        void PauseStreams()=>streaming.Pause();
        void ResumeStreams()=>streaming.Resume();
        // uniqueLast gives the last child its own media URL, so no cached copy can complete it
        // while the streams are paused; expires lets that child expire five seconds after opening.
        async Task<(ChatView View,Window Contents)> ContentsFor(int count,string folder,bool uniqueLast,int expires){
            // Counters are reset before each new contents window, so waits on streaming state
            // reflect only the current scenario.
            streaming.ClearCounters();
            return await new AlbumMediaScope{shell=shell,fixture=fixture,source=source,streaming=streaming}.Open(count,folder,uniqueLast,expires);
        }
        try {
            var selectedFolder=Folder("selected");
            // Opens 100 children with no unique last media and no expiry.
            var contentsResult=await ContentsFor(100,selectedFolder,false,0);var chat=contentsResult.View;var contents=contentsResult.Contents;
            var checkboxes=Descendants<CheckBox>(contents).ToArray();
            Assert(checkboxes.Length==100&&AlbumDownloadButton(contents,"Скачать всё").IsEnabled&&!AlbumDownloadButton(contents,"Скачать выбранное (0)").IsEnabled,
                "Full album contents expose download-all and disable empty selected download",checks);
            // Indices are zero-based, so ticking 1, 69 and 99 selects IDs 2, 70 and 100, the IDs
            // the read check on the next save expects.
            foreach(var index in new[]{1,69,99})checkboxes[index].IsChecked=true;
            Assert(AlbumDownloadButton(contents,"Скачать выбранное (3)").IsEnabled,"Selected download captures the three explicitly chosen children",checks);
            foreach(var theme in new[]{ThemeChoice.Light,ThemeChoice.Dark}){DesktopTheme.Current.Set(theme);contents.UpdateLayout();Snapshot(contents,"ui-album-download-controls-"+theme.ToString().ToLowerInvariant()+".png");}
            // The sentinel takes a file name a saved child could also use. Its bytes must survive
            // the batch, and it counts as one of the folder's files below.
            var sentinel=Path.Combine(selectedFolder,"Фото 001.png");File.WriteAllBytes(sentinel,[9,8,7]);
            var expired=source.Rows.Single(r=>r.Text("id")==ChatAlbumUiFixture.Id(70));
            // Setting deleted_at on child 70 makes that one child fail, so the summary should
            // reach 2 of 3 with retry enabled.
            expired["deleted_at"]=DateTimeOffset.UtcNow.ToString("O");
            source.SelectedReads.Clear();
            Save(AlbumDownloadButton(contents,"Скачать выбранное (3)"));
            await Until(()=>AlbumDownloadDialog()!=null);
            var download=AlbumDownloadDialog();
            await Until(()=>AlbumSummary(download)=="Сохранено 2 из 3"&&AlbumDownloadButton(download,"Повторить оставшиеся").IsEnabled);
            // Child 70 is still read even though it fails. The folder holds 3 files: the sentinel
            // plus the saves for IDs 2 and 100.
            Assert(source.SelectedReads.Distinct().ToArray().SequenceEqual(new[]{ChatAlbumUiFixture.Id(2),ChatAlbumUiFixture.Id(70),ChatAlbumUiFixture.Id(100)}) && Directory.GetFiles(selectedFolder).Length==3,
                "Selected batch resolves exactly IDs2,70,100 and reports a removed child as partial failure",checks);
            Assert(File.ReadAllBytes(sentinel).SequenceEqual(new byte[]{9,8,7})&&Directory.GetFiles(selectedFolder).Where(p=>p!=sentinel).All(p=>File.ReadAllBytes(p).SequenceEqual(OfflineFixture.Media("png"))),
                "Batch download preserves unrelated colliding file and commits exact attachment bytes",checks);
            Snapshot(download,"ui-album-download-partial.png");
            // Clearing deleted_at lets the retry succeed for child 70.
            source.Rows.Single(r=>r.Text("id")==ChatAlbumUiFixture.Id(70))["deleted_at"]=null;
            source.SelectedReads.Clear();
            AlbumDownloadButton(download,"Повторить оставшиеся").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Until(()=>AlbumSummary(download)=="Сохранено 3 из 3");
            // After the retry the folder holds 4 files (the sentinel plus three saves), and only
            // ID 70 was read again.
            Assert(source.SelectedReads.Distinct().SequenceEqual(new[]{ChatAlbumUiFixture.Id(70)})&&Directory.GetFiles(selectedFolder).Length==4,
                "Retry saves only failed child and never duplicates either committed selected file",checks);
            Snapshot(download,"ui-album-download-complete.png");
            download.Close();
            // Download-all comes back only after the dialog closes. While a batch is open, the
            // contents view blocks a second one, as the cancel scenario also asserts.
            await Until(()=>AlbumDownloadButton(contents,"Скачать всё").IsEnabled);

            var allFolder=Folder("all");
            // Later saves from this chat are pointed at the new folder.
            chat.OfflineAlbumDownloadFolder=allFolder;
            source.SelectedReads.Clear();
            Save(AlbumDownloadButton(contents,"Скачать всё"));
            await Until(()=>AlbumDownloadDialog()!=null);
            download=AlbumDownloadDialog();
            await Until(()=>AlbumSummary(download)=="Сохранено 100 из 100");
            // Enumerable.Range(1,100) mapped through Id gives the expected read order, from ID 1
            // to ID 100.
            Assert(Directory.GetFiles(allFolder).Length==100&&source.SelectedReads.Distinct().SequenceEqual(Enumerable.Range(1,100).Select(ChatAlbumUiFixture.Id)),
                "Download-all saves all100 authorized children once in the captured album order",checks);
            Snapshot(download,"ui-album-download-all100.png");
            download.Close();contents.Close();
            // Reads is checked here, not SelectedReads. Neither child 70 nor child 100 may appear
            // in it after all the saves above.
            Assert(!source.Reads.SelectMany(ids=>ids).Any(id=>id==ChatAlbumUiFixture.Id(70)||id==ChatAlbumUiFixture.Id(100)),
                "Saving hidden album children never marks them viewed or read",checks);

            var expiryFolder=Folder("expiry");
            // A 7-child album whose last child expires. The wait below holds until child 7 is no
            // longer Visible, so the child is gone before the click.
            contentsResult=await ContentsFor(7,expiryFolder,false,7);chat=contentsResult.View;contents=contentsResult.Contents;
            checkboxes=Descendants<CheckBox>(contents).ToArray();
            // Checkboxes 1 and 6 are IDs 2 and 7.
            checkboxes[1].IsChecked=checkboxes[6].IsChecked=true;
            await Until(()=>!new Message(source.Rows.Single(r=>r.Text("id")==ChatAlbumUiFixture.Id(7))).Visible);
            source.SelectedReads.Clear();
            Save(AlbumDownloadButton(contents,"Скачать выбранное (2)"));
            await Until(()=>AlbumDownloadDialog()!=null);
            download=AlbumDownloadDialog();
            await Until(()=>AlbumSummary(download)=="Сохранено 1 из 2"&&AlbumDownloadButton(download,"Повторить оставшиеся").IsEnabled);
            Assert(Directory.GetFiles(expiryFolder).Length==1&&source.SelectedReads.Distinct().SequenceEqual(new[]{ChatAlbumUiFixture.Id(2)}),
                "Child expiring before click is isolated inside the batch and does not block a valid selected sibling",checks);
            source.SelectedReads.Clear();
            AlbumDownloadButton(download,"Повторить оставшиеся").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            // The retry button being enabled again marks the end of the retry. The summary must
            // stay 1 of 2, with no new reads and no new file.
            await Until(()=>AlbumDownloadButton(download,"Повторить оставшиеся").IsEnabled);
            Assert(AlbumSummary(download)=="Сохранено 1 из 2"&&source.SelectedReads.Count==0&&Directory.GetFiles(expiryFolder).Length==1,
                "Retry cannot revive expired captured media or save a successful sibling twice",checks);
            download.Close();contents.Close();

            var cancelFolder=Folder("cancel");
            // With uniqueLast set, child 7 cannot finish from a cached copy, so pausing streams
            // holds it pending while child 2 completes.
            contentsResult=await ContentsFor(7,cancelFolder,true,0);chat=contentsResult.View;contents=contentsResult.Contents;
            checkboxes=Descendants<CheckBox>(contents).ToArray();
            checkboxes[1].IsChecked=checkboxes[6].IsChecked=true;
            // Streams are paused before the click, which holds the batch at 1 of 2 in a stable
            // state.
            PauseStreams();
            Save(AlbumDownloadButton(contents,"Скачать выбранное (2)"));
            await Until(()=>AlbumDownloadDialog()!=null);
            download=AlbumDownloadDialog();
            // ActiveStreams above zero confirms child 7 is still streaming when the progress is
            // checked.
            await Until(()=>AlbumSummary(download)=="Сохранено 1 из 2"&&streaming.ActiveStreams>0);
            Assert(Directory.GetFiles(cancelFolder).Length==1&&!AlbumDownloadButton(contents,"Скачать всё").IsEnabled,
                "Pending batch exposes truthful1of2 progress and prevents a second batch in the contents view",checks);
            Snapshot(download,"ui-album-download-progress.png");
            // Stop is pressed while child 7's stream is still open.
            AlbumDownloadButton(download,"Остановить").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Until(()=>AlbumDownloadButton(download,"Повторить оставшиеся").IsEnabled&&streaming.ActiveStreams==0);
            // A file matching ".caltator-save-*" is treated as the in-progress output of a pending
            // save. Stop must remove it but keep the finished file.
            Assert(AlbumSummary(download)=="Сохранено 1 из 2"&&Directory.GetFiles(cancelFolder).Length==1&&!Directory.GetFiles(cancelFolder,".caltator-save-*").Any(),
                "Cancel retains the completed file and removes only the pending owned output",checks);
            // Streams must resume before the retry, or child 7 would stall again.
            ResumeStreams();
            source.SelectedReads.Clear();
            // The retry should read only ID 7 and bring the folder to 2 files.
            AlbumDownloadButton(download,"Повторить оставшиеся").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await Until(()=>AlbumSummary(download)=="Сохранено 2 из 2");
            Assert(source.SelectedReads.Distinct().SequenceEqual(new[]{ChatAlbumUiFixture.Id(7)})&&Directory.GetFiles(cancelFolder).Length==2,
                "Retry after cancellation resumes only the previously unfinished child",checks);
            download.Close();contents.Close();

            var retireFolder=Folder("retire");
            contentsResult=await ContentsFor(7,retireFolder,true,0);chat=contentsResult.View;contents=contentsResult.Contents;
            checkboxes=Descendants<CheckBox>(contents).ToArray();
            checkboxes[1].IsChecked=checkboxes[6].IsChecked=true;
            // The same paused setup as the cancel scenario, but the account change ends the batch
            // instead of Stop.
            PauseStreams();
            Save(AlbumDownloadButton(contents,"Скачать выбранное (2)"));
            await Until(()=>AlbumDownloadDialog()!=null);
            download=AlbumDownloadDialog();
            await Until(()=>AlbumSummary(download)=="Сохранено 1 из 2"&&streaming.ActiveStreams>0);
            // Accepting the current account again is what the assertion calls generation
            // retirement. Both windows must hide and every stream must end.
            shell.Services.Accounts.Accept(shell.Services.Accounts.Current);
            await Until(()=>!download.IsVisible&&!contents.IsVisible&&streaming.ActiveStreams==0);
            // Only child 2's file may remain, with no leftover pending output.
            Assert(Directory.GetFiles(retireFolder).Length==1&&!Directory.GetFiles(retireFolder,".caltator-save-*").Any(),
                "Account generation retirement closes batch and contents without committing stale pending media",checks);
        } finally {
            // Resuming here keeps a failed paused scenario from leaving streams stuck for later
            // checks.
            ResumeStreams();
            // Closes every window except the one hosting the shell, including dialogs a failed
            // assertion left open.
            foreach (var hostedWindow in Application.Current.Windows.OfType<Window>().Where(w=>w!=Window.GetWindow(shell)).ToArray()) hostedWindow.Close();
            source.Active = false;
            fixture.History.Rows = oldRows; fixture.History.Enabled = oldEnabled;
            // The theme is restored first, then the shell goes to login and back to main.
            DesktopTheme.Current.Set(oldTheme); shell.ShowLogin(); shell.ShowMain();
            foreach (var folder in folders) {
                // Directory.Delete without the recursive flag needs an empty folder, so files go
                // first and the root is deleted last.
                foreach (var file in Directory.GetFiles(folder)) File.Delete(file);
                Directory.Delete(folder);
            }
            Directory.Delete(root);
        }
    }

    /// <summary>
    /// Turns on the auth fixture with failing user and profile requests, so the new-account path
    /// hits a failure after SMS and after the PIN save. Verifies, Writes and Passwords show that
    /// each finished step is not repeated on resume.
    /// </summary>
    private static async Task CheckAuthEntry(Shell shell, List<string> checks) {
        bool Has(string text)=>Text(shell,text);
        Button NamedButton(string name)=>Native(shell,name);
        var fixture = shell.Services.Fixture.Auth;
        fixture.Enabled = true; fixture.FailUser = true; fixture.FailProfile = true;
        try {
            Assert(Has("Снова на связи") && !Descendants<PasswordBox>(shell).Any(),"Windows starts with phone entry like mobile",checks);
            // Text fields are found by their Tag, not their position.
            Descendants<TextBox>(shell).Single(t=>t.Tag as string=="Телефон").Text = "+79990000000";
            Activate(shell,"Далее");
            await Until(()=>Has("Код из SMS")&&NamedButton("Подтвердить").IsEnabled);
            Descendants<TextBox>(shell).Single(t => t.Tag as string == "Код из SMS").Text = "123456";
            Activate(shell,"Подтвердить");
            await Until(()=>Has("Номер подтверждён")&&NamedButton("Продолжить").IsEnabled);
            // One verify, even though the next request failed.
            Assert(fixture.Verifies==1,"Windows retains the verified SMS when the next request fails",checks);
            Activate(shell,"Продолжить");
            await Until(()=>Has("Создайте PIN")&&NamedButton("Сохранить и войти").IsEnabled);
            var fields=Descendants<PasswordBox>(shell).ToArray();
            // A three-digit PIN must show the 4-to-6-digit feedback at once.
            fields[0].Password="123";Assert(Descendants<TextBlock>(shell).Any(t=>t.Text.Contains("PIN должен содержать от 4 до 6")),
                "New PIN gives visible feedback for fewer than four digits",checks);
            // The PIN and its confirmation match, and four digits is the lowest allowed length.
            fields[0].Password="0123";fields[1].Password="0123";
            Snapshot(shell,"ui-pin-creation.png");Activate(shell,"Сохранить и войти");
            await Until(()=>Has("Вход подтверждён")&&NamedButton("Продолжить").IsEnabled);
            // The PIN write and password counts stay at 1 even though the profile request failed.
            Assert(fixture.Writes==1 && fixture.Passwords==1,"Profile network failure keeps the completed PIN step",checks);
            Activate(shell,"Продолжить");
            // A button tagged conversation marks arrival in the main view.
            await Until(()=>Descendants<Button>(shell).Any(b=>b.Tag as string=="conversation"));
            Assert(fixture.Verifies==1 && fixture.Writes==1 && fixture.Passwords==1,
                "Resume enters without another SMS or password write",checks);

            // Existing is set and profile failures are turned off after logout, so the second walk
            // behaves as a returning account.
            shell.Services.Accounts.Logout(); shell.ShowLogin(); fixture.Existing=true; fixture.FailProfile=false;
            await Until(()=>Descendants<TextBox>(shell).Any(t=>t.Tag as string=="Телефон"));
            Descendants<TextBox>(shell).Single(t=>t.Tag as string=="Телефон").Text="+79990000000";Activate(shell,"Далее");
            await Until(()=>Has("Код из SMS")&&NamedButton("Подтвердить").IsEnabled);
            Descendants<TextBox>(shell).Single(t=>t.Tag as string=="Код из SMS").Text="123456";Activate(shell,"Подтвердить");
            await Until(()=>Has("Введите PIN")&&NamedButton("Войти").IsEnabled);
            // Writes stays at 1 from the first walk, so the existing account asked for its PIN
            // without creating a new one.
            Assert(!Has("Создайте PIN") && fixture.Writes==1,"Existing account still requires its own PIN after SMS",checks);
        } finally {fixture.Enabled=false;shell.Services.Accounts.Logout();shell.ShowLogin();}
    }
}
