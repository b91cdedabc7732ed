namespace torraVik.WinApp.Services;

/// <summary>
/// Lo que la pestaña Созвоны lee de la cola.
/// </summary>
/// <param name="Kind">El turno es <i>poblar</i> (<see cref="OverlapQueueKind.Seed"/>) o <i>procesar</i>
/// (<see cref="OverlapQueueKind.Process"/>), no libre
/// (<see cref="OverlapQueueKind.None"/>).</param>
/// <param name="Request">El tipo de solicitud que la cola atiende.</param>
/// <param name="Processed">Lo procesado en esta pasada.</param>
/// <param name="Total">El total de esta pasada.</param>
/// <param name="CurrentMomentId">El que la cola está atendiendo, o <c>null</c> si no hay ninguno.</param>
/// <param name="Pending">La cola pendiente, en orden de recorrido.</param>
/// <param name="Remaining">Lo que queda de este segmento; <c>null</c> si no hay segmento.</param>
/// <param name="Pause">La pausa de la cola.</param>
/// <param name="Problem">
/// Por qué la cola se detuvo; <c>null</c> si trabaja o si acabó limpiamente. La pestaña lo pinta
/// como texto neutro.
/// </param>
public sealed record OverlapQueueState(
    OverlapQueueKind Kind,
    OverlapRequestKind Request,
    int Processed,
    int Total,
    long? CurrentMomentId,
    IReadOnlyCollection<long> Pending,
    TimeSpan? Remaining,
    OverlapPause Pause,
    string? Problem);
