/*
 * Reads a checklist aloud item by item, fetching spoken audio for each challenge and waiting for a
 * spoken response after it. RunAsync stops any earlier run, then starts RunInternalAsync on the
 * thread pool with a token linked to the caller's. Stop cancels and disposes that source, and
 * _gate guards the shared source and task fields. Audio comes from a disk cache keyed by a SHA-256
 * hash of the request fields, and is fetched and decoded from the speech client on a miss.
 * Response detection is armed through a TaskCompletionSource that completes shortly before the
 * clip ends or when playback returns, whichever happens first.
 */
using NorriLix.Desktop.Cloud;
using NorriLix.Desktop.Domain;
using NAudio.Wave;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace NorriLix.Desktop.Services;

public sealed class ChecklistPlaybackService : IDisposable
{
    /// <summary>
    /// Each challenge is played at most this many times; with 3, a silent item logs two repeat
    /// messages before the run stops.
    /// </summary>
    private const int ChecklistItemMaxCalls = 3;
    /// <summary>
    /// Passed unchanged to the caller's response delegate as the listening window.
    /// </summary>
    private static readonly TimeSpan ChecklistResponseWindow = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Arming starts this long before the clip ends; for a 2 s clip, detection is armed at 1.75 s.
    /// </summary>
    private static readonly TimeSpan ChecklistResponseArmLeadTime = TimeSpan.FromMilliseconds(250);
    private readonly SpeechApiClient _speechApiClient;
    private CancellationTokenSource? _playbackCancellation;
    private Task? _playbackTask;
    private readonly object _gate = new();

    public ChecklistPlaybackService(SpeechApiClient speechApiClient, string? cacheRoot = null)
    {
        _speechApiClient = speechApiClient;
        CacheRoot = cacheRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorriLix", "checklist-audio-cache");
    }

    public string CacheRoot { get; }

    public bool IsRunning
    {
        get
        {
            lock (_gate)
            {
                // Stop clears the task field, so this reads false right after Stop even if the
                // cancelled task is still unwinding.
                return _playbackTask is not null && !_playbackTask.IsCompleted;
            }
        }
    }

