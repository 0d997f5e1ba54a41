/*
 * Defines cancellable asynchronous playback of an audio file by path, plus the cabin intercom
 * pickup and hangup effects.
 */
namespace NorriLix.Desktop.Services.Playback;

public interface IAudioPlaybackService
{
    Task PlayAsync(string audioFilePath, CancellationToken cancellationToken = default);

    Task PlayCabinIntercomPickupEffectAsync(CancellationToken cancellationToken = default);

    Task PlayCabinIntercomHangupEffectAsync(CancellationToken cancellationToken = default);
}
