using System;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.BGuid;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Xml;
using Swaf.Security;
using Alronia;

namespace MediaCache
{
	// ========================================================================
	public class FileSysImageCache : MediaCache.BaseImageCache
	{
		// ====================================================================
		protected static bool ForceCheckMediaFileSize = false;
		/// <summary>
		/// Set once the "ForceCheckMediaFileSize" setting has been read, so the app data is looked
		/// up only on the first processMediaFile call.
		/// </summary>
		protected static bool s_setupForceCheckMediaFileSize = false;
		/// <summary>
		/// Joins the name stem and extension when processMediaFile rebuilds a name. Static fields
		/// bind at compile time, so the subclass field of the same name does not change what this
		/// class uses.
		/// </summary>
		protected static string s_nformat = "{0}{1}";
		protected static char c_dot = '.';
		
		// ====================================================================
		// inits also display subdirectory
		public FileSysImageCache (LineInfoXmlElement req,
														  XmlCatalogContainerNode.NameInfo catalogName) : base(req, catalogName)
		{
			// Both locations are required and are resolved through the resource manager once,
			// here. Every later path check uses these resolved values.
			IApplication app = Application.currentApp;
			if (OrigionalImagesLocation.Length != 0)
				OrigionalImagesLocation = app.resMgr.resolve(OrigionalImagesLocation);
			else
				throw new MediaCacheException("OriginalImagesLocation must be specified in the XML for catalog entry '" + catalogName + "'");

			if (BaseCacheLocation.Length != 0)
				BaseCacheLocation = app.resMgr.resolve(BaseCacheLocation);
			else
				throw new MediaCacheException("BaseCacheLocation must be specified in the XML for catalog entry '" + catalogName + "'");
		}

		public string OrigionalImagesLocation
		{
			get {return (string)m_cacheOptions["origionalImagesLocation"];}
			set {m_cacheOptions.put("origionalImagesLocation", value);}
		}

		public string BaseCacheLocation
		{
			get {return (string)m_cacheOptions["baseCacheLocation"];}
			set {m_cacheOptions.put("baseCacheLocation", value);}
		}

		// ====================================================================
		// pass to current folder overload
		public override IBizObjList getImages (ImageListType listOf, string fileFilters)
		{
			return getImages(null, listOf, fileFilters, DateTime.MinValue);
		}

		// ====================================================================
		// pass to no size overload
		public override IBizObjList  getImages (string path,
																						ImageListType listOf,
																						string fileFilters,
																						DateTime changedSince)
		{
			return getImages(path, listOf, fileFilters, changedSince, null);
		}

		// ====================================================================
		// iterates fileilters and gets images using getImagesFromDirectory
		public override IBizObjList getImages (string path,
																					 ImageListType listOf,
																					 string fileFilters,
																					 DateTime changedSince,
																					 string previewSize)
		{
			if (path == null)
				path = "";

			// Get full path representation
			string dirPath = ensureWithinFolder(this.OrigionalImagesLocation, Cmn.pathCombine(this.OrigionalImagesLocation, path));
			IBizObjList list = Application.currentApp.bizObjMgr.createList(MediaBizObjType);

			System.IO.DirectoryInfo di = new DirectoryInfo(dirPath);

			if (fileFilters == null)
				fileFilters = ((string)m_cacheOptions["fileFilter"]).Trim();

			// fill the biz obj list
			getImagesFromDirectory(list, di, fileFilters, path, listOf, changedSince, previewSize);
			return list;
		}

		protected virtual string MediaBizObjType
		{
			get
			{
				return "Image";
			}
		}

		// ====================================================================
		// iterates directories
		public override IBizObjList getLocations (string baseLocation)
		{
			IBizObjList list = Application.currentApp.bizObjMgr.createList("MediaLocation");
			System.IO.DirectoryInfo di = new DirectoryInfo(ensureWithinFolder(this.OrigionalImagesLocation, Cmn.pathCombine(this.OrigionalImagesLocation, baseLocation)));
			getLocationTree(list, di);
			return list;
		}

