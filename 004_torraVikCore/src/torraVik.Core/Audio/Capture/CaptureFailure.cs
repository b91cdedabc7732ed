namespace torraVik.Core.Audio.Capture;

/// <summary>
/// Разбор сбоев захвата по типу исключения и HRESULT WASAPI: вид сбоя для решений о повторе и
/// читаемое описание для статуса и журнала.
/// </summary>
public static class CaptureFailure
{
    // audioclient.h / winerror.h
    private const int DeviceInvalidated = unchecked((int)0x88890004); // AUDCLNT_E_DEVICE_INVALIDATED
    private const int UnsupportedFormat = unchecked((int)0x88890008); // AUDCLNT_E_UNSUPPORTED_FORMAT
    private const int DeviceInUse = unchecked((int)0x8889000A); // AUDCLNT_E_DEVICE_IN_USE
    private const int AccessDenied = unchecked((int)0x80070005); // E_ACCESSDENIED
    private const int InvalidArgument = unchecked((int)0x80070057); // E_INVALIDARG: неверное опорное устройство AEC
    private const int NotFound = unchecked((int)0x80070490); // HRESULT_FROM_WIN32(ERROR_NOT_FOUND)
    private const int DeviceNotConnected = unchecked((int)0x8007048F); // HRESULT_FROM_WIN32(ERROR_DEVICE_NOT_CONNECTED)
    private const int FacilityUrt = 0x13;

    /// <summary>Вид сбоя; обёртка из одного исключения разбирается по внутреннему.</summary>
    public static CaptureFailureKind Classify(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        if (exception is AggregateException { InnerExceptions.Count: 1 } aggregate)
        {
            return Classify(aggregate.InnerExceptions[0]);
        }

        switch (exception)
        {
            case OperationCanceledException:
                return CaptureFailureKind.Cancelled;
            case UnauthorizedAccessException:
                return CaptureFailureKind.AccessDenied;
            case NotSupportedException:
                // NAudio: конечная точка не даёт управлять опорой эхоподавления.
                return CaptureFailureKind.AecRejected;
        }

        return exception.HResult switch
        {
            DeviceInvalidated or NotFound or DeviceNotConnected => CaptureFailureKind.NoDevice,
            UnsupportedFormat => CaptureFailureKind.FormatRejected,
            DeviceInUse => CaptureFailureKind.DeviceInUse,
            AccessDenied => CaptureFailureKind.AccessDenied,
            InvalidArgument => CaptureFailureKind.ReferenceUnavailable,
            _ => CaptureFailureKind.Other,
        };
    }

    /// <summary>Читаемое описание сбоя: вид, сообщение исключения и HRESULT, если он задан.</summary>
    public static string Describe(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        if (exception is AggregateException { InnerExceptions.Count: 1 } aggregate)
        {
            return Describe(aggregate.InnerExceptions[0]);
        }

        var prefix = Classify(exception) switch
        {
            CaptureFailureKind.Cancelled => "операция отменена",
            CaptureFailureKind.NoDevice => "устройство недоступно",
            CaptureFailureKind.DeviceInUse => "устройство занято другим приложением",
            CaptureFailureKind.AccessDenied => "доступ к устройству запрещён",
            CaptureFailureKind.FormatRejected => "формат не поддерживается устройством",
            CaptureFailureKind.ReferenceUnavailable => "опорное устройство вывода недоступно",
            CaptureFailureKind.AecRejected => "эхоподавление не поддерживается",
            _ => exception.GetType().Name,
        };
        var message = exception.Message.Trim();
        // Код показывается для сбоев COM/WASAPI; коды самой .NET (FACILITY_URT) ничего не добавляют.
        var code = exception.HResult < 0 && ((exception.HResult >> 16) & 0x1FFF) != FacilityUrt
            ? $" (0x{exception.HResult:X8})"
            : string.Empty;
        return message.Length == 0 ? prefix + code : $"{prefix}: {message}{code}";
    }
}
