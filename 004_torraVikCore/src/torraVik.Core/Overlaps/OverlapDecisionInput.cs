namespace torraVik.Core.Overlaps;

/// <summary>Вход решения по одному кандидату: имя ключа – содержание.</summary>
/// <param name="OwnGroup">Группа говорящего (<see cref="OverlapSpeech.Group" />).</param>
/// <param name="MainMovedManually">Главную реплику сдвинули вручную.</param>
internal sealed record OverlapDecisionInput(string MainText, string FirstText, string SecondText,
    float[] FirstVector, float[] SecondVector, int SecondSpeechSamples,
    long OwnGroup, long MainSamples, float[]? MainUtteranceVector, bool MainMovedManually,
    IReadOnlyDictionary<long, OverlapCentroid> Centroids);
