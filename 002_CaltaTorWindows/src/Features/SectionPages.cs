using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using CaltaTor.Core;
using CaltaTor.Windows.Platform;

namespace CaltaTor.Windows.Features;

/// <summary>
/// Activity notifications with "Прочитать все"; the counter itself is shell.Notifications.
/// </summary>
public sealed class NotificationsPage : DockPanel
{
    internal NotificationsPage(Shell shell)
    {
        var center = shell.Notifications;
        var list = Ui.Stack();
        Button readAll = null!;
        // Disabled on click so it cannot run twice; Render re-enables it while unread items
        // remain.
        readAll = Ui.Button("Прочитать все", () => _ = shell.Run(async () => { readAll.IsEnabled = false; await center.ReadAll(); }), false);
        // Stays off until the first Render knows the unread count.
        readAll.IsEnabled = false;
        void Render()
        {
            list.Children.Clear();
            if (center.Items.Count == 0) list.Children.Add(Ui.Label("Новых событий нет.", 15, Ui.Muted));
            foreach (var item in center.Items)
            {
                // Only follow events get their own wording; any other type reads as a generic
                // event.
                var what = Json.Text(item, "type") == "user_follow" ? "подписался на вас" : "— новое событие";
                // A missing or unparsable created_at leaves the time line empty.
                var when = DateTimeOffset.TryParse(Json.Text(item, "created_at"), out var created) ? created.ToLocalTime().ToString("d MMMM, HH:mm") : "";
                list.Children.Add(Ui.Box(Ui.Stack(Ui.Label(Json.Text(item["actor"], "display_name", "Пользователь") + " " + what, 15, Ui.Text, Json.Flag(item, "unread")),
                    Ui.Label(when, 12, Ui.Muted)), Ui.Card, 14, 14));
            }
            readAll.IsEnabled = center.Unread > 0;
        }
        var header = new DockPanel { Margin = new(0, 0, 0, 12) };
        DockPanel.SetDock(readAll, Dock.Right);
        header.Children.Add(readAll);
        header.Children.Add(Ui.Label("Уведомления", 24, Ui.Text, true));
        SetDock(header, Dock.Top);
        Margin = new(24);
        Children.Add(header);
        Children.Add(Ui.Scroll(list));
        // Subscribing on Loaded and unsubscribing on Unloaded keeps the center from holding or
        // redrawing a page that is off screen. The Render here picks up changes made while the
        // page was unloaded.
        Loaded += (_, _) => { center.Changed += Render; Render(); };
        Unloaded += (_, _) => center.Changed -= Render;
        // The refresh starts at construction, not on Loaded, so it runs once per page instance.
        _ = shell.Run(center.Refresh);
    }
}

