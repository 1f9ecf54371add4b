using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using CaltaTor.Core;
using CaltaTor.Windows.Chrome;
using CaltaTor.Windows.Features;

namespace CaltaTor.Windows;

/// <summary>
/// The main window: the sign-in screen while signed out, otherwise the navigation rail with its
/// sections. The one ChatView lives as long as the signed-in main screen and leaves the tree while
/// another section shows; the one mini-player moves under the chat header or above the page.
/// </summary>
public sealed class Shell : Window
{
    private const string ResumeKey = "desktop-resume";
    private readonly Border body = new(), pageHost = new(), playerHost = new() { Margin = new(14, 10, 14, 0) };
    private readonly Border statusBox;
    private readonly TextBlock statusText = Ui.Label("", 14, Ui.Text);
    private readonly DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(4) }, poll = new() { Interval = TimeSpan.FromMinutes(1) };
    private readonly Dictionary<string, Button> nav = [];
    private readonly FrameworkElement main;
    private readonly AudioMiniPlayer miniPlayer;
    private Lease? lease;
    private DesktopResume? resume;
    private bool viewerReels;

    internal Shell(ShellServices services)
    {
        Services = services;
        Title = "CaltaTor"; Width = 1180; Height = 780; MinWidth = 760; MinHeight = 560;
        Background = Ui.Background; Foreground = Ui.Text; Icon = Ui.Logo(32).Source;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Notifications = new(this); Audio = new(this); Sounds = new(this); Downloads = new AlbumDownloads(this);
        miniPlayer = new AudioMiniPlayer(this);
        statusBox = Ui.Box(statusText, Ui.Card, 12, 14);
        statusBox.HorizontalAlignment = HorizontalAlignment.Center; statusBox.VerticalAlignment = VerticalAlignment.Bottom;
        statusBox.Margin = new(0, 0, 0, 96); statusBox.MaxWidth = 520; statusBox.IsHitTestVisible = false; statusBox.Visibility = Visibility.Collapsed;
        statusTimer.Tick += (_, _) => { statusTimer.Stop(); statusBox.Visibility = Visibility.Collapsed; };
        poll.Tick += (_, _) => _ = Run(Notifications.Refresh);
        var rail = Ui.Stack(Ui.Logo(40));
        foreach (var (key, label) in new[] { ("reels", "Reels"), ("stories", "Истории"), ("calls", "Звонки"), ("contacts", "Контакты"), ("chats", "Чаты"), ("profile", "Профиль"), ("settings", "Настройки") })
            rail.Children.Add(nav[key] = Ui.Button(label, () => Navigate(key), false));
        foreach (var button in rail.Children.OfType<Button>()) { button.HorizontalAlignment = HorizontalAlignment.Stretch; button.Margin = new(0, 3, 0, 3); }
        var side = new Border { Background = Ui.Panel, Padding = new(8, 12, 8, 12), Width = 124, Child = rail };
        var content = new DockPanel();
        DockPanel.SetDock(playerHost, Dock.Top);
        content.Children.Add(playerHost); content.Children.Add(pageHost);
        var layout = new DockPanel();
        DockPanel.SetDock(side, Dock.Left);
        layout.Children.Add(side); layout.Children.Add(content);
        main = layout;
        Audio.Started += PausePublications;
        Content = new Grid { Children = { body, statusBox } };
        // Window size and the last chat are remembered for real accounts only, never in check runs.
        if (Services.Fixture is null && Services.Vault.Read<DesktopResume>(ResumeKey) is { } saved)
        {
            resume = saved;
            Width = Math.Max(saved.Width, MinWidth); Height = Math.Max(saved.Height, MinHeight);
            if (saved.Maximized) WindowState = WindowState.Maximized;
        }
        Closing += (_, _) => SaveResume();
        Closed += (_, _) => { DisposeMain(); Audio.Stop(); PublicationViewer?.Close(); };
        if (Services.Accounts.Current is null) ShowLogin(); else ShowMain();
    }

    internal ShellServices Services { get; }
    internal NotificationCenter Notifications { get; }
    internal AudioEngine Audio { get; }
    internal MessageSounds Sounds { get; }
    internal AlbumDownloads Downloads { get; }
    internal PublicationViewer? PublicationViewer { get; private set; }
    internal ChatView? ChatView { get; private set; }

    /// <summary>
    /// Shows a fresh sign-in screen. It rebuilds the views only: the session is left as it is.
    /// </summary>
    internal void ShowLogin()
    {
        DisposeMain();
        body.Child = new LoginView(this);
    }

    internal void ShowMain()
    {
        DisposeMain();
        lease = Services.Accounts.Capture();
        ChatView = new ChatView(this);
        body.Child = main;
        Navigate("chats");
        poll.Start();
        _ = Run(Notifications.Refresh);
        if (resume is { } last && last.Owner == lease.Owner && last.Chat.Length > 0) _ = Run(() => OpenChat(last.Chat));
        resume = null;
    }

    private void DisposeMain()
    {
        poll.Stop();
        if (miniPlayer.Parent is Decorator holder) holder.Child = null;
        pageHost.Child = null;
        ChatView?.Dispose();
        ChatView = null;
        lease = null;
    }

    /// <summary>
    /// Signs out here at once and then ends the server session as far as the network allows.
    /// Windows bound to the account (the publication viewer among them) close on its retirement.
    /// </summary>
    internal async Task Logout()
    {
        var token = Services.Accounts.Current?.AccessToken;
        // The open chat saves its draft while the account is still active.
        DisposeMain();
        Services.Accounts.Logout();
        Audio.Stop();
        Notifications.Clear();
        ShowLogin();
        if (token is null) return;
        try { await Services.SignIn.Logout(token); }
        catch (Exception) { }
    }

    internal void Navigate(string section)
    {
        if (section is "stories" or "reels") { OpenPublications(section == "reels"); return; }
        if (ChatView is null || lease is null) return;
        if (miniPlayer.Parent is Decorator holder) holder.Child = null;
        pageHost.Child = section switch
        {
            "chats" => ChatView,
            "notifications" => new NotificationsPage(this),
            "profile" => new ProfilePage(this, lease),
            "settings" => new SettingsPage(this, lease),
            "contacts" => new ContactsPage(this, lease),
            "calls" => new CallsPage(),
            _ => throw new ArgumentOutOfRangeException(nameof(section)),
        };
        if (section == "chats") ChatView.AudioHost.Child = miniPlayer; else playerHost.Child = miniPlayer;
        playerHost.Visibility = section == "chats" ? Visibility.Collapsed : Visibility.Visible;
        foreach (var (key, button) in nav) button.FontWeight = key == section ? FontWeights.Bold : FontWeights.Normal;
    }

    /// <summary>
    /// Stories and Reels open in their own window; asking for the other feed replaces it.
    /// </summary>
    private void OpenPublications(bool reels)
    {
        if (PublicationViewer is { } open)
        {
            if (viewerReels == reels) { open.Activate(); return; }
            open.Close();
        }
        if (lease is null) return;
        var viewer = new PublicationViewer(this, reels);
        viewerReels = reels;
        PublicationViewer = viewer;
        viewer.Closed += (_, _) => { if (PublicationViewer == viewer) PublicationViewer = null; };
        viewer.Show();
    }

    internal async Task OpenChat(string conversationId)
    {
        if (ChatView is null) return;
        Navigate("chats");
        await ChatView.Open(conversationId);
    }

    /// <summary>
    /// Check runs only: shows the album chat of the given fixture in a rebuilt main screen.
    /// </summary>
    internal async Task ShowChat(string chatId, ChatAlbumUiFixture source)
    {
        ShowLogin();
        Services.Fixture!.History.Rows = source.Rows;
        Services.Fixture.History.Enabled = true;
        source.Active = true;
        Services.Vault.Delete("read-cursor-" + Services.Accounts.Capture().Owner + "-" + chatId);
        ShowMain();
        await OpenChat(chatId);
        Activate();
    }

    /// <summary>
    /// Runs UI work: a retired account ends it quietly, any other failure shows in the status line.
    /// </summary>
    internal async Task Run(Func<Task> work)
    {
        try { await work(); }
        catch (OperationCanceledException) { }
        catch (Exception failure) { Status(Ui.Error(failure), true); }
    }

    internal void Status(string text, bool error = false)
    {
        statusText.Text = text;
        statusText.Foreground = error ? Brushes.White : Ui.Text;
        statusBox.Background = error ? Ui.Brush("#B3261E") : Ui.Card;
        statusBox.Visibility = Visibility.Visible;
        statusTimer.Stop(); statusTimer.Start();
    }

    internal void Notice(string text) => Status(text);

    internal PublicationEditorWindow EditPublication()
    {
        var editor = new PublicationEditorWindow(this, false, () => { });
        editor.Show();
        return editor;
    }

    internal void RetireOnceVoice()
    {
        foreach (var window in OwnedWindows.OfType<VoiceOnceWindow>().ToList()) window.Retire();
    }

    /// <summary>
    /// A one-time player was owned by the shell; focus returns to the conversation.
    /// </summary>
    internal void OnceVoiceClosed(VoiceOnceWindow window)
    {
        if (IsVisible && !IsActive) Activate();
    }

    /// <summary>
    /// While the chat list is not on screen, the title keeps the count of chats with unread messages.
    /// </summary>
    internal void UpdateConversations(IEnumerable<Conversation> snapshot)
    {
        var unread = snapshot.Count(chat => Json.Number(chat.Data, "unread_count") > 0);
        Title = unread > 0 ? "CaltaTor · непрочитанных чатов: " + unread : "CaltaTor";
    }

    /// <summary>
    /// Music and voice never mix with a publication: starting audio pauses the open feed's players.
    /// </summary>
    private void PausePublications()
    {
        foreach (var player in ChatView.ChildrenOf<PublicationPlayer>(PublicationViewer)) player.Pause();
    }

    private void SaveResume()
    {
        if (Services.Fixture is not null) return;
        var size = RestoreBounds.IsEmpty ? new Size(ActualWidth, ActualHeight) : RestoreBounds.Size;
        var owner = Services.Accounts.Current is { } session ? Json.Id(session.UserId) : "";
        Services.Vault.Write(ResumeKey, new DesktopResume(owner, owner.Length > 0 ? ChatView?.UpdateChatId ?? "" : "", size.Width, size.Height, WindowState == WindowState.Maximized));
    }
}
