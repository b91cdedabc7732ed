namespace torraVik.Core.Transcription;

using torraVik.Core.Audio;
using torraVik.Core.Speech;

/// <summary>
/// A <see cref="ITimelineSink"/> that segments one channel's speech with the neural
/// Silero detector.
///
/// <para>
/// <b>Timing model.</b> The detector works on <em>fixed</em>-size windows and reports
/// 0-based sample indices on the stream it was fed. The capture timeline, meanwhile,
/// delivers samples and silence fills in pieces that share no alignment with those
/// windows. The segmenter therefore re-buffers the timeline into its own exact window
/// grid, and keeps a logical offset (the timeline index of the detector's sample 0)
/// that is rebased at every VAD reset. Every segment it emits is already in the
/// timeline's domain.
/// </para>
/// </summary>
sealed class SpeechSegmenter : ITimelineSink {
    // ------------------------------------------------------------------ construction

    readonly AudioChannelKind _channel;
    readonly IVoiceActivityDetector _vad;
    readonly Action<SpeechSegment> _onSegment;

    readonly float[] _window;                 // one VAD frame under assembly
    readonly float[] _zeros;                  // shared padding source, avoids per-call allocation
    readonly long _hardMaxBeforeFlush;        // split point, in *detector* samples from utterance start
    readonly long _resetAfter;                // fed samples after which a silence triggers the periodic reset
    readonly long _pauseResetAfter;           // prolonged-silence level that triggers the pause reset; 0 = disabled
    readonly int _warmupWindows;              // history replayed after a prolonged-silence reset
    readonly float[]? _recent;                // last fed decoder inputs; null when warm-up is unavailable
    readonly float[]? _warmupWindow;          // one reusable replay slot
    int _recentPos;
    readonly VadInputLeveler? _leveler;       // bounds the level fed to the detector; null = feed as-is
    readonly float[]? _vadWindow;             // leveled window fed to the detector
    readonly float[]? _ring;                  // recent original audio, for segment restoration
    int _windowFill;                          // samples buffered toward the next frame
    int _ringPos;

    // ------------------------------------------------------------------ timing state

    long _vadBase = 0;                        // timeline index of the detector's sample 0
    long _fed = 0;                            // detector samples fed since the last reset
    long _speechStartFed = NoSpeech;          // _fed value of current utterance start, or none
    long _quiet = 0;                          // consecutive quiet samples
    bool _pauseResetDone;                     // prolonged-silence reset already done this pause

    // Extra ring capacity beyond the longest segment: two seconds at 16 kHz.
    const int RingMargin = 32000;
    const int NoSpeech = -1;
    const int SampleRate = 16000;
    /// <summary>
    /// 10,000,000 / 16000 = 625 ticks per sample. Duration-to-sample conversions truncate.
    /// </summary>
    const long TicksPerSample = TimeSpan.TicksPerSecond / SampleRate;

    /// <summary>Segments handed to the consumer.</summary>
    public long SegmentsProduced { get; private set; }

    /// <summary>
    /// Times the segmenter split a continuous utterance at <c>HardMaxSegment</c>: it
    /// forced the VAD to close an utterance that was still flowing. Every such split is
    /// a candidate for text lost at the seam.
    /// </summary>
    public long ForcedSplits { get; private set; }

    /// <summary>Times the Silero context was recycled mid-stream.</summary>
    public int ResetCount { get; private set; }

    /// <summary>Times the context was recycled after prolonged silence.</summary>
    public int PauseResetCount { get; private set; }

    public SpeechSegmenter(AudioChannelKind channel, IVoiceActivityDetector vad, VadOptions options, Action<SpeechSegment> onSegment) {
        ArgumentNullException.ThrowIfNull(vad);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(onSegment);
        // Reject a configuration the segmenter cannot run with.
        options.ValidateSegmentation();

        _channel = channel;
        _vad = vad;
        _onSegment = onSegment;
        _window = new float[vad.WindowSize];
        _zeros = new float[vad.WindowSize * 8];

        long hardMax = options.HardMaxSegment.Ticks / TicksPerSample;
        // The split fires two windows plus MinSpeechDuration before HardMaxSegment. For 30 s, a
        // 512-sample window and 250 ms: 480000 - (1024 + 4000) = 474976 detector samples.
        _hardMaxBeforeFlush = hardMax - (2L * vad.WindowSize + options.MinSpeechDuration.Ticks / TicksPerSample);
        _resetAfter = options.ResetInterval.Ticks / TicksPerSample;
        _pauseResetAfter = options.ResetAfterPause.Ticks / TicksPerSample;
        long warmupSamples = options.ResetWarmup.Ticks / TicksPerSample;
        // Ceiling division. 100 ms is 1600 samples, and with a 512-sample window that gives (1600
        // + 511) / 512 = 4 windows.
        _warmupWindows = (int)((warmupSamples + vad.WindowSize - 1) / vad.WindowSize);
        // The history buffer exists only when warm-up and the pause reset are both enabled.
        // Otherwise no replay ever happens.
        if (_warmupWindows > 0 && _pauseResetAfter > 0) {
            _recent = new float[_warmupWindows * vad.WindowSize];
            _warmupWindow = new float[vad.WindowSize];
        }

        // Only when leveling is configured; the microphone needs its own opt-in.
        bool levelThisChannel = options.LevelInput
            && (channel != AudioChannelKind.Microphone || options.LevelMicrophoneInput);
        if (levelThisChannel) {
            _leveler = new VadInputLeveler(options.InputTargetLevelDbfs, options.InputMaxGainDb,
                options.InputGainReleaseDbPerSecond, SampleRate);
            _vadWindow = new float[vad.WindowSize];
            long capacity = Math.Max(hardMax,
                options.MaxSpeechDuration.Ticks / TicksPerSample) + RingMargin;
            _ring = GC.AllocateArray<float>((int)capacity, pinned: true);
        }
    }

