/*
 * Collects, for each feature name, the names of features declared as its extensions by
 * DarExtensions configuration elements. registerForConfig hooks a handler for those elements; each
 * element adds its from attribute to the list kept under its for attribute. getExtensionFeatures
 * returns that list, storing and returning an empty one for a name with no entries.
 */
using System.Collections;

using Swaf.Config;

namespace Swaf.DataAccess
{
	public class DarExtensionsConfigPartner : IConfigPartner
	{
		protected IDictionary m_extensions = new Swaf.Container.ThreadSafeHashtable();

		public DarExtensionsConfigPartner(IApplication app)
		{
		}

		public IList getExtensionFeatures(string forFeature)
		{
			IList extensions = m_extensions[forFeature] as IList;
			if(extensions == null)
				m_extensions[forFeature] = extensions = new ArrayList();

			return extensions;
		}

		#region IConfigPartner Members

		public void registerForConfig(IConfigManager config)
		{
			config.registerHandler("... <DarExtensions>",
				new DarExtensionConfigHandler(this));
		}

		public void checkConfigStatus()
		{
		}

		#endregion

		#region Config Handlers

		static string[] s_legalAttributes = new string[] { "from", "for" };

		protected class DarExtensionConfigHandler : ConfigHandler
		{
			private DarExtensionsConfigPartner m_mgr;

			public DarExtensionConfigHandler(DarExtensionsConfigPartner mgr)
			{
				m_mgr = mgr;
			}

			public override void executeBefore(IConfigElement configInfo)
			{
				// Only from and for are accepted as attributes on the element.
				configInfo.checkIllegalAttributes(s_legalAttributes);

				string fromFeature = configInfo.getAttribute("from");
				string forFeature = configInfo.getAttribute("for");

				m_mgr.registerExtension(fromFeature, forFeature);
			}
		}
		#endregion

		protected void registerExtension(string fromFeature, string forFeature)
		{
			IList extensions = m_extensions[forFeature] as IList;
			if(extensions == null)
				m_extensions[forFeature] = extensions = new ArrayList();

			// No duplicate check is made, so a repeated element adds the same name again.
			extensions.Add(fromFeature);
		}
	}
}
