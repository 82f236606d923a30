/*
 * Turns a stream into bytes for the byte-array compression extensions, or decompresses it with
 * GZip or Deflate into a byte array or a fresh MemoryStream. Every path calls Rewind first, which
 * moves only a seekable stream to position 0, so an unseekable one is read from wherever it
 * stands. The decompressing readers are opened with leaveOpen, so the caller's stream is still
 * open afterwards; any method but GZip or Deflate copies the bytes unchanged.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace System;

/// <summary>
/// Stream forms of BytesExtentions. Each reads the whole stream from its beginning; None passes the
/// bytes through.
/// </summary>
public static class StreamExtentions
{
    public static byte[] CompressToBytes(this Stream stream, DecompressionMethods methods = DecompressionMethods.None)
    {
        return ReadAllBytes(stream).CompressToBytes(methods);
    }

    public static Task<byte[]> CompressToBytesAsync(this Stream stream, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
    {
        // The stream is read synchronously; only the compression step sees the token.
        return ReadAllBytes(stream).CompressToBytesAsync(methods, cancellationToken);
    }

    public static byte[] DecompressToBytes(this Stream stream, DecompressionMethods methods = DecompressionMethods.None)
    {
        using var result = new MemoryStream();
        // A null decompressor is allowed in using, and disposing a real one leaves stream open.
        using (var decompressor = Decompressor(stream, methods))
        {
            (decompressor ?? stream).CopyTo(result);
        }
        // ToArray copies the buffer, so the bytes stay valid once result is disposed.
        return result.ToArray();
    }

    public static async Task<byte[]> DecompressToBytesAsync(this Stream stream, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
    {
        using var result = new MemoryStream();
        using (var decompressor = Decompressor(stream, methods))
        {
            await (decompressor ?? stream).CopyToAsync(result, cancellationToken).ConfigureAwait(false);
        }
        return result.ToArray();
    }

    /// <summary>
    /// A new stream at position 0 that outlives its source
    /// </summary>
    public static Stream DecompressToStream(this Stream stream, DecompressionMethods methods = DecompressionMethods.None)
    {
        return new MemoryStream(stream.DecompressToBytes(methods));
    }

    public static async Task<Stream> DecompressToStreamAsync(this Stream stream, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
    {
        return new MemoryStream(await stream.DecompressToBytesAsync(methods, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>
    /// The lower-case hex MD5 of the stream's bytes
    /// </summary>
    public static string GetFileMD5Hash(this Stream stream)
    {
        Rewind(stream);
        // HashData reads from the current position to the end, hence the rewind just before.
        return Convert.ToHexStringLower(Security.Cryptography.MD5.HashData(stream));
    }

    private static byte[] ReadAllBytes(Stream stream)
    {
        Rewind(stream);
        using var result = new MemoryStream();
        stream.CopyTo(result);
        return result.ToArray();
    }

    /// <summary>
    /// Null for None and other values, which leave the stream as it is.
    /// </summary>
    private static Stream Decompressor(Stream stream, DecompressionMethods methods)
    {
        Rewind(stream);
        return methods switch
        {
            DecompressionMethods.GZip => new GZipStream(stream, CompressionMode.Decompress, true),
            DecompressionMethods.Deflate => new DeflateStream(stream, CompressionMode.Decompress, true),
            _ => null
        };
    }

    private static void Rewind(Stream stream)
    {
        // Setting Position on an unseekable stream throws NotSupportedException, so such streams
        // are left where they are.
        if (stream.CanSeek)
        {
            stream.Position = 0;
        }
    }
}
