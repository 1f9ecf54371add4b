/*
 * Maps an asset and its crop settings into pixel space on an output canvas, 1080 by 1920 unless
 * given, and also places overlay elements and splits video time ranges. Create validates the asset
 * and crop, fits a centered viewport to the crop's aspect, and builds an affine from asset pixels
 * to canvas pixels with rotation, mirror, zoom and pan. It returns that affine with its inverse,
 * the viewport and the asset's bounding box. ElementTransform, OverlayPoint and ElementSize turn
 * an overlay's normalized position, scale and angle into canvas pixels. Segments checks a video
 * item's trim range and returns one segment for reels, or sixty-second pieces otherwise.
 */
namespace CaltaTor.Core;

public readonly record struct PublicationRect(
    double X,
    double Y,
    double Width,
    double Height
)
{
    public double Right => X + Width;
    public double Bottom => Y + Height;

    /// <summary>
    /// Bounds are inclusive and widened by epsilon, so a point on an edge still counts as inside
    /// after rounding.
    /// </summary>
    public bool Contains(PublicationPoint p, double epsilon = 1e-8) =>
        p.X >= X - epsilon
        && p.Y >= Y - epsilon
        && p.X <= Right + epsilon
        && p.Y <= Bottom + epsilon;
}

public readonly record struct PublicationAffine(
    double M11,
    double M12,
    double M21,
    double M22,
    double OffsetX,
    double OffsetY
)
{
    /// <summary>
    /// Row-vector convention: M11 and M12 are the image of the x axis, M21 and M22 the image of the
    /// y axis, and the offsets are added last.
    /// </summary>
    public PublicationPoint Transform(PublicationPoint point) =>
        new(point.X * M11 + point.Y * M21 + OffsetX, point.X * M12 + point.Y * M22 + OffsetY);

    public PublicationAffine Inverse()
    {
        double determinant = M11 * M22 - M12 * M21;
        // Rejects any non-finite entry and any near-singular matrix, with determinant magnitude at
        // or below 1e-15, before dividing.
        PublicationEditorModel.Require(
            new[] { M11, M12, M21, M22, OffsetX, OffsetY, determinant }.All(double.IsFinite)
                && Math.Abs(determinant) > 1e-15
        );
        // The 2x2 part is the adjugate over the determinant, and the new offsets carry the old
        // offset back to the origin, so Inverse().Transform(Transform(p)) returns p up to
        // rounding.
        double a = M22 / determinant;
        double b = -M12 / determinant;
        double c = -M21 / determinant;
        double d = M11 / determinant;
        return new(
            a,
            b,
            c,
            d,
            -OffsetX * a - OffsetY * c,
            -OffsetX * b - OffsetY * d
        );
    }
}

public sealed record PublicationEditorTransform(
    PublicationAffine Matrix,
    PublicationAffine Inverse,
    PublicationRect Viewport,
    PublicationRect ContentBounds
);

public readonly record struct PublicationVideoSegment(double Start, double End)
{
    public double Duration => End - Start;
}

