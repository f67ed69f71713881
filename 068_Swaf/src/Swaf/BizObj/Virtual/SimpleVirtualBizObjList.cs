/*
 * Presents a business-object list whose items are fetched one page at a time by running a named
 * group rule with the page size and 1-based page number placed ahead of the caller's parameters.
 * Only one page is held at a time, and the indexer reloads whenever an index falls on another
 * page. The total comes once from a count rule or, without one, starts as a guess that is doubled
 * or pinned as pages come back. Insert, Add, search and XML output all go through the loaded page
 * and the indexer, so each may run rules.
 */
using System;
using System.IO;
using System.Xml;
using Swaf.BizObj.basic;
using Swaf.BizRule;

namespace Swaf.BizObj.Virtual
{
    public class SimpleVirtualBizObjList : BaseBizObjList
    {
        public SimpleVirtualBizObjList(string bizObjType, string getGroupBizRule, string getTotalCountBizRule, object[] ruleParams) :
            this(bizObjType, getGroupBizRule, getTotalCountBizRule, 20, ruleParams)
        {
        }
        public SimpleVirtualBizObjList(string bizObjType, string getGroupBizRule, string getTotalCountBizRule, int pageSize, object[] ruleParams)
        {
            m_bizObjType = App.bizObjMgr.getDefinition(bizObjType);
            m_getGroupBizRule = getGroupBizRule;
            m_getTotalCountBizrule = getTotalCountBizRule;
            // -1 marks the total as unknown so numElements asks the count rule on first use;
            // without a count rule the field keeps its default guess.
            if (m_getTotalCountBizrule != null)
                m_lastTotalCount = -1;
            m_pageSize = pageSize;
            m_getCountParams = ruleParams;
            // The first two slots are reserved for page size and page number, which the indexer
            // fills before each group call; the caller's parameters follow from slot 2, while the
            // count rule gets them unchanged. A null ruleParams throws here at Length.
            m_getRuleParams = new Object[ruleParams.Length + 2];
            ruleParams.CopyTo(m_getRuleParams, 2);
        }

