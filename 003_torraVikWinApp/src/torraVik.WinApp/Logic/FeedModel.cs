using torraVik.Core.Audio;
using torraVik.Core.Storage;
using torraVik.Core.Transcription;

namespace torraVik.WinApp.Logic;

/// <summary>
/// One line in a <see cref="FeedGroup"/>: the sentence's <see cref="Sequence"/>, its
/// start as <see cref="Timecode"/>, and its <see cref="Text"/>.
/// </summary>
public sealed record FeedLine(long Sequence, string Timecode, string Text);

/// <summary>One speaker's run: several consecutive sentences under one speaker.</summary>
public sealed record FeedGroup(int Index,
                               SpeakerRole Role,
                               string Speaker,
                               int ColorSlot,
                               string Timecode,
                               IReadOnlyList<FeedLine> Lines);

/// <summary>
/// One mutation of the feed, so the page can update the list it already has on screen
/// instead of rebuilding it for every sentence.
/// </summary>
public abstract record FeedChange;

/// <summary>A group starts: the feed's last group is a different speaker.</summary>
public sealed record FeedGroupAdded(FeedGroup Group) : FeedChange;

/// <summary>The current group gained a sentence and changed in place.</summary>
public sealed record FeedGroupReplaced(FeedGroup Group) : FeedChange;

/// <summary>Several things happened at once: repaint the whole feed.</summary>
public sealed record FeedReset(IReadOnlyList<FeedGroup> Groups) : FeedChange;

/// <summary>
/// The transcript feed: consecutive sentences from the same person read together under
/// a single header, which is how people read a conversation.
///
/// Pure logic with no user interface in it. The page owns turning a
/// <see cref="FeedGroup"/> into views and applying a <see cref="FeedChange"/>.
/// </summary>
public sealed class FeedModel
{
    private readonly string _meName;
    private readonly System.Globalization.CultureInfo _culture; // null: follow the UI
    private readonly List<GroupState> _groups = [];
    private readonly HashSet<long> _seen = [];
    private string _othersName;

    public FeedModel(string meName, string othersName,
                     System.Globalization.CultureInfo culture = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(meName);
        ArgumentException.ThrowIfNullOrWhiteSpace(othersName);
        _meName = meName;
        _culture = culture;
        _othersName = othersName;
    }

    /// <summary>
    /// Whether several people sit at the microphone, so a microphone sentence is
    /// <see cref="SpeakerRole.Microphone"/> rather than <see cref="SpeakerRole.Me"/>. The
    /// host decides this. Not part of a reset's <see cref="Reset"/> call, so it can change
    /// between two sentences: the next sentence may then be a different person.
    /// </summary>
    public bool MultipleMicSpeakers { get; set; }

    /// <summary>The feed as it stands: in order, merged into consecutive runs per person.</summary>
    public IReadOnlyList<FeedGroup> Groups => [.. _groups.Select(group => group.ToView())];

    /// <summary>A sentence finished. An event for a sentence already shown is ignored.</summary>
    public FeedChange Add(Utterance utterance)
    {
        ArgumentNullException.ThrowIfNull(utterance);
        if (!_seen.Add(utterance.Sequence))
        {
            return null;
        }

        SpeakerRole role; int? cluster = null; string speaker; int colorSlot;
        if (utterance.Channel == AudioChannelKind.Microphone
            || utterance.Role == SpeakerRole.Me)
        {
            if (MultipleMicSpeakers)
            {
                role = SpeakerRole.Microphone; speaker = UiText.Get("Common_SpeakerAtMic", _culture); colorSlot = 17;
            }
            else
            {
                role = SpeakerRole.Me; speaker = _meName; colorSlot = 0;
            }
        }
        else
        {
            role = SpeakerRole.Remote; speaker = _othersName; colorSlot = -1;
        }
        return AddLine(role, cluster, speaker, colorSlot,
                       new FeedLine(utterance.Sequence, TimeText.Timecode(utterance.Start), utterance.Text));
    }

