/*
 * Immutable records describe a publication editor draft, whose items each carry optional crop,
 * filter, video and overlay edits.
 */
using System.Collections.Immutable;

namespace CaltaTor.Core;

/// <summary>
/// Record equality compares the ImmutableArray fields by underlying array reference, not contents.
/// </summary>
public sealed record PublicationEditorRecipe(
    int Schema,
    string Owner,
    string DraftId,
    PublicationDestination Destination,
    string Caption,
    string Audience,
    string CurrentItemId,
    ImmutableArray<PublicationEditorItem> Items,
    ImmutableArray<PublicationEditorAsset> Assets);

/// <summary>
/// Omitted Elements stays a default ImmutableArray, so check IsDefault before reading it.
/// </summary>
public sealed record PublicationEditorItem(
    string Id,
    string AssetId,
    PublicationCrop? Crop = null,
    PublicationFilter? Filter = null,
    PublicationVideoEdit? Video = null,
    ImmutableArray<PublicationOverlay> Elements = default);