        public override IBizObj this[int index]
        {
            get
            {
                // Pages are 1-based: with a page size of 20, index 45 gives 45 / 20 = 2, so page
                // 3.
                int page = (int)Math.Floor((double)(index / m_pageSize))+1;
                if (page != m_currentPage)
                {
                    m_getRuleParams[0] = m_pageSize;
                    m_getRuleParams[1] = page;
                    IResults res = ((ISimpleRuleExecutor)App.ruleMgr).execute(m_getGroupBizRule, m_getRuleParams);
                    // A result that is not a list leaves m_pageData null while m_currentPage keeps
                    // its old value, so this access returns null.
                    m_pageData = res.CallResults as IBizObjList;
                    if (m_pageData != null)
                    {
                        m_currentPage = page;

                        if (m_getTotalCountBizrule == null)
                        {
                            //  Try to get the right size for the list. If we are asking for a page
                            //  outside of the current stored size, then either
                            //      Double the list size or find the end of the list
                            if (m_pageData.numElements < m_pageSize)
                            {
                                // A short page marks the end: page 3 returning 7 items with a page
                                // size of 20 sets the total to 2 * 20 + 7 = 47.
                                m_lastTotalCount = ((page - 1) * m_pageSize) + m_pageData.numElements;
                            }
                            else
                            {
                                // A full page at or past the guessed total means the list runs
                                // longer, so the guess doubles: page 50 of 20 against 1000 reaches
                                // 1000 and raises it to 2000.
                                if (m_pageSize * page >= m_lastTotalCount)
                                {
                                    m_lastTotalCount *= 2;
                                }
                            }
                        }
                    }
                }

                // The offset within the page, such as 45 % 20 = 5; indexes past the items the page
                // returned give null rather than throwing.
                int subIndex = index % m_pageSize;
                if (m_pageData != null && subIndex < m_pageData.numElements)
                    return m_pageData[subIndex];
                else
                    return null;
            }
            set
            {
            }
        }
        /// <summary>
        /// An insert on a page other than the loaded one loads that page first, or starts it empty
        /// when nothing comes back. The total then grows by one so numElements stays in step. An
        /// empty list gets a new list of the definition's type as page 1.
        /// </summary>
        public override void Insert(int index, object value)
        {
            // With a count rule, this numElements read may run that rule first.
            if (numElements == 0)
            {
                m_pageData = App.bizObjMgr.createList(m_bizObjType.Name);
                m_currentPage = 1;
            }
            else if (m_currentPage == 0)
            {
                // Do get to make sure current page exists
                IBizObj obj = this[(index < numElements ? index : 0)];
            }
            int page = (int)Math.Floor((double)(index / m_pageSize)) + 1;
            if (page != m_currentPage)
            {
                IBizObj loaded = this[index];
                if (page != m_currentPage)
                {
                    m_pageData = App.bizObjMgr.createList(m_bizObjType.Name);
                    m_currentPage = page;
                }
            }
            if (page == m_currentPage)
            {
                // The list index becomes an offset within the page: index 45 on page 3 of 20 goes
                // to position 45 - 40 = 5.
                m_pageData.Insert(index - ((page-1) * m_pageSize), value);
                m_lastTotalCount++;
            }
        }
        public override int Add(object value)
        {
            // Loading the first page settles a guessed total before the end index is taken.
            if (m_currentPage == 0 && this.numElements != 0)
            {
                IBizObj first = this[0];
            }
            this.Insert(this.numElements, value);
            // The value returned is the count after inserting, so a list of 10 returns 11.
            return this.numElements;
        }
        public override IBizObj insertNew()
        {
            return App.bizObjMgr.create(m_bizObjType.Name);
        }
        public override int numElements
        {
            get
            {
                // The count rule runs only while the total is -1; a result that is not an Int32
                // leaves it at -1, so the next read asks again and callers see -1.
                if (m_lastTotalCount == -1 && m_getTotalCountBizrule != null)
                {
                    IResults res = ((ISimpleRuleExecutor)App.ruleMgr).execute(m_getTotalCountBizrule, m_getCountParams);
                    if (res.CallResults is Int32)
                        m_lastTotalCount = (Int32)res.CallResults;
                }
                return m_lastTotalCount;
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

        public override string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
        {
            // Without a writer from the caller, an indented writer over a StringWriter is built
            // here and the XML string is returned; otherwise output goes to the caller's writer
            // and null is returned.
            bool setupProcessor = false;
            StringWriter sw = null;
            if (xmlOut == null)
            {
                sw = new StringWriter();
                xmlOut = new XmlTextWriter(sw);
                xmlOut.Formatting = Formatting.Indented;
                setupProcessor = true;
            }

            // An empty name writes the items without a wrapping element.
            if (name != "")
                xmlOut.WriteStartElement(name);
            if (getSysVals)
                xmlOut.WriteAttributeString("type", this.m_bizObjType.Name);

            if (numElements > 0 || !setOnly)
            {
                // numElements is re-read on every pass, so walking the indexes pages data in and
                // can pin a guessed total: with 47 rows in pages of 20, page 3 returns 7 items at
                // i = 40 and the loop stops at 47. Null entries are skipped.
                for (int i = 0; i < this.numElements; i++)
                {
                    IBizObj obj = this[i];
                    if (obj != null)
                        obj.getXml(null, decoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
                }
            }

            if (name != "")
                xmlOut.WriteEndElement();

            if (setupProcessor)
            {
                xmlOut.Close();
                sw.Close();
                return sw.ToString();
            }
            return null;
        }
        public override string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
        {
            return getXml(name, BaseBizObj.DefaultFieldDecoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
        }

        public override void removeAt(int index)
        {
            throw new Exception("The method or operation is not implemented.");
        }
        public override IBizObjCursor createCursor()
        {
            return new FullBizObjCursor(this);
        }
        /// <summary>
        /// Only the page currently loaded is searched; with nothing loaded the result is null.
        /// </summary>
        public override IBizObj search(string fieldList, object matchValue)
        {
            IBizObj result = null;
            if (m_pageData != null)
            {
                result = m_pageData.search(fieldList, matchValue);
            }
            return result;
        }
        public override IBizObj search(string fieldList, object matchValue, bool findNearestMatch)
        {
            IBizObj result = null;
            if (m_pageData != null)
            {
                result = m_pageData.search(fieldList, matchValue, findNearestMatch);
            }
            return result;
        }
        public override object Clone()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Returns to the unloaded state, with the total unknown again when there is a count rule,
        /// or back to the default guess otherwise.
        /// </summary>
        public override void Clear()
        {
            m_pageData = null;
            m_currentPage = 0;
            m_lastTotalCount = m_getTotalCountBizrule != null ? -1 : s_defaultCount;
        }

        protected Swaf.IApplication App
        {
            get { return Swaf.Application.currentApp; }
        }

        protected static int s_defaultCount = 1000;
        protected string m_getGroupBizRule;
        protected string m_getTotalCountBizrule;
        protected int m_pageSize = 20;
        protected int m_lastTotalCount = s_defaultCount;
        protected int m_currentPage = 0;
        protected IBizObjList m_pageData = null;
        protected object[] m_getRuleParams;
        protected object[] m_getCountParams;
    }
}
