/*
 * Classifies failed media playback by kind and phase, built from HTTP statuses, exceptions or
 * browser media error codes, and gives each failure a user-facing message and a retry flag. When
 * several failures arrive for one attempt, Prefer keeps the higher-priority one, so a generic
 * browser error cannot replace a specific host-side cause. MediaPlaybackException carries a
 * failure through exception paths, and FromException returns it unchanged.
 */
namespace CaltaTor.Core;

/// <summary>
/// Redaction-safe reason why media could not be played.
/// </summary>
public sealed record MediaPlaybackFailure(
    MediaPlaybackFailureKind Kind,
    MediaPlaybackPhase Phase,
    int? Status = null)
{
    /// <summary>
    /// Only transient kinds are retryable; authentication, access, missing, size and malformed-data
    /// kinds return false.
    /// </summary>
    public bool Retryable => Kind is MediaPlaybackFailureKind.Network
        or MediaPlaybackFailureKind.Timeout
        or MediaPlaybackFailureKind.Unavailable
        or MediaPlaybackFailureKind.PlayerStopped;

    /// <summary>
    /// Status refines two kinds: AccessDenied with 401 tells the user to reopen the message, and
    /// Unavailable with 429 asks them to wait. Unlisted kinds such as Playback get the generic
    /// text.
    /// </summary>
    public string Message => Kind switch
    {
        MediaPlaybackFailureKind.Authentication => "Сессия завершилась. Войдите снова, чтобы открыть видео.",
        MediaPlaybackFailureKind.AccessDenied when Status == 401 => "Доступ к видео истёк. Откройте сообщение заново, чтобы обновить доступ.",
        MediaPlaybackFailureKind.AccessDenied => "Нет доступа к этому видео.",
        MediaPlaybackFailureKind.NotFound => "Видео удалено или больше недоступно.",
        MediaPlaybackFailureKind.Timeout => "Видео не ответило вовремя. Повторите попытку.",
        MediaPlaybackFailureKind.Network => "Загрузка видео прервалась. Проверьте подключение и повторите попытку.",
        MediaPlaybackFailureKind.Unavailable when Status == 429 => "Слишком много запросов к видео. Попробуйте немного позже.",
        MediaPlaybackFailureKind.Unavailable => "Сервер видео временно недоступен. Повторите попытку.",
        MediaPlaybackFailureKind.InvalidRange => "Сервер вернул неверный фрагмент видео.",
        MediaPlaybackFailureKind.TooLarge => "Видео превышает допустимый размер.",
        MediaPlaybackFailureKind.InvalidMedia => "Сервер вернул некорректные данные видео.",
        MediaPlaybackFailureKind.RuntimeUnavailable => "Для видео требуется Microsoft Edge WebView2 Runtime. Установите его и откройте CaltaTor снова.",
        MediaPlaybackFailureKind.PlayerStopped => "Видеоплеер остановился. Повторите попытку.",
        _ => "Не удалось воспроизвести видео. Попробуйте открыть его снова.",
    };

    /// <summary>
    /// A 401 means Authentication only in the Session phase and AccessDenied in any other. For
    /// example, FromStatus(401) defaults to Headers, so it gives AccessDenied, and its message then
    /// uses the 401 wording. Any unlisted status becomes InvalidMedia.
    /// </summary>
    public static MediaPlaybackFailure FromStatus(
        int status,
        MediaPlaybackPhase phase = MediaPlaybackPhase.Headers) =>
        new(status switch
        {
            401 when phase != MediaPlaybackPhase.Session => MediaPlaybackFailureKind.AccessDenied,
            401 => MediaPlaybackFailureKind.Authentication,
            403 => MediaPlaybackFailureKind.AccessDenied,
            404 => MediaPlaybackFailureKind.NotFound,
            408 => MediaPlaybackFailureKind.Timeout,
            413 => MediaPlaybackFailureKind.TooLarge,
            416 => MediaPlaybackFailureKind.InvalidRange,
            429 or >= 500 and <= 599 => MediaPlaybackFailureKind.Unavailable,
            _ => MediaPlaybackFailureKind.InvalidMedia,
        }, phase, status);

    /// <summary>
    /// Arm order matters. MediaPlaybackException is matched before the IOException arm, so its
    /// carried failure is kept. HttpRequestException with a status code is matched before the bare
    /// HttpRequestException arm, so it is classified by status rather than as Network. Cancellation
    /// yields null, meaning there is nothing to report.
    /// </summary>
    public static MediaPlaybackFailure? FromException(
        Exception error,
        MediaPlaybackPhase phase = MediaPlaybackPhase.Headers) => error switch
    {
        MediaPlaybackException media => media.Failure,
        OperationCanceledException => null,
        ApiException api => FromStatus(api.Status, phase),
        HttpRequestException { StatusCode: { } status } => FromStatus((int)status, phase),
        TimeoutException => new(MediaPlaybackFailureKind.Timeout, phase),
        HttpRequestException or IOException or System.Net.Sockets.SocketException => new(
            MediaPlaybackFailureKind.Network,
            phase),
        ClientException or FormatException or System.Text.Json.JsonException or ArgumentException => new(
            MediaPlaybackFailureKind.InvalidMedia,
            phase),
        _ => new(MediaPlaybackFailureKind.Playback, phase),
    };

    /// <summary>
    /// Codes 0 and 1 yield null, 2 maps to Network, and every other code becomes generic Playback,
    /// all tagged with the Browser phase.
    /// </summary>
    public static MediaPlaybackFailure? FromBrowser(int mediaErrorCode) =>
        mediaErrorCode switch
        {
            0 or 1 => null,
            2 => new(MediaPlaybackFailureKind.Network, MediaPlaybackPhase.Browser),
            _ => new(MediaPlaybackFailureKind.Playback, MediaPlaybackPhase.Browser),
        };

    /// <summary>
    /// Browser-phase failures rank at most 2, below every other phase's minimum of 10, so host-side
    /// diagnoses outrank anything the player reports.
    /// </summary>
    private static int Priority(MediaPlaybackFailure failure) =>
        failure.Phase == MediaPlaybackPhase.Browser
            ? failure.Kind switch
            {
                MediaPlaybackFailureKind.Network => 2,
                _ => 0,
            }
            : failure.Kind switch
            {
                MediaPlaybackFailureKind.Authentication => 100,
                MediaPlaybackFailureKind.RuntimeUnavailable => 95,
                MediaPlaybackFailureKind.AccessDenied or MediaPlaybackFailureKind.NotFound => 90,
                MediaPlaybackFailureKind.InvalidRange or MediaPlaybackFailureKind.InvalidMedia
                    or MediaPlaybackFailureKind.TooLarge => 80,
                MediaPlaybackFailureKind.Network or MediaPlaybackFailureKind.Timeout
                    or MediaPlaybackFailureKind.Unavailable => 70,
                MediaPlaybackFailureKind.PlayerStopped => 60,
                _ => 10,
            };

    /// <summary>
    /// Incoming replaces current only with strictly higher priority, so ties keep the first. For
    /// example, current Timeout (70) and incoming Network (70) keep Timeout, while incoming
    /// Authentication (100) replaces it.
    /// </summary>
    public static MediaPlaybackFailure Prefer(
        MediaPlaybackFailure? current,
        MediaPlaybackFailure? incoming) =>
        current is null || incoming is not null && Priority(incoming) > Priority(current)
            ? incoming ?? current!
            : current;
}

/// <summary>
/// Deriving from IOException lets handlers that catch I/O errors also catch playback failures, with
/// the failure's message as the exception text.
/// </summary>
public class MediaPlaybackException(MediaPlaybackFailure failure, Exception? inner = null)
    : IOException(failure.Message, inner)
{
    public MediaPlaybackFailure Failure { get; } = failure;
}
