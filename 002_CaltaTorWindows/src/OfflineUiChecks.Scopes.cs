/*
 * Holds the scope objects that offline UI checks use to keep test state and to wait on it. Each
 * class keeps references to shells, windows, fixtures or players in its fields. Its predicates
 * read the WPF visual tree (through Descendants, automation names and tags) or fixture state, and
 * are polled until they turn true. AlbumMediaScope.Open runs a fixed setup: it seeds and adjusts
 * album rows, shows the main shell, opens a chat, waits for previews and opens the album
 * attachments window. HoldStreaming and ReleaseStreaming let a check freeze a media transfer and
 * later let it finish. A few members (Click, MarkEnded, ResetServer, DiscardDraft, the Validate
 * and Lock calls) act rather than only read.
 */
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows;

internal static partial class OfflineUiChecks
{
    sealed partial class AlbumMediaScope
    {
        /// <summary>
        /// Seeds count album rows, opens the chat, waits for every preview and then opens the
        /// attachments viewer, returning the chat and that window. The row edits happen before
        /// history is enabled and the source is activated, so the chat loads the adjusted rows. For
        /// example, expires = 3 gives row Id(3) an expiry five seconds ahead, while expires = 0
        /// leaves every row without one.
        /// </summary>
        internal async Task<(ChatView Chat, Window Viewer)> Open(int count, string folder, bool uniqueLast = false, int expires = 0)
        {
            shell.ShowLogin();
            source.Populate(count, false);
            if (uniqueLast)
            {
                // Single throws unless exactly one row has the last id. The fresh Guid suffix
                // gives the last item a media URL that no other row shares.
                source.Rows.Single(r => Json.Text(r, "id", "") == ChatAlbumUiFixture.Id(count))["media_url"] = "chat-media/batch-last-" + Guid.NewGuid().ToString("N") + ".png";
            }
            if (expires > 0)
            {
                // The expiry is written in round-trip "O" format only five seconds ahead, so the
                // item lapses while the check is still running.
                source.Rows.Single(r => Json.Text(r, "id", "") == ChatAlbumUiFixture.Id(expires))["expires_at"] = DateTimeOffset.UtcNow.AddSeconds(5).ToString("O");
            }
            fixture.History.Rows = source.Rows;
            fixture.History.Enabled = true;
            source.Active = true;
            // Deleting the stored read-cursor entry for this account and chat makes the chat open
            // without a saved read position from earlier runs.
            shell.Services.Vault.Delete("read-cursor-10000000-0000-0000-0000-000000000001-30000000-0000-0000-0000-000000000003");
            shell.ShowMain();
            await shell.OpenChat("30000000-0000-0000-0000-000000000003");
            shell.Activate();
            // The chat counts as rendered once a TextBlock with the expected contact title text
            // appears in the shell.
            await Until(() => Descendants<TextBlock>(shell).Any(t => t.Text == "Ибрагим"), "()=>Descendants<TextBlock>(shell).Any(t=>t.Text==\"Ибрагим\")");
            ChatView chat = Descendants<ChatView>(shell).Single();
            chat.OfflineAlbumDownloadFolder = folder;
            // Only previews with a non-empty Uid are waited on. If there are none, All is true at
            // once and the wait ends immediately.
            await Until(() => Descendants<MediaPreview>(chat).Where(p => p.Uid.Length > 0).All(p => p.HasPreview), "()=>Descendants<MediaPreview>(chat).Where(p=>p.Uid.Length>0).All(p=>p.HasPreview)");
            // The button is found by an automation name prefix. Single throws if none or several
            // buttons match.
            OfflineUiChecks.Open(Descendants<Button>(chat).Single(b => AutomationProperties.GetName(b).StartsWith("Все вложения ·")));
            await Until(() => Application.Current.Windows.OfType<Window>().Any(w => w.IsVisible && w.Title == "Вложения альбома — CaltaTor"), "()=>Application.Current.Windows.OfType<Window>().Any(w=>w.IsVisible&&w.Title==\"Вложения альбома — CaltaTor\")");
            // The window is looked up again after the wait. A second visible window with the same
            // title would make Single throw.
            return (chat, Application.Current.Windows.OfType<Window>().Single(w => w.IsVisible && w.Title == "Вложения альбома — CaltaTor"));
        }

        /// <summary>
        /// Completes the gate first, so held streams resume, then clears the holds and overrides so
        /// later streams serve normal data. TrySetResult does nothing if the gate is already
        /// complete, so calling this twice is harmless.
        /// </summary>
        internal void ReleaseStreaming()
        {
            streaming.Gate.TrySetResult();
            streaming.HoldBeforeFirstByte = false;
            streaming.HoldBody = false;
            streaming.OverrideBytes = null;
            streaming.OverrideMime = null;
        }

