using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Crypto;
using Swaf.Xml;
using Alronia;

namespace MediaCache
{
	/// <summary>
	/// Base of the media caches of the "images" catalog ("images.NAME" is the catalog entry NAME.xml,
	/// whose root element holds the cache options). It keeps the originals and, per adjustment of
	/// its scaling, a scaled copy that is made again whenever the original is newer.
	/// "images.NAME.ADJUSTMENT.path/file.jpg" (or "images.NAME.path/file.jpg" for the original)
	/// gives the image as a MediaStream.
	/// </summary>
	public abstract class BaseImageCache : INameAddressSupport
	{
		protected static char[] s_divider = new char[] { '/', '\\' };
		/// <summary>
		/// A media file name without its extension: "name[.description][.WIDTHxHEIGHT]". Group 1 is
		/// the name, 5 the description, 2 and 3 the size.
		/// </summary>
		protected static Regex _regxSizeInfo = new Regex(@"^(?<1>[^.]+)(?:\.(?<5>.+?))??(?:\.(?<2>\d+)x(?<3>\d+))?$");

		protected IBizObj m_cacheOptions;
		protected ICrypto myCrypto;
		protected string m_cacheName;

		public BaseImageCache(LineInfoXmlElement req, XmlCatalogContainerNode.NameInfo catalogName)
		{
			IApplication app = Application.currentApp;
			System.Xml.XmlTextReader xr = new System.Xml.XmlTextReader(new StringReader(req.OuterXml));
			xr.MoveToContent();
			m_cacheOptions = Swaf.BizObj.basic.FullBizObj.createInstance(null, app.bizObjMgr.getDefinition("ImageCacheConfig"), xr);
			// The name as used in urls: "img/NAME" for the MediaCacheNamePrefix "img/".
			m_cacheName = ((IDictionary)app.appData)["MediaCacheNamePrefix"] + catalogName.CatalogEntryName;
			if (Cmn.IsTrue(m_cacheOptions["encrypted"]))
				myCrypto = (ICrypto)app.appData["sysObjs-Crypto"];
		}

		public string CacheName { get { return m_cacheName; } }

		public IBizObj CacheConfig { get { return m_cacheOptions; } }

		protected string PreviewBaseUrl { get { return m_cacheOptions["previewBaseUrl"] as string; } }

		public abstract IBizObjList getImages(ImageListType listOf, string fileFilters);
		public abstract IBizObjList getImages(string path, ImageListType listOf, string fileFilters, DateTime changedSince);
		public abstract IBizObjList getImages(string path, ImageListType listOf, string fileFilters, DateTime changedSince, string previewSize);
		public abstract IBizObjList getLocations(string baseLocation);

		protected abstract bool isScaledImageOutdated(ref string origionalName, IBizObj sizing, IBizObj imgAdjInfo);
		protected abstract string getOrigionalImageFileNameExt(string imageFileName);
		protected abstract IBizObj retrieveImage(string name, IBizObj scaleOptions, IBizObj imgAdjInfo);
		protected abstract IBizObj retrieveImage(string name, IBizObj scaleOptions, IBizObj imgAdjInfo, ImageData imageData, string previewSize);
		protected abstract MediaStream retrieveImageStream(string name, IBizObj scaleOptions, IBizObj imgAdjInfo);
		protected abstract void saveImage(Bitmap image, string name, IBizObj scaleOptions, IBizObj imgAdjInfo, EncoderParameters eps);

		public virtual bool hasImageWithName(string imgName)
		{
			return getOrigionalImageFileNameExt(imgName) != null;
		}

		// The caches that can change their originals override these.
		public virtual bool addImage(IBizObj img) { return false; }
		public virtual bool deleteImage(string name) { return false; }
		public virtual bool moveImage(string name, string newLocation) { return false; }

		/// <summary>
		/// The image with the given adjustment of the cache's scaling (null or an unknown one: the
		/// original), its scaled copy made first when needed.
		/// </summary>
		public IBizObj getImage(string name, string adjustName, ImageData imageData, string previewSize)
		{
			IBizObj scaling;
			IBizObj adj = findAdjustment(adjustName, out scaling);
			if (adj != null)
				updateScaledImage(ref name, scaling, adj);
			return retrieveImage(name, scaling, adj, imageData, previewSize);
		}

