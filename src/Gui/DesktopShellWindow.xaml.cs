/*
 * Code-behind for the desktop shell's flight, license, audio-package and checklist-assistant
 * actions, with each action reading the form's text boxes and combo boxes, calling a speech or
 * license client, and writing results back into the window or the log. Most async actions catch
 * every exception and route it through FormatDesktopError into AppendLog, so a failed network call
 * leaves the form as it was rather than crashing the UI thread. RefreshChecklistAssistantUi is the
 * shared rebuild point: it recomputes the active checklist definition, voice-command map and
 * recognition command list from the current simulator and profile selection, and then reconfigures
 * the recognizer. Profile import, language changes and clearing the form all call it so these
 * fields stay consistent with the form.
 */
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using NorriLix.Desktop.Cloud;
using NorriLix.Desktop.Domain;
using NorriLix.Desktop.Services;
using Cursors = System.Windows.Input.Cursors;
using Orientation = System.Windows.Controls.Orientation;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace NorriLix.Desktop.Gui;

public partial class DesktopShellWindow : Window
{
    /// <summary>
    /// Reads the key and email from the form, activates this device, then validates, and fills the
    /// five license labels from the result; failures are only logged, so callers such as
    /// GenerateAudioPackageAsync are never failed by a license refresh.
    /// </summary>
    private async Task RefreshLicenseInfoAsync()
    {
        try
        {
            var licenseKey = LicenseKeyTextBox.Text.Trim();
            var userEmail = UserEmailTextBox.Text.Trim();

            // Both values are required before any network call; otherwise the labels show an
            // incomplete state and no activation is attempted.
            if (string.IsNullOrWhiteSpace(licenseKey) || string.IsNullOrWhiteSpace(userEmail))
            {
                LicenseStatusText.Text = "Status: incomplete";
                LicenseStatusText.Foreground = Brush("#F59E0B");
                LicensePlanText.Text = "Plan: provide license key and user email";
                LicenseExpiryText.Text = "Expires: -";
                LicenseDevicesText.Text = "Devices: -";
                LicenseUsageText.Text = "Usage: -";
                return;
            }

            // Activation runs before validation on every refresh, so the validated result already
            // reflects this device's binding; each call builds its own client.
            await CreateLicenseClient().ActivateAsync(licenseKey, userEmail, GetStableDeviceId());
            var license = await CreateLicenseClient().ValidateAsync(licenseKey, userEmail);
            // A null response or a response without a License object is shown as inactive rather
            // than treated as an error.
            if (license?.License is null)
            {
                LicenseStatusText.Text = "Status: inactive";
                LicenseStatusText.Foreground = Brush("#F87171");
                LicensePlanText.Text = "Plan: -";
                LicenseExpiryText.Text = "Expires: -";
                LicenseDevicesText.Text = "Devices: -";
                LicenseUsageText.Text = "Usage: -";
                return;
            }

            var info = license.License;
            LicenseStatusText.Text = $"Status: {info.Status}";
            // Only a status equal to "active", ignoring case, gets the first brush; any other
            // status text is shown with the warning brush.
            LicenseStatusText.Foreground = Brush(info.Status.Equals("active", StringComparison.OrdinalIgnoreCase) ? "#22C55E" : "#F59E0B");
            LicensePlanText.Text = $"Plan: {FormatPlanName(info.Plan)}";
            LicenseExpiryText.Text = $"Expires: {FormatExpiry(info.ExpiresAt)}";
            // Shows bound devices over the limit, for example 2 bound of 3 allowed gives "Devices:
            // 2/3".
            LicenseDevicesText.Text = $"Devices: {info.BoundDevices.Length}/{info.MaxDevices}";
            LicenseUsageText.Text = $"Usage: {FormatMonthlyUsage(license.Usage)}";
        }
        catch (Exception error)
        {
            AppendLog("License refresh failed: " + FormatDesktopError(error));
        }
    }

