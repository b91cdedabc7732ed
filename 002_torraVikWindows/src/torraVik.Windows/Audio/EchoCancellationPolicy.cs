/*
 * Holds the echo cancellation rules: the minimum OS build, the initial state from the user's
 * request and OS support, which classified capture failures justify a retry without AEC, and the
 * user-facing texts for why AEC is unavailable.
 */
using torraVik.Core.Audio.Capture;

namespace torraVik.Windows.Audio;

internal static class EchoCancellationPolicy
{
    /// <summary>
    /// Compared as the build part of version 10.0, so 10.0.22621 and later count as supported; the
    /// unsupported reason text quotes this number.
    /// </summary>
    public const int MinimumBuild = 22621;

    public static bool IsOsSupported() => OperatingSystem.IsWindowsVersionAtLeast(10, 0, MinimumBuild);

    public static EchoCancellationState Decide(bool requested, bool osSupported)
    {
        if (!requested)
        {
            return new EchoCancellationState(false, null);
        }

        return osSupported
            ? new EchoCancellationState(true, null)
            : new EchoCancellationState(false, $"нужна Windows 11 (сборка {MinimumBuild} и новее)");
    }

    /// <summary>
    /// Cancellation and a missing device are never retried, a missing reference output only when
    /// hasReference is true, and every other kind is retried.
    /// </summary>
    public static bool ShouldRetryWithoutAec(CaptureFailureKind kind, bool hasReference) => kind switch
    {
        CaptureFailureKind.Cancelled => false,
        CaptureFailureKind.NoDevice => false,
        CaptureFailureKind.ReferenceUnavailable => hasReference,
        _ => true,
    };

    public static bool IsDefinitelyAec(CaptureFailureKind kind) => kind == CaptureFailureKind.AecRejected;

    public static string DescribeFailure(Exception error)
    {
        ArgumentNullException.ThrowIfNull(error);

        // Only ReferenceUnavailable and AecRejected get their own wording; every other kind uses
        // CaptureFailure.Describe alone.
        return CaptureFailure.Classify(error) switch
        {
            CaptureFailureKind.ReferenceUnavailable => "опорное устройство вывода недоступно: " + CaptureFailure.Describe(error),
            CaptureFailureKind.AecRejected => "устройство или драйвер не поддерживают эхоподавление",
            _ => CaptureFailure.Describe(error),
        };
    }

    public static string UnavailableMessage(string reason) =>
        "Эхоподавление микрофона недоступно (" + reason + "): захват без AEC. Без гарнитуры речь собеседника из динамиков может попасть в «Я».";
}
