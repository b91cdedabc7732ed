/*
 * Fans one utterance's audio out to a fixed list of sinks. Write passes the audio to each sink
 * that accepts the utterance's channel, in list order, and Accepts is true when at least one sink
 * accepts the channel. Dispose disposes the members that implement IDisposable.
 */
namespace torraVik.Core.Transcription;

/// <summary>
/// Раздаёт звук высказывания всем sink'ам, принимающим его канал, в порядке регистрации.
/// </summary>
public sealed class CompositeUtteranceAudioSink : IUtteranceAudioSink, IDisposable
{
    private readonly IReadOnlyList<IUtteranceAudioSink> _sinks;

    public CompositeUtteranceAudioSink(IReadOnlyList<IUtteranceAudioSink> sinks)
    {
        ArgumentNullException.ThrowIfNull(sinks);
        _sinks = sinks;
    }

    /// <summary>
    /// The array itself serves as the list, so later changes to it are seen by this sink.
    /// </summary>
    public CompositeUtteranceAudioSink(params IUtteranceAudioSink[] sinks)
        : this((IReadOnlyList<IUtteranceAudioSink>)sinks)
    {
    }

    /// <summary>Зарегистрированные sink'и.</summary>
    public IReadOnlyList<IUtteranceAudioSink> Sinks => _sinks;

    public bool Accepts(torraVik.Core.Audio.AudioChannelKind channel)
    {
        for (var i = 0; i < _sinks.Count; i++)
        {
            if (_sinks[i].Accepts(channel))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each sink is asked again on every call; an exception from one sink ends the loop, so the
    /// sinks after it miss that utterance.
    /// </summary>
    public void Write(Utterance utterance, long startSample, float[] samples)
    {
        ArgumentNullException.ThrowIfNull(utterance);
        ArgumentNullException.ThrowIfNull(samples);

        for (var i = 0; i < _sinks.Count; i++)
        {
            var sink = _sinks[i];
            if (sink.Accepts(utterance.Channel))
            {
                sink.Write(utterance, startSample, samples);
            }
        }
    }

    /// <summary>Освобождает sink'и, реализующие <see cref="IDisposable"/>.</summary>
    public void Dispose()
    {
        // Members are disposed in list order, and a throw stops the rest.
        for (var i = 0; i < _sinks.Count; i++)
        {
            if (_sinks[i] is IDisposable disposable)
            {
                disposable.Dispose();
            }
        }
    }
}
