/*
 * Static helpers that wrap a stream in a GZip or Deflate stream, choosing compress or decompress
 * mode from a flag and optionally leaving the wrapped stream open when the wrapper is disposed.
 */
using System.IO.Compression;
using System.IO;

namespace Swaf.Compression {
    public class CompressionClassFactory {
        public static Stream GetGZipStream(Stream stream, bool forCompression, bool keepInnerStreamOpen) {
            return new GZipStream(stream, forCompression ? CompressionMode.Compress : CompressionMode.Decompress, keepInnerStreamOpen);
        }

        public static Stream GetDeflateStream(Stream stream, bool forCompression, bool keepInnerStreamOpen) {
            return new DeflateStream(stream, forCompression ? CompressionMode.Compress : CompressionMode.Decompress, keepInnerStreamOpen);
        }
    }
}