		// ====================================================================
		protected void getLocationTree (IBizObjList list, DirectoryInfo di)
		{
			DirectoryInfo[] diSubList = di.GetDirectories();
			for (int i = 0; i < diSubList.Length; i++)
			{
				DirectoryInfo subDi = diSubList[i];
				// Hidden folders and everything below them are left out of the tree.
				if ((subDi.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
					continue;

				IBizObj obj = list.insertNew();
				obj["name"] = subDi.Name;
				// Gives the folder path relative to the originals root, usually starting with a
				// separator.
				obj["fullName"] = subDi.FullName.Substring(OrigionalImagesLocation.Length);
				getLocationTree(obj["childDirs"] as IBizObjList, subDi);
			}
		}

		// ====================================================================
		// locates and gets file without regard to its size
		public override bool hasImageWithName(string imgName)
		{
			string origName = ensureWithinFolder(OrigionalImagesLocation, Cmn.pathCombine(OrigionalImagesLocation, imgName));
			bool fileExists;
			// True also when only a sized variant exists, such as "red.640x480.jpg" for "red.jpg".
			getRealNameFromNameWithoutSizeInfo(new FileInfo(origName), out fileExists);
			return fileExists;
		}

		// ====================================================================
		// original image is verified to check for separate descriptives
		// return false if status of cached img is verified as acurate
		// origionalName is adjusted to include file name if necessary
		// file extention of image name is determined
		// search based on given orig name and size without geometry info
		// times are compared

		protected override bool isScaledImageOutdated(ref string origionalName,
																									IBizObj sizing,
																									IBizObj imgAdjInfo)
		{

			// put in the original folder in case it is not already
			string origionalFileName = ensureWithinFolder(OrigionalImagesLocation, Path.Combine(OrigionalImagesLocation, origionalName));

			// exact match not neccesary
			// determine file extention if the extention is already specified
			string extention;
			// With no extension given, the first file in the originals root whose name matches
			// "name.*" supplies it. Both the full path and the caller's name get that extension.
			if (Cmn.IsEmpty(Path.GetExtension(origionalFileName)))
			{
				extention = getOrigionalImageFileNameExt(origionalName);
				origionalFileName =
				  new StringBuilder(200)
						.Append(origionalFileName)
						.Append(".")
						.Append(extention)
						.ToString();

				// now make the global origionalName have it's extension
				origionalName = 
					new StringBuilder(200)
						.Append(origionalName)
						.Append(".")
						.Append(extention)
						.ToString();
			}

			FileInfo origFile = getRealNameFromNameWithoutSizeInfo(new FileInfo(origionalFileName));
			FileInfo cacheFile = new FileInfo(getCacheImageName(origionalName, sizing, imgAdjInfo));

			if (!origFile.Exists && System.IO.Directory.Exists(origFile.DirectoryName))
			{
				// no such thing as an Exact File w/o dimensions
				string names = origFile.Name;
				int pos = names.LastIndexOf('.');
				string[] names2 = System.IO.Directory.GetFiles(origFile.DirectoryName, names.Substring(0, pos + 1) + "*" + names.Substring(pos));
				if (names2 != null && names2.Length == 1)
					origFile = new FileInfo(names2[0]);
				else
					return false;
			}

			// Compared in UTC so that local time changes do not flip the result.
			return !cacheFile.Exists || origFile.LastWriteTimeUtc > cacheFile.LastWriteTimeUtc;
		}

		// ====================================================================
		// shortcut for non existing files
		protected FileInfo getRealNameFromNameWithoutSizeInfo(FileInfo origFile)
		{
			bool fileExists; // we don't need it again
			return getRealNameFromNameWithoutSizeInfo(origFile, out fileExists);
		}

		// ====================================================================
		protected FileInfo getRealNameFromNameWithoutSizeInfo(FileInfo origFile, out bool exists)
		{
			exists = false;
			if (origFile.Exists)
				exists = true;
			else if (System.IO.Directory.Exists(origFile.DirectoryName))
			{
				// no such thing as an Exact File w/o dimensions
				string names = origFile.Name;
				int pos = names.LastIndexOf('.');
				if (pos != -1)
				{
					string[] names2 = System.IO.Directory.GetFiles(origFile.DirectoryName, names.Substring(0, pos + 1) + "*" + names.Substring(pos));
					if (names2 != null && names2.Length == 1)
					{
						exists = true;
						origFile = new FileInfo(names2[0]);
					}
				}
			}

			return origFile;
		}

		// ====================================================================
		// currently must have all dirs specified
		// returns the full cache image name given parameters, does NOT check
		// for existance.
		// fixed for handling a config name
		// if scale options is null, returns a full path name for original
		protected string getCacheImageName(string origionalName,
																				IBizObj scaleOptions,
																				IBizObj imgAdjInfo)
		{

			StringBuilder sb = new StringBuilder(255);

			char slash = Path.DirectorySeparatorChar; 
			sb.Append(this.BaseCacheLocation).Append(slash);

			string config = "_default";
			if (!scaleOptions["name"].Equals(""))
				config = scaleOptions["name"] + "";

			sb.Append(config).Append(slash);
			sb.Append(imgAdjInfo["name"]).Append(slash);
			string path = Path.GetDirectoryName(origionalName);
			if (path.Length != 0)
				sb.Append(path).Append(slash);

			// add imgname
			sb.Append(Path.GetFileNameWithoutExtension(origionalName));

			// add extension
			string type = imgAdjInfo["imageType"] + "";
			// "*" keeps the original extension, including its dot.
			if (type == "*")
				sb.Append(origionalName.Substring(origionalName.LastIndexOf('.')));
			else
				sb.Append(".").Append(imgAdjInfo["imageType"]);
			return ensureWithinFolder(this.BaseCacheLocation, sb.ToString());
		}

		// ====================================================================
		// returns null if not in directory
		protected override string getOrigionalImageFileNameExt(string imageFileName)
		{
			DirectoryInfo di = new DirectoryInfo(this.OrigionalImagesLocation);
			FileInfo[] files = di.GetFiles(imageFileName + ".*");
			// Only the top level of the originals root is searched, and the first match wins.
			if (files.Length > 0)
				return files[0].Extension.Substring(1); // don't want the dot
			else
				return null;
		}

		// ====================================================================
		protected override IBizObj retrieveImage(string name, 
																						 IBizObj scaleOptions,
																						 IBizObj imgAdjInfo)
		{
			return retrieveImage(name, scaleOptions, imgAdjInfo, ImageData.imageDataOnly, null);
		}

		// ====================================================================
		// passes to stream then to bizObj
		protected override IBizObj retrieveImage(string name, 
		                                         IBizObj scaleOptions, 
		                                         IBizObj imgAdjInfo,
		                                         ImageData imageData,
																						 string previewSize)
		{
			IBizObj res = Application.currentApp.bizObjMgr.create("ImageCacheImage");
			
			// A null scaleOptions reads the original; otherwise the cached copy is read.
			string fileName = calcName(name, scaleOptions, imgAdjInfo);
			FileInfo file = this.getRealNameFromNameWithoutSizeInfo(new FileInfo(fileName));
			Stream input = new FileStream(file.FullName, FileMode.Open, FileAccess.Read);
      // With encryption configured, the file is read through a decrypting stream.
      if (myCrypto != null)
        input = myCrypto.createCryptoStream(input);

			MediaStream ms = new MediaStream(Path.GetExtension(file.FullName), input, file.FullName);
			{

				res["id"] = new Swaf.BGuid.Guid();
				res["name"] = Path.GetFileName(name);
				res["location"] = Path.GetDirectoryName(name);
				// Takes the earlier of the creation and last write times.
				res["file.dateCreated"] = ((file.CreationTimeUtc < file.LastWriteTimeUtc) ? file.CreationTimeUtc : file.LastWriteTimeUtc);
				res["type"] = ms.MimeType;

				if (imageData == ImageData.imageDataOnly)
				{
					res["file.data"] = ms;
				}
				else if (imageData == ImageData.exifDataOnly)
				{
					res["imageProperties"] = getImageFileInfo(name);
					processMediaFile(file, res, res["location"] + "", previewSize);
					((IDisposable)ms).Dispose();
				}
				else if (imageData == ImageData.allData)
				{
					res["imageProperties"] = getImageFileInfo(name);
					processMediaFile(file, res, res["location"] + "", previewSize);
					res["file.data"] = ms;
				}

			}
			return res;
		}

		// ====================================================================
		// is just the file itself and not a complete biz obj
		protected override Alronia.MediaStream retrieveImageStream(string name,
																		 IBizObj scaleOptions, 
																		 IBizObj imgAdjInfo)
		{
			
			// Returns null for an empty name or a missing file. The caller owns the returned
			// stream.
			if (name == null || name == "")
				return null;

			string fileName = calcName(name, scaleOptions, imgAdjInfo);
			FileInfo cacheFile = new FileInfo(fileName);
			FileInfo file = this.getRealNameFromNameWithoutSizeInfo(cacheFile);
			if (!file.Exists)
				return null;
			
			Stream input = new FileStream(file.FullName, FileMode.Open, FileAccess.Read);
			if (myCrypto != null)
				input = myCrypto.createCryptoStream(input);

			// The stream is named after the requested name, not the sized file found on disk.
			return new MediaStream(Path.GetExtension(fileName), input, cacheFile.Name);
		}

		// ====================================================================
		// uses image dimensions to call calcName
		protected override void saveImage(System.Drawing.Bitmap image,
																			string name,
																			IBizObj scaleOptions, 
		                                  IBizObj imgAdjInfo,
		                                  EncoderParameters eps)
		{
			string fileName = calcName(name, scaleOptions, imgAdjInfo);

			// names in folders
			verifyDirectory(Path.GetDirectoryName(fileName));
			
			if (myCrypto == null)
				image.Save(fileName, getDesiredEncoder(Path.GetExtension(fileName).Substring(1)), eps);
			else
			{
				FileInfo file = new FileInfo(fileName);
				FileStream stream = file.Open(FileMode.Create, FileAccess.Write);
				CryptoStream cs = myCrypto.createCryptoStream(stream) as CryptoStream;
				image.Save(cs, getDesiredEncoder(Path.GetExtension(fileName).Substring(1)), eps);

				// The final padded block is written only by FlushFinalBlock. It must come before
				// the streams close, or the encrypted file is truncated.
				cs.FlushFinalBlock();
				cs.Close();
				stream.Close();

			}
		}

		// ====================================================================
		// called by retrieveImage to calc its file name
		// we store null indication filenames in db, so check that already,
		// though the dirs aren't check for exist yet
		protected string calcName(string name, IBizObj scaleOptions, IBizObj imgAdjInfo)
		{
			string fileName = null;

			if (scaleOptions == null) // original file
				fileName = ensureWithinFolder(OrigionalImagesLocation, Cmn.pathCombine(OrigionalImagesLocation, name));
			else
				fileName = this.getCacheImageName(name, scaleOptions, imgAdjInfo);
			
			FileInfo file = new FileInfo(fileName);
			// FullName normalises the path, resolving relative segments.
			return file.FullName;
		}

		// ====================================================================
		// ensure directory exists
		protected void verifyDirectory(string subName)
		{
			DirectoryInfo di = new DirectoryInfo(subName);
			if (!di.Exists)
				di.Create();
		}

		// ====================================================================
		// Allow recursion.  If the require depth is ALL then deep is set.
		// If deep is set the method is called recursively
		// for each file found which happens to be a directory.
		//
		// We do this by depth rather than all at once to allow break ups
		// because we don't want to pull the gallon in a gallon bucket but
		// rather a cup at a time to avoid memory failures.
		protected void getImagesFromDirectory (IBizObjList list,
																					 DirectoryInfo di,
																					 string fileFilters,
																					 string namePrefix,
		                                       ImageListType listOf,
		                                       DateTime changedSince,
		                                       string previewSize)
		{
			// Filters are separated by ';', as in "*.jpg;*.png". A file matching more than one
			// filter is added once for each filter.
			string [] sa = fileFilters.Split(';');
			foreach (string filter in sa)
			{
				FileInfo[] files = di.GetFiles(filter);
				foreach (FileInfo fi in files)
				{
					// Only files created strictly after changedSince are listed. DateTime.MinValue
					// lists everything.
					if (fi.CreationTimeUtc > changedSince)
					{
						try
						{
							IBizObj imgObj = list.insertNew();
							processMediaFile(fi, imgObj, namePrefix, previewSize);
							// processMediaFile drops its own errors, leaving the entry without a name.
							if (Cmn.IsEmpty(imgObj["name"]))
								list.removeAt(list.numElements - 1);
						}
						catch (Exception) // non media file, ignore
						{
						}
					}
				}
			}

			// If deep, then recursively process the directory
			if (listOf == ImageListType.deepFiles)
			{
				DirectoryInfo[] diSubList = di.GetDirectories();
				for (int i = 0; i < diSubList.Length; i++)
				{
					DirectoryInfo subDi = diSubList[i];
					if ((subDi.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
						continue;

					getImagesFromDirectory(list,
					                       subDi,
					                       fileFilters,
					                       namePrefix + subDi.FullName.Substring(di.FullName.Length) + 
					                       System.IO.Path.DirectorySeparatorChar,
					                       listOf,
					                       changedSince,
					                       previewSize);
				}
			}
		}


		// ====================================================================
		// "_regxSizeInfo" picks out the size geometry info from within the media file name
		// if it has any, so that it can be removed from the name of the file 
		//  as presented to the client, but available for those that are aware
		protected virtual void processMediaFile (FileInfo fi, IBizObj imgObj, string namePrefix, string previewSize)
		{

			// extract file size
			string name = fi.Name;
			Size sz = getSizeFromFileName(name);

		  // determine actual if necessary
			try
			{
				if (!s_setupForceCheckMediaFileSize)
				{
					// only get this once for speed
					ForceCheckMediaFileSize = Cmn.IsTrue(Application.globalApp.appData["ForceCheckMediaFileSize"]);
					s_setupForceCheckMediaFileSize = true;
				}

				// When the name carries no size (Width -1), or checking is forced, the bitmap is
				// opened to read its size, and a name without size is renamed to include it. For
				// example, "red.jpg" at 640x480 becomes "red.640x480.jpg".
				if (sz.Width == -1 || ForceCheckMediaFileSize)
				{
					string destPath = null;

					using (Bitmap bm = new Bitmap(fi.FullName))
					{
						sz = bm.Size;
						
						// seperate the file name and rename the file with new size
						string srcPath = fi.FullName;
						int lastDot = srcPath.LastIndexOf('.');
						string fn_part = srcPath.Substring(0, lastDot);
						string ext_part =	srcPath.Substring(lastDot, srcPath.Length - lastDot);

						sz = bm.Size;
						if (getSizeFromFileName(name).Width == -1)
							destPath = string.Format("{0}.{1}x{2}{3}", fn_part, sz.Width, sz.Height, ext_part);
					}

					// The rename runs after the bitmap is disposed, because the Bitmap keeps the
					// file open while it exists.
					if (destPath != null)
					{
						// A different file already holding the target name is removed so the move
						// does not fail. The comparison ignores case, matching Windows file names.
						if (string.Compare(destPath, fi.FullName, true) != 0 && File.Exists(destPath))
							File.Delete(destPath);
						File.Move(fi.FullName, destPath);
						fi = new System.IO.FileInfo(destPath);
						name = fi.Name;
					}
					else if (getSizeFromFileName(name).Width == -1)
					{
						Swaf.Application.globalApp.Log.println(Swaf.Logging.LoggingLevels.Low,
							"FileSysImageCache.processMediaFile Could not open file {0} to check size", fi.FullName);
					}
				}

				// strip off .size info, will be kept in the biz obj
				string fileName = string.Empty;
				string tmpstr = string.Empty;
				int dotPos = name.LastIndexOf(c_dot);
				if (dotPos != -1)
				{
					// fileName holds the extension with its dot, such as ".jpg", and name keeps
					// the rest.
					fileName = name.Substring(dotPos);
					name = name.Substring(0, dotPos);
				}

				Match sizeMatch = _regxSizeInfo.Match(name);
				if (sizeMatch.Success)
				{
					// The client name is regex group 1 plus the extension. Group 5 becomes the
					// description.
					name = string.Format(s_nformat, sizeMatch.Groups[1], fileName);
					tmpstr = sizeMatch.Groups[5].Value;
				}
				string imgName = Cmn.pathCombine(namePrefix, name);
				// Drops the leading separator that the folder prefix brings.
				if (imgName[0] == Path.DirectorySeparatorChar)
					imgName = imgName.Substring(1);

				// strip off the extention from the name minus ".size"
				if ((dotPos = name.LastIndexOf('.')) != -1)
					imgObj["file.name"] = name.Substring(0, dotPos);

				imgObj["name"] = imgName.Replace('\\', '/');
				imgObj["type"] = fi.Extension.Substring(1);
				imgObj["location"] = namePrefix;
				imgObj["cacheName"] = this.CacheName;
				imgObj["description"] = tmpstr;
				imgObj["file.size"] = fi.Length;
				imgObj["file.dateCreated"] = fi.CreationTimeUtc;
				imgObj["width"] = sz.Width;
				imgObj["height"] = sz.Height;


				if (previewSize != null)
				{
					string url = this.CacheName + Path.DirectorySeparatorChar + previewSize + Path.DirectorySeparatorChar + imgName;
					url = url.Replace("\\", "/");

					IBizObj scalings = getScalingOptions();
					IBizObj prevInfo = scalings["adjustments." + previewSize] as IBizObj;
					imgObj["previewUrl"] = url;
					if (prevInfo != null)
					{
						int width = (int)prevInfo["width"];
						int height = (int)prevInfo["height"];
						
						if (width == 0 || height == 0)
						{
							// calc the other dimension
							int origWidth = (int)imgObj["width"];
							int origHeight = (int)imgObj["height"];
							// A zero preview dimension is derived from the aspect ratio with
							// integer division. A width of 200 on a 640x480 image gives a height
							// of 200*480/640 = 150.
							if (width == 0)
								width = (height * origWidth)/origHeight;
							else
								height = (width * origHeight)/origWidth;
						}

						imgObj["previewWidth"] = width;
						imgObj["previewHeight"] = height;
					}
				}
			}
			catch (Exception) // non media file, ignore
			{
			}
			
		}

		// ====================================================================
		protected int indexOfDot(string s)
		{
			return s.IndexOf(c_dot);
		}

		protected int lastIndexOfDot(string s)
		{
			return s.LastIndexOf(c_dot);
		}

		// ====================================================================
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

	}  // end class
}  // end namespace
