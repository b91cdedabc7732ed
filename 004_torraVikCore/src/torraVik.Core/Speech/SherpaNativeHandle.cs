/*
 * Reads, through reflection, the raw native pointer that a sherpa-onnx wrapper keeps in its
 * private HandleRef field, and turns a zero pointer into a SpeechEngineException. EnsureCreated is
 * called right after a wrapper is constructed, and GetHandle does the field lookup for it.
 */
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;

namespace torraVik.Core.Speech;

/// <summary>
/// Проверка нативного хэндла обёрток sherpa-onnx: сырой хэндл читается из приватного
/// поля обёртки, нулевой хэндл означает ошибку создания.
/// </summary>
internal static class SherpaNativeHandle
{
    // Приватное поле HandleRef обёрток sherpa-onnx; при несовместимой версии
    // проверка завершается ошибкой с именем версии.
    private const string FieldName = "_handle";

    /// <summary>
    /// The annotation keeps the non-public fields of T available to reflection when the app is
    /// trimmed, so the lookup in GetHandle can still find them.
    /// </summary>
    public static void EnsureCreated<[DynamicallyAccessedMembers(
        DynamicallyAccessedMemberTypes.NonPublicFields)] T>(T wrapper, string description) where T : class
    {
        ArgumentNullException.ThrowIfNull(wrapper);
        if (GetHandle(wrapper) == nint.Zero)
            throw new SpeechEngineException($"sherpa-onnx не создал объект «{description}»: " +
                "нативная библиотека вернула нулевой хэндл. Причина выведена нативной библиотекой в stderr " +
                "(неверная конфигурация или файл модели).");
    }

    internal static nint GetHandle<[DynamicallyAccessedMembers(
        DynamicallyAccessedMemberTypes.NonPublicFields)] T>(T wrapper) where T : class
    {
        ArgumentNullException.ThrowIfNull(wrapper);
        // The field is looked up on typeof(T), the static type, so T must be the concrete wrapper
        // type that declares the field.
        var type = typeof(T);
        var field = type.GetField(FieldName, BindingFlags.NonPublic | BindingFlags.Instance);
        // A missing field, or one of another type, throws instead of reading a wrong value.
        if (field is null || field.FieldType != typeof(HandleRef))
            throw new SpeechEngineException($"В типе {type.FullName} нет приватного поля " +
                $"{FieldName} типа HandleRef: версия sherpa-onnx несовместима " +
                "с проверкой нулевого хэндла. Закреплена версия 2.0.0; при обновлении проверьте обёртки заново.");
        // GetValue returns a boxed HandleRef, and unboxing it and reading Handle gives the
        // pointer.
        return ((HandleRef)field.GetValue(wrapper)!).Handle;
    }
}
