namespace torraVik.Windows.Native;

/// <summary>Модули процесса: проверка файла, загрузка, поиск загруженного по имени и его путь.</summary>
internal interface IProcessModules
{
    bool FileExists(string path);

    nint Load(string fullPath);

    nint FindByName(string moduleName);

    string? PathOf(nint module);
}
