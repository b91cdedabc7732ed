using torraVik.Core.Storage;

namespace torraVik.Core.Overlaps;

internal static class OverlapDecisions
{
	private const double MinNorm = 1e-9;

	/// <summary>Индекс основной реплики (0 — первый поток, 1 — второй):
	/// та, чей текст ближе к основному тексту; при равенстве — 0.</summary>
	public static int PickMainStream(string? mainText, string? firstText, string? secondText) =>
		OverlapText.Similarity(secondText, mainText) > OverlapText.Similarity(firstText, mainText) ? 1 : 0;

	public static OverlapDecision Decide(OverlapDecisionInput input, OverlapRules rules)
	{
		ArgumentNullException.ThrowIfNull(input);
		ArgumentNullException.ThrowIfNull(rules);

		int main = PickMainStream(input.MainText, input.FirstText, input.SecondText);
		float[]? mainVector = main == 0 ? input.FirstVector : input.SecondVector;
		float[]? second = main == 0 ? input.SecondVector : input.FirstVector;
		string? secondText = main == 0 ? input.SecondText : input.FirstText;
		var groups = input.Centroids.Where(p => p.Value.Weight > 0).OrderBy(p => p.Key).ToArray();

		// 1. сходство основной реплики со своим голосом и с лучшим чужим;
		// перенос предлагается, если чужой голос ближе своего больше чем на запас.
		var (main1, main2, transfer) = CheckMainVoice(input, rules, mainVector, groups);

		bool candidate = transfer != null && main1 != null && main2!.Value - main1.Value > rules.TransferMargin;
		long ownGroup = candidate ? transfer!.Value : input.OwnGroup;

		// 2. у второй реплики нет достоверного голоса — остаётся только
		// возможный перенос основной реплики
		if (input.SecondSpeechSamples < rules.MinSecondVoiceSpeechSamples || second == null)
			return Build(main, OverlapMomentState.NoSecondVoice, null, null, false,  // No second vector
				main1, main2, null, candidate, transfer, input);

		string? text = OverlapDecisions.CleanText(secondText);
		OverlapMomentState outcome = text == null ? OverlapMomentState.Unintelligible : OverlapMomentState.Done;

		// 3. к какому голосу относится текст второй реплики
		var (secondBest, group) = BestGroup(second, groups, _ => true); // всем, в том числе своему
		long? secondGroup = secondBest >= rules.SpeakerSimilarity ? group : null;
		if (secondGroup != ownGroup)
			return Build(main, outcome, text, secondGroup, false,
				main1, main2, secondBest, candidate, transfer, input);

		return Build(main, outcome, text, null, true,  // Same voice hint
			main1, main2, secondBest, false, transfer, input);
	}

	/// <summary>Текст второй реплики, нормализованный по правилам
	/// <see cref="TranscriptEditRules.TryNormalizeUtteranceText"/>; слишком длинный текст
	/// обрезается до 10 000 символов. null — если текст не годится.</summary>
	internal static string? CleanText(string? text)
	{
		if (TranscriptEditRules.TryNormalizeUtteranceText(text, out string normalized, out _, out var problem))
			return normalized;

		if (problem == EditTextProblem.TooLong &&
			TranscriptEditRules.TryNormalizeUtteranceText(text![..10_000], out normalized, out _))
			return normalized;

		return null;
	}

	private static OverlapDecision Build(int main, OverlapMomentState outcome, string? text, long? speaker,
		bool sameVoice, double? own, double? bestOther, double? secondBest, bool candidate, long? best, OverlapDecisionInput input)
	{
		long? transferGroup = candidate && !input.MainMovedManually ? best : null;
		long? hintGroup = candidate && input.MainMovedManually ? best : null;
		return new OverlapDecision(
			main, outcome, text, speaker, transferGroup, hintGroup, sameVoice, own, bestOther, secondBest);
	}

	private static (double? Own, double? Other, long? Transfer) CheckMainVoice(
		OverlapDecisionInput input, OverlapRules rules, float[]? mainVector,
		KeyValuePair<long, OverlapCentroid>[] groups)
	{
		if (mainVector == null)
			return (null, null, null);

		double? own = OwnCosine(input, rules, mainVector);
		var (other2, transfer) = BestGroup(mainVector, groups,
			group => group.Key != input.OwnGroup && group.Value.Weight >= rules.MinTransferCentroidSamples);
		return (own, other2, transfer);
	}

	/// <summary>Косинусное сходство реплики с собственным костяком её голоса
	/// (без самой реплики, если она уже учтена в нём); null — если в костяке мало сэмплов.</summary>
	private static double? OwnCosine(OverlapDecisionInput input, OverlapRules rules, float[] mainVector)
	{
		if (!input.Centroids.TryGetValue(input.OwnGroup, out OverlapCentroid? own))
			return null;

		double[] sum = [.. own.Sum];
		long weight = own.Weight;
		float[]? utterance = input.MainUtteranceVector;
		if (utterance != null)
		{
			if (utterance.Length != sum.Length)
				throw new ArgumentException("Вектор реплики и центроид должны быть одной длины.");
			for (int i = 0; i < sum.Length; i++)
				sum[i] -= input.MainSamples * (double)utterance[i];
			weight -= input.MainSamples;
		}

		return weight >= rules.MinTransferCentroidSamples ? Cosine(mainVector, sum) : null;
	}

	/// <summary>Лучший по сходству костяк голоса; ничья — меньший номер группы.</summary>
	private static (double? Similarity, long? Group) BestGroup(
		float[] vector, KeyValuePair<long, OverlapCentroid>[] groups, Func<KeyValuePair<long, OverlapCentroid>, bool> accept)
	{
		double? best = null;
		long? group = null;
		foreach (var entry in groups)
		{
			if (!accept(entry)) continue;
			double? value = Cosine(vector, entry.Value.Sum);
			if (value == null) continue;
			if (best == null || value.Value > best.Value)
			{
				best = value;
				group = entry.Key;
			}
		}
		return (best, group);
	}

	/// <summary>Косинус между вектором и суммой векторов костяка.
	/// Норма меньше <see cref="MinNorm"/> — null.</summary>
	private static double? Cosine(float[] vector, double[] sum)
	{
		if (vector.Length != sum.Length)
			throw new ArgumentException("Вектор и центроид должны быть одной длины.");

		double dot = 0, na = 0, nb = 0;
		for (int i = 0; i < sum.Length; i++)
		{
			double a = vector[i];
			dot += a * sum[i];
			na += a * a;
			nb += sum[i] * sum[i];
		}
		na = Math.Sqrt(na);
		nb = Math.Sqrt(nb);
		return na <= MinNorm || nb <= MinNorm ? null : dot / (na * nb);
	}
}
