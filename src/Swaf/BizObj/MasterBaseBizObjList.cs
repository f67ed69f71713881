using System;

using Swaf.Container;

namespace Swaf.BizObj
{
	/// <summary>
	/// Shows a base list through a master list: depending on the display option, entries come from
	/// the master with matching base objects blended in, or from the base list linked back to
	/// master entries.
	/// </summary>
	public class MasterBaseBizObjList : BaseBizObjList
	{
		/// <summary>
		/// f(this virtual object index) -> ( real object of master list, OR real object of base list )
		/// </summary>
		public override IBizObj this[int index]
		{
			get 
			{
				IBizObj ofIndex = null;
				if( UsingMaster )
				{
					// In master modes, numbering and order follow the master list.
					IBizObj masterObj = m_masterList[index];
					IBizObj baseObj = null;
					// look on cur page first - see comments in MasterBaseBizObjListDisplayOption enum
					if(m_displayOption == MasterBaseBizObjListDisplayOption.blended)
						if(m_areSameTypes)
							baseObj = m_baseList.search( m_baseList.objectType.KeyFieldNames, masterObj.KeyValue );
						else
							baseObj = m_baseList.search( m_baseListFieldNameforMaster + "." + masterObj.type.KeyFieldNames, masterObj.KeyValue, false );

					// A master entry with no base match is shown as itself when the types are the
					// same, or as a new blank base object linked to it.
					if(baseObj == null)
						if(m_areSameTypes) // same types, just use master obj itself
							baseObj = masterObj;
						else
						{
							// types aren't the same so just create another obj, and then create a field from the master obj named the master obj type name,
							// and then the key of the new obj set to the master key value
							// i.e. we ended up creating a obj where org_master_type == org_master_type and org_namd/org_nick == org_namd/org_nick of master obj
							baseObj = getNewBaseBizObj(true);
							((INameAddressSupport) baseObj).put(m_baseListFieldNameforMaster, masterObj);
							((INameAddressSupport) baseObj).put(baseObj.type.KeyFieldNames, masterObj.KeyValue);

						}

					ofIndex = baseObj;
				}
				else
				{
					ofIndex = m_baseList[index];

					// if base isn't real type, or master isn't null, then add a link to master
					if(m_masterList != null && ! m_areSameTypes)
					{
						IBizObj masterObj = m_masterList.search(m_masterList.objectType.KeyFieldNames, ofIndex.KeyValue);
						if(masterObj != null)
							((INameAddressSupport) ofIndex).put(m_baseListFieldNameforMaster, masterObj);
					}
				}

				return ofIndex; 
			}
			set 
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		public MasterBaseBizObjList( MasterBaseBizObjListDisplayOption dispOption, IBizObjList masterList, IBizObjList baseList, string baseListFieldNameforMaster, CreateBlankBase blankCreator ) : base( baseList.Name, baseList.objectType )
		{
			m_displayOption = dispOption;
			m_masterList = masterList;
			m_baseList = baseList;
			// The lists count as the same type only when the type names match and no link field is
			// given.
			m_areSameTypes = m_masterList.objectType.Name == m_baseList.objectType.Name && baseListFieldNameforMaster == null;
			m_baseListFieldNameforMaster = baseListFieldNameforMaster;
			m_blankCreator = blankCreator;
		}

		protected bool UsingMaster
		{
			get
			{
				return m_displayOption == MasterBaseBizObjListDisplayOption.blended || m_displayOption == MasterBaseBizObjListDisplayOption.mlOnly;
			}
		}

		#region protected member variables

		protected IBizObjList m_masterList = null;
		protected IBizObjList m_baseList = null;
		protected IBizObj m_newBaseListTypeBizObj = null;
		protected string m_baseListFieldNameforMaster = null;
		protected bool m_areSameTypes = false;
		protected MasterBaseBizObjListDisplayOption m_displayOption = MasterBaseBizObjListDisplayOption.blended;
		protected CreateBlankBase m_blankCreator  = null;

		#endregion

		public MasterBaseBizObjListDisplayOption MasterVisibility
		{
			get
			{
				return m_displayOption;
			}
			set
			{
				m_displayOption = value;
			}
		}

		public IBizObjList BaseList
		{
			get
			{
				return m_baseList;
			}
		}

		public IBizObjList MasterList
		{
			get
			{
				return m_masterList;
			}
			set
			{
				m_masterList = value;
			}
		}

		protected IBizObj getNewBaseBizObj(bool cloneMasterIfNew)
		{
			IBizObj newObj = m_newBaseListTypeBizObj;
			// With cloneMasterIfNew a fresh object is made each time and not cached; otherwise one
			// blank is created once and reused.
			if(m_newBaseListTypeBizObj == null || cloneMasterIfNew)
				if(m_blankCreator == null)
					newObj = Application.currentApp.bizObjMgr.create(m_baseList.objectType.Name);
				else 
					newObj = m_blankCreator();
			if(! cloneMasterIfNew)
				m_newBaseListTypeBizObj = newObj;
			return newObj;
		}

		public override IBizObj insertNew()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override int numElements
		{
			get
			{
				return UsingMaster ?
					m_masterList.numElements : m_baseList.numElements;
			}
		}

		public override IBizObj insertNewMakeCopy(IBizObj obj)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void refresh()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override string getXml(string name, string decoInfo, bool setOnly,
			bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, 
			bool getSysVals, System.Xml.XmlTextWriter xmlOut)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override string getXml(string name, bool setOnly,
			bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, 
			bool getSysVals, System.Xml.XmlTextWriter xmlOut)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void removeAt(int index)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override IBizObjCursor createCursor()
		{
			return new basic.FullBizObjCursor(this);
		}


		public override IBizObj search(string fieldList, object matchValue, bool findNearestMatch)
		{
			return search(fieldList, matchValue, findNearestMatch, false);
		}

		public override IBizObj search(string fieldList, object matchValue)
		{
			return search(fieldList, matchValue, false, false);
		}
		public virtual IBizObj search(string fieldList, object matchValue, bool findNearestMatch, bool cloneMasterIfNew)
		{
			IBizObj foundObj = null;
			if(UsingMaster)
			{
				// first we search the master list, find the match and then search the base
				// list using the master key, rather than the searched-for field
				IBizObj masterObj = null;
	
				// The master is searched only if it is non-null and has a non-null first entry.
				if(m_masterList != null && m_masterList.Count > 0 && m_masterList[0] != null)
					masterObj = m_masterList.search(fieldList, matchValue, findNearestMatch);

				if(m_displayOption == MasterBaseBizObjListDisplayOption.blended)
					if(m_areSameTypes || masterObj == null)
						foundObj = masterObj == null ?
							m_baseList.search( fieldList, matchValue, findNearestMatch ) :
							m_baseList.search( m_baseList.objectType.KeyFieldNames, masterObj.KeyValue );
					else
						foundObj = m_baseList.search( m_baseListFieldNameforMaster + "." + masterObj.type.KeyFieldNames, masterObj.KeyValue, false );

				// Outside blended mode foundObj is still null here, so the result comes from the
				// master object or a new linked blank.
				if(foundObj == null)
					if(m_areSameTypes) // just use whatever the master obj was, since both are of the same type
						foundObj = masterObj;
					else if(masterObj != null)
					{
						// create a new base list obj linked to the master obj
						foundObj = getNewBaseBizObj(cloneMasterIfNew);
						((INameAddressSupport) foundObj).put(m_baseListFieldNameforMaster, masterObj);
						((INameAddressSupport) foundObj).put(foundObj.type.KeyFieldNames, masterObj.KeyValue);
					}
			}
			else
			{
				foundObj = m_baseList.search(fieldList, matchValue, findNearestMatch);
			}

			return foundObj;
		}

		public override object Clone()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void Clear()
		{
			m_baseList.Clear();
			if(m_masterList != null)
				m_masterList.Clear();
			m_newBaseListTypeBizObj = null;
		}
	}
}
