using System.Xml.Serialization;

namespace SensorEvaluation.Config
{
    /// <summary>
    /// The sensor masks (Config/SensorMask.xml): per sensor type and setting, which modes are enabled and which
    /// values they allow.
    /// </summary>
    public class SensorMasks
    {
        [XmlElement]
        public SensorMasksSensorMask[] SensorMask { get; set; }
    }

    public class SensorMasksSensorMask
    {
        [XmlElement]
        public SensorMasksSensorMaskSensorSetting[] SensorSetting { get; set; }

        /// <summary>
        /// The sensor type the mask is for.
        /// </summary>
        [XmlAttribute]
        public string Type { get; set; }
    }

    public class SensorMasksSensorMaskSensorSetting
    {
        [XmlElement]
        public SensorMasksSensorMaskSensorSettingParameterMask[] ParameterMask { get; set; }

        /// <summary>
        /// The mode command that selects the setting.
        /// </summary>
        [XmlAttribute]
        public string Mode { get; set; }

        /// <summary>
        /// The value of that mode for which this setting holds.
        /// </summary>
        [XmlAttribute]
        public string Value { get; set; }
    }

    public class SensorMasksSensorMaskSensorSettingParameterMask
    {
        [XmlElement]
        public SensorMasksSensorMaskSensorSettingParameterMaskRestriction[] Restriction { get; set; }

        [XmlElement]
        public SensorMasksSensorMaskSensorSettingParameterMaskValidValues ValidValues { get; set; }

        /// <summary>
        /// The mode command masked.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public bool IsDiscrete { get; set; }

        [XmlAttribute]
        public bool IsEnabled { get; set; }
    }

    public class SensorMasksSensorMaskSensorSettingParameterMaskRestriction
    {
        [XmlElement]
        public SensorMasksSensorMaskSensorSettingParameterMaskRestrictionValue[] Value { get; set; }

        /// <summary>
        /// The mode command restricted.
        /// </summary>
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public bool IsDiscrete { get; set; }
    }

    public class SensorMasksSensorMaskSensorSettingParameterMaskRestrictionValue
    {
        [XmlAttribute]
        public string SelectedValue { get; set; }

        [XmlAttribute]
        public string SelectedMin { get; set; }

        [XmlAttribute]
        public string SelectedMax { get; set; }

        [XmlAttribute]
        public string AppliedMin { get; set; }

        [XmlAttribute]
        public string AppliedMax { get; set; }

        /// <summary>
        /// The allowed values, comma separated.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    public class SensorMasksSensorMaskSensorSettingParameterMaskValidValues
    {
        [XmlAttribute]
        public double Min { get; set; }

        [XmlAttribute]
        public double Max { get; set; }
    }
}
