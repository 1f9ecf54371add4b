/*
 * Holds a publication video's dimensions, duration, audio presence and codec.
 */
using System.Text.Json;
using CaltaTor.Core;

namespace CaltaTor.Windows.Platform;

public sealed record PublicationMediaInfo(
    int Width, int Height, double Duration, bool HasAudio, string VideoCodec);
