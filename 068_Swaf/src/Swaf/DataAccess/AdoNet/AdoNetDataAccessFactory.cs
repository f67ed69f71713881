/*
 * Builds and runs a generated class for one data access catalog entry, which executes a single SQL
 * statement or stored procedure. The constructor first tries to reuse a DLL in
 * CodeClass.GenBinLocation that is newer than the catalog XML. Otherwise it fills the
 * DataAccessTemplate from the catalog entry, the "DB" connection catalog and the provider info
 * under "AdoNetDbTypes.{type}", then compiles the class and keeps only its Type. Formatter source
 * comes from the "NewAdoNetFormatters" factory, which is given the request element, the catalog
 * name and this factory. Each get with an argument, and each put, creates a fresh instance of the
 * kept type and calls execute on it.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Reflection;
using System.Collections;
using System.Data;
using Swaf;
using Swaf.CodeGen;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.Logging;
using Swaf.Resource;

namespace Swaf.DataAccess.AdoNet
{
	public class AdoNetDataAccessFactory: INameAddressSupport, IEnumerable, ICatalogItem
	{
		/// <summary>
		/// Read from the IncludeDebugInfoInDars macro and passed to CodeClass as its third
		/// argument.
		/// </summary>
		protected static bool s_includeDebug = false;
		/// <summary>
		/// Read from the GenerateDarDlls macro. When true, the constructor looks for a DLL it can
		/// reuse, and the flag is also passed to CodeClass as its second argument.
		/// </summary>
		protected static bool s_createDllsInDir = true;
		
		protected static bool s_checkedForIncludeDebug = false;
		/// <summary>
		/// Runs once, before the type is first used. An empty macro keeps the default value.
		/// Boolean.Parse accepts only true or false in any case, so any other text makes type
		/// initialization fail with the wrapped DataAccessException.
		/// </summary>
		static AdoNetDataAccessFactory()
		{			
			try
			{
				IApplication app = Application.currentApp;
				String createDlls = app.resMgr.getMacro("GenerateDarDlls");
				String includeDebug = app.resMgr.getMacro("IncludeDebugInfoInDars");
				if (!Cmn.IsEmpty(includeDebug))
				{
					s_includeDebug = Boolean.Parse(includeDebug);
				}
				if (!Cmn.IsEmpty(createDlls))
				{
					s_createDllsInDir = Boolean.Parse(createDlls);
				}
			}
			catch (Exception e)
			{
				throw new DataAccessException("Invalid true/false value provided for GenerateDarDllsInDir or IncludeDebugInfoInDars macro definition", e);
			}
		}
		/// <summary>
		/// The compiled or reloaded class that get and put instantiate. It is null only if
		/// construction never reached an assignment.
		/// </summary>
		protected Type m_dataAccessType;
		public AdoNetDataAccessFactory(XmlElement req, XmlCatalogContainerNode.NameInfo catalogName)
		{
			IApplication app = Application.currentApp;
			IResourceManager resMgr = Application.globalApp.resMgr;
			
			// Used only in the trace line at 90, to record why the class is being generated rather
			// than reloaded.
			string reason = "Config";
			if (s_createDllsInDir)
			{
				DirectoryInfo binDir = new DirectoryInfo(CodeClass.GenBinLocation);
				// Creating a directory that already exists does nothing, so this is safe to repeat
				// on every construction.
				binDir.Create();
				string dllFileName = string.Format("Swaf.DataAccess.{0}DataAccess.dll", catalogName.CatalogEntryName);
				FileInfo existingDll = new FileInfo(Cmn.pathCombine(binDir.FullName, dllFileName));
				if (existingDll.Exists)
				{					
					FileInfo xmlFile = new FileInfo(catalogName.FileSystemFullFileName);
					if (xmlFile.Exists)
					{
						DateTime xmlDate = xmlFile.LastWriteTime;
						DateTime dllDate = existingDll.LastWriteTime;
						// The DLL must be strictly newer than the XML. For example, XML written at
						// 10:00 and DLL at 10:05 reloads the DLL, while equal times regenerate it.
						if (dllDate > xmlDate)
						{
							string className = string.Format("Swaf.DataAccess.{0}DataAccess",catalogName.CatalogEntryName);
							Assembly daAssembly = Assembly.LoadFrom(existingDll.FullName);
							// The instance is needed only for its type, so the generated class
							// must have a public parameterless constructor.
							object dataAccessInst = daAssembly.CreateInstance(className);
							m_dataAccessType = dataAccessInst.GetType();							
							app.Trace.write(TraceLevels.medium,"<AdoNetDataAccessReloadDll catalogName='{0}' />",catalogName.CatalogEntryName);
							// Returning here skips all template generation.
							return;
						}
						else
						{

							reason = string.Format("dar xml {0} date {1} is newer than the dll {2}",xmlFile.FullName,xmlDate,dllDate);
						}
					}
					else
					{
						reason = string.Format("dar xml {0} cannot be found",xmlFile.FullName);
					}
				}
				else
				{
					reason = string.Format("dar dll {0} doesnt exist",existingDll.FullName);
				}
			}
			app.Trace.write(TraceLevels.medium,"<AdoNetDataAccessCreate catalogName='{0}' reason='{1}' />",catalogName.CatalogEntryName,reason);
			ICatalog conCat = ((INameAddressSupport)app.appData).get("DB") as ICatalog;
					
			// The resolved connection name is used both to look up the connection catalog and, at
			// 123, to build the "DB.{name}" reference in the generated code.
			string dbFullName = resMgr.resolve(req.GetAttribute("connection"));
			XmlElement dbRoot = conCat.getCatalogContents(dbFullName);
			string dbType = dbRoot.GetAttribute("type");
			// XmlElement.GetAttribute returns an empty string for a missing attribute, so the
			// empty-string test is the one that catches a missing type.
			if (dbType == null || dbType == "")
			{
				throw new DataAccessException(string.Format("No db type was specified in db connection catalog {0}.  This is needed for DataAccess catalog {1}.",dbFullName, catalogName.CatalogEntryName));
			}
			// For a db type "X" the lookup key is "AdoNetDbTypes.X". The provider entry supplies
			// the enum, command and transaction type names spliced into the template.
			INameAddressSupport adoPlatformInfo = ((IDictionary)app.appData)[string.Format("AdoNetDbTypes.{0}",dbType)] as INameAddressSupport;
			if (adoPlatformInfo == null)
			{
				throw new DataAccessException(string.Format("Invalid db type specified in db connection catalog {0}.  The type specified must be a know AdoNet provider and is needed for DataAccess catalog {1}.",dbFullName, catalogName.CatalogEntryName));
			}
					
			string vsaDbEnumTypeName = adoPlatformInfo.get("EnumType") as string;
			string commandType = adoPlatformInfo.get("CommandType") as string;
			string transType = adoPlatformInfo.get("TransType") as string;
			string commandTimeout = req.GetAttribute("commandTimeout");
			// A timeout on the catalog entry overrides the provider's DefaultQueryTimeOut.
			if (commandTimeout == null || commandTimeout == "")
			{
				commandTimeout = adoPlatformInfo.get("DefaultQueryTimeOut") as string;
			}

			CodeClass dataAccessClass = new CodeClass("Swaf.DataAccess.CodeTemplates.DataAccessTemplate",s_createDllsInDir,s_includeDebug);
			dataAccessClass.addReference("System.dll");
			dataAccessClass.addReference("System.Data.dll");
			dataAccessClass.addReference("System.Xml.dll");
			dataAccessClass.addReference("$ConfigParam1$\\bin\\SwafInterfaces.dll");
			dataAccessClass.addReference("$ConfigParam1$\\bin\\Swaf.dll");		
			dataAccessClass.CodeBlocks["$ClassName"].GeneratedContents = catalogName.CatalogEntryName + "DataAccess";
			dataAccessClass.CodeBlocks["CreateParamsPre"].setFormatedContents(vsaDbEnumTypeName);
			dataAccessClass.CodeBlocks["DbCreate"].setFormatedContents(String.Format("DB.{0}",resMgr.resolve(req.GetAttribute("connection"))));
			dataAccessClass.CodeBlocks["DbCommandType"].setFormatedContents(commandType, commandTimeout);
			dataAccessClass.CodeBlocks["DbCommandType2"].setFormatedContents(commandType);
			dataAccessClass.CodeBlocks["SqlTrans"].setFormatedContents(transType);
			dataAccessClass.CodeBlocks["CreateSqlParam"].GeneratedContents = commandType;
			dataAccessClass.CodeBlocks["AddParam"].setFormatedContents(commandType, vsaDbEnumTypeName);
			

			XmlElement sqlORSproc = getDbSqlElement(req, dbType, catalogName);
			// The stored-procedure command type block is removed only for a Sql element (compared
			// case-insensitively), so a StoredProc element keeps it.
			if (String.Compare(sqlORSproc.Name, "sql", true) == 0)
			{
				dataAccessClass.CodeBlocks["CommandTypeStoredProc"].GeneratedContents = "";
			}
			StringBuilder sb = new StringBuilder();
			// A <code> child is inserted as raw C#. Any other child node, including text and
			// CDATA, is emitted as sql.Append(@"..."), so its text is compiled as a verbatim
			// string literal in which a double quote must be written twice.
			foreach (XmlNode child in sqlORSproc.ChildNodes)
			{
				if (child is XmlElement && String.Compare(child.Name,"code", true) == 0)
				{
					sb.Append(child.InnerText);
				}
				else
				{
					sb.Append("sql.Append(@\"");
					sb.Append(child.InnerText);
					sb.Append("\");\n");
				}
			}
			dataAccessClass.CodeBlocks["CreateSqlMainBody"].GeneratedContents = sb.ToString();
			
			XmlNodeList paramNodes = req.SelectNodes("Param");
			
			// setup param code
			if (paramNodes.Count == 0)
			{
				dataAccessClass.CodeBlocks["CreateParam"].GeneratedContents = "";
			}
			else
			{
				// The first parameter sets the CreateParam block and later ones append copies of
				// it, giving one block per Param element in document order.
				for (int ix  = 0; ix < paramNodes.Count; ix++)
				{
					XmlElement currParam = paramNodes[ix] as XmlElement;
					
					string dbParamName = currParam.GetAttribute("dbName");
					// The database parameter name falls back to the name attribute, which is also
					// used at 179 to read the value.
					if (dbParamName == null || dbParamName == "")
					{
						dbParamName = currParam.GetAttribute("name");
					}			
					NamedCodeBlock addParam;
					if (ix != 0)
					{
						addParam = dataAccessClass.CodeBlocks["CreateParam"].appendFormatedContents(vsaDbEnumTypeName, currParam.GetAttribute("type"), dbParamName ,"0");
					}
					else
					{
						addParam = dataAccessClass.CodeBlocks["CreateParam"].setFormatedContents(vsaDbEnumTypeName, currParam.GetAttribute("type"), dbParamName, "0");
					}
					addParam.CodeBlocks["SetVal"].setFormatedContents(currParam.GetAttribute("name"));
					string direction = currParam.GetAttribute("direction");
					// A missing attribute yields an empty string rather than null, so Dir is
					// always assigned, with empty text when no direction is given.
					if (direction != null)
					{
						addParam.CodeBlocks["Dir"].GeneratedContents = direction;
					}
				}
			}

			// setup formatter code if specified
			string formatterName = app.resMgr.resolve(req.GetAttribute("formatter"));
			// Without a formatter, the result-reading blocks are removed. With one, PutNoResults
			// is removed and the formatter's class is embedded, and its name is spliced into the
			// Formatter block.
			if (formatterName == null || formatterName == "")			
			{					
				dataAccessClass.CodeBlocks["GetResults"].GeneratedContents = "";
				dataAccessClass.CodeBlocks["Formatter"].GeneratedContents = "";
			}
			else
			{		
				dataAccessClass.CodeBlocks["PutNoResults"].GeneratedContents = "";				
				IClassFactory formatterFact = app.factories["NewAdoNetFormatters"];
				// The argument array must match the three-element check in the formatter's
				// constructor: request element, catalog name, then this factory.
				INewDataFormatter formatter = formatterFact.createFromPattern(formatterName, new Object[]{req, catalogName, this}) as INewDataFormatter;
				if (formatter != null)
				{
					dataAccessClass.CodeBlocks["Formatter"].setFormatedContents(formatter.FormatterClassName);	
					dataAccessClass.CodeBlocks["FormatterClass"].GeneratedContents = formatter.FormatterClassCode;
				}
				else
				{
					throw new DataAccessException(string.Format("Invalid formatter '{0}' specified for DataAccess call {1}",formatterName, catalogName.CatalogEntryName));
				}
			}
			
			// bring class alive in memory
			string fullClassName = dataAccessClass.CodeBlocks["Namespace"].GeneratedContents + "." + dataAccessClass.CodeBlocks["$ClassName"].GeneratedContents;
			// Compile failures are wrapped with the generated class name, which combines the
			// template's Namespace block and the class name set at 121.
			try
			{
				object inst = dataAccessClass.createInstance(fullClassName);				
				m_dataAccessType = inst.GetType();
			}
			catch (Exception e)
			{
				throw new DataAccessException(string.Format("Error while compiling generated DataAccess class '{0}'",fullClassName), e);
			}
		}

		/// <summary>
		/// Selection order is an element of any name with for='{dbType}', then the first Sql child,
		/// then the first StoredProc child. The XPath names are case-sensitive, but the final check
		/// is not. If a for-matched element is neither Sql nor StoredProc, this throws even when a
		/// plain Sql child exists.
		/// </summary>
		protected XmlElement getDbSqlElement(XmlElement root, string dbType, XmlCatalogContainerNode.NameInfo nameInfo)
		{
			XmlElement ret = null;
			// look for an element with child for='{dbType}'
			// a Sql or StoredProc element
			XmlNode sqlNode = root.SelectSingleNode(String.Format("*[@for='{0}']",dbType));
			if (sqlNode == null)
			{
				sqlNode = root.SelectSingleNode("Sql");
			}
			if (sqlNode == null)
			{
				sqlNode = root.SelectSingleNode("StoredProc");
			}
			if (sqlNode != null && (sqlNode is XmlElement))
			{
				if (String.Compare(sqlNode.Name, "sql", true) == 0 || String.Compare(sqlNode.Name, "storedproc", true) ==0)
				{
					ret = sqlNode as XmlElement;
				}
			}
			if (ret == null)
			{
				throw new DataAccessException(string.Format("The data access catalog {0} does not contain a Sql or StoredProc element that is needed to do an AdoNet execute", nameInfo.CatalogEntryName));
			}
			return ret;

		}
		/// <summary>
		/// Always returns this factory. A non-null name binds to the params overload with a null
		/// array, which forwards null and so also returns this.
		/// </summary>
		public object get(String name)
		{
			if (name == null)
			{
				return this;
			}
			return get(name, null);
		}

		/// <summary>
		/// With no argument this returns the factory itself. Otherwise it runs a new instance,
		/// passing the argument as INameAddressSupport (null when it is not one), and traces the
		/// elapsed time. It returns null when no type was built.
		/// </summary>
		public Object get(String name, Object oneArg)
		{
			if (oneArg == null)
			{
				return this;
			}
			if (m_dataAccessType != null)
			{
				DateTime dtStart = DateTime.Now;
				AdoNetDataAccess inst = (AdoNetDataAccess)Cmn.createType(m_dataAccessType, new Type[0], new object[0], true);
				Object ret = inst.execute(oneArg as INameAddressSupport);
				DateTime dtEnd = DateTime.Now;
				Application.globalApp.Trace.write(TraceLevels.medium, "<AdoNetDataAccessGet name='{0}' time='{1}' />", m_dataAccessType.Name, dtEnd - dtStart);
				return ret;
			}
			return null;
		}

		/// <summary>
		/// Only the first element is used. A null or empty array behaves like a call with no
		/// argument and returns this.
		/// </summary>
		public Object get(String name, params Object[] p)
		{
			return get(name, p != null && p.Length > 0 ? p[0] : null);
		}

		/// <summary>
		/// Same as get with an argument, except that the execute result is discarded.
		/// </summary>
		public void put(String name, Object newValue)
		{
			if (m_dataAccessType != null)
			{
				DateTime dtStart = DateTime.Now;
				AdoNetDataAccess inst = (AdoNetDataAccess)Cmn.createType(m_dataAccessType, new Type[0], new object[0], true);
				inst.execute(newValue as INameAddressSupport);
				DateTime dtEnd = DateTime.Now;
				Application.globalApp.Trace.write(TraceLevels.medium, "<AdoNetDataAccessPut name='{0}' time='{1}' />", m_dataAccessType.Name, dtEnd - dtStart);
			}
		}

		/// <summary>
		/// extraInfo is ignored.
		/// </summary>
		public void put(String nameAddress, Object val, Object extraInfo)
		{
			put(nameAddress, val);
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
			get { return XmlSerializationSupport.None;	}
		}

		public String Xml
		{
			get { return "<xml/>"; }
		}

		public String getXml(String options)
		{
			return Xml;
		}

		public bool containsField(String nameAddress)
		{
			return false;
		}

		public IEnumerator GetEnumerator()
		{
			//not supported
			return null;
		}

		/// <summary>
		/// Plain storage for the catalog item settings. Nothing in this class reads these values.
		/// </summary>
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

		protected string m_expiration;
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

		protected string m_key;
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

		protected string m_searchPath;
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
				return true;
			}
		}
	}
}
