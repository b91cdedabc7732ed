// Заглушка вместо C#-привязки sherpa-onnx (пакет org.k2fsa.sherpa.onnx здесь не раздаётся, нативной
// библиотеки sherpa-onnx-c-api нет). Общая часть обёрток: «нативный» хэндл и проверка файлов моделей.
// Как и в привязке, обёртки держат приватное поле HandleRef _handle (его читает
// torraVik.Core.Speech.SherpaNativeHandle); при ошибке конфигурации хэндл нулевой, а причина
// пишется в stderr — так ведёт себя нативная библиотека.

using System.Runtime.InteropServices;

namespace SherpaOnnx;

/// <summary>Выдача ненулевых хэндлов и проверка конфигурации вместо нативной библиотеки.</summary>
internal static class NativeObject
{
    private static long s_lastHandle;

    /// <summary>Ненулевой уникальный хэндл для созданного объекта.</summary>
    public static HandleRef Create(object wrapper)
        => new(wrapper, new IntPtr(Interlocked.Increment(ref s_lastHandle)));

    /// <summary>Хэндл объекта: ненулевой, если все файлы моделей существуют; иначе нулевой с причиной в stderr.</summary>
    public static HandleRef CreateIfFilesExist(object wrapper, string component, params string?[] files)
    {
        foreach (var file in files)
        {
            // Only existence is checked here; native sherpa-onnx also loads each model and fails
            // on a broken one.
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                Console.Error.WriteLine($"sherpa-onnx: {component}: файл модели не найден: '{file}'. Ошибка в конфигурации.");
                return new HandleRef(wrapper, IntPtr.Zero);
            }
        }
        return Create(wrapper);
    }

    /// <summary>Отказ вызова на несозданном или освобождённом объекте (нативная библиотека здесь упала бы).</summary>
    public static void EnsureValid(HandleRef handle, object wrapper)
    {
        if (handle.Handle == IntPtr.Zero)
            throw new InvalidOperationException(
                $"{wrapper.GetType().Name}: нативный объект не создан или уже освобождён (нулевой хэндл).");
    }
}
