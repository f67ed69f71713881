using System;
using System.IO;
using Swaf.Config;

namespace Swaf.Compression
{
    /// <summary>
    /// The manager to compress a zip files or zip data, or decompress zip data into a file or many files.
    /// </summary>
    public class CompressionManager : ICompressionManager, IConfigPartner, IConfigHandler
    {
        #region constants

        /// <summary>
        /// The factory name for the Compression Manager
        /// </summary>
        private const string CompressionFactory = "CompressionProvider";

        #endregion

        #region constructors

        /// <summary>
        /// Compression manager constructor.
        /// </summary>
        public CompressionManager() { }

        /// <summary>
        /// Compression manager constructor.
        /// </summary>
        public CompressionManager(IApplication app) { }

        #endregion

        #region private properties

        /// <summary>
        /// Private read/write property representing compression type provider
        /// </summary>
        private string _compressType = string.Empty;

        #endregion

        #region accessor methods

        /// <summary>
        /// The Compression type.
        /// </summary>
        public string CompressionType
        {
            get
            {
                return _compressType;
            }
            set
            {
                _compressType = value;
            }
        }

        #endregion

        #region ICompressionManager Members

        /// <summary>
        /// Compress this stream data and return.
        /// </summary>
        /// <param name="inputStream">Valid input stream.</param>
        /// <returns>Compressed blob.</returns>
        public string Compress(Stream inputStream)
        {
            //copy arbitrary stream into byte array
            var inputBytes = new byte[inputStream.Length - inputStream.Position];
            // The rest of the stream is read from its current position, over as many Read calls as
            // needed. A stream that is not seekable cannot report Length, and one that ends before
            // its reported length is rejected.
            int totalRead = 0;
            while (totalRead < inputBytes.Length)
            {
                int read = inputStream.Read(inputBytes, totalRead, inputBytes.Length - totalRead);
                if (read == 0)
                {
                    throw new CompressionException(string.Format("Failure processing stream"));
                }
                totalRead += read;
            }

            string compressedData = string.Empty;
            using (var memStream = new MemoryStream())
            {
                //create compression stream from memory stream
                var factory = Application.globalApp.factories[CompressionFactory];
                // The factory is only asserted in debug builds. In release builds a missing
                // factory fails on the next line with a NullReferenceException.
                System.Diagnostics.Debug.Assert(factory != null);

                //If we use streams and want to close them, need to use cast so that IDisposible is exposed.          
                var compressionStream = factory.createFromNickName(CompressionType, new object[] { memStream, true, true }) as Stream;
                try
                {
                    //write uncompressed contents
                    compressionStream.Write(inputBytes, 0, inputBytes.Length);
                }
                finally
                {
                    // The compression stream must be disposed before memStream is read, because
                    // compressed output is only completed when it closes. If it is moved after
                    // ToArray, the result is truncated.
                    if (compressionStream != null) compressionStream.Dispose();
                }
                //buffer that: base64Encode(sharpCompress(content))
                memStream.Position = 0;
                // ToArray copies the full buffer regardless of Position, so resetting the position
                // does not affect the result.
                compressedData = Convert.ToBase64String(memStream.ToArray());
            }
            return compressedData;
        }

        /// <summary>
        /// Compress a single file, and return the compressed data.
        /// </summary>
        /// <param name="fileInfo">The file to compress.</param>
        /// <returns>The to be compressed data.</returns>
        public string Compress(FileInfo fileInfo)
        {
            if (fileInfo == null)
            {
                throw new CompressionException("Null file was provided, can not perform compression.");
            }
            if (!fileInfo.Exists)
            {
                throw new CompressionException("File does not exist, can not compress contents.");
            }

            try
            {
                string compressedData = string.Empty;

                // FileShare.Read lets other readers keep the file open while it is compressed, but
                // any writer blocks the open.
                using (var fileStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    compressedData = this.Compress(fileStream);
                }
                return compressedData;
            }
            catch (Exception ex)
            {
                // Every failure, including CompressionException thrown from the stream overload,
                // is wrapped again with the file name.
                throw new CompressionException(string.Format("Unable to compress file [{0}]", fileInfo.FullName), ex);
            }
        }

        /// <summary>
        /// Compress the data in this folder, and provide the results.
        /// </summary>
        /// <param name="dirInfo">The files to compress.</param>
        /// <returns>The results of the compression.</returns>
        public string[] Compress(DirectoryInfo dirInfo)
        {
            return this.Compress(dirInfo, null);
        }

