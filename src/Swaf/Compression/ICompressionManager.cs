/*
 * Compresses a stream, a file or a directory into string results, and turns such strings back into
 * a stream or into files in a directory. The directory form returns a string array and may take a
 * filter string. The Decompress overloads grow from a bare target directory to one with a file
 * name, a prefix and extension, or a prefix, extension and count. The array forms take several
 * compressed strings into one directory.
 */
using System.IO;

namespace Swaf.Compression
{
    /// <summary>COnvenience wrapper around dotnet provided stream methods.</summary>
    public interface ICompressionManager
    {
        string Compress( Stream inputStream );
        string Compress( FileInfo fileInfo);
        string[] Compress( DirectoryInfo dirInfo);
        string[] Compress( DirectoryInfo dirInfo, string filter);

        void Decompress( string compressedStream, Stream decompressStream );
        void Decompress( string compressedFile, DirectoryInfo dirInfo);
        void Decompress( string compressedFile, DirectoryInfo dirInfo, string fileName);
        void Decompress( string compressedFile, DirectoryInfo dirInfo, string fileNamePrefix, string extension );
        void Decompress( string compressedFile, DirectoryInfo dirInfo, string fileNamePrefix, string extension, int count);

        void Decompress( string[] compressedFiles, DirectoryInfo dirInfo );
        void Decompress( string[] compressedFiles, DirectoryInfo dirInfo, string fileNamePrefix, string extension );
    }
}
