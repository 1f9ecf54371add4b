/*
 * Turns live-broadcast states and errors into immutable display records for the UI. Factory
 * methods build one record per phase, and Failure sorts an exception into a failure record. It
 * checks ApiException by HTTP status first, then LiveMediaException by reason, then timeout or
 * cancellation, then network errors, and otherwise falls back to a generic retryable failure. Each
 * failure passes through Failed, while Diagnostic carries a short code kept apart from the
 * user-facing Title and Detail.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;

namespace CaltaTor.Core;

/// <summary>
/// Of the shown factories, Busy is true only in the Connecting result, and only Failed sets
/// CanRetry from its caller.
/// </summary>
public sealed record LivePresentation(LivePhase Phase, string Title, string Detail, bool Busy, bool CanRetry, string Diagnostic) {
    /// <summary>
    /// The retry flag switches the phase, the title and the diagnostic ("connecting" or
    /// "reconnecting") together, and the detail text stays the same.
    /// </summary>
    public static LivePresentation Connecting(bool retry = false) => new(
        retry ? LivePhase.Reconnecting : LivePhase.Connecting,
        retry ? "Восстанавливаем соединение" : "Подключаемся к эфиру",
        "Обычно это занимает несколько секунд",
        true, false, retry ? "reconnecting" : "connecting");

    public static LivePresentation Connected(bool publisher = false) => new(LivePhase.Connected,
        publisher ? "Вы в эфире" : "Прямой эфир", "", false, false, "connected");

    public static LivePresentation Ended() => new(LivePhase.Ended, "Эфир завершён",
        "Ведущий закончил трансляцию", false, false, "ended-confirmed");

    public static LivePresentation Finishing() => new(LivePhase.Finishing, "Завершаем эфир",
        "Ждём подтверждения сервера", false, false, "finish-pending");

    public static LivePresentation Closed() => new(LivePhase.Closed, "Эфир закрыт", "", false, false, "closed");

    /// <summary>
    /// networkAvailable only matters in the timeout and network branches, where false turns the
    /// result into the "network-unavailable" failure.
    /// </summary>
    public static LivePresentation Failure(Exception error, bool networkAvailable = true) {
        if (error is ApiException http) {
            // Arms are tried in order. 504 matches the first arm and becomes a timeout before ">=
            // 500" is reached. A 401 whose Code is "live-gateway" is retryable, but any other 401
            // is not. A 503 gives "http-503" and is retryable, and a 400 falls to the default arm
            // as "http-400".
            return http.Status switch {
                408 or 504 => Timeout("http-" + http.Status),
                401 when http.Code == "live-gateway" => Failed("Доступ к эфиру не подтверждён", "Срок медиаподключения мог истечь. Попробуйте подключиться снова", true, "media-http-401"),
                401 => Failed("Нужно войти снова", "Откройте профиль и войдите в аккаунт", false, "http-401"),
                403 => Failed("Нет доступа к эфиру", "Этот эфир недоступен вашему аккаунту", false, "http-403"),
                404 or 410 => Failed("Эфир недоступен", "Не удалось подтвердить доступность этой трансляции", false, "http-" + http.Status),
                429 => Failed("Сервис занят", "Сервис временно ограничил подключения. Повторите попытку чуть позже", true, "http-429"),
                >= 500 => Failed("Эфир временно недоступен", "Сервис не ответил корректно. Попробуйте ещё раз", true, "http-" + http.Status),
                _ => Failed("Не удалось подключиться", "Параметры подключения не подтверждены. Попробуйте ещё раз", true, "http-" + http.Status),
            };
        }
        // Any reason not listed, including new enum values, ends in the retryable
        // "media-connection" failure.
        if (error is LiveMediaException media) return media.Reason switch {
            LiveMediaFailure.Permission => Failed("Нужен доступ к камере и микрофону", "Разрешите доступ в настройках конфиденциальности Windows, затем откройте эфир снова", false, "device-permission"),
            LiveMediaFailure.DeviceMissing => Failed("Камера или микрофон не найдены", "Подключите устройства и откройте эфир снова", false, "device-missing"),
            LiveMediaFailure.DeviceBusy => Failed("Не удалось включить камеру или микрофон", "Проверьте подключение и использование устройств другими приложениями", true, "device-busy"),
            LiveMediaFailure.Codec => Failed("Формат трансляции недоступен", "Компонент воспроизведения не поддерживает нужный формат", false, "media-codec"),
            LiveMediaFailure.Runtime => Failed("Не удалось открыть плеер", "Для эфиров нужен Microsoft Edge WebView2 Runtime. Проверьте его установку", false, "media-runtime"),
            LiveMediaFailure.LeaseExpired => Failed("Доступ к эфиру не подтверждён", "Проверка подключения прервалась. Попробуйте ещё раз", true, "lease-expired"),
            LiveMediaFailure.Timeout => Timeout("ice-timeout"),
            _ => Failed("Связь с эфиром прервалась", "Не удалось восстановить медиасоединение. Попробуйте ещё раз", true, "media-connection"),
        };
        // OperationCanceledException also covers TaskCanceledException, so a cancelled HTTP call
        // while online is reported as the "deadline" timeout.
        if (error is TimeoutException or OperationCanceledException)
            return networkAvailable ? Timeout("deadline") : Failed("Нет интернета", "Проверьте Wi-Fi или подключение к сети и повторите попытку", true, "network-unavailable");
        if (error is HttpRequestException or IOException)
            return networkAvailable ? Failed("Не удалось подключиться", "Не удалось связаться с эфиром. Проверьте сеть и повторите попытку", true, "network-request") : Failed("Нет интернета", "Проверьте Wi-Fi или подключение к сети и повторите попытку", true, "network-unavailable");
        // This is the fallback for every other exception type and is always retryable.
        return Failed("Не удалось подключиться", "Подключение к эфиру не подтверждено. Попробуйте ещё раз", true, "unconfirmed");
    }

    /// <summary>
    /// All timeouts share one title and detail, and only the diagnostic code tells them apart.
    /// </summary>
    static LivePresentation Timeout(string code) => Failed("Не удалось подключиться", "Эфир не ответил вовремя. Попробуйте ещё раз", true, code);
    public static LivePresentation Suspended() => Failed("Просмотр приостановлен", "Компьютер переходил в спящий режим. Подключитесь снова", true, "suspended");
    /// <summary>
    /// Every failure is built here, so Phase is always Failed and Busy is always false.
    /// </summary>
    static LivePresentation Failed(string title, string detail, bool retry, string diagnostic) => new(LivePhase.Failed, title, detail, false, retry, diagnostic);
}