public static class PublicationEditorGeometry
{
    public static PublicationEditorTransform Create(
        PublicationEditorAsset asset,
        PublicationCrop crop,
        double outputWidth = 1080,
        double outputHeight = 1920
    )
    {
        PublicationEditorModel.ValidateAsset(asset);
        PublicationEditorModel.ValidateCrop(crop);
        Canvas(outputWidth, outputHeight);
        // Odd quarter turns swap the asset's axes, so fitting and panning use the rotated width
        // and height; for 1920x1080 with one turn, rotatedWidth is 1080 and rotatedHeight is 1920.
        int rotatedWidth = crop.QuarterTurns % 2 == 0 ? asset.Width : asset.Height;
        int rotatedHeight = crop.QuarterTurns % 2 == 0 ? asset.Height : asset.Width;
        // Without an explicit aspect, the viewport keeps the rotated asset's own ratio.
        double aspect = crop.Aspect ?? (double)rotatedWidth / rotatedHeight;
        // The viewport is the largest centered rectangle of that aspect inside the canvas; on
        // 1080x1920 with aspect 16/9 it is 1080 by 607.5 at y 656.25.
        double viewportWidth = Math.Min(outputWidth, outputHeight * aspect);
        double viewportHeight = viewportWidth / aspect;
        PublicationRect viewport =
            new(
                (outputWidth - viewportWidth) / 2,
                (outputHeight - viewportHeight) / 2,
                viewportWidth,
                viewportHeight
            );
        // Fill covers the viewport and may overflow it, while any other fit keeps the whole asset
        // inside; zoom then multiplies either scale.
        double scale =
            (
                crop.Fit == PublicationFit.Fill
                    ? Math.Max(viewportWidth / rotatedWidth, viewportHeight / rotatedHeight)
                    : Math.Min(viewportWidth / rotatedWidth, viewportHeight / rotatedHeight)
            ) * crop.Zoom;
        // Mirror negates the terms fed by source x, flipping the asset in its own frame before it
        // is rotated.
        double flip = crop.Mirror ? -1 : 1;
        (double xx, double yx) = crop.QuarterTurns switch
        {
            0 => (1.0, 0.0),
            1 => (0.0, 1.0),
            2 => (-1.0, 0.0),
            _ => (0.0, -1.0)
        };
        // With y pointing down, each quarter turn rotates clockwise on screen, so one turn sends
        // source x to +y; values other than 0, 1 and 2 take the three-turn case.
        double m11 = xx * flip * scale;
        double m12 = yx * flip * scale;
        double m21 = -yx * scale;
        double m22 = xx * scale;
        // Pan moves the asset's center by up to half its overflow past the viewport, and not at
        // all when it fits. A 1920x1080 asset filled into a 1080x1920 viewport has scale 1.777,
        // width 3413.3 and half-overflow 1166.7, so PanX 1 puts the center at 1706.7 and the
        // asset's left edge on the viewport's left edge.
        double centerX =
            outputWidth / 2 + crop.PanX * Math.Max(0, (rotatedWidth * scale - viewportWidth) / 2);
        double centerY =
            outputHeight / 2 + crop.PanY * Math.Max(0, (rotatedHeight * scale - viewportHeight) / 2);
        // These offsets place the asset's center pixel (Width/2, Height/2) exactly at (centerX,
        // centerY).
        PublicationAffine matrix =
            new(
                m11,
                m12,
                m21,
                m22,
                centerX - asset.Width * m11 / 2 - asset.Height * m21 / 2,
                centerY - asset.Width * m12 / 2 - asset.Height * m22 / 2
            );
        // ContentBounds is the axis-aligned box around the four transformed corners, which for
        // quarter turns is the rotated asset's own rectangle.
        PublicationPoint[] corners =
        [
            matrix.Transform(new PublicationPoint(0, 0)),
            matrix.Transform(new PublicationPoint(asset.Width, 0)),
            matrix.Transform(new PublicationPoint(0, asset.Height)),
            matrix.Transform(new PublicationPoint(asset.Width, asset.Height))
        ];
        double minX = corners.Min(p => p.X);
        double minY = corners.Min(p => p.Y);
        PublicationRect content =
            new(
                minX,
                minY,
                corners.Max(p => p.X) - minX,
                corners.Max(p => p.Y) - minY
            );
        // Inverse fails through Require if the built matrix is singular or non-finite.
        return new(matrix, matrix.Inverse(), viewport, content);
    }

    /// <summary>
    /// Both canvas sides must pass Number with bounds 1 and 8192; each method that takes a canvas
    /// size runs this check directly or through another method.
    /// </summary>
    private static void Canvas(double width, double height) =>
        PublicationEditorModel.Require(
            PublicationEditorModel.Number(width, 1, 8192)
                && PublicationEditorModel.Number(height, 1, 8192)
        );

