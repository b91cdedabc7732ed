namespace torraVik.Core.Transcription;

using System.Text;
using System.Threading.Channels;
using torraVik.Core.Audio;
using torraVik.Core.Speech;

/// <summary>
/// Owns the bounded boundary between speech detection and speech-to-text.
///
/// <para>
/// <b>Threading contract.</b> Producers never decode. They enqueue a
/// <see cref="SpeechSegment"/> with <see cref="Enqueue"/> or <see cref="EnqueueAsync"/>;
/// a single dedicated background thread pops segments in FIFO order and runs the
/// recognizer, so utterance order is preserved.
/// </para>
/// <para>
/// <b>Backpressure.</b> The channel is bounded. Live mode drops the <i>oldest</i>
/// queued segment when full, so capture never stalls and a backlog behind a slow
/// engine cannot grow without bound. Drain mode waits instead, so every recorded
/// segment is eventually transcribed. Either way nothing is dropped silently:
/// drops are counted.
/// </para>
/// </summary>
sealed class SttWorker {
    // ------------------------------------------------------------------ construction

    const long TicksPerSample = TimeSpan.TicksPerSecond / 16000;

    readonly ISpeechRecognizer _recognizer;
    readonly Channel<SpeechSegment> _queue;
    readonly TimeProvider _timeProvider;
    readonly long _origin100ns;
    readonly bool _live;
    readonly Action<Utterance> _publish;
    readonly Action<Exception> _onFault;
    readonly Action<AudioChannelKind, string> _onAudioFailed;
    readonly CancellationToken _abort;
    readonly Thread _thread;

    long _sequence;
    long _queuedSamples;
    long _droppedSegments;
    long _droppedSamples;
    long _abortedSegments;
    long _published;
    long _emptyResults;
    long _decodeTicks;
    long _decodedSamples;
    volatile bool _drainAborted;
    IUtteranceAudioSink? _audio;
    readonly TaskCompletionSource _finished = new(TaskCreationOptions.RunContinuationsAsynchronously);

    public LatencyStatistics Latency { get; } = new();

    public SttWorker(
        ISpeechRecognizer recognizer,
        int capacity,
        TimeProvider timeProvider,
        long origin100ns,
        bool live,
        Action<Utterance> publish,
        Action<Exception> onFault,
        IUtteranceAudioSink? audio,
        Action<AudioChannelKind, string> onAudioFailed,
        CancellationToken abort) {
        _recognizer = recognizer;
        _timeProvider = timeProvider;
        _origin100ns = origin100ns;
        _live = live;
        _publish = publish;
        _onFault = onFault;
        _audio = audio;
        _onAudioFailed = onAudioFailed;
        _abort = abort;

        // Live mode evicts the oldest segment and counts it; drain mode waits for room.
        _queue = Channel.CreateBounded<SpeechSegment>(new BoundedChannelOptions(capacity) {
            FullMode = live ? BoundedChannelFullMode.DropOldest : BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        }, live ? new Action<SpeechSegment>(OnDropped) : null);

        _thread = new Thread(Run) {
            Name = "torraVik STT",
            IsBackground = true,
            Priority = ThreadPriority.Normal
        };
    }

    // ------------------------------------------------------------------ status

    public Task Finished => _finished.Task;
    public int QueueLength => _queue.Reader.Count;
    public TimeSpan QueuedAudio => AudioTimestamp.ToTime(Volatile.Read(in _queuedSamples));
    public long DroppedSegments => Volatile.Read(in _droppedSegments);
    public long DroppedSamples => Volatile.Read(in _droppedSamples);
    public long AbortedSegments => Volatile.Read(in _abortedSegments);
    public long UtterancesPublished => Volatile.Read(in _published);
    public long EmptyResults => Volatile.Read(in _emptyResults);

    /// <summary>Decode time ÷ processed audio time (&lt; 1 means faster than real time).</summary>
    public double RealTimeFactor {
        get {
            long samples = Volatile.Read(in _decodedSamples);
            if (samples == 0) {
                return 0;
            }

            long ticks = samples * TicksPerSample;
            return (double)Volatile.Read(in _decodeTicks) / ticks;
        }
    }

    // ------------------------------------------------------------------ API

    public void Start() => _thread.Start();

    /// <summary>Non-blocking. Safe to call from the capture callback thread.</summary>
    public void Enqueue(SpeechSegment segment) {
        Interlocked.Add(ref _queuedSamples, segment.Samples.Length);
        if (!_queue.Writer.TryWrite(segment)) {
            // Channel already completed/closed (only during shutdown). Nothing was
            // accepted, so neither the backlog nor any drop counter may move.
            Interlocked.Add(ref _queuedSamples, -segment.Samples.Length);
        }
    }

