/*
 * Sends and plays back one-time voice recordings through a backend client. VoiceOnceService checks
 * identifiers and drafts, and it reads the server's capability reply. It sends a draft in three
 * steps: reserve it, upload the audio only if the reservation says it is not uploaded yet, then
 * publish. VoiceOnceSession handles a single listen: PrepareAsync downloads the bytes,
 * ValidatePlayback marks them playable, StartAsync has the server confirm the start, and
 * CloseAsync retires the session and asks the server to release it. The session token is linked to
 * the lease token, so cancelling the lease also retires the session.
 */
using System.Text.Json.Nodes;

namespace CaltaTor.Core;

public sealed class VoiceOnceService
{
    private BackendClient api;
    private Accounts accounts;
    /// <summary>
    /// 32 MiB, the upper bound a draft's byte size may reach.
    /// </summary>
    public const int MaximumBytes = 32 * 1024 * 1024;
    public VoiceOnceService(BackendClient api, Accounts accounts)
    {
        this.api = api;
        this.accounts = accounts;
    }

    /// <summary>
    /// Accepts only the hyphenated "D" form of a GUID other than Guid.Empty. It returns the GUID
    /// re-rendered in lowercase, so later code can compare identifiers as plain strings. For
    /// example, an uppercase input comes back lowercase, while a braced form throws.
    /// </summary>
    public static string Identifier(string value)
    {
        if (!Guid.TryParseExact(value, "D", out var result) || result == Guid.Empty)
        {
            throw new ClientException("Недопустимый идентификатор записи.");
        }
        return result.ToString();
    }

    internal void Check(Lease lease)
    {
        this.accounts.Check(lease);
    }

    public async Task<bool> Capabilities(Lease lease)
    {
        return (await this.CapabilityState(lease)).GetValueOrDefault();
    }

    /// <summary>
    /// Gives the server's "direct" flag only when the reply states version exactly 1. A missing or
    /// different version, or a missing or non-boolean flag, gives null, which Capabilities turns
    /// into false.
    /// </summary>
    private async Task<bool?> CapabilityState(Lease lease)
    {
        var response = await this.api.VoiceOnceAction(lease, "capabilities", null, null);
        this.accounts.Check(lease);
        var version = response["version"] as JsonValue;
        if (version == null || !version.TryGetValue<int>(out int found) || found != 1)
        {
            return null;
        }
        var direct = response["direct"] as JsonValue;
        if (direct != null && direct.TryGetValue<bool>(out bool value))
        {
            return value;
        }
        return null;
    }

    /// <summary>
    /// The message id, conversation id and sender must all be valid GUIDs; the first two results
    /// are only validated and then dropped. After that, the message must be visible, be a voice
    /// message flagged voice_once, have no media_url, and not be sent by the lease owner.
    /// </summary>
    public VoiceOnceSession Open(Lease lease, Message message)
    {
        this.accounts.Check(lease);
        VoiceOnceService.Identifier(message.Id);
        VoiceOnceService.Identifier(Json.Text(message.Data, "conversation_id", ""));
        var sender = VoiceOnceService.Identifier(message.Sender);
        if (!message.Visible || message.Kind != "voice" || !Json.Flag(message.Data, "voice_once", false) || message.Data["media_url"] != null || sender == lease.Owner)
        {
            throw new ClientException("Эту запись нельзя прослушать.");
        }
        return new VoiceOnceSession(this, lease, message.Id);
    }

    /// <summary>
    /// Refuses to fetch when the server does not report direct support, so no bytes are requested
    /// from a server that lacks the feature.
    /// </summary>
    internal async Task<byte[]> Prepare(Lease lease, string id, string session)
    {
        if (!await this.Capabilities(lease))
        {
            throw new ClientException("Одноразовые записи пока недоступны на сервере.");
        }
        return await this.api.PrepareVoiceOnce(lease, id, session);
    }

    /// <summary>
    /// Succeeds only when the reply has "opened" set to true. A missing, non-boolean or false value
    /// throws, so the start counts as unconfirmed.
    /// </summary>
    internal async Task Start(Lease lease, string id, string session)
    {
        var response = await this.api.VoiceOnceAction(lease, "start", id, session);
        this.accounts.Check(lease);
        var opened = response["opened"] as JsonValue;
        if (opened == null || !opened.TryGetValue<bool>(out bool value) || !value)
        {
            throw new ClientException("Начало прослушивания не подтверждено.");
        }
    }

