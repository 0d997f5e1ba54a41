/*
 * Plain data classes for checklists: a definition carries an aircraft family, three language
 * settings and an array of commands, and each command holds an id, a name, aliases and
 * challenge/response items.
 */
namespace NorriLix.Desktop.Domain;

public sealed class ChecklistDefinition
{
    public string AircraftFamily { get; init; } = "";

    public string Language { get; init; } = "en";

    public string CommandLanguage { get; init; } = "en";

    public string ContentLanguage { get; init; } = "en";

    /// <summary>
    /// Array properties default to empty arrays, so an unset list yields no entries rather than
    /// null.
    /// </summary>
    public ChecklistCommand[] Checklists { get; init; } = System.Array.Empty<ChecklistCommand>();
}

public sealed class ChecklistCommand
{
    public string Id { get; init; } = "";

    public string Name { get; init; } = "";

    public string[] Aliases { get; init; } = System.Array.Empty<string>();

    public ChecklistItem[] Items { get; init; } = System.Array.Empty<ChecklistItem>();
}

public sealed class ChecklistItem
{
    public string Challenge { get; init; } = "";

    public string Response { get; init; } = "";
}
