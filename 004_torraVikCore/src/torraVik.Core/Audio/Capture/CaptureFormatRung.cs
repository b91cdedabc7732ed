namespace torraVik.Core.Audio.Capture;

/// <summary>Ступень лестницы форматов захвата, по порядку попыток.</summary>
public enum CaptureFormatRung
{
    /// <summary>Запрос float32 16 кГц моно.</summary>
    Float32Canonical,

    /// <summary>Запрос PCM16 16 кГц моно.</summary>
    Pcm16Canonical,

    /// <summary>Формат микшера устройства без запроса: конвейер сам сводит каналы и ресемплирует.</summary>
    DeviceSilent,
}
