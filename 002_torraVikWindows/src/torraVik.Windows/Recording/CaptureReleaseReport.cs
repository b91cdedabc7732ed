using System.Collections.Generic;
using torraVik.Core.Audio;

namespace torraVik.Windows.Recording;

/// <summary>
/// Итог освобождения устройств разговора.
///
/// <c>DisposeFailures</c> — каналы, чьё освобождение завершилось исключением,
/// с описанием ошибки.
/// <c>Leaks</c> — каналы, чья внутренняя остановка захвата ещё не завершена.
///
/// Иммутабельна и сравнима по значению.
/// </summary>
public sealed record CaptureReleaseReport(
    IReadOnlyList<KeyValuePair<AudioChannelKind, string>> DisposeFailures,
    IReadOnlyList<KeyValuePair<AudioChannelKind, string>> Leaks);
