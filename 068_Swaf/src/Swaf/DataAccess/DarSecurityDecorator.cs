/*
 * Checks, before a data access request runs, that the current security principal holds read-only
 * rights on a resource name. The name comes from the decorator's configured value. The constructor
 * parses that value once into either a fixed name or a prefix, a key and a suffix. preExecute
 * builds the name, inserting the value the request info holds under the key, and asserts the
 * privilege. The post hooks do nothing.
 */
using System;
using System.Xml;
using SwafInterfaces.DataAccess;
using Swaf.Container;
using Swaf.Security;
using Swaf.Logging;
using Swaf.Config;

namespace Swaf.DataAccess
{
	public class DarSecurityDecorator : GenericDecorator, IDarDecorator
	{
		// ========================
		// Protected Member Data
		// ========================
		protected string[] m_resourceNameParts = null;
		


		// =============
		// Constructors
		// =============
		public DarSecurityDecorator (string name, string securityInfo, object otherInfo) : base (name,securityInfo, otherInfo)
		{
			XmlElement darDefinition = otherInfo as XmlElement;

			if (securityInfo != null  &&  securityInfo.Length > 0)
			{
				// A value like "pre{key}.post" is split into "pre", "key" and ".post"; the text
				// after the brace is kept as is.
				int p = securityInfo.IndexOf ('{');
				if (p == -1)
				{
					m_resourceNameParts = new string[]{securityInfo};
				}
				else
				{
					int c = securityInfo.IndexOf ('}');
					m_resourceNameParts = new string[3];
					m_resourceNameParts[0] = securityInfo.Substring (0, p);
					m_resourceNameParts[1] = securityInfo.Substring (p+1, c-p-1);
					m_resourceNameParts[2] = securityInfo.Substring (c+1);
				}
			}
			else
			{
				// A null or empty value fails at construction. The DAR is named from the XML
				// definition's name attribute when otherInfo is an XmlElement.
				throw new DataAccessException (String.Format ("You must supply a resource name to be used for the security attribute in the DAR '{0}'. Value was empty", darDefinition == null ? "UnknownName" : darDefinition.GetAttribute ("name")));
			}
		}
		
		
		public void preExecute (ref INameAddressSupport info)
		{
			if (m_resourceNameParts != null)
			{
				ISecurityPrincipal principle = Application.currentApp.securityMgr.currentPrincipal;
				string resourceName = null;
				if (m_resourceNameParts.Length == 1)
				{
					resourceName = m_resourceNameParts[0];
				}
				else
				{
					// Example: parts "orders.", "region" and "" with region set to "west" give
					// "orders.west".
					string val = (info.get (m_resourceNameParts[1])).ToString();
					resourceName = m_resourceNameParts[0]+val+m_resourceNameParts[2];
				}
				if (resourceName != null)
				{
					principle.assert (resourceName, Privileges.eReadOnly);
				}
			}
		}
		
		public void postExecute (ref INameAddressSupport info, ref IDataResponse resp)
		{}
		
		public void postFormat (ref object formatedValue)
		{}
		
		public override bool IsStandin	{get{return true;}}
	}
}
