using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Data;
using System.Xml;
using System.IO;
using System.Data.Common;
using System.Security.Cryptography;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Security;
using System.Text;

using Swaf.Logging;
using Swaf.Container;
using Swaf.Resource;
using Swaf.CodeGen;


namespace Swaf.DataAccess.AdoNet
{

	#region AdoNetDataAccessFactory
	/// <summary>
	/// AdoNetDataAccessFactory is a INameAddress object that is stored for the ApplicationDataContainer
	/// to use to access data using ADO.Net providers.
	/// </summary>
	public class AdoNetDataAccessFactory : INameAddressSupport, System.Collections.IEnumerable, ICatalogItem
	{
		protected Type m_dataAccessType = null;
		
		protected static bool s_includeDebug;
		protected static bool s_createDllsInDir;
		protected static bool s_checkedForIncludeDebug = false;
		/// <summary>
		/// Reads the macros once per process; the first factory construction fails with a
		/// DataAccessException if either macro holds text Boolean.Parse rejects, such as "yes".
		/// </summary>
		static AdoNetDataAccessFactory()
		{
			s_includeDebug = false;
			s_createDllsInDir = true;
			s_checkedForIncludeDebug = false;
			try
			{
				// Needs the application to exist before this type is first touched, since app is
				// used without a null check.
				IApplication app = Application.currentApp;
				
				string generateDarDlls = app.resMgr.getMacro("GenerateDarDlls");
				string includeDebugInfo = app.resMgr.getMacro("IncludeDebugInfoInDars");
				if (!Cmn.IsEmpty(includeDebugInfo))
					s_includeDebug = Boolean.Parse(includeDebugInfo);
				if (!Cmn.IsEmpty(generateDarDlls))
					s_createDllsInDir = Boolean.Parse(generateDarDlls);
			}
			catch (Exception e)
			{
				throw new DataAccessException("Invalid true/false value provided for GenerateDarDllsInDir or IncludeDebugInfoInDars macro definition", e);
			}
		}
		
