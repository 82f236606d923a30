/*
 * Holds a zero-based cell and row pair and formats it as a spreadsheet reference such as "AB1".
 */
namespace VelraTro.Common.Office;

public class Point
{
    private static readonly Point _empty = new Point(0, 0);

    public Point(int cellIndex, int rowIndex)
    {
        CellIndex = cellIndex;
        RowIndex = rowIndex;
    }

    /// <summary>
    /// From 0,1,...,N
    /// </summary>
    public int CellIndex { get; set; }

    /// <summary>
    /// From 0,1,...,N
    /// </summary>
    public int RowIndex { get; set; }

    /// <summary>
    /// rowIndex:0 cellIndex:0
    /// </summary>
    public static Point Empty
    {
        get { return _empty; }
    }

    public override string ToString()
    {
        // The row number is shifted to one-based; for example, CellIndex 27 with RowIndex 0 gives
        // "AB1".
        return string.Format("{0}{1}", GetColumnChar(CellIndex), (RowIndex + 1).ToString());
    }

    /// <summary>
    /// Column letters are built by recursion on col / 26 minus one: 25 gives "Z", 26 gives "AA", 27
    /// gives "AB".
    /// </summary>
    private string GetColumnChar(int col)
    {
        var h = col / 26;
        var l = col % 26;
        if (h > 0)
        {
            return GetColumnChar(h - 1) + (char)(l + 65);
        }
        else
        {
            return ((char)(l + 65)).ToString();
        }
    }
}
