/*
 * Builds, from configuration, a record of which features extend which. A handler registered for
 * DarExtensions elements reads each element's from and for attributes and appends the from value
 * to the list kept under the for value, and getExtensionFeatures returns that list.
 */
using Swaf;
using System.Collections;
using Swaf.Container;
using Swaf.Logging;
using Swaf.Config;

namespace Swaf.DataAccess
{
	public class DarExtensionsConfigPartner:IConfigPartner
	{
        protected class DarExtensionConfigHandler:ConfigHandler {
            private DarExtensionsConfigPartner m_mgr;

            static string [] s_legalAttributes = new string [] { "from", "for"};

            public DarExtensionConfigHandler(DarExtensionsConfigPartner mgr) {
                m_mgr = mgr;
            }

            public override void executeBefore(IConfigElement configInfo)
            {
                // Any attribute other than from and for is rejected before the values are read.
                configInfo.checkIllegalAttributes(s_legalAttributes);
				string from = configInfo.getAttribute("from");
				string forFeature = configInfo.getAttribute("for");
                m_mgr.registerExtension(from, forFeature);
            }
        }

        protected IDictionary m_extensions = new ThreadSafeHashtable();

        public DarExtensionsConfigPartner(IApplication app) {
        }

        public IList getExtensionFeatures(string forFeature) {
            IList list = m_extensions[forFeature] as IList;
            // A feature with no registered extensions gets an empty list stored under its name, so
            // the result is never null and later registrations add to that same list object.
            if (list == null) {
                m_extensions[forFeature] = list = new ArrayList();
            }
            return list;
        }

        #region IConfigPartner Members

        public void registerForConfig(IConfigManager config) {
            config.registerHandler("... <DarExtensions>", new DarExtensionConfigHandler(this));
        }

		/// <summary>Execute some type of initialization logic - primarily related to resolving
		/// run-time structures to an internal data structure.  NOP</summary>
		public void checkConfigStatus() {

        }

        #endregion

        #region IConfigPartner Members

        protected void registerExtension(string fromFeature, string forFeature) {
            IList extensions = m_extensions[forFeature] as IList;
            if (extensions == null) {
                extensions = new ArrayList();
                m_extensions[forFeature] = extensions;
            }
            // There is no duplicate check, so the same pair configured twice appears twice in the
            // list.
            extensions.Add(fromFeature);
        }
        #endregion
    }
}
