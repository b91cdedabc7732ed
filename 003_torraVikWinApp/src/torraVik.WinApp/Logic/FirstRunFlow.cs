/*
 * Walks a first-run wizard through a fixed list of steps picked by mode. It keeps a position index
 * and a set of finished steps. Next checks the current step's conditions, records it as done and
 * moves forward. Back only moves the index and keeps the done marks. Steps derives each step's
 * mark from the index and the done set, and GoTo accepts only steps that Steps marks clickable.
 * The index may equal the step count, which means the wizard is finished.
 */
namespace torraVik.WinApp.Logic;

/// <summary>Шаги мастера первого запуска в выбранном режиме: текущий шаг, переходы и отметки.</summary>
public sealed class FirstRunFlow
{
    private readonly IReadOnlyList<FirstRunStep> _steps;
    private readonly HashSet<FirstRunStep> _done = [];
    private int _index;

    public FirstRunFlow(FirstRunMode mode)
    {
        Mode = mode;
        // ModelsOnly gets the model step alone, LicenseOnly and Update get the usage step alone,
        // and every other mode gets all five steps.
        _steps = mode switch
        {
            FirstRunMode.ModelsOnly => [FirstRunStep.Model],
            FirstRunMode.LicenseOnly or FirstRunMode.Update => [FirstRunStep.Usage],
            _ => [FirstRunStep.Privacy, FirstRunStep.Model, FirstRunStep.Sound, FirstRunStep.Usage, FirstRunStep.Ready],
        };
    }

    public FirstRunMode Mode { get; }

    /// <summary>
    /// Once finished, the index equals the count, so the clamp returns the last step instead of
    /// throwing; with five steps and index 5, Current is Ready.
    /// </summary>
    public FirstRunStep Current => _steps[Math.Min(_index, _steps.Count - 1)];

    /// <summary>Все шаги пройдены.</summary>
    public bool IsFinished => _index >= _steps.Count;

    public bool CanGoBack => !IsFinished && _index > 0;

    /// <summary>Ключ текста кнопки «Далее» на текущем шаге.</summary>
    public string NextLabelKey => Current switch
    {
        FirstRunStep.Sound => "FirstRun_Next_SoundWorks",
        FirstRunStep.Ready => "FirstRun_Next_Start",
        _ when _index >= _steps.Count - 1 => "FirstRun_Next_Done",
        _ => "FirstRun_Next_Next",
    };

    public string BackLabelKey => "Common_Back";

    /// <summary>Отметки шагов: пройденные и текущий; к пройденным и к первому непройденному можно вернуться.</summary>
    public IReadOnlyList<FirstRunStepState> Steps
    {
        get
        {
            // If every step is done, this default is never compared, because the Done branch below
            // matches first.
            var firstOpen = _steps.FirstOrDefault(step => !_done.Contains(step));
            return _steps.Select((step, index) =>
            {
                // Current is checked before Done, so a revisited step shows as current. Example:
                // after Next twice and Back, Model is Current, Privacy Done, Sound Available,
                // Usage and Ready Locked.
                var mark = index == _index && !IsFinished ? FirstRunStepMark.Current
                    : _done.Contains(step) ? FirstRunStepMark.Done
                    : step == firstOpen ? FirstRunStepMark.Available
                    : FirstRunStepMark.Locked;
                // The current step itself is never clickable, and nothing is clickable after the
                // wizard finishes.
                return new FirstRunStepState(step, mark, !IsFinished && mark is FirstRunStepMark.Done or FirstRunStepMark.Available);
            }).ToList();
        }
    }

    /// <summary>Можно ли уйти с текущего шага вперёд.</summary>
    public bool CanGoNext(FirstRunConditions conditions)
    {
        // The null check runs before the finished check, so null throws even after the wizard has
        // finished.
        ArgumentNullException.ThrowIfNull(conditions);
        if (IsFinished)
        {
            return false;
        }

        return Current switch
        {
            FirstRunStep.Model => conditions.SpeechReady && conditions.DiarizationReady && conditions.SeparationReady
                                  && !conditions.ModelInstalling,
            FirstRunStep.Usage => conditions.EulaAccepted,
            FirstRunStep.Ready => conditions.MeNameValid,
            _ => true,
        };
    }

    public void Next(FirstRunConditions conditions)
    {
        if (!CanGoNext(conditions))
        {
            throw new InvalidOperationException("Шаг мастера " + Current + " ещё не выполнен.");
        }

        // The step is recorded before the index moves; on the last step the increment makes
        // IsFinished true.
        _done.Add(Current);
        _index++;
    }

    public void Back()
    {
        if (CanGoBack)
        {
            // Stepping back keeps the done marks, so later steps stay clickable.
            _index--;
        }
    }

    /// <summary>Переход к пройденному шагу или к первому непройденному.</summary>
    public void GoTo(FirstRunStep step)
    {
        var state = Steps.FirstOrDefault(value => value.Step == step);
        if (state is null || !state.Clickable)
        {
            throw new InvalidOperationException("Шаг мастера " + step + " сейчас недоступен.");
        }

        // Each list holds a step at most once, so IndexOf finds the single position.
        _index = _steps.ToList().IndexOf(step);
    }
}
