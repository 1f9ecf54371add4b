using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace CaltaTor.Core;

[Flags]
public enum ChatChange { None = 0, Messages = 1, Conversation = 2 }

/// <summary>
/// Opens sockets to the backend's realtime endpoint (/realtime/v1/websocket, Phoenix protocol).
/// A handler, when given, carries the upgrade request instead of a new connection, which is how
/// the offline fixture serves its in-memory socket.
/// </summary>
public sealed class RealtimeConnector(Uri origin, string? key, HttpMessageHandler? handler = null)
{
    public async Task<WebSocket> Open(CancellationToken token)
    {
        var target = new UriBuilder(origin)
        {
            Scheme = origin.Scheme == Uri.UriSchemeHttp ? "ws" : "wss", Port = origin.IsDefaultPort ? -1 : origin.Port,
            Path = "/realtime/v1/websocket", Query = "vsn=1.0.0" + (key is null ? "" : "&apikey=" + Uri.EscapeDataString(key)),
        }.Uri;
        var socket = new ClientWebSocket();
        try
        {
            if (handler is null) await socket.ConnectAsync(target, token);
            else await socket.ConnectAsync(target, new HttpMessageInvoker(handler, false), token);
            return socket;
        }
        catch { socket.Dispose(); throw; }
    }
}

/// <summary>
/// Change notices for one conversation (or only the inbox when chatId is null). It joins a realtime
/// topic that carries database changes and typing broadcasts, reconnecting with back-off; Ready is
/// true while joined. Without a connector it stays idle and the caller polls. Events are raised on
/// the synchronization context Start ran on.
/// </summary>
public sealed class ChatRealtime : IDisposable
{
    private static readonly TimeSpan Heartbeat = TimeSpan.FromSeconds(25), TypingLifetime = TimeSpan.FromSeconds(6);
    private readonly BackendClient api;
    private readonly Accounts accounts;
    private readonly Lease lease;
    private readonly string chat, topic;
    private readonly bool activity;
    private readonly RealtimeConnector? connector;
    private readonly CancellationTokenSource lifetime;
    private readonly SemaphoreSlim sending = new(1);
    private SynchronizationContext? context;
    private WebSocket? socket;
    private int reference, typingVersion;
    private bool typing, joined;

    public ChatRealtime(BackendClient api, Accounts accounts, Lease lease, string? chatId, bool activity, RealtimeConnector? connector)
    {
        (this.api, this.accounts, this.lease, this.activity, this.connector) = (api, accounts, lease, activity, connector);
        chat = Json.Id(chatId ?? "");
        topic = "realtime:caltator-" + (chat.Length > 0 ? "chat-" + chat : "inbox-" + lease.Owner);
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(lease.Token);
    }

    public bool Ready { get; private set; }
    /// <summary>
    /// What the other person is doing, e.g. "печатает…", or "".
    /// </summary>
    public string Activity { get; private set; } = "";
    public event Action<ChatChange>? Changed;
    public event Action<bool>? ConnectionChanged;
    public event Action<string>? ActivityChanged;

    public void Start()
    {
        context = SynchronizationContext.Current;
        if (connector is not null) _ = Connect(connector);
    }

    /// <summary>
    /// Tells the other members whether the owner is typing; only changes are sent.
    /// </summary>
    public void SetTyping(bool value)
    {
        if (!activity || !Ready || socket is not { } open || value == typing) return;
        typing = value;
        _ = Send(open, "broadcast", Json.Obj(("type", "broadcast"), ("event", "typing"), ("payload", Json.Obj(("user_id", lease.Owner), ("typing", value)))))
            .ContinueWith(task => _ = task.Exception, TaskScheduler.Default);
    }

    public void Dispose()
    {
        lifetime.Cancel();
        socket?.Abort();
    }

    private void Raise(Action action)
    {
        void Run() { if (!lifetime.IsCancellationRequested) action(); }
        if (context is null) Run(); else context.Post(_ => Run(), null);
    }

