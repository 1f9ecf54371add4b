/*
 * Loads one Reel's metadata into an immutable snapshot bound to the caller's lease owner,
 * generation and backend origin, and edits its caption by compare-and-set on the expected content.
 * Open checks the lease, normalizes the id, confirms the edit capability flag and reads the item
 * through an RPC that Decode validates strictly. Edit runs one call at a time through a semaphore,
 * re-reads fresh state, compares identity and content, then calls the update RPC with the expected
 * old content. Unclear outcomes are settled by a second read that returns the committed snapshot
 * or raises a conflict or unconfirmed exception carrying the attempt for Retry.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace CaltaTor.Core;

/// <summary>Immutable authorized presentation of one active Reels metadata object.</summary>
/// <remarks>Snapshots are tied to their account origin and cannot be reconstructed by callers.</remarks>
public sealed class ReelCaptionSnapshot
{
    internal ReelCaptionSnapshot(
        string id,
        string owner,
        long generation,
        Uri origin,
        string content,
        DateTimeOffset createdAt,
        string createdRaw,
        Uri media,
        Uri thumbnail,
        bool authorized,
        double start,
        double end,
        double? duration)
    {
        Id = id;
        Owner = owner;
        Generation = generation;
        Origin = origin;
        Content = content;
        CreatedAt = createdAt;
        CreatedRaw = createdRaw;
        Media = media;
        Thumbnail = thumbnail;
        MediaAuthorized = authorized;
        TrimStart = start;
        TrimEnd = end;
        Duration = duration;
    }

    /// <summary>Status identifier.</summary>
    public string Id { get; }
    /// <summary>Authenticated owner at load time.</summary>
    public string Owner { get; }
    /// <summary>
    /// CheckSnapshot compares Generation and Origin with the current lease and backend, so a
    /// snapshot loaded under another account generation or origin cannot drive an edit.
    /// </summary>
    internal long Generation { get; }
    internal Uri Origin { get; }
    /// <summary>Caption or null; empty text is distinct from null.</summary>
    public string? Content { get; }
    /// <summary>UI caption, empty for a null backend value.</summary>
    public string Caption => Content ?? "";
    internal string CreatedRaw { get; }
    /// <summary>Validated creation instant.</summary>
    public DateTimeOffset CreatedAt { get; }
    /// <summary>Validated media URI; null when media was not authorized.</summary>
    public Uri Media { get; }
    /// <summary>Optional validated preview URI.</summary>
    public Uri? Thumbnail { get; }
    /// <summary>True when the media URIs were authorized and resolved.</summary>
    public bool MediaAuthorized { get; }
    /// <summary>Trim start percentage.</summary>
    public double TrimStart { get; }
    /// <summary>Trim end percentage.</summary>
    public double TrimEnd { get; }
    /// <summary>Recorded media duration in seconds, when known.</summary>
    public double? Duration { get; }

    /// <summary>
    /// Compares everything except Content, because the caption is the one field an edit is expected
    /// to change. Media is compared only when the other snapshot authorized it: a write
    /// acknowledgement with media_authorized false has null Media, so that check is skipped.
    /// </summary>
    internal bool SameIdentity(ReelCaptionSnapshot other) => Id == other.Id && Owner == other.Owner && CreatedAt == other.CreatedAt
        && TrimStart == other.TrimStart && TrimEnd == other.TrimEnd && Duration == other.Duration
        && (!other.MediaAuthorized || SameMediaObject(Media, other.Media));

    /// <summary>
    /// Two null URIs are equal and a single null is not. The scheme, host and path must match.
    /// Signed storage URLs are compared by their canonical query, because the token is left out of
    /// that comparison. Any other path needs full URI equality.
    /// </summary>
    private static bool SameMediaObject(Uri left, Uri right)
    {
        if (left is null || right is null) return left == right;
        if (left.GetLeftPart(UriPartial.Path) != right.GetLeftPart(UriPartial.Path)) return false;
        if (!left.AbsolutePath.StartsWith("/storage/v1/object/sign/", StringComparison.Ordinal)) return left == right;
        string? leftQuery = Canonical(left), rightQuery = Canonical(right);
        return leftQuery is not null && leftQuery == rightQuery;
    }

    /// <summary>Sorted non-token query fields, or null when the token field appears more than once.</summary>
    internal static string? Canonical(Uri uri)
    {
        List<string> fields = [];
        int tokens = 0;
        // Example: "?token=x&b=2&a=1" gives fields "b=2" and "a=1", sorted and joined as
        // "a=1&b=2". Names are unescaped before the check, so an encoded "token" name also counts.
        // A missing token still yields a canonical string.
        foreach (string part in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string name = Uri.UnescapeDataString(part.Split('=', 2)[0]);
            // A second token field returns null, and SameMediaObject treats a null canonical query
            // as a mismatch.
            if (name == "token") { if (++tokens > 1) return null; }
            else fields.Add(part);
        }
        fields.Sort(StringComparer.Ordinal);
        return string.Join('&', fields);
    }
}

/// <summary>Complete caption edit intent.</summary>
public sealed record ReelCaptionAttempt(ReelCaptionSnapshot Before, string Content);

/// <summary>The verified current caption no longer equals the authorized expectation.</summary>
public sealed class ReelCaptionConflict : ClientException
{
    /// <param name="attempt">Failed attempt payload available in memory only.</param>
    public ReelCaptionConflict(ReelCaptionAttempt attempt)
        : base("Описание уже изменено на другом устройстве. Перечитайте публикацию; ваш текст сохранён в редакторе.") => Attempt = attempt;
    public ReelCaptionAttempt Attempt { get; }
}

/// <summary>Outcome could not be proven; adopt the committed value or retry with the same attempt.</summary>
public sealed class ReelCaptionUnconfirmed : ClientException
{
    /// <param name="attempt">Non-durable attempt payload.</param>
    /// <param name="failure">Underlying failure, if any.</param>
    public ReelCaptionUnconfirmed(ReelCaptionAttempt attempt, Exception? failure = null)
        : base("Сохранение описания ещё не подтверждено. Повторите сохранение или перечитайте публикацию.")
    {
        Attempt = attempt;
        Failure = failure;
    }
    public ReelCaptionAttempt Attempt { get; }
    public Exception? Failure { get; }
}

/// <summary>Reads and edits Reel captions with expected-content conflict detection.</summary>
public sealed class ReelCaptionService(BackendClient api, Accounts accounts)
{
    /// <summary>
    /// The limit is checked against string.Length, which counts UTF-16 code units, so an emoji
    /// written as a surrogate pair counts as two.
    /// </summary>
    public const int CaptionLimit = 1000;
    /// <summary>
    /// Only one Edit per service instance proceeds at a time. The wait observes the lease token.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    internal static ClientException Invalid() => new("Не удалось подтвердить данные публикации.");
    internal static bool IsVersionOne(System.Text.Json.Nodes.JsonObject obj) =>
        obj["version"] is System.Text.Json.Nodes.JsonValue value && value.TryGetValue(out int n) && n == 1;
    /// <summary>
    /// Throws Invalid when the key is missing, holds JSON null, or holds a non-string value.
    /// </summary>
    internal static string RequiredString(System.Text.Json.Nodes.JsonObject obj, string key) =>
        obj[key] is System.Text.Json.Nodes.JsonValue value && value.TryGetValue(out string? text) && text is not null ? text : throw Invalid();
    /// <summary>
    /// A missing key is invalid, while an explicit JSON null gives null. This keeps a null caption
    /// distinct from an absent field.
    /// </summary>
    private static string? NullableString(System.Text.Json.Nodes.JsonObject obj, string key)
    {
        if (!obj.ContainsKey(key)) throw Invalid();
        return obj[key] is null ? null : RequiredString(obj, key);
    }
    internal static DateTimeOffset Date(string value) => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
        DateTimeStyles.RoundtripKind, out DateTimeOffset result) ? result : throw Invalid();
    /// <summary>
    /// A missing or null key gives the fallback. Non-numeric values, NaN and infinities are
    /// rejected.
    /// </summary>
    internal static double Number(System.Text.Json.Nodes.JsonObject obj, string key, double fallback)
    {
        if (obj[key] is null) return fallback;
        if (obj[key] is not System.Text.Json.Nodes.JsonValue value || !value.TryGetValue(out double result) || !double.IsFinite(result)) throw Invalid();
        return result;
    }
    /// <summary>
    /// Accepts only the hyphenated "D" form with a non-empty value, and returns Guid.ToString()
    /// output. An id typed in upper case therefore still matches the lower-case form compared in
    /// Decode.
    /// </summary>
    internal static string Identifier(string value) => Guid.TryParseExact(value, "D", out Guid result) && result != Guid.Empty ? result.ToString() : throw Invalid();
    /// <summary>
    /// The lease is checked both before and after the optional callback, so a change the callback
    /// causes or observes is caught before work continues.
    /// </summary>
    private void Check(Lease lease, Action? check = null)
    {
        accounts.Check(lease);
        check?.Invoke();
        accounts.Check(lease);
    }
    /// <summary>
    /// Besides the lease check, rejects a snapshot whose owner, generation or origin differs, as a
    /// cancellation rather than a validation error.
    /// </summary>
    private void CheckSnapshot(Lease lease, ReelCaptionSnapshot snapshot)
    {
        Check(lease);
        if (snapshot.Owner != lease.Owner || snapshot.Generation != lease.Generation || snapshot.Origin != api.Origin)
            throw new OperationCanceledException("Аккаунт редактора изменился.");
    }
    /// <summary>
    /// The lease is rechecked after the await before the response is trusted. The call passes only
    /// for version 1 with reel_caption_edit set to boolean true.
    /// </summary>
    private async Task RequireCapability(Lease lease, Action? check)
    {
        var raw = await api.Rpc(lease, "caltator_story_engagement_capabilities_v1", null);
        Check(lease, check);
        if (raw is not System.Text.Json.Nodes.JsonObject obj || !IsVersionOne(obj)
            || obj["reel_caption_edit"] is not System.Text.Json.Nodes.JsonValue value || !value.TryGetValue(out bool enabled) || !enabled)
            throw new ClientException("Редактирование описания Reels пока недоступно.");
    }
    /// <summary>
    /// editAck is true for an update acknowledgement and false for a plain read. Either way the
    /// item must carry the requested id and the lease owner, and be a public video reel with no
    /// deleted_at and with is_deleted absent, null or false.
    /// </summary>
    private ReelCaptionSnapshot Decode(Lease lease, System.Text.Json.Nodes.JsonNode? value, string id, bool editAck)
    {
        if (value is not System.Text.Json.Nodes.JsonObject root || !IsVersionOne(root) || root["item"] is not System.Text.Json.Nodes.JsonObject item) throw Invalid();
        if (Identifier(RequiredString(item, "id")) != id || Identifier(RequiredString(item, "user_id")) != lease.Owner
            || RequiredString(item, "media_type") != "video" || RequiredString(item, "content_kind") != "reel"
            || RequiredString(item, "visibility") != "everyone" || item["deleted_at"] is not null
            || item["is_deleted"] is not null && (item["is_deleted"] is not System.Text.Json.Nodes.JsonValue deletedValue || !deletedValue.TryGetValue(out bool deleted) || deleted)) throw Invalid();
        string? content = NullableString(item, "content");
        string rawCreated = RequiredString(item, "created_at");
        DateTimeOffset created = Date(rawCreated);
        // expires_at must be present but may be null. A null value turns the next comparison into
        // a lifted comparison that yields false, so it passes.
        if (!item.ContainsKey("expires_at")) throw Invalid();
        DateTimeOffset? expires = item["expires_at"] is null ? null : Date(RequiredString(item, "expires_at"));
        if (expires <= created) throw Invalid();
        if (item["archive_expires_at"] is not null)
        {
            DateTimeOffset archive = Date(RequiredString(item, "archive_expires_at"));
            // Example: created 10:00, archive 11:00 and expires 12:00 pass. An archive at or after
            // the active expiry, or at or before creation, is rejected.
            if (archive <= created || expires is { } active && archive >= active) throw Invalid();
        }
        bool authorized = true;
        // Acknowledgements report media_authorized. Plain reads must instead carry server_now, and
        // an item created after the server clock is rejected.
        if (editAck)
        {
            if (item["media_authorized"] is not System.Text.Json.Nodes.JsonValue flag || !flag.TryGetValue(out bool mediaAuthorized)) throw Invalid();
            authorized = mediaAuthorized;
        }
        else if (created > Date(RequiredString(root, "server_now"))) throw Invalid();
        // Media URLs are resolved only when authorized, and an authorized item whose URL fails to
        // resolve is invalid.
        Uri? media = authorized ? api.Media(RequiredString(item, "media_url")) : null;
        if (authorized && media is null) throw Invalid();
        Uri? thumb = authorized && item["thumbnail_url"] is not null ? api.Media(RequiredString(item, "thumbnail_url")) : null;
        double start = Number(item, "trim_start_pct", 0), end = Number(item, "trim_end_pct", 100);
        // Trim defaults to 0 and 100. Example: 10 and 90 pass, while 50 and 50 fail because the
        // end must exceed the start.
        if (start < 0 || end > 100 || end <= start) throw Invalid();
        double? duration = item["media_duration_seconds"] is null ? null : Number(item, "media_duration_seconds", 0);
        if (duration <= 0) throw Invalid();
        // When media is not authorized, media is null despite the operator, and Media then holds
        // null.
        return new(id, lease.Owner, lease.Generation, api.Origin, content, created, rawCreated, media!, thumb, authorized, start, end, duration);
    }
    /// <summary>
    /// Checks the lease around the RPC, so a response that arrives after the account changed is
    /// discarded.
    /// </summary>
    private async Task<ReelCaptionSnapshot> Read(Lease lease, string id, Action? check)
    {
        Check(lease, check);
        var raw = await api.Rpc(lease, "caltator_story_reel_item_v1", Json.Obj(("p_status_id", id)));
        Check(lease, check);
        return Decode(lease, raw, id, false);
    }
    /// <summary>Returns a fresh authorized snapshot after capability verification.</summary>
    /// <exception cref="ClientException">The item is not an owned public Reel or editing is unsupported.</exception>
    public async Task<ReelCaptionSnapshot> Open(Lease lease, string id, Action? check = null)
    {
        Check(lease, check);
        // The id is normalized before any backend call, so a malformed id fails without a network
        // request.
        id = Identifier(id);
        await RequireCapability(lease, check);
        return await Read(lease, id, check);
    }
    private static void ValidateCaption(string? content)
    {
        if (content is null || content.Length > CaptionLimit) throw new ClientException("Описание может содержать до 1000 символов.");
        // Rejects unpaired surrogates. A high surrogate advances i past its low partner. For "a"
        // followed by a lone high surrogate, ++i reaches the length and the check throws.
        for (int i = 0; i < content.Length; i++)
        {
            if (!char.IsSurrogate(content[i])) continue;
            if (char.IsHighSurrogate(content[i]) && ++i < content.Length && char.IsLowSurrogate(content[i])) continue;
            throw new ClientException("В описании есть некорректный символ.");
        }
    }
    /// <summary>
    /// Treats 4xx statuses other than 408 as definite rejections, which propagate from the update
    /// call. Other failures, such as 5xx, 408 or network errors, leave the outcome open.
    /// </summary>
    private static bool Definite(Exception error) => error is ApiException { Status: >= 400 and < 500 } apiError && apiError.Status != 408;
    /// <summary>Retries an attempt with its original snapshot and content.</summary>
    public Task<ReelCaptionSnapshot> Retry(Lease lease, ReelCaptionAttempt attempt, Action? beforeCommit = null)
        => Edit(lease, attempt.Before, attempt.Content, beforeCommit);
    /// <summary>Commits the caption only while the current content still equals the snapshot's content.</summary>
    /// <exception cref="ReelCaptionConflict">Backend observation is authoritatively different before this attempt.</exception>
    /// <exception cref="ReelCaptionUnconfirmed">No proof that commit occurred or not.</exception>
    public async Task<ReelCaptionSnapshot> Edit(Lease lease, ReelCaptionSnapshot before, string? desired, Action? beforeCommit = null)
    {
        // Checked before waiting and again after the gate is acquired, because the lease may
        // change while queued.
        CheckSnapshot(lease, before);
        ValidateCaption(desired);
        // desired is non-null here because ValidateCaption throws on null.
        ReelCaptionAttempt attempt = new(before, desired!);
        await gate.WaitAsync(lease.Token);
        try
        {
            CheckSnapshot(lease, before);
            Check(lease, beforeCommit);
            await RequireCapability(lease, beforeCommit);
            ReelCaptionSnapshot current = await Read(lease, before.Id, beforeCommit);
            if (!before.SameIdentity(current)) throw new ReelCaptionConflict(attempt);
            // If the edit is already in place, returns without writing. The second clause treats a
            // null backend caption as already equal to a desired empty string, since Caption maps
            // null to "".
            if (current.Content == desired || (current.Content == before.Content && current.Caption == desired)) return current;
            // The backend content has moved away from what the editor started with, so the write
            // would overwrite another change.
            if (current.Content != before.Content) throw new ReelCaptionConflict(attempt);
            Exception? failure = null;
            System.Text.Json.Nodes.JsonNode? raw = null;
            Check(lease, beforeCommit);
            try
            {
                // p_expected_content carries the original content, including null, so the backend
                // can refuse the write when the caption has changed since the snapshot.
                raw = await api.Rpc(lease, "caltator_reel_update_v1", Json.Obj(("p_status_id", before.Id), ("p_content", attempt.Content), ("p_expected_content", before.Content)));
            }
            catch (OperationCanceledException) when (lease.Token.IsCancellationRequested) { throw; }
            catch (ApiException conflict) when (conflict.Status == 409) { Check(lease, beforeCommit); throw new ReelCaptionConflict(attempt); }
            catch (Exception error) when (!Definite(error)) { failure = error; }
            // The lease is rechecked after the write, whatever its outcome, before the result is
            // used.
            Check(lease, beforeCommit);
            if (raw is not null)
            {
                try
                {
                    // An acknowledgement counts as success only if it keeps the same identity and
                    // holds exactly the desired content. Anything else falls through to a
                    // verifying read.
                    ReelCaptionSnapshot fromWrite = Decode(lease, raw, before.Id, true);
                    if (before.SameIdentity(fromWrite) && fromWrite.Content == desired) return fromWrite;
                    failure = Invalid();
                }
                catch (Exception error) when (error is ClientException or InvalidOperationException or FormatException or System.Text.Json.JsonException) { failure = error; }
            }
            try
            {
                // Verifying read: desired content proves the commit, and the old content leaves
                // the outcome unconfirmed. Any other content or a changed identity is a conflict.
                current = await Read(lease, before.Id, beforeCommit);
                if (!before.SameIdentity(current) || (current.Content != desired && current.Content != before.Content)) throw new ReelCaptionConflict(attempt);
                if (current.Content == desired) return current;
            }
            catch (OperationCanceledException) { Check(lease, beforeCommit); throw new ReelCaptionUnconfirmed(attempt, failure); }
            catch (ReelCaptionConflict) { throw; }
            catch (Exception error) { Check(lease, beforeCommit); failure = error; }
            // Reached when the verifying read still shows the old content or failed. The attempt
            // goes back so the caller can Retry with the same snapshot and text.
            throw new ReelCaptionUnconfirmed(attempt, failure);
        }
        finally { gate.Release(); }
    }
}
