namespace torraVik.Windows.Native;

/// <summary>Чтение пути модуля в буфер: число записанных символов, 0 — ошибка (как у <c>GetModuleFileNameW</c>).</summary>
internal delegate uint ModuleFileNameReader(char[] buffer);
