using System.Data;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Newtonsoft.Json;
using VelraTro.Common.Office;

namespace VelraTro.Common.Tests;

public class ExcelImportTests
{
    public class Item
    {
        public int Id { get; set; }
        [JsonProperty("born_on")] public DateTime Born { get; set; }
        public string Name { get; set; }
        public bool Ok { get; set; }
    }

    static Cell Inline(string s) => new() { DataType = CellValues.InlineString, InlineString = new InlineString(new Text(s)) };

    // strings go to the shared string table; CellValue(bool) writes "true"/"false", as Excel reads them
    static string Book(string sheet, params object[][] rows)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "b.xlsx");
        using var d = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.Workbook);
        var wb = d.AddWorkbookPart();
        var sst = wb.AddNewPart<SharedStringTablePart>();
        sst.SharedStringTable = new SharedStringTable();
        var data = new SheetData();
        uint r = 1;
        foreach (var row in rows)
            data.Append(new Row(row.Select(v => v switch
            {
                Cell c => c,
                string s => new Cell { DataType = CellValues.SharedString, CellValue = new CellValue(sst.SharedStringTable.AppendChild(new SharedStringItem(new Text(s))).ElementsBefore().Count()) },
                bool b => new Cell { DataType = CellValues.Boolean, CellValue = new CellValue(b) },
                _ => new Cell { CellValue = new CellValue(Convert.ToDouble(v)) },
            })) { RowIndex = r++ });
        var ws = wb.AddNewPart<WorksheetPart>();
        ws.Worksheet = new Worksheet(data);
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

        Assert.Equal(["ID", "born_on", "Name", "Note"], dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal([typeof(int), typeof(DateTime), typeof(string), typeof(string)], dt.Columns.Cast<DataColumn>().Select(c => c.DataType));
        var oa = new DateTime(1899, 12, 30);
        Assert.Equal([42, oa.AddHours(45000 * 24 + 18), "Ann", "x"], dt.Rows[0].ItemArray);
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

        Assert.Equal(["Name", "Name0", "Ok", "Name1"], dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        Assert.Equal(typeof(bool), dt.Columns["Ok"]!.DataType);
        Assert.Equal([["a", "b", false, "c"], ["d", "e", true, "f"]], dt.Rows.Cast<DataRow>().Select(r => r.ItemArray));
    }

    [Fact]
    public void WorkbookWithoutSheet1GivesNull()
    {
        Assert.Null(ExcelImportHelper.GetExcelData<Item>(Book("Data", ["Id"], [1])));
    }
}
