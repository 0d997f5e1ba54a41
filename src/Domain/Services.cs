using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.FlightSimulator.SimConnect;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.IO;
using System.IO.Compression;
using System.Speech.Synthesis;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Path = System.IO.Path;

namespace NorriLix.Desktop.Domain;

/// <summary>
/// The cache key travels with the audio path so a cached file can be matched to the content it was
/// synthesized from.
/// </summary>
public sealed record CachedAnnouncementAudio(
    SpeechType Type,
    string Title,
    string Content,
    string AudioFilePath,
    DateTimeOffset CachedAt,
    string CacheKey);

/// <summary>
/// Both the optional delay and the scheduled time default to null, so an item can carry either,
/// both or neither; the record itself does not check them against each other.
/// </summary>
public sealed record AnnouncementPlaybackItem(
    SpeechType Type,
    string Title,
    string AudioFilePath,
    string Source,
    TimeSpan? DelayBeforePlayback = null,
    DateTimeOffset? ScheduledAt = null);

/// <summary>
/// Enabled types and simulators are plain strings, not enum values.
/// </summary>
public sealed record AutomationProfile(
    string AirlineName,
    string Language,
    IReadOnlyCollection<string> EnabledAnnouncementTypes,
    IReadOnlyCollection<string> EnabledSimulators);
