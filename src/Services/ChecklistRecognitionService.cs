/*
 * Matches spoken phrases to checklist commands with the Windows speech engine, and also detects
 * whether anyone is speaking at all. Configure turns each command's name and aliases into a
 * case-insensitive map of phrase variants, and the map's keys become the engine's only grammar
 * choices. RecognizeOnceAsync then either feeds the engine's own default-device audio or records
 * the chosen NAudio device to a temporary WAV file first, and looks up the normalized result text
 * in the map. Every listening session, including the volume-based ListenForAnySpeechAsync, holds a
 * one-slot semaphore, so only one session runs at a time.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Speech.Recognition;
using System.Text.RegularExpressions;
using NorriLix.Desktop.Domain;
using NAudio.Wave;

namespace NorriLix.Desktop.Services;

public sealed class ChecklistRecognitionService : IDisposable
{
    /// <summary>
    /// Upper limit for one capture from a chosen device; recording stops here even if the speaker
    /// never pauses.
    /// </summary>
    private static readonly TimeSpan SelectedDeviceCaptureMaximumDuration = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Compared with the absolute value of one 16-bit sample after gain, on a scale up to 32767; a
    /// single sample at or above it marks the whole buffer as voiced.
    /// </summary>
    private const int VoiceDetectionThreshold = 1200;
    /// <summary>
    /// Shared by the engine's end-silence timeouts and both capture loops, so speech is judged
    /// finished after the same pause everywhere.
    /// </summary>
    private static readonly TimeSpan VoiceEndSilenceWindow = TimeSpan.FromMilliseconds(450);
    private SpeechRecognitionEngine? _engine;
    /// <summary>
    /// Taken by every listening path and released in its finally block, so sessions on the engine
    /// and the capture devices never overlap.
    /// </summary>
    private readonly SemaphoreSlim _inputSessionGate = new(1, 1);
    /// <summary>
    /// Holds normalized phrase variants as keys; its keys are also the engine's grammar, so a
    /// recognized phrase can be looked up here directly.
    /// </summary>
    private Dictionary<string, ChecklistCommand> _commandMap = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// -1, or any number outside 0 to WaveIn.DeviceCount - 1, means the system default recording
    /// device.
    /// </summary>
    private int _recordingDeviceNumber = -1;
    /// <summary>
    /// Set by Configure from a percentage clamped to 25–300, so it always lies between 0.25 and
    /// 3.0.
    /// </summary>
    private double _microphoneGainMultiplier = 1;

    /// <summary>
    /// Maps digits to one spoken form; ExpandTokenVariants merges these with TokenEquivalents, so
    /// the duplicates between the two tables drop out.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> SpokenNumberVariants = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["0"] = "zero",
        ["1"] = "one",
        ["2"] = "two",
        ["3"] = "three",
        ["4"] = "four",
        ["5"] = "five",
        ["6"] = "six",
        ["7"] = "seven",
        ["8"] = "eight",
        ["9"] = "nine",
        ["10"] = "ten",
        ["15"] = "fifteen",
        ["20"] = "twenty",
        ["25"] = "twenty five",
        ["30"] = "thirty",
        ["40"] = "forty"
    };

    /// <summary>
    /// Swap-ins for a single token, covering digits against words and sound-alikes such as "to" and
    /// "too" for 2. An entry with spaces puts several words in place of one token.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string[]> TokenEquivalents = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
    {
        ["0"] = new[] { "zero", "oh" },
        ["zero"] = new[] { "0", "oh" },
        ["oh"] = new[] { "0", "zero" },
        ["1"] = new[] { "one" },
        ["one"] = new[] { "1" },
        ["2"] = new[] { "two", "to", "too" },
        ["two"] = new[] { "2", "to", "too" },
        ["to"] = new[] { "2", "two", "too" },
        ["too"] = new[] { "2", "two", "to" },
        ["3"] = new[] { "three" },
        ["three"] = new[] { "3" },
        ["4"] = new[] { "four", "for" },
        ["four"] = new[] { "4", "for" },
        ["for"] = new[] { "4", "four" },
        ["5"] = new[] { "five" },
        ["five"] = new[] { "5" },
        ["6"] = new[] { "six" },
        ["six"] = new[] { "6" },
        ["7"] = new[] { "seven" },
        ["seven"] = new[] { "7" },
        ["8"] = new[] { "eight" },
        ["eight"] = new[] { "8" },
        ["9"] = new[] { "nine" },
        ["nine"] = new[] { "9" },
        ["10"] = new[] { "ten" },
        ["ten"] = new[] { "10" },
        ["15"] = new[] { "fifteen" },
        ["fifteen"] = new[] { "15" },
        ["20"] = new[] { "twenty" },
        ["twenty"] = new[] { "20" },
        ["25"] = new[] { "twenty five", "twenty 5" },
        ["30"] = new[] { "thirty" },
        ["thirty"] = new[] { "30" },
        ["40"] = new[] { "forty" },
        ["forty"] = new[] { "40" },
        ["flap"] = new[] { "flaps" },
        ["flaps"] = new[] { "flap" },
        ["light"] = new[] { "lights" },
        ["lights"] = new[] { "light" },
        ["brake"] = new[] { "break" },
        ["break"] = new[] { "brake" },
        ["toga"] = new[] { "to go", "t o g a" },
        ["rto"] = new[] { "r t o", "are tee oh", "r t oh", "rto" },
        ["cmd"] = new[] { "command" },
        ["command"] = new[] { "cmd" }
    };

    /// <summary>
    /// ExpandOperationalCommandVariants puts these in front of short phrases, and leaves phrases
    /// that already start with one of them alone.
    /// </summary>
    private static readonly string[] ShortCommandPrefixes = ["set", "select"];

    public bool IsListening { get; private set; }
    public string? ConfigurationError { get; private set; }

    /// <summary>
    /// Only a missing en-US recognizer gives false; any other failure while building the engine
    /// propagates to the caller.
    /// </summary>
    public static bool IsRequiredRecognizerAvailable()
    {
        try
        {
            using var engine = new SpeechRecognitionEngine(new CultureInfo("en-US"));
            return true;
        }
        catch (ArgumentException exception) when (exception.ParamName == "culture")
        {
            return false;
        }
    }

    public void Configure(
        IEnumerable<ChecklistCommand> commands,
        int recordingDeviceNumber = -1,
        int microphoneGainPercent = 100)
    {
        // Releases any earlier engine first, so calling Configure again fully replaces the
        // previous grammar and device setup.
        DisposeEngine();
        ConfigurationError = null;
        _recordingDeviceNumber = recordingDeviceNumber;
        // Example: 150 gives 1.5, 10 is raised to 25 and gives 0.25, and 500 is cut to 300 and
        // gives 3.0.
        _microphoneGainMultiplier = Math.Clamp(microphoneGainPercent, 25, 300) / 100d;

        var commandList = commands.ToArray();
        // With no commands the engine stays null, so RecognizeOnceAsync reports that recognition
        // is not configured.
        if (commandList.Length == 0)
        {
            _commandMap = new Dictionary<string, ChecklistCommand>(StringComparer.OrdinalIgnoreCase);
            return;
        }

        _commandMap = BuildCommandMap(commandList);

        SpeechRecognitionEngine? engine = null;
        try
        {
            var culture = new CultureInfo("en-US");
            engine = new SpeechRecognitionEngine(culture);
            // The grammar is a single choice among the whole map keys, so the engine can only
            // return one of the exact phrases in the map.
            var builder = new GrammarBuilder(new Choices(_commandMap.Keys.ToArray())) { Culture = culture };
            engine.LoadGrammar(new Grammar(builder));
            // For a valid chosen device no input is attached here;
            // RecognizeFromSelectedDeviceAsync attaches a WAV file for each attempt instead.
            if (_recordingDeviceNumber < 0 || _recordingDeviceNumber >= WaveIn.DeviceCount)
            {
                engine.SetInputToDefaultAudioDevice();
            }

            // The engine gives up after 2 s of unrecognizable sound or 4 s of initial silence, and
            // ends a phrase after the 450 ms pause.
            engine.BabbleTimeout = TimeSpan.FromSeconds(2);
            engine.InitialSilenceTimeout = TimeSpan.FromSeconds(4);
            engine.EndSilenceTimeout = VoiceEndSilenceWindow;
            engine.EndSilenceTimeoutAmbiguous = VoiceEndSilenceWindow;
            _engine = engine;
        }
        catch (ArgumentException exception) when (exception.ParamName == "culture")
        {
            // No engine was stored, so clearing the map makes RecognizeOnceAsync return this
            // ConfigurationError text.
            _commandMap = new Dictionary<string, ChecklistCommand>(StringComparer.OrdinalIgnoreCase);
            ConfigurationError = "Windows speech recognition for English (United States) is not installed.";
        }
        catch
        {
            // Any other setup failure (no default recording device, a grammar that does not load)
            // releases the engine built above before the error goes on.
            engine?.Dispose();
            throw;
        }
    }

    public async Task<ChecklistRecognitionResult> RecognizeOnceAsync(CancellationToken cancellationToken = default)
    {
        // Checked before taking the gate, so an unconfigured service returns at once without
        // waiting behind another session.
        if (_engine is null || _commandMap.Count == 0)
        {
            return new ChecklistRecognitionResult(null, string.Empty, ConfigurationError ?? "Checklist recognition is not configured.");
        }

        // The chosen-device path takes the gate inside its own method, so this path must not take
        // it as well.
        if (_recordingDeviceNumber >= 0 && _recordingDeviceNumber < WaveIn.DeviceCount)
        {
            return await RecognizeFromSelectedDeviceAsync(cancellationToken);
        }

        // If this wait is cancelled it throws before the try block is entered, so the finally
        // never releases a slot that was not taken.
        await _inputSessionGate.WaitAsync(cancellationToken);

        // Continuations run asynchronously, so the awaiting caller does not resume inside the
        // engine's event callback.
        var completion = new TaskCompletionSource<ChecklistRecognitionResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<SpeechRecognizedEventArgs>? recognizedHandler = null;
        EventHandler<RecognizeCompletedEventArgs>? completedHandler = null;
        EventHandler<SpeechRecognitionRejectedEventArgs>? rejectedHandler = null;
        CancellationTokenRegistration cancellationRegistration = default;

        try
        {
            // Fires before RecognizeCompleted, so its result wins over the fallback values set by
            // the completed handler.
            recognizedHandler = (_, args) =>
            {
                var text = args.Result?.Text?.Trim() ?? string.Empty;
                var normalized = Normalize(text);
                var command = _commandMap.TryGetValue(normalized, out var matchedCommand)
                    ? matchedCommand
                    : null;
                completion.TrySetResult(new ChecklistRecognitionResult(
                    command,
                    text,
                    command is null ? "No checklist or voice command matched." : null));
            };

            // A rejected attempt still returns the engine's best-guess text, along with the
            // no-match message.
            rejectedHandler = (_, args) =>
            {
                var text = args.Result?.Text?.Trim() ?? string.Empty;
                completion.TrySetResult(new ChecklistRecognitionResult(null, text, "No checklist or voice command matched."));
            };

            // Runs last for each RecognizeAsync call and removes all three handlers, so the next
            // session starts with a fresh set.
            completedHandler = (_, args) =>
            {
                if (_engine is not null)
                {
                    _engine.SpeechRecognized -= recognizedHandler;
                    _engine.RecognizeCompleted -= completedHandler;
                    _engine.SpeechRecognitionRejected -= rejectedHandler;
                }

                if (args.Error is not null)
                {
                    completion.TrySetException(args.Error);
                    return;
                }

                // Cancellation becomes a cancelled task only when neither a recognized nor a
                // rejected result arrived first.
                if (args.Cancelled && !completion.Task.IsCompleted)
                {
                    completion.TrySetCanceled(cancellationToken);
                    return;
                }

                // The engine finished with no recognized or rejected event, for example after the
                // initial silence timeout.
                if (!completion.Task.IsCompleted)
                {
                    completion.TrySetResult(new ChecklistRecognitionResult(null, string.Empty, "No speech was recognized."));
                }
            };

            _engine.SpeechRecognized += recognizedHandler;
            _engine.SpeechRecognitionRejected += rejectedHandler;
            _engine.RecognizeCompleted += completedHandler;
            // Cancelling the token only asks the engine to stop; RecognizeCompleted then fires
            // with Cancelled set and ends the task.
            cancellationRegistration = cancellationToken.Register(() =>
            {
                try
                {
                    _engine?.RecognizeAsyncCancel();
                }
                catch
                {
                }
            });

            IsListening = true;
            // Single mode stops after one phrase, so each call yields at most one result.
            _engine.RecognizeAsync(RecognizeMode.Single);
            return await completion.Task;
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the gate is freed and
            // IsListening is cleared in every case.
            cancellationRegistration.Dispose();
            IsListening = false;
            _inputSessionGate.Release();
        }
    }

    public Task<bool> ListenForAnySpeechAsync(TimeSpan listenWindow, CancellationToken cancellationToken = default) =>
        ListenForAnySpeechAsync(listenWindow, Task.CompletedTask, cancellationToken);

    public async Task<bool> ListenForAnySpeechAsync(
        TimeSpan listenWindow,
        Task detectionStartSignal,
        CancellationToken cancellationToken = default)
    {
        // Example: a 3 s window gives true once 450 ms of silence follows voice. If there is no
        // such pause it gives whether any voice was heard within the 3 s.
        if (listenWindow <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(listenWindow));
        }

        ArgumentNullException.ThrowIfNull(detectionStartSignal);
        // Waits behind any other session first, so the gate is held while this method keeps its
        // own capture device open.
        await _inputSessionGate.WaitAsync(cancellationToken);

        var detectionCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var stopCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var voiceDetected = false;
        // Stays 0 until detectionStartSignal completes. Audio that arrives before then is recorded
        // but ignored, so earlier sounds cannot count as speech.
        var detectionArmed = 0;
        var lastVoiceTimestamp = DateTimeOffset.MinValue;
        var stopRequested = 0;

        try
        {
            using var captureDevice = new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 100
            };
            // Without a valid chosen device, WaveInEvent uses its default device number.
            if (_recordingDeviceNumber >= 0 && _recordingDeviceNumber < WaveIn.DeviceCount)
            {
                captureDevice.DeviceNumber = _recordingDeviceNumber;
            }

            // Each 100 ms buffer of 16 kHz 16-bit mono audio is 1,600 samples (3,200 bytes). A
            // voiced buffer resets the silence clock.
            captureDevice.DataAvailable += (_, args) =>
            {
                if (Volatile.Read(ref detectionArmed) == 0) return;

                if (ContainsVoice(ApplyMicrophoneGain(args.Buffer, args.BytesRecorded), args.BytesRecorded))
                {
                    voiceDetected = true;
                    lastVoiceTimestamp = DateTimeOffset.UtcNow;
                    return;
                }

                // True only once voice was heard and the last voiced buffer is at least 450 ms
                // old, which marks the end of an utterance.
                if (voiceDetected &&
                    lastVoiceTimestamp != DateTimeOffset.MinValue &&
                    DateTimeOffset.UtcNow - lastVoiceTimestamp >= VoiceEndSilenceWindow)
                {
                    detectionCompletion.TrySetResult(true);
                    RequestStop(captureDevice, ref stopRequested);
                }
            };

            // Once detection completes, the TrySetResult(false) call here has no effect. It gives
            // false only when the device stops first, for example through cancellation before any
            // pause after voice.
            captureDevice.RecordingStopped += (_, args) =>
            {
                if (args.Exception is not null)
                {
                    detectionCompletion.TrySetException(args.Exception);
                    stopCompletion.TrySetException(args.Exception);
                    return;
                }

                detectionCompletion.TrySetResult(false);
                stopCompletion.TrySetResult();
            };

            // Cancellation only stops the device; the RecordingStopped handler then turns that
            // stop into a false detection result.
            using var registration = cancellationToken.Register(() => RequestStop(captureDevice, ref stopRequested));
            captureDevice.StartRecording();
            IsListening = true;
            try
            {
                // Throws if cancelled while waiting, and the finally below still stops the device
                // and waits for it to stop.
                await detectionStartSignal.WaitAsync(cancellationToken);
                Volatile.Write(ref detectionArmed, 1);

                // The window starts after arming, so the time spent waiting for the start signal
                // does not shorten it.
                var timeoutTask = Task.Delay(listenWindow);
                var winner = await Task.WhenAny(detectionCompletion.Task, timeoutTask);
                if (winner != detectionCompletion.Task)
                {
                    RequestStop(captureDevice, ref stopRequested);
                }

                // On timeout, voice heard without a closing pause still counts as true.
                return winner == detectionCompletion.Task
                    ? await detectionCompletion.Task
                    : voiceDetected;
            }
            finally
            {
                // RequestStop runs only once per session, so this repeat call is harmless.
                // Awaiting the stop makes the device's disposal wait until RecordingStopped has
                // fired.
                RequestStop(captureDevice, ref stopRequested);
                await stopCompletion.Task;
            }
        }
        finally
        {
            IsListening = false;
            _inputSessionGate.Release();
        }
    }

    public void Dispose()
    {
        DisposeEngine();
        _inputSessionGate.Dispose();
    }

    private void DisposeEngine()
    {
        // Configure calls this before any engine exists, so a null engine is a normal case.
        if (_engine is null)
        {
            return;
        }

        // Errors while cancelling or detaching input are swallowed so that disposal always
        // continues. The finally still clears the field.
        try
        {
            _engine.RecognizeAsyncCancel();
            _engine.SetInputToNull();
            _engine.Dispose();
        }
        catch
        {
        }
        finally
        {
            _engine = null;
            IsListening = false;
        }
    }

    private static void RequestStop(WaveInEvent captureDevice, ref int stopRequested)
    {
        // The first caller sets the flag and does the stop; later calls from the handler, the
        // timeout or cancellation return at once.
        if (Interlocked.Exchange(ref stopRequested, 1) != 0)
        {
            return;
        }

        // The device is stopped on a pool thread, so a call made from inside a DataAvailable
        // handler does not stop the device on its own callback thread.
        _ = Task.Run(() =>
        {
            try
            {
                captureDevice.StopRecording();
            }
            catch
            {
            }
        });
    }

    /// <summary>
    /// Commands are added in order, with the name before the aliases. A variant shared by two
    /// commands keeps the first command that produced it.
    /// </summary>
    private static Dictionary<string, ChecklistCommand> BuildCommandMap(IEnumerable<ChecklistCommand> commands)
    {
        var map = new Dictionary<string, ChecklistCommand>(StringComparer.OrdinalIgnoreCase);

        foreach (var command in commands)
        {
            AddCommandVariant(map, command.Name, command);
            foreach (var alias in command.Aliases)
            {
                AddCommandVariant(map, alias, command);
            }
        }

        return map;
    }

    private static void AddCommandVariant(IDictionary<string, ChecklistCommand> map, string phrase, ChecklistCommand command)
    {
        foreach (var variant in ExpandPhraseVariants(phrase))
        {
            var normalized = Normalize(variant);
            // Because existing keys are never overwritten, the order of variants and commands
            // decides which command keeps a shared phrase.
            if (!string.IsNullOrWhiteSpace(normalized) && !map.ContainsKey(normalized))
            {
                map[normalized] = command;
            }
        }
    }

    private static IEnumerable<string> ExpandPhraseVariants(string phrase)
    {
        // Each variant is yielded normalized, and AddCommandVariant normalizes it again before
        // using it as a key.
        var normalized = Normalize(phrase);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            yield break;
        }

        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (seen.Add(normalized))
        {
            yield return normalized;
        }

        // Splitting on single spaces is enough because Normalize has already merged runs of
        // whitespace.
        var tokens = normalized.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (tokens.Length == 0)
        {
            yield break;
        }

        // Materialized because it is read twice, once for plain variants and once as input for the
        // operational variants.
        var tokenVariants = ExpandTokenVariants(tokens, 0, [])
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        foreach (var tokenVariant in tokenVariants)
        {
            if (seen.Add(tokenVariant))
            {
                yield return tokenVariant;
            }
        }

        // Each token variant also gets prefix and flaps forms. Example: "flaps 5" adds "set flaps
        // 5", "select flaps 5" and "flap 5"; the `seen` set drops repeats.
        foreach (var tokenVariant in tokenVariants)
        {
            var variantTokens = tokenVariant
                .Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var expandedVariant in ExpandOperationalCommandVariants(variantTokens))
            {
                if (seen.Add(expandedVariant))
                {
                    yield return expandedVariant;
                }
            }
        }
    }

    private static IEnumerable<string> ExpandTokenVariants(string[] tokens, int index, List<string> current)
    {
        // Recursive cartesian product: `current` holds the words chosen for earlier tokens and is
        // restored after each branch. Example: "flaps 5" yields "flaps 5", "flaps five", "flap 5"
        // and "flap five".
        if (index >= tokens.Length)
        {
            yield return string.Join(' ', current);
            yield break;
        }

        // The original token comes first, so the unchanged phrase is always the first variant.
        current.Add(tokens[index]);
        foreach (var variant in ExpandTokenVariants(tokens, index + 1, current))
        {
            yield return variant;
        }

        current.RemoveAt(current.Count - 1);

        // Only the original tokens are looked up. The words inside a multi-word alternative, such
        // as "to" in "to go", are not expanded again.
        var alternatives = new List<string>();
        if (SpokenNumberVariants.TryGetValue(tokens[index], out var spokenNumberVariant))
        {
            alternatives.Add(spokenNumberVariant);
        }

        if (TokenEquivalents.TryGetValue(tokens[index], out var tokenEquivalents))
        {
            alternatives.AddRange(tokenEquivalents);
        }

        // Both tables give "five" for "5", and Distinct makes that one branch instead of two.
        foreach (var alternative in alternatives.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var alternateTokens = alternative.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var alternateToken in alternateTokens)
            {
                current.Add(alternateToken);
            }

            foreach (var variant in ExpandTokenVariants(tokens, index + 1, current))
            {
                yield return variant;
            }

            // Removes exactly as many words as this alternative added, since one token can become
            // several, for example "t o g a".
            current.RemoveRange(current.Count - alternateTokens.Length, alternateTokens.Length);
        }
    }

    private static IEnumerable<string> ExpandOperationalCommandVariants(string[] tokens)
    {
        // Only phrases of one to four tokens get operational variants, which keeps the number of
        // variants for long checklist names down.
        if (tokens.Length is > 4 or 0)
        {
            yield break;
        }

        var phrase = string.Join(' ', tokens);
        if (!ShortCommandPrefixes.Contains(tokens[0], StringComparer.OrdinalIgnoreCase))
        {
            foreach (var prefix in ShortCommandPrefixes)
            {
                yield return $"{prefix} {phrase}";
            }
        }

        // A phrase that starts with "flap" or "flaps" also gets both prefixed forms and both
        // singular and plural forms, kept only when a setting follows the word.
        if (tokens[0].Equals("flaps", StringComparison.OrdinalIgnoreCase) ||
            tokens[0].Equals("flap", StringComparison.OrdinalIgnoreCase))
        {
            var suffix = string.Join(' ', tokens.Skip(1));
            if (!string.IsNullOrWhiteSpace(suffix))
            {
                yield return $"set flaps {suffix}";
                yield return $"select flaps {suffix}";
                yield return $"flap {suffix}";
                yield return $"flaps {suffix}";
            }
        }
    }

    private static string Normalize(string value)
    {
        // Example: " Flaps-5. " becomes "flaps 5 " after the replacements and "flaps 5" after
        // collapsing and trimming. Other punctuation, such as "/", stays in the text.
        var normalized = value.Trim().ToLowerInvariant()
            .Replace("-", " ")
            .Replace(".", " ")
            .Replace(",", " ")
            .Replace(":", " ")
            .Replace(";", " ");
        return Regex.Replace(normalized, @"\s+", " ").Trim();
    }

    private async Task<ChecklistRecognitionResult> RecognizeFromSelectedDeviceAsync(CancellationToken cancellationToken)
    {
        // On its own, the caller's check leaves this method to take the gate, so a chosen-device
        // recognition takes it once.
        await _inputSessionGate.WaitAsync(cancellationToken);
        IsListening = true;
        string? capturedAudioPath = null;

        try
        {
            capturedAudioPath = await CaptureSelectedDeviceAsync(cancellationToken);

            // The engine reads the file captured just before; the file is deleted in the finally
            // after the input is detached.
            _engine!.SetInputToWaveFile(capturedAudioPath);
            // Recognize blocks, so it runs on a pool thread. The token only stops it before it
            // starts; once running, it goes on until it ends.
            var recognition = await Task.Run(() => _engine.Recognize(), cancellationToken);
            // The engine returns null when nothing in the recording matched the grammar.
            if (recognition is null)
            {
                return new ChecklistRecognitionResult(null, string.Empty, "No speech was recognized.");
            }

            var text = recognition.Text?.Trim() ?? string.Empty;
            var normalized = Normalize(text);
            var command = _commandMap.TryGetValue(normalized, out var matchedCommand)
                ? matchedCommand
                : null;
            return new ChecklistRecognitionResult(
                command,
                text,
                command is null ? "No checklist or voice command matched." : null);
        }
        finally
        {
            // Detaching the input releases the WAV file before the delete below.
            if (_engine is not null)
            {
                _engine.SetInputToNull();
            }

            // If the capture failed, it already deleted its own file and no path was set, so this
            // only cleans up after a capture that succeeded.
            if (!string.IsNullOrWhiteSpace(capturedAudioPath) && File.Exists(capturedAudioPath))
            {
                try
                {
                    File.Delete(capturedAudioPath);
                }
                catch
                {
                }
            }

            IsListening = false;
            _inputSessionGate.Release();
        }
    }

    private async Task<string> CaptureSelectedDeviceAsync(CancellationToken cancellationToken)
    {
        // A new GUID name for each capture, so successive recordings never share a file.
        var filePath = Path.Combine(Path.GetTempPath(), $"daldator-checklist-{Guid.NewGuid():N}.wav");
        var stopCompletion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var stopRequested = 0;

        // This method is reached only with a device number already checked to be in range.
        using var captureDevice = new WaveInEvent
        {
            DeviceNumber = _recordingDeviceNumber,
            WaveFormat = new WaveFormat(16000, 16, 1),
            BufferMilliseconds = 100
        };
        // Disposed when the method returns, which closes the file before the caller passes its
        // path to the engine.
        using var writer = new WaveFileWriter(filePath, captureDevice.WaveFormat);
        var voiceDetected = false;
        var lastVoiceTimestamp = DateTimeOffset.MinValue;

        // Every buffer is written, voiced or silent, so the recording keeps the pauses around the
        // phrase.
        captureDevice.DataAvailable += (_, args) =>
        {
            var buffer = ApplyMicrophoneGain(args.Buffer, args.BytesRecorded);
            writer.Write(buffer, 0, args.BytesRecorded);

            if (ContainsVoice(buffer, args.BytesRecorded))
            {
                voiceDetected = true;
                lastVoiceTimestamp = DateTimeOffset.UtcNow;
                return;
            }

            // Stops 450 ms after the last voiced buffer. If no voice appears at all, recording
            // runs until the 4 s limit.
            if (voiceDetected && DateTimeOffset.UtcNow - lastVoiceTimestamp >= VoiceEndSilenceWindow)
            {
                RequestStop(captureDevice, ref stopRequested);
            }
        };
        captureDevice.RecordingStopped += (_, args) =>
        {
            if (args.Exception is not null)
            {
                stopCompletion.TrySetException(args.Exception);
                return;
            }

            stopCompletion.TrySetResult();
        };

        // Cancellation stops the device, and the capture then fails at
        // ThrowIfCancellationRequested below.
        using var registration = cancellationToken.Register(() => RequestStop(captureDevice, ref stopRequested));
        captureDevice.StartRecording();
        // With the token, a cancelled capture also ends this delay early, so it can win the race
        // as well.
        var timeoutTask = Task.Delay(SelectedDeviceCaptureMaximumDuration, cancellationToken);
        var winner = await Task.WhenAny(stopCompletion.Task, timeoutTask);
        // When the time limit wins, recording is asked to stop and the code below still waits for
        // RecordingStopped.
        if (winner == timeoutTask)
        {
            RequestStop(captureDevice, ref stopRequested);
        }

        try
        {
            // A device error in RecordingStopped is thrown here, and the catch then removes the
            // partial file.
            await stopCompletion.Task;
            writer.Flush();
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch
        {
            // The caller never gets the path of a failed capture, so its file is deleted here.
            writer.Dispose();
            File.Delete(filePath);
            throw;
        }

        // Returned only after the device stopped cleanly and the token was not cancelled.
        return filePath;
    }

    private static bool ContainsVoice(byte[] buffer, int bytesRecorded)
    {
        // Reads 2-byte samples and ignores a trailing odd byte. Example: a sample of -1500 has
        // magnitude 1500 ≥ 1200, so the buffer counts as voiced.
        for (var offset = 0; offset + 1 < bytesRecorded; offset += 2)
        {
            // Widened to int first: the magnitude of -32768 does not fit in a short.
            if (Math.Abs((int)BitConverter.ToInt16(buffer, offset)) >= VoiceDetectionThreshold)
            {
                return true;
            }
        }

        return false;
    }

    private byte[] ApplyMicrophoneGain(byte[] buffer, int bytesRecorded)
    {
        var result = new byte[bytesRecorded];
        // At unity gain the bytes are copied unchanged. Every path returns a new array of exactly
        // bytesRecorded bytes, never the device's own buffer.
        if (Math.Abs(_microphoneGainMultiplier - 1) < 0.001)
        {
            Buffer.BlockCopy(buffer, 0, result, 0, bytesRecorded);
            return result;
        }

        // Example at gain 1.5: a sample of 1000 becomes 1500, and 30000 becomes 45000, which is
        // clamped to 32767.
        for (var offset = 0; offset + 1 < bytesRecorded; offset += 2)
        {
            var sample = BitConverter.ToInt16(buffer, offset);
            var value = (int)Math.Round(sample * _microphoneGainMultiplier);
            value = Math.Clamp(value, short.MinValue, short.MaxValue);
            // Written back low byte first, then high byte; masking the shifted value keeps the
            // two's-complement bits of negative samples.
            result[offset] = (byte)(value & 0xFF);
            result[offset + 1] = (byte)((value >> 8) & 0xFF);
        }

        // A final odd byte cannot form a sample, so it is copied unchanged instead of being left
        // as zero.
        if (bytesRecorded % 2 == 1)
        {
            result[bytesRecorded - 1] = buffer[bytesRecorded - 1];
        }

        return result;
    }
}
