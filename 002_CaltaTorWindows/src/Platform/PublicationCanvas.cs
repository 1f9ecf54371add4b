/*
 * Renders publication frames with WPF drawing. Render checks the recipe, then draws the item's
 * asset through its geometry transform and colour filter onto a black canvas. It then adds each
 * overlay element in its own pass, so a pixelate element can sample everything already drawn below
 * it. Overlay draws one element alone on a transparent layer, and PixelateMask draws one element
 * as a grey mask. Png and Jpeg encode any result. Every bitmap these methods return comes from
 * Draw, which enforces the canvas size limits and freezes the bitmap.
 */
using System.Globalization;
using System.IO;
using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;

public sealed record PublicationEditorSource(PublicationEditorAsset Asset, string Extension, byte[] Bytes);

public static class PublicationCanvas
{
    /// <summary>Size of every published frame.</summary>
    public const int Width = 1080, Height = 1920;
    private static System.Windows.Rect Rect(PublicationRect value) => new(value.X, value.Y, value.Width, value.Height);
    /// <summary>
    /// The arguments follow the WPF Matrix constructor order: M11, M12, M21, M22, then OffsetX and
    /// OffsetY.
    /// </summary>
    private static System.Windows.Media.Matrix Matrix(PublicationAffine value) => new(value.M11, value.M12, value.M21, value.M22, value.OffsetX, value.OffsetY);

