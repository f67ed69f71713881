/*
 * Shows two related business-object lists, a master list and a base list, as one list whose view
 * depends on the display option. In blended and mlOnly modes, positions and searches follow the
 * master list. Blended mode first looks for a matching base record. When no base record is found,
 * the master itself is returned if both lists share a type; otherwise a new base object is built
 * that points at the master. In base-only mode the base list is used directly, and the matching
 * master is attached to each record read by index.
 */
using System;

using System.Xml;

using Swaf.Cache;
using Swaf.Container;
using Swaf.Logging;
using Swaf.BizObj.basic;

namespace Swaf.BizObj
{
	public class MasterBaseBizObjList : BaseBizObjList
	{
		/// <summary>
		/// The display option decides which list drives the indexer, numElements and search;
		/// UsingMaster is true for blended and mlOnly.
		/// </summary>
		protected MasterBaseBizObjListDisplayOption m_displayOption = MasterBaseBizObjListDisplayOption.blended;
		protected IBizObjList m_masterList;
		protected IBizObjList m_baseList;
		/// <summary>
		/// Holds the cached blank base object that getNewBaseBizObj reuses when cloneMasterIfNew is
		/// false; Clear resets it.
		/// </summary>
		protected IBizObj m_newBaseListTypeBizObj=null;
		/// <summary>
		/// This is the name of the base-object field that holds the master record. Searches join it
		/// with the master key names, for example "owner.id" for the field name "owner" and key
		/// "id".
		/// </summary>
		protected string m_baseListFieldNameforMaster;
		/// <summary>
		/// True only when both object type names are equal and no master field name is given. In
		/// that case the two lists share keys and a master can stand in for a missing base record.
		/// </summary>
		protected bool m_areSameTypes;

		protected CreateBlankBase m_blankCreator;

		public MasterBaseBizObjList (MasterBaseBizObjListDisplayOption dispOption
																, IBizObjList masterList
																, IBizObjList baseList
																, string baseListFieldNameforMaster
																, CreateBlankBase blankCreator)
			          : base (baseList.Name, baseList.objectType)
		{
			m_displayOption = dispOption;
			m_masterList = masterList;

			m_baseList = baseList;
			m_areSameTypes = (m_masterList.objectType.Name == m_baseList.objectType.Name) 
			               && (baseListFieldNameforMaster == null);

			m_baseListFieldNameforMaster = baseListFieldNameforMaster;
			m_blankCreator = blankCreator;					
		}

		public override IBizObj this[int index]
		{
			get 
			{
				IBizObj rez=null;
				if (UsingMaster)
				{
					// When the master list is in use, the index counts master entries, which
					// matches numElements in these modes.
					IBizObj master=m_masterList[index];
					
					// Only blended mode tries to find a base match; in mlOnly mode rez stays null
					// and the fallback below decides the result.
					if(m_displayOption==	MasterBaseBizObjListDisplayOption.blended)
					{
						//get a similar object from the baseList
						
						if (m_areSameTypes)
						{
							// just find the baseList record with the same key
							rez=m_baseList.search(m_baseList.objectType.KeyFieldNames,master.KeyValue);
						}
						else 
						{
							// get the value in the fieldName variable and find the matching record in baseList
							rez = m_baseList.search(m_baseListFieldNameforMaster + "." + master.type.KeyFieldNames, master.KeyValue, false);
						}
					}

					// Fallback when no base record matched the master at this position.
					if (rez == null)
					{
						if(m_areSameTypes)
						{
							// For lists of the same type, the master record itself is returned in
							// place of a base record.
							rez = master;
						}
						else 
						{
							// create a secondary record
							rez=getNewBaseBizObj(true);

							// set the record's new pointers (we don't want to fill in its other fields).
							rez.put(m_baseListFieldNameforMaster, master);
							// A fresh object is made on every such read because
							// getNewBaseBizObj(true) skips the cache. Only the master pointer and
							// key are set on it, and it is not added to the base list.
							rez.put(rez.type.KeyFieldNames, master.KeyValue);
						}
					}
				} 
				else 
				{
					// In base-only mode the index counts base entries.
					rez=m_baseList[index];
					
					// Writes the master pointer into the base record itself, so the record
					// returned from the base list is changed in place.
					if ((m_masterList!=null) && (!m_areSameTypes))
					{
						// add pointers
						IBizObj master=m_masterList.search(m_masterList.objectType.KeyFieldNames, rez.KeyValue);
						if (master!=null)
						{
							rez.put(m_baseListFieldNameforMaster,master);
						}
					}
				}


				return rez; 
			}
			set
			{
				throw new Exception("The method or operation is not implemented.");
			}
		}

		protected bool UsingMaster
		{
			get
			{return m_displayOption == MasterBaseBizObjListDisplayOption.blended || 
			 m_displayOption == MasterBaseBizObjListDisplayOption.mlOnly;}
		}