    private async Task Connect(RealtimeConnector source)
    {
        int failures = 0;
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                accounts.Check(lease);
                using var open = await source.Open(lifetime.Token);
                socket = open;
                using var beat = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                _ = Beat(open, beat.Token);
                try { await Listen(open, () => failures = 0); }
                finally { beat.Cancel(); }
            }
            catch (OperationCanceledException) { return; }
            catch (Exception) { /* Reconnect below. */ }
            socket = null;
            if (Ready) { Ready = false; Raise(() => ConnectionChanged?.Invoke(false)); }
            try { await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 1 << Math.Min(5, ++failures))), lifetime.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// Joins the topic and handles frames until the socket closes; a refused join or a closed topic
    /// ends the connection so it is opened again.
    /// </summary>
    private async Task Listen(WebSocket open, Action joinedNow)
    {
        var changes = new JsonArray(Json.Obj(("event", "*"), ("schema", "public"), ("table", "messages")), Json.Obj(("event", "*"), ("schema", "public"), ("table", "message_reactions")),
            Json.Obj(("event", "*"), ("schema", "public"), ("table", "conversations")), Json.Obj(("event", "*"), ("schema", "public"), ("table", "conversation_members")));
        string join = await Send(open, "phx_join", Json.Obj(("config", Json.Obj(("broadcast", Json.Obj(("self", false))), ("postgres_changes", changes))),
            ("access_token", await api.AccessToken(lease))));
        var buffer = new byte[16384];
        while (true)
        {
            using var text = new MemoryStream();
            WebSocketReceiveResult part;
            do { part = await open.ReceiveAsync(buffer, lifetime.Token); text.Write(buffer, 0, part.Count); }
            while (!part.EndOfMessage && part.MessageType != WebSocketMessageType.Close);
            if (part.MessageType == WebSocketMessageType.Close) return;
            var frame = JsonNode.Parse(text.ToArray());
            var payload = frame?["payload"];
            switch (Json.Text(frame, "event"))
            {
                case "phx_reply" when Json.Text(frame, "ref") == join:
                    if (Json.Text(payload, "status") != "ok") return;
                    joinedNow();
                    // After a reconnect anything may have changed while the socket was down.
                    bool again = joined;
                    (Ready, joined) = (true, true);
                    Raise(() => ConnectionChanged?.Invoke(true));
                    if (again) Raise(() => Changed?.Invoke(ChatChange.Messages | ChatChange.Conversation));
                    break;
                case "phx_close" or "phx_error" when Json.Text(frame, "topic") == topic: return;
                case "postgres_changes":
                    var data = payload?["data"];
                    var row = data?["record"] is JsonObject record && record.Count > 0 ? record : data?["old_record"];
                    bool here = chat.Length > 0 && Json.Id(Json.Text(row, "conversation_id")) == chat;
                    var change = Json.Text(data, "table") switch
                    {
                        "messages" => ChatChange.Conversation | (here ? ChatChange.Messages : ChatChange.None),
                        "message_reactions" => here || Json.Text(row, "conversation_id").Length == 0 && chat.Length > 0 ? ChatChange.Messages : ChatChange.None,
                        "conversations" or "conversation_members" => ChatChange.Conversation,
                        _ => ChatChange.None,
                    };
                    if (change != ChatChange.None) Raise(() => Changed?.Invoke(change));
                    break;
                case "broadcast" when activity && Json.Text(payload, "event") == "typing" && Json.Id(Json.Text(payload?["payload"], "user_id")) != lease.Owner:
                    Typing(Json.Flag(payload?["payload"], "typing"));
                    break;
            }
        }
    }

    /// <summary>
    /// A typing notice lapses after six seconds unless it is repeated.
    /// </summary>
    private void Typing(bool value)
    {
        int version = Interlocked.Increment(ref typingVersion);
        Raise(() => { Activity = value ? "печатает…" : ""; ActivityChanged?.Invoke(Activity); });
        if (value) _ = Task.Delay(TypingLifetime, lifetime.Token).ContinueWith(task =>
        {
            if (!task.IsCanceled && version == typingVersion) Raise(() => { Activity = ""; ActivityChanged?.Invoke(""); });
        }, TaskScheduler.Default);
    }

    private async Task Beat(WebSocket open, CancellationToken token)
    {
        try { while (true) { await Task.Delay(Heartbeat, token); await Send(open, "heartbeat", new JsonObject(), "phoenix"); } }
        catch (Exception) { /* The listener notices a dead socket. */ }
    }

    /// <summary>
    /// Sends one frame and returns its reference.
    /// </summary>
    private async Task<string> Send(WebSocket open, string @event, JsonObject payload, string? to = null)
    {
        string number = Interlocked.Increment(ref reference).ToString();
        var bytes = Encoding.UTF8.GetBytes(Json.Obj(("topic", to ?? topic), ("event", @event), ("payload", payload), ("ref", number)).ToJsonString());
        await sending.WaitAsync(lifetime.Token);
        try { await open.SendAsync(bytes, WebSocketMessageType.Text, true, lifetime.Token); }
        finally { sending.Release(); }
        return number;
    }
}
