/*
 * Reads XML configuration files and sends each element to handlers registered against element-path
 * patterns such as "<AppConfig> <Feature>". An absolute pattern must equal the whole path, while a
 * pattern registered with leading dots matches any path that ends with it. readConfigFile resolves
 * a file name against the current directory and the XmlPath search folders, loads it, and passes
 * the root to traverse. traverse calls each matching handler's executeBefore, recurses into child
 * elements, then calls executeAfter in reverse order. The built-in handlers call readConfigFile
 * again for extended, imported or dependent files, all sharing one context dictionary and one set
 * of already processed files.
 */
using System;
using System.Xml;
using System.Collections;
using System.Xml.XPath;
using Swaf.Xml;

namespace Swaf.Config
{
    /// <summary>
    /// Manages reading xml configuration files.
    /// Provides methods for registering handlers for processing
    /// the configuration files, and includes all the standard
    /// handlers.
    /// </summary>
    public class ConfigManager : IConfigManager
    {
        /// <summary>
        /// Application supplied by the caller; it is put into the context under "app" and its log
        /// receives traverse error messages.
        /// </summary>
        protected IApplication m_app;

        /// <summary>
        /// Globally enable/disable the use of the XmlReader versus the XmlDocument for config file reading.
        /// </summary>
        internal static bool UseTextReader { get { return false; } }

        /// <summary>Create a new config manager</summary>
        public ConfigManager(IApplication app)
        {
            m_app = app;

            // Register all the handlers
            registerHandler("<AppConfig>",
                            new AppConfigHandler(this));
            // <AppConfig> and <Feature> are absolute patterns, so they match only as root
            // elements. The three dotted patterns become suffix patterns that fire at any depth;
            // for example, "...<Dependencies> <Dependency>" also fires for "<Feature>
            // <Dependencies> <Dependency>".
            registerHandler("<Feature>",
                            new FeatureConfigHandler(this));
            registerHandler("...<Import>",
                            new ImportConfigHandler(this));
            registerHandler("...<Dependencies> <Dependency>",
                            new DependencyConfigHandler(this));
            registerHandler("...<ConfigurationClasses> <Class>",
                            new ConfigPartnerConfigHandler(this));
        }

        /*****************************************************
         * Event Handler Management
         * ***************************************************/
        /// <summary>Registers a class to process configuration items based on a path pattern.</summary>
        public void registerHandler(string path, IConfigHandler handler)
        {
            // A leading dot marks a suffix pattern. For example, "...<Import>" loses its three
            // dots and any spaces after them, leaving "<Import>", which matches any path ending in
            // "<Import>".
            if (path.StartsWith("."))
            {
                // Remove leading '.' and spaces
                for (; path.StartsWith("."); path = path.Substring(1))
                    ;
                // The spaces are stripped so that the EndsWith test in traverse lines up with
                // paths whose segments are joined by single spaces.
                for (; path.StartsWith(" "); path = path.Substring(1))
                    ;

                // it's a relative reference
                relativeSuffixes_.Add(path);
                // Suffixes and handlers sit at the same index in two parallel lists. Duplicates
                // are kept, and each entry fires on its own in registration order.
                relativeHandlers_.Add(handler);

            }
            else
            {
                // Make it composite, if necessary
                IConfigHandler existedHandler = (IConfigHandler)absoluteHandlerMap_[path];
                // A second handler for the same absolute path is wrapped together with the first
                // in a CompositeHandler. The earlier handler then runs first in executeBefore and
                // last in executeAfter, and a third registration nests the composite again.
                if (existedHandler != null)
                    handler = new CompositeHandler(existedHandler,
                                                   handler);
                absoluteHandlerMap_[path] = handler;
            }
        }

        /// <summary>Registers a class to process configuration items based on multiple path patterns.</summary>
        public void registerHandler(System.String[] paths, IConfigHandler handler)
        {
            // The same handler instance is registered under every path in the array.
            for (int i = 0; i < paths.Length; i++)
                registerHandler(paths[i], handler);
        }
        public void registerConfigPartner(IConfigPartner partner)
        {
            // The partner is stored before it registers its own handlers. The list is walked after
            // the top-level read to call checkConfigStatus.
            m_configPartners.Add(partner);
            partner.registerForConfig(this);
        }

        /***************************************
         * File Processing
         ***************************************/

