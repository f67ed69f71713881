using System;
using System.IO;
using System.Xml;
using System.Collections;
using Swaf;
using Swaf.Logging;
using Swaf.Call;
using Swaf.Config;
using Swaf.Xml;

namespace Swaf.Config {
    
    //-------------------------------------------------------------------------

    /// <summary>
    /// The role of a ConfigManager is to process configuration sources for the
    /// framework or for an application built on the framework.
    /// <para>
    /// It should be understood that each ConfigManager instantiates
    /// a number of ConfigHanders, which do the real configuration work.
    /// It controls the order of processing of handlers.
    /// </para>
    /// <para>
    /// The ConfigManager also has the power to register additional handlers,
    /// and can thus be extensible by the introduction of new handlers.
    /// </para>
    /// <para>
    /// The ConfigManager thus provides the skeleton structure of an
    /// extensible configuration language processor.
    /// </para>
    /// <para>
    /// The ConfigManager can only operate on the XML element tree.
    /// It uses an XmlReader object to read and process element nodes of
    /// an XmlDocument tree.
    /// </para>
    /// </summary>
    public class ConfigManager : IConfigManager {
        #region static declarations
        internal static bool UseTextReader { get {return false;} }
        #endregion

        protected IDictionary absoluteHandlerMap_ = new Hashtable();
        protected IList relativeSuffixes_   = new ArrayList();
        protected IList relativeHandlers_   = new ArrayList();
        protected IList m_configPartners    = new ArrayList();
        protected IApplication m_app;

        #region constructors/destructors -----------------------------------------

        public ConfigManager (IApplication app) {
            m_app = app;
            this.registerHandler("<AppConfig>", new AppConfigHandler(this));
            this.registerHandler("<Feature>", new FeatureConfigHandler(this));
            this.registerHandler("...<Import>", new ImportConfigHandler(this));
            this.registerHandler("...<Dependencies> <Dependency>", new DependencyConfigHandler(this));
            this.registerHandler("...<ConfigurationClasses> <Class>", new ConfigPartnerConfigHandler(this));
        }
    
        #endregion

        // registration methods
        
        /**
         * register the specified handler for the specified xml path.  <p>
         *
         * the xml path is somewhat odd.  it should be a "path expression" that will be checked
         * against the current element path.  for instance, if you want to define a handler for
         * an element named "b" that is nested in an element named "c" (whether or not they are
         * adjacent), your path would be ".../b" (or ".../.../b")  ... This is a hackish way to do
         * this, but when you need it, it definitely comes in handy.
         */
        public void registerHandler(String path, IConfigHandler handler) {
            // Leading dots and then spaces are stripped, so "...<Import>" and "... <Import>" both
            // become the suffix "<Import>", matched against the end of the current path wherever
            // that element sits.
            if ( path.StartsWith(".")) {
                while (path.StartsWith("."))
                    path = path.Substring(1);
                while (path.StartsWith(" "))
                    path = path.Substring(1);

                relativeSuffixes_.Add(path);
                relativeHandlers_.Add(handler);
            } else {
                // A second handler for the same exact path wraps the first instead of replacing
                // it; the earlier one runs first in executeBefore and last in executeAfter.
                IConfigHandler ch = (IConfigHandler)absoluteHandlerMap_[path];
                if (ch != null) {
                    handler = new CompositeHandler(ch, handler);
                }
                absoluteHandlerMap_[path] = handler;
            }
        }
        
        /// <summary>
        /// Nests handlers like brackets: before-hooks run a then b, after-hooks run b then a, so
        /// the handler registered first wraps the one registered later.
        /// </summary>
        public class CompositeHandler : ConfigHandler {
            protected internal IConfigHandler a_;
            protected internal IConfigHandler b_;
            public CompositeHandler(IConfigHandler a, IConfigHandler b) {
                this.a_ = a;
                this.b_ = b;
            }
            
            public override void executeBefore(IConfigElement configInfo) {
                a_.executeBefore(configInfo);
                b_.executeBefore(configInfo);
            }

            public override void executeAfter(IConfigElement configInfo) {
                b_.executeAfter(configInfo);
                a_.executeAfter(configInfo);
            }
        }
        
