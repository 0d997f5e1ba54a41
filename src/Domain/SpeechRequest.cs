/*
 * Bundles voice, flight, route, language and weather strings with the requested speech types into
 * one immutable value.
 */
using System.Collections.Generic;

namespace NorriLix.Desktop.Domain;

/// <summary>
/// Record equality compares SpeechTypes by list reference, not by its elements.
/// </summary>
public sealed record SpeechRequest(
    string VoiceGender,
    string CaptainName,
    string AirlineName,
    string FlightNumber,
    string AircraftType,
    string CruiseAltitude,
    string Origin,
    string Destination,
    string Duration,
    string Language,
    string WeatherMode,
    string WeatherSummary,
    IReadOnlyList<SpeechType> SpeechTypes);
