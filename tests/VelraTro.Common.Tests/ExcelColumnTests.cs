/*
 * Checks that column indexes and letter names convert both ways, zero-based and one-based, and
 * that Point prints as an A1-style cell reference.
 */
using VelraTro.Common.Office;

namespace VelraTro.Common.Tests;

public class ExcelColumnTests
{
    [Theory]
    [InlineData(0, "A")]
    [InlineData(25, "Z")]
    [InlineData(26, "AA")]
    [InlineData(27, "AB")]
    [InlineData(701, "ZZ")]
    [InlineData(702, "AAA")]
    public void BothWays(int i, string name)
    {
        Assert.Equal(name, ExcelColumnHelper.GetColumnNameFromZeroBased(i));
        Assert.Equal(name, ExcelColumnHelper.GetColumnNameFromOneBased(i + 1));
        Assert.Equal(i, ExcelColumnHelper.GetZeroBasedIndexFromName(name));
        Assert.Equal(i + 1, ExcelColumnHelper.GetOneBasedIndexFromName(name));
        // Point(i, 9) means column i and row index 9, printed as row 10, so both coordinates count
        // from zero.
        Assert.Equal(name + "10", new Point(i, 9).ToString());
    }

    [Fact]
    public void InvalidInput()
    {
        // -1 zero-based and 0 one-based both fall before column A; each must give an empty name
        // for the concatenation to be empty.
        Assert.Equal("", ExcelColumnHelper.GetColumnNameFromZeroBased(-1) + ExcelColumnHelper.GetColumnNameFromOneBased(0));
        // Lower case, empty, null and a name with a row number all give -1.
        Assert.All(new[] { "a", "", null, "A1" }, s => Assert.Equal(-1, ExcelColumnHelper.GetZeroBasedIndexFromName(s)));
        Assert.Equal(-1, ExcelColumnHelper.GetOneBasedIndexFromName("a"));
        Assert.Equal("A1", Point.Empty.ToString());
    }
}
