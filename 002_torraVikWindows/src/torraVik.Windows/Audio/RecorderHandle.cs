using System.Threading.Tasks;
using NAudio.Wave;

namespace torraVik.Windows.Audio;

internal sealed record RecorderHandle(Func<CaptureState> GetState, Action Stop, Func<ValueTask> DisposeAsync);
