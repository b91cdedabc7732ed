namespace torraVik.Core.Models;

/// <summary>
/// Файл модели в каталоге есть, но работать с ним нельзя.
/// </summary>
public sealed class ModelIntegrityException : Exception
{
    public ModelIntegrityException(string modelId, string message) : base(message)
    {
        ModelId = modelId;
    }

    public string ModelId { get; }
}
