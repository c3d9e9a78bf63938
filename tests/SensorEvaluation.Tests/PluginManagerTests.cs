using System;
using System.IO;
using System.Linq;
using SensorEvaluation.Filters;
using Xunit;

public class PluginManagerTests
{
    private static readonly string BuiltInDll = typeof(FiltersAverage).Assembly.Location;

    public PluginManagerTests()
    {
        // every test starts with an empty plug-in folder beside the program (here: the test assembly)
        if (Directory.Exists(PluginManager.FilterFolder))
        {
            Directory.Delete(PluginManager.FilterFolder, true);
        }
        Directory.CreateDirectory(PluginManager.FilterFolder);
    }

    [Fact]
    public void Check_ListsTheBuiltInAverageFilter_AndNoneInAnEmptyFolder()
    {
        var manager = new PluginManager();
        Assert.True(manager.Check());
        Assert.False(manager.HasFilters);
        Assert.Empty(manager.AvailableFilters);

        File.Copy(BuiltInDll, Path.Combine(PluginManager.FilterFolder, Path.GetFileName(BuiltInDll)));

        Assert.True(manager.Check());
        Assert.True(manager.HasFilters);
        Assert.Equal("Average", Assert.Single(manager.AvailableFilters).Filter.FilterName);
    }

    [Fact]
    public void ImportPlugin_CopiesTheDllIntoTheFolder_ReturnsItsListedFilter_AndRemembersWhereItCameFrom()
    {
        var source = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(source);
        var dll = Path.Combine(source, Path.GetFileName(BuiltInDll));
        File.Copy(BuiltInDll, dll);
        var manager = new PluginManager();

        var item = manager.ImportPlugin(dll);

        Directory.Delete(source, true);
        Assert.Equal("Average", item.Filter.FilterName);
        Assert.True(File.Exists(Path.Combine(PluginManager.FilterFolder, Path.GetFileName(dll))));
        Assert.Equal(source, manager.FolderLastImportedPlugin);
        // the filter settings rescan on every look: the selected item stays the listed one
        Assert.True(manager.Check());
        Assert.Same(item, manager.AvailableFilters.Single());
    }

    [Fact]
    public void ImportPlugin_OfAFileThatIsNoAssembly_ReturnsNull_AndLeavesTheFolderScannable()
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".dll");
        File.WriteAllText(file, "no assembly");
        var manager = new PluginManager();

        Assert.Null(manager.ImportPlugin(file));

        File.Delete(file);
        Assert.True(manager.Check());
    }
}
