/*
 * Declares compression of a stream, a file or a directory, optionally filtered; streams and files
 * yield a string, directories a string array. Decompression goes to a stream or into a directory,
 * and the array overloads take several compressed inputs.
 */
using System.IO;

namespace Swaf.Compression
{
	/// <summary>
	/// Summary description for ICompressionManager.
	/// </summary>
	public interface ICompressionManager
	{
		string		Compress( Stream inputStream );
		string		Compress( FileInfo fileInfo );
		string[]	Compress( DirectoryInfo dirInfo );
		string[]	Compress( DirectoryInfo dirInfo, string filter );

		void		Decompress(	string compressedStream, Stream decompressStream );
		void		Decompress(	string compressedFile, DirectoryInfo dirInfo );
		void		Decompress(	string compressedFile, 
								DirectoryInfo dirInfo, 
								string fileName );
		void		Decompress(	string compressedFile, 
								DirectoryInfo dirInfo, 
								string fileNamePrefix, 
								string extension );
		/// <summary>
		/// The widest single-input overload adds an int count to the prefix-and-extension form.
		/// </summary>
		void		Decompress(	string compressedFile, 
								DirectoryInfo dirInfo, 
								string fileNamePrefix, 
								string extension, 
								int count );
		void		Decompress(	string[]	compressedFiles, 
								DirectoryInfo dirInfo );
		void		Decompress(	string[]	compressedFiles, 
								DirectoryInfo dirInfo, 
								string fileNamePrefix, 
								string extension );
	}
}
