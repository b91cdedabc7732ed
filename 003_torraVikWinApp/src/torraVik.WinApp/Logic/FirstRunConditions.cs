namespace torraVik.WinApp.Logic;

/// <summary>Условия перехода по шагам мастера.</summary>
/// <param name="SpeechReady">Модели распознавания речи установлены.</param>
/// <param name="DiarizationReady">Модели разметки говорящих установлены или не нужны.</param>
/// <param name="EulaAccepted">Соглашение принято.</param>
/// <param name="MeNameValid">Имя «Я» допустимо.</param>
/// <param name="ModelInstalling">Модели сейчас скачиваются или устанавливаются.</param>
/// <param name="SeparationReady">Модель разделения голосов установлена или не нужна.</param>
public sealed record FirstRunConditions(
    bool SpeechReady,
    bool DiarizationReady,
    bool EulaAccepted,
    bool MeNameValid,
    bool ModelInstalling,
    bool SeparationReady);