    /// <summary>
    /// Best effort. It is skipped when the current account capture no longer matches the owner and
    /// generation the session was opened with. The call is limited to 3 seconds through a token
    /// linked to the current lease, and every failure, including that timeout, is swallowed so
    /// closing is not interrupted here.
    /// </summary>
    internal async Task Release(Lease original, string id, string session)
    {
        try
        {
            var current = this.accounts.Capture();
            if (current.Owner != original.Owner || current.Generation != original.Generation)
            {
                return;
            }
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(current.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(3));
            await this.api.VoiceOnceAction(current with { Token = timeout.Token }, "release", id, session);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Records the byte length and the lowercase hex SHA-256 of the bytes together with the
    /// normalized identifiers. It then runs the same validation that Send repeats, so an
    /// unacceptable draft fails at creation.
    /// </summary>
    public static VoiceOnceDraft CreateDraft(Lease lease, string chat, string id, int duration, string? reply, int ttl, byte[] bytes)
    {
        lease.Token.ThrowIfCancellationRequested();
        var draft = new VoiceOnceDraft(Identifier(lease.Owner), Identifier(chat), Identifier(id), duration, reply is null ? null : Identifier(reply), ttl, bytes.Length, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes)));
        VoiceOnceService.ValidateDraft(lease, draft, bytes);
        return draft;
    }

