using NorriLix.Desktop.Domain;

namespace NorriLix.Desktop.Services;

/// <summary>
/// Command is null when nothing matched; Error then says why, and RecognizedText keeps what was
/// heard for the log.
/// </summary>
public sealed record ChecklistRecognitionResult(ChecklistCommand? Command, string RecognizedText, string? Error);