		/// <summary>
		/// Constructor
		/// </summary>
		public AdoNetDataAccessFactory(XmlElement req, XmlCatalogContainerNode.NameInfo catalogName)
		{
			IApplication app = Application.currentApp;
			IResourceManager resMgr = Application.globalApp.resMgr;

			// Stays "Config" only when dll generation is off; otherwise each branch that skips the
			// cached dll overwrites it for the trace below.
			string reason = "Config";
			XmlElement sqlElem;

            // If we are creating dlls in the gen_bin dir, then lets go ahead, and check to see if 
            //  the dll exists already, and if so, load it from there instead of going thru the
            //  process of creating it (with reason of lastexpiredate string)
            if (s_createDllsInDir)
            {
                string genBinLocation = Swaf.CodeGen.CodeClass.GenBinLocation;

                DirectoryInfo di = new DirectoryInfo(genBinLocation);
                // Create does nothing if the directory already exists, so this just ensures the
                // cache location is there.
                di.Create();
                // Dll file name is the generated namespace plus the catalog entry name, e.g. entry
                // "Orders" gives Swaf.DataAccess.OrdersDataAccess.dll.
                string className = String.Format("Swaf.DataAccess.{0}DataAccess.dll", catalogName.CatalogEntryName);
                FileInfo fi = new FileInfo(Cmn.pathCombine(new string[] { di.FullName, className }));
                if (fi.Exists)
                {
                    bool checkForReload = false;
                    // if there is a FileSystemFullFileName, then we were loaded from a file, and we need to check to see if the xml dar file is newer than the dll
                    if (catalogName.FileSystemFullFileName != null)
                    {
                        FileInfo fiSrcDar = new FileInfo(catalogName.FileSystemFullFileName);
                        if (fiSrcDar.Exists)
                        {
                            DateTime srcTime = fiSrcDar.LastWriteTime;
                            DateTime dllTime = fi.LastWriteTime;
                            // Cached dll is reused only when strictly newer than the source xml;
                            // equal timestamps force a rebuild.
                            if (dllTime > srcTime)
                                checkForReload = true;
                            else
                                reason = String.Format("dar xml {0} date {1} is newer than the dll {2}", fiSrcDar.FullName, srcTime, dllTime);
                        }
                        else
                            reason = String.Format("dar xml {0} cannot be found", fiSrcDar.FullName);

                    }
                    // otherwise, we are being loaded from xmcatalog ref from files, meaning they are read only, so we can just reload dll
                    else if (!Cmn.IsEmpty(app.resMgr.getMacro("RootRezNamespace")))
                    {
                        // we cant do this if RootRezNamespace isnt set!
                        checkForReload = true;
                    }

                    // A reloaded dll skips all code generation below, so changes to db types or
                    // macros do not reach it until the dll is rebuilt.
                    if (checkForReload)
                    {
                        string loadString = String.Format("Swaf.DataAccess.{0}DataAccess", catalogName.CatalogEntryName);
                        // LoadFrom keeps the assembly loaded for the life of the app domain, so
                        // the file stays in use.
                        Assembly ass = Assembly.LoadFrom(fi.FullName);
                        // Type name must match the $ClassName and namespace used when the dll was
                        // generated, or CreateInstance returns null and GetType throws.
                        object obj = ass.CreateInstance(loadString);

                        m_dataAccessType = obj.GetType();
                        app.Trace.write(Swaf.Logging.TraceLevels.Normal, "<AdoNetDataAccessReloadDll catalogName='{0}' />", catalogName.CatalogEntryName);
                        return;
                    }
                }
                else
                    reason = String.Format("dar dll {0} doesnt exist", fi.FullName);
            }
            app.Trace.write(Swaf.Logging.TraceLevels.Normal, "<AdoNetDataAccessCreate catalogName='{0}' reason='{1}' />", catalogName.CatalogEntryName, reason);

			
			// Now try to find the db type, look it up in the db collection content
			ICatalog dbCatalog = app.appData["DB"] as ICatalog;
			// Connection attribute is macro-resolved for the lookup, but the raw attribute is what
			// goes into the DbCreate block below.
			string connectionName = resMgr.resolve(req.GetAttribute("connection"));
			XmlElement dbCatElem = dbCatalog.getCatalogContents(connectionName);
			string type = dbCatElem.GetAttribute("type");
			if (type == null || type == "")
				throw new DataAccessException(String.Format("No db type was specified in db connection catalog {0}.  This is needed for DataAccess catalog {1}.",
                    connectionName, catalogName.CatalogEntryName));
			
			// Each db type needs an AdoNetDbTypes entry supplying EnumType, CommandType, TransType
			// and DefaultQueryTimeOut.
			INameAddressSupport connectProps = app.appData["AdoNetDbTypes." + type] as  INameAddressSupport;
			if (connectProps == null)
				throw new DataAccessException(String.Format("Invalid db type specified in db connection catalog {0}.  The type specified must be a know AdoNet provider and is needed for DataAccess catalog {1}.",
					connectionName, catalogName.CatalogEntryName));

			string sEnumType = connectProps.get("EnumType") as string;
			string sCommandType = connectProps.get("CommandType") as string;
			string sTransType = connectProps.get("TransType") as string;
			// Per-entry commandTimeout overrides the db type's default; an absent attribute yields
			// "" and falls back.
			string sCommandTimeout = req.GetAttribute("commandTimeout");
			if (sCommandTimeout == null || sCommandTimeout == "")
					sCommandTimeout = connectProps.get("DefaultQueryTimeOut") as string;

			CodeClass codeClass = new CodeClass("Swaf.DataAccess.CodeTemplates.DataAccessTemplate", s_createDllsInDir, s_includeDebug);
			codeClass.addReference("System.dll");
			codeClass.addReference("System.Data.dll");
			codeClass.addReference("System.Xml.dll");
            // Generated code must reference the assembly holding the framework types, either
            // SwafCore.dll or the host exe named by RootLoadAssembly.
            if (Cmn.IsEmpty(app.resMgr.getMacro("RootLoadAssembly")))
            {
                codeClass.addReference("$BaseBinLocation$SwafCore.dll");
            }
			else
			{
                codeClass.addReference("$BaseBinLocation$$RootLoadAssembly$.exe");
            }
			codeClass.CodeBlocks["$ClassName"].GeneratedContents = catalogName.CatalogEntryName + "DataAccess";

			codeClass.CodeBlocks["CreateParamsPre"].setFormatedContents(sEnumType);

			codeClass.CodeBlocks["DbCreate"].setFormatedContents("DB." + req.GetAttribute("connection"));
			codeClass.CodeBlocks["DbCommandType"].setFormatedContents(sCommandType, sCommandTimeout);
			codeClass.CodeBlocks["DbCommandType2"].setFormatedContents(sCommandType);
			codeClass.CodeBlocks["SqlTrans"].setFormatedContents(sTransType);
			codeClass.CodeBlocks["CreateSqlParam"].GeneratedContents = sCommandType;
			codeClass.CodeBlocks["AddParam"].setFormatedContents(sCommandType, sEnumType);

			// Find the native db sql or stored proc block data
			sqlElem = getDbSqlElement(req, type, catalogName);

			// Plain sql entries clear the stored-procedure command type block so the template
			// keeps its text command type.
			if (String.Compare(sqlElem.Name, "sql", true) == 0)
			{
				codeClass.CodeBlocks["CommandTypeStoredProc"].GeneratedContents = "";
			}
			
			StringBuilder sbSql = new StringBuilder();
			// Code child elements are pasted in as C# statements; every other node becomes a
			// verbatim string appended to sql, so a double quote in the text must be written
			// doubled.
			foreach (XmlNode node in sqlElem.ChildNodes)
				if (node is XmlElement && String.Compare(node.Name, "code", true) == 0)
					sbSql.Append(node.InnerText);
				else
					sbSql.Append("sql.Append(@\"").Append(node.InnerText).Append("\");\n");
			codeClass.CodeBlocks["CreateSqlMainBody"].GeneratedContents = sbSql.ToString();

			// Going to loop thru the params to find out what type they are, and add the info.
			
			XmlNodeList paramList = req.SelectNodes("Param");

			if (paramList.Count == 0)
				codeClass.CodeBlocks["CreateParam"].GeneratedContents = "";
			else
			{
				// First param replaces the template block and later ones append copies, so the
				// generated class creates params in document order.
				for (int i=0; i<paramList.Count; i++)
				{
					XmlElement necessaryParam = paramList[i] as XmlElement;
					string paramName = necessaryParam.GetAttribute("dbName");
					// dbName is the provider parameter name; name is what SetVal reads the value
					// by, so both default to name.
					if (paramName == null || paramName == "")
						paramName = necessaryParam.GetAttribute("name");
					
					NamedCodeBlock cbNewParamCreate;
					if (i == 0)
						cbNewParamCreate = codeClass.CodeBlocks["CreateParam"].setFormatedContents(sEnumType,
                        	necessaryParam.GetAttribute("type"), paramName, "0");
					else
						cbNewParamCreate = codeClass.CodeBlocks["CreateParam"].appendFormatedContents(sEnumType,
                        	necessaryParam.GetAttribute("type"), paramName, "0");
			                      
						
					// Always need to set the proper val to put in there!
					cbNewParamCreate.CodeBlocks["SetVal"].setFormatedContents(necessaryParam.GetAttribute("name"));

					string dir = necessaryParam.GetAttribute("direction");
					// GetAttribute returns "" rather than null for a missing attribute, so Dir is
					// always overwritten, with "" when no direction is given.
					if (dir != null)	// default is just In
						cbNewParamCreate.CodeBlocks["Dir"].GeneratedContents = dir;
				}
			}

			string formatGrabber = app.resMgr.resolve(req.GetAttribute("formatter"));
			// Without a formatter the generated class drops its result gathering; with one it
			// drops the no-result path instead.
			if (formatGrabber == null || formatGrabber == "")
			{
				codeClass.CodeBlocks["GetResults"].GeneratedContents = "";
				codeClass.CodeBlocks["Formatter"].GeneratedContents = "";
			}
			else
			{
				codeClass.CodeBlocks["PutNoResults"].GeneratedContents = "";

				IClassFactory cf = app.factories["NewAdoNetFormatters"];
				// Pattern lookup may return null or a non-formatter object; either case stops
				// construction.
				INewDataFormatter formatter = cf.createFromPattern(formatGrabber, req, catalogName, this) as INewDataFormatter;
				if (formatter != null)
				{
					codeClass.CodeBlocks["Formatter"].setFormatedContents(formatter.FormatterClassName);
					codeClass.CodeBlocks["FormatterClass"].GeneratedContents = formatter.FormatterClassCode;
				}
				else
					throw new DataAccessException(String.Format("Invalid formatter '{0}' specified for DataAccess call {1}",
                        formatGrabber, catalogName.CatalogEntryName));
			}

			// Full type name comes from the template's own namespace block plus the class name set
			// above.
			string ns = codeClass.CodeBlocks["Namespace"].GeneratedContents + "." + codeClass.CodeBlocks["$ClassName"].GeneratedContents;
			try
			{
				object obj = codeClass.createInstance(ns);
				m_dataAccessType = obj.GetType();
			}
			catch (Exception e)
			{
				throw new DataAccessException(String.Format("Error while compiling generated DataAccess class '{0}'", ns), e);
			}
			
		}