        /// <summary>Reads the specified XML file and runs all the handlers for parsing its configuration</summary>
        public void readConfigFile(string filename)
        {
            string dir;
            bool isUNC = false;
            int pos;
            try
            {
                dir = filename;
                pos = dir.LastIndexOfAny(new char[] { '\\', '/' }) + 1;
                filename = dir.Substring(pos);
                dir = dir.Substring(0, pos).Replace("///", "//");
            }
            catch (System.UriFormatException ex)
            {
                throw new BadConfigException(filename + ": " + ex.ToString(), ex);
            }

            // This dictionary is shared by every nested read and by handlers through
            // IConfigElement.Context; the overload below reads "dir" and "isUNC" back from it.
            IDictionary context = new Hashtable();
            context["dir"] = dir;
            context["config"] = this;
            context["app"] = m_app;
            context["isUNC"] = isUNC;
            // The root file is marked as config, and -1 tells the overload that there is no parent
            // element line to record.
            readConfigFile(context,
                           filename,
                           true,
                           UseTextReader,
                           -1);
            // Partners are checked only after the whole tree, including every nested file, has
            // been traversed.
            foreach (IConfigPartner partner in m_configPartners)
                partner.checkConfigStatus();
        }

        /// <summary>
        /// Resolves filename to a full name, loads and traverses it unless it was already
        /// processed, and returns the same context it was given. Nested calls from handlers pass
        /// the line number of the element that asked for the file.
        /// </summary>
        public IDictionary readConfigFile(IDictionary context,
                                          string filename,
                                          bool isConfig,
                                          bool useTextReader,
                                          int parentLineNum)
        {
            string dir = (string)context["dir"];
            bool isUNC = (bool)context["isUNC"];

            // A name containing a colon, such as a protocol or a drive, is used as given. Any
            // other name is appended to the current directory, which ends in a separator because
            // of the split in the public overload.
            string fullFilename = (filename.IndexOf(":") != -1) ? filename
                                        : dir + filename;

            string protocol = (fullFilename.IndexOf("://") == -1) ? ""
                                : fullFilename.Substring(0,
                                                        fullFilename.IndexOf("://") + 3).ToLower();

            if (protocol.Equals("file://") || protocol.Equals("filecrypto://"))
            {
                string path = dir.Substring(protocol.Length).Replace("%20", " ");
                // When isUNC is set, a path that is neither a drive path nor already starting with
                // two slashes or two backslashes gets "//" in front.
                if (isUNC && !((path.Substring(1, 1).Equals(":"))
                              || path.StartsWith("//")
                              || path.StartsWith("\\\\")))
                {
                    path = "//" + path;
                }
                string fn = path + filename.Replace("%20", " ");

                // If the file is not in the directory itself, each XmlPath.Paths folder is tried
                // in order and the first existing file wins. If none exists, fullFilename keeps
                // its earlier value.
                if (!System.IO.File.Exists(fn))
                {
                    for (int i = 0; i < XmlPath.Paths.Length; i++)
                    {
                        string xmlpath = XmlPath.Paths[i];
                        // The candidate is the directory, the search folder, a backslash and the
                        // file name.
                        fn = path + xmlpath + "\\" + filename;
                        if (System.IO.File.Exists(fn))
                        {
                            fullFilename = protocol + fn;
                            break;
                        }
                    }
                }
                else
                {
                    // For UNC the protocol is dropped, so the plain path is what gets loaded and
                    // recorded.
                    fullFilename = ((isUNC) ? "" : protocol) + fn;
                }
            }

            if (fullFilename.EndsWith(".enc") && fullFilename.StartsWith("file://"))
                fullFilename = "filecrypto://" + fullFilename.Substring("file://".Length);

            // The check is keyed on the resolved full name, so a file reached twice, or through a
            // cycle of extends or imports, is read once. Later requests only log and return the
            // context unchanged.
            if (!processedConfigFiles_.Contains(fullFilename))
            {
                Application.currentApp.Log.println(99999,
                                  "ConfigManager.readFile: file = '{0}'",
                                  fullFilename);

                // Preserve the caller's info, to restore when complete
                object oldFilename = context["filename"];
                // The caller's values are saved so that the finally block can restore them; after
                // a nested file ends, the parent's handlers again see their own file name and
                // flag.
                object oldIsConfig = context["isConfig"];

                // set the file stack info
                IList fileStack = context["fileStack"] as IList;
                // The stack is created on the first read and then shared by every nested read.
                if (fileStack == null)
                {
                    context["fileStack"] = fileStack = new System.Collections.ArrayList();
                }

                if (fileStack.Count > 0 && parentLineNum != -1)
                    ((object[])fileStack[fileStack.Count - 1])[1] = parentLineNum;
                // An entry is pushed here and popped in finally, so the stack always matches the
                // files currently open.
                fileStack.Add(new object[] { filename, null });

                // set the file history
                IList fileHistory = context["fileHistory"] as IList;
                if (fileHistory == null)
                {
                    context["fileHistory"] = fileHistory = new System.Collections.ArrayList();
                }
                // Unlike the stack, the history is only appended to here and keeps every file
                // read, in order.
                fileHistory.Add(filename);

                context["filename"] = filename;
                // The flag is stored as the string "True" or "False", not as a bool.
                context["isConfig"] = isConfig.ToString();

                // ensure access to the configmgr
                context["_configMgr"] = this;

                // Record the file as processed to prevent an infinite loop processing a recursive include.
                processedConfigFiles_[fullFilename] = true;

                try
                {
                    if (useTextReader)
                    {
                        XmlTextReader reader = new XmlTextReader(fullFilename);
                        // MoveToContent skips the declaration and comments, so reader.Name is the
                        // root element's name.
                        reader.MoveToContent();
                        traverse(context,
                                 "<" + reader.Name + ">",
                                 new XmlTextReaderConfigElement(context, reader));
                    }
                    else
                    {
                        LineInfoXmlDocument doc = new LineInfoXmlDocument();
                        // This setting must come before Load or LoadXml to take effect on the
                        // parsed document.
                        doc.PreserveWhitespace = true;
                        if (fullFilename.StartsWith("rez://"))
                        {
                            string rezFilename = fullFilename.Substring(6).Replace('/', '.');
                            if (!AssRez.Instance.rezExist(rezFilename))
                            {
                                // When that resource is missing, dir + folder + "." + filename is
                                // tried for each search folder with the same conversion. If none
                                // exists, the last candidate is still passed to getResource.
                                for (int i = 0; i < XmlPath.Paths.Length; i++)
                                {
                                    string xmlpath = XmlPath.Paths[i];
                                    rezFilename = dir + xmlpath + "." + filename;
                                    rezFilename = rezFilename.Substring(6).Replace('/', '.');
                                    if (AssRez.Instance.rezExist(rezFilename))
                                        break;
                                }
                            }
                            // The using block disposes the reader once the whole text has been
                            // read into memory.
                            using (System.IO.TextReader textReader = new System.IO.StreamReader(AssRez.Instance.getResource(rezFilename)))
                            {
                                string xmlText = textReader.ReadToEnd();
                                doc.LoadXml(xmlText);
                            }
                        }
                        else
                            doc.Load(fullFilename);
                        // The root element starts the path as "<Name>" with no leading space.
                        XmlElement docElem = doc.DocumentElement;
                        traverse(context,
                                 "<" + docElem.Name + ">",
                                 new XmlElementConfigElement(context, docElem));
                    }
                }
                catch (BadConfigException) { throw; }
                catch (Exception ex)
                {
                    // Before logging, a SimpleLogObserver's writeEntry is attached through the
                    // "CallTypes" factory when the log has no observers and that factory exists.
                    IApplication app = Application.currentApp;
                    if (app.Log.Observers.Count == 0 && app.factories["CallTypes"] != null)
                    {
                        Swaf.Call.ICall call = app.factories["CallTypes"].createFromNickName
                            ("LocalClass", new object[] { new Swaf.Logging.SimpleLogObserver(), "writeEntry", null }) as Swaf.Call.ICall;
                        if (call != null)
                            app.Log.addObserver(call);
                    }

                    app.Log.println("Exceptions processing file {0}.  Error was {1}",
                        filename, ex.ToString());



                    // The chain lists each open file on a tab-indented line, with the line of its
                    // including element when known. It is built before finally pops the current
                    // file.
                    string errorMsg = "Config file call chain was:\n";
                    fileStack = context["fileStack"] as IList;
                    if (fileStack != null)
                    {
                        foreach (object[] fsEntry in fileStack)
                        {
                            errorMsg += string.Format("\t{0}", fsEntry[0]);
                            if (fsEntry[1] != null)
                                errorMsg += string.Format(" Line {0}\n", fsEntry[1]);
                            else
                                errorMsg += "\n";
                        }
                    }
                    // Outer readConfigFile calls rethrow this BadConfigException unchanged through
                    // the catch above, so only the innermost failure builds the chain.
                    throw new BadConfigException(errorMsg, ex);
                }
                finally
                {
                    fileStack = context["fileStack"] as IList;
                    // The pop runs on success and on failure, which keeps the stack balanced for
                    // the caller.
                    fileStack.RemoveAt(fileStack.Count - 1);
                    context["filename"] = oldFilename;
                    context["isConfig"] = oldIsConfig;
                }
            }
            else
            {
                Application.currentApp.Log.println(99999,
                                  "ConfigManager.readFile: '{0}' has already been processed.  Skipping.",
                                  fullFilename);
            }
            // The context is returned so that callers can read the keys that handlers added to it.
            return (context);
        }

