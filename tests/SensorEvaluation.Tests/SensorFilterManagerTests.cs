using System.Linq;
using System.Threading.Tasks;
using SensorEvaluation.Filters;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;
using SensorEvaluation.Tests;
using Xunit;

public class SensorFilterManagerTests
{
    [Fact]
    public async Task ListsAndFindsTheHubsSensors_UntilReset()
    {
        // The hub is connected before the manager takes it, so the manager reads a hub whose
        // sensors are already reported.
        var hub = await SimulatedHub.CreateConnectedAsync();
        var manager = new SensorFilterManager();

        manager.SetSensorHubManager(hub);

        var sensors = hub.SensorHub.GetAllSensors().ToList();
        Assert.Equal(sensors.Select(s => (s.Port, s.Id)),
                     manager.AvailableSensors().Select(s => (s.PortNumber, s.SensorId)));
        var last = sensors.Last();
        Assert.Equal(last.Id, manager.FindSensor(last.Port, last.Id).SensorId);
        // One port past the sensor's own finds nothing, so a lookup matches on both port and id.
        Assert.Null(manager.FindSensor(last.Port + 1, last.Id));
        Assert.Empty(manager.GetFilters(last));

        // Reset drops the sensors taken from the hub, so the lookups that worked above now come
        // back empty or null.
        manager.Reset();

        Assert.Empty(manager.AvailableSensors());
        Assert.Null(manager.FindSensor(last.Port, last.Id));
        await hub.Disconnect();
    }

    [Fact]
    public async Task AddNewFilter_GivesEachDataDescriptorItsOwnFilterWithTheChosenParameters()
    {
        var hub = await SimulatedHub.CreateConnectedAsync();
        var manager = new SensorFilterManager();
        manager.SetSensorHubManager(hub);
        // The sensor with the most data descriptors, so the one-filter-per-descriptor check covers
        // as many as the hub offers.
        var sensor = hub.SensorHub.GetAllSensors().OrderBy(s => s.DataDescriptors.Count).Last();
        var item = manager.FindSensor(sensor.Port, sensor.Id);
        var template = PluginFilterAdaptor.createNewInstance(new FiltersAverage());
        // Set on the template before adding, so each added filter must carry the value over.
        template.Params()[0].Param = 5000;

        var added = item.AddNewFilter(template);

        Assert.Equal(sensor.DataDescriptors.Select(d => d.Id), added.Keys);
        Assert.All(added.Values, f => Assert.Equal(5000, f.Params()[0].Param));
        // a filter that has seen a value averages the next one into it; each new one starts afresh
        var seen = 10.0;
        template.Apply(ref seen, 1);
        foreach (var f in added.Values)
        {
            var value = 20.0;
            // 20 coming back unchanged shows no added filter shares the 10 the template has seen.
            Assert.True(f.Apply(ref value, 2));
            Assert.Equal(20.0, value);
        }
        Assert.True(item.HasFilter(typeof(FiltersAverage)));
        var filter = Assert.Single(manager.GetFilters(sensor));
        Assert.Same(filter, item.FindFilter(typeof(FiltersAverage)));
        Assert.Same(added, filter.DescriptionId2Filter);
        Assert.Equal("Average", filter.Name);
        await hub.Disconnect();
    }
}