    /// <summary>
    /// Each check is chained onto the previous one, so the first failure makes every later flag
    /// false and leads to the single error below; Identifier itself throws on a malformed GUID.
    /// Identifiers must already be normalized (Identifier(x) == x). Duration must be 1 to 1201, and
    /// ttl must be 0, 3600, 86400 or 604800. The bytes must match the recorded size and hash, so
    /// bytes edited after creation at the same length still fail the hash comparison.
    /// </summary>
    private static void ValidateDraft(Lease lease, VoiceOnceDraft draft, byte[] bytes)
    {
        var ownerExact = Identifier(draft.Owner) == lease.Owner;
        var chatValid = ownerExact && Identifier(draft.Chat) == draft.Chat;
        var identifierValid = chatValid && Identifier(draft.Id) == draft.Id;
        var replyValid = identifierValid && (draft.Reply == null || Identifier(draft.Reply) == draft.Reply);
        var durationValid = replyValid && draft.Duration >= 1 && draft.Duration <= 1201;
        var ttlValid = durationValid && (draft.Ttl == 0 || draft.Ttl == 3600 || draft.Ttl == 86400 || draft.Ttl == 604800);
        var sizeValid = ttlValid && draft.Size >= 16 && draft.Size <= VoiceOnceService.MaximumBytes;
        var envelopeValid = sizeValid && bytes.Length == draft.Size && VoiceOnceService.Mp4Envelope(bytes);
        var checksumValid = envelopeValid && draft.Sha256 == Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(bytes));
        if (!checksumValid)
        {
            throw new ClientException("Черновик записи изменился или недоступен.");
        }
    }

    /// <summary>
    /// A shape check only. Bytes 4 to 7 must read "ftyp", and the big-endian length in bytes 0 to 3
    /// must be from 16 up to the buffer length. Example: in a 1000-byte buffer, a declared 24
    /// passes and a declared 2000 fails.
    /// </summary>
    private static bool Mp4Envelope(byte[] bytes)
    {
        if (bytes.Length < 16 || !bytes.AsSpan(4, 4).SequenceEqual("ftyp"u8))
        {
            return false;
        }
        var first = System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(bytes.AsSpan(0, 4));
        return first >= 16 && first <= bytes.Length;
    }

    /// <summary>
    /// Reserve, upload once, publish. A reply that already carries the published message ends the
    /// send, so a retry after a lost acknowledgement neither uploads nor publishes again. Only a
    /// definite refusal of the reservation counts as rejected before publication.
    /// </summary>
    public async Task<Message> Send(Lease lease, VoiceOnceDraft draft, byte[] bytes)
    {
        this.accounts.Check(lease);
        if (!await this.Capabilities(lease))
        {
            throw new VoiceOncePrePublicationRejected("Одноразовые записи пока недоступны на сервере.");
        }
        VoiceOnceService.ValidateDraft(lease, draft, bytes);
        JsonNode? reserved;
        try
        {
            reserved = await this.api.Rpc(lease, "caltator_voice_once", VoiceOnceService.Parameters(draft, "reserve"));
        }
        catch (ApiException error) when (error.Status >= 400 && error.Status < 500 && error.Status != 408 && error.Status != 429)
        {
            // Only 4xx statuses other than 408 and 429 reach here as a refusal. Timeouts, rate
            // limits, server errors and transport failures pass through unchanged, because the
            // reservation may still have taken effect.
            this.accounts.Check(lease);
            throw new VoiceOncePrePublicationRejected("Сервер не принял одноразовую запись.");
        }
        this.accounts.Check(lease);
        var reply = reserved as JsonObject ?? throw new ClientException("Сервер не подтвердил отправленную запись.");
        var done = VoiceOnceService.Acknowledged(reply, draft);
        if (done != null)
        {
            return done;
        }
        // Uploaded throws unless the reservation echoes the expected owner/id.m4a path and a
        // boolean "uploaded" flag. The upload is skipped when that flag is true.
        if (!VoiceOnceService.Uploaded(reply, draft))
        {
            await this.api.Upload(lease, "voice-once", draft.Owner + "/" + draft.Id + ".m4a", bytes, "audio/mp4");
            this.accounts.Check(lease);
        }
        var published = await this.api.Rpc(lease, "caltator_voice_once", VoiceOnceService.Parameters(draft, "publish"));
        this.accounts.Check(lease);
        // Unlike the reservation, where a missing message means the send continues, the publish
        // reply must carry the matching message or the send throws.
        return (published is JsonObject answer ? VoiceOnceService.Acknowledged(answer, draft) : null) ?? throw new ClientException("Сервер не подтвердил отправленную запись.");
    }

    private static JsonObject Parameters(VoiceOnceDraft draft, string action)
    {
        // Reserve and publish send the same parameters; only p_action differs.
        return Json.Obj(("p_action", action), ("p_id", draft.Id), ("p_conversation", draft.Chat), ("p_duration", draft.Duration), ("p_reply", draft.Reply), ("p_ttl", draft.Ttl));
    }

    /// <summary>
    /// A missing message means not yet published. A message that is present must match the draft:
    /// id, chat, sender, voice type, voice_once flag, no media_url, same duration, not forwarded,
    /// reply_to_id absent or equal to the draft's reply, and not deleted. A mismatch throws rather
    /// than returning null, so a conflicting message never counts as success. The clone detaches
    /// the node from the reply.
    /// </summary>
    private static Message? Acknowledged(JsonObject reply, VoiceOnceDraft draft)
    {
        var value = reply["message"];
        if (value == null)
        {
            return null;
        }
        if (!(value is JsonObject item) || Json.Text(item, "id", "") != draft.Id || Json.Text(item, "conversation_id", "") != draft.Chat || Json.Text(item, "sender_id", "") != draft.Owner || Json.Text(item, "message_type", "") != "voice" || !Json.Flag(item, "voice_once", false) || item["media_url"] != null || Json.Number(item, "media_duration", 0) != draft.Duration || item["forwarded_from_id"] != null || (item["reply_to_id"] != null && Json.Text(item, "reply_to_id", "") != draft.Reply) || !string.IsNullOrEmpty(Json.Text(item, "deleted_at", "")))
        {
            throw new ClientException("Сервер не подтвердил отправленную запись.");
        }
        return new Message((JsonObject)item.DeepClone());
    }

    private static bool Uploaded(JsonObject reply, VoiceOnceDraft draft)
    {
        if (Json.Text(reply, "path", "") != draft.Owner + "/" + draft.Id + ".m4a" || !(reply["uploaded"] is JsonValue value) || !value.TryGetValue<bool>(out bool done))
        {
            throw new ClientException("Путь одноразовой записи не подтверждён.");
        }
        return done;
    }
}

/// <summary>
/// Signals a start that may or may not have reached the server. The session goes back to Ready so
/// StartAsync can be called again, and Failure keeps the underlying error.
/// </summary>
public sealed class VoiceOnceStartUnconfirmed : ClientException
{
    public VoiceOnceStartUnconfirmed(Exception failure) : base("Начало прослушивания ещё не подтверждено. Повторите в этом окне.")
    {
        this.Failure = failure;
    }

    public Exception Failure { get; }
}

