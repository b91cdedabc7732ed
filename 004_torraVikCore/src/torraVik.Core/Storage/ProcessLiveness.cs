using System.Diagnostics;

namespace torraVik.Core.Storage;

internal readonly record struct ProcessLookup(ProcessLookupKind Kind, DateTimeOffset StartTime = default);

internal sealed class ProcessLiveness : IProcessLiveness
{
    public static readonly TimeSpan StartTolerance = TimeSpan.FromSeconds(2);

    private readonly Func<int, ProcessLookup> _lookup;

    public ProcessLiveness() : this(SystemLookup) { }

    internal ProcessLiveness(Func<int, ProcessLookup> lookup) => _lookup = lookup;

    /// <summary>Момент старта текущего процесса в той же форме, в какой он возвращается Lookup.</summary>
    public static DateTimeOffset CurrentProcessStart()
    {
        using var current = Process.GetCurrentProcess();
        return new DateTimeOffset(current.StartTime.ToUniversalTime());
    }

    public bool IsAlive(int processId, DateTimeOffset? startedAt)
    {
        var lookup = _lookup(processId);
        return lookup.Kind switch
        {
            // Процесса нет — любое заявление о живом процессе с этим PID ложно.
            ProcessLookupKind.NotFound => false,
            // Процесс есть, но мы не можем до него достучаться. Признать его
            // мёртвым значит увести чужую запись, поэтому считаем живым.
            ProcessLookupKind.AccessDenied => true,
            _ => !startedAt.HasValue ||
                (lookup.StartTime - startedAt.Value).Duration() <= StartTolerance
        };
    }

    private static ProcessLookup SystemLookup(int processId)
    {
        Process process;
        try { process = Process.GetProcessById(processId); }
        catch (ArgumentException) { return new ProcessLookup(ProcessLookupKind.NotFound); }

        using (process)
        {
            try
            {
                return process.HasExited
                    ? new ProcessLookup(ProcessLookupKind.NotFound)
                    : new ProcessLookup(ProcessLookupKind.Found, new DateTimeOffset(process.StartTime.ToUniversalTime()));
            }
            catch (System.ComponentModel.Win32Exception)
            {
                return new ProcessLookup(ProcessLookupKind.AccessDenied);
            }
            catch (InvalidOperationException)
            {
                // Процесс успел завершиться между GetProcessById и чтением StartTime.
                return new ProcessLookup(ProcessLookupKind.NotFound);
            }
        }
    }
}
