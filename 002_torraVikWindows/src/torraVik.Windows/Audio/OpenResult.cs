using NAudio.CoreAudioApi;
using torraVik.Core.Audio;

namespace torraVik.Windows.Audio;

/// <summary>
/// Итог одной пробы открытия захвата ровно на одном устройстве.
/// </summary>
/// <param name="Status">Исход пробы.</param>
/// <param name="DeviceName">Читаемое имя устройства для событий и логов.</param>
/// <param name="Detail">Подробности исхода пробы.</param>
/// <param name="Attempt">Собранный работающий захват при <see cref="OpenStatus.Succeeded"/>, иначе <c>null</c>.</param>
/// <param name="DeviceId">
/// Идентификатор endpoint WASAPI (как его отдает <see cref="MMDevice.ID"/>), если он известен.
/// </param>
internal sealed record OpenResult(
    OpenStatus Status,
    string DeviceName,
    string Detail,
    ICaptureAttempt? Attempt = null,
    string? DeviceId = null);