        /**
         * convenience method.  registers the same handler for a bunch of paths
         */
        public void registerHandler(String[] paths, IConfigHandler handler) {
            for (int t = 0 ; t < paths.Length ; t++ ) {
                this.registerHandler(paths[t], handler);
            }
        }
        
        /**
         * register a configuration partner.  a configuration partner registers
         * its own handlers to process unusual or application specific configurations.
         */
        public void registerConfigPartner(IConfigPartner partner) {
            m_configPartners.Add(partner);
            // The partner is added before it registers, so it is already in the list checked by
            // checkConfigStatus once the top-level read ends.
            partner.registerForConfig(this);
        }
        
        public void readConfigFile(string filename) {
            string dir;
            bool isUNC = false;
            try {
                Uri uri = new Uri(filename);
                isUNC = uri.IsUnc;
                dir = uri.AbsoluteUri;
                int i = dir.LastIndexOfAny(new char[2]{'\\', '/'})+1;
                filename = dir.Substring(i);
                dir = dir.Substring(0,i).Replace("///","//");
            } catch(UriFormatException e) {
                throw new BadConfigException(filename + ": " + e.ToString(),e);
            }

            IDictionary config = new Hashtable();
            config["dir"] = dir;
            config["config"] = this;
            config["app"] = m_app;
            config["isUNC"] = isUNC;
            // A parent line number of -1 marks the top-level file, which has no including element
            // to record.
            readConfigFile(config, filename, true, UseTextReader, -1);
            // Partners check their status only after the whole tree of files has been read.
            foreach (IConfigPartner cp in m_configPartners) {
                cp.checkConfigStatus();
            }
        }

        protected IDictionary processedConfigFiles_ = new Hashtable();
        
