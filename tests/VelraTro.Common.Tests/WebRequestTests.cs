/*
 * Starts a minimal web app on a loopback port, with middleware that counts every request, and
 * points a BaseWebRequest at it. ExecuteByXML posts XML and deserializes the XML reply, and can
 * load a client certificate from a PFX file with its password; a wrong password throws before any
 * request is sent. UploadByFormData sends a multipart file upload and deserializes a JSON reply,
 * and gives null when the server answers with an error status.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using VelraTro.Model.Request;

namespace VelraTro.Common.Tests;

public class WebRequestTests
{
    public class Reply { public string Method { get; set; } public string Type { get; set; } public string Name { get; set; } public int Total { get; set; } }
    public class Upload { public string Field { get; set; } public string File { get; set; } public long Length { get; set; } public string Text { get; set; } }

    /// <summary>
    /// Counts requests that reach the server; Interlocked is used because requests run on server
    /// threads.
    /// </summary>
    int requests;

    async Task<(WebApplication, BaseWebRequest)> Start(string path, RequestDelegate handler)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Use((c, next) => { Interlocked.Increment(ref requests); return next(c); });
        app.Run(handler);
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        // The request URL is the bound address plus the given path.
        return (app, new BaseWebRequest { URL = app.Urls.First() + path });
    }

    static async Task XmlReply(HttpContext c)
    {
        // The body is read as UTF-8, so "Zoë" comes back intact only if the client sends UTF-8.
        var order = XElement.Parse(await new StreamReader(c.Request.Body, Encoding.UTF8).ReadToEndAsync());
        // Explicit XElement conversions parse the numbers, so 7 and 3 give 21 and 2 and 5 give 10.
        var total = (int)order.Element("Price") * (int)order.Element("Qty");
        c.Response.ContentType = "text/xml; charset=utf-8";
        await c.Response.WriteAsync(new XElement("Reply", new XElement("Method", c.Request.Method),
            new XElement("Type", c.Request.ContentType), new XElement("Name", (string)order.Element("Name")),
            new XElement("Total", total)).ToString());
    }

    [Fact]
    public async Task ExecuteByXmlDeserializesTheReply()
    {
        var (app, request) = await Start("/orders", XmlReply);
        await using var _ = app;
        // The reply echoes the method and the content type the client sent, and the non-ASCII name
        // checks the encoding.
        var reply = request.ExecuteByXML<Reply>(HttpMethod.Put, "<Order><Name>Zoë</Name><Price>7</Price><Qty>3</Qty></Order>");
        Assert.Equal(("PUT", "text/xml; charset=utf-8", "Zoë", 21), (reply.Method, reply.Type, reply.Name, reply.Total));
    }

    [Fact]
    public async Task CertificateIsLoadedWithItsPassword()
    {
        var (app, request) = await Start("/orders", XmlReply);
        await using var _ = app;
        var file = Path.GetTempFileName();
        // A self-signed certificate valid from a day before to a day after now, exported as PFX
        // under the password "right".
        using (var key = RSA.Create(2048))
        {
            var req = new CertificateRequest("CN=client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllBytes(file, cert.Export(X509ContentType.Pfx, "right"));
        }
        const string xml = "<Order><Name>n</Name><Price>2</Price><Qty>5</Qty></Order>";
        try
        {
            Assert.Equal(10, request.ExecuteByXML<Reply>(HttpMethod.Post, xml, file, "right").Total);
            Assert.ThrowsAny<CryptographicException>(() => request.ExecuteByXML<Reply>(HttpMethod.Post, xml, file, "wrong"));
            // Only the first call reached the server, so the wrong password fails before anything
            // is sent.
            Assert.Equal(1, requests);
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task UploadByFormDataReadsJsonReplies()
    {
        var (app, request) = await Start("/upload", async c =>
        {
            // The handler expects exactly one uploaded file.
            var f = (await c.Request.ReadFormAsync()).Files.Single();
            var text = await new StreamReader(f.OpenReadStream()).ReadToEndAsync();
            var reply = new Upload { Field = f.Name, File = f.FileName, Length = f.Length, Text = text };
            // The "plain" query makes the handler answer 400 with plain text instead of JSON.
            if (c.Request.Query.ContainsKey("plain"))
            {
                c.Response.StatusCode = 400;
                await c.Response.WriteAsync($"got {f.Length} bytes");
            }
            else await c.Response.WriteAsync(JsonSerializer.Serialize(reply));
        });
        await using var _ = app;
        var bytes = Encoding.UTF8.GetBytes("line one\nline two");

        var upload = request.UploadByFormData<Upload>("invoice", new MemoryStream(bytes), "march.txt");
        // The field name and file name arrive as given, and the length is 17 bytes: two 8-byte
        // lines and the newline.
        Assert.Equal(("invoice", "march.txt", (long)bytes.Length, "line one\nline two"), (upload.Field, upload.File, upload.Length, upload.Text));

        request.URL += "?plain=1";
        // The 400 reply gives null rather than an exception.
        Assert.Null(request.UploadByFormData<Upload>("invoice", new MemoryStream(bytes), "march.txt"));
        // Both uploads reached the server.
        Assert.Equal(2, requests);
    }
}