    /// <summary>
    /// Builds a device identifier that stays the same across runs by hashing the Windows
    /// MachineGuid, or, when that registry value is absent or blank, the machine name and user
    /// domain, each with a fixed suffix.
    /// </summary>
    private static string GetStableDeviceId()
    {
        var machineGuid = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null)?.ToString();
        var source = string.IsNullOrWhiteSpace(machineGuid)
            ? Environment.MachineName + "|" + Environment.UserDomainName + "|DaldatorDesktop"
            : machineGuid + "|DaldatorDesktop";
        // SHA-256 yields 32 bytes, which Convert.ToHexString turns into 64 uppercase hex
        // characters; only the first 24 characters, the first 12 bytes, are kept as the id.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(source))).Substring(0, 24);
    }

    private async Task ImportFromSimBriefAsync()
    {
        // Without a username the import is skipped and the Settings page is opened so the user can
        // fill it in.
        if (string.IsNullOrWhiteSpace(SimBriefUsernameTextBox.Text))
        {
            AppendLog("Configure a SimBrief username in Settings before importing.");
            ShowSettingsPage();
            return;
        }

        try
        {
            var profile = await CreateSpeechClient().ImportFromSimBriefAsync(SimBriefUsernameTextBox.Text.Trim());
            CaptainNameTextBox.Text = profile.CaptainName;
            AirlineNameTextBox.Text = profile.AirlineName;
            FlightNumberTextBox.Text = profile.FlightNumber;
            AircraftTypeTextBox.Text = profile.AircraftType;
            CruiseAltitudeTextBox.Text = profile.CruiseAltitude;
            OriginTextBox.Text = profile.Origin;
            OriginIcaoTextBox.Text = profile.OriginIcao;
            DestinationTextBox.Text = profile.Destination;
            DestinationIcaoTextBox.Text = profile.DestinationIcao;
            DurationTextBox.Text = profile.Duration;
            // Only the destination part of the imported weather text is kept in the summary box.
            WeatherSummaryTextBox.Text = ExtractDestinationWeatherSummary(profile.WeatherSummary);
            // Voice gender and language are reset to the saved defaults rather than taken from the
            // imported profile.
            SelectComboValue(VoiceGenderComboBox, _preferences.DefaultVoiceGender);
            SelectComboValue(LanguageComboBox, _preferences.DefaultLanguage);
            // The preview and the checklist assistant are refreshed after all fields are written,
            // so both see the complete imported flight.
            UpdateActiveProfilePreview(CreatePreviewRequestFromCurrentForm());
            RefreshChecklistAssistantUi();
            AppendLog($"SimBrief imported from {SimBriefUsernameTextBox.Text.Trim()}: {AirlineNameTextBox.Text} {FlightNumberTextBox.Text} to {DestinationTextBox.Text}.");
        }
        catch (Exception error)
        {
            AppendLog("SimBrief import failed: " + FormatDesktopError(error));
        }
    }

    private async Task UpdateWeatherAsync()
    {
        // The destination ICAO field wins when filled; otherwise the free-text destination is sent
        // as the airport identifier.
        var icao = string.IsNullOrWhiteSpace(DestinationIcaoTextBox.Text) ? DestinationTextBox.Text : DestinationIcaoTextBox.Text;
        if (string.IsNullOrWhiteSpace(icao))
        {
            AppendLog("Enter the destination or destination ICAO before requesting weather.");
            return;
        }

        try
        {
            // The summary is requested in the selected language, falling back to the default
            // preferences' language when nothing is selected.
            WeatherSummaryTextBox.Text = ExtractDestinationWeatherSummary(await CreateSpeechClient().GetWeatherSummaryAsync(icao.Trim(), LanguageComboBox.SelectedItem?.ToString() ?? DesktopPreferences.Default.DefaultLanguage));
            AppendLog("Destination weather summary updated for the current flight.");
        }
        catch (Exception error)
        {
            AppendLog("Weather update failed: " + FormatDesktopError(error));
        }
    }

    /// <summary>
    /// Re-requests the weather summary in the newly selected language, but only when a destination
    /// and an existing summary are both present, so choosing a language on an empty form makes no
    /// request.
    /// </summary>
    private async void LanguageComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips selection changes raised before the window has loaded, such as those from initial
        // combo setup.
        if (!IsLoaded)
        {
            return;
        }

        var icao = string.IsNullOrWhiteSpace(DestinationIcaoTextBox.Text) ? DestinationTextBox.Text.Trim() : DestinationIcaoTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(icao) || string.IsNullOrWhiteSpace(WeatherSummaryTextBox.Text))
        {
            return;
        }

        try
        {
            WeatherSummaryTextBox.Text = ExtractDestinationWeatherSummary(await CreateSpeechClient().GetWeatherSummaryAsync(icao, LanguageComboBox.SelectedItem?.ToString() ?? DesktopPreferences.Default.DefaultLanguage));
        }
        catch (Exception error)
        {
            AppendLog("Weather translation refresh failed: " + FormatDesktopError(error));
        }
        finally
        {
            // Runs even when the weather request fails, because the checklist assistant is rebuilt
            // after every language change.
            RefreshChecklistAssistantUi();
        }
    }

    /// <summary>
    /// Generates speeches for the current form, stores them in the local package cache, saves the
    /// active profile remotely, fills the audio table and refreshes the license; returns true only
    /// when all of these steps before the license refresh succeed.
    /// </summary>
    private async Task<bool> GenerateAudioPackageAsync()
    {
        // A second call while one is running returns false here, before the try, so its finally
        // does not reset the busy state of the call still in progress.
        if (_isGeneratingAudioPackage)
        {
            AppendLog("Audio package generation is already in progress.");
            return false;
        }

        try
        {
            SetAudioGenerationBusyState(true);
            var request = BuildRequestFromForm();
            var generated = await CreateSpeechClient().GenerateSpeechesAsync(request, LicenseKeyTextBox.Text.Trim(), UserEmailTextBox.Text.Trim());
            // Automation plays from this saved package, found again by the request's hash.
            await _speechPackageCache.SaveAsync(request, generated);
            await CreateSpeechClient().SaveActiveProfileAsync(request, OriginIcaoTextBox.Text.Trim(), DestinationIcaoTextBox.Text.Trim(), LicenseKeyTextBox.Text.Trim(), UserEmailTextBox.Text.Trim());
            // The table is rebuilt from scratch so rows from an earlier package never remain.
            _generatedAudioRows.Clear();
            foreach (var entry in generated)
            {
                // An entry with a blank audio URL is listed as missing, with generation as its
                // source; entries with a URL are marked ready.
                _generatedAudioRows.Add(new GeneratedAudioRow(entry.Title, string.IsNullOrWhiteSpace(entry.AudioUrl) ? "missing" : "ready", string.IsNullOrWhiteSpace(entry.AudioUrl) ? "generation" : "Inworld audio"));
            }

            UpdateActiveProfilePreview(request);
            AppendLog($"Audio package generated and saved for {request.AirlineName} {request.FlightNumber}.");
            // Refreshed last so the usage label reflects the generation just made; this method
            // logs its own errors and cannot turn the result false.
            await RefreshLicenseInfoAsync();
            return true;
        }
        catch (Exception error)
        {
            AppendLog("Unable to generate the audio package: " + FormatDesktopError(error));
            return false;
        }
        finally
        {
            // Always clears the busy state for a call that got past the in-progress check, whether
            // generation succeeded or threw.
            SetAudioGenerationBusyState(false);
        }
    }

    /// <summary>
    /// Saves the form as the active profile without generating audio, then updates the preview;
    /// errors are only logged.
    /// </summary>
    private async Task SaveActiveProfileAsync()
    {
        try
        {
            var request = BuildRequestFromForm();
            await CreateSpeechClient().SaveActiveProfileAsync(request, OriginIcaoTextBox.Text.Trim(), DestinationIcaoTextBox.Text.Trim(), LicenseKeyTextBox.Text.Trim(), UserEmailTextBox.Text.Trim());
            UpdateActiveProfilePreview(request);
            AppendLog($"Active profile saved: {request.AirlineName} {request.FlightNumber} to {request.Destination}.");
        }
        catch (Exception error)
        {
            AppendLog("Save active profile failed: " + FormatDesktopError(error));
        }
    }

    /// <summary>
    /// Empties every flight field, restores voice and language defaults, re-checks every speech
    /// option and clears the audio table, preview and dashboard before rebuilding the checklist
    /// assistant.
    /// </summary>
    private void ClearCurrentProfile()
    {
        CaptainNameTextBox.Text = string.Empty;
        AirlineNameTextBox.Text = string.Empty;
        FlightNumberTextBox.Text = string.Empty;
        AircraftTypeTextBox.Text = string.Empty;
        CruiseAltitudeTextBox.Text = string.Empty;
        OriginTextBox.Text = string.Empty;
        OriginIcaoTextBox.Text = string.Empty;
        DestinationTextBox.Text = string.Empty;
        DestinationIcaoTextBox.Text = string.Empty;
        DurationTextBox.Text = string.Empty;
        WeatherSummaryTextBox.Text = string.Empty;
        SelectComboValue(VoiceGenderComboBox, _preferences.DefaultVoiceGender);
        SelectComboValue(LanguageComboBox, _preferences.DefaultLanguage);
        foreach (var checkBox in _speechOptionCheckBoxes)
        {
            checkBox.IsChecked = true;
        }

        _generatedAudioRows.Clear();
        ActiveProfileSummaryText.Text = "No active flight profile";
        ActiveProfileMetaText.Text = "Import from SimBrief or fill the flight details manually to prepare a package.";
        ClearDashboardSummary();
        RefreshChecklistAssistantUi();
        AppendLog("Current flight profile cleared from the desktop form.");
    }

    /// <summary>
    /// Rebuilds all checklist-assistant state in order: profile options, recognizer status,
    /// simulator, checklist profile, voice-command profile, merged checklist definition, then the
    /// voice commands that match, and finally configures the recognizer from the combined list.
    /// </summary>
    private void RefreshChecklistAssistantUi()
    {
        PopulateChecklistProfileOptions();
        var recognizerAvailable = ChecklistRecognitionService.IsRequiredRecognizerAvailable();
        WindowsRecognizerStatusText.Text = recognizerAvailable
            ? "Windows recognizer: OK - English (United States)"
            : "Windows recognizer: missing - English (United States) speech recognition";
        WindowsRecognizerStatusText.Foreground = Brush(recognizerAvailable ? "#24D36A" : "#F7A531");

        var simulatorId = GetSelectedChecklistSimulatorId();
        var checklistProfile = ResolveChecklistProfile();
        var voiceCommandProfile = ResolveVoiceCommandProfile(simulatorId, checklistProfile);
        // A checklist file is looked up only for a profile whose checklists are enabled; the merge
        // step still runs with a null definition.
        var checklistDefinition = checklistProfile is { Checklists.Enabled: true }
            ? _checklistCatalog.FindByFileName(checklistProfile.Checklists.DefinitionFile)
            : null;
        _currentChecklistDefinition = BuildMergedChecklistDefinition(checklistProfile, checklistDefinition);
        var availableVoiceCommands = ResolveAvailableVoiceCommands(simulatorId, voiceCommandProfile);
        // The debug line is written only once the window is loaded, so rebuilds during startup do
        // not add it to the log.
        if (IsLoaded)
        {
            AppendLog($"Checklist assistant debug: simulator={simulatorId}, checklistProfile={checklistProfile?.Id ?? "none"}, voiceProfile={voiceCommandProfile?.Id ?? "none"}, loadedVoiceCommands={_customVoiceCommands.Count}, matchedVoiceCommands={availableVoiceCommands.Count}.");
        }

        // Keys are the prefixed command ids, so recognized ids produced by
        // MapVoiceCommandRecognitionEntry can be looked up here; two commands whose ids differ
        // only in case would make ToDictionary throw.
        _currentVoiceCommandMap = availableVoiceCommands.ToDictionary(item => VoiceCommandPrefix + item.Id, item => item, StringComparer.OrdinalIgnoreCase);
        // Recognition covers checklists and voice commands together, while the command combo below
        // lists only checklists.
        _currentRecognitionCommands = (_currentChecklistDefinition?.Checklists ?? [])
            .Concat(availableVoiceCommands.Select(MapVoiceCommandRecognitionEntry))
            .ToArray();
        ChecklistCommandComboBox.ItemsSource = _currentChecklistDefinition?.Checklists
            .Select(item => new ChecklistCommandOptionItem(item.Id, item.Name, item))
            .ToList();
        if (ChecklistCommandComboBox.Items.Count > 0)
        {
            ChecklistCommandComboBox.SelectedIndex = 0;
        }

        // With nothing to recognize, the recognizer is configured empty with device -1 and gain
        // 100, Run is disabled and Stop stays enabled only while playback is running.
        if (_currentRecognitionCommands.Count == 0)
        {
            ChecklistAssistantStatusText.Text = BuildUnavailableChecklistAssistantMessage(checklistProfile, voiceCommandProfile);
            ChecklistPttHintText.Text = "PTT is unavailable until a supported aircraft profile is selected.";
            OpenSpeechSettingsButton.Visibility = Visibility.Collapsed;
            RunChecklistButton.IsEnabled = false;
            StopChecklistButton.IsEnabled = _checklistPlaybackService?.IsRunning == true;
            _checklistRecognitionService.Configure([], -1, 100);
            return;
        }

        // The recognizer can reject the configuration after receiving commands, so its error text
        // is checked next and, when set, takes over the status and shows the speech settings
        // button.
        _checklistRecognitionService.Configure(_currentRecognitionCommands, GetSelectedRecordingDeviceNumber(), GetMicrophoneGainPercent());
        if (!string.IsNullOrWhiteSpace(_checklistRecognitionService.ConfigurationError))
        {
            ChecklistAssistantStatusText.Text = _checklistRecognitionService.ConfigurationError;
            ChecklistPttHintText.Text = "Install the English (United States) language pack with speech recognition, then restart Daldator.";
            OpenSpeechSettingsButton.Visibility = Visibility.Visible;
            RunChecklistButton.IsEnabled = false;
            StopChecklistButton.IsEnabled = _checklistPlaybackService?.IsRunning == true;
            AppendLog("Checklist assistant unavailable: " + _checklistRecognitionService.ConfigurationError);
            return;
        }

        var checklistCount = _currentChecklistDefinition?.Checklists.Length ?? 0;
        var commandCount = availableVoiceCommands.Count;
        ChecklistAssistantStatusText.Text = BuildChecklistAssistantReadyMessage(checklistProfile, voiceCommandProfile, checklistCount, commandCount);
        ChecklistPttHintText.Text = $"Press {_preferences.PttHotkey} to listen for an English checklist or voice command.";
        OpenSpeechSettingsButton.Visibility = Visibility.Collapsed;
        // Voice commands alone do not enable Run; it needs a checklist definition.
        RunChecklistButton.IsEnabled = _currentChecklistDefinition is not null;
        StopChecklistButton.IsEnabled = _checklistPlaybackService?.IsRunning == true;
    }

    /// <summary>
    /// Takes the first selection found, from the main simulator combo, then the default simulator
    /// combo, then the saved preference.
    /// </summary>
    private string GetSelectedSimulatorId() => (SimulatorComboBox.SelectedItem as SimulatorOptionItem)?.Id
        ?? (DefaultSimulatorComboBox.SelectedItem as SimulatorOptionItem)?.Id
        ?? _preferences.DefaultSimulator;

    /// <summary>
    /// Same fallback chain as GetSelectedSimulatorId with the checklist tab's own simulator combo
    /// checked first.
    /// </summary>
    private string GetSelectedChecklistSimulatorId() => (ChecklistSimulatorComboBox.SelectedItem as SimulatorOptionItem)?.Id
        ?? (SimulatorComboBox.SelectedItem as SimulatorOptionItem)?.Id
        ?? (DefaultSimulatorComboBox.SelectedItem as SimulatorOptionItem)?.Id
        ?? _preferences.DefaultSimulator;

    /// <summary>
    /// Returns enabled commands for this simulator whose aircraft profile matches, sorted by name
    /// ignoring case; with no profile id there are no commands.
    /// </summary>
    private IReadOnlyList<SpeechApiClient.DesktopVoiceCommand> ResolveAvailableVoiceCommands(string simulatorId, AircraftAutomationProfile? profile)
    {
        var aircraftProfileId = profile?.Id;
        if (string.IsNullOrWhiteSpace(aircraftProfileId))
        {
            return [];
        }

        return _customVoiceCommands
            .Where(item => item.IsEnabled)
            .Where(item => item.Simulator.Equals(simulatorId, StringComparison.OrdinalIgnoreCase))
            .Where(item => MatchesVoiceCommandProfileId(simulatorId, aircraftProfileId, item.AircraftProfileId))
            .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Uses the checklist profile when there is one; otherwise, for a custom checklist selection,
    /// picks a catalog profile of the same aircraft family.
    /// </summary>
    private AircraftAutomationProfile? ResolveVoiceCommandProfile(string simulatorId, AircraftAutomationProfile? checklistProfile)
    {
        if (checklistProfile is not null)
        {
            return checklistProfile;
        }

        if (!string.IsNullOrWhiteSpace(_selectedChecklistProfileId) && _selectedChecklistProfileId.StartsWith("custom:", StringComparison.OrdinalIgnoreCase))
        {
            // Strips the prefix, so "custom:abc" looks up the custom checklist with id "abc"; a
            // disabled or unknown checklist gives no profile.
            var customChecklistId = _selectedChecklistProfileId["custom:".Length..];
            var customChecklist = _customChecklists.FirstOrDefault(item => item.Id.Equals(customChecklistId, StringComparison.OrdinalIgnoreCase) && item.IsEnabled);
            if (customChecklist is null)
            {
                return null;
            }

            // Among profiles for this simulator with checklists enabled and the same family,
            // sorting by label and then id makes the choice the same on every rebuild.
            return _profileCatalog.ForSimulator(simulatorId)
                .Where(item => item.Checklists.Enabled)
                .Where(item => item.Family.Equals(customChecklist.AircraftFamily, StringComparison.OrdinalIgnoreCase))
                .OrderBy(item => BuildChecklistProfileLabel(item), StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Id, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault();
        }

        return null;
    }

    /// <summary>
    /// Ids match ignoring case; in addition, only for msfs2024, the plain and pmdg 737-800 profile
    /// ids are accepted for each other in both directions, so a command bound to one also serves
    /// the other.
    /// </summary>
    private static bool MatchesVoiceCommandProfileId(string simulatorId, string aircraftProfileId, string commandAircraftProfileId)
    {
        if (commandAircraftProfileId.Equals(aircraftProfileId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!simulatorId.Equals("msfs2024", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return (aircraftProfileId.Equals("msfs2024-b738", StringComparison.OrdinalIgnoreCase) && commandAircraftProfileId.Equals("msfs2024-b738-pmdg", StringComparison.OrdinalIgnoreCase))
               || (aircraftProfileId.Equals("msfs2024-b738-pmdg", StringComparison.OrdinalIgnoreCase) && commandAircraftProfileId.Equals("msfs2024-b738", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Wraps a voice command as a checklist command with no items and one alias, the spoken phrase,
    /// and prefixes the id so it matches the keys of _currentVoiceCommandMap.
    /// </summary>
    private static ChecklistCommand MapVoiceCommandRecognitionEntry(SpeechApiClient.DesktopVoiceCommand command)
    {
        return new ChecklistCommand
        {
            Id = $"{VoiceCommandPrefix}{command.Id}",
            Name = command.Name,
            Aliases = [command.VoiceCommand],
            Items = []
        };
    }
}