		/// <summary>
		/// Returns the proper db sql element, based on db type, or generic one
		/// </summary>
		protected XmlElement getDbSqlElement(XmlElement root, string dbType, XmlCatalogContainerNode.NameInfo nameInfo)
		{
			XmlElement sqlElem = null;
			
			// Find either a sql, stored proc with a matching for db type, or one with no db type
			XmlNode node = root.SelectSingleNode(String.Format("*[@for='{0}']", dbType));
			if (node == null)
				node = root.SelectSingleNode("Sql");
			if (node == null)
				node = root.SelectSingleNode("StoredProc");

			if (node != null && node is XmlElement && (String.Compare(node.Name, "sql", true) == 0 ||
				String.Compare(node.Name, "storedproc", true) == 0))
				sqlElem = node as XmlElement;

			if (sqlElem == null)
				throw new DataAccessException(String.Format("The data access catalog {0} does not contain a Sql or StoredProc element that is needed to do an AdoNet execute", nameInfo.CatalogEntryName));

			return sqlElem;
		}
		
		/// <summary>
		/// Same as get("")
		/// </summary>
		public object get(string name)
		{
			// Null name returns the factory itself; any other name is ignored and runs with no
			// argument, which also returns the factory.
			if (name == null)
				return this;
			else
				return get(name, null);
		}
		