    public static PublicationAffine ElementTransform(
        PublicationOverlay element,
        double outputWidth = 1080,
        double outputHeight = 1920
    )
    {
        Canvas(outputWidth, outputHeight);
        PublicationEditorModel.Require(
            element is not null
                && PublicationEditorModel.Number(element.X, 0, 1)
                && PublicationEditorModel.Number(element.Y, 0, 1)
                && PublicationEditorModel.Number(element.Scale, 0.25, 3)
                && PublicationEditorModel.Number(element.Angle, -Math.PI, Math.PI)
        );
        // Scale and angle act about the element's anchor (x, y), which stays fixed because the
        // offset is the anchor minus its rotated, scaled image. At X=Y=0.5 on 1080x1920 with angle
        // 0 and scale 2, the anchor (540,960) stays put and (0,0) maps to (-540,-960).
        double x = element.X * outputWidth;
        double y = element.Y * outputHeight;
        double c = Math.Cos(element.Angle) * element.Scale;
        double s = Math.Sin(element.Angle) * element.Scale;
        return new(c, s, -s, c, x - x * c + y * s, y - x * s - y * c);
    }

    public static PublicationPoint OverlayPoint(
        PublicationOverlay element,
        PublicationPoint normalizedPoint,
        double outputWidth = 1080,
        double outputHeight = 1920
    )
    {
        // The point is normalized to the canvas, not to the element, and is scaled to pixels
        // before the element's transform is applied.
        PublicationEditorModel.Require(
            PublicationEditorModel.Number(normalizedPoint.X, 0, 1)
                && PublicationEditorModel.Number(normalizedPoint.Y, 0, 1)
        );
        return ElementTransform(element, outputWidth, outputHeight)
            .Transform(
                new PublicationPoint(
                    normalizedPoint.X * outputWidth,
                    normalizedPoint.Y * outputHeight
                )
            );
    }

    public static double ElementSize(
        PublicationOverlay element,
        double outputWidth = 1080,
        double outputHeight = 1920
    )
    {
        Canvas(outputWidth, outputHeight);
        PublicationEditorModel.Require(
            element is not null
                && PublicationEditorModel.Number(element.Size, 0.002, 0.25)
                && PublicationEditorModel.Number(element.Scale, 0.25, 3)
        );
        // Size is a fraction of the canvas's shorter side, so Size 0.05 with Scale 1 on 1080x1920
        // gives 54 pixels.
        return element.Size * Math.Min(outputWidth, outputHeight) * element.Scale;
    }

    public static System.Collections.Immutable.ImmutableArray<PublicationVideoSegment> Segments(
        PublicationEditorItem item,
        PublicationEditorAsset asset,
        PublicationDestination destination
    )
    {
        PublicationEditorModel.ValidateAsset(asset);
        // The item must reference this asset, the asset must be a video, and the item must carry
        // trim data.
        PublicationEditorModel.Require(
            item is not null
                && item.AssetId == asset.Id
                && asset.Kind == PublicationAssetKind.Video
                && Enum.IsDefined(destination)
                && item.Video is not null
        );
        double start = item.Video!.Start;
        double end = item.Video.End;
        // The trim must be a non-empty, finite, non-negative range that ends within the asset's
        // duration.
        PublicationEditorModel.Require(
            double.IsFinite(start)
                && double.IsFinite(end)
                && start >= 0
                && end > start
                && end <= asset.DurationSeconds
        );
        if (destination == PublicationDestination.Reel)
        {
            // Reels take the trim whole, but only when both the asset and the trim are at most 180
            // seconds.
            PublicationEditorModel.Require(
                asset.DurationSeconds <= 180
                    && end - start <= 180
            );
            // Wraps the one-element array as an ImmutableArray without copying it.
            return System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(
                new PublicationVideoSegment[] { new(start, end) }
            );
        }
        // Other destinations get consecutive sixty-second pieces, with only the last one shorter:
        // a trim of 0 to 150 yields 0–60, 60–120 and 120–150.
        var segments = System.Collections.Immutable.ImmutableArray.CreateBuilder<PublicationVideoSegment>();
        const double segmentDuration = 60;
        double next;
        for (double current = start; current < end; current = next)
        {
            next = Math.Min(end, current + segmentDuration);
            double remainder = end - next;
            // A leftover of at most 1e-9 seconds is merged into the current piece instead of
            // becoming a sliver, and the check below allows that overshoot past sixty seconds.
            if (remainder > 0 && remainder <= 1e-09)
                next = end;
            PublicationEditorModel.Require(
                next > current
                    && next - current <= segmentDuration + 1e-09
            );
            segments.Add(new PublicationVideoSegment(current, next));
        }
        return segments.ToImmutable();
    }
}
