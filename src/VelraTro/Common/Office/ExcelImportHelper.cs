/*
 * Reads the worksheet named "Sheet1" of a spreadsheet file into a DataTable. Row 1 supplies the
 * column names, and every later row with a non-blank cell becomes a table row. The property names
 * and JSON names of TItem set the types of matching header columns. GetDataColumn fills a map from
 * sheet column to table column, and GetDataRow places each cell through that map, so cells of a
 * row read before the header row find no column and that row is dropped.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelraTro.Common.Office;

public static partial class ExcelImportHelper
{
    public static System.Data.DataTable GetExcelData<TItem>(string excelPath)
    {
        // The file is opened read-only and disposed on every return, including the null one.
        using (var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(excelPath, false))
        {
            var sheets = document.WorkbookPart!.Workbook.Descendants<DocumentFormat.OpenXml.Spreadsheet.Sheet>().Where(s => (string)s.Name! == "Sheet1");
            if (sheets.Count() == 0)
            {
                // Only the name "Sheet1" matches, compared by exact ordinal string equality;
                // without it the result is null, not an empty table.
                return null!;
            }
            var worksheet = (DocumentFormat.OpenXml.Packaging.WorksheetPart)document.WorkbookPart.GetPartById((string)sheets.First().Id!);
            // A workbook of inline strings and numbers has no shared string table.
            var stringTable = document.WorkbookPart.SharedStringTablePart?.SharedStringTable;
            var data = worksheet.Worksheet.Descendants<DocumentFormat.OpenXml.Spreadsheet.Row>();
            System.Data.DataTable dt = new System.Data.DataTable("Excel");
            // The sheet's zero-based column of each header cell, and the DataTable column it made.
            var columns = new Dictionary<int, int>();

            #region D数据格式类型

            // Keys are a property's JSON name when it has one, else its property name, looked up
            // ignoring case; if two properties share a JSON name, the second falls back to its own
            // property name.
            var propertyInfos = typeof(TItem).GetProperties();
            var requiredAttributes = new System.Collections.Generic.Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            foreach (var propertyInfo in propertyInfos)
            {
                var attribute = Attribute.GetCustomAttribute(propertyInfo, typeof(Newtonsoft.Json.JsonPropertyAttribute), true) as Newtonsoft.Json.JsonPropertyAttribute;
                if (attribute?.PropertyName != null && !requiredAttributes.ContainsKey(attribute.PropertyName))
                {
                    requiredAttributes.Add(attribute.PropertyName, propertyInfo.PropertyType);
                }
                else if (!requiredAttributes.ContainsKey(propertyInfo.Name))
                {
                    requiredAttributes.Add(propertyInfo.Name, propertyInfo.PropertyType);
                }
            }

            #endregion

            foreach (DocumentFormat.OpenXml.Spreadsheet.Row row in data)
            {
                // Only the row whose RowIndex is 1 is the header; a row without a RowIndex
                // attribute is treated as data.
                if (row.RowIndex == 1)
                {
                    GetDataColumn(row, stringTable, requiredAttributes, columns, ref dt);
                }
                else
                {
                    GetDataRow(row, stringTable, columns, ref dt);
                }
            }

            return dt;
        }
    }

    /// <summary>
    /// Adds one DataColumn for each header cell in cell order, and records in columns where that
    /// cell's sheet column maps in the table; columnCount lives for this one header row.
    /// </summary>
    private static void GetDataColumn(DocumentFormat.OpenXml.Spreadsheet.Row row, DocumentFormat.OpenXml.Spreadsheet.SharedStringTable stringTable, System.Collections.Generic.IDictionary<string, System.Type> colTypes, IDictionary<int, int> columns, ref System.Data.DataTable dt)
    {
        Dictionary<string, int> columnCount = new Dictionary<string, int>();
        var position = -1;
        foreach (var cell in row.Cast<DocumentFormat.OpenXml.OpenXmlElement>())
        {
            DocumentFormat.OpenXml.Spreadsheet.Cell c = (DocumentFormat.OpenXml.Spreadsheet.Cell)cell;
            position = GetColumnPosition(c, position);
            string value = GetValue(c, stringTable, null);

            if (!string.IsNullOrWhiteSpace(value))
            {
                value = value.Trim();
            }

            System.Data.DataColumn dc;
            // A header that matches a property name or JSON name takes that property's type (a
            // nullable one its underlying type); any other header becomes a string column.
            if (colTypes != null && colTypes.TryGetValue(value, out var type))
            {
                dc = new System.Data.DataColumn(value, Nullable.GetUnderlyingType(type) ?? type);
            }
            else
            {
                dc = new System.Data.DataColumn(value);
            }

            // A repeated header gets a counter suffix, so headers "Name", "Name", "Name" become
            // "Name", "Name0", "Name1".
            if (IsContainsColumn(dt, dc.ColumnName))
            {
                if (columnCount.Count <= 0 || !columnCount.ContainsKey(dc.ColumnName))
                {
                    columnCount.Add(dc.ColumnName, 0);
                }

                dc.ColumnName = dc.ColumnName + (columnCount[dc.ColumnName]++).ToString();
            }

            // Columns.Count taken before Add is the index the new column will receive.
            columns[position] = dt.Columns.Count;
            dt.Columns.Add(dc);
        }
    }

    /// <summary>
    /// Builds one DataRow from a data row's cells and adds it only when at least one mapped cell is
    /// non-blank, so wholly blank rows are dropped.
    /// </summary>
    private static void GetDataRow(DocumentFormat.OpenXml.Spreadsheet.Row row, DocumentFormat.OpenXml.Spreadsheet.SharedStringTable stringTable, IDictionary<int, int> columns, ref System.Data.DataTable dt)
    {
        var dr = dt.NewRow();

        var position = -1;
        var hasData = false;
        foreach (var cell in row.Cast<DocumentFormat.OpenXml.OpenXmlElement>())
        {
            DocumentFormat.OpenXml.Spreadsheet.Cell c = (DocumentFormat.OpenXml.Spreadsheet.Cell)cell;
            // Each cell goes to the column whose header cell has the same column letters, so an
            // omitted empty cell shifts nothing; a cell outside the header's columns is not read.
            position = GetColumnPosition(c, position);
            if (!columns.TryGetValue(position, out var cellIndex))
            {
                continue;
            }
            string value = GetValue(c, stringTable, dt.Columns[cellIndex].DataType);

            // A blank cell leaves its column DBNull.
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            hasData = true;
            // The DataRow indexer converts the trimmed string to the column's DataType, so a
            // string that does not convert throws here.
            dr[cellIndex] = value.Trim();
        }

        if (hasData)
        {
            dt.Rows.Add(dr);
        }
    }

    /// <summary>
    /// The zero-based column of the cell's reference ("C3" gives 2); a cell without a reference
    /// takes the column after the previous cell's.
    /// </summary>
    private static int GetColumnPosition(DocumentFormat.OpenXml.Spreadsheet.Cell cell, int previous)
    {
        var reference = cell.CellReference?.Value;
        // TakeWhile stops at the first digit, keeping only the column letters of the reference.
        return reference == null ? previous + 1 : ExcelColumnHelper.GetZeroBasedIndexFromName(new string(reference.TakeWhile(char.IsLetter).ToArray()));
    }

    /// <summary>
    /// A blank or whitespace name counts as absent, so blank headers never get a counter suffix.
    /// </summary>
    private static bool IsContainsColumn(System.Data.DataTable dt, string columnName)
    {
        return dt != null && !string.IsNullOrWhiteSpace(columnName) && dt.Columns.Contains(columnName);
    }
}