        internal void HoldStreaming()
        {
            // Each hold gets a fresh, uncompleted gate. RunContinuationsAsynchronously stops the
            // awaiting streams from running inline on the thread that later calls TrySetResult.
            streaming.Gate = new(TaskCreationOptions.RunContinuationsAsynchronously);
            streaming.HoldBeforeFirstByte = true;
            // Streams serve a zeroed 256 × 1024 = 262144-byte buffer labelled image/png in place
            // of the real content.
            streaming.OverrideBytes = new byte[256 * 1024];
            streaming.OverrideMime = "image/png";
        }

        /// <summary>
        /// Builds a Message from the row with Id(7) and reports whether it is not visible. Single
        /// throws if that row is absent.
        /// </summary>
        internal bool SeventhHidden()
            => !new Message(source.Rows.Single(r => Json.Text(r, "id", "") == ChatAlbumUiFixture.Id(7))).Visible;

        /// <summary>
        /// Used as a filter so that only windows other than the main shell are considered.
        /// </summary>
        internal bool IsNotShell(Window w) => w != shell;
    }

    /// <summary>
    /// The caller fills these fields. The predicates compare the "Сохранено X из Y" summary of the
    /// download window and its save button, and use media.streaming.ActiveStreams to tell an
    /// ongoing transfer from a finished one.
    /// </summary>
    sealed class DownloadScope
    {
        public Window download;
        public string sentinel;
        public Window contents;
        public AlbumMediaScope media;

        internal bool TwoOfThreeSaved() => AlbumSummary(download) == "Сохранено 2 из 3" && AlbumDownloadButton(download, "").IsEnabled;
        /// <summary>
        /// True once the observed value p differs from the sentinel captured earlier.
        /// </summary>
        internal bool SentinelAdvanced(string p) => p != sentinel;
        internal bool ThreeOfThreeSaved() => AlbumSummary(download) == "Сохранено 3 из 3";
        internal bool ContentsSaveEnabled() => AlbumDownloadButton(contents, "").IsEnabled;
        internal bool HundredSaved() => AlbumSummary(download) == "Сохранено 100 из 100";
        internal bool OneOfTwoSavedAndEnabled() => AlbumSummary(download) == "Сохранено 1 из 2" && AlbumDownloadButton(download, "").IsEnabled;
        internal bool SaveEnabled() => AlbumDownloadButton(download, "").IsEnabled;
        /// <summary>
        /// A 1-of-2 summary alone is ambiguous; requiring ActiveStreams &gt; 0 confirms the second
        /// item is still transferring.
        /// </summary>
        internal bool OneOfTwoStreaming() => AlbumSummary(download) == "Сохранено 1 из 2" && media.streaming.ActiveStreams > 0;
        internal bool SaveEnabledAndIdle() => AlbumDownloadButton(download, "").IsEnabled && media.streaming.ActiveStreams == 0;
        internal bool TwoOfTwoSaved() => AlbumSummary(download) == "Сохранено 2 из 2";
        internal bool OneOfTwoStreamingAgain() => AlbumSummary(download) == "Сохранено 1 из 2" && media.streaming.ActiveStreams > 0;
        /// <summary>
        /// Requires both the download and contents windows to be hidden and every stream to have
        /// ended.
        /// </summary>
        internal bool ClosedAndIdle() => !download.IsVisible && !contents.IsVisible && media.streaming.ActiveStreams == 0;
    }

    /// <summary>
    /// Finds controls by their automation name or by displayed text in the profile and settings
    /// screens of the shell.
    /// </summary>
    sealed class ProfileScope
    {
        public Shell shell;

        /// <summary>
        /// Single throws if no button, or more than one, carries the name.
        /// </summary>
        internal Button FindButton(string name) => Descendants<Button>(shell).Single(x => AutomationProperties.GetName(x) == name);
        /// <summary>
        /// Raising ClickEvent directly runs only the Click handlers. A Command bound to the button
        /// is not executed this way.
        /// </summary>
        internal void Click(string name) => FindButton(name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        internal bool HasTestProfile() => Descendants<TextBox>(shell).Any(t => t.Text == "Тестовый профиль");
        internal bool WindowsProfileSaved() => Descendants<TextBox>(shell).Any(t => t.Text == "Профиль Windows") && !FindButton("Сохранить изменения").IsEnabled;
        internal bool HasWindowsProfile() => Descendants<TextBox>(shell).Any(t => t.Text == "Профиль Windows");
        internal bool SaveDisabled() => !FindButton("Сохранить изменения").IsEnabled;
        /// <summary>
        /// Passes only with exactly seven buttons whose automation name starts with the
        /// settings-section prefix.
        /// </summary>
        internal bool SevenSettingsSections() => Descendants<Button>(shell).Count(b => AutomationProperties.GetName(b).StartsWith("Раздел настроек:")) == 7;
        internal bool WelcomeShown() => Descendants<TextBlock>(shell).Any(t => t.Text == "Всё важное — в одном месте.");
        internal bool HistoryShown() => Descendants<HistoryPanel>(shell).Any();
        internal bool HistoryHidden() => !Descendants<HistoryPanel>(shell).Any();
    }

