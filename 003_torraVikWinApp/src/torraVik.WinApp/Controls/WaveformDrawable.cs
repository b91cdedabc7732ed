using torraVik.Core.Playback;
using Microsoft.Maui.Graphics;

namespace torraVik.WinApp.Controls;

/// <summary>
/// Дорожка предпрослушки: две волны друг под другом, слева направо. Вверху — ваш микрофон, внизу — звук других;
/// вертикальная линия показывает, на какой доле фрагмента сейчас идёт звук.
/// </summary>
public sealed class WaveformDrawable : IDrawable
{
  /// <summary>Ширина одного столбца.</summary>
  private const float BarWidth = 2f;

  /// <summary>Шаг столбцов: ширина столбца вместе с промежутком.</summary>
  private const float BarStep = 3f;

  /// <summary>Зазор между дорожками — чтобы глаз различал, где чья.</summary>
  private const float LaneGap = 4f;

  public WaveformTrack? Me { get; set; }

  public WaveformTrack? Them { get; set; }

  public TimeSpan Duration { get; set; }

  public TimeSpan Position { get; set; }

  /// <summary>Буфер под высоты столбцов; растёт вместе с шириной дорожки.</summary>
  private float[] _bars = [];

  public void Draw(ICanvas canvas, RectF dirtyRect)
  {
    var width = dirtyRect.Width;
    var lane = MathF.Max((dirtyRect.Height - LaneGap) / 2f, 1f);
    var count = Math.Max((int)(width / BarStep), 1);
    if (_bars.Length < count)
    {
      _bars = new float[count];
    }

    var ratio = Math.Clamp(Position.Ticks / (double)Math.Max(Duration.Ticks, 1), 0, 1);
    var played = (int)Math.Round(ratio * count);

    var line = ThemeColor("LineColor");
    DrawLane(
      canvas,
      Me,
      dirtyRect.Top,
      lane,
      count,
      played,
      ThemeColor("WaveMeColor"),
      ThemeColor("WaveMeDimColor"),
      line,
      dirtyRect.Left,
      width);
    DrawLane(
      canvas,
      Them,
      dirtyRect.Top + lane + LaneGap,
      lane,
      count,
      played,
      ThemeColor("WaveThemColor"),
      ThemeColor("WaveThemDimColor"),
      line,
      dirtyRect.Left,
      width);

    if (Duration > TimeSpan.Zero)
    {
      canvas.FillColor = ThemeColor("TextColor");
      canvas.FillRectangle(dirtyRect.Left + (float)(ratio * width) - 1f, dirtyRect.Top, 2f, dirtyRect.Height);
    }

    return;

    void DrawLane(
      ICanvas canvas,
      WaveformTrack? track,
      float top,
      float laneHeight,
      int count,
      int playedBars,
      Color played,
      Color ahead,
      Color baseline,
      float left,
      float width)
    {
      var middle = top + (laneHeight / 2f);

      // Линия нуля — её видно и там, где дорожки нет.
      canvas.FillColor = baseline;
      canvas.FillRectangle(left, middle - 0.5f, width, 1f);

      if (track is null || Duration <= TimeSpan.Zero)
      {
        return;
      }

      track.CopyBars(_bars.AsSpan(0, count), TimeSpan.Zero, Duration);
      for (var i = 0; i < count; i++)
      {
        var peak = _bars[i];
        if (float.IsNaN(peak) || peak <= 0f)
        {
          continue;
        }

        var height = MathF.Max(peak * laneHeight, 1f);
        canvas.FillColor = i < playedBars ? played : ahead;
        canvas.FillRectangle(left + (i * BarStep), middle - height / 2f, BarWidth, height);
      }
    }
  }

  private static Color ThemeColor(string key)
  {
    if (Application.Current?.Resources.TryGetValue(key, out var value) is true && value is Color color)
    {
      return color;
    }

    // Цвета нет в ресурсах темы — рисуется прозрачным.
    return Color.FromRgba(0, 0, 0, 0);
  }
}
