using System.Globalization;
using DocumentFormat.OpenXml.Spreadsheet;

namespace VelraTro.Common.Office;

public static partial class ExcelImportHelper
{
    /// <summary>
    /// The cell's text: shared strings through the table, inline strings, booleans; a number in a
    /// DateTime column is read as an OLE Automation date. An empty cell gives "".
    /// </summary>
    private static string GetValue(Cell cell, SharedStringTable stringTable, Type type)
    {
        var value = cell.CellValue?.Text ?? string.Empty;
        var dataType = cell.DataType?.Value;

        if (dataType == CellValues.SharedString)
        {
            return stringTable.ElementAt(int.Parse(value, CultureInfo.InvariantCulture)).InnerText;
        }

        if (dataType == CellValues.InlineString)
        {
            return cell.InlineString?.InnerText ?? string.Empty;
        }

        if (dataType == CellValues.Boolean)
        {
            return (value == "1" || value == "true").ToString();
        }

        if (type == typeof(DateTime) && double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var oaDate))
        {
            return DateTime.FromOADate(oaDate).ToString();
        }

        return value;
    }
}
