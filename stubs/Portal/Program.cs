// Stand-in for the online portal that the desktop app's LicenseApiClient and SpeechApiClient call.
// It never grants a licence; SimBrief flights, METARs, voice commands and custom checklists come
// from files in its data folder (--data <dir>, else data/ beside the binary); announcements are
// spoken by espeak-ng and encoded to MP3 by lame. Listens on http://127.0.0.1:5080 unless --urls.
using System.Diagnostics;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var dataRoot = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data");

// Every failure, a tool's included, reaches the app as error JSON.
app.Use(async (context, next) =>
{
    try
    {
        await next(context);
    }
    catch (Exception error)
    {
        await Error(500, error.Message).ExecuteAsync(context);
    }
});

app.MapPost("/api/license/{action}", () => Error(403, "The portal stand-in grants no licence."));

app.MapPost("/api/desktop/simbrief/import", (UserBody body) =>
    ReadDataFile(body.Username + ".json", "simbrief") is { } profile
        ? Results.Json(new { profile = JsonNode.Parse(profile) })
        : Error(404, $"No SimBrief flight for user {body.Username}."));

app.MapPost("/api/desktop/weather", (WeatherBody body) =>
    ReadDataFile(body.Icao.ToUpperInvariant() + ".txt", "metar") is { } metar
        ? Results.Json(new { summary = $"Destination {body.Icao.ToUpperInvariant()}: {metar.Trim()}" })
        : Error(404, $"No METAR for {body.Icao}."));

app.MapPost("/api/desktop/speech/generate", async (GenerateBody body, CancellationToken cancellationToken) =>
{
    var speeches = new List<object>();
    foreach (var type in body.Request.SpeechTypes)
    {
        var content = Announcement(type, body.Request);
        var audioUrl = await SynthesizeAsync(content, body.Request.Language, body.Request.VoiceGender, cancellationToken);
        speeches.Add(new { type, title = Regex.Replace(type, "(?<=[a-z0-9])(?=[A-Z])", " "), content, audioUrl });
    }

    return Results.Json(new { speeches });
});

app.MapPost("/api/desktop/checklist/speech", async (ChecklistSpeechBody body, CancellationToken cancellationToken) =>
    Results.Json(new { audioUrl = await SynthesizeAsync(body.Text, body.Language, body.Voice, cancellationToken) }));

// The active profile is kept in the data folder, where it outlives a restart.
app.MapPost("/api/desktop/profile/active", async (JsonObject body) =>
{
    await File.WriteAllTextAsync(Path.Combine(dataRoot, "active-profile.json"), body.ToJsonString());
    return Results.Json(new { saved = true });
});

// A data folder without these files simply has none.
app.MapPost("/api/desktop/voice-commands", () =>
    Results.Json(new { voiceCommands = JsonNode.Parse(ReadDataFile("voice-commands.json") ?? "[]") }));

app.MapPost("/api/desktop/checklists/custom", () =>
    Results.Json(new { checklists = JsonNode.Parse(ReadDataFile("custom-checklists.json") ?? "[]") }));

app.Run(app.Configuration["urls"] ?? "http://127.0.0.1:5080");

static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

// Names from the request become file names only, so they cannot leave the data folder.
string? ReadDataFile(string name, string folder = "")
{
    var path = Path.Combine(dataRoot, folder, Path.GetFileName(name));
    return File.Exists(path) ? File.ReadAllText(path) : null;
}

