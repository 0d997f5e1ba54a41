/*
 * Holds the desktop window's setup and event handlers. The constructor loads the saved preferences
 * into the form and fills the option and audio-device lists; once the window handle exists, it
 * hooks the message loop and registers a global push-to-talk key. Clicks route to async methods,
 * and the portal clients those methods create are built from the saved preferences, so unsaved
 * text-box edits are not used until Save. Automation runs an MSFS adapter and a playback service
 * off the UI thread, and its messages and simulator events return through the dispatcher to the
 * log and dashboard. The shared state is the preferences record, the lists loaded from the portal,
 * and the cancellation source of a running automation, which closing the window cancels.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using NAudio.Wave;
using NorriLix.Desktop.Adapters;
using NorriLix.Desktop.Adapters.Msfs;
using NorriLix.Desktop.Cloud;
using NorriLix.Desktop.Domain;
using NorriLix.Desktop.Services;
using NorriLix.Desktop.Services.Configuration;
using NorriLix.Desktop.Services.Playback;
using static NorriLix.Desktop.Cloud.SpeechApiClient;

namespace NorriLix.Desktop.Gui;

public partial class DesktopShellWindow : Window
{
    /// <summary>
    /// Voice commands share the recognizer's command list with checklists; this id prefix is how a
    /// recognized entry is told apart.
    /// </summary>
    private const string VoiceCommandPrefix = "voice:";
    /// <summary>
    /// The same id must be passed to RegisterHotKey, to UnregisterHotKey, and to WndProc's wParam
    /// check; otherwise key presses are missed or the old key stays registered.
    /// </summary>
    private const int PttHotkeyId = 0x5054;
    /// <summary>
    /// The window message Windows posts when a registered hotkey is pressed.
    /// </summary>
    private const int WmHotkey = 0x0312;

    /// <summary>
    /// The ids are what preferences store and what SelectComboValue matches against; the labels are
    /// only for display and for automation log lines.
    /// </summary>
    private static readonly SimulatorOptionItem[] SimulatorOptions =
    [
        new("xplane12", "X-Plane 12"),
        new("msfs2020", "MSFS 2020"),
        new("msfs2024", "MSFS 2024")
    ];

    private static readonly string[] LanguageOptions = ["pt-BR", "en-US"];
    private static readonly string[] VoiceGenderOptions = ["male", "female"];

    private readonly DesktopPreferencesStore _preferencesStore = new();
    private readonly AircraftProfileCatalog _profileCatalog = new();
    private readonly ChecklistCatalog _checklistCatalog = new();
    private readonly SpeechPackageCache _speechPackageCache = new();
    private readonly ChecklistRecognitionService _checklistRecognitionService = new();
    private readonly ObservableCollection<GeneratedAudioRow> _generatedAudioRows = new();
    private readonly List<CheckBox> _speechOptionCheckBoxes = new();
    private DesktopPreferences _preferences;
    private ChecklistPlaybackService? _checklistPlaybackService;
    private IReadOnlyList<DesktopCustomChecklist> _customChecklists = [];
    private IReadOnlyList<DesktopVoiceCommand> _customVoiceCommands = [];
    private ChecklistDefinition? _currentChecklistDefinition;
    private Dictionary<string, DesktopVoiceCommand> _currentVoiceCommandMap = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<ChecklistCommand> _currentRecognitionCommands = [];
    private string? _selectedChecklistProfileId;
    /// <summary>
    /// While this is true, the checklist profile selection handler returns early and leaves
    /// _selectedChecklistProfileId unchanged.
    /// </summary>
    private bool _isRefreshingChecklistProfileOptions;
    private bool _isListeningForChecklistPtt;
    private bool _isGeneratingAudioPackage;
    /// <summary>
    /// Non-null only while RunAutomationAsync is running. Its finally block nulls the field, after
    /// which Stop and closing the window do nothing.
    /// </summary>
    private CancellationTokenSource? _automationCancellation;

    public DesktopShellWindow()
    {
        InitializeComponent();
        // Preferences must load before any control is filled, because ApplyPreferencesToForm reads
        // them.
        _preferences = _preferencesStore.Load();
        // "auto" is the same id as the "Automatic match" entry, so the checklist profile starts as
        // automatic.
        _selectedChecklistProfileId = "auto";
        GeneratedAudioListView.ItemsSource = _generatedAudioRows;
        foreach (var option in SpeechOptions)
        {
            // The Tag carries the SpeechType that CreatePreviewRequestFromCurrentForm casts back,
            // and every option starts checked.
            var checkBox = new CheckBox { Content = option.Label, Tag = option.Type, IsChecked = true, Margin = new Thickness(0, 2, 12, 2) };
            checkBox.ToolTip = Boeing737PmCallouts.Contains(option.Type) ? "Pilot-monitoring callout of the Boeing 737 family" : null;
            _speechOptionCheckBoxes.Add(checkBox);
            SpeechOptionsPanel.Children.Add(checkBox);
        }

        VoiceGenderComboBox.ItemsSource = VoiceGenderOptions;
        LanguageComboBox.ItemsSource = LanguageOptions;
        DefaultVoiceGenderComboBox.ItemsSource = VoiceGenderOptions;
        DefaultLanguageComboBox.ItemsSource = LanguageOptions;
        SimulatorComboBox.ItemsSource = SimulatorOptions;
        ChecklistSimulatorComboBox.ItemsSource = SimulatorOptions;
        DefaultSimulatorComboBox.ItemsSource = SimulatorOptions;
        // Index 0 is the system default device, so a combo index maps to device number index - 1.
        PlaybackDeviceComboBox.ItemsSource = new[] { "Default device" }
            .Concat(Enumerable.Range(0, WaveOut.DeviceCount).Select(index => WaveOut.GetCapabilities(index).ProductName)).ToList();
        // Recording devices use the same index-minus-one scheme, which
        // GetSelectedRecordingDeviceNumber reverses.
        RecordingDeviceComboBox.ItemsSource = new[] { "Default device" }
            .Concat(Enumerable.Range(0, WaveIn.DeviceCount).Select(index => WaveIn.GetCapabilities(index).ProductName)).ToList();
        // This runs after every ItemsSource assignment, because SelectComboValue can only select
        // items that are already in a list.
        ApplyPreferencesToForm();
        ClearDashboardSummary();
        // The window handle does not exist until SourceInitialized. Hooking WndProc and
        // registering the hotkey therefore wait for that event; from then on, hotkey messages
        // reach WndProc.
        SourceInitialized += (_, _) =>
        {
            HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProc);
            RegisterPttHotkey();
        };
    }

    private void ApplyPreferencesToForm()
    {
        SimBriefUsernameTextBox.Text = _preferences.SimBriefUsername;
        PortalBaseUrlTextBox.Text = _preferences.PortalBaseUrl;
        XPlaneBaseUrlTextBox.Text = _preferences.XPlaneBaseUrl;
        LicenseKeyTextBox.Text = _preferences.LicenseKey;
        UserEmailTextBox.Text = _preferences.UserEmail;
        PttHotkeyTextBox.Text = _preferences.PttHotkey;
        PlaybackVolumeSlider.Value = _preferences.PlaybackVolumePercent;
        MicrophoneGainSlider.Value = _preferences.MicrophoneGainPercent;
        EnableHfEffectsCheckBox.IsChecked = _preferences.EnableHfEffects;
        // A stored device number is shifted by one and clamped to the list. For example, -1
        // (default device) selects index 0, and a stored 5 with three devices present gives index
        // 3, the last entry.
        PlaybackDeviceComboBox.SelectedIndex = Math.Clamp(_preferences.PlaybackDeviceNumber + 1, 0, PlaybackDeviceComboBox.Items.Count - 1);
        RecordingDeviceComboBox.SelectedIndex = Math.Clamp(_preferences.RecordingDeviceNumber + 1, 0, RecordingDeviceComboBox.Items.Count - 1);
        SelectComboValue(DefaultLanguageComboBox, _preferences.DefaultLanguage);
        SelectComboValue(DefaultVoiceGenderComboBox, _preferences.DefaultVoiceGender);
        SelectComboValue(LanguageComboBox, _preferences.DefaultLanguage);
        SelectComboValue(VoiceGenderComboBox, _preferences.DefaultVoiceGender);
        SelectComboValue(DefaultSimulatorComboBox, _preferences.DefaultSimulator);
        SelectComboValue(SimulatorComboBox, _preferences.DefaultSimulator);
        SelectComboValue(ChecklistSimulatorComboBox, _preferences.DefaultSimulator);
        // This comes last because the MSFS profile list depends on which simulator has just been
        // selected.
        PopulateAircraftProfileOptions();
    }

    /// <summary>
    /// The MSFS choice lists the profiles of the selected MSFS version, or of MSFS 2024 while
    /// another simulator is selected.
    /// </summary>
    private void PopulateAircraftProfileOptions()
    {
        var simulatorId = GetSelectedSimulatorId();
        FillProfileOptions(XPlaneProfileComboBox, "xplane12", _preferences.XPlaneAircraftProfileId);
        FillProfileOptions(MsfsProfileComboBox, simulatorId is "msfs2020" ? "msfs2020" : "msfs2024", _preferences.MsfsAircraftProfileId);
    }

    private void FillProfileOptions(ComboBox comboBox, string simulatorId, string selectedId)
    {
        comboBox.ItemsSource = new[] { new ProfileOptionItem("auto", "Automatic match") }
            .Concat(_profileCatalog.ForSimulator(simulatorId).Select(profile => new ProfileOptionItem(profile.Id, profile.DisplayName)))
            .ToList();
        SelectComboValue(comboBox, selectedId);
        // When SelectComboValue finds no match, SelectedIndex is -1, so the first entry,
        // "Automatic match", is selected instead.
        comboBox.SelectedIndex = Math.Max(comboBox.SelectedIndex, 0);
    }

    private async void Window_OnLoaded(object sender, RoutedEventArgs e)
    {
        // Portal lists load before the checklist assistant refreshes so that custom checklists and
        // voice commands can be included. LoadPortalListsAsync logs its errors instead of
        // throwing, so the later steps still run.
        await LoadPortalListsAsync();
        RefreshChecklistAssistantUi();
        await RefreshLicenseInfoAsync();
    }

    /// <summary>
    /// Fetches the custom checklists and voice commands with the saved portal URL, key and e-mail.
    /// </summary>
    private async Task LoadPortalListsAsync()
    {
        try
        {
            var speechClient = CreateSpeechClient();
            // The two requests run one after the other. If the voice-command request fails, the
            // checklists from the first request stay assigned and the commands keep their previous
            // value.
            _customChecklists = await speechClient.GetCustomChecklistsAsync(_preferences.LicenseKey, _preferences.UserEmail);
            _customVoiceCommands = await speechClient.GetVoiceCommandsAsync(_preferences.LicenseKey, _preferences.UserEmail);
            AppendLog($"Loaded {_customChecklists.Count} custom checklist(s) and {_customVoiceCommands.Count} voice command(s) from the portal.");
        }
        catch (Exception error)
        {
            AppendLog("Custom checklists and voice commands could not be loaded: " + FormatDesktopError(error));
        }
    }

    private void Window_OnClosing(object? sender, CancelEventArgs e)
    {
        // Cancellation is only requested here, not awaited; the adapter is disposed in
        // RunAutomationAsync's finally block.
        _automationCancellation?.Cancel();
        UnregisterHotKey(new WindowInteropHelper(this).Handle, PttHotkeyId);
        _checklistPlaybackService?.Dispose();
        _checklistRecognitionService.Dispose();
    }

    private async void ImportSimBriefButton_OnClick(object sender, RoutedEventArgs e) => await ImportFromSimBriefAsync();

    private async void UpdateWeatherButton_OnClick(object sender, RoutedEventArgs e) => await UpdateWeatherAsync();

    private async void GenerateAudioButton_OnClick(object sender, RoutedEventArgs e) => await GenerateAudioPackageAsync();

    private async void SaveProfileButton_OnClick(object sender, RoutedEventArgs e) => await SaveActiveProfileAsync();

    private void ClearProfileButton_OnClick(object sender, RoutedEventArgs e) => ClearCurrentProfile();

    private async void RefreshLicenseButton_OnClick(object sender, RoutedEventArgs e) => await RefreshLicenseInfoAsync();

    private async void RunChecklistButton_OnClick(object sender, RoutedEventArgs e) => await RunChecklistAsync();

    private void StopChecklistButton_OnClick(object sender, RoutedEventArgs e) => StopChecklist();

    private async void StartAutomationButton_OnClick(object sender, RoutedEventArgs e) => await RunAutomationAsync();

    private void StopAutomationButton_OnClick(object sender, RoutedEventArgs e) => _automationCancellation?.Cancel();

    private void OpenSpeechSettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The ms-settings: URI opens only through the shell, which is why UseShellExecute is set.
        Process.Start(new ProcessStartInfo("ms-settings:speech") { UseShellExecute = true });
    }

    private void SimulatorComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Selection can change while the form is still being filled before load.
        // ApplyPreferencesToForm already populates the profile lists at that point, so this
        // handler skips.
        if (!IsLoaded)
        {
            return;
        }

        PopulateAircraftProfileOptions();
        // The checklist tab follows the main simulator; its own change refreshes the assistant.
        ChecklistSimulatorComboBox.SelectedItem = SimulatorComboBox.SelectedItem;
    }

    private void ChecklistSimulatorComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (IsLoaded)
        {
            RefreshChecklistAssistantUi();
        }
    }

    private void ChecklistProfileComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isRefreshingChecklistProfileOptions || !IsLoaded)
        {
            return;
        }

        // When nothing is selected, or the item is not a profile option, the id falls back to
        // "auto".
        _selectedChecklistProfileId = (ChecklistProfileComboBox.SelectedItem as ProfileOptionItem)?.Id ?? "auto";
        RefreshChecklistAssistantUi();
    }

    private async void SaveSettingsButton_OnClick(object sender, RoutedEventArgs e)
    {
        // The record is rebuilt entirely from the form. Blank selections take
        // DesktopPreferences.Default values, profile ids fall back to "auto", and a blank hotkey
        // box falls back to the default key.
        _preferences = new DesktopPreferences(
            SimBriefUsername: SimBriefUsernameTextBox.Text.Trim(),
            DefaultLanguage: DefaultLanguageComboBox.SelectedItem?.ToString() ?? DesktopPreferences.Default.DefaultLanguage,
            DefaultVoiceGender: DefaultVoiceGenderComboBox.SelectedItem?.ToString() ?? DesktopPreferences.Default.DefaultVoiceGender,
            DefaultSimulator: (DefaultSimulatorComboBox.SelectedItem as SimulatorOptionItem)?.Id ?? DesktopPreferences.Default.DefaultSimulator,
            PortalBaseUrl: PortalBaseUrlTextBox.Text.Trim(),
            XPlaneBaseUrl: XPlaneBaseUrlTextBox.Text.Trim(),
            XPlaneAircraftProfileId: (XPlaneProfileComboBox.SelectedItem as ProfileOptionItem)?.Id ?? "auto",
            MsfsAircraftProfileId: (MsfsProfileComboBox.SelectedItem as ProfileOptionItem)?.Id ?? "auto",
            LicenseKey: LicenseKeyTextBox.Text.Trim(),
            UserEmail: UserEmailTextBox.Text.Trim(),
            PlaybackDeviceNumber: GetSelectedPlaybackDeviceNumber(),
            RecordingDeviceNumber: GetSelectedRecordingDeviceNumber(),
            PlaybackVolumePercent: (int)Math.Round(PlaybackVolumeSlider.Value),
            MicrophoneGainPercent: GetMicrophoneGainPercent(),
            EnableHfEffects: EnableHfEffectsCheckBox.IsChecked == true,
            PttHotkey: string.IsNullOrWhiteSpace(PttHotkeyTextBox.Text) ? DesktopPreferences.Default.PttHotkey : PttHotkeyTextBox.Text.Trim());
        _preferencesStore.Save(_preferences);
        // RegisterPttHotkey reads the new _preferences, so a changed key takes effect at once.
        RegisterPttHotkey();
        AppendLog("Settings saved.");
        // The portal's lists follow the saved URL, key and e-mail without a restart.
        await LoadPortalListsAsync();
        RefreshChecklistAssistantUi();
    }

    /// <summary>
    /// A system-wide hotkey, because the simulator, not this window, has the focus while flying.
    /// </summary>
    private void RegisterPttHotkey()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // The previous registration is dropped first so the id can be reused. Unregistering when
        // nothing is registered simply fails without effect.
        UnregisterHotKey(handle, PttHotkeyId);
        // The key name is parsed case-insensitively as a WPF Key, so "f8" and "F8" both work, and
        // it is registered without modifiers. Either an unknown name or a key already held
        // elsewhere ends in the log message.
        if (!Enum.TryParse<Key>(_preferences.PttHotkey, true, out var key)
            || !RegisterHotKey(handle, PttHotkeyId, 0, (uint)KeyInterop.VirtualKeyFromKey(key)))
        {
            AppendLog($"Push-to-talk key {_preferences.PttHotkey} could not be registered.");
        }
    }

    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == PttHotkeyId)
        {
            handled = true;
            // The call is fire-and-forget so the message loop returns at once; its task is not
            // awaited here.
            _ = StartChecklistRecognitionAsync();
        }

        return IntPtr.Zero;
    }

    private async Task RunAutomationAsync()
    {
        var simulatorId = GetSelectedSimulatorId();
        // Only the two MSFS ids have an adapter here; X-Plane stops at this check.
        if (simulatorId is not ("msfs2020" or "msfs2024"))
        {
            AppendLog($"Automation has no simulator adapter for {simulatorId} in this version; choose MSFS 2020 or MSFS 2024.");
            return;
        }

        // The cache is looked up with the form's current values through the unvalidated preview
        // request, so required fields are not checked here.
        var package = await _speechPackageCache.LoadAsync(CreatePreviewRequestFromCurrentForm());
        if (package is null)
        {
            AppendLog("No generated audio package matches the current flight profile. Generate the package before starting automation.");
            return;
        }

        var simulatorLabel = SimulatorOptions.First(option => option.Id == simulatorId).Label;
        // The MSFS profile comes from the combo box, or from the saved preference when nothing is
        // selected.
        var adapter = new MsfsSimConnectAdapter(simulatorId, simulatorLabel, _profileCatalog, (MsfsProfileComboBox.SelectedItem as ProfileOptionItem)?.Id ?? _preferences.MsfsAircraftProfileId);
        // The 0–100 slider becomes a 0.0–1.0 volume (80 gives 0.8), and a device number of -1
        // means the default device.
        var playback = new WindowsMciAudioPlaybackService((float)(PlaybackVolumeSlider.Value / 100d), EnableHfEffectsCheckBox.IsChecked == true, GetSelectedPlaybackDeviceNumber());
        // These callbacks fire on the automation's thread, so they marshal to the dispatcher
        // before touching the log or the dashboard.
        var automation = new FlightAnnouncementAutomation(
            adapter,
            playback,
            package,
            message => Dispatcher.InvokeAsync(() => AppendLog(message)),
            simulatorEvent => Dispatcher.InvokeAsync(() => ShowSimulatorEvent(simulatorEvent)));
        // This yields null unless the text is plain feet or a flight level.
        var plannedCruiseAltitudeFt = ParsePlannedCruiseAltitudeFt(CruiseAltitudeTextBox.Text);
        // The source exists before the Stop button is enabled, so Stop always has something to
        // cancel.
        _automationCancellation = new CancellationTokenSource();
        var cancellationToken = _automationCancellation.Token;
        StartAutomationButton.IsEnabled = false;
        StopAutomationButton.IsEnabled = true;
        AppendLog($"Automation started for {simulatorLabel} with {package.Announcements.Count} cached announcement(s).");
        try
        {
            // Off the UI thread, so the adapter's waits never stall the window.
            await Task.Run(() => automation.RunAsync(plannedCruiseAltitudeFt, cancellationToken), cancellationToken);
            // This is reached only when RunAsync returns without cancellation or error.
            AppendLog("Automation ended: the simulator stream finished.");
        }
        catch (OperationCanceledException)
        {
            // Stop, closing the window, or Task.Run seeing an already-cancelled token all end up
            // here.
            AppendLog("Automation stopped.");
        }
        catch (Exception error)
        {
            AppendLog("Automation failed: " + FormatDesktopError(error));
        }
        finally
        {
            // The adapter is disposed whatever the outcome, and the source is nulled so later Stop
            // clicks do nothing.
            adapter.Dispose();
            _automationCancellation.Dispose();
            _automationCancellation = null;
            StartAutomationButton.IsEnabled = true;
            StopAutomationButton.IsEnabled = false;
        }
    }

    /// <summary>
    /// SimBrief gives feet ("35000"), pilots often type a flight level ("FL350"); anything else
    /// leaves the cruise monitor on its minimum-altitude rule.
    /// </summary>
    private static double? ParsePlannedCruiseAltitudeFt(string text)
    {
        var trimmed = text.Trim();
        var isFlightLevel = trimmed.StartsWith("FL", StringComparison.OrdinalIgnoreCase);
        // Worked examples: "FL350" leaves "350", which becomes 35000; "35000" and "35,000" both
        // give 35000, because NumberStyles.Number allows thousands separators; "FL 350" also
        // works, since leading white space is allowed; blank or other text gives null.
        return double.TryParse(isFlightLevel ? trimmed[2..] : trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var value)
            ? isFlightLevel ? value * 100 : value
            : null;
    }

    private void ShowSimulatorEvent(SimulatorEvent simulatorEvent)
    {
        // Non-snapshot events go to the log as key=value pairs, while snapshots replace the
        // dashboard text.
        if (simulatorEvent.Type != "flight_snapshot")
        {
            AppendLog($"{simulatorEvent.Type}: {string.Join(", ", simulatorEvent.Data.Select(item => $"{item.Key}={item.Value}"))}");
            return;
        }

        // Each key is left-aligned and padded to 22 characters so the values line up in a column.
        DashboardSummaryText.Text = string.Join(Environment.NewLine, simulatorEvent.Data.Select(item => $"{item.Key,-22}{item.Value}"));
    }

    private void ClearDashboardSummary() => DashboardSummaryText.Text = "No simulator data yet.";

    private static SolidColorBrush Brush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));

    /// <summary>
    /// Underscores and hyphens become spaces before title-casing, so "pro_monthly" shows as "Pro
    /// Monthly"; blank shows as "-".
    /// </summary>
    private static string FormatPlanName(string plan) => string.IsNullOrWhiteSpace(plan)
        ? "-"
        : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(plan.Replace('_', ' ').Replace('-', ' ').ToLowerInvariant());

    /// <summary>
    /// A parsable date is shown as a local yyyy-MM-dd date, a blank value as "never", and any other
    /// text unchanged.
    /// </summary>
    private static string FormatExpiry(string expiresAt) => DateTimeOffset.TryParse(expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry)
        ? expiry.ToLocalTime().ToString("yyyy-MM-dd")
        : string.IsNullOrWhiteSpace(expiresAt) ? "never" : expiresAt;

    /// <summary>
    /// With 7 completed, a limit of 10 and no RemainingCount, this reads "7/10 this month (3
    /// left)". The fallback never goes below 0 when usage exceeds the limit.
    /// </summary>
    private static string FormatMonthlyUsage(LicenseApiClient.DesktopUsageInfo? usage) => usage is null
        ? "-"
        : usage.Limit is { } limit
            ? $"{usage.CompletedCount}/{limit} this month ({usage.RemainingCount ?? Math.Max(limit - usage.CompletedCount, 0)} left)"
            : $"{usage.CompletedCount} this month (no limit)";

    private void AppendLog(string message)
    {
        LogTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}");
        LogTextBox.ScrollToEnd();
    }

    /// <summary>
    /// HttpClient reports its own timeout as a TaskCanceledException, hence that wording.
    /// </summary>
    private static string FormatDesktopError(Exception error) => error switch
    {
        TaskCanceledException => "The request timed out.",
        HttpRequestException { HttpRequestError: HttpRequestError.ConnectionError or HttpRequestError.NameResolutionError } => "The server could not be reached: " + error.Message,
        _ => error.Message
    };

    /// <summary>
    /// Each call builds a new client from the saved portal URL, not from the text box.
    /// </summary>
    private LicenseApiClient CreateLicenseClient() => new(_preferences.PortalBaseUrl);

    private SpeechApiClient CreateSpeechClient() => new(_preferences.PortalBaseUrl);

    private void ShowSettingsPage() => MainTabControl.SelectedItem = SettingsTab;

    /// <summary>
    /// The portal answers one line per airport; only the destination line is announced.
    /// </summary>
    private static string ExtractDestinationWeatherSummary(string summary)
    {
        // TrimEntries also strips the '\r' left by CRLF line endings.
        var lines = summary.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // For example, "Origin: ...\nDestination: ..." gives "Destination: ...". Without a
        // Destination line, the whole summary is returned trimmed.
        return lines.FirstOrDefault(line => line.StartsWith("Destination", StringComparison.OrdinalIgnoreCase)) ?? summary.Trim();
    }

    private static void SelectComboValue(ComboBox comboBox, string value)
    {
        // Option records match by Id and other items by ToString, both case-insensitively. With no
        // match, SelectedItem becomes null.
        comboBox.SelectedItem = comboBox.Items.Cast<object>().FirstOrDefault(item => (item switch
        {
            SimulatorOptionItem simulator => simulator.Id,
            ProfileOptionItem profile => profile.Id,
            _ => item.ToString()
        })?.Equals(value, StringComparison.OrdinalIgnoreCase) == true);
    }

    private void UpdateActiveProfilePreview(SpeechRequest request)
    {
        // The concatenation is blank only when both the airline and the flight number are blank.
        ActiveProfileSummaryText.Text = string.IsNullOrWhiteSpace(request.AirlineName + request.FlightNumber)
            ? "No active flight profile"
            : $"{request.AirlineName} {request.FlightNumber}: {request.Origin} to {request.Destination}";
        ActiveProfileMetaText.Text = $"{request.AircraftType} · cruise {request.CruiseAltitude} · {request.Duration} · {request.Language} · {request.VoiceGender} voice · {request.SpeechTypes.Count} announcement(s)";
    }

    private SpeechRequest CreatePreviewRequestFromCurrentForm()
    {
        return new SpeechRequest(
            VoiceGenderComboBox.SelectedItem?.ToString() ?? _preferences.DefaultVoiceGender,
            CaptainNameTextBox.Text.Trim(),
            AirlineNameTextBox.Text.Trim(),
            FlightNumberTextBox.Text.Trim(),
            AircraftTypeTextBox.Text.Trim(),
            CruiseAltitudeTextBox.Text.Trim(),
            OriginTextBox.Text.Trim(),
            DestinationTextBox.Text.Trim(),
            DurationTextBox.Text.Trim(),
            LanguageComboBox.SelectedItem?.ToString() ?? _preferences.DefaultLanguage,
            string.IsNullOrWhiteSpace(WeatherSummaryTextBox.Text) ? "none" : "summary",
            WeatherSummaryTextBox.Text.Trim(),
            _speechOptionCheckBoxes.Where(checkBox => checkBox.IsChecked == true).Select(checkBox => (SpeechType)checkBox.Tag).ToArray());
    }

    /// <summary>
    /// The announcements are built from these fields, so a package is refused without them.
    /// </summary>
    private SpeechRequest BuildRequestFromForm()
    {
        var request = CreatePreviewRequestFromCurrentForm();
        // Blank fields are listed in form order, so a blank airline and origin give "Fill in
        // airline, origin first."
        var missing = new[]
        {
            (request.AirlineName, "airline"),
            (request.FlightNumber, "flight number"),
            (request.Origin, "origin"),
            (request.Destination, "destination")
        }.Where(field => string.IsNullOrWhiteSpace(field.Item1)).Select(field => field.Item2).ToList();
        if (request.SpeechTypes.Count == 0)
        {
            missing.Add("at least one announcement");
        }

        return missing.Count == 0
            ? request
            : throw new InvalidOperationException("Fill in " + string.Join(", ", missing) + " first.");
    }

    private void SetAudioGenerationBusyState(bool isBusy)
    {
        _isGeneratingAudioPackage = isBusy;
        GenerateAudioButton.IsEnabled = !isBusy;
        GenerateAudioButton.Content = isBusy ? "Generating..." : "Generate audio package";
        // Null restores the window's normal cursor.
        Cursor = isBusy ? Cursors.Wait : null;
    }

    private static string BuildUnavailableChecklistAssistantMessage(AircraftAutomationProfile? checklistProfile, AircraftAutomationProfile? voiceCommandProfile)
    {
        // The checklist profile's name takes precedence over the voice-command profile's.
        var profile = checklistProfile ?? voiceCommandProfile;
        return profile is null
            ? "No checklist profile matches this simulator and aircraft. Choose a checklist profile or enter the aircraft type."
            : $"{profile.DisplayName} has no checklists or voice commands.";
    }

    private static string BuildChecklistAssistantReadyMessage(AircraftAutomationProfile? checklistProfile, AircraftAutomationProfile? voiceCommandProfile, int checklistCount, int commandCount)
    {
        var profileName = (checklistProfile ?? voiceCommandProfile)?.DisplayName ?? "custom checklists";
        return $"Ready: {checklistCount} checklist(s) and {commandCount} voice command(s) for {profileName}.";
    }

    /// <summary>
    /// This reverses the +1 offset: index 0 gives -1 (the default device) and index 2 gives device
    /// 1. No selection (-1) is treated as index 0.
    /// </summary>
    private int GetSelectedPlaybackDeviceNumber() => Math.Max(PlaybackDeviceComboBox.SelectedIndex, 0) - 1;

    private int GetSelectedRecordingDeviceNumber() => Math.Max(RecordingDeviceComboBox.SelectedIndex, 0) - 1;

    private int GetMicrophoneGainPercent() => (int)Math.Round(MicrophoneGainSlider.Value);

    private static IEnumerable<ChecklistCommand> MapCustomChecklistCommands(DesktopCustomChecklist customChecklist)
    {
        // Each entry gets its own id built from the checklist id and the entry index, so a
        // checklist's second entry ends in ":1". Null arrays become empty.
        return (customChecklist.Checklists ?? []).Select((entry, index) => new ChecklistCommand
        {
            Id = $"custom:{customChecklist.Id}:{index}",
            Name = entry.Name,
            Aliases = entry.Aliases ?? [],
            Items = (entry.Items ?? []).Select(item => new ChecklistItem { Challenge = item.Challenge, Response = item.Response }).ToArray()
        });
    }

    /// <summary>
    /// X-Plane's web API runs a command by numeric id, so each command path is looked up first.
    /// </summary>
    private async Task ExecuteXPlaneVoiceCommandAsync(DesktopVoiceCommand voiceCommand)
    {
        // BaseAddress needs a trailing slash so that relative "api/v2/..." paths are appended
        // instead of replacing the last segment. Each request gets 10 seconds.
        using var httpClient = new HttpClient { BaseAddress = new Uri(_preferences.XPlaneBaseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(10) };
        foreach (var step in voiceCommand.Steps ?? [])
        {
            // The delay runs before its step, not after it.
            if (step.DelayMs is > 0)
            {
                await Task.Delay(step.DelayMs.Value);
            }

            var lookup = await httpClient.GetFromJsonAsync<XPlaneCommandList>("api/v2/commands?filter[name]=" + Uri.EscapeDataString(step.EventName));
            // The first command returned by the name filter is used. When none is returned, the
            // method throws, and the remaining steps do not run, although earlier steps have
            // already run.
            var commandId = lookup?.Data.FirstOrDefault()?.Id ?? throw new InvalidOperationException($"X-Plane has no command {step.EventName}.");
            using var response = await httpClient.PostAsJsonAsync($"api/v2/command/{commandId}/activate", new { duration = 0 });
            // A failed activation throws here and stops the remaining steps.
            response.EnsureSuccessStatusCode();
            AppendLog($"X-Plane: {step.EventName}");
        }
    }

    private async Task ExecuteMsfsVoiceCommandAsync(string simulatorId, AircraftAutomationProfile profile, DesktopVoiceCommand voiceCommand)
    {
        var clientName = $"Cabinflow Voice {simulatorId} {profile.Id}";
        // The log label adds the third-party event id when there is one. The projection is
        // deferred, so it is evaluated inside the loop.
        var steps = (voiceCommand.Steps ?? []).Select(step => new MsfsVoiceCommandDispatchStep(
            step.EventName,
            step.PmdgThirdPartyEventId is { } eventId ? $"PMDG control {eventId} ({step.EventName})" : step.EventName,
            step.Parameter,
            step.DelayMs is > 0 ? TimeSpan.FromMilliseconds(step.DelayMs.Value) : null,
            step.PmdgThirdPartyEventId));
        foreach (var step in steps)
        {
            if (step.DelayBeforeExecution is { } delay)
            {
                await Task.Delay(delay);
            }

            // A step with a third-party event id is sent as that event with its parameter;
            // otherwise EventName is sent as a named simulator event.
            if (step.PmdgThirdPartyEventId is { } thirdPartyEventId)
            {
                await PmdgNativeSimConnectClient.SendThirdPartyEventAsync(clientName, thirdPartyEventId, step.Parameter);
            }
            else
            {
                await PmdgNativeSimConnectClient.SendSimulatorEventAsync(clientName, step.EventName, step.Parameter);
            }

            AppendLog($"MSFS: {step.LogLabel} = {step.Parameter}");
        }
    }

    /// <summary>
    /// This delegates to ChecklistPlaybackService so voice-command audio uses the same cache-key
    /// scheme as checklist audio.
    /// </summary>
    private static string ComputeVoiceCommandAudioCacheKey(string aircraftFamily, string commandId, string language, string? voicePreference, string text)
        => ChecklistPlaybackService.ComputeCacheKey(aircraftFamily, commandId, language, voicePreference, text);

    private static byte[] DecodeAudioBytes(string audioUrl) => ChecklistPlaybackService.DecodeAudioBytes(audioUrl);

    /// <summary>
    /// SetLastError lets Marshal.GetLastWin32Error report why a registration failed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private sealed record SpeechOptionItem(SpeechType Type, string Label);

    private sealed record GeneratedAudioRow(string Title, string Status, string Source);

    private sealed record SimulatorOptionItem(string Id, string Label);

    private sealed record ProfileOptionItem(string Id, string Label);

    private sealed record ChecklistCommandOptionItem(string Id, string Name, ChecklistCommand Command);

    /// <summary>
    /// This is the shape of X-Plane's command lookup reply, a Data array of id and name pairs, of
    /// which only the first Id is used.
    /// </summary>
    private sealed record XPlaneCommandList(XPlaneCommand[] Data);

    private sealed record XPlaneCommand(long Id, string Name);
}