        /// <summary>
        /// Compress the data in this folder, and provide the results.
        /// </summary>
        /// <param name="dirInfo">The files to compress.</param>
        /// <param name="filter">Filter to apply to files (note that filters apply as follows.) 
        /// "" means only files with no extension. "*" means all files. "*.xyz" means
        /// all files with the xyz extension. "abc*.xyz" will match all files with extension
        /// xyz that starts with "abc" and so on.</param>
        /// <returns>The results of the compression.</returns>
        public string[] Compress(DirectoryInfo dirInfo, string filter)
        {
            if (dirInfo == null)
            {
                throw new CompressionException("Null directory was provided, can not perform compression.");
            }
            if (!dirInfo.Exists)
            {
                throw new CompressionException("Directory provided does not exist, can not perform compression.");
            }

            FileInfo[] fileInfos = null;
            // A null or empty filter means every file. This differs from the documented meaning of
            // "" for the filter.
            if (filter == null || filter.Length == 0)
            {
                fileInfos = dirInfo.GetFiles();
            }
            else
            {
                fileInfos = dirInfo.GetFiles(filter);
            }

            // An empty folder or a filter with no matches is an error, not an empty result.
            // Subfolders are never included.
            if (fileInfos == null || fileInfos.Length == 0)
            {
                throw new CompressionException(string.Format("There are no files associated with the directory [{0}] and filter [{1}]", dirInfo.FullName, filter));
            }

            var compressedResults = new string[fileInfos.Length];
            int count = 0;
            foreach (var fileInfo in fileInfos)
            {
                // Results follow GetFiles order and carry no file names, so callers must keep
                // their own mapping to source files.
                compressedResults[count] = this.Compress(fileInfo);
                ++count;
            }
            return compressedResults;
        }

