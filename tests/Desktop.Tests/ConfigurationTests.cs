/*
 * Checks the shipped aircraft profile catalog, the checklist definitions its profiles name and the
 * preferences file store. Catalog lookups ignore case in both the simulator and the id. Every
 * enabled checklist profile must resolve to a definition whose checklists all have aliases and
 * items. Preferences fall back to the shared default when no file exists, and come back unchanged
 * after a save.
 */
using NorriLix.Desktop.Domain;
using NorriLix.Desktop.Services;
using NorriLix.Desktop.Services.Configuration;

namespace NorriLix.Desktop.Tests;

public sealed class ConfigurationTests
{
    [Fact]
    public void ShippedCatalogAnswersBySimulatorAndIdIgnoringCase()
    {
        var catalog = new AircraftProfileCatalog();

        var msfs2024 = catalog.ForSimulator("MSFS2024");

        // Assert.Equal compares sequences, so the catalog must return these four ids in this
        // order.
        Assert.Equal(["msfs2024-generic", "msfs2024-b738", "msfs2024-b738-pmdg", "msfs2024-b38m-ifly"], msfs2024.Select(profile => profile.Id));
        Assert.Single(msfs2024, profile => profile.IsDefault);
        Assert.Equal("b737", catalog.FindById("msfs2024", "MSFS2024-B738")?.Family);
        // An id is found only under its own simulator.
        Assert.Null(catalog.FindById("msfs2020", "msfs2024-b738"));
    }

    [Fact]
    public void EveryEnabledChecklistProfileFindsItsDefinition()
    {
        var checklists = new ChecklistCatalog();
        var profiles = new[] { "xplane12", "msfs2020", "msfs2024" }
            .Select(simulator => new AircraftProfileCatalog().ForSimulator(simulator).Where(profile => profile.Checklists.Enabled).ToArray())
            .ToArray();

        // Each of the three simulators needs at least one profile with checklists enabled.
        Assert.All(profiles, Assert.NotEmpty);
        Assert.All(profiles.SelectMany(profile => profile), profile =>
        {
            var definition = checklists.FindByFileName(profile.Checklists.DefinitionFile);
            Assert.NotNull(definition);
            Assert.All(definition.Checklists, checklist =>
            {
                Assert.NotEmpty(checklist.Aliases);
                Assert.NotEmpty(checklist.Items);
            });
        });
        Assert.Null(checklists.FindByFileName("missing.json"));
    }

    [Fact]
    public void PreferencesComeBackAsSavedAndDefaultWithoutFile()
    {
        // The folder is unique and not created here, so Save has to create it; otherwise the
        // Directory.Delete at the end would throw.
        var filePath = Path.Combine(Path.GetTempPath(), $"preferences-{Guid.NewGuid():N}", "preferences.json");
        var store = new DesktopPreferencesStore(filePath);
        // Assert.Same requires the shared Default instance itself, not an equal copy.
        Assert.Same(DesktopPreferences.Default, store.Load());

        var changed = DesktopPreferences.Default with { SimBriefUsername = "pilot", PlaybackDeviceNumber = 2, EnableHfEffects = true, PttHotkey = "F9" };
        store.Save(changed);

        // A second store on the same path must read back a record equal to the one saved.
        Assert.Equal(changed, new DesktopPreferencesStore(filePath).Load());
        Directory.Delete(Path.GetDirectoryName(filePath)!, true);
    }
}
