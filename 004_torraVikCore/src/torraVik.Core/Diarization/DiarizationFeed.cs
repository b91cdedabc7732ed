/*
 * Passes utterance audio blocks for one channel to a DiarizationAudioWriter. One lock guards the
 * writer and the enabled, faulted and disposed flags, and the property getters take it too. The
 * writer is created when the feed is built enabled, or when it is switched on. Switching the feed
 * off abandons and disposes the writer. An IOException while writing marks the feed faulted, and
 * it then drops blocks until SetEnabled turns it off and on again. Dispose closes the writer
 * without abandoning it, and later writes are ignored.
 */
using System.IO;
using torraVik.Core.Audio;
using torraVik.Core.Transcription;

namespace torraVik.Core.Diarization;

// Дорожка звука для разметки: принимает блоки реплик своего канала и пишет их
// через DiarizationAudioWriter. Выключенная, сломанная или закрытая дорожка
// блоки молча пропускает.
public sealed class DiarizationFeed : IUtteranceAudioSink, IDisposable
{
    private readonly string _path;
    private readonly AudioChannelKind _channel;
    /// <summary>
    /// Null while the feed is disabled and after Dispose; EnsureWriterLocked creates it again only
    /// while the feed is not disposed.
    /// </summary>
    private DiarizationAudioWriter? _writer;
    private bool _enabled;
    private bool _disposed;
    /// <summary>
    /// Set only when a write throws IOException, and cleared only when SetEnabled switches the feed
    /// from off to on.
    /// </summary>
    private bool _faulted;
    private readonly Lock _gate = new();

    public DiarizationFeed(string path, AudioChannelKind channel, bool enabled = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        _path = path;
        _channel = channel;
        _enabled = enabled;
        // A feed built disabled creates no writer until SetEnabled(true).
        if (enabled) _writer = new DiarizationAudioWriter(path, channel);
    }

    public string Path => _path;
    public AudioChannelKind Channel => _channel;

    public bool IsEnabled
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _enabled;
        }
    }

    public long AudioBytes
    {
        get
        {
            using var scope = _gate.EnterScope();
            // Counts come from the current writer only, so they read zero after disabling or
            // Dispose, and they restart from zero when the feed is enabled again.
            return _writer?.AudioBytes ?? 0L;
        }
    }

    public int Blocks
    {
        get
        {
            using var scope = _gate.EnterScope();
            return _writer?.Blocks ?? 0;
        }
    }

    // Дорожка не принимает блоки, если она выключена, сломана или закрыта, а также
    // блоки чужого канала.
    public bool Accepts(AudioChannelKind channel)
    {
        using var scope = _gate.EnterScope();
        return _enabled && !_faulted && !_disposed && _channel == channel;
    }

    public void Write(Utterance utterance, long startSample, float[] samples)
    {
        ArgumentNullException.ThrowIfNull(utterance);
        ArgumentNullException.ThrowIfNull(samples);

        using var scope = _gate.EnterScope();
        // Blocks from another channel are dropped silently here, while the sequence overload below
        // does not check the channel.
        if (!_enabled || _faulted || _disposed || _channel != utterance.Channel) return;
        try
        {
            // Creates the writer if it is still missing; exceptions thrown while creating it are
            // handled by the same catch as write failures.
            EnsureWriterLocked();
            _writer!.Write(utterance, startSample, samples);
        }
        catch (IOException)
        {
            // Only IOException is absorbed, and the feed then drops every later block; any other
            // exception reaches the caller.
            _faulted = true;
        }
    }

    public void Write(long sequence, long startSample, float[] samples)
    {
        ArgumentNullException.ThrowIfNull(samples);

        using var scope = _gate.EnterScope();
        if (!_enabled || _faulted || _disposed) return;
        try
        {
            EnsureWriterLocked();
            _writer!.Write(sequence, startSample, samples);
        }
        catch (IOException)
        {
            _faulted = true;
        }
    }

    // Выключение отменяет и закрывает запись, включение создаёт чистую дорожку —
    // старые блоки туда не возвращаются.
    public void SetEnabled(bool enabled)
    {
        using var scope = _gate.EnterScope();
        // Calling with the current value does nothing, so enabling a feed that is already enabled
        // but faulted leaves the fault in place.
        if (_enabled == enabled) return;
        _enabled = enabled;
        if (enabled)
        {
            _faulted = false;
            EnsureWriterLocked();
        }
        else if (_writer is not null)
        {
            // Unlike Dispose(), disabling abandons the writer before disposing it.
            _writer.Abandon();
            _writer.Dispose();
            _writer = null;
        }
    }

    /// <summary>
    /// Abandons the current writer but keeps it in place and leaves all flags unchanged.
    /// </summary>
    public void Abandon()
    {
        using var scope = _gate.EnterScope();
        DiarizationAudioWriter? writer = _writer;
        if (writer is null) return;
        writer.Abandon();
    }

    public void Dispose()
    {
        using var scope = _gate.EnterScope();
        if (_disposed) return;
        // The flag is set first, so a second call returns early and the writer is disposed only
        // once.
        _disposed = true;
        _writer?.Dispose();
        _writer = null;
    }

    /// <summary>
    /// The caller must hold _gate; after Dispose no writer is created.
    /// </summary>
    private void EnsureWriterLocked()
    {
        if (_writer is null && !_disposed)
            _writer = new DiarizationAudioWriter(_path, _channel);
    }
}
