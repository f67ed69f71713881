using System;
using System.Collections;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Logging;
using System.Xml;


namespace Swaf.BizRule
{
	/// <summary>
	/// This class defines the semantics of rules use in the context of a BizObjLookup node.
	/// It is initialized with an XmlElement that has all the modelInfo for the node.
	/// </summary>
	public class BizObjRules : IBizObjRules, INameAddressSupport, IEnumerable
	{
		protected IApplication						m_app = Application.currentApp;
		protected INameAddressSupport				m_docModel = null;
		protected IDictionary						m_crossReferenceDefinitions = new Hashtable();
		protected IBizObj							m_detailedBizObj = null;
		protected IBizObjList						m_bizObjList = null;
		protected IBizObjDefinition					m_bizObjType = null;
		protected string							m_getBizObjListRule = null;
		protected object							m_getBizObjListRuleParams = null;
		protected string							m_getBizObjDetailRule = null;
		protected object							m_getBizObjDetailRuleParams = null;
		protected string							m_newBizObjRule = null;
		protected string							m_updateBizObjListRule = null;
		protected string							m_updateBizObjRule = null;
		protected string							m_deleteBizObjRule = null;

		public BizObjRules(XmlElement initInfo)
		{
			// Repeats the field initializers so the constructor alone sets the starting state.
			m_app = Application.currentApp;
			m_docModel = null;
			m_getBizObjListRule = initInfo.GetAttribute("getBizObjListRule");
			// A missing attribute comes back from GetAttribute as an empty string; it is stored as
			// null so later null checks mean no rule.
			if (m_getBizObjListRule.Length == 0)
				m_getBizObjListRule = null;
			m_getBizObjDetailRule = initInfo.GetAttribute("getBizObjDetailRule");
			if (m_getBizObjDetailRule.Length == 0)
				m_getBizObjDetailRule = null;
			// Only direct child elements named CrossReference are read, and a repeated dataRef
			// keeps the last modelRef.
			foreach( XmlNode childNode in initInfo.ChildNodes )
			{
				if (childNode.Name.Equals("CrossReference"))
				{
					XmlElement node = (XmlElement)childNode;
					m_crossReferenceDefinitions[node.GetAttribute("dataRef")] 
						= node.GetAttribute("modelRef");
				}
			}
			// Run here with no document model, so any "doc" reference is logged as unresolved
			// until defineDocumentContext runs again.
			setupCrossReferences();
		}


		/// <summary>
		/// Rebinds the app and document model and reruns cross references, so "doc" model
		/// references can now resolve.
		/// </summary>
		public void defineDocumentContext(IApplication app, INameAddressSupport docModel)
		{
			m_app = app;
			m_docModel = docModel;
			setupCrossReferences();
		}


		public string GetBizObjListRule				{ get{ return m_getBizObjListRule; } }
		public string GetDetailedBizObjRule			{ get{ return m_getBizObjDetailRule; } }
		public string AddNewBizObjRule				{ get{ return m_newBizObjRule; } }
		public string UpdateBizObjListRule			{ get{ return m_updateBizObjListRule; } }
		public string UpdateBizObjRule				{ get{ return m_updateBizObjRule; } }
		public string DeleteBizObjRule				{ get{ return m_deleteBizObjRule; } }
		public object BizObjDetailRuleParams
		{
			get{ return m_getBizObjDetailRuleParams; }
			set{ m_getBizObjDetailRuleParams = value; }
		}
		public IBizObj BizObj
		{
			get
			{
				// A detail object already held here wins; otherwise the rule runs again on every
				// get, as its result is stored only by a put.
				if (m_detailedBizObj != null)
					return m_detailedBizObj;
				else
				{
					if (m_getBizObjDetailRule != null)
					{
						// The params object is sent as a single argument, even when it is null.
						IResults r = ((ISimpleRuleExecutor)m_app.ruleMgr).execute(m_getBizObjDetailRule, m_getBizObjDetailRuleParams);
						// A null result or a failed rule both give null, with nothing logged.
						if (r.CallResults != null)
							return (IBizObj)r.CallResults;
					}
					return null;
				}
			}
		}
		public object BizObjListRuleParams
		{
			get{ return m_getBizObjListRuleParams; }
			set{ m_getBizObjListRuleParams = value; }
		}
		public IBizObjList BizObjList
		{
			get
			{
				if (m_bizObjList != null)
					return m_bizObjList;
				else
				{
					if (m_getBizObjListRule != null)
					{
						IResults r = null;
						// With no params the one-string execute is used, whose string the rule
						// manager reads as the rule call info.
						if (m_getBizObjListRuleParams == null)
							r = ((ISimpleRuleExecutor)m_app.ruleMgr).execute(m_getBizObjListRule);
						else
							r = ((ISimpleRuleExecutor)m_app.ruleMgr).execute(m_getBizObjListRule, m_getBizObjListRuleParams);
						// On failure the exception is only logged and null is returned, so callers
						// must check for null.
						if (r.CallResults != null)
							return (IBizObjList)r.CallResults;
						else if (r.ExceptionInfo != null)
						{
							m_app.Log.println(-1, "BizObjRules.BizObjList: Failure when calling business rule {0}. Cause:\r\n{1}", m_getBizObjListRule, r.ExceptionInfo.ToString());
						}
					}
					return null;
				}
			}
		}
		public IBizObjDefinition BizObjType
		{
			get{ return m_bizObjType; }
		}


