/*
 * Builds 3×3 RGB colour matrices for the editor filter presets, each moved toward identity by the
 * filter's intensity. It then uses them either as a colorchannelmixer filter string or to recolour
 * a WPF bitmap pixel by pixel. Both paths share Matrix, so video and still output use the same
 * coefficients.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CaltaTor.Core;
// Applies the exact publication preset matrices and releases decoded RGBA buffers.
namespace CaltaTor.Windows.Platform;
/// <summary>Kernel-owned sender-local publication colour presets.</summary>
public static class PublicationColors
{
    private static readonly double[] Identity = [1, 0, 0, 0, 1, 0, 0, 0, 1];
    /// <summary>
    /// Row-major: row k gives output channel k (r, g, b) from input r, g, b. Each entry is identity
    /// + (preset − identity) × intensity; for example, Warm at 0.5 gives red 1 + 0.08 × 0.5 = 1.04.
    /// </summary>
    public static double[] Matrix(PublicationFilter filter) => (filter.Kind switch
    {
        PublicationEditorFilter.Warm => [1.08, 0, 0, 0, 1, 0, 0, 0, .90],
        PublicationEditorFilter.Cool => [.92, 0, 0, 0, 1, 0, 0, 0, 1.08],
        PublicationEditorFilter.Mono => [.2126, .7152, .0722, .2126, .7152, .0722, .2126, .7152, .0722],
        PublicationEditorFilter.Film => [.85, .06, .01, .02, .89, .01, .02, .07, .83],
        PublicationEditorFilter.Vivid => [1.23622, -.21456, -.02166, -.06378, 1.08544, -.02166, -.06378, -.21456, 1.27834],
        _ => Identity
    }).Select((v, i) => Identity[i] + (v - Identity[i]) * filter.Intensity).ToArray();
    public static string VideoFilter(PublicationFilter filter)
    {
        var m = Matrix(filter); string[] names = ["rr", "rg", "rb", "gr", "gg", "gb", "br", "bg", "bb"];
        // Invariant culture keeps the dot as the decimal separator; trailing zeros drop, so 1.04
        // prints as "1.04".
        return "colorchannelmixer=" + string.Join(":", names.Select((name, i) => name + "=" + m[i].ToString("0.########", System.Globalization.CultureInfo.InvariantCulture)));
    }
    public static BitmapSource Apply(BitmapSource image, PublicationFilter filter)
    {
        // Results are clamped, so 255 × 1.08 = 275.4 becomes 255.
        static byte Byte(double value) => (byte)Math.Clamp((int)Math.Round(value), 0, 255);
        // No new bitmap is built here; the caller gets the same instance back.
        if (filter.Kind == PublicationEditorFilter.Original || filter.Intensity == 0) return image;
        // Bgra32 fixes the byte order as B, G, R, A, and alpha is left as it was.
        var converted = new FormatConvertedBitmap(image, PixelFormats.Bgra32, null, 0);
        int stride = checked(converted.PixelWidth * 4);
        byte[] pixels = new byte[checked(stride * converted.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);
        var m = Matrix(filter);
        for (int i = 0; i < pixels.Length; i += 4)
        {
            // All three inputs are read first because each output channel depends on every
            // original channel.
            byte b = pixels[i], g = pixels[i + 1], r = pixels[i + 2];
            pixels[i] = Byte(r * m[6] + g * m[7] + b * m[8]);
            pixels[i + 1] = Byte(r * m[3] + g * m[4] + b * m[5]);
            pixels[i + 2] = Byte(r * m[0] + g * m[1] + b * m[2]);
        }
        var result = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        // Freezing makes the result read-only, so it can be used from other threads.
        result.Freeze();
        Array.Clear(pixels); return result;
    }
}
