/*
 * Writes diagnostic files for a diarization pass into a given directory: the input samples as a
 * 16-bit mono WAV at the format's sample rate, a JSON array of input blocks with their offsets,
 * and a JSON array of found speaker segments. Both public methods do nothing on a null directory
 * and create the directory first. They swallow IO and access errors, so a failed dump does not
 * stop the pass, but other exceptions still propagate.
 */
using System.Buffers.Binary;
using System.Text.Json;
using NAudio.Wave;

namespace torraVik.Core.Diarization;

/// <summary>
/// Диагностический дамп прохода разметки: входной звук в виде WAV 16 кГц моно, блоки входа с их
/// смещениями и найденные фрагменты.
/// </summary>
internal static class DiarizationDump
{
    public const string InputFileName = "input.wav";
    public const string BlocksFileName = "blocks.json";
    public const string SegmentsFileName = "segments.json";
    /// <summary>
    /// Size of the reusable short buffer used when converting floats to PCM16.
    /// </summary>
    private const int ChunkSamples = 16384;

    public static void WriteInput(string directory, DiarizationInput input)
    {
        if (directory is null) return;
        Try(() =>
        {
            Directory.CreateDirectory(directory);
            WriteWav(Path.Combine(directory, InputFileName), input.Samples);
            WriteBlocks(Path.Combine(directory, BlocksFileName), input);
        });
    }

    public static void WriteSegments(string directory, IReadOnlyList<SpeakerSegment> segments)
    {
        if (directory is null) return;
        Try(() =>
        {
            Directory.CreateDirectory(directory);
            using var stream = new FileStream(Path.Combine(directory, SegmentsFileName), FileMode.Create, FileAccess.Write, FileShare.Read);
            using var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
            json.WriteStartArray();
            foreach (var segment in segments)
            {
                json.WriteStartObject();
                json.WriteNumber("start_sample", segment.StartSample);
                json.WriteNumber("end_sample", segment.EndSample);
                json.WriteNumber("speaker", segment.Speaker);
                json.WriteEndObject();
            }
            json.WriteEndArray();
        });
    }

    private static void WriteWav(string path, float[] samples)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(DiarizationAudioFormat.SampleRate, 16, 1));
        var chunk = new short[ChunkSamples];
        for (var start = 0; start < samples.Length; start += ChunkSamples)
        {
            var count = Math.Min(ChunkSamples, samples.Length - start);
            for (var i = 0; i < count; i++)
                chunk[i] = (short)Math.Clamp(MathF.Round(samples[start + i] * 32768f), short.MinValue, short.MaxValue);
            writer.WriteSamples(chunk, 0, count);
        }
    }

    private static void WriteBlocks(string path, DiarizationInput input)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        using var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true });
        json.WriteStartArray();
        // Blocks[i] is paired with Offsets[i] by index, so both lists must have the same count or
        // the indexer throws.
        for (var i = 0; i < input.Blocks.Count; i++)
        {
            json.WriteStartObject();
            json.WriteNumber("seq", input.Blocks[i].Sequence);
            json.WriteNumber("offset", input.Offsets[i]);
            json.WriteNumber("length", input.Blocks[i].Samples);
            json.WriteEndObject();
        }
        json.WriteEndArray();
    }

    private static void Try(Action action)
    {
        // Only IOException and UnauthorizedAccessException are ignored; any other failure escapes
        // to the caller.
        try { action(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
