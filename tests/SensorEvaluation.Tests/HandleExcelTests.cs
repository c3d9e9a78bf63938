using Brirara.ClosedXML;
using Xunit;

public class HandleExcelTests
{
    [Fact]
    public void CreateHeader_PutsTheTextsInTheRowOfTheGivenCell()
    {
        var excel = new HandleExcel();
        var sheet = excel.CreateWorksheet(excel.CreateWorkbook(), "Sensor Data");

        excel.CreateHeader(sheet, new[] { "Time", "1", "Pressure" }, "B2");

        Assert.Equal("Time", sheet.Cell("B2").GetString());
        Assert.Equal("1", sheet.Cell("C2").GetString());
        Assert.Equal("Pressure", sheet.Cell("D2").GetString());
        Assert.True(sheet.Cell("A2").IsEmpty() && sheet.Cell("B3").IsEmpty());
    }
}