/// <summary>
/// The own profile: name, username and status line, saved together; the phone row holds the account menu.
/// </summary>
public sealed class ProfilePage : Border
{
    internal ProfilePage(Shell shell, Lease lease)
    {
        var api = shell.Services.Api;
        // Restricts every profile read and write to the signed-in account's own row.
        var owner = new Dictionary<string, string> { ["id"] = "eq." + lease.Owner };
        var name = Ui.Input("Имя");
        var username = Ui.Input("Имя пользователя");
        var bio = Ui.Input("О себе");
        JsonObject? saved = null;
        Button save = null!;
        // Save stays off until the profile has loaded. After that it is on only while a trimmed
        // field differs from what was last saved.
        void Changed() => save.IsEnabled = saved is not null && (name.Text.Trim() != Json.Text(saved, "display_name") || username.Text.Trim() != Json.Text(saved, "username") || bio.Text.Trim() != Json.Text(saved, "status_text"));
        save = Ui.Button("Сохранить изменения", () => _ = shell.Run(async () =>
        {
            save.IsEnabled = false;
            try
            {
                var reply = await api.Request(lease, "/rest/v1/profiles", "PATCH", Json.Obj(("display_name", name.Text.Trim()), ("username", username.Text.Trim()), ("status_text", bio.Text.Trim())), owner);
                // The PATCH reply is read as the list of updated rows. If none come back, nothing
                // was saved and the old values stay as the baseline.
                saved = (reply as JsonArray)?.OfType<JsonObject>().FirstOrDefault() ?? throw new ClientException("Профиль не сохранён.");
                shell.Status("Профиль сохранён");
            }
            finally { Changed(); }
        }));
        save.IsEnabled = false;
        foreach (var field in new[] { name, username, bio }) field.TextChanged += (_, _) => Changed();
        var menu = new ContextMenu();
        // A checked, disabled item that only shows which account is current.
        menu.Items.Add(new MenuItem { Header = shell.Services.Accounts.Current?.Phone ?? "", IsCheckable = true, IsChecked = true, IsEnabled = false });
        var logout = new MenuItem { Header = "Выйти из аккаунта" };
        logout.Click += (_, _) => _ = shell.Run(shell.Logout);
        menu.Items.Add(logout);
        Button picker = null!;
        // Opens the button's own menu on a plain click, anchored to the button.
        picker = Ui.Button("Выбрать аккаунт", () => { menu.PlacementTarget = picker; menu.IsOpen = true; }, false);
        picker.ContextMenu = menu;
        var phone = new DockPanel { Margin = new(0, 16, 0, 16) };
        DockPanel.SetDock(picker, Dock.Right);
        phone.Children.Add(picker);
        phone.Children.Add(Ui.Label("Телефон: " + (shell.Services.Accounts.Current?.Phone ?? ""), 15, Ui.Text));
        var form = Ui.Stack(Ui.Label("Профиль", 24, Ui.Text, true), Ui.Label("Имя", 13, Ui.Muted), name, Ui.Label("Имя пользователя", 13, Ui.Muted), username,
            Ui.Label("О себе", 13, Ui.Muted), bio, phone, save);
        form.MaxWidth = 560;
        form.HorizontalAlignment = HorizontalAlignment.Left;
        Padding = new(24);
        Child = Ui.Scroll(form);
        _ = shell.Run(async () =>
        {
            var rows = await api.Rows(lease, "profiles", new(owner) { ["select"] = "id,display_name,username,status_text" });
            // With no profile row the baseline is an empty object, so the fields start empty.
            saved = rows.FirstOrDefault() ?? new JsonObject();
            name.Text = Json.Text(saved, "display_name");
            username.Text = Json.Text(saved, "username");
            bio.Text = Json.Text(saved, "status_text");
            Changed();
        });
    }
}

