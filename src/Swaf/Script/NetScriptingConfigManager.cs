/*
 * Gathers assembly references and package imports for scripting from configuration.
 * registerForConfig hooks two handlers onto AssemblyReference and PackageImport elements under
 * NetScripting, so it must run before the configuration is processed. Each handler passes an empty
 * list of allowed attributes and resolves the element text through the global application's
 * resource manager. It then appends any non-empty result to the matching list. Duplicates are
 * kept.
 */
using System.Collections;

using Swaf.Logging;
using Swaf.Config;


namespace Swaf.Script
{
	public class NetScriptingConfigManager : IConfigPartner
	{
		public NetScriptingConfigManager ( IApplication app )
		{
		}

		internal void addAssemblyReference ( string assemblyName )
		{
			m_assemblyRefs.Add ( assemblyName );
		}

		internal void addImport ( string importName )
		{
			m_imports.Add ( importName);
		}

		internal IList AssemblyReferences
		{
			get
			{
				// Returns the live list rather than a copy, so changes made by callers affect this
				// manager.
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
	
		public void checkConfigStatus ()
		{
		}

		public void registerForConfig ( IConfigManager config )
		{
			config.registerHandler ( "...<NetScripting> <AssemblyReference>",
				new ScriptAssemblyRefConfigHandler ( this ) );

			config.registerHandler ( "...<NetScripting> <PackageImport>",
				new ScriptPackageImportConfigHandler ( this ) );
		}

		protected internal class ScriptAssemblyRefConfigHandler : ConfigHandler
		{
			public ScriptAssemblyRefConfigHandler ( NetScriptingConfigManager mgr )
			{
				m_mgr = mgr;
			}

			public override void executeBefore ( IConfigElement configInfo )
			{
				configInfo.checkIllegalAttributes ( s_legalAttributes );
				string val = configInfo.getChildText ();
				// Resolution happens before the empty check, so text that resolves to "" is not
				// added.
				val = Application.globalApp.resMgr.resolve ( val );
				if ( val != "" )
					m_mgr.addAssemblyReference ( val );
			}

			protected NetScriptingConfigManager m_mgr;
			protected static string[] s_legalAttributes = new string[] {};
		}

		protected internal class ScriptPackageImportConfigHandler : ConfigHandler
		{
			public ScriptPackageImportConfigHandler ( NetScriptingConfigManager mgr )
			{
				m_mgr = mgr;
			}

			public override void executeBefore ( IConfigElement configInfo )
			{
				configInfo.checkIllegalAttributes ( s_legalAttributes );
				string val = configInfo.getChildText ();
				// Same steps as the assembly handler, but the value goes to the import list.
				val = Application.globalApp.resMgr.resolve ( val );
				if ( val != "" )
					m_mgr.addImport ( val );
			}

			protected NetScriptingConfigManager m_mgr;
			protected static string[] s_legalAttributes = new string[] {};
		}

		protected IList m_assemblyRefs = new ArrayList ();
		protected IList m_imports = new ArrayList ();
	}
}
