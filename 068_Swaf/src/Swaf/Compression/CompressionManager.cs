using System;
using System.IO;
using Swaf.Config;
using Swaf.ExceptionSupport;

namespace Swaf.Compression
{
	/// <summary>
	/// The provider is chosen by the configured Type nickname from the "CompressionProvider"
	/// factory. Compressed data is passed around as Base64 text.
	/// </summary>
	public class CompressionManager : ICompressionManager, IConfigPartner , IConfigHandler
	{
    //nickname for the provider factory
    private const string CompressionFactory = "CompressionProvider";

    //holds the provider being used
    private string                _compressType = string.Empty;

    public CompressionManager() : this(null)
    {}

    public CompressionManager(IApplication app)
    {}

    #region Properties
    /// <summary>
    /// The type being used for compression.
    /// </summary>
    public string CompressionType
    {
      get { return _compressType; }
      set { _compressType = value; }
    }
    #endregion

    #region Compression Methods
    //this compression will read the input stream, into an output stream and store 
    //them all as a converted string output
    public string Compress(Stream inputStream)
    {
      //read the whole input stream into a buffer
      byte[] inBytes = new byte[inputStream.Length - inputStream.Position];
      // The rest of the stream is read from its current position, over as many Read calls as
      // needed. This needs a seekable stream, because Length is read to size the buffer; a stream
      // that ends before its reported length is rejected.
      int bytesRead = 0;
      while (bytesRead < inBytes.Length)
      {
        int read = inputStream.Read(inBytes, bytesRead, inBytes.Length - bytesRead);
        if (read == 0)
        {
          throw new CompressionException(string.Format("Failure processing stream", new object[]{}));
        }
        bytesRead += read;
      }

      //hold the value of the converted string to return
      string   convertedOutput = string.Empty;

      //create the stream that will hold the compressed data
      using (MemoryStream tmpStream = new MemoryStream())
      {
        //create the compression stream to compress the stream
        IClassFactory factory = Application.globalApp.factories[CompressionFactory];

        //initialize the provider instance, pass the constructor the parms needed
				Stream myCompresser = factory.createFromNickName(this.CompressionType, new object[] { tmpStream, true, true }) as Stream;
        // The compression stream must be disposed before the buffer is read, so that its remaining
        // output is flushed into tmpStream. If the nickname gives something other than a Stream,
        // the cast leaves null and the Write throws.
        using (Stream tmp = myCompresser)
        {
          //write the input to the compression stream
          tmp.Write(inBytes, 0, inBytes.Length);
        }

        //seek to the first character of the file
        tmpStream.Position = 0;

        //convert the compressed data to a string, and hold it to return it
        convertedOutput = Convert.ToBase64String(tmpStream.ToArray());
      }
      //return the converted string
      return convertedOutput;
    }

    //this compression will take any file and convert it to a string output
    public string Compress(FileInfo fileInfo)
    {
      //verify that file is available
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
        //store the converted string in a variable to return it
        string convertedOutput = string.Empty;

        //create a filestream from the input file
        using (FileStream inStream = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
          // Any failure, including a short read, is wrapped again with the file's name.
          convertedOutput = Compress(inStream);
        }

        return convertedOutput;
      }
      catch (Exception ex)
      {
        throw new CompressionException(string.Format("Unable to compress file [{0}]", fileInfo.FullName), ex);
      }
    }

    public string[] Compress(DirectoryInfo dirInfo)
    {
      return Compress(dirInfo, null);
    }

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
      // A null or empty filter matches every file.
      if ((filter == null) || (filter.Length == 0))
      {
        fileInfos = dirInfo.GetFiles();
      }
      else
      {
        fileInfos = dirInfo.GetFiles(filter);
      }

      // An empty directory is an error rather than an empty result.
      if ((fileInfos == null) || (fileInfos.Length == 0))
      {
        throw new CompressionException(string.Format("There are no files associated with the directory [{0}] and filter [{1}]", dirInfo.FullName, filter));
      }

      string[] compressed = new string[fileInfos.Length];
      int elementIndex = 0;
      // The results keep the order of GetFiles, and Decompress on an array numbers the files in
      // that order.
      foreach (FileInfo fileInfo in fileInfos)
      {
        compressed[elementIndex] = Compress(fileInfo);
        elementIndex++;
      }

