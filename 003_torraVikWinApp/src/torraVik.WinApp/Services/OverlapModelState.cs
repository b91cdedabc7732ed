using System.Threading;

namespace torraVik.WinApp.Services;

/// <summary>
/// Qué ve la pestaña Созвоны del estado del modelo que decide <i>quién</i> habla.
/// <para>
/// Reglas de lo que la pestaña cuenta:
/// </para>
/// <list type="bullet">
/// <item>No es una señal <i>nueva</i> ni otra copia del estado: es el mismo
/// <see cref="ModelSetupStatus"/> con que el resto de la interfaz habla.</item>
/// <item>El estado se lee en vivo en cada uso, aunque el modelo se verifique mientras se mira
/// la página: por eso no se fija al construir la vista.</item>
/// </list>
/// </summary>
public sealed class OverlapModelState : IDisposable
{
    /// <summary>
    /// De dónde se baja si el operador lo pide.
    /// </summary>
    public const string HuggingFaceHost = "huggingface.co";

    private readonly Func<ModelSetupStatus> _status;
    private readonly Func<CancellationToken, Task> _refresh;
    private readonly ModelSetupService? _setup;
    private readonly Lock _gate = new();
    private (bool Ready, long Bytes) _last;

    public OverlapModelState(ModelSetupService setup)
        : this(() => setup.Current, setup.RefreshAsync, setup)
    {
    }

    /// <summary>Pruebas: la misma máquina sobre un estado cualquiera, sin tarea de fondo.</summary>
    internal OverlapModelState(
        Func<ModelSetupStatus> status,
        Func<CancellationToken, Task> refresh,
        ModelSetupService? setup = null)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(refresh);
        _status = status;
        _refresh = refresh;
        _setup = setup;
        // Seeds the last pair from the current status, so a first notification that finds the same
        // values raises nothing.
        var now = status();
        _last = (now.SeparationReady, now.SeparationBytes);
        if (setup is not null)
        {
            setup.Changed += OnSetupChanged;
        }
    }

    /// <summary>Separación de voces verificada: la cola puede empezar a hacer algo útil.</summary>
    public bool IsReady => _status().SeparationReady;

    /// <summary>Tamaño del modelo de separación (el que decide IsReady).</summary>
    public long Bytes => _status().SeparationBytes;

    /// <summary>Dónde se baja si el operador lo pide: el host de Hugging Face.</summary>
    public string SourceHost => HuggingFaceHost;

    /// <summary>El estado de separación (listo o tamaño) cambió.</summary>
    public event Action? Changed;

    /// <summary>
    /// Pide al servicio de configuración del modelo una lectura fresca.
    /// </summary>
    public Task RefreshAsync(CancellationToken cancellationToken = default) => _refresh(cancellationToken);

    /// <summary>
    /// Deja de escuchar el estado compartido del modelo.
    /// </summary>
    public void Dispose()
    {
        if (_setup is not null)
        {
            // Only the constructor given a setup subscribed, so only that one unsubscribes.
            _setup.Changed -= OnSetupChanged;
        }
    }

    internal void NotifyStatusChanged()
    {
        var now = _status();
        lock (_gate)
        {
            var last = _last;
            // Only a change in Ready or Bytes raises Changed; any other change to the model status
            // is dropped here.
            if (last.Ready == now.SeparationReady && last.Bytes == now.SeparationBytes)
            {
                return;
            }
            _last = (now.SeparationReady, now.SeparationBytes);
        }

        // Handlers run outside the lock, so a handler that reads the state or calls back into this
        // object never runs while holding _gate.
        Changed?.Invoke();
    }

    /// <summary>
    /// The passed status is ignored; the value is read again through _status, the same source
    /// IsReady and Bytes use.
    /// </summary>
    private void OnSetupChanged(ModelSetupStatus status) => NotifyStatusChanged();
}
