using System;
using System.IO;

using Swaf;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Xml;

using Alronia;

namespace MediaCache
{
	public class DataAccessImageCache : BaseImageCache
	{
        public DataAccessImageCache(LineInfoXmlElement req, XmlCatalogContainerNode.NameInfo catalogName)
            : base(req, catalogName) {}

        public override IBizObjList getImages(ImageListType listOf, string fileFilters)
        { return getImages((string)null, listOf, fileFilters, DateTime.MinValue); }

		public override IBizObjList getLocations(string baseLocation)
        {
            return null;
        }

        /// <summary>
        /// Returns the extension of the original, unadjusted image whose stored name starts with
        /// the requested base name, or null if there is none.
        /// </summary>
        protected override string getOrigionalImageFileNameExt(string imageFileName)
        {
            // on the front end, we normally request resized images, and a normal image might be stored in a directory, so we need to check for them as well
            int dirChar = imageFileName.LastIndexOfAny(s_divider);
            FlexiMap criteria = new FlexiMap();

            criteria["location"] = "";
            if (dirChar != -1)
            {
                // Everything before the last divider is matched as the location, and the rest is
                // the file name.
                criteria["location"] = imageFileName.Substring(0, dirChar);
                imageFileName = imageFileName.Substring(dirChar + 1);
            }

            dirChar = imageFileName.LastIndexOf('.'); // get rid of the extension
            if (dirChar != -1)
                imageFileName = imageFileName.Substring(0, dirChar);

            // The extension is dropped and a trailing "%" wildcard is added, so "a/pic.jpg"
            // matches stored names such as "pic.png" in location "a".
            criteria["name"] = imageFileName + "%";

            string ret = "";
            string role = "Data." + (string)m_cacheOptions["getImagesMatch"];
            IBizObjList imgs = Application.currentApp.appData[role, criteria] as IBizObjList;
            foreach(IBizObj img in imgs)
            {
                // A null adjustName marks the original image. Resized copies are skipped.
                if (img["adjustName"] == null)
                {
                    ret = (string)img["name"];
                    dirChar = ret.LastIndexOf('.'); // get rid of the extension
                    if (dirChar != -1)
                        ret = ret.Substring(dirChar + 1);
                    return ret;
                }
            }
            return null;
        }

        /// <summary>
        /// retrieve the bytes of an image, scale it if desired, resize it if desired
        /// </summary>
        /// <param name="name">(the name of the image)</param>
        /// <param name="scaleOptions">The scaling options (price, imageType, details?) or null for original</param>
        /// <param name="imgAdjInfo">The image adjustment</param>
        /// <returns>collection of ImageCacheImage objects, null if no matching image</returns>
        protected override IBizObj retrieveImage(string name, IBizObj scaleOptions, IBizObj imgAdjInfo) 
        {
            return retrieveImage(name, scaleOptions, imgAdjInfo, ImageData.imageDataOnly, null); 
        }

        /// <summary>
        /// retrieve the bytes of an image, scale it if desired, resize it if desired
        /// </summary>
        /// <param name="name">(the name of the image)</param>
        /// <param name="scaleOptions">The scaling options (price, imageType, details?) or null for original</param>
        /// <param name="imgAdjInfo">The image adjustment</param>
        /// <returns>collection of ImageCacheImage objects, null if no matching image</returns>
        protected override IBizObj retrieveImage(string name, IBizObj scaleOptions, IBizObj imgAdjInfo, ImageData imageData, string previewSize)
        {
            FlexiMap criteria = new FlexiMap();
            // Name and location are split with Path, so the location uses the system separator.
            // Saves and lookups must split the same way.
            criteria["name"] = Path.GetFileName(name);
            criteria["location"] = Path.GetDirectoryName(name);
            if (scaleOptions != null)
                criteria["adjustName"] = scaleOptions["name"];
            else
                criteria["adjustName"] = null;

            string role = "Data." + (string)m_cacheOptions["getImage"];
            IBizObjList imgs = Application.currentApp.appData[role, criteria] as IBizObjList;
            if (imgs.numElements > 0)
                return imgs[0];
            else
                return null;
        }