    /// <summary>
    /// Renames "the others" everywhere: every group that is not a known voice and every
    /// group from now on. Groups that already name someone keep their name.
    /// </summary>
    public IReadOnlyList<FeedChange> RenameOthers(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        _othersName = name;
        var changes = new List<FeedChange>();
        foreach (var group in _groups.Where(g => g.Role == SpeakerRole.Remote
                                                 && g.Cluster is null))
        {
            group.Speaker = name;
            changes.Add(new FeedGroupReplaced(group.ToView()));
        }
        return changes;
    }

    /// <summary>Rebuilds the feed from the store: on opening a session and after a source.</summary>
    public FeedReset Reset(IReadOnlyList<StoredUtterance> utterances,
                           IReadOnlyList<StoredSpeaker> speakers)
    {
        ArgumentNullException.ThrowIfNull(utterances);
        ArgumentNullException.ThrowIfNull(speakers);
        _groups.Clear();
        _seen.Clear();
        var byId = speakers.ToDictionary(speaker => speaker.Id);
        foreach (var utterance in utterances)
        {
            if (!_seen.Add(utterance.Sequence))
            {
                continue;
            }
            byId.TryGetValue(utterance.SpeakerId, out var speaker);
            var role = speaker?.Role
                       ?? SpeakerRoles.ForChannel(utterance.Channel, MultipleMicSpeakers);
            var cluster = speaker?.Cluster;
            // Fallbacks by role: a mic voice unknown to the people register keeps the
            // simple render.
            var name = !string.IsNullOrWhiteSpace(speaker?.DisplayName) ? speaker.DisplayName
                       : role switch
                       {
                           SpeakerRole.Microphone => cluster is null
                               ? UiText.Get("Common_SpeakerAtMic", _culture)
                               : SpeakerNames.For(role, cluster, null, _culture),
                           SpeakerRole.Me => _meName,
                           _ => cluster is null ? _othersName
                                                : SpeakerNames.For(role, cluster, null, _culture),
                       };
            _ = AddLine(role, cluster, name, SpeakerNames.ColorSlot(role, cluster),
                        new FeedLine(utterance.Sequence, TimeText.Timecode(utterance.Start),
                                     utterance.Text));
        }
        return new FeedReset(Groups);
    }

    /// <summary>
    /// Appends to the feed's last group, or starts a new one when the speaker changes.
    /// The group is what someone sees after the next sentence: a new header, or the same
    /// header with one more line under it.
    /// </summary>
    private FeedChange AddLine(SpeakerRole role, int? cluster, string name, int colorSlot,
                               FeedLine line)
    {
        if (_groups.Count > 0)
        {
            var last = _groups[^1];
            if (last is not null && last.Role == role && last.Cluster == cluster)
            {
                last.Lines = [.. last.Lines, line];
                return new FeedGroupReplaced(last.ToView());
            }
        }
        var group = new GroupState(_groups.Count, role, cluster, name, colorSlot,
                                   line.Timecode, [line]);
        _groups.Add(group);
        return new FeedGroupAdded(group.ToView());
    }

    /// <summary>
    /// A group while the feed is open. Mutable where the view is not: the newest group
    /// gains a sentence, and <see cref="RenameOthers"/> gives it a new name.
    /// <c>Timecode</c> is the group's first sentence; unlike the speaker name, it does not
    /// move when the group grows.
    /// </summary>
    private sealed class GroupState(int index, SpeakerRole role, int? cluster, string speaker,
                                    int colorSlot, string timecode, IReadOnlyList<FeedLine> lines)
    {
        public int Index { get; } = index;
        public SpeakerRole Role { get; } = role;
        public int? Cluster { get; } = cluster;
        public string Speaker { get; set; } = speaker;
        public int ColorSlot { get; } = colorSlot;
        public string Timecode { get; } = timecode;
        public IReadOnlyList<FeedLine> Lines { get; set; } = lines;

        public FeedGroup ToView() => new(Index, Role, Speaker, ColorSlot, Timecode, Lines);
    }
}
