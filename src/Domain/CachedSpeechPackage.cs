/*
 * Immutable record that pairs a cache key and request hash with the time of caching and the
 * announcement audio entries.
 */
using System;
using System.Collections.Generic;

namespace NorriLix.Desktop.Domain;

public sealed record CachedSpeechPackage(
    string CacheKey,
    string RequestHash,
    DateTimeOffset CachedAt,
    IReadOnlyList<CachedAnnouncementAudio> Announcements);