        /// <summary>
        /// Returns false only when the stored copy for this adjustment is newer than the original.
        /// If neither is found, both times are MinValue and the result is true.
        /// </summary>
        protected override bool isScaledImageOutdated(ref string imageFileName, IBizObj scaleOptions, IBizObj imgAdjInfo)
        {
            int dirChar = imageFileName.LastIndexOfAny(s_divider);
            FlexiMap criteria = new FlexiMap();

            criteria["location"] = "";
            if (dirChar != -1)
            {
                criteria["location"] = imageFileName.Substring(0, dirChar);
                criteria["name"] = imageFileName.Substring(dirChar + 1);
            }
            else
                criteria["name"] = imageFileName;

            DateTime adjTime = DateTime.MinValue;
            DateTime imgTime = DateTime.MinValue;
            string role = "Data." + (string)m_cacheOptions["getImagesMatch"];
            IBizObjList imgs = Application.currentApp.appData[role, criteria] as IBizObjList;
            // scaleOptions must not be null here, because its name is read directly.
            string adjName = (string)scaleOptions["name"];
            foreach (IBizObj img in imgs)
            {
                string adjust = (string)img["adjustName"];
                // Among rows with the same name, the original's date and this adjustment's date
                // are picked out. Other adjustments are ignored.
                if (adjust == null)
                    imgTime = (DateTime)img["creationDate"];
                else if (adjust == adjName)
                    adjTime = (DateTime)img["creationDate"];
            }
            if (adjTime > imgTime)
                return false; // hey, its current!
            else
                return true;
        }

        protected override MediaStream retrieveImageStream(string name, IBizObj scaleOptions, IBizObj imgAdjInfo)
        {
            FlexiMap criteria = new FlexiMap();
            criteria["name"] = Path.GetFileName(name);
            if (scaleOptions != null)
                criteria["adjustName"] = scaleOptions["name"];
            else
                criteria["adjustName"] = DBNull.Value;
            criteria["location"] = Path.GetDirectoryName(name);

            string role = "Data." + (string)m_cacheOptions["getImage"];
            IBizObjList imgs = Application.currentApp.appData[role, criteria] as IBizObjList;
            
            if (imgs.numElements > 0)
            {
                return new MediaStream(imgs[0]["type"] as string,
                    ((Binary)imgs[0]["data"]).Bytes,
                    imgs[0]["name"] as string);
            }
            else
                return null;
        }

        protected override void saveImage(System.Drawing.Bitmap image, string name, IBizObj scaleOptions, IBizObj imgAdjInfo, System.Drawing.Imaging.EncoderParameters eps)
        {
            IApplication app = Application.currentApp;

            MemoryStream ms = new MemoryStream();
            // The extension without its dot picks the encoder, so the name must have an extension.
            image.Save(ms, getDesiredEncoder(Path.GetExtension(name).Substring(1)), eps);

            IBizObj imgData = app.bizObjMgr.create("ImageCacheImage");
            imgData["name"] = Path.GetFileName(name);
            // Without scale options, the type is left unset and adjustName stays empty, which
            // marks the original.
            if (scaleOptions != null)
            {
                imgData["adjustName"] = scaleOptions["name"];
                imgData["type"] = MediaStream.calcMimeType((string)scaleOptions["imageType"]);
            }
            imgData["location"] = Path.GetDirectoryName(name);
            imgData["data"] = new Binary(ms.ToArray());
            // Creation times are stored in UTC, and isScaledImageOutdated compares them with each
            // other.
            imgData["creationDate"] = DateTime.Now.ToUniversalTime();
            imgData["width"] = image.Width;
            imgData["height"] = image.Height;

            // first, check if the image exists, since if it does we need to look up the id
            string role = "Data." + (string)m_cacheOptions["getImageId"];
            IBizObjList imgs = app.appData[role, imgData] as IBizObjList;
            // Saving again replaces the stored image under its existing id, so one name, location
            // and adjustment keeps one row.
            if (imgs.numElements == 0)
            {
                // doesn't exist, so create a new guid
                imgData["id"] = new Swaf.BGuid.Guid();
                role = "Data." + (string)m_cacheOptions["addImage"];
            }
            else
            {
                imgData["id"] = imgs[0]["id"];
                role = "Data." + (string)m_cacheOptions["updateImage"];
            }

            ((INameAddressSupport)app.appData).get(role, imgData);
        }

        public override IBizObjList getImages(string dirPath, ImageListType listOf, string fileFilters, DateTime changedSince)
        {
            // All arguments are ignored, and every stored image is listed.
            string role = "Data." + (string)m_cacheOptions["getList"];
            return (IBizObjList)Application.currentApp.appData[role, new FlexiMap()];
        }

        public override IBizObjList getImages(string dirPath, ImageListType listOf, string fileFilters, DateTime changedSince, string previewSize)
        {
            return null;
        }
	}
}
