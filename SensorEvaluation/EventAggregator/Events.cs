namespace SensorEvaluation.EventAggregator
{
    using System;
    using System.Collections.Generic;
    using SensorEvaluation.Communications.ApplicationLayer;
    using SensorEvaluation.Filters;
    using SensorEvaluation.Models.SensorHubModels;

    /// <summary>
    /// A sensor hub is connected and has told its sensors.
    /// </summary>
    public class SensorHubInfoEvent
    {
        /// <summary>
        /// Events with a constructor keep their values fixed after creation. The aggregator hands
        /// the same object to every subscriber.
        /// </summary>
        public SensorHubInfoEvent(ISensorHubManager sensorHubManager)
        {
            this.SensorHubManager = sensorHubManager;
        }

        public ISensorHubManager SensorHubManager { get; }
    }

    /// <summary>
    /// A sensor hub was disconnected.
    /// </summary>
    public class SensorHubDisconnectedEvent
    {
        public SensorHubDisconnectedEvent(SensorHub sensorHub)
        {
            this.SensorHub = sensorHub;
        }

        public SensorHub SensorHub { get; }
    }

    /// <summary>
    /// A port or a sensor was selected (or unselected) in the sensor explorer.
    /// </summary>
    public class SensorDataPortSelected
    {
        /// <summary>
        /// These properties stay writable after publishing. Every subscriber gets the same
        /// instance, so a change made by one is seen by those called after it.
        /// </summary>
        public int PortNumber { get; set; }

        public string PortName { get; set; }

        public string SensorId { get; set; }

        public bool IsSelected { get; set; }
    }

    /// <summary>
    /// A chart document was closed in the dock.
    /// </summary>
    public class RemoveChartInDock
    {
        /// <summary>
        /// Typed as object; the subscriber must cast it to the view model type it expects.
        /// </summary>
        public object ChartViewModel { get; set; }
    }

    /// <summary>
    /// Asks for the filter settings pane for a sensor (and a filter type, if any).
    /// </summary>
    public class ShowFilterSettingsWnd
    {
        public int PortNumber { get; set; }

        public string SensorId { get; set; }

        public Type FilterType { get; set; }
    }

    /// <summary>
    /// The application is closing.
    /// </summary>
    public class AppClosingEvent
    {
    }

    /// <summary>
    /// All hub sensors were disabled for the export of the charts.
    /// </summary>
    public class HubDisabledExportChartEvent
    {
    }

    /// <summary>
    /// Asks for the multi chart settings pane.
    /// </summary>
    public class ShowMultiChartSettingsEvent
    {
    }

    /// <summary>
    /// Asks for a chart of a data descriptor in the dock.
    /// </summary>
    public class AddNewGlobalChartInDock
    {
        /// <summary>
        /// The descriptor goes by reference, so the subscriber sees later changes to it.
        /// </summary>
        public DataDescriptor DataDescriptor { get; set; }
    }

    /// <summary>
    /// A mode value was chosen for a sensor.
    /// </summary>
    public class SensorSetMode
    {
        public int PortId { get; set; }

        public string SensorId { get; set; }

        public string Command { get; set; }

        /// <summary>
        /// Command and Value travel as strings; no parsing happens here.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// Asks to disable all sensors of the hub.
    /// </summary>
    public class DisableAllHubSensorsEvent
    {
    }

    /// <summary>
    /// The hub reported new mode values.
    /// </summary>
    public class SensorModeValuesUpdated
    {
        /// <summary>
        /// The publisher's list is passed by reference, not copied.
        /// </summary>
        public List<ModeValue> ModeValues { get; set; }
    }

    /// <summary>
    /// Asks to enable a sensor.
    /// </summary>
    public class SensorEnable
    {
        public string SensorId { get; set; }
    }

    /// <summary>
    /// Asks to disable a sensor.
    /// </summary>
    public class SensorDisable
    {
        public string SensorId { get; set; }
    }

    /// <summary>
    /// A filter was added to a sensor: one filter instance per data descriptor id.
    /// </summary>
    public class AddedSensorFilterEvent
    {
        public int PortNumber { get; set; }

        public string SensorId { get; set; }

        /// <summary>
        /// The dictionary is shared by reference with every subscriber.
        /// </summary>
        public Dictionary<string, PluginFilterAdaptor> PluginFilterAdaptors { get; set; }
    }

    /// <summary>
    /// A filter was removed from a sensor.
    /// </summary>
    public class RemovedSensorFilterEvent
    {
        public int PortNumber { get; set; }

        public string SensorId { get; set; }

        public Type FilterType { get; set; }
    }

    /// <summary>
    /// A sensor was enabled or disabled.
    /// </summary>
    public class SensorEnableDisableSuccessful
    {
        public string SensorId { get; set; }

        public bool IsSuccess { get; set; }
    }

    /// <summary>
    /// Tells whether the coex mode is available and its current value.
    /// </summary>
    public class CoexModeAvailability
    {
        public bool Availability { get; set; }

        public string CurrentValue { get; set; }
    }

    /// <summary>
    /// Asks whether the coex mode is available.
    /// </summary>
    public class IsCoexModeAvailable
    {
    }

    /// <summary>
    /// Adds or removes a sensor's data descriptor in the multi chart.
    /// </summary>
    public class ToggleSensorPresenceInMultiChart
    {
        public bool Add { get; set; }

        /// <summary>
        /// The live sensor is passed, not a snapshot of it.
        /// </summary>
        public Sensor Sensor { get; set; }

        public DataDescriptor DataDescriptor { get; set; }
    }

    /// <summary>
    /// A sensor's settings were restored.
    /// </summary>
    public class SensorSettingsRestoredEvent
    {
        public string SensorId { get; set; }
    }

    /// <summary>
    /// The registers of a sensor were written.
    /// </summary>
    public class RegistersManipulatedEvent
    {
        public RegistersManipulatedEvent(Sensor sensor)
        {
            this.Sensor = sensor;
        }

        /// <summary>
        /// Subscribers read the sensor's registers as they are when they look, not as they were
        /// when the event was created.
        /// </summary>
        public Sensor Sensor { get; }
    }

    /// <summary>
    /// Asks to clear the warnings of a port's sensors.
    /// </summary>
    public class RemoveAllWarningMessage
    {
        public int PortId { get; set; }
    }

    /// <summary>
    /// Hands the output log box to its view model.
    /// </summary>
    public class OutputLogInitEvent
    {
        /// <summary>
        /// Typed as object; the receiver must cast it to the log box type it expects.
        /// </summary>
        public object OutputLogObj { get; set; }
    }
}
