using System;
using System.Collections;
using System.Xml;
using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.BizRule
{
	/// <summary>
	/// A document model-level set of rules for providing bizobj list data. 
	/// </summary>
	public class BizObjRules : IBizObjRules, INameAddressSupport, IEnumerable
	{
		/// <summary> The invoking application. </summary>
		protected IApplication m_app = Application.currentApp;

		/// <summary> The document model or null. </summary>
		protected INameAddressSupport m_docModel;

		/// <summary>
		/// Name/value pairs where the name is the xpath to the display bizobj field 
		/// and the value is the xpath to the document model field containing the appropriate 
		/// fieldref value. 
		/// </summary>
		protected IDictionary m_crossReferenceDefinitions = new Hashtable();

		/// <summary> The bizobj for the selected list row. </summary>
		protected IBizObj m_detailedBizObj;

		/// <summary> The currently active bizobj list or null. Kept here so that sorting the list does not requery. </summary>
		protected IBizObjList m_bizObjList;

		/// <summary> The underlying bizobj definition we're to use. </summary>
		protected IBizObjDefinition m_bizObjType;
		
		/// <summary> The rule to use to get the current bizobj list. </summary>
		protected string m_getBizObjListRule;

		/// <summary> A bizobj parameter to pass to the bizobj list rule. </summary>
		protected Object m_getBizObjListRuleParams;

		/// <summary> The rule to use to get detailed bizobj info. </summary>
		protected string m_getBizObjDetailRule;

		/// <summary> A bizobj parameter to pass to the bizobj detail rule. </summary>
		protected Object m_getBizObjDetailRuleParams;

		/// <summary> The rule to use to add a new bizobj. </summary>
		protected string m_newBizObjRule;

		/// <summary> The rule to use to <b>update</b> the bizobj list. </summary>
		protected string m_updateBizObjListRule;

		/// <summary> The rule to use to <b>update</b> an existing bizobj. </summary>
		protected string m_updateBizObjRule;

		/// <summary> The rule to use to <b>delete</b> an existing bizobj. </summary>
		protected string m_deleteBizObjRule;

		/// <summary>
		/// Create a new bizobj rules element. 
		/// </summary>
		public BizObjRules(XmlElement initInfo)
		{
			// The field initializer already read currentApp; this repeats it so the constructor
			// alone sets the starting state.
			m_app = Application.currentApp;
			m_docModel = null; //To be defined later.
			
			// GetAttribute returns an empty string for a missing attribute, so an absent rule is
			// normalized to null, which the getters test for.
			m_getBizObjListRule = initInfo.GetAttribute("getBizObjListRule");
			if (m_getBizObjListRule.Length == 0)
				m_getBizObjListRule = null;

			m_getBizObjDetailRule = initInfo.GetAttribute("getBizObjDetailRule");
			if (m_getBizObjDetailRule.Length == 0)
				m_getBizObjDetailRule = null;

			// Only child elements named exactly "CrossReference" count; other nodes, including
			// text and comments, are skipped.
			foreach (XmlNode n in initInfo.ChildNodes)
			{
				if (n.Name.Equals("CrossReference"))
				{
					XmlElement e = (XmlElement)n;
					// Keyed by dataRef, so a repeated dataRef keeps the last modelRef seen.
					m_crossReferenceDefinitions[e.GetAttribute("dataRef")] = e.GetAttribute("modelRef");
				}
			}

			// The document model is still null here, so any "doc" cross reference is logged as
			// unresolved until defineDocumentContext runs this again.
			setupCrossReferences();
		}

		/// <summary>
		/// Replaces the application and document model, then re-resolves every cross reference
		/// against them.
		/// </summary>
		public void defineDocumentContext(IApplication app, INameAddressSupport docModel)
		{
			m_app = app;
			m_docModel = docModel;

			//Define addresses for the cross references we have...
			setupCrossReferences();
		}
		/// <summary> The rule to use to get the current bizobj list. </summary>
		public string GetBizObjListRule { get { return m_getBizObjListRule; } }

		/// <summary> The rule to use to get detailed bizobj info. </summary>
		public string GetDetailedBizObjRule {get { return m_getBizObjDetailRule; }}

		/// <summary> The rule to use to add a new bizobj. </summary>
		public string AddNewBizObjRule { get { return m_newBizObjRule; } }

		/// <summary> The rule to use to <b>update</b> the bizobj list. </summary>
		public string UpdateBizObjListRule {get { return m_updateBizObjListRule; }}

		/// <summary> The rule to use to <b>update</b> an existing bizobj. </summary>
		public string UpdateBizObjRule {get { return m_updateBizObjRule; }}

		/// <summary> The rule to use to <b>delete</b> an existing bizobj. </summary>
		public string DeleteBizObjRule {get { return m_deleteBizObjRule; }}

		/// <summary> A bizobj parameter to pass to the bizobj detail rule. </summary>
		public Object BizObjDetailRuleParams { get { return m_getBizObjDetailRuleParams; } set { m_getBizObjDetailRuleParams = value; } }
		/// <summary> The bizobj for the selected list row. </summary>
		public IBizObj BizObj 
		{ 
			get 
			{ 
				// A cached detail bizobj wins; the detail rule is run only when none is held, and
				// its result is not stored, so each read without a cache runs the rule again.
				if (m_detailedBizObj != null) 
					return m_detailedBizObj;

				if (m_getBizObjDetailRule != null)
				{
					IResults r = m_app.ruleMgr.execute(m_getBizObjDetailRule, m_getBizObjDetailRuleParams);
					// A null result, for instance when the rule failed, yields null rather than an
					// exception.
					if (r.CallResults != null)
						return (IBizObj) r.CallResults;
				}

				return null;
			}
		}
		
		/// <summary> A bizobj parameter to pass to the bizobj list rule. </summary>
		public Object BizObjListRuleParams { get { return m_getBizObjListRuleParams; } set { m_getBizObjListRuleParams = value; } }
		
		/// <summary> The currently active bizobj list or null. </summary>
		public IBizObjList BizObjList 
		{ 
			get 
			{ 
				// Same pattern as BizObj: a held list is returned, otherwise the rule runs on
				// every read and its result is not kept.
				if (m_bizObjList != null)
					return m_bizObjList;

				if (m_getBizObjListRule != null)
				{
					IResults results = null;
					// The rule is called without a parameter when none has been set, rather than
					// being passed null.
					if (m_getBizObjListRuleParams == null)
						results = m_app.ruleMgr.execute(m_getBizObjListRule);
					else
						results = m_app.ruleMgr.execute(m_getBizObjListRule, m_getBizObjListRuleParams);

					// A failed rule is logged and the getter returns null; callers must handle
					// null.
					if (results.CallResults != null)
						return (IBizObjList) results.CallResults;
					else if (results.ExceptionInfo != null)
						m_app.Log.println(-1, "BizObjRules.BizObjList: Failure when calling business rule {0}. Cause:\r\n{1}", m_getBizObjListRule, results.ExceptionInfo.ToString());
				}

				return null;
			}
		}

		/// <summary> The underlying bizobj definition we're to use. </summary>
		public IBizObjDefinition BizObjType { get { return m_bizObjType; } }

		// IBizObjRules interface implementation...
		
		public void startGetBizObjList(object ruleParam, object callback, string callbackMethod)
		{
		}

		public void startGetBizObjList(object ruleParam)
		{
		}

		/// <summary>
		/// Runs the detail rule through the rule manager with the callback target and method name;
		/// without a configured detail rule this throws instead of doing nothing.
		/// </summary>
		public void startGetDetailedBizObj(object ruleParam, object callback, string callbackMethod) 
		{
			if (m_getBizObjDetailRule != null)
			{
				m_app.ruleMgr.execute(m_getBizObjDetailRule, callback, callbackMethod, ruleParam);
			}
			else
				throw new System.Exception("Cannot get detailed bizobj info when no rule for it has been specified.");
		}

		public void startGetDetailedBizObj(object ruleParam) {}

		 public void addBizObjListChangedListener(BizObjRuleDataAvailable listener) {}

		public void addBizObjDeleteCompleteListener(BizObjRuleUpdateComplete listener) {}

		public void addBizObjChangedListener(BizObjRuleDataAvailable listener) {}

		public void addBizObjUpdateCompleteListener(BizObjRuleUpdateComplete listener) {}

		public void addBizObjAddNewCompleteListener(BizObjRuleUpdateComplete listener) {}

		// IDocModelData interface implementation...

		public bool containsField(string nameAddress)
		{
			// Only the first address segment is checked, case-insensitively, so "BizObj.anything"
			// reports true whether or not the bizobj has that field.
			string firstAddress = NameAddress.getFirstAddress(nameAddress);
			return string.Compare(firstAddress, "bizobj", true) == 0 || string.Compare(firstAddress, "bizobjlist", true) == 0;
		}

		public bool isGetOnly
		{
			get { return false; }
		}

		public XmlSerializationSupport SerializationSupport
		{
			get { return XmlSerializationSupport.CompleteSupport; }
		}

		public void put(string nameAddress, object val, object extraInfo)
		{
			put(nameAddress, val);
		}
		public void put(string nameAddress, object val)
		{
			string firstAddress = NameAddress.getFirstAddress(nameAddress);
			// Only "bizobj" can be written; a "bizobjlist" address falls through to the exception
			// despite its message.
			if (string.Compare(firstAddress, "bizobj", true) == 0)
			{
				// The bizobj written to is kept so that later reads return the same instance.
				if (m_detailedBizObj == null)
					m_detailedBizObj = this.BizObj;
				// If BizObj resolves to null this dereference throws.
				m_detailedBizObj.put(NameAddress.getRemainingAddress(nameAddress), val);
				return;
			}

			throw new BaseException(String.Format("Unknown name '{0}'. Valid options are 'bizobj' and 'bizobjlist' only for this node", firstAddress));
		}
		public string getXml(string options)
		{
			return null;
		}

		public object get(string nameAddress, object oneArg)
		{
			return get(nameAddress, new Object[]{oneArg});
		}

		public object get(string nameAddress)
		{
			return get(nameAddress, new Object[0]);
		}
		
		public object get(string nameAddress, params object[] infoArgs)
		{
			// A null or empty address addresses this object itself.
			if (nameAddress == null || nameAddress.Length == 0)
				return this;

			string firstAddress = NameAddress.getFirstAddress(nameAddress);
			// Only "bizobj" and "bizobjlist" addresses are resolved; every other first segment
			// yields null.
			if (string.Compare(firstAddress, "bizobj", true) == 0)
				return BizObj.get(NameAddress.getRemainingAddress(nameAddress), infoArgs);
			if (string.Compare(firstAddress, "bizobjlist", true) == 0)
				return NameAddress.isSingleAddress(nameAddress) ? BizObjList : BizObjList.get(NameAddress.getRemainingAddress(nameAddress), infoArgs);

			return null;
		}

		public string Xml { get { return null; } }

		protected void setupCrossReferences()
		{
			foreach (DictionaryEntry de in m_crossReferenceDefinitions)
			{
				string destRef = (string) de.Key;
				string srcRef = (string) de.Value;

				// The first segment of modelRef chooses the data source: "doc", "session" or
				// "application", compared case-insensitively.
				string firstRef = NameAddress.getFirstAddress(srcRef);
				INameAddressSupport data = null;

				if (string.Compare(firstRef, "doc", true) == 0)
					data = m_docModel;
				else if (string.Compare(firstRef, "session", true) == 0)
					data = m_app.sessionData;
				else if (string.Compare(firstRef, "application", true) == 0)
					data = m_app.appData;

				// An unknown prefix or a source that is not set yet only logs; no exception is
				// raised.
				if (data == null)
					m_app.Log.println(-1, "BizObjRules.setupCrossReferences was unable to setup a cross reference for modelRef '{0}'", srcRef);
			}
		}

		public IEnumerator GetEnumerator()
		{
			return null;
		}
	}

	[Serializable]
	public class BadRuleCallException : BaseException
	{
		public virtual string RuleName { get { return m_ruleName; } }
		private string m_ruleName;
		/// <summary>
		/// The rule name doubles as the exception message.
		/// </summary>
		public BadRuleCallException(string ruleName) : base(ruleName)
		{
			m_ruleName = ruleName;
		}
		public BadRuleCallException(string ruleName, Exception innerException) : base(ruleName, innerException)
		{
			m_ruleName = ruleName;
		}
		public BadRuleCallException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
		{
		}
	}
}
