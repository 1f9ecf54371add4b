/*
 * Stages a publication batch (a recipe plus its rendered media parts) in the vault under a
 * per-owner key, then sends it part by part so that a crash or retry can resume without creating
 * duplicate rows. Stage validates the recipe and parts, gives each part a fresh id and a fixed row
 * JSON, and saves the intent. Send re-reads and re-validates the intent, reconciles rows that
 * already exist, runs a capability and daily-quota preflight, then uploads media, poster and row
 * in that order, saving per-part flags after each step. When every part is confirmed, a completion
 * record is written under a per-draft key and the pending intent is deleted. The gate semaphore
 * keeps Stage, Send and Cancel from overlapping, and the storageGate lock serializes vault access.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CaltaTor.Core;

public sealed class PublicationBatchUpload
{
    private BackendClient backend;
    private Accounts accounts;
    private IVault vault;
    /// <summary>
    /// One permit. Stage takes it with Wait(0), so a concurrent stage fails at once, while Send and
    /// Cancel wait asynchronously on the lease token.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    /// <summary>
    /// Guards each vault read or write sequence. It is a monitor, so it is reentrant: Complete
    /// holds it and then calls Completed, which locks it again on the same thread.
    /// </summary>
    private readonly object storageGate = new();
    public PublicationBatchUpload(BackendClient api, Accounts accounts, IVault vault)
    {
        backend = api;
        this.accounts = accounts;
        this.vault = vault;
    }
    /// <summary>
    /// MediaUploaded and PosterUploaded record finished storage uploads. Attempted means the row
    /// POST was started, Unknown means its outcome is not yet known, and Confirmed means a matching
    /// row was seen. Validate enforces that Unknown implies Attempted and that Confirmed excludes
    /// Unknown.
    /// </summary>
    private sealed record StoredPart(string Id, string SourceItemId, int SegmentIndex, PublicationAssetKind Kind, string Mime, byte[] Bytes, string Sha256, double? Duration, byte[]? PosterBytes, string? PosterMime, string? PosterSha256, string RowJson, bool MediaUploaded = false, bool PosterUploaded = false, bool Attempted = false, bool Unknown = false, bool Confirmed = false);
    private sealed record StoredIntent(int Schema, string Owner, string Origin, string DraftId, string RecipeSha256, byte[] RecipeJson, long CreatedMilliseconds, StoredPart[] Parts, bool Completed = false);
    private sealed record StoredCompletion(int Schema, string Origin, PublicationBatchIntent Intent);
    /// <summary>
    /// Only one pending intent exists per owner, which is why Stage refuses while one is stored.
    /// Completion records are keyed per owner and draft, so they outlive the pending intent.
    /// </summary>
    private string Key(Lease lease) => $"publication-editor-upload-v1-{lease.Owner}";
    private string CompletionKey(Lease lease, string draft) => $"publication-editor-complete-v1-{lease.Owner}-{draft}";
    /// <summary>
    /// Every failed Require raises this same error, so the message does not say which condition
    /// failed.
    /// </summary>
    private static ClientException Invalid() => new("Сохранённая отправка повреждена. Не создавайте повторную публикацию; проверьте исходный черновик.");
    private static void Require([DoesNotReturnIf(false)] bool condition) { if (!condition) throw Invalid(); }
    /// <summary>
    /// The lease is checked on both sides of the optional callback, so a lease that lapses while
    /// the callback runs is still caught.
    /// </summary>
    private void Check(Lease lease, Action? check = null) { accounts.Check(lease); check?.Invoke(); accounts.Check(lease); }
    /// <summary>
    /// Produces 64 lowercase hex characters, the exact form Completed demands for RecipeSha256.
    /// </summary>
    private static string Hash(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
    /// <summary>
    /// Only three MIME types map to extensions, and any other throws. This makes PathFor and UrlFor
    /// reject unknown types as well.
    /// </summary>
    private static string Extension(string mime) => mime switch { "image/jpeg" => "jpg", "image/png" => "png", "video/mp4" => "mp4", _ => throw Invalid() };
    /// <summary>
    /// Size must be from 1 to 67,108,864 bytes (64 MiB), and the content must begin with the
    /// declared type's signature bytes. MP4 needs "ftyp" at offsets 4 to 7 and is refused when
    /// poster is true, so a poster can only be JPEG or PNG.
    /// </summary>
    private static void Media(byte[]? bytes, string mime, bool poster = false)
    {
        Require(bytes is { Length: > 0 and <= 67_108_864 });
        Require(mime switch
        {
            "image/jpeg" => bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF,
            "image/png" => bytes.AsSpan().StartsWith((ReadOnlySpan<byte>)new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }),
            "video/mp4" => !poster && bytes.Length >= 12 && bytes.AsSpan(4, 4).SequenceEqual("ftyp"u8),
            _ => false
        });
    }
    /// <summary>
    /// Builds the ordered list of parts the recipe implies: one entry per image item with segment 0
    /// and no duration, and one entry per video segment with that segment's duration. For example,
    /// an image plus a video split into three segments gives four entries. Single throws if an
    /// item's asset id matches no asset or several. The total must be between 1 and 8.
    /// </summary>
    private static List<(string Item, int Segment, PublicationAssetKind Kind, double? Duration)> Expected(PublicationEditorRecipe recipe)
    {
        var expected = new List<(string Item, int Segment, PublicationAssetKind Kind, double? Duration)>();
        foreach (PublicationEditorItem item in recipe.Items)
        {
            PublicationEditorAsset asset = recipe.Assets.Single(a => a.Id == item.AssetId);
            if (asset.Kind == PublicationAssetKind.Image) expected.Add((item.Id, 0, asset.Kind, null));
            else
            {
                ImmutableArray<PublicationVideoSegment> segments = PublicationEditorGeometry.Segments(item, asset, recipe.Destination);
                for (int i = 0; i < segments.Length; i += 1) expected.Add((item.Id, i, asset.Kind, segments[i].Duration));
            }
        }
        Require(expected.Count is > 0 and <= 8);
        return expected;
    }
    /// <summary>
    /// The source item, segment index and kind must match the expected slot. Images carry no
    /// duration or poster. A video's duration must be within 0.05 s of the expected value: with
    /// 14.98 expected, 15.02 passes (a difference of 0.04) and 15.04 fails. It must also stay at or
    /// under 180 s for reels and 60 s for other destinations.
    /// </summary>
    private static void ValidatePart(string item, int segment, PublicationAssetKind kind, double? expectedDuration, PublicationRenderedPart part, PublicationDestination destination)
    {
        Require(part.SourceItemId == item && part.SegmentIndex == segment && part.Kind == kind);
        if (kind == PublicationAssetKind.Image)
        {
            Require(part.Mime is "image/jpeg" or "image/png" && part.Duration is null && part.PosterBytes is null && part.PosterMime is null);
        }
        else
        {
            Require(part.Mime == "video/mp4" && part.Duration is { } actual && double.IsFinite(actual) && actual > 0
                && actual <= (destination == PublicationDestination.Reel ? 180 : 60)
                && Math.Abs(actual - expectedDuration!.Value) <= 0.05);
        }
        Media(part.Bytes, part.Mime);
        // Poster bytes and poster MIME must be both present or both absent.
        Require((part.PosterBytes is null) == (part.PosterMime is null));
        if (part.PosterBytes is not null) Media(part.PosterBytes, part.PosterMime!, true);
    }
    /// <summary>
    /// For example, owner "u", id "abc" and a PNG poster give "u/windows-editor-abc-cover.png". The
    /// upload path and the public URL both derive from this, so Send can compare the URL an upload
    /// returns against UrlFor.
    /// </summary>
    private string PathFor(string owner, string id, string mime, bool poster = false) => owner + "/windows-editor-" + id + (poster ? "-cover" : "") + "." + Extension(mime);
    private string UrlFor(string owner, string id, string mime, bool poster = false) => backend.Target("/storage/v1/object/public/stories-media/" + PathFor(owner, id, mime, poster), null).ToString();
    /// <summary>
    /// Stored once as RowJson at staging and rebuilt in Validate for comparison, so it must give
    /// the same output for the same inputs. An image's thumbnail is its own URL; a video's is its
    /// poster URL, or null if it has no poster. An empty caption becomes null, and created_at is
    /// written in UTC with milliseconds.
    /// </summary>
    private System.Text.Json.Nodes.JsonObject Row(PublicationEditorRecipe recipe, StoredPart part, long created) => Json.Obj(("id", part.Id), ("user_id", recipe.Owner), ("media_type", part.Kind == PublicationAssetKind.Image ? "image" : "video"), ("story_kind", part.Kind == PublicationAssetKind.Image ? "image" : "video"), ("content_kind", recipe.Destination == PublicationDestination.Reel ? "reel" : "story"), ("content", recipe.Caption.Length == 0 ? null : recipe.Caption), ("visibility", recipe.Audience), ("media_url", UrlFor(recipe.Owner, part.Id, part.Mime)), ("thumbnail_url", part.Kind == PublicationAssetKind.Image ? UrlFor(recipe.Owner, part.Id, part.Mime) : part.PosterMime is null ? null : UrlFor(recipe.Owner, part.Id, part.PosterMime, true)), ("trim_start_pct", 0), ("trim_end_pct", 100), ("created_at", DateTimeOffset.FromUnixTimeMilliseconds(created).UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)), ("media_duration_seconds", part.Duration), ("background_color", "#000000"), ("text_color", "#FFFFFF"));
    /// <summary>
    /// Attempted and Unknown are true if any part has the flag. ConfirmedCount counts the confirmed
    /// parts.
    /// </summary>
    private static PublicationBatchIntent Summary(StoredIntent state, PublicationEditorRecipe recipe) => new(state.Owner, state.DraftId, state.RecipeSha256, recipe.Destination, state.Parts.Select(p => p.Id).ToImmutableArray(), state.Parts.Any(p => p.Attempted), state.Parts.Any(p => p.Unknown), state.Completed, state.Parts.Count(p => p.Confirmed));
    /// <summary>
    /// Re-checks everything read from the vault against the current lease and backend. The recipe
    /// hash must match its bytes, the parts must match Expected in count and order, and the ids
    /// must be unique. Media hashes, a running byte total and each RowJson are also checked against
    /// a freshly built row. Returns the deserialized recipe.
    /// </summary>
    private PublicationEditorRecipe Validate(StoredIntent state, Lease lease)
    {
        Require(state is { Schema: 1 } && state.Owner == lease.Owner && state.Origin == backend.Origin.AbsoluteUri && state.RecipeJson is { Length: > 0 and <= PublicationEditorModel.MaximumRecipeBytes } && state.RecipeSha256 == Hash(state.RecipeJson));
        PublicationEditorRecipe recipe = PublicationEditorModel.Deserialize(state.RecipeJson, lease.Owner, state.DraftId);
        var expected = Expected(recipe);
        Require(state.Parts is not null && state.Parts.Length == expected.Count && state.Parts.All(p => p is not null) && state.Parts.Select(p => p.Id).Distinct().Count() == state.Parts.Length && state.CreatedMilliseconds is >= 0 and <= 253_402_300_798_000);
        long bytes = 0;
        for (int index = 0; index < state.Parts.Length; index += 1)
        {
            StoredPart part = state.Parts[index];
            var shape = expected[index];
            Require(PublicationEditorModel.Identifier(part.Id) && part.Bytes is { Length: > 0 and <= 67_108_864 } && (part.PosterBytes is null || part.PosterBytes is { Length: > 0 and <= 67_108_864 }));
            // The total includes posters and is checked after each addition, so the sum is bounded
            // as it grows.
            bytes += part.Bytes.Length + (part.PosterBytes?.Length ?? 0);
            Require(bytes <= PublicationEditorModel.MaximumTotalAssetBytes && part.Sha256 == Hash(part.Bytes));
            Require((part.PosterBytes is null) == (part.PosterSha256 is null) && part.PosterSha256 == (part.PosterBytes is null ? null : Hash(part.PosterBytes)));
            ValidatePart(shape.Item, shape.Segment, shape.Kind, shape.Duration, new PublicationRenderedPart(part.SourceItemId, part.SegmentIndex, state.RecipeSha256, part.Kind, part.Mime, part.Bytes, part.Duration, part.PosterBytes, part.PosterMime), recipe.Destination);
            // Each part's timestamp is created plus its index in milliseconds. For example,
            // created 1000 gives 1000, 1001 and 1002, so parts get distinct created_at values in
            // batch order.
            Require(part.RowJson == Row(recipe, part, state.CreatedMilliseconds + index).ToJsonString());
            // Consistency rules for the progress flags: Unknown needs Attempted, Confirmed
            // excludes Unknown, and PosterUploaded needs a poster.
            Require(!part.Unknown || part.Attempted);
            Require(!part.Confirmed || !part.Unknown);
            Require(!part.PosterUploaded || part.PosterBytes is not null);
        }
        // A completed intent must have every part confirmed.
        Require(!state.Completed || state.Parts.All(p => p.Confirmed));
        return recipe;
    }
    /// <summary>
    /// Zeros the recipe and media buffers in place. The null checks are there because it also runs
    /// on state that failed validation.
    /// </summary>
    private static void Clear(StoredIntent? state)
    {
        if (state is null) return;
        if (state.RecipeJson is not null) CryptographicOperations.ZeroMemory(state.RecipeJson);
        if (state.Parts is not null) foreach (StoredPart? part in state.Parts) { if (part?.Bytes is not null) CryptographicOperations.ZeroMemory(part.Bytes); if (part?.PosterBytes is not null) CryptographicOperations.ZeroMemory(part.PosterBytes); }
    }
    /// <summary>
    /// Returns null when nothing is stored. If validation throws, the buffers are zeroed before the
    /// exception is rethrown.
    /// </summary>
    private StoredIntent? Read(Lease lease)
    {
        lock (storageGate)
        {
            Check(lease);
            StoredIntent? state = vault.Read<StoredIntent>(Key(lease));
            try
            {
                Check(lease);
                if (state is not null) Validate(state, lease);
                Check(lease);
                return state;
            }
            catch { Clear(state); throw; }
        }
    }
    private void Save(Lease lease, StoredIntent state)
    {
        lock (storageGate)
        {
            Check(lease);
            // Refuses to write state that belongs to another owner or to a different backend
            // origin.
            Require(state.Owner == lease.Owner && state.Origin == backend.Origin.AbsoluteUri);
            vault.Write(Key(lease), state);
            Check(lease);
        }
    }
    /// <summary>
    /// Returns a summary of the stored intent, or null. The buffers Read returned are zeroed in
    /// finally once the summary is built.
    /// </summary>
    public PublicationBatchIntent? Pending(Lease lease)
    {
        StoredIntent? state = Read(lease);
        try
        {
            PublicationBatchIntent? intent = state is null ? null : Summary(state, PublicationEditorModel.Deserialize(state.RecipeJson, lease.Owner, state.DraftId));
            Check(lease); return intent;
        }
        finally { Clear(state); }
    }
    /// <summary>
    /// Returns null when no completion record exists for the draft. Otherwise the record must pass
    /// strict checks: schema 1, the same origin and owner, a 64-character lowercase hex hash,
    /// completed and not unknown, and 1 to 8 unique valid ids, all confirmed.
    /// </summary>
    public PublicationBatchIntent? Completed(Lease lease, string draftId)
    {
        Require(PublicationEditorModel.Identifier(draftId));
        lock (storageGate)
        {
            Check(lease);
            StoredCompletion? stored = vault.Read<StoredCompletion>(CompletionKey(lease, draftId));
            Check(lease);
            if (stored is null) return null;
            PublicationBatchIntent? intent = stored.Intent;
            Require(stored.Schema == 1 && stored.Origin == backend.Origin.AbsoluteUri && intent is not null && intent.Owner == lease.Owner && intent.DraftId == draftId && Enum.IsDefined(intent.Destination) && intent.RecipeSha256 is { Length: 64 } && intent.RecipeSha256.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') && intent.Completed && !intent.Unknown && !intent.Ids.IsDefault && intent.Ids.Length is > 0 and <= 8 && intent.Ids.All(PublicationEditorModel.Identifier) && intent.Ids.Distinct().Count() == intent.Ids.Length && intent.ConfirmedCount == intent.Ids.Length);
            Check(lease);
            return intent;
        }
    }
    /// <summary>
    /// Writes the completion record only once. If one already exists, it must agree on hash,
    /// destination and id order; repeating this after a crash is then a no-op, and a mismatch
    /// throws.
    /// </summary>
    private void Complete(Lease lease, StoredIntent state)
    {
        var intent = Summary(state, PublicationEditorModel.Deserialize(state.RecipeJson, lease.Owner, state.DraftId));
        Require(intent.Completed);
        lock (storageGate)
        {
            Check(lease);
            var existing = Completed(lease, state.DraftId);
            if (existing is not null) Require(existing.RecipeSha256 == intent.RecipeSha256 && existing.Destination == intent.Destination && existing.Ids.SequenceEqual(intent.Ids));
            else vault.Write(CompletionKey(lease, state.DraftId), new StoredCompletion(1, backend.Origin.AbsoluteUri, intent));
            Check(lease);
        }
    }
    /// <summary>
    /// Order matters. A finished draft returns its completion record, so staging it again does not
    /// publish twice. A different pending intent blocks staging. Only after that are the parts
    /// copied, hashed and checked.
    /// </summary>
    public PublicationBatchIntent Stage(Lease lease, PublicationEditorRecipe recipe, IReadOnlyList<PublicationRenderedPart> parts)
    {
        Check(lease);
        if (!gate.Wait(0)) throw new ClientException("Дождитесь завершения текущей отправки.");
        StoredIntent? state = null;
        byte[]? recipeJson = null; var staged = new List<StoredPart>();
        try
        {
            PublicationEditorModel.Validate(recipe, lease.Owner);
            PublicationBatchIntent? settled = Completed(lease, recipe.DraftId);
            if (settled is not null) return settled;
            if (Pending(lease) is not null) throw new ClientException("Сначала проверьте или отмените сохранённую отправку.");
            recipeJson = PublicationEditorModel.Serialize(recipe, lease.Owner);
            var expected = Expected(recipe); Require(parts is not null && parts.Count == expected.Count);
            // Sizes and the running total are checked before any hashing or copying of the parts.
            long total = 0; foreach (PublicationRenderedPart part in parts) { Require(part is not null && part.Bytes is { Length: > 0 and <= 67_108_864 } && (part.PosterBytes is null || part.PosterBytes is { Length: > 0 and <= 67_108_864 })); total += part.Bytes.Length + (part.PosterBytes?.Length ?? 0); Require(total <= PublicationEditorModel.MaximumTotalAssetBytes); }
            string hash = Hash(recipeJson); long created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            for (int index = 0; index < parts.Count; index += 1)
            {
                // Each part must have been rendered for exactly this serialized recipe, identified
                // by its hash.
                PublicationRenderedPart part = parts[index]; Require(part.RecipeSha256 == hash); byte[] bytes = part.Bytes.ToArray(); byte[]? poster = part.PosterBytes?.ToArray();
                // RowJson starts empty here and is replaced below, once the id exists.
                var stagedPart = new StoredPart(Guid.NewGuid().ToString(), part.SourceItemId, part.SegmentIndex, part.Kind, part.Mime, bytes, Hash(bytes), part.Duration, poster, part.PosterMime, poster is null ? null : Hash(poster), "");
                staged.Add(stagedPart); var shape = expected[index];
                ValidatePart(shape.Item, shape.Segment, shape.Kind, shape.Duration, part with { Bytes = bytes, PosterBytes = poster }, recipe.Destination);
                // The row is built only after the staged part exists, because it embeds the part's
                // generated id and URLs.
                staged[index] = stagedPart with { RowJson = Row(recipe, stagedPart, created + index).ToJsonString() };
            }
            // The new state goes through the same Validate path as a later Read before it is
            // saved, so a saved intent always reads back as valid.
            state = new(1, lease.Owner, backend.Origin.AbsoluteUri, recipe.DraftId, hash, recipeJson, created, staged.ToArray());
            Validate(state, lease); Save(lease, state); return Summary(state, recipe);
        }
        finally { if (state is not null) Clear(state); else { if (recipeJson is not null) CryptographicOperations.ZeroMemory(recipeJson); foreach (var part in staged) { CryptographicOperations.ZeroMemory(part.Bytes); if (part.PosterBytes is not null) CryptographicOperations.ZeroMemory(part.PosterBytes); } } gate.Release(); }
    }
    /// <summary>
    /// Every key of the expected row must appear in the actual row with an equal value; extra keys
    /// in the actual row are allowed. created_at is compared as an instant, so a different but
    /// equivalent server format matches. Numbers are compared as doubles, so 100 and 100.0 match.
    /// The row must also not be deleted: deleted_at must be null or absent, and is_deleted absent,
    /// null or false.
    /// </summary>
    private static bool FullRow(System.Text.Json.Nodes.JsonObject actual, System.Text.Json.Nodes.JsonObject expected)
    {
        foreach (var (name, expectedValue) in expected)
        {
            if (!actual.ContainsKey(name)) return false;
            var value = actual[name];
            if (expectedValue is null) { if (value is not null) return false; continue; }
            if (name == "created_at")
            {
                if (value is not System.Text.Json.Nodes.JsonValue timestamp || !timestamp.TryGetValue<string>(out var text) || !DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var actualTime) || actualTime != DateTimeOffset.Parse(expectedValue.GetValue<string>(), CultureInfo.InvariantCulture)) return false;
            }
            else if (name is "trim_start_pct" or "trim_end_pct" or "media_duration_seconds")
            {
                if (value is not System.Text.Json.Nodes.JsonValue number || !number.TryGetValue<double>(out var parsed) || !double.IsFinite(parsed) || parsed != expectedValue.GetValue<double>()) return false;
            }
            else if (!System.Text.Json.Nodes.JsonNode.DeepEquals(value, expectedValue)) return false;
        }
        return actual["deleted_at"] is null && (actual["is_deleted"] is null || (actual["is_deleted"] is System.Text.Json.Nodes.JsonValue deleted && deleted.TryGetValue<bool>(out var removed) && !removed));
    }
    /// <summary>
    /// Asks for up to two rows with this id for the owner. No row returns false and one matching
    /// row returns true. Two rows, or a row that differs from RowJson, throws and stops the retry.
    /// </summary>
    private async Task<bool> Reconcile(Lease lease, StoredPart part, Action? check)
    {
        Check(lease, check);
        var rows = await backend.Rows(lease, "user_statuses", new Dictionary<string, string> { ["id"] = "eq." + part.Id, ["user_id"] = "eq." + lease.Owner, ["select"] = "*", ["limit"] = "2" });
        Check(lease, check);
        if (rows.Count == 0) return false;
        if (rows.Count != 1 || !FullRow(rows[0], System.Text.Json.Nodes.JsonNode.Parse(part.RowJson)!.AsObject())) throw new ClientException("Данные публикации отличаются от сохранённой отправки. Повтор остановлен.");
        return true;
    }
    /// <summary>
    /// The capabilities RPC must report version 1, publication_kinds true and reel_max_seconds 180.
    /// It then counts rows created today, stopping at 30, and refuses if that count plus the
    /// remaining parts exceeds 30. For example, 27 existing rows with 4 remaining gives 31 and is
    /// refused; 26 with 4 passes.
    /// </summary>
    private async Task Preflight(Lease lease, int remaining, Action? check)
    {
        var root = await backend.Rpc(lease, "caltator_story_engagement_capabilities_v1", null);
        Check(lease, check);
        if (!(root is System.Text.Json.Nodes.JsonObject && root["version"] is System.Text.Json.Nodes.JsonValue version && version.TryGetValue<int>(out var schema) && schema == 1 && root["publication_kinds"] is System.Text.Json.Nodes.JsonValue kinds && kinds.TryGetValue<bool>(out var supported) && supported && root["reel_max_seconds"] is System.Text.Json.Nodes.JsonValue ceiling && ceiling.TryGetValue<int>(out var maximum) && maximum == 180)) throw new ClientException("Публикация временно недоступна. Подготовленная отправка сохранена.");
        // Local midnight today, expressed in UTC.
        var day = new DateTimeOffset(DateTime.Today).ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        string? cursor = null;
        int counted = 0;
        while (counted < 30)
        {
            // Pages hold at most 10 rows and shrink near the cap, so counting never passes 30.
            int page = Math.Min(10, 30 - counted);
            var query = new Dictionary<string, string> { ["select"] = "id", ["user_id"] = "eq." + lease.Owner, ["created_at"] = "gte." + day, ["order"] = "id.asc", ["limit"] = page.ToString(CultureInfo.InvariantCulture) };
            // Keyset paging: each later page asks only for ids after the last one seen.
            if (cursor is not null) query["id"] = "gt." + cursor;
            var rows = await backend.Rows(lease, "user_statuses", query);
            Check(lease, check);
            Require(rows.Count <= page);
            if (rows.Count == 0) break;
            foreach (var row in rows)
            {
                var value = (row["id"] as System.Text.Json.Nodes.JsonValue)?.TryGetValue<string>(out var text) == true ? text : null;
                // Ids must strictly increase, so a server that ignores the cursor cannot make the
                // loop count the same rows twice.
                Require(PublicationEditorModel.Identifier(value) && (cursor is null || string.CompareOrdinal(value, cursor) > 0));
                cursor = value;
                counted += 1;
            }
        }
        if (counted + remaining > 30) throw new ClientException("На сегодня доступно меньше публикаций, чем подготовлено. Отправка сохранена.");
    }
    /// <summary>
    /// A 4xx status other than 408 or 409 counts as a definite rejection. Any other error leaves
    /// the outcome unknown.
    /// </summary>
    private static bool Definite(Exception error) => error is ApiException { Status: >= 400 and < 500 } api && api.Status is not 408 and not 409;
    /// <summary>
    /// The POST response must be an array holding exactly one row that matches RowJson.
    /// </summary>
    private static bool Ack(System.Text.Json.Nodes.JsonNode? response, StoredPart part)
    {
        var rows = response as System.Text.Json.Nodes.JsonArray;
        return rows is { Count: 1 } && rows[0] is System.Text.Json.Nodes.JsonObject row && FullRow(row, System.Text.Json.Nodes.JsonNode.Parse(part.RowJson)!.AsObject());
    }
    /// <summary>
    /// IO and access errors while deleting are swallowed. A state left behind this way reads back
    /// as Completed, and the next Send only re-checks the completion record and tries the delete
    /// again.
    /// </summary>
    private void DeleteCompleted(Lease lease, StoredIntent state)
    {
        Check(lease);
        try { lock (storageGate) { Check(lease); vault.Delete(Key(lease)); Check(lease); } }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
    public async Task<IReadOnlyList<string>> Send(Lease lease, Action? check = null)
    {
        await gate.WaitAsync(lease.Token);
        StoredIntent? state = null;
        try
        {
            Check(lease, check);
            state = Read(lease) ?? throw new ClientException("Нет сохранённой отправки.");
            var ids = state.Parts.Select(p => p.Id).ToImmutableArray();
            // A completed state means only the completion record and the delete remain, so the
            // backend is not contacted.
            if (state.Completed)
            {
                Check(lease, check);
                Complete(lease, state);
                DeleteCompleted(lease, state);
                return ids;
            }
            // Before the quota check, any unconfirmed part whose row already exists and matches is
            // marked confirmed, so a previous run's outcome is picked up first.
            for (int index = 0; index < state.Parts.Length; index += 1)
            {
                if (!state.Parts[index].Confirmed && await Reconcile(lease, state.Parts[index], check)) { state.Parts[index] = state.Parts[index] with { Confirmed = true, Unknown = false }; Save(lease, state); }
            }
            int remaining = state.Parts.Count(p => !p.Confirmed);
            // Only unconfirmed parts count against the daily quota. If all are confirmed, the
            // preflight is skipped.
            if (remaining > 0) await Preflight(lease, remaining, check);
            for (int index = 0; index < state.Parts.Length; index += 1)
            {
                StoredPart part = state.Parts[index];
                if (part.Confirmed) continue;
                Check(lease, check); Save(lease, state);
                if (!part.MediaUploaded)
                {
                    // The path comes only from owner, id and MIME, so an upload repeated after a
                    // crash targets the same object.
                    string url = await backend.Upload(lease, "stories-media", PathFor(lease.Owner, part.Id, part.Mime), part.Bytes, part.Mime);
                    Check(lease, check); Require(url == UrlFor(lease.Owner, part.Id, part.Mime));
                    part = part with { MediaUploaded = true }; state.Parts[index] = part; Save(lease, state);
                }
                if (part.PosterBytes is not null && !part.PosterUploaded)
                {
                    Check(lease, check); Save(lease, state);
                    string url = await backend.Upload(lease, "stories-media", PathFor(lease.Owner, part.Id, part.PosterMime!, true), part.PosterBytes, part.PosterMime!);
                    Check(lease, check); Require(url == UrlFor(lease.Owner, part.Id, part.PosterMime!, true));
                    part = part with { PosterUploaded = true }; state.Parts[index] = part; Save(lease, state);
                }
                // If an earlier run left the outcome unknown, a definite error now does not clear
                // Unknown, because that earlier POST may have created the row.
                bool priorUnknown = part.Unknown;
                Check(lease, check);
                // Unknown is saved as true before the POST, so a crash mid-request leaves the part
                // marked unresolved, and Cancel refuses to discard it.
                part = part with { Attempted = true, Unknown = true };
                state.Parts[index] = part; Save(lease, state);
                Check(lease, check);
                Exception? failure = null; System.Text.Json.Nodes.JsonNode? response = null;
                try { response = await backend.Request(lease, "/rest/v1/user_statuses", "POST", new System.Text.Json.Nodes.JsonArray(System.Text.Json.Nodes.JsonNode.Parse(part.RowJson)!)); }
                catch (OperationCanceledException) when (lease.Token.IsCancellationRequested) { throw; }
                catch (Exception error)
                {
                    failure = error;
                    Check(lease, check);
                    if (Definite(error) && !priorUnknown)
                    {
                        part = part with { Unknown = false }; state.Parts[index] = part; Save(lease, state);
                    }
                }
                Check(lease, check);
                // If the response does not acknowledge the row, the backend is queried. This
                // happens after errors too, because a failed request may still have created the
                // row.
                bool confirmed = response is not null && Ack(response, part) || await Reconcile(lease, part, check);
                if (!confirmed)
                {
                    // A definite failure is rethrown as is; otherwise the state, with its files
                    // and ids, stays saved for another attempt.
                    if (failure is not null && Definite(failure)) throw failure;
                    throw new ClientException("Отправка ещё не подтверждена. Повторите проверку: файлы и идентификаторы сохранены.");
                }
                part = part with { Confirmed = true, Unknown = false }; state.Parts[index] = part; Save(lease, state);
            }
            Check(lease, check);
            // Completed is saved before the completion record is written, so a crash in between
            // leaves a state the completed branch above can finish.
            state = state with { Completed = true };
            Save(lease, state);
            Complete(lease, state);
            DeleteCompleted(lease, state);
            return ids;
        }
        finally { Clear(state); gate.Release(); }
    }
    /// <summary>
    /// Deletes the pending intent only when nothing is known or possibly published. It refuses when
    /// the state is completed or has confirmed parts, when any row already exists on the backend,
    /// or while any part is Unknown. With no stored state it does nothing.
    /// </summary>
    public async Task Cancel(Lease lease)
    {
        await gate.WaitAsync(lease.Token); StoredIntent? state = null;
        try
        {
            state = Read(lease);
            if (state is null) return;
            if (state.Completed || state.Parts.Any(p => p.Confirmed)) throw new ClientException("Часть отправки уже опубликована. Сначала проверьте результат.");
            foreach (StoredPart part in state.Parts) if (await Reconcile(lease, part, null)) throw new ClientException("Публикация уже существует. Сначала проверьте результат.");
            if (state.Parts.Any(p => p.Unknown)) throw new ClientException("Результат отправки ещё неизвестен. Дождитесь проверки; повторный черновик может создать дубликат.");
            Check(lease);
            lock (storageGate) { Check(lease); vault.Delete(Key(lease)); Check(lease); }
        }
        finally { Clear(state); gate.Release(); }
    }
}