        public IDictionary readConfigFile(IDictionary context, string filename, bool isConfig, 
                                          bool useTextReader, int parentLineNum)
        {
            string dir = (string)context["dir"];
            bool isUNC = (bool)context["isUNC"];
            // A name with no colon is taken relative to the directory of the top-level file; any
            // colon, as in a drive letter or a scheme, marks it as already absolute.
            string fullpath = filename.IndexOf(":") == -1 ? dir + filename : filename;
            // The scheme keeps its "://" so it can be stripped from dir by length; a path with no
            // "://" gets an empty scheme and skips local file resolution.
            String scheme = fullpath.IndexOf("://") == -1 ? "" : fullpath.Substring(0, fullpath.IndexOf("://") + 3).ToLower();
            if (scheme.Equals("file://") || scheme.Equals("filecrypto://")) {
                string path = dir.Substring(scheme.Length).Replace("%20", " ");
                // Assumes the path has at least two characters; a UNC path that lacks a drive
                // letter and leading slashes gets "//" so the share name resolves.
                if (isUNC && !path.Substring(1,1).Equals(":") && !path.StartsWith("//") &&  !path.StartsWith("\\\\"))
                    path = "//" + path;
                string realpath = path + filename.Replace("%20", " ");
                if (! File.Exists(realpath)) {
                    // Falls back to each XmlPath entry below the directory; if none exists,
                    // fullpath keeps its unresolved value and the load further down fails.
                    foreach (string xmlPath in XmlPath.Paths) {
                        realpath = path + xmlPath + "\\" + filename;
                        if (File.Exists(realpath)) {
                            fullpath = scheme + realpath;
                            break;
                        }
                    }
                }
                else
                    fullpath = (isUNC ? string.Empty : scheme) + realpath;
            }

            if (fullpath.EndsWith(".enc") && fullpath.StartsWith("file://")) {
                fullpath = "filecrypto://" + fullpath.Substring(7);
            }

            // Files are keyed by resolved full path, so a file reached twice through imports,
            // extends or dependencies is read only once, which also stops import cycles from
            // recursing forever.
            if (!processedConfigFiles_.Contains (fullpath)) {
                Swaf.Application.currentApp.Log.
                    println(99999,"ConfigManager.readFile: file = '{0}'",fullpath);
                object svdFilename = context["filename"];
                object svdConfig   = context["isConfig"];
                IList fileStack = context["fileStack"] as IList;
                if (fileStack == null)
                  context["fileStack"] = fileStack = new ArrayList();

                // hack the previous fileStack entry with our line number (if we don't already have one)
                if (fileStack.Count > 0 && parentLineNum != -1 ) {
                    ((object[])fileStack[fileStack.Count-1])[1] = parentLineNum;
                }
                fileStack.Add(new object[] {filename, null});

                IList fileHistory = context["fileHistory"] as IList;
                if (fileHistory == null)
                  context["fileHistory"] = fileHistory = new ArrayList();
                fileHistory.Add(filename);
                context["filename"] = filename;
                context["isConfig"] = isConfig.ToString();
                context["_configMgr"] = this;
                // Marked as processed before parsing, so a file that imports itself, directly or
                // through a chain, is skipped rather than re-entered.
                processedConfigFiles_[fullpath] = true;
        
                try {
                    if (useTextReader) {
                        XmlTextReader rdr = new XmlTextReader(fullpath);
                        rdr.MoveToContent();
                        traverse(context, "<"+rdr.Name+">", new XmlTextReaderConfigElement(context,rdr));
                    } else {
                        LineInfoXmlDocument inDoc = new LineInfoXmlDocument();
                        inDoc.PreserveWhitespace = true;
                        inDoc.Load(fullpath);
                        XmlElement elt = inDoc.DocumentElement;
                        traverse(context, "<"+elt.Name+">", new XmlElementConfigElement(context,elt));
                    }
                } catch (BadConfigException ) {
                    throw;
                } catch (Exception e) {
                    // With no log observers the error text would be lost, so a simple observer is
                    // attached before logging.
                    if (Application.currentApp.Log.Observers.Count == 0) {
                        IClassFactory fac = Application.currentApp.factories["CallTypes"];
                        if (fac!=null) {
                            ICall call = fac.createFromNickName
                                ("LocalClass",
                                 new SimpleLogObserver(),"writeEntry") as ICall;
                            if (call!=null) {
                                ((ISubject)Application.currentApp.Log).addObserver(call);
                            }
                        }
                    }
                    Application.currentApp.Log.
                        println("Exceptions processing file {0}.  Error was {1}",
                                filename,e.ToString());
                    // Lists every file from the top down to the failing one, with the line that
                    // led to the next file where one was recorded.
                    string msg = "Config file call chain was:\n";
                    if (fileStack != null) {
                        foreach (object[] line in fileStack) {
                            msg += string.Format("\t{0}",line[0]);
                            if (line[1] != null)
                                msg += string.Format(" Line {0}\n", line[1]);
                            else 
                                msg += "\n";
                        }
                    }
                    throw new BadConfigException(msg,e);
                } finally {
                    // Runs on success and failure alike, so the stack always mirrors the chain of
                    // files currently open and the caller's filename and isConfig are restored for
                    // its remaining elements.
                    fileStack.RemoveAt(fileStack.Count-1);
                    context["filename"] = svdFilename;
                    context["isConfig"] = svdConfig;
                }
            }
            else {
                Application.currentApp.Log.
                    println(99999,
                            "ConfigManager.readFile: '{0}' has already been processed.  Skipping.",
                            fullpath);
            }
            return context;
        }