    /// <summary>
    /// startIndex is ignored. The segmenter tracks position itself through _vadBase + _fed, so gaps
    /// must arrive as Silence or Discontinuity.
    /// </summary>
    public void Samples(ReadOnlySpan<float> samples, long startIndex) => Append(samples);

    public void Silence(int count, long startIndex) {
        while (count > 0) {
            // Long gaps are fed in pieces of at most eight windows from the shared zero buffer.
            // Append only reads that buffer.
            int n = Math.Min(count, _zeros.Length);
            Append(_zeros.AsSpan(0, n));
            count -= n;
        }
    }

    public void Discontinuity(long newIndex) {
        // Drain the previous timeline's remaining samples through its real context
        // before the reset can discard any partial window.
        FeedPaddedWindow();
        _vad.Flush();
        Drain();
        _vad.Reset();
        ResetCount++;

        _vadBase = newIndex;
        _fed = 0;
        _speechStartFed = NoSpeech;
        _quiet = 0;
        _pauseResetDone = false;
    }

    public void Flush() => Complete();

    public void Complete() {
        // A partial window at end of input is zero-padded, so the final partial
        // real-time block is not left stranded.
        FeedPaddedWindow();
        _vad.Flush();
        Drain();
    }

    // ------------------------------------------------------------------ framing

    void Append(ReadOnlySpan<float> samples) {
        while (samples.Length > 0) {
            int take = Math.Min(_window.Length - _windowFill, samples.Length);
            samples[..take].CopyTo(_window.AsSpan(_windowFill));
            _windowFill += take;
            samples = samples[take..];

            if (_windowFill == _window.Length) {
                _windowFill = 0;
                ProcessWindow();
            }
        }
    }

    void ProcessWindow() {
        FeedWindow();

        if (_vad.IsSpeechDetected) {
            _quiet = 0;
            _pauseResetDone = false;
            if (_speechStartFed == NoSpeech) {
                // _fed already includes this window, so the utterance starts one window earlier.
                // The result is never negative, which keeps -1 free as the sentinel.
                _speechStartFed = _fed - _window.Length;  // current window starts in speech
            }
            // Bounded working memory: slice an overlong utterance.
            if (_fed - _speechStartFed >= _hardMaxBeforeFlush) {
                _vad.Flush();
                _speechStartFed = NoSpeech;
                ForcedSplits++;    // a seam with no quiet moment to split at
            }
        } else {
            _speechStartFed = NoSpeech;
            _quiet += _window.Length;

            // Prolonged-silence reset: recycle the Silero context once per quiet pause,
            // replaying a short window of recent quiet input first. Checked before the
            // periodic reset.
            if (_pauseResetAfter > 0 && !_pauseResetDone && _quiet >= _pauseResetAfter) {
                ResetVad(warmup: true);
                PauseResetCount++;
                _pauseResetDone = true;
            }
            // Periodic clean-up reset at a silence boundary, without warm-up replay.
            else if (_fed >= _resetAfter) {
                ResetVad();
            }
        }

        Drain();
    }

    void FeedPaddedWindow() {
        if (_windowFill == 0) {
            return;
        }

        // The padding is counted in _fed as a full window, like real samples.
        _window.AsSpan(_windowFill).Clear();
        _windowFill = 0;
        FeedWindow();
    }

    /// <summary>
    /// Hands one completed real-time window to the network. With leveling configured the
    /// detector reads the bounded copy while the ring keeps the original, under the same
    /// timeline index, so the audio later cut into a segment is unchanged.
    /// </summary>
    void FeedWindow() {
        float[] vadInput = _window;
        if (_leveler is not null && _vadWindow is not null) {
            WriteRing(_window);
            _leveler.Process(_window, _vadWindow);
            vadInput = _vadWindow;
        }

        _vad.AcceptWindow(vadInput);
        if (_recent is not null) {
            // _recent is a whole number of windows and is written one window at a time, so this
            // copy never wraps. It stores the leveled input, which is why the replay skips the
            // leveler.
            vadInput.CopyTo(_recent, _recentPos);
            _recentPos = (_recentPos + vadInput.Length) % _recent.Length;
        }
        _fed += _window.Length;
    }