		public void startGetBizObjList( object ruleParam, object callback, string callbackMethod )
		{}
		public void startGetBizObjList( object ruleParam )
		{}

		public void startGetDetailedBizObj(object ruleParam, object callback, string callbackMethod)
		{
			// The callback and method name are passed as plain rule parameters ahead of ruleParam;
			// the call is synchronous.
			if (m_getBizObjDetailRule != null)
				((ISimpleRuleExecutor)m_app.ruleMgr).execute(m_getBizObjDetailRule, callback, callbackMethod, ruleParam);
			else
				throw new Exception("Cannot get detailed bizobj info when no rule for it has been specified.");
		}

		public void startGetDetailedBizObj( object ruleParam )
		{}

		public void addBizObjListChangedListener( BizObjRuleDataAvailable listener )
		{}
		public void addBizObjDeleteCompleteListener( BizObjRuleUpdateComplete listener )
		{}
		public void addBizObjChangedListener( BizObjRuleDataAvailable listener )
		{}
		public void addBizObjUpdateCompleteListener( BizObjRuleUpdateComplete listener )
		{}
		public void addBizObjAddNewCompleteListener( BizObjRuleUpdateComplete listener )
		{}


		/// <summary>
		/// Returns true if the first name of the name address is "bizobj" or "bizobjlist".
		/// </summary>
		/// <param name="nameAddress">The name address to test against this node.</param>
		/// <returns>True if the field is in this node, false otherwise.</returns>
		public bool containsField(string nameAddress)
		{
			// Matching is case-insensitive, so "BizObj" and "BIZOBJLIST" both match.
			string curName = NameAddress.getFirstAddress(nameAddress);
			return string.Compare(curName, "bizobj", true) == 0
				|| string.Compare(curName, "bizobjlist", true) == 0;
		}

		/// <summary>
		/// Returns true if the node is "get only" meaning that it cannot
		/// set the entire contents of this node.
		/// </summary>
		public bool isGetOnly						{ get{ return false; } }
		
		/// <summary>
		/// This node provides no built in support for serializing its child content as xml,
		/// so this is always <see cref="XmlSerializationSupport.None"/>.
		/// </summary>
		public XmlSerializationSupport SerializationSupport { get{ return XmlSerializationSupport.None; } }
		
		/// <summary>
		/// Puts the value specified into this node. The extra info object is ignored.
		/// The valid nameAddress forms this method will accept are:
		/// "bizobj/fieldName"
		/// "bizobj/fieldName/foo"
		/// </summary>
		/// <param name="nameAddress">The name address specifying where to put the value.</param>
		/// <param name="val">The value being put into the specified node.</param>
		/// <param name="extraInfo">An extra info object providing context for the value.</param>
		/// <exception cref="BaseException">the name address does not start with "bizobj".</exception>
		public void put(string nameAddress, object val, object extraInfo)
		{
			put(nameAddress, val);
		}
		
