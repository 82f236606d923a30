using VelraTro.Common;

namespace VelraTro.Localization;

public static class L
{
    /// <summary>
    /// The text of the key from the settings, or the default text, formatted with the arguments.
    /// </summary>
    public static string Get(string key, string defaultText, params object[] args)
    {
        return string.Format(ConfigHelper.GetConfigString(key, defaultText), args);
    }
}
