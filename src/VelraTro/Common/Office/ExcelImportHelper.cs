using System.Collections.Generic;
using System.Linq;

namespace VelraTro.Common.Office;

public static partial class ExcelImportHelper
{
    /// <summary>
    /// Reads only the worksheet named "Sheet1" and returns null when the workbook has none; row 1
    /// supplies the column names and every later row supplies data.
    /// </summary>
    public static System.Data.DataTable GetExcelData<TItem>(string excelPath)
    {
        using (var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(excelPath, false))
        {
            var sheets = document.WorkbookPart!.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Where(s => (string)s.Name! == "Sheet1");
            if (sheets.Count() == 0)
            {
                return null!;
            }
            var worksheet = (DocumentFormat.OpenXml.Packaging.WorksheetPart)document.WorkbookPart.GetPartById((string)sheets.First().Id!);
            // This assumes the workbook has a shared string table; the null-forgiving operator
            // adds no check here.
            var stringTable = document.WorkbookPart.SharedStringTablePart!.SharedStringTable;
            var data = worksheet.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>();
            System.Data.DataTable dt = new System.Data.DataTable("Excel");

            #region D数据格式类型

            var propertyInfos = typeof(TItem).GetProperties();
            var requiredAttributes = new System.Collections.Generic.Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            foreach (var propertyInfo in propertyInfos)
            {
                var attribute = Attribute.GetCustomAttribute(propertyInfo, typeof(Newtonsoft.Json.JsonPropertyAttribute), true) as Newtonsoft.Json.JsonPropertyAttribute;
                // A JSON name takes priority over the property name, matched case-insensitively.
                // The first property to claim a name keeps it, and later duplicates fall back to
                // their own property names.
                if (attribute != null && !requiredAttributes.ContainsKey(attribute.PropertyName!))
                {
                    requiredAttributes.Add(attribute.PropertyName!, propertyInfo.PropertyType);
                }
                else if (!requiredAttributes.ContainsKey(propertyInfo.Name))
                {
                    requiredAttributes.Add(propertyInfo.Name, propertyInfo.PropertyType);
                }
            }

            #endregion

            foreach (DocumentFormat.OpenXml.Spreadsheet.Row row in data)
            {
                // Header detection relies on RowIndex being exactly 1, so a sheet whose first
                // stored row is lower down gets no columns.
                if (row.RowIndex == 1)
                {
                    GetDataColumn(row, stringTable, requiredAttributes, ref dt);
                }
                else
                {
                    GetDataRow(row, stringTable, ref dt);
                }
            }

            return dt;
        }
    }

    private static void GetDataColumn(DocumentFormat.OpenXml.Spreadsheet.Row row, DocumentFormat.OpenXml.Spreadsheet.SharedStringTable stringTable, System.Collections.Generic.IDictionary<string, System.Type> colTypes, ref System.Data.DataTable dt)
    {
        Dictionary<string, int> columnCount = new Dictionary<string, int>();
        foreach (var cell in row.Cast<DocumentFormat.OpenXml.OpenXmlElement>())
        {
            DocumentFormat.OpenXml.Spreadsheet.Cell c = (DocumentFormat.OpenXml.Spreadsheet.Cell)cell;
            string value = GetValue(c, stringTable, null);

            if (!string.IsNullOrWhiteSpace(value))
            {
                value = value.Trim();
            }

            System.Data.DataColumn dc;
            // A header that matches a property name or JSON name takes that property's type; any
            // other header becomes a string column.
            if (colTypes != null && colTypes.TryGetValue(value, out var type))
            {
                dc = new System.Data.DataColumn(value, type);
            }
            else
            {
                dc = new System.Data.DataColumn(value);
            }

            if (IsContainsColumn(dt, dc.ColumnName))
            {
                if (columnCount.Count <= 0 || !columnCount.ContainsKey(dc.ColumnName))
                {
                    columnCount.Add(dc.ColumnName, 0);
                }

                // Repeated headers get a counter starting at 0, so "Name", "Name", "Name" become
                // "Name", "Name0", "Name1".
                dc.ColumnName = dc.ColumnName + (columnCount[dc.ColumnName]++).ToString();
            }

            dt.Columns.Add(dc);
        }
    }

    private static void GetDataRow(DocumentFormat.OpenXml.Spreadsheet.Row row, DocumentFormat.OpenXml.Spreadsheet.SharedStringTable stringTable, ref System.Data.DataTable dt)
    {
        var dr = dt.NewRow();

        var cellIndex = 0;
        var hasData = false;
        foreach (var cell in row.Cast<DocumentFormat.OpenXml.OpenXmlElement>())
        {
            DocumentFormat.OpenXml.Spreadsheet.Cell c = (DocumentFormat.OpenXml.Spreadsheet.Cell)cell;
            // Cells are paired with columns by position rather than by cell reference, so a sparse
            // row that omits empty cells shifts its values left.
            string value = GetValue(c, stringTable, dt.Columns[cellIndex].DataType);

            if (!string.IsNullOrWhiteSpace(value))
            {
                value = value.Trim();
            }

            // A blank leading cell is skipped without advancing cellIndex, so the next value lands
            // in column 0.
            if (cellIndex == 0 && string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            if (!hasData && !string.IsNullOrWhiteSpace(value))
            {
                hasData = true;
            }

            dr[cellIndex] = value;
            cellIndex++;
        }

        // Rows where every cell is blank are dropped instead of being added as empty records.
        if (hasData)
        {
            dt.Rows.Add(dr);
        }
    }

    private static bool IsContainsColumn(System.Data.DataTable dt, string columnName)
    {
        return dt != null && !string.IsNullOrWhiteSpace(columnName) && dt.Columns.Contains(columnName);
    }
}
