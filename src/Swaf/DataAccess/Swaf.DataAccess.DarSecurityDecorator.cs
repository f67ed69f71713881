namespace Swaf.DataAccess
{
    using System;
    using System.Xml;
    using System.Diagnostics;
    using Swaf.Security;
    using Swaf.Container;

    /// <summary>
    /// This class prepares the system for executing of another DAR. It 
    /// asserts that the current principal may execute the wrapped DAR.
    /// </summary>
    public class DarSecurityDecorator : GenericDecorator, IDarDecorator
    {
        /// <summary>
        /// The resource name that we can request a principal access to, or null if 
        /// we are not going to be restricting access
        /// </summary>
        protected string[] m_resourceNameParts = null;

        /// <summary>
        /// Constructor, name, securityInfo, and otherInfo are provided by the DataAccessRequest builder
        /// securityInfo holds the resource name that we will be asking about
        /// </summary>
        /// <param name="name">Name of our instance of this decorator</param>
        /// <param name="securityInfo">The resource name that we need to assert has permission to execute</param>
        /// <param name="otherInfo">The xml node that defines this DAR</param>
        public DarSecurityDecorator(string name, string securityInfo, object otherInfo) : base(name, securityInfo, otherInfo)
        {
            // Only used to name the DAR in the error message; falls back to "UnknownName" when
            // otherInfo is not an XmlElement.
            XmlElement xmlNode = otherInfo as XmlElement;
            if (securityInfo != null && securityInfo.Length > 0)
            {
                // A brace marks a placeholder filled from the request at execute time. For
                // "Orders.{id}.Read" the parts become "Orders.", "id" and ".Read".
                int index = securityInfo.IndexOf('{');
                if (index == -1)
                    m_resourceNameParts = new string[] { securityInfo };
                else
                {
                    // Only the first '{' and first '}' are used, so at most one placeholder is
                    // supported. A '{' with no '}' makes indexClose -1 and Substring throws.
                    int indexClose = securityInfo.IndexOf('}');
                    m_resourceNameParts = new string[3];
                    m_resourceNameParts[0] = securityInfo.Substring(0, index);
                    m_resourceNameParts[1] = securityInfo.Substring(index + 1, indexClose - index -1);
                    // Text after the closing brace is kept as is, so "A.{x}.B" with x = "7"
                    // builds "A.7.B".
                    m_resourceNameParts[2] = securityInfo.Substring(indexClose + 1);
                }
            }
            else
            {
                // An empty or null security attribute is rejected at build time rather than
                // letting the DAR run unchecked.
                throw new Swaf.DataAccess.DataAccessException(
                    string.Format("You must supply a resource name to be used for the security attribute in the DAR '{0}'. Value was empty",
                        xmlNode == null ? "UnknownName" : xmlNode.GetAttribute("name")));
            }
        }

    
        /// <summary>
        /// Determines if the rules associated with executing this decorator's wrapped DAR
        /// allow the DAR to execute
        /// </summary>
        /// <param name="info"></param>
        public void preExecute(ref INameAddressSupport info)
        {
            // Null only if construction never set the parts, which the constructor does not allow
            // to happen without throwing.
            if (m_resourceNameParts != null)
            {
                // The check is against whoever is the current principal when the request runs, not
                // when the decorator was built.
                ISecurityPrincipal principal = Swaf.Application.currentApp.securityMgr.currentPrincipal;
                Debug.Assert(principal != null);

                string resourceName = null;
                if(m_resourceNameParts.Length == 1)
                    resourceName = m_resourceNameParts[0];
                else
                {
                    // The placeholder value comes from the request's named values; if that name is
                    // absent, get may return null and ToString throws.
                    string replaceWith = info.get(m_resourceNameParts[1]).ToString();
                    resourceName = m_resourceNameParts[0] + replaceWith + m_resourceNameParts[2];
                }

                Debug.Assert(resourceName != null);

                // assert is expected to throw when Execute is not granted, which stops the wrapped
                // DAR before it runs.
                if (resourceName != null)
                    principal.assert(resourceName, Privileges.Execute);
            }
        }


        /// <summary>
        /// Nothing is done here
        /// </summary>
        /// <param name="info"></param>
        /// <param name="resp"></param>
        public void postExecute(ref INameAddressSupport info,
            ref IDataResponse resp)
        {
        }


        /// <summary>
        /// Nothing is done here
        /// </summary>
        /// <param name="formatedValue"></param>
        public void postFormat(ref object formatedValue)
        {
        }


        /// <summary>
        /// The DarSecurityDecorator is really only a standin for the other DAR.
        /// </summary>
        public override bool IsStandin { get { return true; } }
    }
}
