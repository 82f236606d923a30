/*
 * Writes small .xlsx workbooks to temporary folders with the Open XML SDK and reads them back
 * through ExcelImportHelper.GetExcelData<T>. Column names come from the first row, trimmed, with
 * repeated headers numbered. A column takes the type of the matching property of T, found by name
 * or by JsonProperty name, and is a string column otherwise. Rows with only blank cells are
 * dropped, cells are paired with headers by their reference, and a workbook without a sheet named
 * "Sheet1" gives null.
 */
using System.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json;
using VelraTro.Common.Office;

namespace VelraTro.Common.Tests;

public class ExcelImportTests
{
    /// <summary>
    /// Its property types set column types: header "ID" still gets int from Id, and header
    /// "born_on" reaches Born only through the JsonProperty name.
    /// </summary>
    public class Item
    {
        public int Id { get; set; }
        [JsonProperty("born_on")] public DateTime Born { get; set; }
        public string Name { get; set; }
        public bool Ok { get; set; }
        public decimal Price { get; set; }
    }

    /// <summary>
    /// Nullable properties here should give columns of the underlying type, and a JsonProperty
    /// without a name still matches by the property name.
    /// </summary>
    public class Loose
    {
        [JsonProperty(Required = Required.Always)] public int? Id { get; set; }
        public DateTime? Born { get; set; }
    }

    /// <summary>
    /// An inline string cell stores its text inside the cell rather than in the shared string
    /// table.
    /// </summary>
    static Cell Inline(string s) => new() { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(s)) };

    // strings go to the shared string table, made only when one is written; CellValue(bool) writes
    // "true"/"false", as Excel reads them; ("C2", v) gives the cell a reference
    static string Book(string sheet, params object[][] rows)
    {
        // Each call gets its own temporary subdirectory, so every workbook can use the same file
        // name.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "b.xlsx");
        using var d = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var wb = d.AddWorkbookPart();
        SharedStringTable sst = null;
        static Cell At(Cell c, string at) { c.CellReference = at; return c; }
        // For a shared string, the cell value is the number of items before the one just appended,
        // which is its zero-based index in the table.
        Cell Make(object v) => v switch
        {
            Cell c => c,
            (string at, object o) => At(Make(o), at),
            string s => new Cell { DataType = CellValues.SharedString, CellValue = new CellValue((sst ??= wb.AddNewPart<SharedStringTablePart>().SharedStringTable = new()).AppendChild(new SharedStringItem(new Text(s))).ElementsBefore().Count()) },
            bool b => new Cell { DataType = CellValues.Boolean, CellValue = new CellValue(b) },
            _ => new Cell { CellValue = new CellValue(Convert.ToDouble(v)) },
        };
        var data = new SheetData();
        // Row indexes start at 1, as a sheet numbers its rows.
        uint r = 1;
        foreach (var row in rows)
            data.Append(new Row(row.Select(Make)) { RowIndex = r++ });
        var ws = wb.AddNewPart<WorksheetPart>();
        ws.Worksheet = new Worksheet(data);
        // The only sheet gets id 1 and points at the worksheet part through its relationship id.
        wb.Workbook = new Workbook(new Sheets(new Sheet { Name = sheet, SheetId = 1, Id = wb.GetIdOfPart(ws) }));
        return path;
    }

    [Fact]
    public void ReadsSheet1WithPropertyTypes()
    {
        var path = Book("Sheet1",
            ["ID", " born_on ", "Name", "Note"],
            [42, 45000.75, "Ann", Inline("x")],
            [7, 40000, Inline("Bob"), true]);

        var dt = ExcelImportHelper.GetExcelData<Item>(path);

        // The header " born_on " comes back trimmed, and "ID" keeps its casing from the sheet.
        Assert.Equal(["ID", "born_on", "Name", "Note"], dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal([typeof(int), typeof(DateTime), typeof(string), typeof(string)], dt.Columns.Cast<DataColumn>().Select(c => c.DataType));
        var oa = new DateTime(1899, 12, 30);
        // Dates are read as OLE Automation serials counted from 1899-12-30, so 45000.75 is day
        // 45000 plus 0.75 of a day, which is 18 hours.
        Assert.Equal([42, oa.AddHours(45000 * 24 + 18), "Ann", "x"], dt.Rows[0].ItemArray);
        // Note has no matching property, so it is a string column and the boolean cell is read as
        // "True".
        Assert.Equal([7, oa.AddDays(40000), "Bob", "True"], dt.Rows[1].ItemArray);
        Assert.Equal(2, dt.Rows.Count);
    }

    [Fact]
    public void NumbersRepeatedHeadersAndDropsBlankRows()
    {
        var path = Book("Sheet1",
            ["Name", "Name", "Ok", "Name"],
            ["a", "b", false, "c"],
            ["", Inline(" "), ""],
            [],
            ["d", "e", new Cell { DataType = CellValues.Boolean, CellValue = new CellValue("1") }, "f"]);

        var dt = ExcelImportHelper.GetExcelData<Item>(path);

        // The second and third "Name" headers become Name0 and Name1.
        Assert.Equal(["Name", "Name0", "Ok", "Name1"], dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(typeof(bool), dt.Columns["Ok"]!.DataType);
        // The row of empty and whitespace-only cells and the empty row are dropped, and a boolean
        // cell holding "1" is read as true.
        Assert.Equal([["a", "b", false, "c"], ["d", "e", true, "f"]], dt.Rows.Cast<DataRow>().Select(r => r.ItemArray));
    }

    [Fact]
    public void WorkbookWithoutSheet1GivesNull()
    {
        // The workbook's only sheet is named "Data", so nothing is read.
        Assert.Null(ExcelImportHelper.GetExcelData<Item>(Book("Data", ["Id"], [1])));
    }

    [Fact]
    public void PairsCellsWithHeadersByReferenceAndLeavesBlanksEmpty()
    {
        var path = Book("Sheet1",
            [("B1", "Id"), ("C1", "Name"), ("D1", "Price"), ("E1", "Note")],
            [("B2", 2), ("D2", 3.75), ("E2", "second")],
            [("B3", 3), ("C3", "Cherry"), ("D3", new Cell()), ("E3", "third")],
            [("B4", ""), ("C4", "no code"), ("D4", 5)]);

        var dt = ExcelImportHelper.GetExcelData<Item>(path);

        // The header starts at column B. A missing C2, an empty cell at D3, an empty string in the
        // int column at B4 and a missing E4 all become DBNull, and Price values come back as
        // decimal.
        Assert.Equal([[2, DBNull.Value, 3.75m, "second"], [3, "Cherry", DBNull.Value, "third"], [DBNull.Value, "no code", 5m, DBNull.Value]],
            dt.Rows.Cast<DataRow>().Select(r => r.ItemArray));
    }

    [Fact]
    public void ReadsNullableAndUnnamedJsonPropertiesFromInlineStrings()
    {
        var path = Book("Sheet1", [Inline("Id"), Inline("Born")], [1, 40000]);

        var dt = ExcelImportHelper.GetExcelData<Loose>(path);

        // The int? and DateTime? properties give int and DateTime columns.
        Assert.Equal([typeof(int), typeof(DateTime)], dt.Columns.Cast<DataColumn>().Select(c => c.DataType));
        Assert.Equal([1, new DateTime(1899, 12, 30).AddDays(40000)], dt.Rows[0].ItemArray);
    }
}