    /// <summary>
    /// Drains pending segments, recycles the Silero net (its LSTM state accumulates
    /// with continuous input) and rebases the logical offset by the samples fed in the
    /// epoch being left. Segment indices are reset-epoch-relative, so anything drained
    /// before the rebase still maps with the old base.
    /// </summary>
    /// <param name="warmup">
    /// Replay the recent decoder inputs into the fresh context after re-basing. Ignored
    /// (and nothing replayed) when warm-up is unavailable.
    /// </param>
    void ResetVad(bool warmup = false) {
        Drain();                       // close out anything the network already finished
        _vad.Reset();
        ResetCount++;
        // The base must advance by _fed before _fed is zeroed. Otherwise later segment indices
        // would map to earlier timeline positions.
        _vadBase += _fed;
        _fed = 0;

        // Replay no more history than the quiet stretch that just ended.
        int replayWindows = warmup && _recent is not null
            ? (int)Math.Min(_warmupWindows, _quiet / _window.Length)
            : 0;
        _quiet = 0;

        // Replay seeds the zero context with continuous recent quiet input, so the
        // decoder's first live window sees a warmed-up state.
        if (replayWindows > 0) {
            WarmUp(replayWindows);
        }
    }

    /// <summary>
    /// Feeds the last <paramref name="windows"/> decoder inputs through the detector,
    /// oldest first, into a fresh context. They are already leveled, so the leveler is
    /// bypassed for the replay.
    /// </summary>
    void WarmUp(int windows) {
        int capacity = _window.Length;
        // C# remainder keeps the sign, hence the double modulo. With _recent holding 4 windows of
        // 512 (2048), _recentPos 512 and 3 windows: 512 - 1536 = -1024, which maps to 1024, so the
        // windows are read from 1024, 1536, then 0.
        int start = ((_recentPos - windows * capacity) % _recent!.Length + _recent.Length) % _recent.Length;
        for (int i = 0; i < windows; i++) {
            Array.Copy(_recent, (start + i * capacity) % _recent.Length, _warmupWindow!, 0, capacity);
            _vad.AcceptWindow(_warmupWindow!);
        }

        long replayed = (long)windows * capacity;
        // The next live index is _vadBase + _fed. Setting _fed to the replayed count and lowering
        // _vadBase by the same amount leaves it unchanged: base 1000 and 3 x 512 replayed gives
        // 1000 - 1536 + 1536.
        _fed = replayed;           // replayed samples are accounted like any others
        _vadBase -= replayed;      // …so the logical offset stays aligned
        _speechStartFed = NoSpeech;  // re-derived on the next speech window
        Drain();                     // closes any segment the replay left running
    }

    // ------------------------------------------------------------------ bounded segments

    void WriteRing(float[] window) {
        // The ring length need not be a multiple of the window, so a write may wrap. The second
        // copy is empty when it does not.
        int first = Math.Min(window.Length, _ring!.Length - _ringPos);
        window.AsSpan(0, first).CopyTo(_ring.AsSpan(_ringPos));
        window.AsSpan(first).CopyTo(_ring);
        _ringPos = (_ringPos + window.Length) % _ring.Length;
    }

    /// <summary>
    /// Swaps a segment produced from the leveled copy back to the original audio. The
    /// ring holds the recent original samples ending at the detector's write head,
    /// which is <c>_fed</c> in the same (epoch-relative) coordinate as the segment
    /// indices. Overwritten context falls back to the leveled samples the detector
    /// actually matched.
    /// </summary>
    void RestoreOriginal(VadSegment segment) {
        int length = segment.Samples.Length;
        long age = _fed - segment.Start;        // how many samples ago SEGMENT START was written
        // Restore only if the segment start is still inside the ring (age <= capacity) and the
        // whole segment lies behind the write head (age >= length). Otherwise the leveled samples
        // stay.
        if (_ring is null || age > _ring.Length || age < length) {
            return;
        }

        // This is the ring position of the segment start, computed age samples behind _ringPos and
        // kept non-negative.
        int first = (int)(((_ringPos - age) % _ring.Length + _ring.Length) % _ring.Length);
        int head = Math.Min(length, _ring.Length - first);
        _ring.AsSpan(first, head).CopyTo(segment.Samples);
        _ring.AsSpan(0, length - head).CopyTo(segment.Samples.AsSpan(head));
    }

    void Drain() {
        while (_vad.TryDequeue(out VadSegment segment)) {
            // The detector is done with the leveled copy.
            if (_leveler is not null) {
                RestoreOriginal(segment);
            }

            SegmentsProduced++;
            // Segment indices are epoch-relative; _vadBase maps them to the timeline.
            _onSegment(new SpeechSegment(_channel, _vadBase + segment.Start, segment.Samples));
        }
    }
}
