using System.IO;
using System.Text.Json;
using NorriLix.Desktop.Domain;

namespace NorriLix.Desktop.Services;

/// <summary>
/// The aircraft profiles shipped in Data/aircraft-profiles.json beside the app, in file order.
/// </summary>
public sealed class AircraftProfileCatalog
{
    private readonly AircraftAutomationProfile[] _profiles;

    public AircraftProfileCatalog()
        : this(Path.Combine(AppContext.BaseDirectory, "Data", "aircraft-profiles.json"))
    {
    }

    public AircraftProfileCatalog(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        _profiles = JsonSerializer.Deserialize<AircraftAutomationProfile[]>(stream, JsonOptions.Web) ?? [];
    }

    public IReadOnlyList<AircraftAutomationProfile> ForSimulator(string simulatorId)
    {
        return _profiles
            .Where(profile => profile.Simulator.Equals(simulatorId, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }

    public AircraftAutomationProfile? FindById(string simulatorId, string id)
    {
        return ForSimulator(simulatorId).FirstOrDefault(profile => profile.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed class AircraftAutomationProfile
{
    public string Id { get; init; } = "";

    public string Simulator { get; init; } = "";

    public string DisplayName { get; init; } = "";

    public string Family { get; init; } = "";

    public bool IsDefault { get; init; }

    /// <summary>
    /// Tokens scored against "ICAO title" of the loaded aircraft; an empty list never matches, so
    /// such a profile is chosen only by id.
    /// </summary>
    public string[] MatchAircraftNames { get; init; } = [];

    public AircraftChecklistSettings Checklists { get; init; } = new();

    public AircraftVoiceSettings Voices { get; init; } = new();

    public AutomationTuningProfile Automation { get; init; } = new();
}

public sealed class AircraftChecklistSettings
{
    public bool Enabled { get; init; }

    /// <summary>
    /// A file name under Data/Checklists, looked up through ChecklistCatalog.
    /// </summary>
    public string DefinitionFile { get; init; } = "";
}

public sealed class AircraftVoiceSettings
{
    public string PilotMonitoring { get; init; } = "male";
}

internal static class JsonOptions
{
    /// <summary>
    /// camelCase names, case-insensitive reads and enums as text, as the data files and the portal
    /// use them.
    /// </summary>
    public static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web)
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
