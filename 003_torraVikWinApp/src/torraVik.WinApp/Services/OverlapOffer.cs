using Microsoft.Extensions.Logging;

namespace torraVik.WinApp.Services;

/// <summary>
/// Un ofrecimiento de diarización por solapamientos: lo que el detector ha <i>ofrecido</i>
/// para una grabación, y que todavía <i>no</i> se ha publicado en overlap_speaker_moments.
/// <para>
/// Objeto de valor: cada cambio construye la siguiente instancia. Vive en el controlador de la
/// pestaña, no en la interfaz: navegar no lo toca.
/// </para>
/// </summary>
public sealed record OverlapOffer(
    long SessionId,
    DiarizationRequestKind Kind,
    DateTimeOffset? DetectedAt,
    int Moments,
    bool ModelReady);

/// <summary>
/// La lista de ofrecimientos que esperan decisión: a lo sumo uno por grabación. La pestaña
/// la lee para pintar o esconder su número y lo retira cuando respondes.
/// <para>
/// Vive en el controlador, no en la interfaz.
/// </para>
/// </summary>
public sealed class OverlapOffers
{
    private readonly UiEventQueue _ui;
    private readonly ILogger _logger;
    private readonly object _gate = new();
    private readonly Dictionary<long, OverlapOffer> _offers = new();

    // Repeticiones pedidas por grabación, pendientes hasta que se recojan una vez.
    private readonly Dictionary<long, bool> _redo = new();

    /// <param name="post">
    /// Cómo se publican los avisos de cambio en el hilo de la interfaz.
    /// </param>
    public OverlapOffers(UiPoster post, ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(post);
        ArgumentNullException.ThrowIfNull(logger);

        _ui = new UiEventQueue(post, logger);
        _logger = logger;
    }

    /// <summary>Hay ofrecimientos nuevos: la pestaña refresca.</summary>
    public event Action<long>? Changed;

    /// <summary>Guarda el ofrecimiento más reciente de la grabación y avisa a la interfaz.</summary>
    public void Add(OverlapOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);

        lock (_gate)
        {
            // Indexing by session id keeps at most one offer per recording, so a later Add
            // replaces the earlier one without telling the caller.
            _offers[offer.SessionId] = offer;
        }

        // The callback is posted after the lock is released and carries only the id, so
        // subscribers read the current offer through Peek.
        var sessionId = offer.SessionId;
        _ui.Post(() => Changed?.Invoke(sessionId));
    }

    /// <summary>El ofrecimiento que espera de esa grabación, si hay.</summary>
    public OverlapOffer? Peek(long sessionId)
    {
        lock (_gate)
        {
            return _offers.GetValueOrDefault(sessionId);
        }
    }

    /// <summary>
    /// Quita el ofrecimiento: <c>true</c> si había uno y la pestaña debe repintarse.
    /// </summary>
    public bool Remove(long sessionId, OverlapOfferDrop reason)
    {
        var removed = false;
        lock (_gate)
        {
            removed = _offers.Remove(sessionId);
        }

        // The log line is written only on an actual removal, so repeated calls for the same
        // session stay silent and return false.
        if (removed)
        {
            _logger.LogInformation("Спорные моменты, созвон #{SessionId}: предложение снято ({Reason})", sessionId, reason);
        }

        return removed;
    }

    /// <summary>
    /// Recuerda para la grabación si la repetición debe procesar solapamientos. Un solo uso.
    /// </summary>
    public void RememberRedo(long sessionId, bool processOverlaps)
    {
        lock (_gate)
        {
            // A second call before TakeRedo overwrites the value that was waiting.
            _redo[sessionId] = processOverlaps;
        }
    }

    public bool? TakeRedo(long sessionId)
    {
        lock (_gate)
        {
            // Removing on read makes the value single-use. null means nothing was remembered,
            // which differs from false, a redo without overlaps.
            return _redo.Remove(sessionId, out var processOverlaps) ? processOverlaps : null;
        }
    }
}
