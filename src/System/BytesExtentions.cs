/*
 * Compresses and decompresses byte arrays as GZip or Deflate, returning either a new byte array or
 * a MemoryStream. The compress methods write through a GZipStream or DeflateStream into a
 * MemoryStream. The stream-returning compress methods wrap the output of the byte-array methods.
 * The decompress methods wrap the input in a MemoryStream and hand it to the Stream overloads of
 * DecompressToBytes and DecompressToStream, disposing that wrapper once the call completes. For
 * every method a null input gives null, and a method value other than exactly GZip or Deflate
 * passes the bytes through unchanged.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace System
{
    /// <summary>
    /// 字节数组扩展方法
    /// </summary>
    public static class BytesExtentions
    {
        #region CompressToBytes

        /// <summary>
        /// 压缩字节数组
        /// </summary>
        /// <param name="bytes">字节数组</param>
        /// <param name="methods">压缩方式：GZip | Deflate | None</param>
        /// <returns>压缩后的字节数组</returns>
        public static byte[] CompressToBytes(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None)
        {
            // Stays null unless a compression case runs, so the final `?? bytes` can tell "no
            // compression chosen" apart from a real result.
            byte[] zipBytes = default;
            if (bytes is null) return zipBytes;

            // DecompressionMethods is a flags enum, so a combined value such as GZip | Deflate
            // matches neither case and falls through like None.
            switch (methods)
            {
                case DecompressionMethods.GZip:
                    using (var ms = new MemoryStream())
                    {
                        using (var gzip = new GZipStream(ms, CompressionMode.Compress))
                        {
                            // The GZipStream must be disposed before ms.ToArray is read, because
                            // disposal writes the final compressed block and the GZip trailer.
                            // Reading earlier would give truncated output.
                            gzip.Write(bytes, 0, bytes.Length);
                        }
                        // ToArray copies the written bytes and still works here, because the
                        // MemoryStream is not disposed until the next closing brace.
                        zipBytes = ms.ToArray();
                    }
                    break;

                case DecompressionMethods.Deflate:
                    using (var ms = new MemoryStream())
                    {
                        using (var deflate = new DeflateStream(ms, CompressionMode.Compress))
                        {
                            // The same order applies as in the GZip case: the DeflateStream is
                            // closed first so its last block reaches ms before ToArray.
                            deflate.Write(bytes, 0, bytes.Length);
                        }
                        zipBytes = ms.ToArray();
                    }
                    break;
            }

            // For None or any unmatched value this returns the caller's own array, not a copy, so
            // changes to the result also change the input.
            return zipBytes ?? bytes;
        }

        /// <summary>
        /// 异步压缩字节数组
        /// </summary>
        /// <param name="bytes">字节数组</param>
        /// <param name="methods">压缩方式：GZip | Deflate | None</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步任务，返回压缩后的字节数组</returns>
        public static async Task<byte[]> CompressToBytesAsync(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
        {
            byte[] zipBytes = default;
            // A null input returns null before the token is checked, so a cancelled token does not
            // throw in that case.
            if (bytes is null) return zipBytes;

            switch (methods)
            {
                case DecompressionMethods.GZip:
                    using (var gzipMemoryStream = new MemoryStream())
                    {
                        using (var gzipStream = new GZipStream(gzipMemoryStream, CompressionMode.Compress))
                        {
                            // Cancellation can interrupt only this write. A token cancelled after
                            // it completes has no effect on the flush done when the stream is
                            // disposed.
                            await gzipStream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
                        }
                        zipBytes = gzipMemoryStream.ToArray();
                    }
                    break;

                case DecompressionMethods.Deflate:
                    using (var gzipMemoryStream = new MemoryStream())
                    {
                        using (var deflateStream = new DeflateStream(gzipMemoryStream, CompressionMode.Compress))
                        {
                            await deflateStream.WriteAsync(bytes, 0, bytes.Length, cancellationToken).ConfigureAwait(false);
                        }
                        // The variable name says gzip, but in this branch it holds Deflate output.
                        zipBytes = gzipMemoryStream.ToArray();
                    }
                    break;
            }

            // As in CompressToBytes, this falls back to the input array itself when no compression
            // case ran.
            return zipBytes ?? bytes;
        }

        #endregion CompressToBytes

        #region CompressToStream

        /// <summary>
        /// 压缩字节数组为流
        /// </summary>
        /// <param name="bytes">字节数组</param>
        /// <param name="methods">压缩方式：GZip | Deflate | None</param>
        /// <returns>返回压缩后的流，调用方负责释放流</returns>
        public static System.IO.Stream CompressToStream(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None)
        {
            if (bytes is null) return default;

            // The MemoryStream is built over the result array. With None that is the caller's own
            // array, so the stream reads from it directly, and the caller must dispose the stream.
            return new System.IO.MemoryStream(bytes.CompressToBytes(methods));
        }

        /// <summary>
        /// 异步压缩字节数组为流
        /// </summary>
        /// <param name="bytes">字节数组</param>
        /// <param name="methods">压缩方式：GZip | Deflate | None</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>异步任务，返回压缩后的流，调用方负责释放流</returns>
        public static async Task<System.IO.Stream> CompressToStreamAsync(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
        {
            if (bytes is null) return default;

            // The array is awaited before the MemoryStream is constructed, so cancellation
            // surfaces as a faulted task and no stream is created.
            return new System.IO.MemoryStream(await bytes.CompressToBytesAsync(methods, cancellationToken).ConfigureAwait(false));
        }

        #endregion CompressToStream

        #region DecompressToBytes

        /// <summary>
        /// 解压缩字节数组
        /// </summary>
        /// <param name="bytes">原始压缩字节数组</param>
        /// <param name="methods">解压方式 GZip | Deflate | None</param>
        /// <returns>解压后数组字节</returns>
        public static byte[] DecompressToBytes(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None)
        {
            byte[] unzipBytes = default;
            if (bytes is null) return unzipBytes;

            // This wrapper stream lives only for the call and is disposed once the Stream overload
            // returns its byte array.
            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes))
            {
                // The result comes from the Stream extension DecompressToBytes, which is given the
                // same methods value.
                unzipBytes = stream.DecompressToBytes(methods);
            }

            return unzipBytes;
        }

        /// <summary>
        /// 解压缩字节数组
        /// </summary>
        /// <param name="bytes">原始压缩字节数组</param>
        /// <param name="methods">解压方式 GZip | Deflate | None</param>
        /// <returns>解压后数组字节</returns>
        public static async Task<byte[]> DecompressToBytesAsync(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None)
        {
            byte[] unzipBytes = default;
            if (bytes is null) return unzipBytes;

            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes))
            {
                // This overload takes no token. It calls the Stream overload that takes only a
                // methods value.
                unzipBytes = await stream.DecompressToBytesAsync(methods).ConfigureAwait(false);
            }

            return unzipBytes;
        }

        /// <summary>
        /// 解压缩字节数组
        /// </summary>
        /// <param name="bytes">原始压缩字节数组</param>
        /// <param name="methods">解压方式 GZip | Deflate | None</param>
        /// <param name="cancellationToken">废除令牌</param>
        /// <returns>解压后数组字节</returns>
        public static async Task<byte[]> DecompressToBytesAsync(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
        {
            byte[] unzipBytes = default;
            if (bytes is null) return unzipBytes;

            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes))
            {
                // The token is forwarded unchanged, so cancellation behaviour is whatever the
                // Stream overload provides.
                unzipBytes = await stream.DecompressToBytesAsync(methods, cancellationToken).ConfigureAwait(false);
            }

            return unzipBytes;
        }

        #endregion DecompressToBytes

        #region DecompressToStream

        /// <summary>
        /// 解压缩字节数组为流
        /// </summary>
        /// <param name="bytes">原始压缩字节数组</param>
        /// <param name="methods">解压方式 GZip | Deflate | None</param>
        /// <returns>解压后流</returns>
        public static System.IO.Stream DecompressToStream(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None)
        {
            System.IO.Stream unzipStream = default;
            if (bytes is null) return unzipStream;

            using (System.IO.MemoryStream stream = new System.IO.MemoryStream(bytes))
            {
                // The stream returned here is kept after the input wrapper stream is disposed at
                // the closing brace.
                unzipStream = stream.DecompressToStream(methods);
            }

            return unzipStream;
        }

        /// <summary>
        /// 解压缩字节数组为流
        /// </summary>
        /// <param name="bytes">原始压缩字节数组</param>
        /// <param name="methods">解压方式 GZip | Deflate | None</param>
        /// <returns>解压后的流</returns>
        public static async Task<System.IO.Stream> DecompressToStreamAsync(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None)
        {
            System.IO.Stream unzipStream = default;
            if (bytes is null) return unzipStream;

            using (System.IO.MemoryStream compressStream = new System.IO.MemoryStream(bytes))
            {
                // This passes an explicit default token, so the call goes to the Stream overload
                // that takes one.
                unzipStream = await compressStream.DecompressToStreamAsync(methods, default(CancellationToken)).ConfigureAwait(false);
            }

            return unzipStream;
        }

        /// <summary>
        /// 解压缩字节数组为流
        /// </summary>
        /// <param name="bytes">原始压缩字节数组</param>
        /// <param name="methods">解压方式 GZip | Deflate | None</param>
        /// <param name="cancellationToken">废除令牌</param>
        /// <returns>解压后的流</returns>
        public static async Task<System.IO.Stream> DecompressToStreamAsync(this byte[] bytes, DecompressionMethods methods = DecompressionMethods.None, CancellationToken cancellationToken = default)
        {
            System.IO.Stream unzipStream = default;
            if (bytes is null) return unzipStream;

            using (System.IO.MemoryStream compressStream = new System.IO.MemoryStream(bytes))
            {
                // As in the synchronous version, compressStream is disposed after the returned
                // stream has been obtained.
                unzipStream = await compressStream.DecompressToStreamAsync(methods, cancellationToken).ConfigureAwait(false);
            }

            return unzipStream;
        }

        #endregion DecompressToStream
    }
}
