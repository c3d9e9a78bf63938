using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SensorEvaluation.Communications.ApplicationLayer;
using SensorEvaluation.Communications.DataLinkLayer;
using SensorEvaluation.Communications.Simulation;
using SensorEvaluation.Filters;
using SensorEvaluation.Models;
using SensorEvaluation.Models.SensorHubModels;
using Xunit;

public class SensorFilterManagerTests
{
    /// <summary>The simulated hub joined as ConnectorViewModel joins a serial device, after its info arrived.</summary>
    private static async Task<SensorHubManager> ConnectedHub()
    {
        Directory.CreateDirectory(Path.GetTempPath() + @"brirara_sensorevaluation_data\");
        var hub = new SensorHubManager("simulation", new SerialPortDataLink(new CommPortSimulation()));
        var info = new TaskCompletionSource<SensorHub>();
        hub.SensorHubInfoReceived += (s, h) => info.TrySetResult(h);
        Assert.True(await hub.Connect());
        Assert.Same(info.Task, await Task.WhenAny(info.Task, Task.Delay(5000)));
        return hub;
    }

    [Fact]
    public async Task ListsAndFindsTheHubsSensors_UntilReset()
    {
        var hub = await ConnectedHub();
        var manager = new SensorFilterManager();

        manager.SetSensorHubManager(hub);

        var sensors = hub.SensorHub.GetAllSensors().ToList();
        Assert.Equal(sensors.Select(s => (s.Port, s.Id)),
                     manager.AvailableSensors().Select(s => (s.PortNumber, s.SensorId)));
        var last = sensors.Last();
        Assert.Equal(last.Id, manager.FindSensor(last.Port, last.Id).SensorId);
        Assert.Null(manager.FindSensor(last.Port + 1, last.Id));
        Assert.Empty(manager.GetFilters(last));

        manager.Reset();

        Assert.Empty(manager.AvailableSensors());
        Assert.Null(manager.FindSensor(last.Port, last.Id));
        await hub.Disconnect();
    }

    [Fact]
    public async Task AddNewFilter_GivesEachDataDescriptorItsOwnFilterWithTheChosenParameters()
    {
        var hub = await ConnectedHub();
        var manager = new SensorFilterManager();
        manager.SetSensorHubManager(hub);
        var sensor = hub.SensorHub.GetAllSensors().OrderBy(s => s.DataDescriptors.Count).Last();
        var item = manager.FindSensor(sensor.Port, sensor.Id);
        var template = PluginFilterAdaptor.createNewInstance(new FiltersAverage());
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
