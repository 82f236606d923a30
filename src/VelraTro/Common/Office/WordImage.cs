using System.Drawing;

namespace VelraTro.Common.Office;

/// <summary>
/// A picture read for a Word document
/// </summary>
public class WordImage
{
    public Stream Stream { get; set; }

    public string ContentType { get; set; }

    public string Extension { get; set; }

    /// <summary>
    /// Pixels
    /// </summary>
    public Size Size { get; set; }

    /// <summary>
    /// Dots per inch
    /// </summary>
    public SizeF Resolution { get; set; }
}