        /***************************************
         * Object Traversal
         ***************************************/

        /// <summary>Given a DOM, callback to the registered configuration handlers for each element.</summary>
        public virtual void traverse(IDictionary context, string path, IConfigElement n)
        {
            // Share what we've traversed, mainly for the include processor
            context["path"] = path;
            // The absolute match is added first, then each matching suffix handler in registration
            // order; this order sets the executeBefore order and, reversed, the executeAfter
            // order.
            System.Collections.IList handlers = new ArrayList();

            // During this steps, call execute before on all the handlers
            IConfigHandler handler;
            int cnt = 0;
            int i;
            try
            {
                /// First check the absolute path matches
                if (null != (handler = (IConfigHandler)absoluteHandlerMap_[path]))
                    handlers.Add(handler);

                /// Then determine how many, and check the relative paths as well
                cnt = relativeSuffixes_.Count;
                // A plain EndsWith test; for example, "<AppConfig> <Dependencies> <Dependency>"
                // matches the suffix "<Dependencies> <Dependency>".
                for (i = 0; i < cnt; i++)
                    if (path.EndsWith((System.String)relativeSuffixes_[i]))
                        handlers.Add(relativeHandlers_[i]);

                // cnt is reused as the number of matched handlers and also drives the reverse
                // executeAfter loop at the end.
                cnt = handlers.Count;
                for (i = 0; i < cnt; i++)
                    ((IConfigHandler)handlers[i]).executeBefore(n);

            } // Add some information to a config exception, if necessary
            catch (System.Exception)
            {
                // On failure, the current file's stack entry gets this element's line so that the
                // error chain points at it, and the same exception is rethrown.
                IList fileStack = context["fileStack"] as IList;
                if (fileStack != null && fileStack.Count > 0)
                    ((object[])fileStack[fileStack.Count - 1])[1] = n.LineNumber;
                m_app.Log.println(99999, "Exception while processing config {0}: Line {1} Pos {2}",
                                  context["filename"], n.LineNumber, n.LinePosition);
                throw;
            }

            // Only child elements are visited; text and comment nodes are skipped. Each child path
            // appends " <Name>" to this one.
            if (n is XmlElementConfigElement)
            {
                /// Traverse the element's children
                foreach (XmlNode child in ((XmlElementConfigElement)n).Element.ChildNodes)
                    if (child is XmlElement)
                        traverse(context,
                                 path + (path.Length == 0 ? "" : " ") +
                                 "<" + child.Name + ">",
                                 new XmlElementConfigElement(context, (XmlElement)child));

            }
            else if (n is XmlTextReaderConfigElement)
            {
                // All reader elements share one reader and read forward through it. Children are
                // skipped when the element is empty or when ReadThroughChildren is set on the
                // element.
                XmlTextReaderConfigElement tre = (XmlTextReaderConfigElement)n;
                System.Xml.XmlTextReader reader = tre.textReader;
                System.String parentName = reader.Name;
                if ((!reader.IsEmptyElement) && (!tre.ReadThroughChildren))
                {
                    // The depth identifies which EndElement closes this element; deeper elements
                    // are consumed by the recursive calls.
                    System.Int32 parentDepth = reader.Depth;
                    while (reader.Read())
                        if (reader.NodeType == XmlNodeType.Element)
                            traverse(context,
                                     path + (path.Length == 0 ? "" : " ") +
                                     "<" + reader.Name + ">",
                                     new XmlTextReaderConfigElement(context, reader));
                        else if ((reader.NodeType == XmlNodeType.EndElement)
                                 && (reader.Depth == parentDepth))
                            break;
                }
            }
            else
                throw new System.ApplicationException("Unknown implementation of IConfigElement");

            ///**** Call the executeAfter's in the _reverse_ order that they were called
            //     previously ***
            for (i = cnt - 1; i >= 0; i--)
                ((IConfigHandler)handlers[i]).executeAfter(n);
        }