    /// <summary>
    /// Single throws if the recipe holds no asset with the item's AssetId, or more than one. The
    /// source delegate maps an asset id to its decoded bitmap.
    /// </summary>
    public static System.Windows.Media.Imaging.BitmapSource Render(PublicationEditorRecipe recipe, PublicationEditorItem item, Func<string, System.Windows.Media.Imaging.BitmapSource> source, int width = Width, int height = Height)
    {
        PublicationEditorModel.Validate(recipe, recipe.Owner, null);
        var asset = recipe.Assets.Single(a => a.Id == item.AssetId);
        var transform = PublicationEditorGeometry.Create(asset, item.Crop, width, height);
        var result = Draw(width, height, dc =>
        {
            dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new(0, 0, width, height));
            // The clip is pushed before the transform, so the viewport is given in canvas pixels
            // while the image below is given in asset pixels. The two Pops undo both, in reverse
            // order.
            dc.PushClip(new System.Windows.Media.RectangleGeometry(Rect(transform.Viewport)));
            dc.PushTransform(new System.Windows.Media.MatrixTransform(Matrix(transform.Matrix)));
            // The image is drawn at the asset's own size, and the matrix alone maps it onto the
            // canvas.
            dc.DrawImage(PublicationColors.Apply(source(asset.Id), item.Filter), new(0, 0, asset.Width, asset.Height));
            dc.Pop();
            dc.Pop();
        });
        // Each element re-renders the previous bitmap into a new one instead of sharing a single
        // drawing context. Pixelate needs the finished pixels under it as a bitmap.
        foreach (var element in item.Elements)
        {
            var previous = result;
            result = Draw(width, height, dc =>
            {
                dc.DrawImage(previous, new(0, 0, width, height));
                if (element.Kind == PublicationElementKind.Pixelate)
                {
                    // The frame is shrunk to the grid size and then blown back up. At 1080x1920
                    // each block is 36 pixels wide, from 30 columns and 53 rows.
                    var (cols, rows) = PixelGrid(width, height);
                    var small = Draw(cols, rows, sd => sd.DrawImage(previous, new(0, 0, cols, rows)));
                    dc.PushClip(MaskGeometry(element, width, height));
                    dc.PushOpacity(element.Opacity);
                    var group = new System.Windows.Media.DrawingGroup();
                    using (var gc = group.Open()) gc.DrawImage(small, new(0, 0, width, height));
                    // Nearest-neighbour scaling keeps the enlarged grid as hard square blocks.
                    // Smoothing would blur them together again.
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(group, System.Windows.Media.BitmapScalingMode.NearestNeighbor);
                    dc.DrawDrawing(group);
                    dc.Pop();
                    dc.Pop();
                    // Pixelate elements stop here because DrawElement throws for them. It has no
                    // frame beneath to sample.
                    return;
                }
                DrawElement(dc, element, recipe, source, width, height);
            });
        }
        return result;
    }

    public static System.Windows.Media.Imaging.BitmapSource Overlay(PublicationEditorRecipe recipe, PublicationOverlay element, Func<string, System.Windows.Media.Imaging.BitmapSource> source, int width = Width, int height = Height)
    {
        return Draw(width, height, dc => DrawElement(dc, element, recipe, source, width, height));
    }

    public static System.Windows.Media.Imaging.BitmapSource PixelateMask(PublicationOverlay element, int width = Width, int height = Height)
    {
        // The mask brightness follows opacity. An opacity of 1 gives 255, and 0.25 gives 63.75,
        // which rounds to 64. The area outside the element stays black (0).
        var value = (byte)Math.Round(255 * element.Opacity);
        return Draw(width, height, dc =>
        {
            dc.DrawRectangle(System.Windows.Media.Brushes.Black, null, new(0, 0, width, height));
            dc.DrawGeometry(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(value, value, value)), null, MaskGeometry(element, width, height));
        });
    }

    public static byte[] Png(System.Windows.Media.Imaging.BitmapSource source)
    {
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public static byte[] Jpeg(System.Windows.Media.Imaging.BitmapSource source)
    {
        // This is the JPEG quality level on the encoder's 1 to 100 scale.
        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = 92 };
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// The grid always has 30 columns, and the row count keeps the canvas aspect ratio. For
    /// example, 30 × 1920 / 1080 = 53.33 gives 53 rows. Math.Max keeps at least one row on very
    /// wide canvases.
    /// </summary>
    public static (int Cols, int Rows) PixelGrid(int width = Width, int height = Height) => (30, Math.Max(1, (int)Math.Round(30.0 * height / width)));

    private static System.Windows.Media.Imaging.BitmapSource Draw(int width, int height, Action<System.Windows.Media.DrawingContext> draw)
    {
        // Sizes outside 1..2160 by 1..3840 throw a ClientException before any WPF objects are
        // created. This also covers the small pixelate bitmap.
        if (width is < 1 or > 2160 || height is < 1 or > 3840) throw new ClientException("Недопустимый размер холста.");
        var visual = new System.Windows.Media.DrawingVisual();
        // The drawing context must be closed by the using block before rendering. Only then is the
        // visual's content committed.
        using (var dc = visual.RenderOpen()) draw(dc);
        var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // Freezing makes the bitmap immutable. It can then be reused as the input to the next
        // element pass.
        bitmap.Freeze();
        return bitmap;
    }

    private static System.Windows.Media.Geometry Path(PublicationOverlay element, int width, int height)
    {
        // Element points are mapped to canvas pixels by OverlayPoint. An element with no points
        // throws at raw[0].
        var raw = element.Points.Select(p => PublicationEditorGeometry.OverlayPoint(element, p, width, height)).ToArray();
        var geometry = new System.Windows.Media.StreamGeometry();
        using (var context = geometry.Open())
        {
            // The figure is open and unfilled, so the geometry is only a polyline and is shaped by
            // the pen that strokes it.
            context.BeginFigure(new(raw[0].X, raw[0].Y), false, false);
            foreach (var point in raw.Skip(1)) context.LineTo(new(point.X, point.Y), true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private static System.Windows.Media.Geometry MaskGeometry(PublicationOverlay element, int width, int height)
    {
        var size = PublicationEditorGeometry.ElementSize(element, width, height);
        var points = element.Points;
        // Nonzero fill lets the widened stroke and the endpoint circles merge into one covered
        // area where they overlap.
        var result = new System.Windows.Media.GeometryGroup { FillRule = System.Windows.Media.FillRule.Nonzero };
        var pen = new System.Windows.Media.Pen(System.Windows.Media.Brushes.White, size)
        {
            StartLineCap = System.Windows.Media.PenLineCap.Round,
            EndLineCap = System.Windows.Media.PenLineCap.Round,
            LineJoin = System.Windows.Media.PenLineJoin.Round
        };
        // Widening turns the stroke outline into a fillable area as wide as the element's line
        // size.
        result.Children.Add(Path(element, width, height).GetWidenedPathGeometry(pen));
        // Circles of the pen's diameter are added at both ends. Distinct drops the second circle
        // when the first and last points compare equal.
        foreach (var endpoint in new[] { points[0], points[^1] }.Distinct())
        {
            var raw = PublicationEditorGeometry.OverlayPoint(element, endpoint, width, height);
            result.Children.Add(new System.Windows.Media.EllipseGeometry(new(raw.X, raw.Y), size / 2, size / 2));
        }
        result.Freeze();
        return result;
    }

    private static void DrawElement(System.Windows.Media.DrawingContext dc, PublicationOverlay element, PublicationEditorRecipe recipe, Func<string, System.Windows.Media.Imaging.BitmapSource> source, int width, int height)
    {
        if (element.Kind == PublicationElementKind.Pixelate) throw new ClientException("Пикселизация требует кадр под слоем.");
        // The colour string goes through WPF's ColorConverter, so an unparsable value throws here.
        var brush = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(element.Color));
        var size = PublicationEditorGeometry.ElementSize(element, width, height);
        // Marker strokes are drawn at 38% of the element's opacity; 0.8 becomes 0.304.
        dc.PushOpacity(element.Opacity * (element.Kind == PublicationElementKind.Marker ? .38 : 1));
        if (element.Kind is PublicationElementKind.Stroke or PublicationElementKind.Arrow or PublicationElementKind.Marker)
        {
            var pen = new System.Windows.Media.Pen(brush, size) { StartLineCap = System.Windows.Media.PenLineCap.Round, EndLineCap = System.Windows.Media.PenLineCap.Round, LineJoin = System.Windows.Media.PenLineJoin.Round };
            dc.DrawGeometry(null, pen, Path(element, width, height));
            var p = PublicationEditorGeometry.OverlayPoint(element, element.Points[0], width, height);
            // A filled dot of the line width is drawn at the first point in addition to the round
            // start cap.
            dc.DrawEllipse(brush, null, new(p.X, p.Y), size / 2, size / 2);
            if (element.Kind == PublicationElementKind.Arrow)
            {
                var end = PublicationEditorGeometry.OverlayPoint(element, element.Points[^1], width, height);
                // The head direction comes from the last segment, so arrows need at least two
                // points.
                var before = PublicationEditorGeometry.OverlayPoint(element, element.Points[^2], width, height);
                var angle = Math.Atan2(end.Y - before.Y, end.X - before.X);
                // The head is 3.2 times the line width, but never under 12 pixels. A size of 5
                // gives 16, and a size of 2 gives 12.
                var head = Math.Max(size * 3.2, 12);
                // Each wing turns ±0.55 radians from the last segment's direction and is drawn
                // back from the tip.
                foreach (var wing in new[] { -.55, .55 })
                    dc.DrawLine(pen, new(end.X, end.Y), new(end.X - head * Math.Cos(angle + wing), end.Y - head * Math.Sin(angle + wing)));
            }
        }
        else
        {
            dc.PushTransform(new System.Windows.Media.MatrixTransform(Matrix(PublicationEditorGeometry.ElementTransform(element, width, height))));
            // X and Y are fractions of the canvas. The size scales with the shorter side, so 0.05
            // at 1080x1920 gives 54.
            var point = new System.Windows.Point(element.X * width, element.Y * height);
            var fontSize = element.Size * Math.Min(width, height);
            if (element.Kind == PublicationElementKind.Photo)
            {
                var asset = recipe.Assets.Single(a => a.Id == element.AssetId);
                // A photo sticker is four times the font size wide and keeps the asset's aspect
                // ratio. It is centred on the point.
                var stickerWidth = fontSize * 4;
                var stickerHeight = stickerWidth * asset.Height / asset.Width;
                dc.DrawImage(source(asset.Id), new(point.X - stickerWidth / 2, point.Y - stickerHeight / 2, stickerWidth, stickerHeight));
            }
            else
            {
                var face = element.Kind == PublicationElementKind.Emoji ? "Segoe UI Emoji" : "Segoe UI Semibold";
                // Text wraps at 90% of the canvas width and is centred. The box is then offset so
                // its middle sits on the point.
                var text = new System.Windows.Media.FormattedText(element.Text, CultureInfo.GetCultureInfo("ru-RU"), System.Windows.FlowDirection.LeftToRight, new System.Windows.Media.Typeface(face), fontSize, brush, 1) { MaxTextWidth = width * .9, TextAlignment = System.Windows.TextAlignment.Center };
                dc.DrawText(text, new(point.X - text.MaxTextWidth / 2, point.Y - text.Height / 2));
            }
            dc.Pop();
        }
        // This Pop removes the opacity pushed for every element kind. The transform was popped
        // separately inside the else branch.
        dc.Pop();
    }
}
