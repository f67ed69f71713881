using System;
using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using Swaf.Container;
using Alronia;

namespace MediaCache {

	/// <summary>Provides the Media Cache Framework's business rule services to the calling application.</summary>
	public class BusinessRules : BaseBizRules {

		/// <summary>This business rule retrieves the server location of the passed images file name(s).</summary>
		/// <returns>IBizObj</returns>
		public IBizObj getMediaItemDetails(IApplication app, IRuleContext context, string cacheName, string mediaName, string previewSize) {
			BaseImageCache cache = (BaseImageCache)app.appData["images." + cacheName];
			IBizObj image = cache.getImage(mediaName, null, ImageData.exifDataOnly, previewSize);
			image["location"] = image["location"].ToString().Replace(@"\", "/"); // make sure we get a nice clean / separated address. this is for URL's mainly.
			return image;
		}


		/// <summary>This business rule retrieves a list of images from a cache directory.</summary>
		public IBizObjList getImageList(IApplication app, IRuleContext context, string fromRootName, bool deep, DateTime changedSince) {
			if (fromRootName == null)
				throw new MediaCacheException("the rootname cannot be null");

			BaseImageCache cache = (BaseImageCache)app.appData["images." + fromRootName];
			ImageListType listOf = deep ? ImageListType.deepFiles : ImageListType.filesOnly;
			// request the images.
			IBizObjList images = cache.getImages(null, listOf, null, changedSince);

			return images;
		}


		/// <summary>This business rule checks to if an image is in the media cache.</summary>
		/// <returns>bool</returns>
		public bool isImageInMediaCache(IApplication app, IRuleContext context, string cacheName, string mediaName) {
			BaseImageCache cache =
				(BaseImageCache)app.appData["images." + cacheName];
			return cache.hasImageWithName(mediaName);
		}


		/// <summary>This business rule retrieves a given image. Name must be a file name with a media cache relative path.</summary>
		/// <returns>MediaStream</returns>
		public MediaStream getImage(IApplication app, IRuleContext context, string name) {
			return (MediaStream)app.appData[name, "asMediaStream"];
		}
		


		/// <summary>This business rule gets the media locations from the cache system.</summary>
		public IBizObjList getMediaLocationDirectories(IApplication app, IRuleContext context, string cacheName, bool dummy, string pathName) {
			try {
				pathName = (pathName == null) ? "" : pathName;
				BaseImageCache cache = (BaseImageCache)app.appData["images." + cacheName];
				IBizObjList list = app.bizObjMgr.createList("MediaLocation");
				IBizObj item = list.insertNew();
				item["name"] = "";
				item["fullName"] = "";
				item["childDirs"] = cache.getLocations(pathName);
				return list;
			}
			catch (Exception e) {
				throw new MediaCacheException("Error executing getMediaLocation bizRule", e);
			}
		}


		/// <summary>This business rule gets media items from a given image directory.</summary>
		public IBizObjList getMediaItemsFromDirectory(IApplication app, IRuleContext context,
													  string cacheName, ImageListType listOf, string path) {
			return getMediaItemsFromDirectoryWithPreview(app, context, cacheName, listOf, path, null);
		}


		/// <summary>This business rule gets media items from a given image directory.</summary>
		public IBizObjList getMediaItemsFromDirectoryWithPreview(IApplication app, IRuleContext context, string cacheName, ImageListType listOf, string path, string previewSize) {
			if (cacheName == null)
				throw new MediaCacheException("the cacheName cannot be null");

			try {
				BaseImageCache cache = (BaseImageCache)app.appData["images." + cacheName];
				return cache.getImages(path, listOf, null, DateTime.MinValue, previewSize);
			}
			catch (Exception e) {
				throw new MediaCacheException("Error executing getMediaItemsFromDirectory bizRule", e);
			}
		}


		/// <summary>This business rule gets the media cache's image properties (EXIF, IPTC, XMP)</summary>
		public IBizObj getImageFileInfo(IApplication app, IRuleContext context, IBizObj image) {
			if (image == null)
				throw new MediaCacheException("the image cannot be null");

			try {
				string cacheName = image["cacheName"].ToString().Substring(4);
				BaseImageCache cache = (BaseImageCache)app.appData["images." + cacheName];
				image["imageProperties"] = cache.getImageFileInfo(image["name"].ToString());
				return image;
			}			
			catch (Exception e) {
				throw new MediaCacheException("Error executing getPictureFileInfo bizRule", e);
			}
		}


		/// <summary>The media libraries of the active company (the mediaLibraries JSON service).</summary>
		public IBizObjList getCompanyMediaCacheLibraries(IApplication app, IRuleContext context) {
			FlexiMap parms = new FlexiMap();
			parms["companyId"] = ActiveCompanyId;
			return app.appData["DA.MediaCache.GetCompanyMediaCacheLibraries", parms] as IBizObjList;
		}

		/// <summary>The active company's default media library, null when it has none.</summary>
		public IBizObj getCompanyDefaultMediaCache(IApplication app, IRuleContext context) {
			foreach (IBizObj library in getCompanyMediaCacheLibraries(app, context))
				if (Convert.ToBoolean(library["isDefault"]))
					return library;
			return null;
		}

		/// <summary>This business rule gets a media cache's configuration details.</summary>
		public IBizObj getImageCacheDetails(IApplication app, IRuleContext context, string id, bool addOriginalScaling) {
			if (id == null)
				throw new MediaCacheException("the passed id cannot be null");

			try {
				IBizObj retVal = null;

				FlexiMap parms = new FlexiMap();
				parms["id"] = id;
				IBizObjList library = app.appData["Data.MediaCache.GetMediaCacheLibrary", parms] as IBizObjList;

				if (library != null && library.numElements > 0) {
					BaseImageCache cache = app.appData["images." + id] as BaseImageCache;
					retVal = cache.CacheConfig.Clone() as IBizObj;
					
					// now set the id & is default elements
					retVal["id"] = id;
					retVal["isDefault"] = library[0]["isDefault"];
					retVal.isNew = false;

					// if we need (by default for the settings screen) stick the "_original" file type scaling adjustment in.
					if (addOriginalScaling) {
						IBizObjList adjustments = retVal["scalings.[0].adjustments"] as IBizObjList;
						IBizObj scaling = adjustments.insertNew();
						scaling["name"] = "_origional";
						scaling["goodForGeneralPreview"] = false;
					}
				}

				return retVal;
			}
			catch (Exception e) {
				throw new MediaCacheException("Error executing getImageCacheDetails bizrule.", e);
			}
		}


		/// <summary>This bizRule gets the default list of media cache adjustments for copying to a new Catalog.</summary>
		public IBizObjList getDefaultMediaCacheAdjustments(IApplication app, IRuleContext context, object addOriginalScaling) {
			IBizObjList retVal = null;
			// get the default catalog's information
			IResults result = context.RuleGroup.execute(context, "getImageCacheDetails", ActiveCompany["settings.defaultMediaCatalogName"], Cmn.IsTrue(addOriginalScaling));
			IBizObj details = result.CallResults as IBizObj;
			if (details != null)
				retVal = details["scalings.[0].adjustments"] as IBizObjList;
			return retVal;
		}


		/// <summary>This business rule gets the media location directories on the server. NOTE: This does not get files just directories.</summary>
		public IBizObjList getMediaItemDirectories(IApplication app, IRuleContext context, string cacheName) {
			try {
				IBizObjList list = app.bizObjMgr.createList("MediaItemDirectory");
				IBizObj root = list.insertNew();

				// go get the mediaCache base path
				if (!Cmn.IsEmpty(cacheName)) {
					BaseImageCache c = (BaseImageCache)app.appData["images." + cacheName];
					string mediaCachePath = app.resMgr.resolve(c.CacheConfig["origionalImagesLocation"].ToString());

					// resolve to the full path. this removes and resolves the relative paths later.
					mediaCachePath = new System.IO.DirectoryInfo(mediaCachePath).FullName;

					// find out how many child dirs we have
					int numOfChildDirs = 0;
					foreach (System.IO.DirectoryInfo childDir in new System.IO.DirectoryInfo(mediaCachePath).GetDirectories()) {
						if ((childDir.Attributes & System.IO.FileAttributes.Hidden) != System.IO.FileAttributes.Hidden)
							numOfChildDirs++;
					}
					root["totalL1"] = numOfChildDirs;
					root["fileCount"] = fileCount(new System.IO.DirectoryInfo(mediaCachePath));

					// push the base path into the call.
					calcMediaItemDirectory(mediaCachePath, list, mediaCachePath.Length, cacheName);
				}

				root["parentName"] = null;
				root["name"] = "Root";
				root["keyName"] = ":";
				root["depth"] = 0;
				root["cacheName"] = cacheName;

				root.clearDirtyFlags();
				root.isNew = false;

				return list;
			}
			catch (Exception e) {
				throw new MediaCacheException("error executing getMediaItemDirectories.", e);
			}
		}


		/// <summary>Creates a new directory (parentName + name) in the cache's originals, or moves an existing one (keyName) there.
		/// Names use ':' for the separator, as getMediaItemDirectories gives them.</summary>
		public void updateMediaDirectory(IApplication app, IRuleContext context, IBizObj dir) {
			string newPath = mediaDirectoryPath(app, dir["cacheName"] as string, dir["parentName"] + ":" + dir["name"]);
			if (dir.isNew)
				System.IO.Directory.CreateDirectory(newPath);
			else
				new System.IO.DirectoryInfo(mediaDirectoryPath(app, dir["cacheName"] as string, dir["keyName"] as string)).MoveTo(newPath);
		}


		/// <summary>Deletes the directory (keyName) from the cache's originals; one that still holds files or directories throws.</summary>
		public void deleteMediaDirectory(IApplication app, IRuleContext context, IBizObj dir) {
			System.IO.Directory.Delete(mediaDirectoryPath(app, dir["cacheName"] as string, dir["keyName"] as string));
		}


		/// <summary>The full path of a directory name (":a:b") in the cache's originals.</summary>
		protected string mediaDirectoryPath(IApplication app, string cacheName, string keyName) {
			BaseImageCache c = (BaseImageCache)app.appData["images." + cacheName];
			string mediaCachePath = app.resMgr.resolve(c.CacheConfig["origionalImagesLocation"].ToString());
			return System.IO.Path.Combine(mediaCachePath, keyName.Trim(':').Replace(':', System.IO.Path.DirectorySeparatorChar));
		}


		/// <summary>The recursive call to get all of the child diretories.</summary>
		protected IBizObjList calcMediaItemDirectory(string path, IBizObjList list, int pos, string cacheName) {
			System.IO.DirectoryInfo parentDir = new System.IO.DirectoryInfo(path);

			foreach (System.IO.DirectoryInfo childDir in parentDir.GetDirectories()) {
				if ((childDir.Attributes & System.IO.FileAttributes.Hidden) != System.IO.FileAttributes.Hidden) {
					IBizObj item = list.insertNew();
					string fullName = childDir.FullName.Substring(pos).Replace(System.IO.Path.DirectorySeparatorChar, ':');
					int lastPos = fullName.LastIndexOf(':');

					if (lastPos != -1)
						item["parentName"] = fullName.Substring(0, lastPos);
					else
						item["parentName"] = null;
					item["name"] = childDir.Name;
					item["keyName"] = fullName;
					item["depth"] = calcDirectoryPosition(fullName);
					item["cacheName"] = cacheName;
					item["fileCount"] = fileCount(childDir);
					item["totalL1"] = System.IO.Directory.GetDirectories(childDir.FullName).Length;
					item["fileCount"] = fileCount(childDir);

					int numOfChildDirs = 0;
					foreach (System.IO.DirectoryInfo cDir in childDir.GetDirectories()) {
						if ((cDir.Attributes & System.IO.FileAttributes.Hidden) != System.IO.FileAttributes.Hidden)
							numOfChildDirs++;
					}
					item["totalL1"] = numOfChildDirs;

					item.clearDirtyFlags();
					item.isNew = false;

					// do the recursive thang .....
					calcMediaItemDirectory(childDir.FullName, list, pos, cacheName);
				}
			}
			
			return list;
		}


		/// <summary>gets the fileCount for a given directory</summary>
		protected int fileCount(System.IO.DirectoryInfo dir) {
			int count = 0;
			string extensions = "*.jpg;*.jpeg;*.tif;*.tiff;*.gif;*.bmp;*.png";
			string[] exts = extensions.Split(';');

			for (int i = 0; i < exts.Length; ++i)
				count += dir.GetFiles(exts[i]).Length;

			return count;
		}


		/// <summary>Calculates the "depth" of the directory based on the number of the :'s in the string</summary>
		protected int calcDirectoryPosition(string str) {
			int retVal = 0;
			for (int i = 0; i < str.Length; i++)
				if (str[i].Equals(':'))
					retVal++;
			return retVal;
		}
	}
}