        /// <summary>
        /// Decompress the data in the stream, and provide the results.
        /// </summary>
        /// <param name="compressedData">Compressed data to be decompressed.</param>
        /// <param name="resultStream">The compressed data expanded into a file.</param>
        public void Decompress(string compressedData, Stream resultStream)
        {
            // Null or empty input is rejected before decoding. Invalid Base64 text surfaces from
            // the try block as a wrapped CompressionException.
            if (compressedData == null || compressedData == string.Empty)
            {
                throw new CompressionException("Provided compressed compressedStream String is either null or empty, can not decompress.");
            }

            if (resultStream == null)
            {
                throw new CompressionException("Provided result stream is null and can not receive decompressed data");
            }

            try
            {
                //decompress from a base64 string to memory stream.
                byte[] sourceData = Convert.FromBase64String(compressedData);
                using (var inputStream = new MemoryStream(sourceData))
                {
                    //perform decompression
                    inputStream.Position = 0;

                    var factory = Application.globalApp.factories[CompressionFactory];
                    System.Diagnostics.Debug.Assert(factory != null);

                    //If we use streams and want to close them, need to use cast so that IDisposible is exposed.  
                    var compressionStream = factory.createFromNickName(CompressionType, new object[] { inputStream, false, false }) as Stream;
                    try
                    {
                        // Only 5000 of the 5500 bytes are ever filled. Read returning 0 marks the
                        // end of the decompressed data.
                        var buffer = new byte[5500];
                        while (true)
                        {
                            int read = compressionStream.Read(buffer, 0, 5000);
                            if (read == 0)
                            {
                                break;
                            }
                            resultStream.Write(buffer, 0, read);
                        }
                        // The result stream is flushed but never closed. The caller owns it.
                        resultStream.Flush();
                    }
                    finally
                    {
                        if (compressionStream != null) compressionStream.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is reported with this folder-oriented message, even when the target
                // is an arbitrary stream.
                throw new CompressionException("Unable to decompress file to folder", ex);
            }
        }

        /// <summary>
        /// Decompress the data in the stream, and provide the results.
        /// </summary>
        /// <param name="compressedFile">Compressed file to be decompressed.</param>
        /// <param name="dirInfo">The folder that will receive decompressed files.</param>
        public void Decompress(string compressedFile, DirectoryInfo dirInfo)
        {
            this.Decompress(compressedFile, dirInfo, this.GetDefaultFileNamePrefix(), this.GetDefaultExtension());
        }

        /// <summary>
        /// Decompress the data in the stream, and provide the results.
        /// </summary>
        /// <param name="compressedFile">Compressed file to be decompressed.</param>
        /// <param name="dirInfo">The folder that will receive decompressed files.</param>
        /// <param name="fileNamePrefix">The prefixes of the files of the decompressed file(s).</param>
        /// <param name="extension">The extension to apply to the decompressed files.</param>
        public void Decompress(string compressedFile, DirectoryInfo dirInfo, string fileNamePrefix, string extension)
        {
            // This passes -1 as the count, so a single file gets names such as "prefix_-1.txt".
            this.Decompress(compressedFile, dirInfo, string.IsNullOrEmpty(fileNamePrefix) ? this.GetDefaultFileNamePrefix() : fileNamePrefix, extension, -1);
        }

        /// <summary>
        /// Decompress the data in the stream, and provide the results.
        /// </summary>
        /// <param name="compressedFile">Compressed file to be decompressed.</param>
        /// <param name="dirInfo">The folder that will receive decompressed files.</param>
        /// <param name="fileName">The name of the decompressed file.</param>
        public void Decompress(string compressedFile, DirectoryInfo dirInfo, string fileName)
        {
            // This throws a NullReferenceException if dirInfo is null. FileMode.Create overwrites
            // an existing file of the same name without warning.
            if (!dirInfo.Exists)
            {
                throw new CompressionException("The directory provided does not exist decompressed file can not be saved.");
            }
            using (var fileStream = new FileStream(Path.Combine(dirInfo.FullName, fileName), FileMode.Create))
            {
                this.Decompress(compressedFile, fileStream);
            }
        }
        /// <summary>
        /// Decompress the data in the stream, and provide the results.
        /// </summary>
        /// <param name="compressedFile">Compressed file to be decompressed.</param>
        /// <param name="dirInfo">The folder that will receive decompressed files.</param>
        /// <param name="fileNamePrefix">The prefixes of the files of the decompressed file(s).</param>
        /// <param name="extension">The extension to apply to the decompressed files.</param>
        /// <param name="count">The result number of the decompression.</param>
        public void Decompress(string compressedFile, DirectoryInfo dirInfo, string fileNamePrefix, string extension, int count)
        {
            // Example: prefix "20240101_120000_0000000", count 2 and extension "txt" give
            // "20240101_120000_0000000_2.txt". A null extension leaves a trailing dot.
            this.Decompress(compressedFile, dirInfo, string.Format("{0}_{1}.{2}", fileNamePrefix, count, extension));
        }

        /// <summary>
        /// Decompress the data in the stream, and provide the results.
        /// </summary>
        /// <param name="compressedFiles">Compressed data to be decompressed.</param>
        /// <param name="dirInfo">The folder that will receive decompressed files.</param>
        public void Decompress(string[] compressedFiles, DirectoryInfo dirInfo)
        {
            this.Decompress(compressedFiles, dirInfo, this.GetDefaultFileNamePrefix(), this.GetDefaultExtension());
        }

        /// <summary>
        /// Decompress the data in the stream, and provide the results.
        /// </summary>
        /// <param name="compressedFiles">Compressed data to be decompressed.</param>
        /// <param name="dirInfo">The folder that will receive decompressed files.</param>
        /// <param name="fileNamePrefix">The prefixes of the files of the decompressed file(s).</param>
        /// <param name="extension">The extension to apply to the decompressed files.</param>
        public void Decompress(string[] compressedFiles, DirectoryInfo dirInfo, string fileNamePrefix, string extension)
        {
            // An empty array returns before the directory is checked. A null array throws a
            // NullReferenceException.
            if (compressedFiles.Length == 0)
            {
                return;
            }
            if (!dirInfo.Exists)
            {
                throw new CompressionException("The directory provided does not exist decompressed files can not be saved.");
            }
            if (fileNamePrefix == null || fileNamePrefix.Length == 0)
            {
                fileNamePrefix = this.GetDefaultFileNamePrefix();
            }
            // Counts start at 0 and follow array order, so each output file matches its input
            // index.
            int count = 0;
            foreach (var compressedData in compressedFiles)
            {
                this.Decompress(compressedData, dirInfo, fileNamePrefix, extension, count);
                ++count;
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Get the file name prefixe based on the date.
        /// </summary>
        /// <returns>The file name prefixe based on the date.</returns>
        private string GetDefaultFileNamePrefix()
        {
            // The prefix is taken from the local time down to ticks. A single call resolves it
            // once, so all files in one batch share the same prefix.
            return DateTime.Now.ToString("yyyyMMdd_HHmmss_fffffff");
        }

        /// <summary>
        /// Get the extension that will be applied to the file.
        /// </summary>
        /// <returns>The extension that will be applied to the file.</returns>
        private string GetDefaultExtension()
        {
            return "txt";
        }

        #endregion

        #region configuration implementation
        public void registerForConfig(IConfigManager config)
        {
            config.registerHandler("...<Compression> <Type>", this);
        }

        public void checkConfigStatus()
        {
            // Configuration must supply a non-empty type. Otherwise every compress or decompress
            // call would fail at the factory.
            if (CompressionType == null || CompressionType.Length == 0)
            {
                throw new CompressionException("No compression type defined in compression configuration");
            }
        }

        public void executeBefore(IConfigElement configInfo)
        {
            // The whole inner text of <Type> becomes the provider nickname, with any surrounding
            // whitespace included.
            this.CompressionType = configInfo.Element.InnerText;
        }

        public void executeAfter(IConfigElement configInfo)
        {
        }
        #endregion
    }
}
