namespace torraVik.Core.Models;

/// <summary>Почему файл или архив модели не импортирован.</summary>
public enum ModelImportRejection
{
    /// <summary>На диске каталога моделей не хватает места.</summary>
    NotEnoughSpace,

    /// <summary>В каталог моделей нельзя записать.</summary>
    CannotAccessFolder,

    /// <summary>Выбранный файл не относится ни к одной нужной модели.</summary>
    WrongFile,

    /// <summary>Имя файла модели совпало, но размер или SHA-256 — нет: файл повреждён или другой версии.</summary>
    Corrupted,

    /// <summary>Файл или архив не читается (ошибка чтения, повреждённый архив).</summary>
    Unreadable,
}