		/// <summary>
		///	Puts the value specified into this node. The valid nameAddress forms this method will accept are:
		/// "bizobj/fieldName"
		/// "bizobj/fieldName/foo"
		/// </summary>
		/// <param name="nameAddress">The name address specifying where to put the value.</param>
		/// <param name="val">The value being put into the specified node.</param>
		/// <exception cref="BaseException">the name address does not start with "bizobj".</exception>
		public void put(string nameAddress, object val)
		{
			// Only "bizobj" is writable; "bizobjlist" passes containsField but throws here. The
			// bizobj written to is kept, so later gets read the value put.
			string curName = NameAddress.getFirstAddress(nameAddress);
			if (string.Compare(curName, "bizobj", true) == 0)
			{
				m_detailedBizObj = BizObj;
				m_detailedBizObj.put(NameAddress.getRemainingAddress(nameAddress), val);
			}
			else
				throw new BaseException(string.Format("Unknown name '{0}'. Valid options are 'bizobj' and 'bizobjlist' only for this node", curName));
		}
		
		/// <summary>
		/// This node does not serialize itself as xml, so this always returns null.
		/// </summary>
		/// <param name="options">Options for generating the XML. Not used.</param>
		public string getXml(string options)
		{
			return null;
		}
		 
		/// <summary>
		/// Same as <see cref="get(string, object[])"/> with a single info argument,
		/// which becomes the info arg for the last name in the name address.
		/// </summary>
		/// <param name="nameAddress">The name address of the item being accessed.</param>
		/// <param name="oneArg">the info argument for the last name in the name address.</param>
		/// <returns>an object identified by the name address passed in.</returns>
		public object get(string nameAddress, object oneArg)
		{
			return get(nameAddress, new object[]{oneArg});
		}
		
		/// <summary>
		/// Returns the node that this name address represents.
		/// Possible name address forms it will accept are: 
		/// "bizobj/FIELD_NAME"
		/// "bizobjlist" and "bizobjlist/ADDRESS_IN_LIST"
		/// A null or empty name address returns this node.
		/// </summary>
		/// <param name="nameAddress">The name address of the item being accessed.</param>
		/// <returns>The node this name address represents, or null if it is not a bizobj or bizobjlist name address.</returns>
		public object get(string nameAddress)
		{
			return get(nameAddress, new object[]{});
		}
		
		public object get(string nameAddress, params object[] infoArgs)
		{
			// An empty or null address gives this node itself, so callers can reach the node
			// through the name path.
			if (nameAddress == null || nameAddress.Length == 0)
				return this;
			string curName = NameAddress.getFirstAddress(nameAddress);
			// Only "bizobj" and "bizobjlist" addresses resolve; anything else gives null.
			if (string.Compare(curName, "bizobj", true) == 0)
				return BizObj.get(NameAddress.getRemainingAddress(nameAddress), infoArgs);
			else if (string.Compare(curName, "bizobjlist", true) == 0)
				return NameAddress.isSingleAddress(nameAddress) ? BizObjList : BizObjList.get(NameAddress.getRemainingAddress(nameAddress), infoArgs);
			else
				return null;
		}

		/// <summary>
		/// This node does not serialize itself as xml, so this always returns null.
		/// </summary>
		public string Xml
		{
			get{ return null; }
		}


		protected void setupCrossReferences()
		{
			foreach( DictionaryEntry dict in m_crossReferenceDefinitions )
			{
				string dataRef = (string)dict.Key;
				string modelRef = (string)dict.Value;
				// The first part of modelRef chooses the source: "doc", "session" or
				// "application", matched case-insensitively.
				string accessContext = NameAddress.getFirstAddress(modelRef);
				INameAddressSupport accessNode = null;
				if (string.Compare(accessContext, "doc", true) == 0)
					accessNode = m_docModel;
				else if (string.Compare(accessContext, "session", true) == 0)
					accessNode = m_app.sessionData;
				else if (string.Compare(accessContext, "application", true) == 0)
					accessNode = m_app.appData;
				// Any other prefix, or a source not set yet, is logged with the modelRef and
				// skipped.
				if (accessNode == null)
					m_app.Log.println(-1, "BizObjRules.setupCrossReferences was unable to setup a cross reference for modelRef '{0}'", modelRef);
				else
				{
				}
			}
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return null;
		}

	}
}
