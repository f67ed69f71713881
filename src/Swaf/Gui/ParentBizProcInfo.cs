namespace Swaf.Gui
{
	/// <summary>
	/// Describes how a child business process ties to a parent's selected business object and
	/// whether the parent's field value may be cached.
	/// </summary>
	public class ParentBizProcInfo
	{
		public ParentBizProcInfo(string dataId, string parentId, string parentFieldName, bool fullDependency, bool useCache)
		{
			DataId = dataId;
			ParentId = parentId;
			ParentSelectedBizObjFieldName = parentFieldName;
			CompleteParentDependency = fullDependency;
			UseCache = useCache;
		}

		/// <summary>
		/// A fullData dependency is a complete parent dependency; meta is extra information on the
		/// parent for the child process.
		/// </summary>
		public ParentBizProcInfo(string dataId, string parentId, string parentFieldName, string meta, ParentBizProcDependency dependency, bool useCache)
			: this(dataId, parentId, parentFieldName, dependency == ParentBizProcDependency.fullData, useCache)
		{
			Meta = meta;
		}

		/// <summary>
		/// Use this method egarly to tell when to expire your contents.
		/// </summary>
		/// <summary>
		/// From a &lt;ParentBizProc dataId id fieldName fullDependency cacheValue meta&gt; element of a
		/// business process's offline state; genDataId is the dataId when the element has none.
		/// </summary>
		public ParentBizProcInfo(System.Xml.XmlElement info, string genDataId)
			: this(info.HasAttribute("dataId") ? info.GetAttribute("dataId") : genDataId,
				info.HasAttribute("id") ? info.GetAttribute("id") : null,
				info.HasAttribute("fieldName") ? info.GetAttribute("fieldName") : null,
				info.HasAttribute("fullDependency") && bool.Parse(info.GetAttribute("fullDependency")),
				!info.HasAttribute("cacheValue") || bool.Parse(info.GetAttribute("cacheValue")))
		{
			if (info.HasAttribute("meta"))
				Meta = info.GetAttribute("meta");
		}

		public void parentChanged()
		{
			ParentSelectedBizObjFieldValueCache = null;
		}

		public bool UseCache = true;

		public string DataId,
			ParentId,
			ParentSelectedBizObjFieldName;

		public bool CompleteParentDependency;

		public string Meta;

		protected object m_parentSelectedBizObjFieldValueCache = null;

		/// <summary>
		/// When UseCache is false the getter always returns null and the setter discards the value,
		/// so callers must be ready to re-read the parent field each time.
		/// </summary>
		public object ParentSelectedBizObjFieldValueCache
		{
			get
			{
				if (!UseCache)
				{
					return null;
				}
				else
				{
					return m_parentSelectedBizObjFieldValueCache;
				}
			}
			set
			{
				if (UseCache)
				{
					m_parentSelectedBizObjFieldValueCache = value;
				}
			}
		}
	}
}