public sealed class VoiceOnceSession : IDisposable
{
    /// <summary>
    /// Guards state, buffer and the attempt flags; no await happens while it is held.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Completed by FinishClose; every CloseAsync call returns this same task.
    /// </summary>
    readonly TaskCompletionSource releaseDone = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Completed when Retire has finished its cleanup, so FinishClose disposes the linked token
    /// source only after Retire has stopped using it.
    /// </summary>
    readonly TaskCompletionSource retired = new(TaskCreationOptions.RunContinuationsAsynchronously);
    VoiceOnceService service;
    Lease owner;
    CancellationTokenSource lifetime;
    CancellationToken token;
    CancellationTokenRegistration retirement;
    byte[]? buffer;
    public string SessionId { get; } = Guid.NewGuid().ToString();
    public string MessageId { get; }
    VoiceOnceState state;
    /// <summary>
    /// Set on the first PrepareAsync and never cleared; it decides whether closing asks the server
    /// to release.
    /// </summary>
    bool prepareAttempted;
    bool startAttempted;
    /// <summary>
    /// Ensures that FinishClose starts at most once.
    /// </summary>
    bool releaseStarted;

    public VoiceOnceState State
    {
        get { lock (this.gate) { return this.state; } }
    }

    /// <summary>
    /// True only after a start attempt fell back to Ready, that is after a
    /// VoiceOnceStartUnconfirmed was thrown.
    /// </summary>
    public bool CanRetryStart
    {
        get { lock (this.gate) { return this.state == VoiceOnceState.Ready && this.startAttempted; } }
    }

    /// <summary>
    /// Raised at most once, from Retire. Handlers are detached before they are invoked, and an
    /// exception from any handler is swallowed.
    /// </summary>
    public event Action? Closed;

    /// <summary>
    /// Cancelling the lease token cancels the linked session token, and the registration retires
    /// the session. If the lease token is already cancelled, Register runs Retire at once, so the
    /// session is Closed before the constructor returns.
    /// </summary>
    internal VoiceOnceSession(VoiceOnceService service, Lease owner, string id)
    {
        this.service = service;
        this.owner = owner;
        this.MessageId = VoiceOnceService.Identifier(id);
        this.lifetime = CancellationTokenSource.CreateLinkedTokenSource(owner.Token);
        this.token = this.lifetime.Token;
        this.retirement = owner.Token.Register(this.Retire);
    }

    /// <summary>
    /// The opening lease with the session token swapped in, so requests stop when either the lease
    /// or the session closes.
    /// </summary>
    Lease Request => this.owner with { Token = this.token };

    void Check()
    {
        this.service.Check(this.owner);
        this.token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Callers hold gate. A wrong state or a cancelled token throws, which is how a second call or
    /// a close that raced in is caught.
    /// </summary>
    void Require(VoiceOnceState expected)
    {
        if (this.state != expected || this.token.IsCancellationRequested) { throw new InvalidOperationException("Сессия прослушивания недоступна."); }
    }

    /// <summary>
    /// On failure, a state still at Preparing returns to New so the caller can retry. Received
    /// bytes move into buffer under the lock and received is nulled, so the finally zeroes them
    /// only when they never reached buffer. The returned memory wraps the session buffer, which
    /// Retire zeroes on close.
    /// </summary>
    public async Task<ReadOnlyMemory<byte>> PrepareAsync()
    {
        this.Check();
        lock (this.gate)
        {
            this.Require(VoiceOnceState.New);
            this.state = VoiceOnceState.Preparing;
            this.prepareAttempted = true;
        }
        byte[]? received = null;
        try
        {
            received = await this.service.Prepare(this.Request, this.MessageId, this.SessionId);
            this.Check();
            lock (this.gate)
            {
                this.Require(VoiceOnceState.Preparing);
                this.buffer = received;
                this.state = VoiceOnceState.Prepared;
                received = null;
            }
            // Checked again after the hand-over, so a close that raced in is still noticed; the
            // buffer then belongs to the session and Retire zeroes it.
            this.Check();
            lock (this.gate)
            {
                this.Require(VoiceOnceState.Prepared);
                return this.buffer;
            }
        }
        catch
        {
            lock (this.gate)
            {
                if (this.state == VoiceOnceState.Preparing)
                {
                    this.state = VoiceOnceState.New;
                }
            }
            throw;
        }
        finally
        {
            if (received != null)
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(received);
            }
        }
    }

    /// <summary>
    /// 1202 seconds is one second above the 1201-second draft duration limit.
    /// </summary>
    private static readonly TimeSpan TotalMaximum = TimeSpan.FromSeconds(1202);