		/// <summary>
		/// Accesses the data accessor object using the params
		/// </summary>
		public object get(string name, object oneArg)
		{
			// Without an argument no query runs, so get(name) never executes the command.
			if (oneArg == null)
				return this;
			else
			{
				if (m_dataAccessType != null)
				{
					string sql;
					IDbCommand command;
					DateTime t1 = DateTime.Now;
					// A fresh accessor instance is built for each call, so no command or
					// connection state is shared between calls.
					object ret = ((AdoNetDataAccess)Cmn.createType(m_dataAccessType, new Type[0], new object[0], true)).execute(oneArg as INameAddressSupport, out sql, out command);
					DateTime t2 = DateTime.Now;
					TimeSpan ts = t2 - t1;

					// Calls over 30 ms get the sql and parameter values traced; faster ones log
					// one self-closing line.
					bool outputOK = ts.TotalMilliseconds > 30.0;
					if (!outputOK)
						Application.globalApp.Trace.write(Swaf.Logging.TraceLevels.Normal, "<AdoNetDataAccessGet name='{0}' time='{1}' />", m_dataAccessType.Name, ts);
					
					if (outputOK)
					{
						Application.globalApp.Trace.write(Swaf.Logging.TraceLevels.Normal, "<AdoNetDataAccessGet name='{0}' time='{1}'>", m_dataAccessType.Name, ts);
						Application.globalApp.Trace.write(Swaf.Logging.TraceLevels.Normal, "<Sql>{0}</Sql>", sql);
						foreach (IDbDataParameter param in command.Parameters)
							Application.globalApp.Trace.write(Swaf.Logging.TraceLevels.Normal, "<Param name='{1}'>{0}</Param>", param.Value, param.ParameterName);
						Application.globalApp.Trace.write(Swaf.Logging.TraceLevels.Normal, "</AdoNetDataAccessGet>");
					}
					return ret;
				}
				else
					return null;
			}
		}

