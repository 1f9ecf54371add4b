using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;

/// <summary>
/// One rendered part: a JPEG photo, or a video segment with its poster. It differs from Core's
/// PublicationRenderedPart only by carrying no MIME types; the editor adds them when it stages the
/// parts. Record equality compares the byte arrays by reference.
/// </summary>
public sealed record PublicationRenderResult(string ItemId, int SegmentIndex, string RecipeSha256, PublicationAssetKind Kind, byte[] Bytes, double? Duration = null, byte[]? Poster = null);
