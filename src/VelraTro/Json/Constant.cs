using System.Text.Json;

namespace VelraTro.Json;

public static class Constant
{
    /// <summary>
    /// Options of a web API: camel-case names, case-insensitive reading, numbers read from text.
    /// </summary>
    public static JsonSerializerOptions WebApiSerializerOptions { get; } = new JsonSerializerOptions(JsonSerializerDefaults.Web);
}
