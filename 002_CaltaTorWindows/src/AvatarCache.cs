using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CaltaTor.Core;

namespace CaltaTor.Windows;

/// <summary>
/// Profile pictures from the backend's storage, decoded once per account and address. Until a
/// picture arrives, or when it cannot be read, the target keeps what it shows (the initials).
/// </summary>
public sealed class AvatarCache(BackendClient api)
{
    private readonly Dictionary<string, Task<ImageSource>> loaded = [];
    private readonly ConditionalWeakTable<Border, string> wanted = [];

    public async void Apply(Border target, Lease lease, string? avatarUrl)
    {
        wanted.Remove(target);
        if (api.Media(avatarUrl) is not { } address) return;
        var key = lease.Owner + " " + address;
        wanted.AddOrUpdate(target, key);
        if (!loaded.TryGetValue(key, out var image)) loaded[key] = image = Load(lease, address);
        try
        {
            var source = await image;
            // A later call for the same border (another chat in the header) wins.
            if (!wanted.TryGetValue(target, out var current) || current != key) return;
            target.Background = new ImageBrush(source) { Stretch = Stretch.UniformToFill };
            target.Child = null;
        }
        catch (Exception)
        {
            // A failed picture is forgotten so the next use tries again; the initials stay.
            if (loaded.TryGetValue(key, out var failed) && failed == image) loaded.Remove(key);
        }
    }

    private async Task<ImageSource> Load(Lease lease, Uri address)
    {
        using var response = await api.Stream(lease, address);
        var bytes = await response.Content.ReadAsByteArrayAsync(lease.Token);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 128;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }
}
