/*
 * Feeds a fixed series of transcript events to a live SessionOutput and checks the two files it
 * writes: the Markdown transcript and the JSONL event log. The output directory is named after the
 * session start time. Opening a second output for the same start makes it take a suffixed name
 * instead of reusing the first one.
 */
using System.Text.Json;
using torraVik.Core.Audio;
using torraVik.Core.Output;
using torraVik.Core.Transcription;

namespace torraVik.Tests.Core.Export;

/// <summary>Файлы результатов живой сессии: JSONL и Markdown в своём каталоге.</summary>
public sealed class SessionOutputTests
{
    [Fact]
    public async Task LiveSession_WritesJsonlAndTimeSortedMarkdown()
    {
        string root = Path.Combine(Path.GetTempPath(), "torravik-output-" + Guid.NewGuid().ToString("N"));
        // This start time determines the directory name asserted below.
        var info = new SessionInfo(new DateTimeOffset(2026, 3, 2, 10, 15, 0, TimeSpan.Zero), "1.0.0", "Оба канала", "recognizer", "vad",
            new Dictionary<AudioChannelKind, string> { [AudioChannelKind.Microphone] = "Гарнитура" });
        // The remote line (start 1.1 s) is written before the mic line (start 0.1 s). The Markdown
        // must sort them by start time, while the JSONL keeps arrival order.
        TranscriptEvent[] events =
        [
            new SessionStateChanged(TimeSpan.Zero, SessionState.Running),
            new UtteranceRecognized(TimeSpan.FromSeconds(2), new Utterance(2, AudioChannelKind.Loopback, SpeakerRole.Remote,
                TimeSpan.FromSeconds(1.1), TimeSpan.FromSeconds(1.9), "Добрый день", null)),
            new UtteranceRecognized(TimeSpan.FromSeconds(2.1), new Utterance(1, AudioChannelKind.Microphone, SpeakerRole.Me,
                TimeSpan.FromSeconds(0.1), TimeSpan.FromSeconds(0.9), "Привет", TimeSpan.FromMilliseconds(250))),
            new SessionStateChanged(TimeSpan.FromSeconds(3), SessionState.Stopped, "остановлено"),
        ];

        await using (SessionOutput output = await SessionOutput.CreateAsync(root, info, CancellationToken.None))
        {
            foreach (TranscriptEvent transcriptEvent in events)
            {
                // A null return means the event was written without a failure.
                Assert.Null(await output.WriteAsync(transcriptEvent, CancellationToken.None));
            }

            Assert.Equal(Path.Combine(root, "2026-03-02_10-15-00"), output.DirectoryPath);
            Assert.Empty(output.Failures);
        }

        string directory = Path.Combine(root, "2026-03-02_10-15-00");
        // "Я" comes first because it starts at 0.1 s, and 1.1 s shows as [00:01]. The footer's
        // duration matches the 3 s of the stop event, and it counts one line per role.
        Assert.Equal(
            "# Созвон 02.03.2026 10:15\n\nРежим: Оба канала · Микрофон: Гарнитура · Распознавание: recognizer\n\n"
            + "**[00:00] Я:** Привет\n\n**[00:01] Собеседник:** Добрый день\n\n"
            + "---\nДлительность 00:00:03 · реплик: Я — 1, Собеседник — 1\n",
            File.ReadAllText(Path.Combine(directory, SessionOutput.MarkdownFileName)));

        JsonElement[] lines = File.ReadAllLines(Path.Combine(directory, SessionOutput.JsonlFileName))
            .Select(line => JsonDocument.Parse(line).RootElement).ToArray();
        // Four events give five lines, because a session_started line with the session info comes
        // first.
        Assert.Equal(["session_started", "session_state", "utterance", "utterance", "session_state"],
            lines.Select(line => line.GetProperty("type").GetString()));
        Assert.Equal(JsonlTranscriptWriter.FormatId, lines[0].GetProperty("format").GetString());
        Assert.Equal("Гарнитура", lines[0].GetProperty("inputs").GetProperty("microphone").GetString());
        // lines[2] is the first utterance that arrived, the remote one: 1.1 s is written as 1100
        // ms, and its missing latency becomes JSON null.
        Assert.Equal(("loopback", "remote", 1100L, JsonValueKind.Null),
            (lines[2].GetProperty("channel").GetString(), lines[2].GetProperty("role").GetString(),
             lines[2].GetProperty("start_ms").GetInt64(), lines[2].GetProperty("latency_ms").ValueKind));
        Assert.Equal(("stopped", "остановлено"), (lines[4].GetProperty("state").GetString(), lines[4].GetProperty("reason").GetString()));

        // Каталог сессии не переиспользуется: вторая сессия той же минуты получает следующий суффикс.
        await using (SessionOutput again = await SessionOutput.CreateAsync(root, info, CancellationToken.None))
        {
            // The same start time yields the same base name, so the second output gets the _2
            // suffix.
            Assert.Equal(directory + "_2", again.DirectoryPath);
        }

        // Cleanup runs only if every assertion above passed.
        Directory.Delete(root, recursive: true);
    }
}
