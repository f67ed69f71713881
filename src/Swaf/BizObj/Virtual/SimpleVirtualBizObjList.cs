using System;
using System.Collections.Generic;

namespace Swaf.BizObj.Virtual
{
	#region class SimpleVirtualBizObjList
	
	/// <summary>
	/// This list should be used for lazy loading purposes, when actual
	/// size is not known.  The actual size may or may not be Known.
	/// as well, you would use this semi-virutal list if you wanted
	/// to cache n pages in memory, which can be a large number
	/// </summary>
	public class SimpleVirtualBizObjList : BaseBizObjList
	{
		/// <summary>
		/// Names of the rules that fetch one page and, optionally, the total count.
		/// </summary>
		protected string m_getGroupBizRule = null;
		protected string m_getTotalCountBizrule = null;
		protected int m_pageSize = 20;
		protected int m_currentPage = 0;
		/// <summary>
		/// Without a count rule the total starts as a guess of 1000 and is refined as pages load;
		/// with one it is -1 until first fetched.
		/// </summary>
		protected int m_lastTotalCount = s_defaultCount;
		protected static int s_defaultCount = 1000;

		protected IBizObjList m_pageData = null;
		protected object[] m_getRuleParams = null;
		protected object[] m_getCountParams;

		protected Dictionary<int, IBizObjList> m_pages = new Dictionary<int, IBizObjList>();

		public SimpleVirtualBizObjList(string bizObjType,
			string getGroupBizRule,
			string getTotalCountBizRule,
			object[] ruleParams)
			: this(bizObjType, getGroupBizRule, getTotalCountBizRule, 20, ruleParams)
		{ }

		public SimpleVirtualBizObjList(string bizObjType,
			string getGroupBizRule,
			string getTotalCountBizRule,
			int pageSize,
			object[] ruleParams)
		{
			m_bizObjType = App.bizObjMgr.getDefinition(bizObjType);
			m_getGroupBizRule = getGroupBizRule;
			m_getTotalCountBizrule = getTotalCountBizRule;
			if(m_getTotalCountBizrule != null)
				m_lastTotalCount = -1;
			m_pageSize = pageSize;
			m_getCountParams = ruleParams;

			// Two leading slots are kept for page size and page number, followed by the caller's
			// parameters.
			m_getRuleParams = new object[ruleParams.Length + 2];
			ruleParams.CopyTo(m_getRuleParams, 2);
		}

		public override IBizObj this[int index]
		{
			get
			{
				// Pages are 1-based: with page size 20, index 45 falls on page 3 at position 5.
				int pageNum = (int) Math.Floor((double)(index / m_pageSize)) + 1;

				if(pageNum != m_currentPage)
				{
					// Every page fetched is kept for the life of the list, so memory grows with
					// the pages visited.
					if(m_pages.ContainsKey(pageNum))
						m_pageData = m_pages[pageNum];
					else
					{
						m_getRuleParams[0] = m_pageSize;
						m_getRuleParams[1] = pageNum;
						IResults results = ((Swaf.BizRule.ISimpleRuleExecutor)App.ruleMgr).execute(m_getGroupBizRule, m_getRuleParams);
						m_pages[pageNum] = m_pageData = results.CallResults as IBizObjList;
					}
					if(m_pageData != null)
					{
						m_currentPage = pageNum;
						if(m_getTotalCountBizrule == null)
						{
							// A short page marks the end, fixing the total; a full page at or past
							// the guess doubles the guess, e.g. 1000 becomes 2000.
							if(m_pageData.numElements < m_pageSize)
								m_lastTotalCount = (pageNum - 1) * m_pageSize + m_pageData.numElements;
							else if(m_pageSize * pageNum >= m_lastTotalCount)
								m_lastTotalCount *= 2;
						}

					}
				}
				int pageIndex = index % m_pageSize;
				if(m_pageData != null && pageIndex < m_pageData.numElements)
					return m_pageData[pageIndex];
				else
					return null;
			}
			// no setter for lists.
			set
			{
			}
		}
		public override void Insert(int index, object value)
		{
			// special case support for inserting into a null list
			if(numElements == 0)
			{
				// An empty list gets a fresh in-memory page so the insert has somewhere to go.
				m_pageData = App.bizObjMgr.createList(m_bizObjType.Name);
				m_currentPage = 1;
			}
			else if(m_currentPage == 0)
			{
				// Reading an element loads its page and sets the current page before the page test
				// below.
				IBizObj attempted = this[(index < numElements) ? index : 0];
			}

			// see if this item is on the current page:

			int pageNum = (int) Math.Floor((double)(index / m_pageSize)) + 1; 
			// Inserts landing on a page other than the current one load that page first, or
			// start it empty when nothing comes back.
			if(pageNum != m_currentPage)
			{
				IBizObj loaded = this[index];
				if(pageNum != m_currentPage)
				{
					m_pages[pageNum] = m_pageData = App.bizObjMgr.createList(m_bizObjType.Name);
					m_currentPage = pageNum;
				}
			}
			if(pageNum == m_currentPage)
			{
				m_pageData.Insert(index - ((pageNum - 1) * m_pageSize), value);
				m_lastTotalCount++;
			}
		}

