using torraVik.Core.Audio.Capture;

namespace torraVik.Windows.Audio;

/// <summary>Одна попытка захвата живой сессии. Создаётся открытой — активируется только после проверки живучести.</summary>
internal interface ICaptureAttempt : IAsyncDisposable
{
    /// <summary>
    /// The default members below report no echo cancellation and no reference endpoint. Only an
    /// attempt that overrides them signals active AEC.
    /// </summary>
    string DeviceId { get; }

    /// <summary>Эхоподавление реально вступило в силу: клиент заработал в voice-процессном режиме (<c>HardwareAecActive</c>) или
    /// шумодав WebRTC поднялся обработчиком канала захвата. Свойство попытки, а не сессии: фоллбэк при рестарте
    /// на устройстве без APO-эффекта сбрасывает флаги. По умолчанию попытка первого поколения — без эхоподавления.</summary>
    bool EchoCancellationActive => false;

    /// <summary>Фактический endpoint вывода, служащий опорой для AEC. Для первого поколения,
    /// последующих попыток и non-Windows fake опора не строилась.</summary>
    string? EchoCancellationReferenceId => null;

    /// <summary>Непрерывный счётчик пакетов жизни клиента: детектор «тихого» обрыва — поток кадров мог
    /// завершиться без исключения, а фоновый watchdog сверяет счётчик на живой сессии.</summary>
    CapturePacketCounters Counters { get; }

    /// <summary>Запуск распознавания после признака живучести — свежий интервал до первого VAD-сегмента.</summary>
    void Activate();
}

/// <summary>Запрос одной попытки открытия канала: выбор эндпоинта и обработчики исходов, вызываемые из рабочего потока.</summary>
internal sealed record OpenRequest(
    DeviceSelector Selector,
    Action<Exception> OnUnexpectedStop,
    Action<Exception> OnSilenceRendererFailed);
