namespace CaltaTor.Core;

/// <summary>
/// A failure whose message can be shown to the user as it is.
/// </summary>
public class ClientException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// A non-2xx reply of the backend; Code is the "code" field of the reply body when it has one.
/// </summary>
public class ApiException(int status, string? code, string message) : ClientException(message)
{
    public int Status { get; } = status;
    public string? Code { get; } = code;
}

public sealed class LiveMediaException(LiveMediaFailure reason) : Exception("Медиасоединение эфира прервалось: " + reason)
{
    public LiveMediaFailure Reason { get; } = reason;

    /// <summary>
    /// Maps an error name reported by the media runtime to its reason; an unknown name is a
    /// connection failure.
    /// </summary>
    public static LiveMediaFailure ClassifyRuntimeCode(string code) => code switch
    {
        "NotAllowedError" or "SecurityError" or "PermissionDenied" => LiveMediaFailure.Permission,
        "NotFoundError" or "OverconstrainedError" or "DeviceMissing" => LiveMediaFailure.DeviceMissing,
        "NotReadableError" or "AbortError" or "DeviceBusy" => LiveMediaFailure.DeviceBusy,
        "NotSupportedError" or "CodecUnsupported" => LiveMediaFailure.Codec,
        "RuntimeMissing" or "RuntimeUnavailable" => LiveMediaFailure.Runtime,
        "LeaseExpired" => LiveMediaFailure.LeaseExpired,
        "IceTimeout" or "TimeoutError" => LiveMediaFailure.Timeout,
        _ => LiveMediaFailure.Connection,
    };
}