    public Task RunAsync(
        string aircraftFamily,
        ChecklistCommand checklist,
        string language,
        string? voicePreference,
        string? licenseKey,
        string? userEmail,
        int playbackDeviceNumber,
        float playbackVolume,
        bool enableHfEffects,
        Func<TimeSpan, Task, CancellationToken, Task<bool>> waitForResponseAsync,
        Action<string> onLog,
        CancellationToken cancellationToken = default)
    {
        // Only one run exists at a time; the earlier run is cancelled but not awaited.
        Stop();

        // Linked so that either the caller's token or a later Stop cancels this run.
        var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        lock (_gate)
        {
            _playbackCancellation = linkedCancellation;
            // If the token is already cancelled when Task.Run is called, the task ends cancelled
            // without running.
            _playbackTask = Task.Run(
                () => RunInternalAsync(
                    aircraftFamily,
                    checklist,
                    language,
                    voicePreference,
                    licenseKey,
                    userEmail,
                    playbackDeviceNumber,
                    playbackVolume,
                    enableHfEffects,
                    waitForResponseAsync,
                    linkedCancellation.Token,
                    onLog),
                linkedCancellation.Token);
            return _playbackTask;
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cancellation;
        lock (_gate)
        {
            // The fields are cleared under the lock, and Cancel runs outside it so cancellation
            // callbacks never run while _gate is held.
            cancellation = _playbackCancellation;
            _playbackCancellation = null;
            _playbackTask = null;
        }

        try
        {
            cancellation?.Cancel();
        }
        finally
        {
            // The source is disposed even if a registered callback throws out of Cancel.
            cancellation?.Dispose();
        }
    }

    public void Dispose()
    {
        Stop();
    }

    private async Task RunInternalAsync(
        string aircraftFamily,
        ChecklistCommand checklist,
        string language,
        string? voicePreference,
        string? licenseKey,
        string? userEmail,
        int playbackDeviceNumber,
        float playbackVolume,
        bool enableHfEffects,
        Func<TimeSpan, Task, CancellationToken, Task<bool>> waitForResponseAsync,
        CancellationToken cancellationToken,
        Action<string> onLog)
    {
        onLog($"Checklist assistant started: {checklist.Name}.");

        foreach (var item in checklist.Items)
        {
            // Cancellation is checked between items as well as inside the awaited calls.
            cancellationToken.ThrowIfCancellationRequested();

            var promptLine = $"{item.Challenge}.";
            var responseDetected = false;
            for (var attempt = 1; attempt <= ChecklistItemMaxCalls; attempt++)
            {
                onLog($"PM: {item.Challenge}");
                var audioFilePath = await GetOrCreateAudioFileAsync(
                    aircraftFamily,
                    checklist,
                    promptLine,
                    language,
                    voicePreference,
                    licenseKey,
                    userEmail,
                    cancellationToken);

                // Continuations run asynchronously so the waiter's code does not run inline on
                // whichever thread completes the signal.
                var promptCompleted = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                // The wait starts before playback so the delegate can watch promptCompleted for
                // the moment to begin listening.
                var responseTask = waitForResponseAsync(ChecklistResponseWindow, promptCompleted.Task, cancellationToken);
                var armResponseTask = ArmResponseDetectionNearPromptEndAsync(audioFilePath, promptCompleted, cancellationToken);
                try
                {
                    var player = new Playback.WindowsMciAudioPlaybackService(playbackVolume, enableHfEffects, playbackDeviceNumber);
                    await player.PlayAsync(audioFilePath, cancellationToken);
                    // The Try form ignores this call if the arming delay already completed the
                    // signal.
                    promptCompleted.TrySetResult();
                    await armResponseTask;
                    responseDetected = await responseTask;
                }
                catch
                {
                    // The waiter is told the prompt was cancelled; its own outcome is swallowed so
                    // the original exception is the one rethrown.
                    promptCompleted.TrySetCanceled(cancellationToken);
                    try
                    {
                        await responseTask;
                    }
                    catch
                    {
                    }

                    throw;
                }

                if (responseDetected)
                {
                    break;
                }

                // The repeat message is logged only when another attempt follows.
                if (attempt < ChecklistItemMaxCalls)
                {
                    onLog($"No response detected for {item.Challenge}. Repeating item.");
                }
            }

            // A fully silent item ends the run here, so the completion line is never played.
            if (!responseDetected)
            {
                onLog($"Checklist assistant stopped: no response for {item.Challenge}.");
                return;
            }
        }

        var completionLine = $"{checklist.Name} completed.";
        // The completion line goes through the same cache, keyed by its own text.
        var completionAudio = await GetOrCreateAudioFileAsync(
            aircraftFamily,
            checklist,
            completionLine,
            language,
            voicePreference,
            licenseKey,
            userEmail,
            cancellationToken);
        var completionPlayer = new Playback.WindowsMciAudioPlaybackService(playbackVolume, enableHfEffects, playbackDeviceNumber);
        await completionPlayer.PlayAsync(completionAudio, cancellationToken);

        onLog($"Checklist assistant completed: {checklist.Name}.");
    }

    private static async Task ArmResponseDetectionNearPromptEndAsync(
        string audioFilePath,
        TaskCompletionSource promptCompleted,
        CancellationToken cancellationToken)
    {
        try
        {
            // If the file cannot be read, the general catch below arms detection at once instead
            // of leaving the waiter blocked.
            var delay = GetResponseArmDelay(audioFilePath);
            if (delay > TimeSpan.Zero)
            {
                await Task.Delay(delay, cancellationToken);
            }

            promptCompleted.TrySetResult();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is passed on to the waiter as a cancelled signal rather than a
            // completed one.
            promptCompleted.TrySetCanceled(cancellationToken);
        }
        catch
        {
            promptCompleted.TrySetResult();
        }
    }

    private static TimeSpan GetResponseArmDelay(string audioFilePath)
    {
        using var audioFile = new AudioFileReader(audioFilePath);
        // Short clips clamp to zero; a 0.2 s clip gives -0.05 s, so detection is armed
        // immediately.
        var delay = audioFile.TotalTime - ChecklistResponseArmLeadTime;
        return delay > TimeSpan.Zero ? delay : TimeSpan.Zero;
    }

    private async Task<string> GetOrCreateAudioFileAsync(
        string aircraftFamily,
        ChecklistCommand checklist,
        string text,
        string language,
        string? voicePreference,
        string? licenseKey,
        string? userEmail,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(CacheRoot);

        var cacheKey = ComputeCacheKey(aircraftFamily, checklist.Id, language, voicePreference, text);
        var audioFilePath = Path.Combine(CacheRoot, $"{cacheKey}.mp3");
        // An existing file is reused as is; it is always whole, as the write below moves a
        // finished file into place.
        if (File.Exists(audioFilePath))
        {
            return audioFilePath;
        }

        // The returned string is handled as either a base64 data URL or bare base64.
        var audioUrl = await _speechApiClient.GenerateChecklistSpeechAsync(
            aircraftFamily,
            checklist.Id,
            text,
            language,
            voicePreference,
            licenseKey,
            userEmail,
            cancellationToken);
        var audioBytes = DecodeAudioBytes(audioUrl);
        // Written under another name first, so a stop or write error mid-write leaves no partial
        // file at the cached path.
        await File.WriteAllBytesAsync(audioFilePath + ".part", audioBytes, cancellationToken);
        // Overwrite is allowed, so a concurrent write of the same key simply replaces the file.
        File.Move(audioFilePath + ".part", audioFilePath, true);
        return audioFilePath;
    }

    internal static string ComputeCacheKey(
        string aircraftFamily,
        string checklistId,
        string language,
        string? voicePreference,
        string text)
    {
        // Fields are joined with '|'; a null voicePreference becomes an empty field, and Trim
        // affects only the ends of the joined string.
        var input = $"{aircraftFamily}|{checklistId}|{language}|{voicePreference}|{text}".Trim();
        // Yields 64 lowercase hex characters, used as the cache file name.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
    }

    internal static byte[] DecodeAudioBytes(string audioUrl)
    {
        const string prefix = "data:audio/mpeg;base64,";
        // The prefix match ignores case; without the prefix the whole string is decoded, and
        // malformed base64 throws FormatException.
        var payload = audioUrl.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? audioUrl[prefix.Length..]
            : audioUrl;

        return Convert.FromBase64String(payload);
    }
}
