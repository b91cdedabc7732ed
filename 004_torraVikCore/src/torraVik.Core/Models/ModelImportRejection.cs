namespace torraVik.Core.Models;

/// <summary>Почему архив модели не импортирован.</summary>
public enum ModelImportRejection
{
    NotEnoughSpace,
    CannotAccessFolder,
}
