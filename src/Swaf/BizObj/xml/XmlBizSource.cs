using System;
using System.Xml;

namespace Swaf.BizObj.xml
{
	[Serializable]
	public class XmlBizSource : IBizObjSource
	{
		protected XmlDocument m_doc;
		/// <summary>
		/// The info string is tried first as XML text, then as a file path or URI. Any error from
		/// the second attempt, including an XmlException or an I/O failure, leaves the
		/// constructor.
		/// </summary>
		public XmlBizSource(string info)
		{
			string lastException = "";
			try
			{
				// 1.  try to load this as an xml string
				m_doc = new XmlDocument();
				m_doc.LoadXml(info);
			}
			catch (XmlException)
			{
				// m_doc was already created before the first attempt, so the file load fills that
				// same document.
				try
				{
					// 2.  Try to load this as an xml file
					m_doc.Load(info);
				}
				catch (XmlException e2)
				{
					lastException = e2.ToString();
					throw;
				}
			}
		}

		#region IBizObjSource Members

		public virtual IBizObjList getList(string objType, string info)
		{
			// Lists are built from BizObjManager definitions, so any other manager type is
			// rejected here.
			if (Application.currentApp.bizObjMgr is BizObjManager)
			{
				BizObjManager mgr = (BizObjManager)Application.currentApp.bizObjMgr;
				ListState state = null;

				// allow for a null criteria
				if (info == null)
				{
					// Create a state that will match anything in the list
					info = "*";
					state = new ListState(m_doc.DocumentElement, info, true);
				}
				else
					state = new ListState(m_doc.DocumentElement, info);

				return new XmlBusinessObjectList(mgr.getBizObjDefinition(objType), state, this);
			}
			else
				throw new Exception("Bad configuration.  Cannot mix different implementations of BizObj together");
		}

		public virtual IBizObjCursor getCursor(string objType, string info)
		{
			IBizObjList l = getList(objType, info);
			if (l != null)
				return l.createCursor();
			else
				return null;
		}

		public virtual IBizObj getObject(string objType,string info)
		{
			// We cannot return null here.  We also always return
			// a new BizObj.  Why?  Well, if a client requested an object and we couldn't
			// find it (e.g. it was deleted), they would need access to the 
			// fields of the deleted object.  In this way, they really don't
			// care that it was deleted anyway, so they just go on.  The same holds
			// true even if they don't find it they just go on as if they did.
			IBizObj ret = null;

			// A null or empty info wraps the document root. Otherwise info is an XPath evaluated
			// from the root, and if nothing matches, a null element is passed on.
			if (info == null || info.Length == 0)
				ret = new XmlBusinessObject(((BizObjManager)Application.currentApp.bizObjMgr).getBizObjDefinition(objType),m_doc.DocumentElement);
			else
				ret = new XmlBusinessObject(((BizObjManager)Application.currentApp.bizObjMgr).getBizObjDefinition(objType),(XmlElement)m_doc.DocumentElement.SelectSingleNode(info));

			return ret;
		}

		public virtual IBizObj getObject(string objType,string fieldList, object matchValue)
		{
			return getObject(objType, fieldList, matchValue, false);
		}

		public virtual IBizObj getObject(string objType, string fieldList, object matchValue, bool findNearestMatch)
		{
			return null;
		}

		public void Clear()
		{
			m_doc = new XmlDataDocument();
		}

		public void RemoveList(string name)
		{
		}

		public void AddList(IBizObjList thisList)
		{
		}

		#endregion
	}
}