    sealed class MediaToolScope
    {
        public MediaToolSelection selection;
        public string custom;

        /// <summary>
        /// Runs the custom tool path with -version, an 8-second timeout and no cancellation.
        /// </summary>
        internal Task RunCustomVersion() => new PublicationMediaTool(custom).Run(true, ["-version"], TimeSpan.FromSeconds(8), CancellationToken.None);
        internal void ReadSelection() => selection.Read();
    }

    sealed class MediaToolProfileScope
    {
        public MediaToolProfile original;
        public MediaToolScope tool;

        internal Task AdoptOriginal() => tool.selection.Adopt(original, false, CancellationToken.None);

        /// <summary>
        /// Makes a profile copy whose first file name climbs out of its folder through "../". The
        /// other files are left unchanged.
        /// </summary>
        internal void ValidateEscapingName()
            => MediaToolSelection.Validate(original with { Files = [original.Files[0] with { Name = "../ffmpeg.exe" }, .. original.Files.Skip(1)] });

        /// <summary>
        /// Appends a copy of the first file, so one entry appears twice.
        /// </summary>
        internal void ValidateDuplicateFile()
            => MediaToolSelection.Validate(original with { Files = [.. original.Files, original.Files[0]] });

        /// <summary>
        /// ffprobe.exe is matched case-insensitively and its size is set to 536_870_913 bytes, that
        /// is 512 × 1024 × 1024 + 1, one byte over 512 MiB.
        /// </summary>
        internal void ValidateOversizedProbe()
            => MediaToolSelection.Validate(original with
            {
                Files = original.Files.Select(f => !f.Name.Equals("ffprobe.exe", StringComparison.OrdinalIgnoreCase) ? f : f with { Bytes = 536_870_913L }).ToArray()
            });

        /// <summary>
        /// Removes every ffprobe.exe entry and keeps the rest of the profile.
        /// </summary>
        internal void ValidateMissingProbe()
            => MediaToolSelection.Validate(original with
            {
                Files = original.Files.Where(f => !f.Name.Equals("ffprobe.exe", StringComparison.OrdinalIgnoreCase)).ToArray()
            });

        /// <summary>
        /// Takes the file lock and disposes it at once. The call completes only once LockFiles has
        /// returned a lock.
        /// </summary>
        internal async Task LockOriginal()
        {
            using (await MediaToolSelection.LockFiles(original, CancellationToken.None))
            {
            }
        }

        /// <summary>
        /// Repeats the same acquire-and-dispose sequence, so a check can take the lock a second
        /// time after the first has been disposed.
        /// </summary>
        internal async Task LockOriginalAgain()
        {
            using (await MediaToolSelection.LockFiles(original, CancellationToken.None))
            {
            }
        }
    }

    /// <summary>
    /// Each readiness predicate pairs a step caption in the login flow with its action button being
    /// enabled, so the wait ends only when the step can actually be advanced.
    /// </summary>
    sealed class PhoneLoginScope
    {
        public Shell shell;

        internal Button FindButton(string name) => Descendants<Button>(shell).Single(x => AutomationProperties.GetName(x) == name);
        internal void Click(string name) => FindButton(name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        internal bool HasText(string text) => Descendants<TextBlock>(shell).Any(t => t.Text == text);
        internal bool CodeReady() => HasText("Код из SMS") && FindButton("Подтвердить").IsEnabled;
        internal bool NumberConfirmed() => HasText("Номер подтверждён") && FindButton("Продолжить").IsEnabled;
        internal bool PinCreationReady() => HasText("Создайте PIN") && FindButton("Сохранить и войти").IsEnabled;
        internal bool SignInConfirmed() => HasText("Вход подтверждён") && FindButton("Продолжить").IsEnabled;
        /// <summary>
        /// Conversation rows are recognised by the Tag string "conversation", not by their text.
        /// </summary>
        internal bool HasConversation() => Descendants<Button>(shell).Any(b => b.Tag as string == "conversation");
        internal bool HasPhoneField() => Descendants<TextBox>(shell).Any(t => t.Tag as string == "Телефон");
        internal bool CodeReadyAgain() => HasText("Код из SMS") && FindButton("Подтвердить").IsEnabled;
        internal bool PinEntryReady() => HasText("Введите PIN") && FindButton("Войти").IsEnabled;
    }

