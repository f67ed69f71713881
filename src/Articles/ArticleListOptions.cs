using System;
using Swaf;
using Swaf.Container;
using Guid = Swaf.BGuid.Guid;

namespace Articles
{
	/// <summary>
	/// Options for retrieving a list of articles; the keys are the ones the article list query reads.
	/// </summary>
	public class ArticleListOptions : FlexiMap
	{
		/// <summary>Get/Set the parent of the list: a Guid or a unique title</summary>
		public object ParentId {
			set { put ("parentId", value); }
			get { return get ("parentId"); }
		}

		/// <summary>Get/Set the company id to retrieve articles for</summary>
		public Guid CompanyId {
			set { put ("companyId", value); }
			get { return get ("companyId") as Guid; }
		}

		/// <summary>Get/Set the object tree name</summary>
		public string ObjectTreeName {
			set { put ("objectTreeName", value); }
			get { return (string)get ("objectTreeName"); }
		}

		/// <summary>Get/Set the biz object type to return</summary>
		public string BizObjType {
			set { put ("BizObjType", value); }
			get { return (string)get ("BizObjType"); }
		}
		/// <summary>Get/Set the biz object collection type to return</summary>
		public string BizObjTypeCol {
			set { put ("BizObjTypeCol", value); }
			get { return (string)get ("BizObjTypeCol"); }
		}

		/// <summary>Get/Set the base article type</summary>
		public string BaseArticleType {
			set { put ("baseArticleType", value); }
			get { return (string)get ("baseArticleType"); }
		}
		/// <summary>Get/Set the level of detail of each listed article</summary>
		public DetailLevel Details {
			set { put ("listDetailLevel", value); }
			get { return (DetailLevel)get ("listDetailLevel"); }
		}
		/// <summary>Get/Set the flag to include article translations</summary>
		public bool IncludeTranslations {
			set { put ("includeTranslations", value); }
			get { return Cmn.IsTrue (get ("includeTranslations")); }
		}
		/// <summary>Get/Set the flag to include the article counts</summary>
		public bool IncludeCounts {
			set { put ("includeCounts", value); }
			get { return Cmn.IsTrue (get ("includeCounts")); }
		}
		/// <summary>Get/Set the flag to include the parent itself in the list</summary>
		public bool IncludeSelf {
			set { put ("includeSelf", value); }
			get { return Cmn.IsTrue (get ("includeSelf")); }
		}
		/// <summary>Get/Set the flag to list the whole tree below the parent, not just its children</summary>
		public bool EntireTree {
			set { put ("entireTree", value); }
			get { return Cmn.IsTrue (get ("entireTree")); }
		}
		/// <summary>Get/Set the flag to indicate if the cache name(s) in the article summary have leading directories stripped out or not</summary>
		public bool StripLeading {
			set { put ("stripLeading", value); }
			get { return !Cmn.IsFalse (get ("stripLeading")); }
		}
		/// <summary>Get/Set the flag to count depths from the parent instead of the tree root</summary>
		public bool ResetDepth {
			// The list query takes this flag as the string "true".
			set { put ("resetDepth", value.ToString ()); }
			get { return Cmn.IsTrue (get ("resetDepth")); }
		}
		/// <summary>Get/Set the cache name to store attachments and thumbnails in</summary>
		public string DefaultMediaCacheName {
			set { put ("defaultCacheName", value); }
			get { return (string)get ("defaultCacheName"); }
		}
		/// <summary>Get/Set the flag to return one page of the list</summary>
		public bool IsPaging {
			set { put ("isPaging", value); }
			get { return Cmn.IsTrue (get ("isPaging")); }
		}
		/// <summary>Get/Set the number of articles in a page</summary>
		public int PageSize {
			set { put ("pageSize", value); }
			get { return get ("pageSize") is int ? (int)get ("pageSize") : 0; }
		}
		/// <summary>Get/Set the page to return</summary>
		public int CurrentPage {
			set { put ("currentPage", value); }
			get { return get ("currentPage") is int ? (int)get ("currentPage") : 0; }
		}
		/// <summary>Get/Set the text to search the articles for</summary>
		public string SearchText {
			set { put ("searchText", value); }
			get { return (string)get ("searchText"); }
		}
		/// <summary>Get/Set the edit session whose pending changes are listed</summary>
		public Guid EditSessionId {
			set { put ("editSessionId", value); }
			get { return get ("editSessionId") as Guid; }
		}
		/// <summary>Get/Set the id of the current item of the list</summary>
		public Guid CurrentItemId {
			set { put ("currentItemId", value); }
			get { return get ("currentItemId") as Guid; }
		}
		/// <summary>Get/Set the flag asking the query to set CurrentItemIndex</summary>
		public bool FindCurrentItemIndex {
			set { put ("findCurrentItemIndex", value); }
			get { return Cmn.IsTrue (get ("findCurrentItemIndex")); }
		}
		/// <summary>Get/Set the index of CurrentItemId in the list; -1 when not found</summary>
		public int CurrentItemIndex {
			set { put ("currentItemIndex", value); }
			get { return get ("currentItemIndex") is int ? (int)get ("currentItemIndex") : -1; }
		}
	} //class ArticleListOptions
}//namespace Articles
