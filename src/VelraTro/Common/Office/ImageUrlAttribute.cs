namespace VelraTro.Common.Office;

/// <summary>
/// Marks a model property whose value is a picture URL, a JSON array of URLs or a list of URLs;
/// WordExport puts the pictures in place of its placeholder.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class ImageUrlAttribute : Attribute
{
}
