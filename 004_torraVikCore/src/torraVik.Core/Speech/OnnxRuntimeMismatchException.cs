namespace torraVik.Core.Speech;

/// <summary>
/// Нативный onnxruntime.dll не подходит к управляемой обёртке:
/// нужны одинаковые мажор и минор версии и натив не старше обёртки.
/// </summary>
public sealed class OnnxRuntimeMismatchException : SpeechEngineException
{
    public OnnxRuntimeMismatchException(string nativeVersion, Version managedVersion)
        : base($"Версия onnxruntime.dll ({nativeVersion}) не подходит к управляемой обёртке " +
               $"{managedVersion.ToString(3)}: нужны те же первые две цифры и натив не старше обёртки. " +
               "Переустановите torraVik.")
    {
        NativeVersion = nativeVersion;
        ManagedVersion = managedVersion;
    }

    /// <summary>Версия развёрнутого onnxruntime.dll.</summary>
    public string NativeVersion { get; }

    /// <summary>Версия управляемой обёртки.</summary>
    public Version ManagedVersion { get; }
}
