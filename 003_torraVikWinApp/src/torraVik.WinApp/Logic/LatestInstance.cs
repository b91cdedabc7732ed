namespace torraVik.WinApp.Logic;

/// <summary>Последний открытый экземпляр (например, окно записи): закрытие старого не сбрасывает новый.</summary>
public sealed class LatestInstance<T>
    where T : class
{
    private T? _value;

    public T? Value => Volatile.Read(ref _value);

    public void Set(T value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Volatile.Write(ref _value, value);
    }

    /// <summary>Сбрасывает, только если это всё ещё <paramref name="value"/>.</summary>
    public void Clear(T value) => Interlocked.CompareExchange(ref _value, null, value);
}
