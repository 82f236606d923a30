using System.IO;
using System.Net.Http;
using System.Text.Json;
using VelraTro.Model.Request;

namespace System;

public static class BaseWebRequestExtentions
{
    /// <summary>
    ///  执行请求
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="request"></param>
    /// <param name="method"></param>
    /// <param name="xml"></param>
    /// <param name="certificate"></param>
    /// <param name="password"></param>
    /// <returns></returns>
    public static T? ExecuteByXML<T>(this BaseWebRequest request, HttpMethod method, string xml, string certificate = "", string password = "")
    {
        // Throws if URL is not an absolute URI; the empty certificate and password defaults mean
        // no client certificate is given.
        var content = new Uri(request.URL).GetRequestTextByXml(method, xml, certificate, password, null);

        return XmlHelper.DeserializeByXml<T>(content);
    }   

    /// <summary>
    /// 上传
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="request"></param>
    /// <param name="typeName"></param>
    /// <param name="stream"></param>
    /// <param name="fileName"></param>
    /// <returns></returns>
    public static T? UploadByFormData<T>(this BaseWebRequest request, string typeName, Stream stream, string fileName)
    {
        var result = default(T);

        var text = new Uri(request.URL).UploadByFormData(typeName, stream, fileName, null);

        // Only trimmed text that starts and ends with matching braces or brackets is parsed; blank
        // or other replies, such as plain text or HTML errors, return default for T instead of
        // throwing.
        if (!string.IsNullOrWhiteSpace(text))
        {
            text = text.Trim();
            if ((text.StartsWith("{") && text.EndsWith("}")) || (text.StartsWith("[") && text.EndsWith("]")))
            {
                // Text that looks like JSON but is malformed still throws from the deserializer.
                result = JsonSerializer.Deserialize<T>(text);
            }
        }

        return result;
    }
}
