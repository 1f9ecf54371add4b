/*
 * Holds one rendered segment of a source item: its bytes, MIME type, duration, and optional
 * poster.
 */
namespace CaltaTor.Core;

public sealed record PublicationRenderedPart(
    string SourceItemId,
    int SegmentIndex,
    string RecipeSha256,
    PublicationAssetKind Kind,
    string Mime,
    byte[] Bytes,
    double? Duration,
    byte[] PosterBytes = null,
    string PosterMime = null);