static string Announcement(string type, FlightRequest r) => type switch
{
    "Boarding" => $"Ladies and gentlemen, welcome aboard {r.AirlineName} flight {r.FlightNumber} from {r.Origin} to {r.Destination}. Boarding is now in progress.",
    "Welcome" => $"Good day, this is Captain {r.CaptainName}. Welcome aboard this {r.AircraftType}. Our flight time to {r.Destination} is {r.Duration}, at {r.CruiseAltitude} feet.",
    "DoorCheck" => "Cabin crew, doors to automatic and cross check.",
    "DoorClosed" => "Ladies and gentlemen, the doors are now closed. Please switch your phones to flight mode.",
    "Safety" => "Ladies and gentlemen, please watch the cabin crew for the safety demonstration and locate your nearest exit.",
    "BeforeTakeoffPilot" => "Cabin crew, please be seated for takeoff.",
    "BeforeTakeoffCabin" => "Ladies and gentlemen, we are ready for takeoff. Please make sure your seat belt is fastened.",
    "AfterTakeoffPilot" => $"Ladies and gentlemen, this is the captain. We are climbing to {r.CruiseAltitude} feet on our way to {r.Destination}.",
    "AfterTakeoffCabin" => "Ladies and gentlemen, you may now use your electronic devices. Please keep your seat belt fastened while seated.",
    "Cruise" => $"Ladies and gentlemen, our cabin service will begin shortly. Thank you for flying {r.AirlineName}.",
    "Turbulence" => "Ladies and gentlemen, we are expecting turbulence. Please return to your seats and fasten your seat belts.",
    "DescentPilot" => $"Ladies and gentlemen, this is the captain. We have started our descent into {r.Destination}. {r.WeatherSummary}",
    "DescentCabin" => "Ladies and gentlemen, we have started our descent. Please return to your seats.",
    "LandingPilot" => "Cabin crew, prepare the cabin for landing.",
    "LandingCabin" => "Ladies and gentlemen, we will be landing shortly. Please fasten your seat belt and raise your seat back.",
    "AfterLanding" => $"Ladies and gentlemen, welcome to {r.Destination}. Please remain seated until the aircraft comes to a complete stop.",
    "DisarmDoors" => "Cabin crew, disarm doors and cross check.",
    "PmN1Toga" => "N1, TOGA.",
    "PmThrustSet" => "Thrust set.",
    "PmAccelerationAltitude" => "Acceleration altitude.",
    "PmClimbThrustSet" => "Climb thrust set.",
    "PmSpeedbrakesUp" => "Speedbrakes up.",
    "PmReversesNormal" => "Reversers normal.",
    _ => throw new InvalidOperationException($"Unknown speech type {type}."),
};

static async Task<string> SynthesizeAsync(string text, string language, string? voiceGender, CancellationToken cancellationToken)
{
    var wavPath = Path.GetTempFileName();
    var mp3Path = wavPath + ".mp3";
    try
    {
        var voice = $"{language.ToLowerInvariant()}+{(voiceGender?.Equals("female", StringComparison.OrdinalIgnoreCase) == true ? "f3" : "m3")}";
        await RunToolAsync("espeak-ng", ["-v", voice, "-w", wavPath, text], cancellationToken);
        await RunToolAsync("lame", ["--quiet", wavPath, mp3Path], cancellationToken);
        return "data:audio/mpeg;base64," + Convert.ToBase64String(await File.ReadAllBytesAsync(mp3Path, cancellationToken));
    }
    finally
    {
        File.Delete(wavPath);
        File.Delete(mp3Path);
    }
}

static async Task RunToolAsync(string tool, string[] arguments, CancellationToken cancellationToken)
{
    var startInfo = new ProcessStartInfo(tool) { RedirectStandardError = true };
    foreach (var argument in arguments)
    {
        startInfo.ArgumentList.Add(argument);
    }

    using var process = Process.Start(startInfo)!;
    var errorText = await process.StandardError.ReadToEndAsync(cancellationToken);
    await process.WaitForExitAsync(cancellationToken);
    if (process.ExitCode != 0)
    {
        throw new InvalidOperationException($"{tool} failed: {errorText.Trim()}");
    }
}

sealed record UserBody(string Username);
sealed record WeatherBody(string Icao, string Language);
sealed record GenerateBody(FlightRequest Request);
sealed record FlightRequest(string VoiceGender, string CaptainName, string AirlineName, string FlightNumber, string AircraftType, string CruiseAltitude, string Origin, string Destination, string Duration, string Language, string WeatherSummary, string[] SpeechTypes);
sealed record ChecklistSpeechBody(string Text, string Language, string? Voice);
