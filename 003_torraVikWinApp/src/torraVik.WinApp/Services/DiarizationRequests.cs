using torraVik.Core.Diarization;
using torraVik.Core.Diarization.Worker;
using torraVik.Core.Storage;
using torraVik.WinApp.Logic;
using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>Запросы на перезапуск разметки созвона: отменить текущую обработку, поставить новый запрос.</summary>
public sealed class DiarizationRequests
{
    private readonly DiarizationController _diarization;
    private readonly OverlapController _overlaps;
    private readonly ILogger<DiarizationRequests>? _logger;

    public DiarizationRequests(
        DiarizationController diarization,
        OverlapController overlaps,
        ILogger<DiarizationRequests>? logger = null)
    {
        _diarization = diarization;
        _overlaps = overlaps;
        _logger = logger;
    }

    /// <summary>
    /// Перезапустить разметку: отменить текущую обработку созвона и поставить новый запрос.
    /// <paramref name="processOverlaps"/> — решение пользователя об обработке спорных моментов после нового разбора;
    /// если <see langword="null"/>, решение не запоминается.
    /// </summary>
    public async Task RedoAsync(
        long sessionId,
        int? speakers,
        SpeakerNamePolicy speakerNames,
        bool? processOverlaps = null,
        DiarizationChannelTarget channelTarget = DiarizationChannelTarget.Loopback)
    {
        // Отменить ТОЛЬКО обработку этого созвона: обработки других созвонов не трогать.
        await CancelProcessingAsync(sessionId).ConfigureAwait(true);         // затем — перезапуск; если обработки нет, отменять оказалось нечего

        if (processOverlaps is { } choice)
        {
            _overlaps.Offers.RememberRedo(sessionId, choice);
            _logger?.LogInformation(
                "Разметка заново созвона #{SessionId}: обработать спорные моменты после разметки — {Choice}",
                sessionId,
                choice ? "да" : "нет");
        }

        _diarization.Enqueue(sessionId, DiarizationRequestKind.Redo, speakers, speakerNames, channelTarget);
    }

    /// <summary>То же, что <see cref="RedoAsync(long,int?,SpeakerNamePolicy,bool?,DiarizationChannelTarget)"/>, где параметры разметки заранее сведены в снимок запроса.</summary>
    public Task RedoAsync(
        RedoDiarizationRequest request,
        bool? processOverlaps = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        var speakerNames = request.Scope == DiarizationApplyScope.AllResetNames
            ? SpeakerNamePolicy.Reset
            : SpeakerNamePolicy.Keep;
        return RedoAsync(request.SessionId, request.SpeakerCountHint, speakerNames, processOverlaps, request.ChannelTarget);
    }

    public async Task ScanAsync(long sessionId)
    {
        await CancelProcessingAsync(sessionId).ConfigureAwait(true);
        _diarization.Enqueue(sessionId, DiarizationRequestKind.Scan, speakers: null, SpeakerNamePolicy.Keep);
    }

    /// <summary>Отмена обработки этого созвона, только если она действительно идёт.</summary>
    private Task CancelProcessingAsync(long sessionId)
        => _overlaps.IsActive(sessionId)
            ? _overlaps.CancelSessionAsync(sessionId)
            : Task.CompletedTask;        // нет обработки — отменять нечего
}