        /**
         * traverse - depth first traversal of element nodes.
         * This version of traversal can only process XmlElement nodes.  There are no plans to 
         * change this unless there's a really good reason to.
         */
        public virtual void traverse(IDictionary context, String path, IConfigElement n) {
            // Path is the space-separated chain of element names from the root, e.g. "<AppConfig>
            // <Import>", and is what handler paths are matched against.
            context["path"] = path;

            IList configHandlers = new ArrayList();
            IConfigHandler exactMatchHandler;
            int size = 0;
            try {
                if ((exactMatchHandler = (IConfigHandler)absoluteHandlerMap_[path]) != null) {
                    configHandlers.Add(exactMatchHandler);
                }
                size = relativeSuffixes_.Count;
                for(int i = 0 ; i < size ; i++ ) {
                    // Suffix matching is plain string EndsWith, so every relative handler whose
                    // suffix ends the path runs, in registration order, after the exact-path
                    // handler.
                    if (path.EndsWith((string)relativeSuffixes_[i])) {
                        configHandlers.Add(relativeHandlers_[i]);
                    }
                }

                size = configHandlers.Count;
                for (int j = 0 ; j < size ; j++) {
                    ((IConfigHandler)configHandlers[j]).executeBefore(n);
                }
            } catch (Exception) {
                // Pins the failing element's line on the current file entry so the chain message
                // built by readConfigFile points at it.
                IList fileStack = context["fileStack"] as IList;
                if (fileStack != null && fileStack.Count > 0)
                    ((object[])fileStack[fileStack.Count-1])[1] = n.LineNumber;
                m_app.Log.println(99999, "Exception while processing config {0}: Line {1} Pos {2}",
                                  context["filename"],n.LineNumber,n.LinePosition);
                throw;
            }

            if (n is XmlElementConfigElement) {
                foreach (XmlNode child in ((XmlElementConfigElement)n).Element.ChildNodes) {
                    if (child is XmlElement) {
                        this.traverse(context, path + (path.Length == 0 ? "" : " ") + "<"+child.Name +">", 
                                      new XmlElementConfigElement(context, (XmlElement)child));
                    }
                }
            } else if (n is XmlTextReaderConfigElement) {
                XmlTextReaderConfigElement rdrcfel = (XmlTextReaderConfigElement)n;
                XmlTextReader rdr = rdrcfel.textReader;
                // With a streaming reader the children must be consumed here; a handler that has
                // already read through them sets ReadThroughChildren so they are not walked twice.
                if (!rdr.IsEmptyElement && !rdrcfel.ReadThroughChildren ) {
                    int levels = rdr.Depth;
                    while(rdr.Read()) {
                        if (rdr.NodeType == XmlNodeType.Element) {
                            this.traverse(context, path + (path.Length == 0 ? "" : " ") + "<"+rdr.Name +">",
                                          new XmlTextReaderConfigElement(context, rdr));

                        } else if (rdr.NodeType == XmlNodeType.EndElement && rdr.Depth == levels) {
                            break;
                        }
                    }
                }
            } else {
                throw new System.ApplicationException("Unknown implementation of IConfigElement");
            }
            
            // After-hooks run in reverse order of the before-hooks, so the relative handlers close
            // before the exact-path handler that opened first, mirroring CompositeHandler.
            for (int j = size-1; j >= 0 ; j--) {
                ((IConfigHandler)configHandlers[j]).executeAfter(n);
            }
        }
        
        /**
         * the handler that comes with the framework executed on the <AppConfig>
         * path entry.  it reads the file named by the optional "extends" attribute.
         */
        private class AppConfigHandler : ConfigHandler {
          protected static string[] s_legalAttributes = new string[] { "extends" };
          
          public AppConfigHandler (ConfigManager enclosingInstance) {
            this.enclosingInstance = enclosingInstance;
          }

          override public void executeBefore(IConfigElement configInfo) {
            configInfo.checkIllegalAttributes(s_legalAttributes);

            string extends = configInfo.getAttribute("extends", "");
            Application.currentApp.Log.println
                (99999,
                 "Read configuration entry for AppConfig: extends={0}",
                 extends);
            if (extends.Length > 0) {
              enclosingInstance.readConfigFile(configInfo.Context,
                                       extends+".xml", false, 
                                       ConfigManager.UseTextReader, 
                                       configInfo.LineNumber);
            }
          }
          private ConfigManager enclosingInstance;
        }
        
        /**
         * the handler that comes with the framework executed on the <Feature>
         * path entry.  it reads the file named by the optional "extends" attribute.
         */
        private class FeatureConfigHandler : ConfigHandler {
          protected static string[] s_legalAttributes = new string[] { "id", "name", "extends" };
          
          public FeatureConfigHandler (ConfigManager enclosingInstance) {
            this.enclosingInstance = enclosingInstance;
          }

