namespace torraVik.Core.Maintenance;

/// <summary>Одно место данных пользователя и решение, стирать ли его.</summary>
public sealed record UserDataLocation
{
    /// <param name="kind">Для чего место предназначено.</param>
    /// <param name="path">Полный путь каталога.</param>
    /// <param name="isProductOwned">Каталог принадлежит приложению и стирается.</param>
    /// <param name="skipReason">Почему каталог не стирается; попадает в отчёт, чтобы
    /// пользователь видел, что именно не было сделано.</param>
    public UserDataLocation(UserDataKind kind, string path, bool isProductOwned, string? skipReason = null)
    {
        Kind = kind;
        Path = path;
        Erase = isProductOwned;
        SkipReason = skipReason;
    }

    /// <summary>Для чего место предназначено.</summary>
    public UserDataKind Kind { get; init; }

    /// <summary>Полный путь каталога.</summary>
    public string Path { get; init; }

    /// <summary>True, когда каталог принадлежит приложению и стирается.</summary>
    public bool Erase { get; init; }

    /// <summary>Почему каталог не стирается.</summary>
    public string? SkipReason { get; init; }
}
