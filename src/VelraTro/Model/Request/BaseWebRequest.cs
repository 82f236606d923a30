namespace VelraTro.Model.Request;

public class BaseWebRequest
{
    /// <summary>
    /// Absolute address of the web service
    /// </summary>
    public string URL { get; set; }
}
