/*
 * Round-trips a repeated text through the byte-array and stream compression extensions, checking
 * compressed output with Unzip, a decompressor built directly on GZipStream and DeflateStream. It
 * also pins what happens with no method and with null input.
 */
using System.IO.Compression;
using System.Net;
using System.Text;

namespace VelraTro.Common.Tests;

public class CompressionTests
{
    /// <summary>
    /// "velratro " is 9 bytes, so 40 repeats give 360 highly repetitive bytes that either algorithm
    /// must shrink.
    /// </summary>
    static readonly byte[] Data = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("velratro ", 40)));

    internal static byte[] Unzip(byte[] z, DecompressionMethods m)
    {
        using var o = new MemoryStream();
        // Any method other than GZip is read as Deflate here.
        using (Stream s = m == DecompressionMethods.GZip ? new GZipStream(new MemoryStream(z), CompressionMode.Decompress) : new DeflateStream(new MemoryStream(z), CompressionMode.Decompress))
            s.CopyTo(o);
        return o.ToArray();
    }

    [Fact]
    public void GZipRoundTrip() => Assert.Equal(Data, Data.CompressToBytes(DecompressionMethods.GZip).DecompressToBytes(DecompressionMethods.GZip));

    [Theory]
    [InlineData(DecompressionMethods.GZip)]
    [InlineData(DecompressionMethods.Deflate)]
    public async Task EveryForm(DecompressionMethods m)
    {
        var z = Data.CompressToBytes(m);
        Assert.True(z.Length < Data.Length);
        Assert.Equal(Data, Unzip(z, m));
        Assert.Equal(Data, Unzip(await Data.CompressToBytesAsync(m), m));
        // The cast requires CompressToStream to return a MemoryStream.
        using (var s = Data.CompressToStream(m)) Assert.Equal(Data, Unzip(((MemoryStream)s).ToArray(), m));
        using (var s = await Data.CompressToStreamAsync(m)) Assert.Equal(Data, Unzip(((MemoryStream)s).ToArray(), m));
        Assert.Equal(Data, await z.DecompressToBytesAsync(m));
        Assert.Equal(Data, await z.DecompressToBytesAsync(m, CancellationToken.None));
        foreach (var s in new[] { z.DecompressToStream(m), await z.DecompressToStreamAsync(m), await z.DecompressToStreamAsync(m, CancellationToken.None) })
        {
            using var o = new MemoryStream();
            s.CopyTo(o);
            Assert.Equal(Data, o.ToArray());
        }
    }

    [Fact]
    public async Task NoneAndNull()
    {
        // Same, not just Equal: with no method the very input array comes back, uncopied.
        Assert.Same(Data, Data.CompressToBytes());
        Assert.Same(Data, await Data.CompressToBytesAsync());
        Assert.Equal(Data, Data.DecompressToBytes());
        byte[] n = null;
        // Null input gives null instead of throwing, compressed or decompressed, as bytes or as a
        // stream.
        Assert.Null(n.CompressToBytes(DecompressionMethods.GZip));
        Assert.Null(await n.CompressToBytesAsync(DecompressionMethods.GZip));
        Assert.Null(n.CompressToStream());
        Assert.Null(n.DecompressToBytes(DecompressionMethods.GZip));
        Assert.Null(n.DecompressToStream(DecompressionMethods.GZip));
        Assert.Null(await n.DecompressToBytesAsync(DecompressionMethods.GZip));
    }
}
