namespace torraVik.Core.Models;

/// <summary>Откуда взят каталог моделей.</summary>
public enum ModelsRootSource
{
    CommandLine,
    EnvironmentModelsDir,
    EnvironmentTorraVik,
    Default,
}
