using torraVik.Core.Storage;

namespace torraVik.Core.Diarization;

// Кластер, назначенный реплике с данным номером; null — без кластера.
public readonly record struct DiarizationAssignment(long Sequence, int? Cluster);
