using Swaf;
using Swaf.BizObj;
using Swaf.BizRule;
using MediaCache;

namespace MediaCacheAdmin {
	/// <summary>
	/// Changes the originals of a media cache ("images." + cacheName); the caches that can change
	/// them are the *Update ones.
	/// </summary>
	public class BusinessRules : Alronia.BaseBizRules {
		public bool addImage(IApplication app, IRuleContext context, string cacheName, IBizObj image) {
			return ((BaseImageCache)app.appData["images." + cacheName]).addImage(image);
		}

		/// <summary>Deletes the originals of the images (by their "name") and their scaled copies.</summary>
		public void removeImages(IApplication app, IRuleContext context, string cacheName, IBizObjList images) {
			BaseImageCache cache = (BaseImageCache)app.appData["images." + cacheName];
			foreach (IBizObj image in images)
				cache.deleteImage((string)image["name"]);
		}

		public void moveImagesToDirectory(IApplication app, IRuleContext context, string cacheName, IBizObjList images, string dirName) {
			BaseImageCache cache = (BaseImageCache)app.appData["images." + cacheName];
			foreach (IBizObj image in images)
				cache.moveImage((string)image["name"], dirName);
		}
	}
}
