using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.StaticFiles;
using VelraTro.Json;

namespace System;

public static class StringExtentions
{
    private static readonly FileExtensionContentTypeProvider _contentTypeProvider = new FileExtensionContentTypeProvider();

    /// <summary>
    /// Json through System.Text.Json with Constant.WebApiSerializerOptions, Xml through XmlHelper.
    /// </summary>
    public static T ToObject<T>(this string str, DeserializerFormat format)
    {
        return format == DeserializerFormat.Xml ? XmlHelper.DeserializeByXml<T>(str) : JsonSerializer.Deserialize<T>(str, Constant.WebApiSerializerOptions);
    }

    public static async Task<T> ToObjectAsync<T>(this string str, DeserializerFormat format, CancellationToken cancellationToken = default)
    {
        if (format == DeserializerFormat.Xml)
        {
            return XmlHelper.DeserializeByXml<T>(str);
        }

        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(str));
        return await JsonSerializer.DeserializeAsync<T>(stream, Constant.WebApiSerializerOptions, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The lower-case hex MD5 of the UTF-8 text
    /// </summary>
    public static string MD5(this string str)
    {
        return Convert.ToHexStringLower(Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(str)));
    }

    /// <summary>
    /// The MIME type for the file extension of a path or URL; application/octet-stream when unknown.
    /// </summary>
    public static string ContentType(this string path)
    {
        return _contentTypeProvider.TryGetContentType(path, out var contentType) ? contentType : "application/octet-stream";
    }

    /// <summary>
    /// The file extension (".png") for a MIME type; "" when unknown.
    /// </summary>
    public static string ExtensionByMineType(this string mimeType)
    {
        return _contentTypeProvider.Mappings.FirstOrDefault(m => string.Equals(m.Value, mimeType, StringComparison.OrdinalIgnoreCase)).Key ?? string.Empty;
    }

    /// <summary>
    /// An absolute URL or the path of a local file gives its absolute URI. A relative URL is joined
    /// to baseUrl, or where that is null to the current request's scheme, host and path base; with
    /// neither it comes back unchanged.
    /// </summary>
    public static string AbsoluteUri(this string url, string baseUrl)
    {
        if (File.Exists(url))
        {
            return new Uri(Path.GetFullPath(url)).AbsoluteUri;
        }

        // A rooted path is an absolute file URI on Unix; here it is taken as a site path.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && !uri.IsFile)
        {
            return uri.AbsoluteUri;
        }

        var request = Web.HttpContext.Current?.Request;
        baseUrl ??= request == null ? null : $"{request.Scheme}://{request.Host}{request.PathBase}/";

        return baseUrl == null ? url : new Uri(new Uri(baseUrl), url).AbsoluteUri;
    }
}
