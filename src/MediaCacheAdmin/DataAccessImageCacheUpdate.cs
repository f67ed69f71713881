/*
 * Image cache access that deletes nothing and adds an image by running the data request named
 * Data. plus the cache's addImage option, returning false either way.
 */
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using MediaCache;
using Alronia;
using Swaf.Xml;

namespace MediaCacheAdmin {
	public class DataAccessImageCacheUpdate : DataAccessImageCache {
		public DataAccessImageCacheUpdate(LineInfoXmlElement req, XmlCatalogContainerNode.NameInfo catalogName) : base(req, catalogName) {}
		public override bool deleteImage(string name) { return false; }
		public override bool addImage(IBizObj img) {
			string updateRuleName = "Data." + (string) m_cacheOptions["addImage"];
			// The request's result is discarded; it runs only for its effect.
			Application.currentApp.appData.get(updateRuleName, img);
			return false;
		}
	}
}
