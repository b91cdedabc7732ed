namespace torraVik.Core.Overlaps;

/// <summary>Разделение перекрытия на два голоса.</summary>
/// <param name="First">Сэмплы первого голоса.</param>
/// <param name="Second">Сэмплы второго голоса.</param>
public sealed record VoiceSeparation(float[] First, float[] Second);
