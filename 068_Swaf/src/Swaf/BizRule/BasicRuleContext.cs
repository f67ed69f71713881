/*
 * Holds name-addressed values for a running business rule in a FlexiMap, chained to an optional
 * parent context. Reads look up the first segment of a name address in local storage, then fall
 * back up the parent chain. Writes go to the parent when any ancestor already holds that first
 * segment, so a sub-context changes shared values instead of shadowing them; otherwise they are
 * stored locally. The current transaction is found through the rule manager's running rule for the
 * current thread, and commit or rollback votes go to it.
 */
using System;
using System.Collections;
using Swaf.BizObj;
using Swaf.DataAccess;
using Swaf.Config;
using Swaf.Container;

namespace Swaf.BizRule
{
	public class BasicRuleContext : MarshalByRefObject, IRuleContext
	{
        protected IApplication m_app;
        protected IRuleContext m_parent;

        /// <summary>
        /// Local values only; the parent's values are reached through m_parent, never copied here.
        /// </summary>
        protected FlexiMap m_contextStorage = new FlexiMap();

        public BasicRuleContext(IApplication app) 
        {
            m_app = app;
        }

        public BasicRuleContext(IApplication app, IRuleContext parent) : this(app)
        {
            m_parent = parent;
        }

        public virtual IRuleGroup RuleGroup
        {
            get
            {
                return null;
            }
        }

        public virtual IApplication App
        {
            get
            {
                return m_app;
            }
        }

        public virtual IRuleContext ParentContext
        {
            get
            {
                return m_parent;
            }
        }

        public virtual IRuleContext createSubContext() 
        {
            // The child shares the application and points back to this context, so lookups it
            // cannot resolve reach here.
            return new BasicRuleContext(m_app, this);
        }

        public Swaf.DataAccess.ITransaction CurrentTransaction
        {
            get
            {
                IRunningRule r = ((IRuleManagerEx) Swaf.Application.currentApp.ruleMgr).CurrentThreadRunningRule;
                // The transaction is stored on the running rule under "_transaction:" followed by
                // the rule's UniqueId; with no running rule the result is null.
                ITransaction t = (r == null?null:(ITransaction) r["_transaction:" + r.UniqueId.ToString()]); 
		        return t;
            }
        }

        public void voteCommit() 
        { 
            ITransaction t = CurrentTransaction; 
            // With no transaction the vote is ignored without error.
            if (t != null) 
                t.voteCommit(); 
        }
        public void voteRollback() 
        { 
            ITransaction t = CurrentTransaction; 
		    if (t != null) 
                t.voteRollBack(); 
        }

        #region INameAddressSupport Members

        public bool isGetOnly
        {
            get
            {
                return false;
            }
        }

        public XmlSerializationSupport SerializationSupport
        {
            get
            {
                return XmlSerializationSupport.notSupported;
            }
        }

        public object get(string nameAddress, object oneArg)
        {
            return get(nameAddress, new object[] { oneArg});
        }
        public object get(string nameAddress)
        {
            return get(nameAddress, new object[0]);
        }
        public object get(string nameAddress, params object[] infoArgs)
        {
            string firstName = NameAddress.getFirstAddress(nameAddress);
            // Only the first segment decides where to look: for "order.total", if "order" is held
            // locally the whole address is resolved in local storage, else the parent is asked.
            if (m_contextStorage.containsField(firstName))
                return m_contextStorage.get(nameAddress, infoArgs);
            if (m_parent != null)
                return m_parent.get(nameAddress, infoArgs);
            return null;

        }
        public bool containsField(string name)
        {
            if (m_contextStorage.containsField(name))
                return true;
            return parentContainsField(name);
        }
        public void put(string nameAddress, object val, object extraInfo)
        {
            // Checked before local storage, so a name held by any ancestor is always written there
            // even if a local copy exists.
            if (parentContainsField(NameAddress.getFirstAddress(nameAddress)))
            {
                m_parent.put(nameAddress, val, extraInfo);
                return;
            }
            // An extraInfo of "remove", in any letter case, on a single-segment address deletes
            // the local entry instead of storing val.
            if (extraInfo != null && NameAddress.isSingleAddress(nameAddress) && (extraInfo is string) && string.Compare((string) extraInfo, "remove", true) == 0)
                m_contextStorage.remove(nameAddress);
            else
                m_contextStorage.put(nameAddress, val, extraInfo);
        }

        public void put(string nameAddress, object val)
        {
            if (parentContainsField(NameAddress.getFirstAddress(nameAddress)))
            {
                m_parent.put(nameAddress, val);
                return;
            }
            m_contextStorage.put(nameAddress, val);
        }

        public string getXml(string options)
        {
            return this.Xml;
        }

        public string Xml
        {
            get
            {
                return "<RuleContext>Not Implemented Yet. TBD.</RuleContext>";
            }
        }

        #endregion

        private bool parentContainsField(string nameAddress)
        {
            if (m_parent == null)
		        return false;
	        // The parent's containsField checks its own storage and then its parent, so this walks
	        // the whole ancestor chain.
	        return m_parent.containsField(nameAddress);
        }

        public IEnumerator GetEnumerator() 
        {
            return null;
	    }

	}
}