		/// <summary>
		/// As getImage, the file only; null when there is no such original.
		/// </summary>
		public MediaStream getImageStream(string name, string adjustName)
		{
			IBizObj scaling;
			IBizObj adj = findAdjustment(adjustName, out scaling);
			if (adj != null && !updateScaledImage(ref name, scaling, adj))
				return null;
			return retrieveImageStream(name, scaling, adj);
		}

		/// <summary>
		/// The properties (EXIF and the like) of the original, by tag id ("0x010F").
		/// </summary>
		public virtual IDictionary getImageFileInfo(string name)
		{
			FlexiMap props = new FlexiMap();
			using (MediaStream ms = retrieveImageStream(name, null, null))
			{
				if (ms == null)
					return props;
				try
				{
					using (Image img = Image.FromStream(ms.DataStream, false, false))
						foreach (PropertyItem p in img.PropertyItems)
							props[string.Format("0x{0:X4}", p.Id)] = propertyValue(p);
				}
				catch (ArgumentException) // not an image
				{
				}
			}
			return props;
		}

		protected static object propertyValue(PropertyItem p)
		{
			if (p.Value == null || p.Value.Length == 0)
				return null;
			switch (p.Type)
			{
				case 2: return Encoding.ASCII.GetString(p.Value).TrimEnd('\0');
				case 3: return BitConverter.ToUInt16(p.Value, 0);
				case 4: return BitConverter.ToUInt32(p.Value, 0);
				case 5:
					uint den = BitConverter.ToUInt32(p.Value, 4);
					return den == 0 ? 0.0 : (double)BitConverter.ToUInt32(p.Value, 0) / den;
				default: return BitConverter.ToString(p.Value);
			}
		}

		/// <summary>
		/// The cache's scaling: the first of its "scalings".
		/// </summary>
		protected IBizObj getScalingOptions()
		{
			return m_cacheOptions["scalings.[0]"] as IBizObj;
		}

		protected IBizObj findAdjustment(string adjustName, out IBizObj scaling)
		{
			scaling = getScalingOptions();
			IBizObj adj = (adjustName == null || scaling == null) ? null : scaling["adjustments." + adjustName] as IBizObj;
			if (adj == null)
				scaling = null;
			return adj;
		}

		/// <summary>
		/// Makes the scaled copy again when the original is newer. False when there is no original.
		/// </summary>
		protected bool updateScaledImage(ref string name, IBizObj scaling, IBizObj adj)
		{
			lock (this)
			{
				if (!isScaledImageOutdated(ref name, scaling, adj))
					return true;
				using (MediaStream orig = retrieveImageStream(name, null, null))
				{
					if (orig == null)
						return false;
					using (Bitmap src = new Bitmap(orig.DataStream))
					using (Bitmap scaled = scaleBitmap(src, Convert.ToInt32(adj["width"]), Convert.ToInt32(adj["height"])))
						saveImage(scaled, name, scaling, adj, null);
				}
				return true;
			}
		}

		/// <summary>
		/// A copy that fits in width x height, keeping the proportions; 0 leaves that side free.
		/// </summary>
		protected static Bitmap scaleBitmap(Bitmap src, int width, int height)
		{
			double scale = 1;
			if (width > 0 && height > 0)
				scale = Math.Min((double)width / src.Width, (double)height / src.Height);
			else if (width > 0)
				scale = (double)width / src.Width;
			else if (height > 0)
				scale = (double)height / src.Height;

			int w = Math.Max(1, (int)Math.Round(src.Width * scale));
			int h = Math.Max(1, (int)Math.Round(src.Height * scale));
			Bitmap bm = new Bitmap(w, h);
			using (Graphics g = Graphics.FromImage(bm))
			{
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.DrawImage(src, 0, 0, w, h);
			}
			return bm;
		}

		/// <summary>
		/// The encoder for a file extension ("jpg", "png"...); JPEG for unknown ones.
		/// </summary>
		protected static ImageCodecInfo getDesiredEncoder(string extension)
		{
			string ext = "*." + extension.ToUpperInvariant();
			ImageCodecInfo jpeg = null;
			foreach (ImageCodecInfo codec in ImageCodecInfo.GetImageEncoders())
			{
				if (Array.IndexOf(codec.FilenameExtension.ToUpperInvariant().Split(';'), ext) != -1)
					return codec;
				if (codec.FormatID == ImageFormat.Jpeg.Guid)
					jpeg = codec;
			}
			return jpeg;
		}

