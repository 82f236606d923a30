/*
 * Round-trips a Doc record through JSON and XML text, through JSON files with optional
 * compression, and through compressed byte arrays and saved files, and hashes bytes and streams
 * with MD5. Text JSON uses camelCase names, while the byte form keeps the property names as
 * declared. Reading a missing file gives null, and each test instance uses its own temporary
 * folder that Dispose removes.
 */
using System.Net;
using System.Text;
using VelraTro.Json;

namespace VelraTro.Common.Tests;

public class SerializationTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a unique folder name, so parallel tests never share files.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    /// <summary>
    /// A record, so Assert.Equal compares instances by value.
    /// </summary>
    public record Doc { public string Name { get; set; } public int Count { get; set; } }
    static readonly Doc D = new() { Name = "a", Count = 3 };
    const string Json = "{\"name\":\"a\",\"count\":3}";
    const DecompressionMethods GZip = DecompressionMethods.GZip, Deflate = DecompressionMethods.Deflate;

    [Fact]
    public void JsonText() => Assert.Equal(D, D.ToString(SerializerFormat.Json).ToObject<Doc>(DeserializerFormat.Json));

    [Theory]
    [InlineData(SerializerFormat.Json, DeserializerFormat.Json)]
    [InlineData(SerializerFormat.Xml, DeserializerFormat.Xml)]
    public async Task TextFormats(SerializerFormat f, DeserializerFormat d)
    {
        Assert.Equal(D, D.ToString(f).ToObject<Doc>(d));
        Assert.Equal(D, await (await D.ToStringAsync(f)).ToObjectAsync<Doc>(d));
    }

    [Fact]
    public async Task WebApiOptions()
    {
        // Text and async JSON both use camelCase names.
        Assert.Equal(Json, D.ToString(SerializerFormat.Json));
        Assert.Equal(Json, await D.SerializeJsonAsync());
        Assert.Contains("<Count>3</Count>", D.ToString(SerializerFormat.Xml));
        // Property names match regardless of case, and the quoted number "3" is read as 3.
        Assert.Equal(D, "{\"NAME\":\"a\",\"count\":\"3\"}".ToObject<Doc>(DeserializerFormat.Json));
    }

    [Fact]
    public async Task JsonFiles()
    {
        // Folder "a" does not exist yet, so writing the file has to create it.
        var f = Path.Combine(dir, "a", "x.gz");
        await D.ToJsonAsync(f, GZip);
        Assert.Equal(Json, Encoding.UTF8.GetString(CompressionTests.Unzip(File.ReadAllBytes(f), GZip)));
        Assert.Equal(D, f.JsonToObject<Doc>(GZip));
        D.ToJson(f, GZip);
        Assert.Equal(D, await f.JsonToObjectAsync<Doc>(GZip));
        // Without a compression method the same path gets plain JSON text.
        D.ToJson(f);
        Assert.Equal(Json, File.ReadAllText(f));
        Assert.Null(Path.Combine(dir, "none").JsonToObject<Doc>());
        Assert.Null(await Path.Combine(dir, "none").JsonToObjectAsync<Doc>());
    }

    [Fact]
    public async Task BytesAndSave()
    {
        var b = D.ToBytes(Deflate);
        // Unlike ToString, the byte form keeps the declared PascalCase names.
        Assert.Equal("{\"Name\":\"a\",\"Count\":3}", Encoding.UTF8.GetString(CompressionTests.Unzip(b, Deflate)));
        Assert.Equal(D, b.ToObject<Doc>(Deflate));
        Assert.Equal(D, await (await D.ToBytesAsync(Deflate)).ToObjectAsync<Doc>(Deflate));
        // A null object gives null bytes.
        Assert.Null(((Doc)null).ToBytes());
        var fi = new FileInfo(Path.Combine(dir, "b", "d.bin"));
        D.Save(fi, Deflate);
        Assert.True(fi.Exists);
        Assert.Equal(D, fi.FileToObject<Doc>(Deflate));
        await D.SaveAsync(fi.FullName, GZip);
        Assert.Equal(D, await fi.FullName.FileToObjectAsync<Doc>(GZip));
        ((Doc)null).Save(fi);
        // Saving null just above removed the existing file, and reading a missing file gives null
        // in both the sync and async forms.
        Assert.False(fi.Exists);
        Assert.Null(fi.FileToObject<Doc>());
        Assert.Null(await fi.FileToObjectAsync<Doc>());
    }

    [Fact]
    public void Md5()
    {
        var abc = Encoding.UTF8.GetBytes("abc");
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", abc.GetFileMD5Hash(), ignoreCase: true);
        using var s = new MemoryStream(abc) { Position = 2 };
        // The stream starts at position 2, yet the hash matches the whole three bytes, so the
        // stream is hashed from its start.
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", s.GetFileMD5Hash(), ignoreCase: true);
    }
}