    sealed class PlaybackScope
    {
        public MediaViewer image;
        public Shell shell;
        public MediaViewer video;
        public PublicationsWindow reelWindow;
        public PublicationPlayer publication;
        public PublicationPlayer activePlayer;
        public PublicationShareWindow picker;

        internal bool ImageReady() => image.Ready;
        /// <summary>
        /// Settled means the audio is ready or an error text exists, so a wait ends on failure too.
        /// </summary>
        internal bool AudioSettled() => shell.Audio.Ready || shell.Audio.Error.Length > 0;
        internal bool HasVoiceCard() => Descendants<VoiceMessageCard>(shell).Any();
        internal bool HasTestProfile() => Descendants<TextBox>(shell).Any(t => t.Text == "Тестовый профиль");
        internal bool VideoReady() => video.Ready;
        internal bool ReelReady() => Descendants<PublicationPlayer>(reelWindow).Any(p => p.Ready);
        /// <summary>
        /// Looks for a player other than the one stored in publication that is both ready and
        /// playing.
        /// </summary>
        internal bool OtherReelPlaying() => Descendants<PublicationPlayer>(reelWindow).Any(p => p != publication && p.Ready && p.Playing);
        internal bool TestVideoPlaying()
            => Descendants<TextBlock>(reelWindow).Any(t => t.Text == "Тестовое видео")
               && Descendants<PublicationPlayer>(reelWindow).Any(p => p.Ready && p.Playing);
        internal bool OtherReelReady() => Descendants<PublicationPlayer>(reelWindow).Any(p => p != activePlayer && p.Ready);
        internal bool SharePickerOpen() => reelWindow.OwnedWindows.OfType<PublicationShareWindow>().Any();
        /// <summary>
        /// Single throws unless the picker holds exactly one ListBox.
        /// </summary>
        internal bool PickerHasTargets() => Descendants<ListBox>(picker).Single().Items.Count > 0;
        internal bool PickerClosed() => !picker.IsVisible;
        internal bool AudioCleared() => shell.Audio.Identity.Length == 0;
        internal bool ReelsReleased() => reelWindow.Released;
    }

    /// <summary>
    /// paused holds the position the caller captured at pause. ResumedPastPause compares the
    /// current position against it, and Advanced needs more than 150 ms of progress.
    /// </summary>
    sealed class OncePlayerScope
    {
        public OnceVoiceMemoryPlayer player;
        public TimeSpan paused;
        public bool ended;

        internal bool Advanced() => player.Position.TotalMilliseconds > 150;
        internal bool Stopped() => !player.Playing;
        internal bool ResumedPastPause() => player.Position > paused;
        /// <summary>
        /// Sets the ended flag, which Ended later reports.
        /// </summary>
        internal void MarkEnded() => ended = true;
        internal bool Ended() => ended;
    }

    sealed class VoiceOnceScope
    {
        public Shell shell;
        public VoiceOnceWindow window;
        public VoiceOnceUiFixture server;
        public VoiceOnceWindow pendingStart;
        public VoiceOnceWindow accountWindow;
        public RecordingSurface recorder;
        public ChatView chat;
        /// <summary>
        /// uploads is a baseline count taken by the caller, which UploadPublished compares against.
        /// </summary>
        public int uploads;

        internal bool HasConversation() => Descendants<Button>(shell).Any(b => b.Tag as string == "conversation");
        internal bool HasListenOnceButton() => Descendants<Button>(shell).Any(b => b.Content as string == "Прослушать один раз");
        internal bool PlaybackReady() => window.PlaybackReady && !window.Busy;
        internal bool StartPending() => server.StartPending;
        internal bool Idle() => !window.Busy;
        internal bool Playing() => window.PlaybackPlaying;
        internal bool NotPlaying() => !window.PlaybackPlaying;
        internal bool Closed() => !window.IsVisible;
        internal bool Released() => server.Releases > 0;
        internal bool PreparePending() => server.PreparePending;
        internal bool PrepareSettled() => !server.PreparePending;
        internal bool PendingStartReady() => pendingStart.PlaybackReady && !pendingStart.Busy;
        internal bool StartPendingAgain() => server.StartPending;
        internal bool StartSettled() => !server.StartPending;

