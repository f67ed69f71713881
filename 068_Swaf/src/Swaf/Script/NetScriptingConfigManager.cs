/*
 * Collects assembly references and namespace imports for scripting from configuration.
 * registerForConfig attaches one handler to AssemblyReference and one to PackageImport, both under
 * NetScripting. Each handler checks the element's attributes against an empty legal set and
 * expands macros in the element text through the global resource manager. A non-empty result is
 * appended to the manager's list, and the AssemblyReferences and PackageImports properties expose
 * those lists in configuration order, duplicates included.
 */
using System.Collections;

using Swaf.Config;

namespace Swaf.Script
{
	public class NetScriptingConfigManager : IConfigPartner
	{
		protected internal class ScriptAssemblyRefConfigHandler : ConfigHandler
		{
			public ScriptAssemblyRefConfigHandler(NetScriptingConfigManager mgr)
			{
				m_mgr = mgr;
			}

			public override void executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_legalAttributes);
				string assemName= configInfo.getChildText();
				assemName = Application.globalApp.resMgr.resolve(assemName); //allow macros in assembly file refs

				if (assemName != "") 
					m_mgr.addAssemblyReference(assemName);
			}

			/// <summary>
			/// Empty, so no attribute is listed as legal for this element.
			/// </summary>
			protected static string[] s_legalAttributes = new string[]{};
			protected NetScriptingConfigManager m_mgr;
		}

		protected internal class ScriptPackageImportConfigHandler : ConfigHandler
		{
			public ScriptPackageImportConfigHandler(NetScriptingConfigManager mgr)
			{
				m_mgr = mgr;
			}

			public override void executeBefore(IConfigElement configInfo)
			{
				configInfo.checkIllegalAttributes(s_legalAttributes);
				string importName= configInfo.getChildText();
				importName = Application.globalApp.resMgr.resolve(importName); //allow macros in package imports
				if (importName != "") 
					m_mgr.addImport(importName);
			}

			protected static string[] s_legalAttributes = new string[]{};
			protected NetScriptingConfigManager m_mgr;
		}

		/// <summary>
		/// Both lists start empty from their field initializers.
		/// </summary>
		public NetScriptingConfigManager(IApplication app)
		{
		}

		internal void addAssemblyReference(string assemblyName)
		{
			m_assemblyRefs.Add(assemblyName);
		}

		internal void addImport(string importName)
		{
			m_imports.Add(importName);
		}

		internal IList AssemblyReferences
		{
			get
			{
				return m_assemblyRefs;
			}
		}

		internal IList PackageImports
		{
			get
			{
				return m_imports;
			}
		}

		public void checkConfigStatus()
		{
		}

		public void registerForConfig(IConfigManager config)
		{
			config.registerHandler("...<NetScripting> <AssemblyReference>", new ScriptAssemblyRefConfigHandler(this));
			config.registerHandler("...<NetScripting> <PackageImport>", new ScriptPackageImportConfigHandler(this));
		}

		/// <summary>
		/// The properties return these lists directly, so holders of them see later additions.
		/// </summary>
		protected IList m_assemblyRefs = new ArrayList();
		protected IList m_imports = new ArrayList();
	}	
}