    /// <summary>
    /// Moves Prepared to Ready only for audio-only media with a positive duration up to
    /// TotalMaximum. Anything else starts closing and throws. Example: 1200 s passes, while 1202.5
    /// s fails.
    /// </summary>
    public void ValidatePlayback(TimeSpan duration, bool audioOnly)
    {
        this.Check();
        if (!audioOnly || duration <= TimeSpan.Zero || duration > TotalMaximum)
        {
            _ = this.CloseAsync();
            throw new ClientException("Запись имеет неподдерживаемый формат или длительность.");
        }
        lock (this.gate)
        {
            this.Require(VoiceOnceState.Prepared);
            this.state = VoiceOnceState.Ready;
        }
    }

    /// <summary>
    /// Definite refusals: a 4xx status other than 408 and 429, or the VOICE_ONCE_LEASE_EXPIRED code
    /// at any status. These close the session, while other failures leave the start retryable.
    /// </summary>
    private static bool Terminal(Exception error)
    {
        return error is ApiException api && ((api.Status >= 400 && api.Status < 500 && api.Status != 408 && api.Status != 429) || api.Code == "VOICE_ONCE_LEASE_EXPIRED");
    }

    public async Task StartAsync()
    {
        this.Check();
        lock (this.gate)
        {
            this.Require(VoiceOnceState.Ready);
            this.state = VoiceOnceState.Starting;
            this.startAttempted = true;
        }
        try
        {
            await this.service.Start(this.Request, this.MessageId, this.SessionId);
            this.Check();
            lock (this.gate)
            {
                this.Require(VoiceOnceState.Starting);
                this.state = VoiceOnceState.Opened;
            }
            this.Check();
        }
        catch (Exception failure)
        {
            // A cancelled lease or session, or a terminal error, closes the session and rethrows
            // the original error. Any other failure returns Starting to Ready and wraps the error
            // in VoiceOnceStartUnconfirmed.
            var closing = this.owner.Token.IsCancellationRequested || this.token.IsCancellationRequested;
            if (closing || VoiceOnceSession.Terminal(failure))
            {
                _ = this.CloseAsync();
                throw;
            }
            lock (this.gate)
            {
                if (this.state == VoiceOnceState.Starting)
                {
                    this.state = VoiceOnceState.Ready;
                }
            }
            throw new VoiceOnceStartUnconfirmed(failure);
        }
    }

    /// <summary>
    /// Only the first call does work: it marks the session Closed and takes the buffer under the
    /// lock, and later calls return at once. Zeroing, cancellation and handler calls run outside
    /// the lock, and retired is completed even if a step throws.
    /// </summary>
    void Retire()
    {
        byte[]? data = null;
        lock (this.gate)
        {
            if (this.state == VoiceOnceState.Closed) { return; }
            this.state = VoiceOnceState.Closed;
            data = this.buffer;
            this.buffer = null;
        }
        try
        {
            if (data != null) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(data); }
            // Cancelling aborts requests in flight that were made with Request; exceptions from
            // token callbacks are ignored.
            try { this.lifetime.Cancel(); } catch (AggregateException) { }
            var handlers = this.Closed;
            this.Closed = null;
            if (handlers != null)
            {
                foreach (Action callback in handlers.GetInvocationList())
                {
                    try { callback(); } catch { }
                }
            }
        }
        finally { this.retired.TrySetResult(); }
    }

    /// <summary>
    /// Retires synchronously, then starts at most one release. No server call is made if
    /// PrepareAsync never ran.
    /// </summary>
    public Task CloseAsync()
    {
        this.Retire();
        bool release;
        lock (this.gate)
        {
            if (this.releaseStarted) { return this.releaseDone.Task; }
            this.releaseStarted = true;
            release = this.prepareAttempted;
        }
        // Not awaited here; callers observe its end through releaseDone.
        this.FinishClose(release);
        return this.releaseDone.Task;
    }

    /// <summary>
    /// Release uses the original lease, because Retire has already cancelled the session token.
    /// Cleanup waits for retired so that the linked source is not disposed while Retire, possibly
    /// running from the lease registration on another thread, still uses it.
    /// </summary>
    private async Task FinishClose(bool release)
    {
        try
        {
            if (release) { await this.service.Release(this.owner, this.MessageId, this.SessionId); }
        }
        finally
        {
            await this.retired.Task;
            this.retirement.Unregister();
            this.lifetime.Dispose();
            this.releaseDone.TrySetResult();
        }
    }

    /// <summary>
    /// Starts closing without waiting; callers who need the release finished should await
    /// CloseAsync instead.
    /// </summary>
    public void Dispose()
    {
        _ = this.CloseAsync();
    }
}