		public MasterBaseBizObjListDisplayOption MasterVisibility
		{
			get{return m_displayOption;}
			set{m_displayOption=value;}
		}

		public IBizObjList BaseList{
			get{
				return m_baseList;
			}
		}

		public IBizObjList MasterList
		{
			get{return m_masterList;}
			set{m_masterList=value;}
		}

		/// <summary>
		/// With cloneMasterIfNew true, a new object is always built and the cache is left alone.
		/// With it false, the first call builds the object and caches it, and later calls return
		/// that same instance.
		/// </summary>
		protected IBizObj getNewBaseBizObj(bool cloneMasterIfNew)
		{			
			IBizObj rez=m_newBaseListTypeBizObj;
			if (m_newBaseListTypeBizObj==null || cloneMasterIfNew )
			{
			if(m_blankCreator==null)
				{
				// Without a blank creator, a new object of the base list's type name is created
				// through the application's business-object manager.
				rez= Application.currentApp.bizObjMgr.create(m_baseList.objectType.Name);
				}
			else
				{
				rez = m_blankCreator();
				}
			}
			if(!cloneMasterIfNew){
				m_newBaseListTypeBizObj=rez;
			}
			return rez;
		}

		public override IBizObj insertNew()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// The count follows the same list as the indexer, so indexes 0 to numElements-1 are valid
		/// in the current mode.
		/// </summary>
		public override int numElements
		{
			get{
				if(!UsingMaster)
				{
					return m_baseList.numElements;
				}
				return m_masterList.numElements;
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
  
		public override string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly,
				bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly,
				bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void removeAt(int index)
		{
			throw new Exception("The method or operation is not implemented.");
		}
		public override IBizObjCursor createCursor()
		{
			return new FullBizObjCursor(this);			
		}

		public override IBizObj search(string fieldList, object matchValue, bool findNearestMatch)
		{
			return search(fieldList, matchValue, findNearestMatch, false);
		}

		public override IBizObj search(string fieldList, object matchValue)
		{
			return search(fieldList, matchValue, false, false);
		}
	
		/// <summary>
		/// Searches the master list by the given fields first. A master hit is then mapped to a
		/// base record, either by key or through the master field. Otherwise the base list is
		/// searched by the same fields and value.
		/// </summary>
		public virtual IBizObj search(string fieldList, object matchValue, bool findNearestMatch, bool cloneMasterIfNew)
		{
			IBizObj rez=null;

			if (UsingMaster)
			{
				IBizObj masterMatch=null;
				// The master search runs only when the master list exists, is not empty and its
				// first entry is not null; otherwise masterMatch stays null.
				if (m_masterList!=null && m_masterList.Count>0 && m_masterList[0]!=null)
				{
					// search by whatever matched
					masterMatch=m_masterList.search(fieldList,matchValue,findNearestMatch);
				}
				if(m_displayOption==	MasterBaseBizObjListDisplayOption.blended)
				{
					// With no master match, the base list is searched by the same fields and value.
					if (m_areSameTypes || masterMatch == null)
					{
						// find the matching record in Base/secondary list,
						//	assume the keys match
						rez = masterMatch == null ?
							m_baseList.search(fieldList,matchValue,findNearestMatch) :
							m_baseList.search(m_baseList.objectType.KeyFieldNames,masterMatch.KeyValue);
					}
					else 
					{
						// find the matching record in baseList
						rez=m_baseList.search(m_baseListFieldNameforMaster+"."+masterMatch.type.KeyFieldNames,
									  masterMatch.KeyValue,false);
					}
				}

				// With no base hit, the result is the master for lists of the same type, a new
				// pointer-only base object when a master matched, or null otherwise.
				if (rez==null)
				{
					if(m_areSameTypes)
					{
						rez=masterMatch;
					}
					else if(masterMatch!=null) 
					{
						// create a secondary record if needed
						rez=getNewBaseBizObj(cloneMasterIfNew);
						// The same two puts as in the indexer, so search results and indexed items
						// look alike.
						rez.put(m_baseListFieldNameforMaster, masterMatch);
						rez.put(rez.type.KeyFieldNames, masterMatch.KeyValue);
					}
				}
			}
			else
				{
					// search on the secondary
					rez=m_baseList.search(fieldList, matchValue, findNearestMatch);
				}

			return rez;
		}
	
		public override object Clone()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Empties both lists.
		/// </summary>
		public override void Clear()
		{
			// The master list may be null, for example after MasterList is set to null, so only
			// the base list is cleared unconditionally.
			m_baseList.Clear();
			if(m_masterList!=null)
				m_masterList.Clear();
			m_newBaseListTypeBizObj=null;
		}
	}
}
