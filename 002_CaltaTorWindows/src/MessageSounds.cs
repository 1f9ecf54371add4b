using System.Media;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// Chimes for new incoming messages and notifications. Only messages that were not in the loaded
/// window given to Baseline count as new; the choices are stored in the vault as plain UI settings.
/// </summary>
public sealed class MessageSounds
{
    private const string Key = "message-sounds-v1";
    private readonly Shell shell;
    private readonly HashSet<string> known = [];
    private Choices choices;

    private sealed record Choices(bool Messages, bool OpenChat, bool Notifications);

    internal MessageSounds(Shell shell)
    {
        this.shell = shell;
        choices = shell.Services.Vault.Read<Choices>(Key) ?? new(true, false, true);
    }

    public bool Messages { get => choices.Messages; set => Save(choices with { Messages = value }); }
    /// <summary>
    /// Also chime for the chat that is open in the active window.
    /// </summary>
    public bool OpenChat { get => choices.OpenChat; set => Save(choices with { OpenChat = value }); }
    public bool Notifications { get => choices.Notifications; set => Save(choices with { Notifications = value }); }

    private void Save(Choices next)
    {
        shell.Services.Vault.Write(Key, next);
        choices = next;
    }

    public void Baseline(IEnumerable<Message> history)
    {
        known.Clear();
        known.UnionWith(history.Select(message => message.Id));
    }

    /// <summary>
    /// Chimes once when the loaded messages hold one that is new and from someone else; never
    /// while a voice or video message is being recorded.
    /// </summary>
    public void Incoming(IEnumerable<Message> history)
    {
        var self = Json.Id(shell.Services.Accounts.Current?.UserId ?? "");
        bool fresh = false;
        foreach (var message in history) fresh |= known.Add(message.Id) && Json.Id(message.Sender) != self;
        if (fresh && Messages && (OpenChat || !shell.IsActive) && shell.ChatView?.RecordingForSound != true) SystemSounds.Asterisk.Play();
    }

    internal void Notification()
    {
        if (Notifications) SystemSounds.Asterisk.Play();
    }
}
