/*
 * Plain settings object for publication playback, starting unmuted at volume 0.7.
 */
namespace CaltaTor.Windows;

public sealed class PublicationPlaybackPreferences
{
    public bool Muted { get; set; }
    public double Volume { get; set; } = .7;
}
