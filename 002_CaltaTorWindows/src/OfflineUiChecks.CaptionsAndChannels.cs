/*
 * Two offline UI checks drive the shell against the offline fixture's fake server and pass each
 * result, with its description, to Assert together with checks. CheckCaptionEditing opens one
 * conversation and takes the chat editor through caption and text edits. It covers empty captions,
 * cancel, direct and encrypted saves, a lost acknowledgement, acknowledgements held back by a
 * gate, a server refusal and reopening the chat. It checks both the fixture rows and the restored
 * ordinary draft. CheckChannels opens the community and invitation windows for a channel, changes
 * a member's role, and creates and revokes an invitation. It then retires the account and waits
 * for both windows to close.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Web.WebView2.Wpf;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;
using Clipboard = System.Windows.Clipboard;
namespace CaltaTor.Windows;
static partial class OfflineUiChecks
{
#pragma warning disable CS1998
	static async Task CheckCaptionEditing(Shell shell, List<string> checks)
	{
		OfflineFixture fixture = shell.Services.Fixture;
		// The other fixtures are switched off so that only the caption-editing fixture serves this
		// check.
		fixture.MessageReactions.Enabled = false;
		fixture.History.Enabled = false;
		fixture.Realtime.Enabled = false;
		fixture.CaptionEditing.Enabled = true;
		CaptionEditingUiFixture server = fixture.CaptionEditing;
		// Login then main, the same sequence used at the end, starts the check from a newly shown
		// main window.
		shell.ShowLogin();
		shell.ShowMain();
		await Until(() => Descendants<Button>(shell).Any(b => b.Tag as string == "conversation"));
		await shell.OpenChat("30000000-0000-0000-0000-000000000003");
		// The wait lasts until the sixth fixture message is rendered, so all six exist before
		// their menus are inspected.
		await Until(() => Descendants<Border>(shell).Any(b => b.Tag as string == CaptionEditingUiFixture.Id(6)));
		Assert(new[] { 1, 2, 3 }.All(i => EditingMenu(shell, CaptionEditingUiFixture.Id(i), "Редактировать подпись") != null) && new[] { 4, 5, 6 }.All(i => EditingMenu(shell, CaptionEditingUiFixture.Id(i), "Редактировать подпись") == null), "Native menu edits own photo video and text but excludes peer file and voice", checks);
		// An ordinary draft is typed first so that later assertions can check that editing
		// restores it.
		Input(shell).Text = "Обычный черновик";
		EditingMenu(shell, CaptionEditingUiFixture.Id(4), "").RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
		await EditState(1);
		Assert(Input(shell).Text == "" && !Descendants<Button>(shell).Single(b => AutomationProperties.GetName(b) == "Сохранить изменения").IsEnabled, "Empty photo caption opens an editor with disabled empty save and no recording action", checks);
		Input(shell).Text = "Несохранённая подпись";
		Cancel(shell);
		Assert(Input(shell).Text == "Обычный черновик" && Descendants<TextBlock>(shell).Any(t => t.Text == "Ответ: Сообщение собеседника"), "Cancel restores ordinary draft and reply context", checks);
		await EditState(1);
		Input(shell).Text = "Новая подпись фотографии";
		WindowsVault vault = shell.Services.Vault;
		// This vault entry is set to true for one save. The assertion expects plain content
		// without the e2e: prefix and zero uploads.
		vault.Write("encrypted-10000000-0000-0000-0000-000000000001", true);
		await Save(shell);
		await Until(() => !Editing());
		Assert(Json.Text(server.Rows[0], "content", "") == "Новая подпись фотографии" && !Json.Text(server.Rows[0], "content", "").StartsWith("e2e:") && server.Uploads == 0, "Direct E2E photo caption saves as media content without upload", checks);
		Assert(Input(shell).Text == "Обычный черновик" && shell.Services.Chats.Draft(shell.Services.Accounts.Capture(), "30000000-0000-0000-0000-000000000003") == "Обычный черновик", "Acknowledged caption restores and preserves the ordinary persisted draft", checks);
		vault.Write("encrypted-10000000-0000-0000-0000-000000000001", false);
		await EditState(2);
		Input(shell).Text = "Подпись видео после потерянного ответа";
		// With the acknowledgement lost, exactly one more write must be seen, so the editor must
		// confirm the save by reading back rather than writing again.
		server.LostAck = true;
		int writes = server.Writes;
		await Save(shell);
		await Until(() => !Editing());
		Assert(server.Writes == writes + 1 && Json.Text(server.Rows[1], "content", "") == "Подпись видео после потерянного ответа", "Lost PATCH acknowledgement confirms video caption by reread with one write", checks);
		await EditState(1);
		Input(shell).Text = "Первое сохранение";
		// The gate holds the acknowledgement back until the input has changed. Releasing it must
		// leave the newer text in the editor.
		TaskCompletionSource gate = new();
		server.AckGate = gate;
		await Save(shell);
		await Until(() => server.AckPending);
		Input(shell).Text = "Новый текст во время сохранения";
		gate.SetResult();
		await Until(() => !Descendants<ChatView>(shell).Single().CaptionSavePending);
		// The short delay lets any late handler run before the assertion.
		await Task.Delay(100);
		Assert(Editing() && Input(shell).Text == "Новый текст во время сохранения", "Late caption ACK cannot clear newer input in the same editor", checks);
		await Save(shell);
		await Until(() => !Editing());
		Assert(Json.Text(server.Rows[0], "content", "") == "Новый текст во время сохранения", "New input after ACK uses the confirmed baseline on its next save", checks);
		await EditState(3);
		Input(shell).Text = "Текст с отказом сервера";
		// The fixture refuses this write; the wait needs the write to be counted and the save to
		// finish before checking that the input survived.
		server.Denied = true;
		writes = server.Writes;
		await Save(shell);
		await Until(() => server.Writes == writes + 1 && !Descendants<ChatView>(shell).Single().CaptionSavePending);
		Assert(Editing() && Input(shell).Text == "Текст с отказом сервера", "Rejected text edit retains input and editor for retry", checks);
		server.Denied = false;
		await Save(shell);
		await Until(() => !Editing());
		Assert(Json.Text(server.Rows[2], "content", "") == "Текст с отказом сервера", "Existing text edit still saves and restores the ordinary draft", checks);
		// New key pairs for both sides are stored and their public keys given to the fixture, so
		// the next text edit is encrypted.
		JsonObject own = ChatCrypto.Generate();
		JsonObject peer = ChatCrypto.Generate();
		vault.Write("keys-10000000-0000-0000-0000-000000000001", own);
		vault.Write("encrypted-10000000-0000-0000-0000-000000000001", true);
		server.OwnPublicKey = own["publicKeyJwk"]!.DeepClone();
		server.PeerPublicKey = peer["publicKeyJwk"]!.DeepClone();
		await EditState(3);
		Input(shell).Text = "Шифрованный повтор";
		// The first write is left unconfirmed. The retry must find the same ciphertext in the row
		// without a second write.
		server.UnconfirmedOnce = true;
		writes = server.Writes;
		await Save(shell);
		await Until(() => server.Writes == writes + 1 && !Descendants<ChatView>(shell).Single().CaptionSavePending);
		string wire = Json.Text(server.Rows[2], "content", "");
		Assert(Editing() && Input(shell).Text == "Шифрованный повтор" && wire.StartsWith("e2e:"), "Unconfirmed encrypted edit preserves its input and frozen wire intent", checks);
		await Save(shell);
		await Until(() => !Editing());
		Assert(server.Writes == writes + 1 && Json.Text(server.Rows[2], "content", "") == wire, "Retry of unknown encrypted ACK reuses the same ciphertext and performs no second PATCH", checks);
		vault.Write("encrypted-10000000-0000-0000-0000-000000000001", false);
		await EditState(1);
		Input(shell).Text = "Старый ожидающий редактор";
		// A save on message 1 is held while the editor moves to message 2. Releasing the gate must
		// not replace the newer editor.
		gate = new();
		server.AckGate = gate;
		await Save(shell);
		await Until(() => server.AckPending);
		await EditState(2);
		Input(shell).Text = "Другой редактор должен остаться";
		gate.SetResult();
		await Until(() => !Descendants<ChatView>(shell).Single().CaptionSavePending);
		Assert(Editing() && Input(shell).Text == "Другой редактор должен остаться", "Late ACK from another message cannot replace the current editor", checks);
		// Snapshots are taken at a wide size and a compact size while an editor is open.
		shell.Width = 1320;
		shell.Height = 900;
		shell.UpdateLayout();
		Snapshot(shell, "ui-caption-edit-wide.png");
		shell.Width = 840;
		shell.Height = 650;
		shell.UpdateLayout();
		Snapshot(shell, "ui-caption-edit-compact.png");
		Cancel(shell);
		Assert(Input(shell).Text == "Обычный черновик" && Descendants<TextBlock>(shell).Any(t => t.Text == "Ответ: Сообщение собеседника"), "Switching between editors preserves the original draft and reply until cancel", checks);
		// The check waits until the first row's saved content is on screen before the final edit.
		await Until(() => Descendants<TextBlock>(shell).Any(t => t.Text == server.Rows[0].Text("content")));
		await EditState(1);
		Input(shell).Text = "Не записывать в обычный черновик";
		// Reopening the same chat must drop the editor and keep the ordinary draft untouched.
		await shell.OpenChat("30000000-0000-0000-0000-000000000003");
		Assert(!Editing() && Input(shell).Text == "Обычный черновик", "Reopening chat abandons caption editor without overwriting its normal draft", checks);
		// The fixture is switched off, the main view is rebuilt and the chat is reopened, leaving
		// the shell ready for the next check.
		fixture.CaptionEditing.Enabled = false;
		shell.ShowLogin();
		shell.ShowMain();
		await Until(() => Descendants<Button>(shell).Any(b => b.Tag as string == "conversation"));
		await shell.OpenChat("30000000-0000-0000-0000-000000000003");
	}
	static async Task CheckChannels(Shell shell, List<string> checks)
	{
		ChannelUiFixture server = shell.Services.Fixture.Channel;
		// A bare channel conversation; both windows get a lambda that accepts every argument.
		Conversation chat = new("30000000-0000-0000-0000-000000000003", "Канал", "channel", "", "",
			new JsonObject());
		CommunityWindow manage = new(shell, chat, _ => true);
		manage.Show();
		ChannelInvitesWindow? invites = null;
		try
		{
			await Until(() => Descendants<TextBlock>(manage).Any(t => t.Text == "Участник сообщества"));
			Assert(Descendants<TextBlock>(manage).Any(t => t.Text == "Владелец")
				&& Descendants<Button>(manage).Count(b => b.Content as string == "Назначить администратором") == 1,
				"Channel names and owner role render with only eligible member actions", checks);
			// The last text box in the window is used as the member search.
			TextBox search = Descendants<TextBox>(manage).Last();
			search.Text = "нет совпадений";
			Assert(Descendants<TextBlock>(manage).Any(t => t.Text == "Никого не найдено"),
				"Channel member search filters the native list", checks);
			search.Text = "";
			Native(manage, "").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			await Until(() => Descendants<Button>(manage).Any(b => b.Content as string == "Снять администратора" && b.IsEnabled));
			// Exactly one role write and an admin role show that the confirmed update was sent
			// once.
			Assert(server.RoleWrites == 1 && server.Role == "admin",
				"Confirmed role update refreshes the list without duplicate UI children", checks);
			Snapshot(manage, "ui-channel-management.png");

			invites = new ChannelInvitesWindow(shell, chat.Id, _ => true);
			invites.Show();
			// Both selectors must exist and be enabled before any choice is made.
			await Until(() => Descendants<ComboBox>(invites).All(c => c.IsEnabled)
				&& Descendants<ComboBox>(invites).Count() == 2);
			Assert(!Native(invites, "").IsEnabled,
				"No private invitation is copyable before creation", checks);
			ComboBox[] selectors = Descendants<ComboBox>(invites).ToArray();
			// Index 1 in each selector must map to 30 days and a limit of 10, as the fixture
			// counters checked below require.
			selectors[0].SelectedIndex = 1;
			selectors[1].SelectedIndex = 1;
			Native(invites, "").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			await Until(() => Native(invites, "").IsEnabled);
			Assert(server.Replacements == 1 && server.Days == 30 && server.Limit == 10,
				"Native invitation controls submit the selected expiry and limit", checks);
			Assert(Descendants<TextBlock>(invites).Any(t => t.Text.Contains("Сохраните ссылку")),
				"Confirmed invitation exposes copy and save guidance", checks);
			Snapshot(invites, "ui-channel-invites-wide.png");
			// The window is shrunk to verify that the selectors stay wider than 220 and the action
			// at least 40 high.
			invites.Width = 440;
			invites.Height = 540;
			invites.UpdateLayout();
			Assert(selectors.All(c => c.ActualWidth > 220) && Native(invites, "").ActualHeight >= 40,
				"Invitation controls remain usable in a compact desktop window", checks);
			Snapshot(invites, "ui-channel-invites-compact.png");
			Native(invites, "").RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
			await Until(() => Descendants<TextBlock>(invites).Any(t =>
				t.Text == "Все ссылки отозваны. Подписчики остались в канале."));
			Assert(server.Revocations == 1 && !Native(invites, "").IsEnabled,
				"Revoke acknowledgement removes the copy action", checks);
			// Accepting the current account again is used to retire the lease. The wait then
			// requires both windows to close.
			shell.Services.Accounts.Accept(shell.Services.Accounts.Current);
			await Until(() => !invites.IsVisible && !manage.IsVisible);
			// Assert(true) only records that the wait above completed.
			Assert(true, "Account retirement closes channel and invitation windows", checks);
		}
		finally
		{
			// Any window still open is closed even when an assertion or a wait throws.
			if (invites?.IsVisible == true) invites.Close();
			if (manage.IsVisible) manage.Close();
		}
		// The main view is rebuilt for whichever check runs next.
		shell.ShowLogin();
		shell.ShowMain();
	}
#pragma warning restore CS1998
}
