using torraVik.WinApp.Logic;

namespace torraVik.WinApp.Pages;

// Состояние мастера первого запуска: поля и запись строки шага.
public partial class FirstRunPage
{
    // Расширения файлов, относящихся к модели.
    private static readonly string[] ModelFileExtensions = { ".bz2", ".onnx", ".txt" };

    // Темп проверки звука.
    private static readonly TimeSpan SoundTick = TimeSpan.FromMilliseconds(100);

    // Порядок шагов мастера.
    private static readonly FirstRunStep[] AllSteps =
    {
        FirstRunStep.Privacy,
        FirstRunStep.Model,
        FirstRunStep.Sound,
        FirstRunStep.Usage,
        FirstRunStep.Ready,
    };

    /// <summary>
    /// Элемент навигации по шагам: шаг и элементы его строки на экране.
    /// </summary>
    /// <param name="Step">Шаг, которого строка касается.</param>
    /// <param name="Row">Вся строка.</param>
    /// <param name="Button">Кнопка перехода к шагу.</param>
    /// <param name="Back">Подсветка строки.</param>
    /// <param name="Dot">Точка шага.</param>
    /// <param name="Mark">Галочка внутри точки.</param>
    /// <param name="Text">Подпись шага.</param>
    /// <param name="LabelKey">Ключ ресурса подписи.</param>
    private sealed record StepRow(
        FirstRunStep Step,
        Microsoft.Maui.Controls.Grid Row,
        Microsoft.Maui.Controls.Button Button,
        Microsoft.Maui.Controls.Border Back,
        Microsoft.Maui.Controls.Border Dot,
        Microsoft.Maui.Controls.Label Mark,
        Microsoft.Maui.Controls.Label Text,
        string LabelKey);
}
