/*
 * Draws a level history as bars around a horizontal center line, one column per history entry.
 * Mine values rise above the line and Their values fall below it, each scaled by half the height.
 * Colors are read from application resources on every draw.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Controls;

/// <summary>Осциллограмма уровней: вверх — я, вниз — собеседник, по центру — нулевая линия.
/// Сами данные копит LevelHistory; рисование лишь читает их.</summary>
public sealed class LevelsDrawable : IDrawable
{
    private readonly LevelHistory _history;

    private const float BarWidth = 2;
    private const float BarStep = 3;
    private const float Gap = 2;

    public LevelsDrawable(LevelHistory history) => _history = history;

    public void Draw(ICanvas canvas, RectF dirtyRect)
    {
        // One bar fits in each 3 px of width, with at least one bar. A width of 300 gives 100
        // bars, and a height of 60 gives half = 28 after the 2 px gap.
        int bars = Math.Max((int)(dirtyRect.Width / BarStep), 1);
        var series = _history.Bars(bars);
        float half = Math.Max(dirtyRect.Height / 2 - Gap, 1);
        float mid = dirtyRect.Top + dirtyRect.Height / 2;
        var accent = ThemeColor("LineColor");
        var mine = ThemeColor(SpeakerPalette.FillKey(0));
        var their = ThemeColor(SpeakerPalette.FillKey(-1));

        // Нулевая линия — позволяет по графику, что «пик ниже порога» ≠ «тишина».
        canvas.FillColor = accent;
        canvas.FillRectangle(dirtyRect.Left, mid - 0.5f, dirtyRect.Width, 1);

        for (int i = 0; i < series.Count; i++)
        {
            float x = dirtyRect.Left + i * BarStep;
            // Any level above zero gets at least 1 px so that it stays visible. Bars start 1 px
            // off mid, clear of the 1 px center line.
            float up = Math.Max(series[i].Mine * half, series[i].Mine > 0 ? 1 : 0);
            float down = Math.Max(series[i].Their * half, series[i].Their > 0 ? 1 : 0);
            if (up > 0)
            {
                canvas.FillColor = mine;
                canvas.FillRectangle(x, mid - 1 - up, BarWidth, up);
            }

            if (down > 0)
            {
                canvas.FillColor = their;
                canvas.FillRectangle(x, mid + 1, BarWidth, down);
            }
        }
    }

    private static Color ThemeColor(string key)
    {
        // A missing key or a resource that is not a Color gives fully transparent, so that part is
        // not seen.
        if (Application.Current?.Resources.TryGetValue(key, out var value) == true && value is Color color)
            return color;
        return Color.FromRgba(0, 0, 0, 0);
    }
}
