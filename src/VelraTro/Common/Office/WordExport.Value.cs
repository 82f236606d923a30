using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace VelraTro.Common.Office
{
    public abstract partial class WordExport<TModel>
    {
        /// <summary>
        /// The text for ${Key} or ${Key,format}: the value formatted with the format where one is
        /// given and the value is IFormattable, else the value's text.
        /// </summary>
        private string GetPrivateValue(MainDocumentPart documentPart, Paragraph paragraph, string oldValue, object value, string format)
        {
            if (!string.IsNullOrEmpty(format) && value is IFormattable formattable)
            {
                return formattable.ToString(format, null);
            }

            return value?.ToString() ?? string.Empty;
        }
    }
}
