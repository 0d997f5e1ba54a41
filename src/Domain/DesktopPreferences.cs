namespace NorriLix.Desktop.Domain;

/// <summary>
/// Immutable record of user settings: a SimBrief username, defaults for language, voice gender and
/// simulator, two base URLs, aircraft profile ids, a licence key and email, device numbers, volume
/// and gain percentages, an HF effects flag and a push-to-talk hotkey. Default builds the starting
/// values with named arguments, so their order there need not match the declaration; both device
/// numbers start at -1 and both percentages at 100.
/// </summary>
public sealed record DesktopPreferences(
    string SimBriefUsername,
    string DefaultLanguage,
    string DefaultVoiceGender,
    string DefaultSimulator,
    string PortalBaseUrl,
    string XPlaneBaseUrl,
    string XPlaneAircraftProfileId,
    string MsfsAircraftProfileId,
    string LicenseKey,
    string UserEmail,
    int PlaybackDeviceNumber,
    int RecordingDeviceNumber,
    int PlaybackVolumePercent,
    int MicrophoneGainPercent,
    bool EnableHfEffects,
    string PttHotkey)
{
    public static DesktopPreferences Default { get; } = new(
        SimBriefUsername: "",
        DefaultLanguage: "pt-BR",
        DefaultVoiceGender: "male",
        DefaultSimulator: "xplane12",
        PortalBaseUrl: "https://www.portal.example",
        XPlaneBaseUrl: "http://localhost:8086",
        XPlaneAircraftProfileId: "auto",
        MsfsAircraftProfileId: "auto",
        LicenseKey: "",
        UserEmail: "",
        PlaybackDeviceNumber: -1,
        PlaybackVolumePercent: 100,
        RecordingDeviceNumber: -1,
        MicrophoneGainPercent: 100,
        EnableHfEffects: false,
        PttHotkey: "F8");
}
