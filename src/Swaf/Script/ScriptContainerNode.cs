/*
 * Name-address node backed by two script functions: get runs the get script and put runs the set
 * script, both through ScriptManager in the stored language. The nameAddress argument is ignored,
 * a null script name makes get return null and put do nothing, and the node reports no fields, no
 * XML and no enumerator.
 */
using System;
using System.Collections;
using System.Xml;
using Swaf.Container;

namespace Swaf.Script
{
	/// <summary>
	/// Summary description for ScriptContainerNode.
	/// </summary>
	public class ScriptContainerNode : MarshalByRefObject, INameAddressSupport, IEnumerable, ICloneable
	{
		protected ScriptManager m_scriptMgr;
		
		protected string		m_scriptLanguage;
		protected string		m_getScriptName;
		protected string		m_setScriptName;
		protected string[]		m_getParams;
		protected string[]		m_setParams;
		
		public ScriptContainerNode(ScriptManager mgr, string scriptLanguage, string getScriptName, string[] getParams, string setScriptName, string[] setParams)
		{
			m_scriptMgr			= mgr;
			m_scriptLanguage	= scriptLanguage;
			m_getScriptName		= getScriptName;
			m_getParams			= getParams;
			m_setScriptName		= setScriptName;
			m_setParams			= setParams;
		}

		/// <summary>
		/// Returns the get parameter names only; neither array is passed to the scripts.
		/// </summary>
		public string[] Parameters
		{
			get
			{
				return m_getParams;
			}
		}

		public object @get(string nameAddress, object oneArg)
		{
			return get(nameAddress, new Object[] {oneArg});
		}
		
		public object @get(string nameAddress)
		{
			return get(nameAddress, new object[] {});
		}
		
		public object @get(string nameAddress, params object[] infoArgs)
		{
			if (m_getScriptName != null)
				return m_scriptMgr.invokeScriptFunction(m_scriptLanguage, m_getScriptName, infoArgs);
			return null;
		}
		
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
				return XmlSerializationSupport.None;
			}
		}
		public string Xml
		{
			get
			{
				return null;
			}
		}

		public string getXml(string options)
		{
			return null;
		}

		public bool containsField(string nameAddress)
		{
			return false;
		}

		
		public void put(string nameAddress, object val)
		{
			put(nameAddress, val, null);
		}
	
		public void put(string nameAddress, object val, object extraInfo)
		{
			object[] args;
			// e.g. put(x, 5) calls the set script with {5}, while an object[] {1, 2} is passed as
			// two arguments.
			if (!(val is object[]))
				args = new object[] {val};
			else
				args = val as object[];
			if (m_setScriptName != null)
				m_scriptMgr.invokeScriptFunction(m_scriptLanguage, m_setScriptName, args);
		}
		
		public object Clone()
		{
			// The copy shares the manager and the same parameter arrays.
			return new ScriptContainerNode(m_scriptMgr, m_scriptLanguage, m_getScriptName, m_getParams, m_setScriptName, m_setParams);
		}

		public IEnumerator GetEnumerator()
		{
			return null;
		}	

	}
}
