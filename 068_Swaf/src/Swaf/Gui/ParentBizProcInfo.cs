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
		/// Use this method egarly to tell when to expire your contents.
		/// </summary>
		public void parentChanged()
		{
			ParentSelectedBizObjFieldValueCache = null;
		}

		public bool UseCache = true;

		public string DataId,
			ParentId,
			ParentSelectedBizObjFieldName;

		public bool CompleteParentDependency;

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
