/*
 * Wraps the portal's desktop endpoints as typed calls. Each public method sends one JSON POST to
 * BaseUrl/api/desktop/<path> with an anonymous body and takes a single named property from the
 * reply, deserialized into one of the records declared at the end of the class. Every call goes
 * through PostAsync, which shares one HttpClient and one set of serializer options. PostAsync
 * turns any non-success status into an HttpRequestException, so callers see either a result or an
 * exception.
 */
using System.Net.Http.Json;
using System.Text.Json;
using NorriLix.Desktop.Domain;

namespace NorriLix.Desktop.Cloud;

public sealed class SpeechApiClient
{
    // The portal reads camelCase names and speech types by name, not number.
    private static readonly JsonSerializerOptions JsonOptions = Services.JsonOptions.Web;

    private readonly HttpClient _httpClient;

    /// <summary>
    /// An injected HttpClient is used as given, including its own timeout; only a client built here
    /// gets the 120-second limit.
    /// </summary>
    public SpeechApiClient(string baseUrl, HttpClient? httpClient = null)
    {
        // Trimming the trailing slash keeps PostAsync's URLs well-formed: without it, a base
        // ending in '/' would produce '//api/desktop/...'.
        BaseUrl = baseUrl.TrimEnd('/');
        // One generation request synthesizes a whole announcement package, which can outlast the
        // licence client's 30 seconds.
        _httpClient = httpClient ?? new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(120),
        };
    }

    public string BaseUrl { get; }

    public Task<SimBriefFlightProfile> ImportFromSimBriefAsync(string username, CancellationToken cancellationToken = default) =>
        PostAsync<SimBriefFlightProfile>("simbrief/import", new { username }, "profile", cancellationToken);

    public Task<string> GetWeatherSummaryAsync(string icao, string language, CancellationToken cancellationToken = default) =>
        PostAsync<string>("weather", new { icao, language }, "summary", cancellationToken);

    /// <summary>
    /// The request, licence key and e-mail travel together in one body, so the portal receives them
    /// as the request, licenseKey and userEmail properties.
    /// </summary>
    public async Task<IReadOnlyList<GeneratedSpeech>> GenerateSpeechesAsync(SpeechRequest request, string licenseKey, string userEmail, CancellationToken cancellationToken = default) =>
        await PostAsync<GeneratedSpeech[]>("speech/generate", new { request, licenseKey, userEmail }, "speeches", cancellationToken);

    /// <summary>
    /// The reply's "saved" value is read and then discarded. Only a failure status or a missing
    /// "saved" property surfaces to the caller, as an exception.
    /// </summary>
    public Task SaveActiveProfileAsync(SpeechRequest request, string originIcao, string destinationIcao, string licenseKey, string userEmail, CancellationToken cancellationToken = default) =>
        PostAsync<bool>("profile/active", new { request, originIcao, destinationIcao, licenseKey, userEmail }, "saved", cancellationToken);

    /// <summary>
    /// The result is the string in the reply's "audioUrl" property. The window passes such strings
    /// on to a decoder rather than fetching them.
    /// </summary>
    public Task<string> GenerateChecklistSpeechAsync(string aircraftFamily, string checklistId, string text, string language, string? voice, string? licenseKey, string? userEmail, CancellationToken cancellationToken = default) =>
        PostAsync<string>("checklist/speech", new { aircraftFamily, checklistId, text, language, voice, licenseKey, userEmail }, "audioUrl", cancellationToken);

    public async Task<IReadOnlyList<DesktopVoiceCommand>> GetVoiceCommandsAsync(string licenseKey, string userEmail, CancellationToken cancellationToken = default) =>
        await PostAsync<DesktopVoiceCommand[]>("voice-commands", new { licenseKey, userEmail }, "voiceCommands", cancellationToken);

    public async Task<IReadOnlyList<DesktopCustomChecklist>> GetCustomChecklistsAsync(string licenseKey, string userEmail, CancellationToken cancellationToken = default) =>
        await PostAsync<DesktopCustomChecklist[]>("checklists/custom", new { licenseKey, userEmail }, "checklists", cancellationToken);

    // Every portal reply wraps its result in one named property.
    private async Task<T> PostAsync<T>(string path, object body, string resultName, CancellationToken cancellationToken)
    {
        // For example, the path "weather" is posted to {BaseUrl}/api/desktop/weather, with the
        // body serialized using the shared options.
        using var response = await _httpClient.PostAsJsonAsync($"{BaseUrl}/api/desktop/{path}", body, JsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            // On failure, the exception message is whatever text the helper reads from the error
            // response, and no result property is looked at.
            throw new HttpRequestException(await LicenseApiClient.TryReadErrorAsync(response, cancellationToken));
        }

        // The reply is first parsed as a JsonElement so that only the wrapped property is bound to
        // T. GetProperty throws KeyNotFoundException when that property is absent.
        var reply = await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions, cancellationToken);
        return reply.GetProperty(resultName).Deserialize<T>(JsonOptions)!;
    }

    public sealed record SimBriefFlightProfile(string CaptainName, string AirlineName, string FlightNumber, string AircraftType, string CruiseAltitude, string Origin, string OriginIcao, string Destination, string DestinationIcao, string Duration, string WeatherSummary);

    public sealed record GeneratedSpeech(SpeechType Type, string Title, string Content, string AudioUrl);

    /// <summary>
    /// Steps are executed in array order by the window's X-Plane and SimConnect dispatch methods.
    /// </summary>
    public sealed record DesktopVoiceCommand(string Id, string Name, string VoiceCommand, string Simulator, string AircraftProfileId, bool IsEnabled, string ResponseTiming, string ResponseText, DesktopVoiceCommandStep[] Steps);

    // EventName: the simulator command (X-Plane command path, or MSFS event name); DelayMs before
    // the step; PmdgThirdPartyEventId: when set, the step is a PMDG control.
    public sealed record DesktopVoiceCommandStep(string EventName, uint Parameter, int? DelayMs, uint? PmdgThirdPartyEventId);

    /// <summary>
    /// Each custom checklist holds several entries, and the window turns each entry into its own
    /// recognizer command.
    /// </summary>
    public sealed record DesktopCustomChecklist(string Id, string Name, string AircraftFamily, bool IsEnabled, DesktopCustomChecklistEntry[] Checklists);

    public sealed record DesktopCustomChecklistEntry(string Name, string[] Aliases, DesktopCustomChecklistItem[] Items);

    public sealed record DesktopCustomChecklistItem(string Challenge, string Response);
}