        #region Internal Classes (Handler Implementations)
        /***************************************
         * Internal Class Definitions
         ***************************************/
        /**
         * A class that combines two handlers into one.
         */
        public class CompositeHandler : ConfigHandler
        {
            /// <summary>
            /// Create a new handler out of two
            /// @param a the first handler to run's a executeBefore will be called,
            /// then b's.  executeAfter's will be called in reverse.
            /// </summary>
            public CompositeHandler(IConfigHandler a, IConfigHandler b) { a_ = a; b_ = b; }

            /// <summary>Both inner handlers are called.</summary>
            public override void executeBefore(IConfigElement configInfo) { a_.executeBefore(configInfo); b_.executeBefore(configInfo); }

            /// <summary>Both inner handlers are called.</summary>
            public override void executeAfter(IConfigElement configInfo) { b_.executeAfter(configInfo); a_.executeAfter(configInfo); }

            //***************************************
            // Protected Instance Members
            //***************************************
            protected internal IConfigHandler a_, b_;
        }

        /// <summary>
        /// Handles a root &lt;AppConfig&gt;. It stores the name attribute, defaulting to "Unknown",
        /// as "AppName" in the global app data. Because this runs in executeBefore, an extended
        /// file is read and traversed before this element's children.
        /// </summary>
        private class AppConfigHandler : ConfigHandler
        {
            public AppConfigHandler(ConfigManager enclosingInstance)
            {
                this.enclosingInstance = enclosingInstance;
            }

