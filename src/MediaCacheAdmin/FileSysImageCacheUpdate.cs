using System;
using System.IO;
using Swaf;
using Swaf.Xml;
using Swaf.Container;
using Swaf.BizObj;
using MediaCache;
using System.Security.Cryptography;

namespace MediaCacheAdmin
{
  /// <summary>
  /// FileSystem based image cache
  /// </summary>
  public class FileSysImageCacheUpdate : FileSysImageCache
  {
    /// <summary>
    /// Adds the write operations to the read-only image cache.
    /// </summary>
    public FileSysImageCacheUpdate(LineInfoXmlElement req, XmlCatalogContainerNode.NameInfo catalogName)
      : base(req, catalogName)
    {
      
    }


    /// <summary>
    /// Returns false and leaves the cache untouched when no original, sized or not, is found.
    /// Cached copies are removed for every scaling and adjustment pair, named from the name as
    /// passed.
    /// </summary>
    public override bool deleteImage(string name)
    {
      // we JUST delete the original, everything else is a transcacehd version
      string origName = ensureWithinFolder(OrigionalImagesLocation, Cmn.pathCombine(OrigionalImagesLocation, name));
      FileInfo origFile = getRealNameFromNameWithoutSizeInfo(new FileInfo(origName));
      if (origFile.Exists)
      {
        origFile.Delete();

        // remove all scaled versions
        foreach (IBizObj config in m_cacheOptions["scalings"] as IBizObjList)
        {
          foreach (IBizObj imgInfo in config["adjustments"] as IBizObjList)
          {
            origName = getCacheImageName(name, config, imgInfo);
            FileInfo cachedFile = new FileInfo(origName);
            if (cachedFile.Exists)
              cachedFile.Delete();
          }
        }

        return true;
      }
      else
        return false;
    }

    public override bool moveImage(string name, string newLocation)
    {
      // we JUST move the original
      string origName = ensureWithinFolder(OrigionalImagesLocation, Cmn.pathCombine(OrigionalImagesLocation, name.Replace(':', '\\')));
      FileInfo origFile = getRealNameFromNameWithoutSizeInfo(new FileInfo(origName));

      string newName = Cmn.pathCombine(OrigionalImagesLocation, newLocation);
      newName = ensureWithinFolder(OrigionalImagesLocation, Cmn.pathCombine(newName, origFile.Name));

      // move the main file
      origFile.MoveTo(newName);

      return true;
    }

    // ========================================================================
    private static string ensureWithinFolder(string baseDir, string path)
    {
      string root = Path.GetFullPath(baseDir);
      if (root[root.Length - 1] != Path.DirectorySeparatorChar)
        root += Path.DirectorySeparatorChar;
      string full = Path.GetFullPath(path) + Path.DirectorySeparatorChar;
      if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
        throw new MediaCacheException("Image path '" + path + "' is outside of '" + baseDir + "'");
      return path;
    }

    // ========================================================================
    // used by add to build the file name with the embedded description
    protected static string s_nformat = "{0}.{1}{2}";

    // ====================================================================
    // reverse of processMediaFile, takes desired name and applies description and size
    // from item in Image biz obj to form name to add
    protected string calcBaseName(IBizObj img)
    {
      if (img == null)
        return string.Empty;

      string fullFilename = string.Empty;
      string fileNameOnly = img["file.name"] + "";
      string description = img["description"] + "";

      // The stem ends at the first dot and the extension starts at the last. "red.jpg" with
      // description "sunset" gives "red.sunset.jpg". A name with no dot makes Substring throw.
      int firstDotPos = indexOfDot(fileNameOnly);
      int lastDotPos = lastIndexOfDot(fileNameOnly);

      if (description.Length > 0)
        fullFilename = string.Format(s_nformat, fileNameOnly.Substring(0, firstDotPos), description, fileNameOnly.Substring(lastDotPos));
      else
        fullFilename = fileNameOnly;

      // replace the : with a slash because : invalid name char, but commonly used in db for multi levels
      fullFilename = fullFilename.Replace(':', '\\');

      return fullFilename;
    }

    // ====================================================================
    // just writes to destination
    public override bool addImage(IBizObj img)
    {

      // check for bmp's and determine if its a file
      string name = img["file.name"] + "";
      bool inputIsBmp = name.EndsWith(".bmp", StringComparison.CurrentCultureIgnoreCase);
      // file.name is read again after processing. Comparing the two names tells whether a .bmp
      // input is being stored under another extension.
      img = processOriginalImage(img);
      name = img["file.name"] + "";
      bool outputIsBmp = name.EndsWith(".bmp", StringComparison.CurrentCultureIgnoreCase);

      string description = img["description"] + "";
      if (description.Length > 0)
      {
        int firstDotPos = indexOfDot(name);
        int lastDotPos = lastIndexOfDot(name);
        name =
          string.Format(s_nformat,
                        name.Substring(0, firstDotPos),
                        description,
                        name.Substring(lastDotPos));
      }

      // replace the : with a slash because : invalid name char, but commonly used in db for multi levels
      string origFilename = name.Replace(':', '\\');

      // remove a file with the same neame if there is one (probably trying to write a new version of a file)
      deleteImage(origFilename);

      string destName = ensureWithinFolder(OrigionalImagesLocation, Cmn.pathCombine(OrigionalImagesLocation, origFilename));

      // ensure directory exists
      verifyDirectory(Path.GetDirectoryName(destName));

      FileInfo fi = new FileInfo(destName);
      FileStream stream = fi.Open(FileMode.Create, FileAccess.Write);

      Binary binaryData = img["file.data"] as Binary;
      byte[] data = binaryData.Bytes;
      if (myCrypto != null)
      {
        CryptoStream cs = myCrypto.createCryptoStream(stream) as CryptoStream;
        cs.Write(data, 0, data.Length);
        cs.FlushFinalBlock();
        cs.Dispose();
      }
      else
        stream.Write(data, 0, data.Length);

      stream.Dispose();
      binaryData.Dispose(); 

      // if we're inputting a bmp as a jpg, delete the bmp
      if (inputIsBmp && !outputIsBmp)
        File.Delete(destName.Substring(0, destName.Length - 3) + "bmp");

      DateTime dateCreated = DateTime.UtcNow;
      if (img["file.dateCreated"] != null)
        dateCreated = (DateTime)img["file.dateCreated"];

      fi.CreationTimeUtc = dateCreated;

      // Only unsized names are measured. This renames the file and fills width and height into
      // img.
      if (getSizeFromFileName(origFilename).Width == -1)
        processMediaFile(fi, img, "", null);

      return true;
    }
  }
}