        /// <summary>
        /// Clears the last sent payload and the upload, publish, forbidden-reserve and lost-publish
        /// flags, and marks the server as supported again.
        /// </summary>
        internal void ResetServer()
        {
            server.Sent = null;
            server.Uploaded = server.Published = server.ReserveForbidden = server.LostPublish = false;
            server.Supported = true;
        }

        /// <summary>
        /// Removes both vault entries of a pending draft: the outbox list keyed by owner, and the
        /// payload keyed by owner and draft id.
        /// </summary>
        internal void DiscardDraft(VoiceOncePending draft)
        {
            shell.Services.Vault.Delete("voice-once-outbox-" + draft.Draft.Owner);
            shell.Services.Vault.Delete("voice-once-payload-" + draft.Draft.Owner + "-" + draft.Draft.Id);
        }

        internal bool ReservePending() => server.ReservePending;
        internal bool ReservePendingAgain() => server.ReservePending;
        internal bool AccountWindowReady() => accountWindow.PlaybackReady && !accountWindow.Busy;
        internal bool AccountWindowClosed() => !accountWindow.IsVisible;
        /// <summary>
        /// Passes once the recorder holds at least 48000 PCM bytes.
        /// </summary>
        internal bool RecordedEnough() => recorder.PcmBytes >= 48000;
        internal bool HasConversationAgain() => Descendants<Button>(shell).Any(b => b.Tag as string == "conversation");
        internal bool HasListenOnceButtonAgain() => Descendants<Button>(shell).Any(b => b.Content as string == "Прослушать один раз");
        /// <summary>
        /// With no recorder, SingleOrDefault yields null and the lifted comparison is false. More
        /// than one recorder throws.
        /// </summary>
        internal bool ChatRecorderRecordedEnough() => Descendants<RecordingSurface>(chat).SingleOrDefault()?.PcmBytes >= 48000;
        /// <summary>
        /// Needs exactly one upload beyond the baseline, the published flag, and an empty outbox
        /// for the currently captured account.
        /// </summary>
        internal bool UploadPublished()
            => server.Uploads == uploads + 1 && server.Published
               && shell.Services.VoiceOnceOutbox.List(shell.Services.Accounts.Capture()).Count == 0;
    }

    sealed class EditorScope
    {
        public PublicationEditorWindow editor;
        public PublicationOverlay drawing;

        /// <summary>
        /// Ready means the Native(editor, "") control is enabled and a 360-wide Image already has a
        /// source.
        /// </summary>
        internal bool PreviewReady()
            => Native(editor, "").IsEnabled && Descendants<Image>(editor).Any(i => i.Width == 360 && i.Source is not null);
        /// <summary>
        /// True if the combo box lists an item whose Tag matches the drawing overlay id.
        /// </summary>
        internal bool OffersDrawing(ComboBox c) => c.Items.OfType<ComboBoxItem>().Any(i => i.Tag as string == drawing.Id);
        internal bool PreviewReadyAgain()
            => Native(editor, "").IsEnabled && Descendants<Image>(editor).Any(i => i.Width == 360 && i.Source is not null);
        internal bool EditorClosed() => !editor.IsVisible;
    }

    sealed partial class CaptionEditingScope
    {
        public Shell shell;
        public CaptionEditingUiFixture server;
        public int writes;

        internal bool HasConversation() => Descendants<Button>(shell).Any(b => b.Tag as string == "conversation");

        /// <summary>
        /// The composer is identified as the only TextBox that accepts Return. Single throws
        /// otherwise.
        /// </summary>
        internal TextBox Composer() => Descendants<TextBox>(shell).Single(t => t.AcceptsReturn);

        /// <summary>
        /// Takes the context menu of the MediaPreview with the matching Uid, or else of the Border
        /// tagged with that id. Returns null when no item has the label; several items with it
        /// throw.
        /// </summary>
        internal MenuItem? MediaMenuItem(int id, string label)
        {
            string identity = CaptionEditingUiFixture.Id(id);
            ContextMenu menu = Descendants<MediaPreview>(shell).SingleOrDefault(p => p.Uid == identity)?.ContextMenu
                ?? Descendants<Border>(shell).Single(b => b.Tag as string == identity).ContextMenu;
            return menu.Items.OfType<MenuItem>().SingleOrDefault(i => i.Header as string == label);
        }

        /// <summary>
        /// Only a visible button counts, so a hidden cancel control left in the tree does not pass.
        /// </summary>
        internal bool CancelEditVisible()
            => Descendants<Button>(shell).Any(b => b.IsVisible && AutomationProperties.GetName(b) == "Отменить редактирование");
    }
}
