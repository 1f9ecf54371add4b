/*
 * Defines the fixed-value state and category enums for live media, media playback, publication
 * editing and one-time voice playback. Of these, only VoiceOnceState is used by the session code
 * in VoiceOnce.cs.
 */
namespace CaltaTor.Core;

public enum LiveMediaFailure
{
    Permission = 0,
    DeviceMissing = 1,
    DeviceBusy = 2,
    Codec = 3,
    Runtime = 4,
    Connection = 5,
    LeaseExpired = 6,
    Timeout = 7,
}

public enum LivePhase
{
    Connecting = 0,
    Reconnecting = 1,
    Connected = 2,
    Finishing = 3,
    Failed = 4,
    Ended = 5,
    Closed = 6,
}

public enum MediaPlaybackFailureKind
{
    Network = 0,
    Timeout = 1,
    Authentication = 2,
    AccessDenied = 3,
    NotFound = 4,
    Unavailable = 5,
    InvalidRange = 6,
    InvalidMedia = 7,
    TooLarge = 8,
    Playback = 9,
    RuntimeUnavailable = 10,
    PlayerStopped = 11,
}

public enum MediaPlaybackPhase
{
    Input = 0,
    Session = 1,
    Headers = 2,
    Body = 3,
    Browser = 4,
    Player = 5,
}

public enum PublicationAssetKind
{
    Image = 0,
    Video = 1,
}

public enum PublicationDestination
{
    Story = 0,
    Reel = 1,
}

public enum PublicationEditorFilter
{
    Original = 0,
    Warm = 1,
    Cool = 2,
    Mono = 3,
    Film = 4,
    Vivid = 5,
}

public enum PublicationElementKind
{
    Text = 0,
    Emoji = 1,
    Photo = 2,
    Stroke = 3,
    Marker = 4,
    Arrow = 5,
    Pixelate = 6,
}

public enum PublicationFit
{
    Fit = 0,
    Fill = 1,
}

/// <summary>
/// Session lifecycle: New, Preparing, Prepared, Ready, Starting, Opened. A failed prepare falls
/// back to New, and an unconfirmed start falls back to Ready. Closed is final and can be reached
/// from any state through Retire.
/// </summary>
public enum VoiceOnceState
{
    New = 0,
    Preparing = 1,
    Prepared = 2,
    Ready = 3,
    Starting = 4,
    Opened = 5,
    Closed = 6,
}