		/// <summary>
		/// The size a media file name carries ("red.640x480.jpg"), or -1 x -1.
		/// </summary>
		protected static Size getSizeFromFileName(string fileName)
		{
			Match m = _regxSizeInfo.Match(Path.GetFileNameWithoutExtension(fileName));
			if (m.Success && m.Groups[2].Success)
				return new Size(int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value));
			return new Size(-1, -1);
		}

		/// <summary>
		/// Prepares a new original before it is stored: a .bmp becomes a .jpg and, unless the
		/// MediaCacheOptions say otherwise, an image larger than the largest adjustment is shrunk
		/// to it. Files that are no image are left as they are.
		/// </summary>
		protected virtual IBizObj processOriginalImage(IBizObj img)
		{
			string name = img["file.name"] + "";
			bool isBmp = name.EndsWith(".bmp", StringComparison.CurrentCultureIgnoreCase);
			MediaCacheConfigPartner options = ((IDictionary)Application.currentApp.appData)["sysObjs-MediaCache"] as MediaCacheConfigPartner;
			bool resize = options == null || options.ResizeOriginalToLargestSizing;
			Binary data = img["file.data"] as Binary;
			if (data == null || !(isBmp || resize))
				return img;

			int maxWidth = 0, maxHeight = 0;
			IBizObj scaling = getScalingOptions();
			if (resize && scaling != null)
				foreach (IBizObj adj in (IBizObjList)scaling["adjustments"])
				{
					maxWidth = Math.Max(maxWidth, Convert.ToInt32(adj["width"]));
					maxHeight = Math.Max(maxHeight, Convert.ToInt32(adj["height"]));
				}

			Bitmap src;
			try
			{
				src = new Bitmap(new MemoryStream(data.Bytes));
			}
			catch (ArgumentException) // not an image
			{
				return img;
			}
			using (src)
			{
				bool shrink = (maxWidth > 0 && src.Width > maxWidth) || (maxHeight > 0 && src.Height > maxHeight);
				if (!shrink && !isBmp)
					return img;
				if (isBmp)
					name = name.Substring(0, name.Length - 3) + "jpg";
				MemoryStream ms = new MemoryStream();
				using (Bitmap bm = shrink ? scaleBitmap(src, maxWidth, maxHeight) : new Bitmap(src))
					bm.Save(ms, getDesiredEncoder(Path.GetExtension(name).Substring(1)), null);
				img["file.name"] = name;
				img["file.data"] = new Binary(ms.ToArray());
			}
			return img;
		}

		#region INameAddressSupport Members
		public object get(string name)
		{
			return get(name, new object[0]);
		}

		public object get(string name, object oneArg)
		{
			return get(name, new object[] { oneArg });
		}

		/// <summary>
		/// No name: the cache itself. "ADJUSTMENT.path/file.jpg": the scaled image, else the
		/// original, as a MediaStream ("asMediaStream").
		/// </summary>
		public object get(string name, params object[] p)
		{
			if (name == null || name.Length == 0)
				return this;
			int pos = name.IndexOf('.');
			IBizObj scaling;
			if (pos != -1 && findAdjustment(name.Substring(0, pos), out scaling) != null)
				return getImageStream(name.Substring(pos + 1), name.Substring(0, pos));
			return getImageStream(name, null);
		}

		public void put(string name, object newValue)
		{
			throw new NotSupportedException("The media cache is read by name only");
		}

		public void put(string nameAddress, object val, object extraInfo)
		{
			put(nameAddress, val);
		}

		public bool isGetOnly { get { return true; } }

		public XmlSerializationSupport SerializationSupport { get { return XmlSerializationSupport.None; } }

		public string Xml { get { return null; } }

		public string getXml(string options)
		{
			return null;
		}

		public bool containsField(string nameAddress)
		{
			return hasImageWithName(nameAddress);
		}

		public IEnumerator GetEnumerator()
		{
			return new object[0].GetEnumerator();
		}
		#endregion
	}
}
