using ClosedXML.Excel;

namespace Brirara.ClosedXML
{
    /// <summary>
    /// Creates the Excel workbooks of the data export.
    /// </summary>
    public class HandleExcel
    {
        public XLWorkbook CreateWorkbook()
        {
            return new XLWorkbook();
        }

        public IXLWorksheet CreateWorksheet(XLWorkbook workbook, string name)
        {
            return workbook.Worksheets.Add(name);
        }

        /// <summary>
        /// Writes the texts in a row, starting at the given cell (e.g. "A1").
        /// </summary>
        public void CreateHeader(IXLWorksheet worksheet, string[] texts, string firstCell)
        {
            var cell = worksheet.Cell(firstCell);
            for (var i = 0; i < texts.Length; i++)
            {
                cell.CellRight(i).SetValue(texts[i]);
            }
        }
    }
}
