/*
 * Defines limits, validation, the JSON round trip and deep copying for publication editor recipes.
 * Validate is the central check. It enforces owner and draft identity, caption and audience rules
 * per destination, counts and numeric ranges, and that every asset is referenced. Serialize,
 * Deserialize, Snapshot and RemoveElement all run it. Deserialize reads the JSON twice: first as a
 * document to reject duplicate property names at any depth, then into the recipe type. JSON errors
 * become the same ClientException that Require throws. Equivalent compares two recipes by their
 * serialized bytes.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace CaltaTor.Core;

public static class PublicationEditorModel
{
    public const int MaximumItems = 8;
    public const int MaximumAssets = 16;
    public const int MaximumElements = 64;
    public const int MaximumStrokePoints = 1_200;
    public const int MaximumTotalPoints = 12_000;
    /// <summary>
    /// Caps both the output of Serialize and the input accepted by Deserialize.
    /// </summary>
    public const int MaximumRecipeBytes = 2 * 1024 * 1024;
    public const int MaximumHistory = 40;
    public const long MaximumAssetBytes = 64L * 1024 * 1024;
    public const long MaximumTotalAssetBytes = 128L * 1024 * 1024;

    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();

    /// <summary>
    /// Enums are written as camelCase strings, and the false argument disallows integer enum
    /// values. Unknown JSON properties are rejected, and required constructor parameters must be
    /// present.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() =>
        new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true,
            MaxDepth = 20,
            Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, false) }
        };

    private static ClientException Invalid() =>
        new("Черновик публикации повреждён или содержит недопустимые изменения.");

    /// <summary>
    /// DoesNotReturnIf(false) lets nullable analysis treat the condition as true after the call, so
    /// after Require(x is not null) x counts as non-null.
    /// </summary>
    internal static void Require([DoesNotReturnIf(false)] bool condition)
    {
        if (!condition)
        {
            throw Invalid();
        }
    }

    internal static bool Number(double value, double min, double max) =>
        double.IsFinite(value) && value >= min && value <= max;

    /// <summary>
    /// Only the lowercase hyphenated "D" form of a non-empty GUID passes; the round-trip comparison
    /// rejects an uppercase string that parses but differs from Guid.ToString output.
    /// </summary>
    public static bool Identifier(string value) =>
        value is not null &&
        Guid.TryParseExact(value, "D", out var parsed) &&
        parsed != Guid.Empty &&
        parsed.ToString() == value;

    /// <summary>
    /// The length limit counts UTF-16 code units. Decoding rune by rune fails on unpaired
    /// surrogates, and control characters other than tab, line feed and carriage return are
    /// rejected. Passing empty as false also rejects blank or whitespace-only text.
    /// </summary>
    private static bool Text(string value, int maximum, bool empty = true)
    {
        if (value is not null && value.Length <= maximum && (empty || !string.IsNullOrWhiteSpace(value)))
        {
            var source = value.AsSpan();
            while (!source.IsEmpty)
            {
                if (Rune.DecodeFromUtf16(source, out var rune, out var count) != OperationStatus.Done)
                {
                    return false;
                }

                if (Rune.IsControl(rune) && rune.Value is not (9 or 10 or 13))
                {
                    return false;
                }

                source = source[count..];
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// A new draft gets schema 1, a fresh draft id, an empty caption and no items. Its audience is
    /// "everyone" for Reel and "contacts" otherwise, which matches what Validate demands.
    /// </summary>
    public static PublicationEditorRecipe Create(string owner, PublicationDestination destination)
    {
        Require(Identifier(owner) && Enum.IsDefined(destination));
        return new(
            1,
            owner,
            Guid.NewGuid().ToString(),
            destination,
            "",
            destination == PublicationDestination.Reel ? "everyone" : "contacts",
            null,
            ImmutableArray<PublicationEditorItem>.Empty,
            ImmutableArray<PublicationEditorAsset>.Empty);
    }

    public static void ValidateAsset(PublicationEditorAsset asset)
    {
        // Each dimension may reach 16384, but their product is capped at 100 million pixels. A
        // 16384×16384 asset (268,435,456 pixels) fails, while 10000×10000 passes.
        Require(asset is not null &&
                Identifier(asset.Id) &&
                Enum.IsDefined(asset.Kind) &&
                asset.Sha256 is not null &&
                asset.Sha256.Length == 64 &&
                asset.Sha256.All(static c => c is (>= '0' and <= '9') or (>= 'a' and <= 'f')) &&
                asset.Size is > 0 and <= MaximumAssetBytes &&
                asset.Width is > 0 and <= 16384 &&
                asset.Height is > 0 and <= 16384 &&
                (long)asset.Width * asset.Height <= 100_000_000L);
        // Images must have a duration of exactly 0. Other kinds need a finite duration above zero,
        // from double.Epsilon up to 6000 seconds.
        Require(asset.Kind == PublicationAssetKind.Image
                    ? asset.DurationSeconds == 0
                    : Number(asset.DurationSeconds, double.Epsilon, 6000));
    }

    public static void ValidateCrop(PublicationCrop crop)
    {
        Require(crop is not null &&
                crop.QuarterTurns is >= 0 and <= 3 &&
                Enum.IsDefined(crop.Fit) &&
                Number(crop.Zoom, 1, 4) &&
                Number(crop.PanX, -1, 1) &&
                Number(crop.PanY, -1, 1) &&
                (crop.Aspect is null || Number(crop.Aspect.Value, 0.2, 5)));
    }

    public static void Validate(
        PublicationEditorRecipe recipe,
        string expectedOwner,
        string? expectedDraftId = null)
    {
        // The null check comes first so no member is read from a null recipe. Draft identity is
        // only enforced when expectedDraftId is given.
        Require(recipe is not null &&
                Identifier(expectedOwner) &&
                recipe.Owner == expectedOwner &&
                Identifier(recipe.DraftId) &&
                (expectedDraftId is null || (Identifier(expectedDraftId) && recipe.DraftId == expectedDraftId)));
        Require(recipe.Schema == 1 &&
                Enum.IsDefined(recipe.Destination) &&
                Text(recipe.Caption, 1000) &&
                (recipe.Destination == PublicationDestination.Reel
                    ? recipe.Audience == "everyone"
                    : recipe.Audience is "contacts" or "close_friends" or "nobody"));
        // IsDefault is checked before Length because reading Length on a default ImmutableArray
        // throws.
        Require(!recipe.Items.IsDefault &&
                !recipe.Assets.IsDefault &&
                recipe.Items.Length <= MaximumItems &&
                recipe.Assets.Length <= MaximumAssets);
        Require(recipe.Items.All(static i => i is not null) &&
                recipe.Assets.All(static i => i is not null));
        // Duplicate ids are caught by comparing the distinct count with the array length.
        Require(recipe.Items.Select(static i => i.Id).Distinct().Count() == recipe.Items.Length &&
                recipe.Assets.Select(static i => i.Id).Distinct().Count() == recipe.Assets.Length);
        // CurrentItemId must be null exactly when there are no items; otherwise it must name an
        // existing item.
        Require(recipe.Items.IsEmpty
                    ? recipe.CurrentItemId is null
                    : Identifier(recipe.CurrentItemId!) && recipe.Items.Any(i => i.Id == recipe.CurrentItemId));
        Require(recipe.Destination != PublicationDestination.Reel || recipe.Items.Length <= 1);

        // At most 16 assets of up to 64 MiB each are summed into a long. The total is then capped
        // at 128 MiB.
        long total = 0;
        foreach (var asset in recipe.Assets)
        {
            ValidateAsset(asset);
            total += asset.Size;
        }
        Require(total <= MaximumTotalAssetBytes);

        // Asset ids are already known to be distinct, so ToDictionary cannot hit a duplicate key.
        var assets = recipe.Assets.ToDictionary(static a => a.Id);
        var referenced = new HashSet<string>();
        var totalPoints = 0;
        foreach (var item in recipe.Items)
        {
            Require(Identifier(item.Id) &&
                    Identifier(item.AssetId) &&
                    assets.ContainsKey(item.AssetId));
            var source = assets[item.AssetId];
            referenced.Add(source.Id);
            ValidateCrop(item.Crop);
            Require(item.Filter is not null &&
                    Enum.IsDefined(item.Filter.Kind) &&
                    Number(item.Filter.Intensity, 0, 1));
            Require(item.Video is not null &&
                    double.IsFinite(item.Video.Start) &&
                    double.IsFinite(item.Video.End));
            // Image items are allowed only for Story and must carry a zero, unmuted video range.
            if (source.Kind == PublicationAssetKind.Image)
            {
                Require(item.Video.Start == 0 && item.Video.End == 0 && !item.Video.Muted &&
                        recipe.Destination == PublicationDestination.Story);
            }
            else
            {
                // A clip must lie within the source duration. For Reel, both the source and the
                // clip are capped at 180 seconds.
                Require(item.Video.Start >= 0 &&
                        item.Video.End > item.Video.Start &&
                        item.Video.End <= source.DurationSeconds);
                if (recipe.Destination == PublicationDestination.Reel)
                {
                    Require(source.DurationSeconds <= 180 && item.Video.End - item.Video.Start <= 180);
                }
            }

            Require(!item.Elements.IsDefault &&
                    item.Elements.Length <= MaximumElements &&
                    item.Elements.All(static e => e is not null));
            Require(item.Elements.Select(static e => e.Id).Distinct().Count() == item.Elements.Length);
            foreach (var element in item.Elements)
            {
                Require(Identifier(element.Id) &&
                        Enum.IsDefined(element.Kind) &&
                        Text(element.Text, 120) &&
                        element.Color is { Length: 7 } &&
                        element.Color[0] == '#' &&
                        element.Color[1..].All(Uri.IsHexDigit) &&
                        Number(element.Size, 0.002, 0.25) &&
                        Number(element.X, 0, 1) &&
                        Number(element.Y, 0, 1) &&
                        Number(element.Scale, 0.25, 3) &&
                        Number(element.Angle, -Math.PI, Math.PI) &&
                        Number(element.Opacity, 0.05, 1) &&
                        !element.Points.IsDefault);
                // Point-based kinds carry no text or asset and hold 1 to MaximumStrokePoints
                // points; an arrow needs at least two points.
                if (element.Kind is PublicationElementKind.Stroke or PublicationElementKind.Marker or PublicationElementKind.Pixelate or PublicationElementKind.Arrow)
                {
                    Require(element.Text.Length == 0 &&
                            element.AssetId is null &&
                            element.Points.Length is > 0 and <= MaximumStrokePoints);
                    if (element.Kind == PublicationElementKind.Arrow)
                    {
                        Require(element.Points.Length >= 2);
                    }
                }
                else
                {
                    // Other kinds hold no points. Photo must point to an image asset and counts as
                    // a reference to it. The remaining kinds need non-blank text, up to 32
                    // characters for Emoji and 120 otherwise.
                    Require(element.Points.IsEmpty);
                    if (element.Kind == PublicationElementKind.Photo)
                    {
                        Require(element.Text.Length == 0 &&
                                Identifier(element.AssetId!) &&
                                assets.TryGetValue(element.AssetId!, out var overlay) &&
                                overlay.Kind == PublicationAssetKind.Image);
                        referenced.Add(element.AssetId!);
                    }
                    else
                    {
                        Require(element.AssetId is null &&
                                Text(element.Text, element.Kind == PublicationElementKind.Emoji ? 32 : 120, false));
                    }
                }
                // The point count accumulates across all items and elements, so the
                // MaximumTotalPoints cap is per recipe, not per element.
                totalPoints += element.Points.Length;
                Require(totalPoints <= MaximumTotalPoints &&
                        element.Points.All(static p => Number(p.X, 0, 1) && Number(p.Y, 0, 1)));
            }
        }
        // Referenced ids all come from the dictionary, so equal counts mean no asset is left
        // unused.
        Require(referenced.Count == assets.Count);
    }

    /// <summary>
    /// Validates against the recipe's own owner, then rebuilds items, crops, filters, video
    /// settings, elements, point arrays and assets with with-expressions and new arrays.
    /// </summary>
    public static PublicationEditorRecipe Snapshot(PublicationEditorRecipe recipe)
    {
        Require(recipe is not null);
        Validate(recipe, recipe.Owner);
        return recipe with
        {
            Items = recipe.Items.Select(static i => i with
            {
                Crop = i.Crop with { },
                Filter = i.Filter with { },
                Video = i.Video with { },
                Elements = i.Elements.Select(static e => e with { Points = e.Points.ToArray().ToImmutableArray() }).ToImmutableArray()
            }).ToImmutableArray(),
            Assets = recipe.Assets.Select(static a => a with { }).ToImmutableArray()
        };
    }

    public static byte[] Serialize(PublicationEditorRecipe recipe, string expectedOwner, string? expectedDraftId = null)
    {
        Validate(recipe, expectedOwner, expectedDraftId);
        // The size limit can only be checked after serializing, so an oversized valid recipe still
        // throws.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(recipe, JsonOptions);
        Require(bytes.Length <= MaximumRecipeBytes);
        return bytes;
    }

    public static PublicationEditorRecipe Deserialize(
        ReadOnlySpan<byte> bytes,
        string expectedOwner,
        string? expectedDraftId = null)
    {
        Require(bytes.Length is > 0 and <= MaximumRecipeBytes);
        try
        {
            // The span is copied because JsonDocument.Parse takes memory, not a span. This pass
            // exists only for the duplicate-name check.
            using var document = JsonDocument.Parse(
                bytes.ToArray(),
                new JsonDocumentOptions { MaxDepth = 20 });
            UniqueProperties(document.RootElement);
            var value = JsonSerializer.Deserialize<PublicationEditorRecipe>(bytes, JsonOptions);
            if (value is null)
            {
                throw Invalid();
            }
            // Validate checks the caller's expected owner and draft; Snapshot then validates again
            // against the recipe's own owner and copies it.
            Validate(value, expectedOwner, expectedDraftId);
            return Snapshot(value);
        }
        catch (JsonException) { throw Invalid(); }
        catch (NotSupportedException) { throw Invalid(); }
    }

    /// <summary>
    /// Recurses through objects and arrays. Names are compared ordinally, so "a" and "A" count as
    /// different names.
    /// </summary>
    private static void UniqueProperties(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                Require(names.Add(property.Name));
                UniqueProperties(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in value.EnumerateArray())
            {
                UniqueProperties(child);
            }
        }
    }

    /// <summary>
    /// Removes one element from one item, then drops assets that are no longer used by any item
    /// source or Photo element, keeping Validate's every-asset-referenced rule. For example,
    /// deleting the only Photo element for an asset also removes that asset.
    /// </summary>
    public static PublicationEditorRecipe RemoveElement(
        PublicationEditorRecipe recipe,
        string itemId,
        string elementId)
    {
        Require(recipe is not null);
        Validate(recipe, recipe.Owner);
        Require(Identifier(itemId) && Identifier(elementId));
        // Item ids are distinct after validation, so SingleOrDefault finds at most one match.
        var item = recipe.Items.SingleOrDefault(i => i.Id == itemId);
        Require(item is not null && item.Elements.Any(e => e.Id == elementId));
        var updated = recipe.Items.Select(i => i.Id != itemId ? i : i with
        {
            Elements = i.Elements.Where(e => e.Id != elementId).ToImmutableArray()
        }).ToImmutableArray();
        var used = updated.Select(static i => i.AssetId)
            .Concat(updated.SelectMany(static i => i.Elements)
                .Where(static e => e.Kind == PublicationElementKind.Photo)
                .Select(static e => e.AssetId)!)
            .ToHashSet();
        var next = recipe with
        {
            Items = updated,
            Assets = recipe.Assets.Where(a => used.Contains(a.Id)).ToImmutableArray()
        };
        Validate(next, recipe.Owner, recipe.DraftId);
        return next;
    }

    /// <summary>
    /// Both recipes are validated against their own owners through Serialize, so an invalid recipe
    /// throws instead of comparing unequal.
    /// </summary>
    internal static bool Equivalent(PublicationEditorRecipe a, PublicationEditorRecipe b)
    {
        var left = Serialize(a, a.Owner);
        var right = Serialize(b, b.Owner);
        return left.AsSpan().SequenceEqual(right);
    }
}