/// <summary>
/// Seven sections: privacy (on the profile row), encryption, theme, sounds, notifications, the
/// video component and the account. Every option applies at once; a failed write is undone.
/// </summary>
public sealed class SettingsPage : DockPanel
{
    internal SettingsPage(Shell shell, Lease lease)
    {
        var api = shell.Services.Api;
        var vault = shell.Services.Vault;
        var sounds = shell.Sounds;
        var owner = new Dictionary<string, string> { ["id"] = "eq." + lease.Owner };
        var sections = Ui.Stack();
        var content = Ui.Stack();
        void Section(string title, params UIElement[] items)
        {
            var header = Ui.Label(title, 20, Ui.Text, true);
            // The first header gets no top gap.
            header.Margin = new(0, content.Children.Count == 0 ? 0 : 22, 0, 6);
            content.Children.Add(header);
            foreach (var item in items) content.Children.Add(item);
            var button = Ui.Button(title, () => header.BringIntoView(), false);
            AutomationProperties.SetName(button, "Раздел настроек: " + title);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            sections.Children.Add(button);
        }
        CheckBox Option(string text, bool value, Func<bool, Task> apply)
        {
            var box = new CheckBox { Content = text, IsChecked = value, Foreground = Ui.Text, FontSize = 15, Margin = new(0, 6, 0, 6) };
            // Click fires after the box has toggled, so IsChecked already holds the new value. A
            // failure flips it back and rethrows to shell.Run.
            box.Click += (_, _) => _ = shell.Run(async () =>
            {
                var next = box.IsChecked == true;
                try { await apply(next); }
                catch { box.IsChecked = !next; throw; }
            });
            return box;
        }
        JsonObject privacy = new();
        // Declared before any Option because SavePrivacy reads all three boxes.
        CheckBox lastSeen = null!, stories = null!, searchable = null!;
        // The stored privacy object is written back whole, with only these two keys changed.
        async Task SavePrivacy(bool _)
        {
            // Works on a clone so a failed request leaves privacy as stored; it is replaced only
            // after success.
            var next = (JsonObject)privacy.DeepClone();
            next["last_seen_visible"] = lastSeen.IsChecked == true;
            next["stories_allow"] = stories.IsChecked == true;
            await api.Request(lease, "/rest/v1/profiles", "PATCH", Json.Obj(("privacy_settings", next), ("searchable", searchable.IsChecked == true)), owner);
            privacy = next;
        }
        lastSeen = Option("Показывать, когда я был в сети", false, SavePrivacy);
        stories = Option("Разрешать смотреть мои истории", false, SavePrivacy);
        searchable = Option("Находить меня по имени пользователя", false, SavePrivacy);
        // Off until the stored values load, so a click cannot write the defaults over them.
        foreach (var box in new[] { lastSeen, stories, searchable }) box.IsEnabled = false;
        Section("Конфиденциальность", lastSeen, stories, searchable);
        var encryptedKey = "encrypted-" + lease.Owner;
        // Turning encryption on is left to Crypto.Enable; turning it off only clears this
        // account's flag in the vault.
        Section("Шифрование", Option("Сквозное шифрование новых сообщений", vault.Read<bool>(encryptedKey), on =>
            {
                if (on) return shell.Services.Crypto.Enable(lease);
                vault.Write(encryptedKey, false);
                return Task.CompletedTask;
            }),
            Ui.Label("Ключи хранятся только на этом устройстве в защищённом хранилище Windows.", 13, Ui.Muted));
        // The item order must match ThemeChoice, since the index is cast both ways.
        var theme = new ComboBox { ItemsSource = new[] { "Как в Windows", "Светлая", "Тёмная" }, SelectedIndex = (int)DesktopTheme.Current.Choice, Width = 240, HorizontalAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetName(theme, "Тема оформления");
        theme.SelectionChanged += (_, _) => DesktopTheme.Current.Set((ThemeChoice)theme.SelectedIndex);
        Section("Оформление", Ui.Label("Тема", 13, Ui.Muted), theme);
        Section("Звуки", Option("Звук новых сообщений", sounds.Messages, on => { sounds.Messages = on; return Task.CompletedTask; }),
            Option("Звук и в открытом чате", sounds.OpenChat, on => { sounds.OpenChat = on; return Task.CompletedTask; }));
        Section("Уведомления", Option("Звук новых уведомлений", sounds.Notifications, on => { sounds.Notifications = on; return Task.CompletedTask; }));
        Section("Видеокомпонент", Ui.Label("Видео публикаций обрабатывает FFmpeg, который запускается отдельным процессом.", 14, Ui.Muted),
            Ui.Button("Лицензии и исходники FFmpeg", () => new AboutMediaToolsWindow(shell).ShowDialog(), false));
        Section("Аккаунт", Ui.Label("Телефон: " + (shell.Services.Accounts.Current?.Phone ?? ""), 15, Ui.Text), Ui.Button("Выйти из аккаунта", () => _ = shell.Run(shell.Logout), false));
        var side = new Border { Width = 230, Padding = new(0, 0, 16, 0), Child = sections };
        SetDock(side, Dock.Left);
        Margin = new(24);
        Children.Add(side);
        Children.Add(Ui.Scroll(content));
        _ = shell.Run(async () =>
        {
            var row = (await api.Rows(lease, "profiles", new(owner) { ["select"] = "privacy_settings,searchable" })).FirstOrDefault() ?? new JsonObject();
            // Kept as a clone so later edits never touch the reply.
            privacy = row["privacy_settings"] is JsonObject stored ? (JsonObject)stored.DeepClone() : new JsonObject();
            lastSeen.IsChecked = Json.Flag(privacy, "last_seen_visible");
            // Missing keys read as defaults: last seen off, stories and search on.
            stories.IsChecked = Json.Flag(privacy, "stories_allow", true);
            searchable.IsChecked = Json.Flag(row, "searchable", true);
            foreach (var box in new[] { lastSeen, stories, searchable }) box.IsEnabled = true;
        });
    }
}

/// <summary>
/// The account's contacts, read from the contacts table and named from their profiles.
/// </summary>
public sealed class ContactsPage : Border
{
    internal ContactsPage(Shell shell, Lease lease)
    {
        var list = Ui.Stack(Ui.Label("Загрузка контактов…", 15, Ui.Muted));
        Padding = new(24);
        Child = Ui.Scroll(Ui.Stack(Ui.Label("Контакты", 24, Ui.Text, true), list));
        Load(shell, lease, list);
    }

