/*
 * Tests the speech API client against `PortalStubHandler`. The stub answers each POST with a
 * canned JSON reply chosen by path and records the method, path and parsed body. One test makes
 * every portal call in sequence, then checks both the parsed results and what each request
 * carried. A theory checks the error message when the portal refuses.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using NorriLix.Desktop.Cloud;
using NorriLix.Desktop.Domain;
using Xunit;

namespace NorriLix.Desktop.Tests;

// Answers every request with the reply for its path and keeps what was sent.
internal sealed class PortalStubHandler(Func<string, string> reply, HttpStatusCode status = HttpStatusCode.OK) : HttpMessageHandler
{
    /// <summary>
    /// Recorded requests in send order; tests index into this list by call position.
    /// </summary>
    public List<(HttpMethod Method, string Path, JsonElement Body)> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        // Parses the request content as JSON, so every request sent through the stub must carry a
        // JSON body.
        Requests.Add((request.Method, path, JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken)).RootElement));
        // Every reply gets the same status, so a refusal stub refuses every call.
        return new HttpResponseMessage(status) { Content = new StringContent(reply(path), Encoding.UTF8, "application/json") };
    }
}

public sealed class SpeechApiClientTests
{
    /// <summary>
    /// Keys are listed in the order the test makes its calls, and the recorded paths are compared
    /// against this key order.
    /// </summary>
    private static readonly Dictionary<string, string> Replies = new()
    {
        ["/api/desktop/simbrief/import"] = """{"profile":{"captainName":"Ana","airlineName":"Demo Air","flightNumber":"DMA1","aircraftType":"B738","cruiseAltitude":"35000","origin":"Sao Paulo","originIcao":"SBGR","destination":"Rio","destinationIcao":"SBRJ","duration":"1h","weatherSummary":"Origin SBGR: a\nDestination SBRJ: b"}}""",
        ["/api/desktop/weather"] = """{"summary":"Destination SBRJ: SBRJ 121200Z"}""",
        ["/api/desktop/speech/generate"] = """{"speeches":[{"type":"Welcome","title":"Welcome","content":"Good day","audioUrl":"data:audio/mpeg;base64,AA=="}]}""",
        ["/api/desktop/profile/active"] = """{"saved":true}""",
        ["/api/desktop/checklist/speech"] = """{"audioUrl":"data:audio/mpeg;base64,AQ=="}""",
        ["/api/desktop/voice-commands"] = """{"voiceCommands":[{"id":"v1","name":"Lights","voiceCommand":"landing lights on","simulator":"msfs2024","aircraftProfileId":"msfs2024-b738","isEnabled":true,"responseTiming":"after","responseText":"On","steps":[{"eventName":"LANDING_LIGHTS_ON","parameter":1,"delayMs":500,"pmdgThirdPartyEventId":69632}]}]}""",
        ["/api/desktop/checklists/custom"] = """{"checklists":[{"id":"c1","name":"Mine","aircraftFamily":"b737","isEnabled":true,"checklists":[{"name":"Before taxi","aliases":["taxi"],"items":[{"challenge":"Flaps","response":"Set"}]}]}]}""",
    };

    [Fact]
    public async Task EachCallPostsWhatThePortalExpectsAndReadsItsAnswer()
    {
        // The reply is looked up by exact path, so a call to an unlisted path throws in the stub.
        var handler = new PortalStubHandler(path => Replies[path]);
        var client = new SpeechApiClient("http://portal.test/", new HttpClient(handler));
        // Asks for two speech types, which the request body must carry as names.
        var request = new SpeechRequest("female", "Ana", "Demo Air", "DMA1", "B738", "35000", "Sao Paulo", "Rio", "1h", "en-US", "auto", "fine", [SpeechType.Boarding, SpeechType.PmN1Toga]);

        var profile = await client.ImportFromSimBriefAsync("demo");
        var weather = await client.GetWeatherSummaryAsync("SBRJ", "en-US");
        var speeches = await client.GenerateSpeechesAsync(request, "KEY", "a@b.c");
        await client.SaveActiveProfileAsync(request, "SBGR", "SBRJ", "KEY", "a@b.c");
        // Passes null for the voice, which must reach the portal as JSON null.
        var audioUrl = await client.GenerateChecklistSpeechAsync("b737", "before-taxi", "Flaps.", "en-US", null, "KEY", "a@b.c");
        var commands = await client.GetVoiceCommandsAsync("KEY", "a@b.c");
        var checklists = await client.GetCustomChecklistsAsync("KEY", "a@b.c");

        Assert.Equal(("SBRJ", "Origin SBGR: a\nDestination SBRJ: b"), (profile.DestinationIcao, profile.WeatherSummary));
        Assert.Equal("Destination SBRJ: SBRJ 121200Z", weather);
        // The `"Welcome"` type string in the reply is parsed into the `SpeechType` value.
        Assert.Equal(new SpeechApiClient.GeneratedSpeech(SpeechType.Welcome, "Welcome", "Good day", "data:audio/mpeg;base64,AA=="), Assert.Single(speeches));
        Assert.Equal("data:audio/mpeg;base64,AQ==", audioUrl);
        var command = Assert.Single(commands);
        Assert.Equal(("landing lights on", "after"), (command.VoiceCommand, command.ResponseTiming));
        // The step keeps its event name, parameter, delay in milliseconds and PMDG third-party
        // event id.
        Assert.Equal(new SpeechApiClient.DesktopVoiceCommandStep("LANDING_LIGHTS_ON", 1, 500, 69632), Assert.Single(command.Steps));
        var entry = Assert.Single(Assert.Single(checklists).Checklists);
        Assert.Equal(("taxi", new SpeechApiClient.DesktopCustomChecklistItem("Flaps", "Set")), (Assert.Single(entry.Aliases), Assert.Single(entry.Items)));

        // Every portal call is a POST, including those that only read data.
        Assert.All(handler.Requests, sent => Assert.Equal(HttpMethod.Post, sent.Method));
        Assert.Equal(Replies.Keys, handler.Requests.Select(sent => sent.Path));
        // Reads a named property from the JSON body of the call at the given position, as text.
        string Field(int call, string name) => handler.Requests[call].Body.GetProperty(name).ToString();
        Assert.Equal("demo", Field(0, "username"));
        Assert.Equal(("SBRJ", "en-US"), (Field(1, "icao"), Field(1, "language")));
        var sentRequest = handler.Requests[2].Body.GetProperty("request");
        // Speech types are sent as name strings rather than numbers.
        Assert.Equal("""["Boarding","PmN1Toga"]""", sentRequest.GetProperty("speechTypes").GetRawText());
        Assert.Equal(("Ana", "KEY", "a@b.c"), (sentRequest.GetProperty("captainName").GetString(), Field(2, "licenseKey"), Field(2, "userEmail")));
        // The active profile call sends the ICAO codes at the top level and the flight number
        // inside `request`.
        Assert.Equal(("SBGR", "SBRJ", "DMA1"), (Field(3, "originIcao"), Field(3, "destinationIcao"), handler.Requests[3].Body.GetProperty("request").GetProperty("flightNumber").GetString()));
        Assert.Equal(("b737", "before-taxi", "Flaps.", JsonValueKind.Null), (Field(4, "aircraftFamily"), Field(4, "checklistId"), Field(4, "text"), handler.Requests[4].Body.GetProperty("voice").ValueKind));
        // Call 6 is the custom checklists fetch, which also sends the licence key and email.
        Assert.Equal(("KEY", "a@b.c"), (Field(6, "licenseKey"), Field(6, "userEmail")));
    }

    /// <summary>
    /// When the body is not JSON, the message falls back to the status code and its reason text.
    /// </summary>
    [Theory]
    [InlineData("""{"error":"Licence expired."}""", "Licence expired.")]
    [InlineData("not json", "Request failed with status 403 (Forbidden).")]
    public async Task RefusalThrowsTheServersErrorText(string body, string expected)
    {
        var client = new SpeechApiClient("http://portal.test", new HttpClient(new PortalStubHandler(_ => body, HttpStatusCode.Forbidden)));

        var error = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetVoiceCommandsAsync("KEY", "a@b.c"));

        Assert.Equal(expected, error.Message);
    }
}
