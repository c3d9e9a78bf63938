/*
 * Reads SensorMask.xml from the test's working directory with XmlSerializer. It then checks that
 * the file holds exactly one Pressure mask, with one datarate setting, one enabled discrete
 * parameter, and one restriction whose first value selects "1" out of "1,2,3".
 */
using System.IO;
using System.Xml.Serialization;
using SensorEvaluation.Config;
using Xunit;

public class SensorMasksTests
{
    [Fact]
    public void ShippedMaskXml_DeserializesWithItsEntries()
    {
        // as MainViewModel reads Properties.Resources.SensorMask
        SensorMasks masks;
        using (var stream = File.OpenRead("SensorMask.xml"))
        {
            masks = (SensorMasks)new XmlSerializer(typeof(SensorMasks)).Deserialize(stream);
        }

        // Assert.Single fails on zero or on several entries, so adding a second mask to the
        // shipped XML breaks this test.
        var mask = Assert.Single(masks.SensorMask);
        Assert.Equal("Pressure", mask.Type); // the type CommPortSimulation reports
        var setting = Assert.Single(mask.SensorSetting);
        Assert.Equal(("datarate", "1"), (setting.Mode, setting.Value));
        var parameter = Assert.Single(setting.ParameterMask);
        Assert.True(parameter.IsDiscrete && parameter.IsEnabled);
        var restriction = Assert.Single(parameter.Restriction);
        Assert.Equal("datarate", restriction.Name);
        Assert.Equal(("1", "1,2,3"), (restriction.Value[0].SelectedValue, restriction.Value[0].Value));
    }
}
