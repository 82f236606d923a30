using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace System;

public static class UriExtentions
{
    /// <summary>
    /// Sends the XML as the body (text/xml, UTF-8). A certificate is the path of a PKCS#12 file,
    /// loaded with the password and offered as the client certificate. Returns the reply's body
    /// text, whatever its status.
    /// </summary>
    public static string GetRequestTextByXml(this Uri uri, HttpMethod method, string xml, string certificate, string password, IDictionary<string, string>? headers = null)
    {
        var handler = new HttpClientHandler();
        using var clientCertificate = string.IsNullOrWhiteSpace(certificate) ? null : X509CertificateLoader.LoadPkcs12FromFile(certificate, password);
        if (clientCertificate != null)
        {
            handler.ClientCertificateOptions = ClientCertificateOption.Manual;
            handler.ClientCertificates.Add(clientCertificate);
        }

        using var request = new HttpRequestMessage(method, uri) { Content = new StringContent(xml, Encoding.UTF8, "text/xml") };
        return Send(handler, request, headers);
    }

    /// <summary>
    /// Posts multipart/form-data holding the stream as a file part named typeName. Returns the
    /// reply's body text, whatever its status.
    /// </summary>
    public static string UploadByFormData(this Uri uri, string typeName, Stream stream, string fileName, IDictionary<string, string>? headers = null)
    {
        // Not disposed here: the stream stays the caller's.
        var request = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new MultipartFormDataContent { { new StreamContent(stream), typeName, fileName } } };
        return Send(new HttpClientHandler(), request, headers);
    }

    private static string Send(HttpMessageHandler handler, HttpRequestMessage request, IDictionary<string, string>? headers)
    {
        if (headers != null)
        {
            foreach (var header in headers)
            {
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
        }

        using var client = new HttpClient(handler);
        using var response = client.Send(request);
        using var reader = new StreamReader(response.Content.ReadAsStream());
        return reader.ReadToEnd();
    }
}