      return compressed;
    }
    #endregion

    #region Decompression Methods
    public void Decompress(string compressedData, Stream resultStream)
    {
      //verify inbound parameters
      if ((compressedData == null) || (compressedData == string.Empty))
      {
        throw new CompressionException("Provided compressed compressedStream String is either null or empty, can not decompress.");
      }

      if (resultStream == null)
      {
        throw new CompressionException("Provided result stream is null and can not receive decompressed data");
      }

      //decompress the file into a stream
      try
      {
        //create the compressedStream as a byte[] from the base64String
				byte[] compressedByteArray = Convert.FromBase64String(compressedData);
        using (MemoryStream compressedStream = new MemoryStream(compressedByteArray))
        {
          //move the position of the stream to 0
          compressedStream.Position = 0;

          //create an instance of the compression provider, pass in the wrapped compressed input stream
          IClassFactory factory = Application.globalApp.factories[CompressionFactory];

          //initialize the provider instance, pass the constructor the parms needed
					Stream myCompresser = factory.createFromNickName(this.CompressionType, new object[] { compressedStream, false, false }) as Stream;
					using (Stream tmp = myCompresser)
					{
						//read the decompressed output into a given stream       
						byte[] uncompressedBytes = new byte[5500];
						int bytesRead = 0;
            // Reads at most 5000 bytes into the 5500-byte buffer, so the extra space is never
            // used.
            while ((bytesRead = tmp.Read(uncompressedBytes, 0, 5000)) > 0)
						{
							resultStream.Write(uncompressedBytes, 0, bytesRead);
						}
						resultStream.Flush();
					}

        }
      }
      catch (Exception ex)
      {
        // Every failure ends up here, including bad Base64 and errors raised by the provider.
        throw new CompressionException("Unable to decompress file to folder", ex);
      }
      return;
    }

    public void Decompress(string compressedFile, DirectoryInfo dirInfo)
    {
      Decompress(compressedFile, dirInfo, this.GetDefaultFileNamePrefix(), this.GetDefaultExtension());
    }

    public void Decompress(string compressedFile, DirectoryInfo dirInfo, string fileNamePrefix, string extension)
    {
      if ((fileNamePrefix == null) || (fileNamePrefix.Length == 0))
      {
        fileNamePrefix = this.GetDefaultFileNamePrefix();
      }
      // A single decompressed file is named with count -1, for example "prefix_-1.txt".
      Decompress(compressedFile, dirInfo, fileNamePrefix, extension, -1);
    }

    public void Decompress(string compressedFile, DirectoryInfo dirInfo, string fileName)
    {

      // A null dirInfo throws a NullReferenceException here rather than a CompressionException.
      if (!dirInfo.Exists)
      {
        throw new CompressionException("The directory provided does not exist decompressed file can not be saved.");
      }

      // FileMode.Create overwrites any file of the same name that already exists.
      using (FileStream myFileInfo = new FileStream(Path.Combine(dirInfo.FullName, fileName), FileMode.Create))
      {
        Decompress(compressedFile, myFileInfo);
      }
    }

    public void Decompress(string compressedFile, DirectoryInfo dirInfo, string fileNamePrefix, string extension, int count)
    {
      // For example, prefix "p", count 2 and extension "txt" give "p_2.txt"; a null extension
      // leaves the name ending in a dot.
      string fileName = string.Format("{0}_{1}.{2}", fileNamePrefix, count, extension);

      Decompress(compressedFile, dirInfo, fileName);
    }

    public void Decompress(string[] compressedFiles, DirectoryInfo dirInfo)
    {
      Decompress(compressedFiles, dirInfo, this.GetDefaultFileNamePrefix(), this.GetDefaultExtension());
    }

    public void Decompress(string[] compressedFiles, DirectoryInfo dirInfo, string fileNamePrefix, string extension)
    {
      //verify arguments
      if (compressedFiles.Length == 0)
      {
        return;
      }

      //verify that directory path exists
      if (!dirInfo.Exists)
      {
        throw new CompressionException("The directory provided does not exist decompressed files can not be saved.");
      }

      if ((fileNamePrefix == null) || (fileNamePrefix.Length == 0))
      {
        fileNamePrefix = this.GetDefaultFileNamePrefix();
      }

      //decompress each into the file
      int count = 0;
      // Files are numbered from 0 in array order. The prefix is fixed once before the loop, so all
      // files share one timestamp.
      foreach (string compressedFile in compressedFiles)
      {
        Decompress(compressedFile, dirInfo, fileNamePrefix, extension, count);
        count++;
      }
    }
    #endregion

    #region Utility Methods
    private string GetDefaultFileNamePrefix()
    {
      // The prefix is a timestamp down to ten-millionths of a second, so two calls made close
      // together can produce the same name.
      return DateTime.Now.ToString(@"yyyyMMdd_HHmmss_fffffff");
    }

    private string GetDefaultExtension()
    {
      return @"txt";
    }
    #endregion

    #region Implementation of IConfigHandler

    /// <summary>
    /// This is called to determine what elements this partner 
    /// is interested in for configuration
    /// </summary>
    /// <param name="config"></param>
    public void registerForConfig(IConfigManager config)
    {
      config.registerHandler("...<Compression> <Type>",  this);
    }

    /// <summary>
    /// This is called after configuration occurs to give
    /// this partner notification that it is now time to determine
    /// if it's configuration status is acceptable.
    /// </summary>
    public void checkConfigStatus()
    {
      // A missing or empty Type fails at startup rather than at the first compression.
      if (CompressionType==null || CompressionType.Length==0) {
        throw new CompressionException("No compression type defined in compression configuration");
      }
    }

    /// <summary>
    /// This is called to provide this partner with the 
    /// data from which it is to be configured.
    /// </summary>
    /// <param name="configInfo"></param>
    public void executeBefore(IConfigElement configInfo)
    {
      // Takes the whole inner text of the configured element, so any surrounding whitespace
      // becomes part of the nickname.
      CompressionType = configInfo.Element.InnerText;
    }

    public void executeAfter(IConfigElement configInfo)
    {}
    #endregion
	}
}
