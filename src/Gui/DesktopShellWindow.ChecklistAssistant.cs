/*
 * Drives the checklist assistant and push-to-talk voice commands in the desktop window. The
 * available checklist commands come from the aircraft profiles and the enabled custom checklists.
 * ResolveChecklistProfile and BuildMergedChecklistDefinition work out which profile and command
 * set apply to the current selection and flight, while PopulateChecklistProfileOptions fills the
 * picker those methods read through _selectedChecklistProfileId. A push-to-talk utterance either
 * starts a checklist through RunChecklistAsync, whose playback service calls back into
 * WaitForChecklistResponseAsync and AppendChecklistLog, or runs a simulator voice command whose
 * spoken reply is cached as an MP3 under local application data.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorriLix.Desktop.Cloud;
using static NorriLix.Desktop.Cloud.SpeechApiClient;
using NorriLix.Desktop.Domain;
using NorriLix.Desktop.Services;
using NorriLix.Desktop.Services.Configuration;
using NorriLix.Desktop.Services.Playback;

namespace NorriLix.Desktop.Gui;

public partial class DesktopShellWindow : Window
{
    /// <summary>
    /// Has three modes chosen by _selectedChecklistProfileId: a "custom:" id yields only that
    /// custom checklist, any other non-"auto" id yields the native definition unchanged, and "auto"
    /// (or blank) merges native commands with matching custom ones. A "custom:" id whose checklist
    /// is missing or disabled is not "auto", so it falls into the second branch and returns the
    /// native checklists.
    /// </summary>
    private ChecklistDefinition? BuildMergedChecklistDefinition(AircraftAutomationProfile? profile, ChecklistDefinition? nativeDefinition)
    {
        if (!string.IsNullOrWhiteSpace(_selectedChecklistProfileId) &&
            _selectedChecklistProfileId.StartsWith("custom:", StringComparison.OrdinalIgnoreCase))
        {
            var customChecklistId = _selectedChecklistProfileId["custom:".Length..];
            var customChecklist = _customChecklists.FirstOrDefault(item =>
                item.Id.Equals(customChecklistId, StringComparison.OrdinalIgnoreCase) &&
                item.IsEnabled);
            if (customChecklist is not null)
            {
                var customCommands = MapCustomChecklistCommands(customChecklist).ToArray();
                if (customCommands.Length == 0)
                {
                    // An enabled custom checklist that maps to no commands yields no definition at
                    // all rather than the native one.
                    return null;
                }

                // Custom checklists carry no language of their own, so the language fields come
                // from the native definition or default to "en".
                return new ChecklistDefinition
                {
                    AircraftFamily = customChecklist.AircraftFamily,
                    Language = nativeDefinition?.Language ?? "en",
                    CommandLanguage = nativeDefinition?.CommandLanguage ?? "en",
                    ContentLanguage = nativeDefinition?.ContentLanguage ?? "en",
                    Checklists = customCommands
                };
            }
        }

        if (!string.IsNullOrWhiteSpace(_selectedChecklistProfileId) &&
            !_selectedChecklistProfileId.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            if (nativeDefinition is null || nativeDefinition.Checklists.Length == 0)
            {
                // Null tells callers that the explicitly chosen profile has nothing to run.
                return null;
            }

            return new ChecklistDefinition
            {
                AircraftFamily = profile?.Family ?? nativeDefinition.AircraftFamily,
                Language = nativeDefinition.Language,
                CommandLanguage = nativeDefinition.CommandLanguage,
                ContentLanguage = nativeDefinition.ContentLanguage,
                Checklists = nativeDefinition.Checklists
            };
        }

        // In auto mode the family comes from the resolved profile, or else is inferred from the
        // aircraft type text. It may be empty, and then only "generic" custom checklists pass the
        // family filter below.
        var family = profile?.Family ?? InferChecklistFamilyFromCurrentFlight();
        var nativeCommands = nativeDefinition?.Checklists ?? [];
        // Native phrases win. A custom command is dropped entirely if its name or any alias
        // normalizes to a native name or alias. For example, a native "Before Start" and a custom
        // alias "before-start" both become "before start", so that custom command is excluded.
        var reservedNativePhrases = new HashSet<string>(
            nativeCommands.SelectMany(GetChecklistCommandPhrases),
            StringComparer.OrdinalIgnoreCase);
        var enabledCustomChecklists = _customChecklists
            .Where(item => item.IsEnabled)
            .Where(item =>
                item.AircraftFamily.Equals("generic", StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrWhiteSpace(family) && item.AircraftFamily.Equals(family, StringComparison.OrdinalIgnoreCase)))
            .SelectMany(MapCustomChecklistCommands)
            .Where(item => !GetChecklistCommandPhrases(item).Any(phrase => reservedNativePhrases.Contains(phrase)))
            .ToArray();
        // Native commands come first, followed by the surviving custom commands in
        // _customChecklists order.
        var combinedCommands = nativeCommands
            .Concat(enabledCustomChecklists)
            .ToArray();
        if (combinedCommands.Length == 0)
        {
            return null;
        }

        return new ChecklistDefinition
        {
            AircraftFamily = string.IsNullOrWhiteSpace(family) ? nativeDefinition?.AircraftFamily ?? "generic" : family,
            Language = nativeDefinition?.Language ?? "en",
            CommandLanguage = nativeDefinition?.CommandLanguage ?? "en",
            ContentLanguage = nativeDefinition?.ContentLanguage ?? "en",
            Checklists = combinedCommands
        };
    }

    /// <summary>
    /// Resolves in priority order: an explicitly picked checklist profile with checklists enabled;
    /// then the aircraft profile picked for the simulator (combo box, else saved preference); then
    /// the first profile for the simulator whose family matches the inferred one and has checklists
    /// enabled. The second step returns whatever FindById gives and does not check
    /// Checklists.Enabled; callers such as RunChecklistAsync check it themselves.
    /// </summary>
    private AircraftAutomationProfile? ResolveChecklistProfile()
    {
        var simulatorId = GetSelectedChecklistSimulatorId();
        if (!string.IsNullOrWhiteSpace(_selectedChecklistProfileId) &&
            !_selectedChecklistProfileId.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            var selectedProfile = _profileCatalog.FindById(simulatorId, _selectedChecklistProfileId);
            if (selectedProfile?.Checklists.Enabled == true)
            {
                return selectedProfile;
            }
        }

        // Only "msfs2020" and "msfs2024" read the MSFS picker; every other simulator id reads the
        // X-Plane picker.
        var selectedProfileId = simulatorId is "msfs2020" or "msfs2024"
            ? (MsfsProfileComboBox.SelectedItem as ProfileOptionItem)?.Id ?? _preferences.MsfsAircraftProfileId
            : (XPlaneProfileComboBox.SelectedItem as ProfileOptionItem)?.Id ?? _preferences.XPlaneAircraftProfileId;

        if (!string.IsNullOrWhiteSpace(selectedProfileId) && !selectedProfileId.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            return _profileCatalog.FindById(simulatorId, selectedProfileId);
        }

        var family = InferChecklistFamilyFromCurrentFlight();
        if (string.IsNullOrWhiteSpace(family))
        {
            return null;
        }

        return _profileCatalog.ForSimulator(simulatorId).FirstOrDefault(item =>
            item.Checklists.Enabled &&
            item.Family.Equals(family, StringComparison.OrdinalIgnoreCase));
    }

    private void PopulateChecklistProfileOptions()
    {
        // Stays true while the items are replaced, so any code reading this flag can tell these
        // programmatic selection changes from the user's. The finally block clears it even if
        // building the list throws.
        _isRefreshingChecklistProfileOptions = true;
        try
        {
            var simulatorId = GetSelectedChecklistSimulatorId();
            // Prefers the live combo box selection, then the stored id, then "auto", so the choice
            // survives the rebuild when the same id is still offered.
            var currentSelection = (ChecklistProfileComboBox.SelectedItem as ProfileOptionItem)?.Id ?? _selectedChecklistProfileId ?? "auto";
            var options = new List<ProfileOptionItem> { new("auto", "Automatic match") };
            // Profiles that share a label (compared case-insensitively) collapse into one entry,
            // keeping the one with the lowest Id; for example, two profiles in family "b737" both
            // labelled "Boeing 737-800" appear once.
            options.AddRange(_profileCatalog.ForSimulator(simulatorId)
                .Where(profile => profile.Checklists.Enabled)
                .GroupBy(profile => BuildChecklistProfileLabel(profile), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.OrderBy(profile => profile.Id, StringComparer.OrdinalIgnoreCase).First())
                .OrderBy(profile => BuildChecklistProfileLabel(profile), StringComparer.OrdinalIgnoreCase)
                .Select(profile => new ProfileOptionItem(profile.Id, BuildChecklistProfileLabel(profile))));
            options.AddRange(_customChecklists
                .Where(item => item.IsEnabled)
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(item => new ProfileOptionItem($"custom:{item.Id}", $"Custom · {item.Name}")));
            ChecklistProfileComboBox.ItemsSource = options;
            // If the previous id is no longer offered, for example because a custom checklist was
            // disabled, the selection falls back to options[0], which is always "Automatic match".
            var selected = options.FirstOrDefault(item => item.Id.Equals(currentSelection, StringComparison.OrdinalIgnoreCase)) ?? options[0];
            ChecklistProfileComboBox.SelectedItem = selected;
            _selectedChecklistProfileId = selected.Id;
        }
        finally
        {
            _isRefreshingChecklistProfileOptions = false;
        }
    }

    /// <summary>
    /// Matches substrings of the lowercased aircraft type in a fixed order, so the first family
    /// whose test hits wins. For example, "B38M" becomes "b38m" and returns "b737", "B789" contains
    /// "789" and returns "b787", and "A333" returns "a330". Anything unmatched, or an empty field,
    /// returns an empty string, which callers treat as no family.
    /// </summary>
    private string InferChecklistFamilyFromCurrentFlight()
    {
        var aircraftType = AircraftTypeTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(aircraftType))
        {
            return string.Empty;
        }

        var normalized = aircraftType.ToLowerInvariant();
        if (normalized.Contains("737") || normalized.Contains("738") || normalized.Contains("b738") || normalized.Contains("b38m"))
        {
            return "b737";
        }

        if (normalized.Contains("787") || normalized.Contains("788") || normalized.Contains("789") || normalized.Contains("b788") || normalized.Contains("b789"))
        {
            return "b787";
        }

        if (normalized.Contains("a330") || normalized.Contains("a333"))
        {
            return "a330";
        }

        if (normalized.Contains("a320"))
        {
            return "a320";
        }

        return string.Empty;
    }

    /// <summary>
    /// Two profile ids get fixed labels first; otherwise a known family maps to a fixed label, and
    /// only unknown families fall back to the display name.
    /// </summary>
    private static string BuildChecklistProfileLabel(AircraftAutomationProfile profile)
    {
        if (profile.Id.Equals("msfs2024-b738", StringComparison.OrdinalIgnoreCase))
        {
            return "Boeing 737-800";
        }

        if (profile.Id.Equals("msfs2024-b38m-ifly", StringComparison.OrdinalIgnoreCase))
        {
            return "Boeing 737 MAX 8";
        }

        // The Replace calls run in order, so the year-specific prefixes are stripped before the
        // bare "MSFS " one and no year is left behind. For example, "MSFS 2020 Example Jet"
        // becomes "Example Jet".
        return profile.Family.ToLowerInvariant() switch
        {
            "a320" => "Airbus A320",
            "a330" => "Airbus A330-300",
            "b737" => "Boeing 737-800",
            "b787" => "Boeing 787-8/9",
            _ => profile.DisplayName.Trim()
                .Replace("X-Plane 12 ", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("MSFS 2024 ", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("MSFS 2020 ", string.Empty, StringComparison.OrdinalIgnoreCase)
                .Replace("MSFS ", string.Empty, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Yields the normalized name followed by each normalized alias. A null alias array yields the
    /// name alone, and blank entries yield empty strings.
    /// </summary>
    private static IEnumerable<string> GetChecklistCommandPhrases(ChecklistCommand command)
    {
        yield return NormalizeChecklistPhrase(command.Name);
        foreach (var alias in command.Aliases ?? [])
        {
            yield return NormalizeChecklistPhrase(alias);
        }
    }

    /// <summary>
    /// Lowercases, turns the listed punctuation into spaces and collapses whitespace. For example,
    /// "  Before-Start:  Checklist " becomes "before start   checklist" after the replacements,
    /// then "before start checklist".
    /// </summary>
    private static string NormalizeChecklistPhrase(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var sanitized = value.Trim().ToLowerInvariant()
            .Replace("-", " ")
            .Replace(".", " ")
            .Replace(",", " ")
            .Replace(":", " ")
            .Replace(";", " ");
        return Regex.Replace(sanitized, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Takes the command from the checklist combo box rather than a parameter, which is why
    /// push-to-talk selects the item before calling here.
    /// </summary>
    private async Task RunChecklistAsync()
    {
        if (ChecklistCommandComboBox.SelectedItem is not ChecklistCommandOptionItem selectedItem)
        {
            AppendLog("Choose a checklist command before starting the checklist assistant.");
            return;
        }

        var profile = ResolveChecklistProfile();
        if (profile?.Checklists.Enabled != true)
        {
            AppendLog("No aircraft checklist profile is available for the current simulator and aircraft selection.");
            RefreshChecklistAssistantUi();
            return;
        }

        try
        {
            // The playback service and its speech client are created on first use and reused for
            // later runs.
            _checklistPlaybackService ??= new ChecklistPlaybackService(CreateSpeechClient());

            RunChecklistButton.IsEnabled = false;
            StopChecklistButton.IsEnabled = true;
            ChecklistAssistantStatusText.Text = $"Running {selectedItem.Name} with pilot monitoring voice ({profile.Voices.PilotMonitoring}).";
            // The slider's 0–100 value is scaled to 0–1 (75 becomes 0.75f).
            // WaitForChecklistResponseAsync is handed over as the listening callback and
            // AppendChecklistLog as the logger, so the service can reach the microphone and log
            // from any thread.
            await _checklistPlaybackService.RunAsync(
                profile.Family,
                selectedItem.Command,
                LanguageComboBox.SelectedItem?.ToString() ?? DesktopPreferences.Default.DefaultLanguage,
                profile.Voices.PilotMonitoring,
                LicenseKeyTextBox.Text.Trim(),
                UserEmailTextBox.Text.Trim(),
                GetSelectedPlaybackDeviceNumber(),
                (float)(PlaybackVolumeSlider.Value / 100d),
                EnableHfEffectsCheckBox.IsChecked == true,
                WaitForChecklistResponseAsync,
                AppendChecklistLog);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as a normal stop rather than a failure.
            AppendLog("Checklist assistant stopped.");
        }
        catch (Exception exception)
        {
            AppendLog("Checklist assistant failed: " + FormatDesktopError(exception));
        }
        finally
        {
            // Runs on every exit path, so the Run and Stop buttons are restored after success,
            // cancellation or error.
            RefreshChecklistAssistantUi();
        }
    }

    private void StopChecklist()
    {
        // Does nothing unless a run is in progress, so repeated Stop clicks produce no extra log
        // lines.
        if (_checklistPlaybackService?.IsRunning != true)
        {
            return;
        }

        _checklistPlaybackService.Stop();
        ChecklistAssistantStatusText.Text = "Checklist assistant stopped.";
        // Run is re-enabled only when a checklist definition is currently loaded.
        RunChecklistButton.IsEnabled = _currentChecklistDefinition is not null;
        StopChecklistButton.IsEnabled = false;
        AppendLog("Checklist assistant stopped by the user.");
    }

    private void AppendChecklistLog(string message)
    {
        // The playback service may log from a background thread, so the message is queued to the
        // UI thread. It is not awaited, so the caller does not wait for the log to update.
        if (Dispatcher.CheckAccess())
        {
            AppendLog(message);
            return;
        }

        Dispatcher.InvokeAsync(() => AppendLog(message));
    }

    /// <summary>
    /// Passed to the playback service as its callback for each item. It updates the status on the
    /// UI thread, listens during listenWindow (the prompt task is handed to the recognition service
    /// as well), and returns whether any speech was heard. The status text reflects that result,
    /// and the bool goes back to the playback service.
    /// </summary>
    private async Task<bool> WaitForChecklistResponseAsync(TimeSpan listenWindow, Task promptCompleted, CancellationToken cancellationToken)
    {
        await Dispatcher.InvokeAsync(() =>
        {
            ChecklistAssistantStatusText.Text = "Microphone ready for response.";
        });

        var detected = await _checklistRecognitionService.ListenForAnySpeechAsync(listenWindow, promptCompleted, cancellationToken);
        await Dispatcher.InvokeAsync(() =>
        {
            ChecklistAssistantStatusText.Text = detected
                ? "Response detected. Advancing to the next item."
                : "No response detected. Repeating item.";
        });
        return detected;
    }

    /// <summary>
    /// Entry point for the push-to-talk hotkey. _isListeningForChecklistPtt makes a second press
    /// while a recognition is in progress return at once instead of opening another recognition.
    /// </summary>
    private async Task StartChecklistRecognitionAsync()
    {
        if (_isListeningForChecklistPtt)
        {
            return;
        }

        if (_currentRecognitionCommands.Count == 0)
        {
            AppendLog("PTT ignored because no supported aircraft checklist or voice command profile is loaded.");
            return;
        }

        try
        {
            _isListeningForChecklistPtt = true;
            ChecklistAssistantStatusText.Text = $"Listening for checklist or voice command on {_preferences.PttHotkey}...";
            AppendLog($"PTT activated. Listening for checklist or voice command on {_preferences.PttHotkey}.");

            // A single recognition attempt; the result may carry text without a matching command,
            // which is logged before the no-match path.
            var result = await _checklistRecognitionService.RecognizeOnceAsync();
            if (!string.IsNullOrWhiteSpace(result.RecognizedText))
            {
                AppendLog($"Voice command recognized: {result.RecognizedText}");
            }

            if (result.Command is null)
            {
                ChecklistAssistantStatusText.Text = result.Error ?? "No checklist or voice command matched.";
                AppendLog(result.Error ?? "No checklist or voice command matched.");
                return;
            }

            // Ids with VoiceCommandPrefix belong to voice commands, not checklists. The prefix is
            // stripped here and added back by ExecuteVoiceCommandAsync for the map lookup.
            if (result.Command.Id.StartsWith(VoiceCommandPrefix, StringComparison.OrdinalIgnoreCase))
            {
                await ExecuteVoiceCommandAsync(result.Command.Id[VoiceCommandPrefix.Length..]);
                return;
            }

            // If no combo box item has this id, the previous selection stays and RunChecklistAsync
            // runs that command instead.
            SelectChecklistCommand(result.Command.Id);
            ChecklistAssistantStatusText.Text = $"Recognized command: {result.Command.Name}. Starting checklist.";
            // Awaited inside the guard, so push-to-talk stays blocked for the whole checklist run
            // and the UI refresh in finally follows the run.
            await RunChecklistAsync();
        }
        catch (Exception exception)
        {
            ChecklistAssistantStatusText.Text = "Checklist recognition failed.";
            AppendLog("Checklist recognition failed: " + FormatDesktopError(exception));
        }
        finally
        {
            _isListeningForChecklistPtt = false;
            RefreshChecklistAssistantUi();
        }
    }

    private void SelectChecklistCommand(string checklistId)
    {
        foreach (var item in ChecklistCommandComboBox.Items.OfType<ChecklistCommandOptionItem>())
        {
            if (item.Id.Equals(checklistId, StringComparison.OrdinalIgnoreCase))
            {
                ChecklistCommandComboBox.SelectedItem = item;
                return;
            }
        }
    }

    private async Task ExecuteVoiceCommandAsync(string voiceCommandId)
    {
        // The lookup key is the prefixed id, matching how _currentVoiceCommandMap is keyed here.
        if (!_currentVoiceCommandMap.TryGetValue(VoiceCommandPrefix + voiceCommandId, out var voiceCommand))
        {
            AppendLog("Recognized voice command is no longer available for the selected aircraft profile.");
            return;
        }

        var simulatorId = GetSelectedChecklistSimulatorId();
        var checklistProfile = ResolveChecklistProfile();
        // The voice command profile is resolved from the simulator and the current checklist
        // profile; a null result aborts before any response is played.
        var profile = ResolveVoiceCommandProfile(simulatorId, checklistProfile);
        if (profile is null)
        {
            AppendLog("No aircraft profile is available to execute the recognized voice command.");
            return;
        }

        ChecklistAssistantStatusText.Text = $"Executing voice command: {voiceCommand.Name}.";
        AppendLog($"Voice command recognized: {voiceCommand.VoiceCommand}");
        try
        {
            // ResponseTiming decides when the spoken reply plays: "before" plays it ahead of the
            // simulator action, "after" plays it once the action succeeds, and any other value
            // plays none.
            if (voiceCommand.ResponseTiming.Equals("before", StringComparison.OrdinalIgnoreCase))
            {
                await PlayVoiceCommandResponseAsync(profile, voiceCommand);
            }

            switch (simulatorId.ToLowerInvariant())
            {
                case "xplane12":
                    await ExecuteXPlaneVoiceCommandAsync(voiceCommand);
                    break;
                case "msfs2020":
                case "msfs2024":
                    await ExecuteMsfsVoiceCommandAsync(simulatorId, profile, voiceCommand);
                    break;
                default:
                    // An unsupported simulator throws into the catch below, so it is logged as a
                    // failed command and no "after" response is played.
                    throw new InvalidOperationException($"Voice command execution is not available for {simulatorId} yet.");
            }

            if (voiceCommand.ResponseTiming.Equals("after", StringComparison.OrdinalIgnoreCase))
            {
                await PlayVoiceCommandResponseAsync(profile, voiceCommand);
            }
            ChecklistAssistantStatusText.Text = $"Voice command executed: {voiceCommand.Name}.";
            AppendLog($"Voice command executed: {voiceCommand.Name}.");
        }
        catch (Exception exception)
        {
            ChecklistAssistantStatusText.Text = "Voice command execution failed.";
            AppendLog("Voice command failed: " + FormatDesktopError(exception));
        }
    }

    /// <summary>
    /// A blank ResponseText means the command has no spoken reply.
    /// </summary>
    private async Task PlayVoiceCommandResponseAsync(AircraftAutomationProfile profile, DesktopVoiceCommand voiceCommand)
    {
        if (string.IsNullOrWhiteSpace(voiceCommand.ResponseText))
        {
            return;
        }

        AppendLog("PM: " + voiceCommand.ResponseText);
        var audioFilePath = await GetOrCreateVoiceCommandAudioFileAsync(profile, voiceCommand, voiceCommand.ResponseText.Trim());
        // A new playback service is built for each reply so the current volume, HF effect and
        // output device settings are used.
        var playback = new WindowsMciAudioPlaybackService(
            (float)(PlaybackVolumeSlider.Value / 100d),
            EnableHfEffectsCheckBox.IsChecked == true,
            GetSelectedPlaybackDeviceNumber());

        // CancellationToken.None means stopping the checklist assistant does not cut this reply
        // short.
        await playback.PlayAsync(audioFilePath, CancellationToken.None);
    }

    /// <summary>
    /// Returns the path of a cached MP3 for the reply and calls the speech service only on a cache
    /// miss. The file name is a key built from family, command id, language, pilot monitoring voice
    /// and text, so changing any of these produces a new file instead of replaying stale audio.
    /// </summary>
    private async Task<string> GetOrCreateVoiceCommandAudioFileAsync(AircraftAutomationProfile profile, DesktopVoiceCommand voiceCommand, string text)
    {
        var commandId = VoiceCommandPrefix + voiceCommand.Id;
        var pilotVoice = profile.Voices.PilotMonitoring;
        var language = LanguageComboBox.SelectedItem?.ToString() ?? DesktopPreferences.Default.DefaultLanguage;
        var cacheDirectoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NorriLix",
            "checklist-audio-cache");
        // Creating an existing directory is a no-op, so this runs on every call.
        Directory.CreateDirectory(cacheDirectoryPath);

        var cacheKey = ComputeVoiceCommandAudioCacheKey(profile.Family, voiceCommand.Id, language, pilotVoice, text);
        // A file at this path counts as a valid cache hit; nothing checks its contents.
        var audioFilePath = Path.Combine(cacheDirectoryPath, cacheKey + ".mp3");
        if (File.Exists(audioFilePath))
        {
            return audioFilePath;
        }

        var speechClient = CreateSpeechClient();
        var audioBytes = DecodeAudioBytes(await speechClient.GenerateChecklistSpeechAsync(
            profile.Family,
            commandId,
            text,
            language,
            pilotVoice,
            LicenseKeyTextBox.Text.Trim(),
            UserEmailTextBox.Text.Trim()));
        // The file is written only after the speech request succeeds, and under another name
        // first, so neither a failed request nor a failed write leaves a cache entry behind.
        await File.WriteAllBytesAsync(audioFilePath + ".part", audioBytes);
        // The overwrite flag lets the move succeed even if a file with the final name appeared
        // after the existence check.
        File.Move(audioFilePath + ".part", audioFilePath, true);
        return audioFilePath;
    }
}