    /// <summary>
    /// async void, so every failure is caught here. Cancellation leaves the loading label as it is.
    /// </summary>
    private static async void Load(Shell shell, Lease lease, StackPanel list)
    {
        var api = shell.Services.Api;
        try
        {
            // Ids are normalised, blanks dropped and duplicates removed before the profile filter
            // is built.
            var ids = (await api.Rows(lease, "contacts", new() { ["select"] = "contact_id", ["user_id"] = "eq." + lease.Owner }))
                .Select(row => Json.Id(Json.Text(row, "contact_id"))).Where(id => id.Length > 0).Distinct().ToList();
            // No contacts means no profile query; otherwise one request with an "in.(a,b)" list.
            var people = ids.Count == 0 ? [] : await api.Rows(lease, "profiles", new() { ["select"] = "id,display_name,username,avatar_url", ["id"] = "in.(" + string.Join(',', ids) + ")" });
            list.Children.Clear();
            if (people.Count == 0) list.Children.Add(Ui.Label("Контактов пока нет. Добавляйте собеседников из чатов и поиска людей.", 15, Ui.Muted));
            // Sorted by display name; contacts whose profile did not come back are left out.
            foreach (var person in people.OrderBy(person => Json.Text(person, "display_name")))
            {
                var name = Json.Text(person, "display_name", "Пользователь");
                var avatar = Ui.Avatar(name, 44);
                avatar.Margin = new(0, 0, 12, 0);
                shell.Services.Avatars.Apply(avatar, lease, Json.Text(person, "avatar_url"));
                var row = new DockPanel();
                DockPanel.SetDock(avatar, Dock.Left);
                row.Children.Add(avatar);
                row.Children.Add(Ui.Stack(Ui.Label(name, 15, Ui.Text, true), Ui.Label("@" + Json.Text(person, "username"), 13, Ui.Muted)));
                list.Children.Add(Ui.Box(row, Ui.Card, 12, 14));
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception failure)
        {
            list.Children.Clear();
            list.Children.Add(Ui.Label(Ui.Error(failure), 15, Ui.Muted));
        }
    }
}

/// <summary>
/// The calls section; this client keeps no call history yet.
/// </summary>
public sealed class CallsPage : Border
{
    public CallsPage()
    {
        Padding = new(24);
        Child = Ui.Stack(Ui.Label("Звонки", 24, Ui.Text, true), Ui.Label("Здесь появится история звонков.", 15, Ui.Muted));
    }
}
