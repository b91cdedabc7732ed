using torraVik.Core.Audio;

namespace torraVik.WinApp.Logic;

/// <summary>
/// Вид индикатора активного канала: канал, состояние индикатора и текст.
/// </summary>
public sealed record ChannelView(AudioChannelKind Channel, ChannelIndicator Indicator, string Text);