            // methods
            public override void executeBefore(IConfigElement configInfo)
            {
                configInfo.checkIllegalAttributes(s_legalAttributes);
                System.String extendedFile = configInfo.getAttribute("extends", "");
                ((IDictionary)Application.globalApp.appData)["AppName"] = (System.String)(configInfo.getAttribute("name", "Unknown"));
                Application.currentApp.Log.println(99999, "Read configuration entry for AppConfig: extends={0}", extendedFile);
                // The extends value gets ".xml" appended; for example, extends="Base" loads
                // "Base.xml" relative to the current directory, as a non-config file.
                if (extendedFile.Length != 0)
                {
                    enclosingInstance.readConfigFile(configInfo.Context,
                                                    extendedFile + ".xml",
                                                    false,
                                                    UseTextReader,
                                                    configInfo.LineNumber);
                }
            }
            /// <summary>
            /// Manager used to read extended files into the same shared context.
            /// </summary>
            private ConfigManager enclosingInstance;

            // members
            protected static System.String[] s_legalAttributes = new System.String[] { "extends", "name" };
        }

        /// <summary>
        /// Handles a root &lt;Feature&gt;. It reads the "&lt;extends&gt;.xml" file before the
        /// feature's children and then logs the name, id and extends values.
        /// </summary>
        private class FeatureConfigHandler : ConfigHandler
        {

            public FeatureConfigHandler(ConfigManager enclosingInstance)
            {
                this.enclosingInstance = enclosingInstance;
            }

            // methods
            public override void executeBefore(IConfigElement configInfo)
            {
                configInfo.checkIllegalAttributes(s_legalAttributes);
                System.String extendsFile = configInfo.getAttribute("extends", "");
                // An empty or missing extends value loads nothing.
                if (extendsFile.Length != 0)
                {
                    enclosingInstance.readConfigFile(configInfo.Context,
                                                     extendsFile + ".xml",
                                                     false,
                                                     UseTextReader,
                                                     configInfo.LineNumber);
                }
                Application.currentApp.Log.println(99999, "Defined Feature \"{0}\" (Id=\"{1}\") which extends \"{2}\"",
                                configInfo.getAttribute("name", ""),
                                configInfo.getAttribute("id", ""), extendsFile);

            }
            private ConfigManager enclosingInstance;

            // members
            protected static System.String[] s_legalAttributes = new System.String[] { "id", "name", "extends" };
        }

        /// <summary>
        /// Handles &lt;Import&gt; at any depth. The element's text is used as the file name as
        /// given, with no ".xml" appended.
        /// </summary>
        private class ImportConfigHandler : ConfigHandler
        {
            public ImportConfigHandler(ConfigManager enclosingInstance)
            {
                this.enclosingInstance = enclosingInstance;
            }
            // methods
            public override void executeBefore(IConfigElement configInfo)
            {
                configInfo.checkIllegalAttributes(s_legalAttributes);

                enclosingInstance.readConfigFile(configInfo.Context,
                                                 configInfo.getChildText(),
                                                 false,
                                                 UseTextReader,
                                                 configInfo.LineNumber);
            }
            private ConfigManager enclosingInstance;

