using System.IO;
using System.Text.Json;
using NorriLix.Desktop.Domain;

namespace NorriLix.Desktop.Services;

/// <summary>
/// Reads the checklist definitions shipped in Data/Checklists beside the app.
/// </summary>
public sealed class ChecklistCatalog
{
    private readonly string _directory;

    public ChecklistCatalog(string? directory = null)
    {
        _directory = directory ?? Path.Combine(AppContext.BaseDirectory, "Data", "Checklists");
    }

    /// <summary>
    /// Only the file name part is used, so a profile cannot point outside the checklist folder; a
    /// missing file gives null.
    /// </summary>
    public ChecklistDefinition? FindByFileName(string fileName)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            return null;
        }

        var filePath = Path.Combine(_directory, Path.GetFileName(fileName));
        if (!File.Exists(filePath))
        {
            return null;
        }

        using var stream = File.OpenRead(filePath);
        return JsonSerializer.Deserialize<ChecklistDefinition>(stream, JsonOptions.Web);
    }
}
