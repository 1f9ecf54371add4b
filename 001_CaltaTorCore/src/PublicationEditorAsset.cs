/*
 * Record of one media asset's identity, kind, content hash, byte size, pixel dimensions and
 * duration.
 */
namespace CaltaTor.Core;

public sealed record PublicationEditorAsset(
    string Id,
    PublicationAssetKind Kind,
    string Sha256,
    long Size,
    int Width,
    int Height,
    double DurationSeconds
);