            // members
            protected static System.String[] s_legalAttributes = new System.String[0];
        }

        /// <summary>
        /// Handles &lt;Dependency&gt; at any depth. Only type "feature", matched exactly and
        /// case-sensitively, loads the file named by the element's text; other types are accepted
        /// and ignored.
        /// </summary>
        private class DependencyConfigHandler : ConfigHandler
        {
            public DependencyConfigHandler(ConfigManager cm) { m_cm = cm; }
            // methods
            public override void executeBefore(IConfigElement configInfo)
            {
                configInfo.checkIllegalAttributes(s_legalAttributes);
                System.String type = configInfo.getAttribute("type", "");
                if (0 == System.String.Compare(type, "feature"))
                {
                    m_cm.readConfigFile(configInfo.Context,
                                        configInfo.getChildText(),
                                        false,
                                        UseTextReader,
                                        configInfo.LineNumber);
                }
            }
            private ConfigManager m_cm;
            /// <summary>
            /// stripDepth is allowed as an attribute but not read by this handler.
            /// </summary>
            protected static System.String[] s_legalAttributes = new System.String[] { "type", "stripDepth" };
        }

        /// <summary>
        /// Handles &lt;Class&gt; under &lt;ConfigurationClasses&gt;. It builds a config partner
        /// from the type attribute and registers it with the manager.
        /// </summary>
        private class ConfigPartnerConfigHandler : ConfigHandler
        {
            public ConfigPartnerConfigHandler(ConfigManager enclosingInstance)
            {
                this.enclosingInstance = enclosingInstance;
            }
            // methods
            public override void executeBefore(IConfigElement configInfo)
            {
                configInfo.checkIllegalAttributes(s_legalAttributes);
                System.String typeName = configInfo.getAttribute("type");
                System.String propName = configInfo.getAttribute("name");
                System.String errMsg = string.Empty;
                System.Exception ex = null;

                Application.currentApp.Log.println(99998, "Defined Config Partner {0} classType {1}",
                                                    propName, typeName);

                try
                {
                    // The type needs a constructor taking IApplication. Handlers the partner
                    // registers apply to every element traversed after this one, because traverse
                    // looks them up per element.
                    IConfigPartner configPartner = (IConfigPartner)Cmn.callCtor(typeName,
                                                                               new Type[] { typeof(IApplication) },
                                                                               new object[] { Application.currentApp });

                    enclosingInstance.registerConfigPartner(configPartner);
                    // When a name is given, the partner is also stored in the current
                    // application's data under that name.
                    if (propName != null)
                        ((IDictionary)Application.currentApp.appData)[propName] = configPartner;
                }
                catch (System.ApplicationException appEx)
                {
                    // An ApplicationException is reported as a linkage error; any other exception
                    // is reported as an initialization failure.
                    errMsg = "Linkage error: " + appEx.Message;
                    ex = appEx;
                }
                catch (System.Exception ex2)
                {
                    errMsg = "Exception during initialization: " + ex2.Message;
                    ex = ex2;
                }

                if (ex != null)
                    // xmlError will throw an exception
                    xmlError(configInfo.Context,
                             "Unable to load class file " + propName + ": " + errMsg, ex);
            }

            private ConfigManager enclosingInstance;
            protected static System.String[] s_legalAttributes = new System.String[] { "name", "type" };
        }

        #endregion

        #region Instance Members
        /// <summary>
        /// Maps an exact path to its handler, which is a CompositeHandler when several handlers
        /// were registered for that path.
        /// </summary>
        protected IDictionary absoluteHandlerMap_ = new Hashtable();

        /// <summary>
        /// Parallel to relativeHandlers_; index i of each list belongs to the same registration.
        /// </summary>
        protected IList relativeSuffixes_ = new ArrayList();
        protected IList relativeHandlers_ = new ArrayList();

        protected IList m_configPartners = new ArrayList();

        /// <summary>
        /// Maps a full file name to true for the manager's lifetime, so later reads of the same
        /// file are skipped.
        /// </summary>
        protected IDictionary processedConfigFiles_ = new Hashtable();
        #endregion
    }
}