		public override int Add(object value)
		{
			// Loading the first page settles a guessed total before the end index is taken.
			if(m_currentPage == 0 && numElements != 0)
			{
				IBizObj first = this[0];
			}
			Insert(numElements, value);
			return numElements;
		}

		public override IBizObj insertNew()
		{
			// we're going to have a hard time
			// inserting here without knowing selcted page
			return App.bizObjMgr.create(m_bizObjType.Name);
		}

		public override int numElements
		{
			get
			{
				// if we don't have a total count and we do have a rule:
				if(m_lastTotalCount == -1 && m_getTotalCountBizrule != null)
				{
					// The count rule receives only the caller's parameters, without the paging
					// slots.
					IResults results = ((Swaf.BizRule.ISimpleRuleExecutor)App.ruleMgr).execute(m_getTotalCountBizrule, m_getCountParams);
					if(results.CallResults is int)
						m_lastTotalCount = (int)results.CallResults;
				}
				return m_lastTotalCount;	
			}
		}		

		public override IBizObj insertNewMakeCopy(IBizObj obj)
		{
			// we're going to have a hard time
			// inserting here without knowing selcted page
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
			bool convertToString = false;
			System.IO.StringWriter outStr = null;
			if(xmlOut == null)
			{
				outStr = new System.IO.StringWriter();
				xmlOut = new System.Xml.XmlTextWriter(outStr);
				xmlOut.Formatting = System.Xml.Formatting.Indented;
				convertToString = true;
			}

			if(name != "")
				xmlOut.WriteStartElement(name);

			if(getSysVals)
				xmlOut.WriteAttributeString("type", m_bizObjType.Name);

			// Writing each element pages through the whole list, running the page rule for every
			// page not yet cached.
			if(numElements > 0 || !setOnly)
			{
				for(int i = 0; i < numElements; i++)
				{
					IBizObj curObj = this[i];
					if(curObj != null)
						curObj.getXml(null, decoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
				}
			}

			if(name != "")
				xmlOut.WriteEndElement();

			if(convertToString)
			{
				xmlOut.Close();
				outStr.Close();
				return outStr.ToString();
			}

			return null;
		}

		public override string getXml(string name, bool setOnly,
			bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, 
			bool getSysVals, System.Xml.XmlTextWriter xmlOut)
		{
			return getXml(name, BaseBizObj.DefaultFieldDecoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
		}


		public override void removeAt(int index)
		{
			throw new Exception("The method or operation is not implemented.");
		}


		// some cursor maintenance methods.
		public override IBizObjCursor createCursor()
		{
			return new basic.FullBizObjCursor(this);
		}


		/// <summary>
		/// Searches only the page currently loaded, not the whole list.
		/// </summary>
		public override IBizObj search(string fieldList, object matchValue)
		{
			IBizObj foundObj = null;
			if(m_pageData != null)
				foundObj = m_pageData.search(fieldList, matchValue);
			return foundObj;
		}

		public override IBizObj search(string fieldList, object matchValue, bool findNearestMatch)
		{
			IBizObj foundObj = null;
			if(m_pageData != null)
				foundObj = m_pageData.search(fieldList, matchValue, findNearestMatch);
			return foundObj;
		}

		public override object Clone()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Drops the cached pages, so later reads fetch them again, and resets the total.
		/// </summary>
		public override void Clear()
		{
			m_pageData = null;
			m_pages.Clear();
			m_currentPage = 0;
			m_lastTotalCount = m_getTotalCountBizrule != null ? -1 : s_defaultCount;
		}

		public override IBizObjSource Source
		{
			get
			{
				// create a source if it doesn't exist.
				if(m_source == null)
					m_source = new basic.FullBizObjSource(this, "");
				return m_source;
			}
		}

		#region private properties

		protected IApplication App
		{
			get
			{
				return Application.currentApp;
			}
		}
		#endregion
	}

	#endregion class SimpleVirtualBizObjList
}
