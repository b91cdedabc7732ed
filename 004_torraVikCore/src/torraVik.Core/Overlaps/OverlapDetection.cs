namespace torraVik.Core.Overlaps;

/// <summary>Голос, участвующий в перекрытии.</summary>
public readonly record struct OverlapVoice(int? Cluster, long? RepresentativeSequence);

/// <summary>Результат поиска перекрытия: момент взаимного перебивания.</summary>
public sealed record OverlapDetection(
	long Sequence,                 // Номер блока
	long OverlapStartSample,       // Начальный сэмпл перекрытия
	int OverlapSamples,            // Длина перекрытия в сэмплах
	bool MoreVoices,
	IReadOnlyList<OverlapVoice> Interrupters);
