/*
 * Immutable records that carry announcement audio from a cached file to a queued playback item,
 * plus automation settings for each airline.
 */
namespace NorriLix.Desktop.Domain;

public sealed record CachedAnnouncementAudio(
    SpeechType Type,
    string Title,
    string Content,
    string AudioFilePath,
    DateTimeOffset CachedAt,
    string CacheKey);

/// <summary>
/// DelayBeforePlayback and ScheduledAt both default to null when omitted.
/// </summary>
public sealed record AnnouncementPlaybackItem(
    SpeechType Type,
    string Title,
    string AudioFilePath,
    string Source,
    TimeSpan? DelayBeforePlayback = null,
    DateTimeOffset? ScheduledAt = null);

/// <summary>
/// Enabled announcement types are stored as strings, not SpeechType values.
/// </summary>
public sealed record AutomationProfile(
    string AirlineName,
    string Language,
    IReadOnlyCollection<string> EnabledAnnouncementTypes,
    IReadOnlyCollection<string> EnabledSimulators);