    /// <summary>
    /// Waits for room, observing the caller's cancellation token, then hands the
    /// segment to the STT thread.
    /// </summary>
    public async ValueTask EnqueueAsync(SpeechSegment segment, CancellationToken cancellationToken) {
        Interlocked.Add(ref _queuedSamples, segment.Samples.Length);

        // Count the segment as consumed only after the channel accepts it. Otherwise
        // a cancellation/completion during the wait leaves a phantom backlog.
        bool queued = false;
        try {
            await _queue.Writer.WriteAsync(segment, cancellationToken).ConfigureAwait(false);
            queued = true;
        } catch (ChannelClosedException) {
            // The queue was closed by shutdown; the reservation is released below.
        } finally {
            if (!queued) {
                Interlocked.Add(ref _queuedSamples, -segment.Samples.Length);
            }
        }
    }

    /// <summary>No more segments will arrive; the worker finishes its backlog and stops.</summary>
    public void Complete() => _queue.Writer.TryComplete();

    /// <summary>
    /// Converts an overdue drain into a stop: the worker still finishes the one
    /// decode already in flight, then discards rather than decodes any further backlog.
    /// </summary>
    public void AbortDrain() => _drainAborted = true;

    /// <summary>
    /// Collapses whitespace runs (including line feeds, paragraph breaks and vertical
    /// tabs) to single spaces and drops leading and trailing whitespace.
    /// </summary>
    internal static string NormalizeText(string? text) {
        if (string.IsNullOrEmpty(text)) {
            return string.Empty;
        }

        var builder = new StringBuilder(text.Length);
        bool pendingSpace = false;
        foreach (char ch in text) {
            if (char.IsWhiteSpace(ch)) {
                pendingSpace = builder.Length > 0;
            } else {
                if (pendingSpace) {
                    builder.Append(' ');
                    pendingSpace = false;
                }
                builder.Append(ch);
            }
        }
        return builder.ToString();
    }

    void OnDropped(SpeechSegment dropped) {
        Interlocked.Increment(ref _droppedSegments);
        Interlocked.Add(ref _droppedSamples, dropped.Samples.Length);
        Interlocked.Add(ref _queuedSamples, -dropped.Samples.Length);
    }

    // ------------------------------------------------------------------ worker thread

    void Run() {
        try {
            // Wait for work, then take everything that is readable.
            while (WaitForSegments()) {
                while (_queue.Reader.TryRead(out SpeechSegment segment)) {
                    Interlocked.Add(ref _queuedSamples, -segment.Samples.Length);
                    if (_drainAborted) {
                        // Drain budget already spent: discard instead of decoding the
                        // whole recorded backlog, so shutdown time stays bounded.
                        Interlocked.Increment(ref _abortedSegments);
                        continue;
                    }
                    Process(segment);
                }
            }
        } catch (OperationCanceledException) when (_abort.IsCancellationRequested) {
            // Aborted by the token owner: nothing left to report.
        } catch (Exception exception) {
            _onFault(exception is SpeechEngineException ? exception : new SpeechEngineException("Сбой распознавания речи: " + exception.Message, exception));
        } finally {
            // No further writes are accepted once the worker stops.
            _queue.Writer.TryComplete();
            _finished.TrySetResult();
        }
    }

    bool WaitForSegments() => _queue.Reader.WaitToReadAsync(_abort).AsTask().GetAwaiter().GetResult();

    void Process(SpeechSegment segment) {
        long start = _timeProvider.GetTimestamp();
        RecognitionResult result = _recognizer.Recognize(segment.Samples);
        TimeSpan elapsed = _timeProvider.GetElapsedTime(start);
        Volatile.Write(ref _decodeTicks, _decodeTicks + elapsed.Ticks);
        Volatile.Write(ref _decodedSamples, _decodedSamples + segment.Samples.Length);

        string text = NormalizeText(result.Text);
        if (text.Length == 0) {
            Interlocked.Increment(ref _emptyResults);
            return;
        }

        long endIndex = segment.StartIndex + segment.Samples.Length;
        TimeSpan? latency = null;
        if (_live) {
            long endAbsolute100ns = _origin100ns + endIndex * TicksPerSample;
            latency = TimeSpan.FromTicks(Math.Max(0, AudioTimestamp.Now(_timeProvider) - endAbsolute100ns));
            Latency.Add(latency.Value);
        }

        var utterance = new Utterance(
            ++_sequence,
            segment.Channel,
            SpeakerRoles.ForChannel(segment.Channel, false),
            AudioTimestamp.ToTime(segment.StartIndex),
            AudioTimestamp.ToTime(endIndex),
            text,
            latency);

        Interlocked.Increment(ref _published);
        _publish(utterance);
        WriteUtteranceAudio(utterance, segment);
    }

    /// <summary>
    /// Appends one accepted segment's PCM to the recording sink for its channel, when a
    /// sink is present. A failing write turns recording off and is reported once;
    /// transcription continues unaffected. The recording is the segment itself —
    /// bounded to the VAD segment, never the whole talk.
    /// </summary>
    void WriteUtteranceAudio(Utterance utterance, SpeechSegment segment) {
        IUtteranceAudioSink? audio = _audio;
        if (audio is null) {
            return;
        }

        try {
            if (audio.Accepts(segment.Channel)) {
                audio.Write(utterance, segment.StartIndex, segment.Samples);
            }
        } catch (Exception exception) {
            _audio = null;
            _onAudioFailed(segment.Channel, exception.Message);
        }
    }
}