		/// <summary>
		/// Accesses the data accessor object using the params
		/// </summary>
		public object get(string name, params object[] p)
		{
			// Only the first of several arguments is used; an empty array returns the factory.
			return get(name, (p != null && p.Length > 0 ? p[0] : null));
		}

		/// <summary>
		/// Put is not supported on AdoNetDataAccess, since "sets" always require params, wouldnt know how to use
		/// the newValue.  So we just do a get instead
		/// </summary>
		public void put(string name, object newValue)
		{
			if (m_dataAccessType != null)
			{
				string sql;
				IDbCommand command;
				DateTime t1 = DateTime.Now;
				((AdoNetDataAccess)Cmn.createType(m_dataAccessType, new Type[0], new object[0], true)).execute(newValue as INameAddressSupport, out sql, out command);
				DateTime t2 = DateTime.Now;
				TimeSpan ts = t2 - t1;

				// Put uses an 800 ms threshold before tracing sql and parameters, unlike 30 ms for
				// get.
				bool outputOK = ts.TotalMilliseconds > 800.0;
				if (!outputOK)
					Application.globalApp.Trace.write(Swaf.Logging.TraceLevels.Normal, "<AdoNetDataAccessPut name='{0}' time='{1}' />", m_dataAccessType.Name, ts);
				
				if (outputOK)
				{
					Application.globalApp.Trace.write(Swaf.Logging.TraceLevels.Normal, "<AdoNetDataAccessPut name='{0}' time='{1}'>", m_dataAccessType.Name, ts);
					Application.globalApp.Trace.write(Swaf.Logging.TraceLevels.Normal, "<Sql>{0}</Sql>", sql);
					foreach (IDbDataParameter param in command.Parameters)
						Application.globalApp.Trace.write(Swaf.Logging.TraceLevels.Normal, "<Param name='{1}'>{0}</Param>", param.Value, param.ParameterName);
					Application.globalApp.Trace.write(Swaf.Logging.TraceLevels.Normal, "</AdoNetDataAccessPut>");
				}
			}

		}

		public void put(string nameAddress, object val, object extraInfo)
		{ put(nameAddress, val); }

		public bool isGetOnly { get { return false; } }
		public XmlSerializationSupport SerializationSupport { get { return XmlSerializationSupport.None; } }
		public string Xml { get { return "<xml/>"; } }
		public string getXml(string options) { return Xml; }

		public bool containsField(string nameAddress) { return false; }

		/// <summary>
		/// Enumeration is not supported; callers using foreach get a NullReferenceException.
		/// </summary>
		public System.Collections.IEnumerator GetEnumerator() { return null; }

		#region ICatalogItem Members

		protected string m_catalogName;
		public string catalogName
		{
			get
			{
				return m_catalogName;
			}
			set
			{
				m_catalogName = value;
			}
		}

		protected string m_expiration = null;
		public string expiration
		{
			get
			{
				return m_expiration;
			}
			set
			{
				m_expiration = value;
			}
		}

		protected string m_key = null;
		public string key
		{
			get
			{
				return m_key;
			}
			set
			{
				m_key = value;
			}
		}

		protected string m_searchPath = null;
		public string searchPath
		{
			get
			{
				return m_searchPath;
			}
			set
			{
				m_searchPath = value;
			}
		}

		public bool isCacheable
		{
			get
			{
				// Always cacheable, so the catalog can keep one factory and its compiled type per
				// entry.
				return true;
			}
		}

		#endregion
	}
	#endregion
}