          override public void executeBefore(IConfigElement configInfo) {
            configInfo.checkIllegalAttributes(s_legalAttributes);

            string extends = configInfo.getAttribute("extends", "");
            if (extends.Length > 0) {
              enclosingInstance.readConfigFile(configInfo.Context,
                                       extends+".xml", false,
                                       ConfigManager.UseTextReader, 
                                       configInfo.LineNumber);
            }
            Application.currentApp.Log.println
                (99999,
                 "Defined Feature \"{0}\" (Id=\"{1}\") which extends \"{2}\"",
                 configInfo.getAttribute("name", ""),
                 configInfo.getAttribute("id", ""),
                 extends);
          }
          private ConfigManager enclosingInstance;
        }

        /**
        * <Import>filename</Import>
        *  - import the configuration info from another file as if it
        *    were part of the current file.  the imported files is essentially a
        *    "parent" of this current file.
        */
        private class ImportConfigHandler : ConfigHandler {
          protected static string[] s_legalAttributes = new string[0];
          
          public ImportConfigHandler (ConfigManager enclosingInstance) {
            this.enclosingInstance = enclosingInstance;
          }

          override public void executeBefore(IConfigElement configInfo) {
            configInfo.checkIllegalAttributes(s_legalAttributes);
            // An import is read into the same context, so its elements see the same shared entries
            // as the importing file.
            enclosingInstance.readConfigFile(
                               configInfo.Context,
                               configInfo.getChildText(),
                               false, 
                               ConfigManager.UseTextReader,
                               configInfo.LineNumber);
          }
          private ConfigManager enclosingInstance;
        }
        
        /**
         * handler for the <Dependencies><Dependency>* path.
         * Dependency elements may have optional attributes "type",
         * In the case where type="feature", the text of this element is assumed 
         * to be the name of a feature (without the trailing .xml) that must be 
         * included.
         */
        private class DependencyConfigHandler : ConfigHandler {
            protected static string[] s_legalAttributes = new string[] { "type" };
            ConfigManager m_cm;
            public DependencyConfigHandler(ConfigManager cm) {
                m_cm = cm;
            }
         
            override public void executeBefore(IConfigElement configInfo) {
                configInfo.checkIllegalAttributes(s_legalAttributes);
                string type = configInfo.getAttribute("type", "");
                // Only type="feature" loads a file; a missing attribute or any other type is
                // accepted and does nothing.
                if (String.Compare(type, "feature") == 0) {
                    m_cm.readConfigFile(configInfo.Context,
                                        configInfo.getChildText()+".xml",
                                        false,
                                        UseTextReader, 
                                        configInfo.LineNumber);
                }
            }
        }
        
        /**
         *   <ConfigurationClasses>
         *      <Class type="full.pkg.name.classtype" />
         *   </ConfigurationClasses>
         */
        private class ConfigPartnerConfigHandler : ConfigHandler {
          protected static string[] s_legalAttributes = new string[] { "name", "type" };
          
          public ConfigPartnerConfigHandler (ConfigManager enclosingInstance) {
            this.enclosingInstance = enclosingInstance;
          }

          override public void executeBefore(IConfigElement configInfo) {
            configInfo.checkIllegalAttributes(s_legalAttributes);

            string type = configInfo.getAttribute("type");
            string name = configInfo.getAttribute("name");
            IConfigPartner cp;
            String msg = string.Empty;
            System.Exception e = null;
            Application.currentApp.Log.
                println(99998,
                        "Defined Config Partner {0} classType {1}",
                        name, type);
            try {
                // The partner class must have a constructor that takes an IApplication.
                cp = (IConfigPartner)Cmn.callCtor
                    (type,
                     new System.Type[] { typeof(IApplication) },
                     new object[] { Application.currentApp });
                this.enclosingInstance.registerConfigPartner(cp);
                // With a name, the partner is also stored in the application data under that name
                // so other code can look it up.
                if (name != null) {
                    ((IDictionary)Application.currentApp.appData)[name] = cp;
                }
            } catch (System.ApplicationException e1) {
                msg = "Linkage error: " + e1.Message;
                e = e1;
            } catch (System.Exception e2) {
                msg = "Exception during initialization: " + e2.Message;
                e = e2;
            }
            if (e != null) {
                xmlError(configInfo.Context, 
                         "Unable to load class file " + name + 
                         ": " + msg, e);
            }
          }
          private ConfigManager enclosingInstance;
        }
    }
    
    //-------------------------------------------------------------------------
}
