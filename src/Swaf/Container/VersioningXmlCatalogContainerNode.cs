/*
 * Resolves names against an XML catalog on disk, adding version lookup through a versioning
 * partner read from application data. get splits the name, asks the partner for version search
 * entries, then checks the shared m_map cache. On a miss it loads the entry's .enc or .xml file
 * through getFromXmlFile, which builds an object with a class factory or returns the root element.
 * Without version entries the name is shortened at each delimiter from the right until a file
 * exists; with them the first existing version file wins and is cached under its own key and each
 * missed key. The object found is then asked for the rest of the name if it supports name
 * addressing.
 */
namespace Swaf.Container
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Runtime.Remoting;
    using System.Text.RegularExpressions;
    using System.Xml;
    using Swaf.Versioning;

    public class VersioningXmlCatalogContainerNode : XmlCatalogContainerNode
    {
        /// <summary>
        /// When this is null, get and containsField skip every version step and use the name and
        /// path unchanged.
        /// </summary>
        protected Swaf.Versioning.BaseVersioningPartner m_versioning;

        /// <summary>
        /// Used only to trim names from the right; file names map "::" to "." through a separate
        /// literal, so changing this alone does not change that mapping.
        /// </summary>
        protected string m_versioningDelimiter;

        public VersioningXmlCatalogContainerNode(Match mr, object[] extraInfo) : base(mr, extraInfo)
        {
            IApplication currentApp = Application.currentApp;
            // The cast throws if the stored object is not a BaseVersioningPartner.
            this.m_versioning = (BaseVersioningPartner)currentApp.appData["sysObjs-Versioning"];
            this.m_versioningDelimiter = "::";
        }

        public override object get(string nameAddress, params object[] infoArgs)
        {
            object objectInstance = null;
            string cachePaths = "";
            IApplication app = Application.currentApp;
            // A null name addresses the node itself.
            if (nameAddress == null)
            {
                return this;
            }
            IList versionInfo = null;
            XmlCatalogContainerNode.NameInfo name = this.calculateNameInfo(nameAddress);
            string catalogEntryName = name.CatalogEntryName;
            string path = Path.Combine(this.m_base.FullName, name.CatalogLocationName);
            if (this.m_versioning != null)
            {
                // getVersionInfo gets the name before resolve rewrites it, so it sees what the
                // caller asked for.
                versionInfo = this.m_versioning.getVersionInfo(app, catalogEntryName, path, this.m_catalogName);
                catalogEntryName = this.m_versioning.resolve(catalogEntryName);
                if (versionInfo == null)
                {
                    // The path is resolved only when there are no version entries, since versioned
                    // lookups use each entry's own versionPath.
                    path = this.m_versioning.resolvePath(path);
                }
            }
            // The cache is probed with the resolved name, while the unversioned branch below
            // stores under the unresolved CatalogEntryName.
            if ((objectInstance = this.m_map.get(catalogEntryName)) == null)
            {
                FileInfo info;
                if (versionInfo == null)
                {
                    string entryName = catalogEntryName;
                    info = this.getCatalogFileInfo(path, entryName.Replace("::", "."), ref cachePaths);
                    // Example: for "a::b::c" the files tried are a.b.c, then a.b, then a; each try
                    // appends its candidates to cachePaths. A separator at index 0 is not split
                    // on, so the name drops straight to "" and the loop ends.
                    while (!entryName.Equals("") && !info.Exists)
                    {
                        int rhsSep = entryName.LastIndexOf(this.m_versioningDelimiter);
                        if (rhsSep > 0)
                        {
                            entryName = entryName.Substring(0, rhsSep);
                            info = this.getCatalogFileInfo(path, entryName.Replace("::", "."), ref cachePaths);
                        }
                        else
                        {
                            entryName = "";
                        }
                    }
                    if (info.Exists)
                    {
                        // cachePaths here holds every candidate file tried across all trims, not
                        // just the one that was found.
                        objectInstance = this.getFromXmlFile(app, name, info, cachePaths, infoArgs);
                        bool cacheable = true;
                        ICatalogItem item = objectInstance as ICatalogItem;
                        if (item != null)
                        {
                            item.catalogName = this.m_catalogName;
                            item.expiration = "expire on change of " + cachePaths;
                            this.addDefaultExpire(app, item);
                            item.key = name.CatalogEntryName;
                            item.searchPath = cachePaths;
                            cacheable = item.isCacheable;
                        }
                        if (cacheable)
                        {
                            string entryKey = name.CatalogEntryName;
                            this.cacheEntry(cachePaths, entryKey, objectInstance);
                        }
                    }
                    else
                    {
                        // Reached when no trimmed form of the name has a file in any search
                        // directory.
                        throw new CatalogException(string.Format("Cannot find catalog extry '{0}' in catalog", catalogEntryName));
                    }
                }
                else
                {
                    // Holds the version strings of entries whose file was missing, so the loaded
                    // object can also be cached under them.
                    Stack stack = new Stack();
                    foreach (VersionedCatalogSearchEntry entry in versionInfo)
                    {
                        info = this.getFileInfo(entry.versionPath, entry.searchFileName);
                        if (cachePaths.Length == 0)
                        {
                            // Every entry's candidate is appended, missing or not, so the item's
                            // expiration lists the whole search up to the hit.
                            cachePaths = entry.versionPath + @"\" + info.Name;
                        }
                        else
                        {
                            cachePaths = cachePaths + "," + entry.versionPath + @"\" + info.Name;
                        }
                        if (info.Exists)
                        {
                            // Per-version objects are cached by version string, not by the catalog
                            // entry name.
                            objectInstance = this.m_map[entry.versionString];
                            if (objectInstance == null)
                            {
                                objectInstance = this.getFromXmlFile(app, name, info, cachePaths, infoArgs);
                                bool versionCacheable = true;
                                ICatalogItem versionItem = objectInstance as ICatalogItem;
                                if (versionItem != null)
                                {
                                    versionItem.catalogName = this.m_catalogName;
                                    versionItem.expiration = "expire on change of " + cachePaths;
                                    this.addDefaultExpire(app, versionItem);
                                    versionItem.key = entry.versionString;
                                    versionItem.searchPath = cachePaths;
                                    versionCacheable = versionItem.isCacheable;
                                }
                                if (versionCacheable)
                                {
                                    string nextKey;
                                    string key = entry.versionString;
                                    // Example: entries v3, v2, v1 where only v1 exists: v3 and v2
                                    // are pushed, the object is cached under v1, then v2 and v3
                                    // are popped and cached too.
                                    do
                                    {
                                        this.cacheEntry(cachePaths, key, objectInstance);
                                        nextKey = (stack.Count > 0) ? (stack.Pop() as string) : null;
                                        key = nextKey;
                                    }
                                    while (nextKey != null);
                                }
                            }
                            else
                            {
                                // A hit from the cache is also stored under the resolved entry
                                // name so the lookup at the top finds it next time.
                                this.cacheEntry(cachePaths, catalogEntryName, objectInstance);
                            }
                            // Stops at the first existing version file; if none exists
                            // objectInstance stays null and the exception below is thrown.
                            break;
                        }
                        stack.Push(entry.versionString);
                    }
                }
            }
            if (objectInstance != null)
            {
                // An empty remainder becomes null, which for a node of this class returns the node
                // itself.
                string remainingName = (name.RemainingName == "") ? null : name.RemainingName;
                INameAddressSupport support = objectInstance as INameAddressSupport;
                if (support != null)
                {
                    // The extra arguments are forwarded only when there is at least one.
                    if ((infoArgs != null) && (infoArgs.Length > 0))
                    {
                        objectInstance = support.get(remainingName, infoArgs);
                    }
                    else
                    {
                        objectInstance = support.get(remainingName);
                    }
                }
            }
            else
            {
                throw new CatalogException(string.Format("Unable to create an instance of '{0}' from catalog", catalogEntryName));
            }
            return objectInstance;
        }

        private object getFromXmlFile(IApplication app, XmlCatalogContainerNode.NameInfo name, FileInfo f, string cachePath, params object[] infoArgs)
        {
            object result;
            XmlDocument document;
            try
            {
                document = new XmlDocument();
                document.Load("filecrypto://" + f.FullName.Replace(@"\\", "").Replace(@"\", "/"));
            }
            catch (Exception exception)
            {
                throw new CatalogException(string.Format("Cannot load XML for catalog entry '{0}'", name.CatalogEntryName), exception);
            }
            // By default the named class is the pattern in the general factory; in
            // specified-factory mode the class name names the factory and the root element's tag
            // is the pattern.
            string factoryName = "GeneralContainerNodes";
            string pattern = this.m_className;
            if (this.m_usingSpecifiedClassFactory)
            {
                factoryName = this.m_className;
                pattern = document.DocumentElement.Name;
            }
            // With no pattern the raw root element is returned.
            if ((pattern != null) && (pattern.Length > 0))
            {
                IClassFactory factory = app.factories[factoryName];
                if (factory == null)
                {
                    throw new CatalogException(string.Format("Cannot locat factory named '{0}' for entry '{1}'", factoryName, name.CatalogEntryName));
                }
                try
                {
                    // If the factory returns null, the constructor taking (element, string) is
                    // called, but only in default mode; in specified mode the null is returned and
                    // get then throws.
                    if (((result = factory.createFromPattern(pattern, new object[] { document.DocumentElement, name.CatalogEntryName })) == null) && !this.m_usingSpecifiedClassFactory)
                    {
                        result = Cmn.callCtor(this.m_className, new Type[] { document.DocumentElement.GetType(), typeof(string) }, new object[] { document.DocumentElement, name.CatalogEntryName });
                    }
                    return result;
                }
                catch (Exception)
                {
                    // After any failure the factory is tried once more with the NameInfo in place
                    // of the entry name string.
                    try
                    {
                        result = factory.createFromPattern(pattern, new object[] { document.DocumentElement, name });
                    }
                    catch (Exception createException)
                    {
                        throw new CatalogException(string.Format("Unable to create an instance of '{0}' from the factory '{1}'", name.CatalogEntryName, factoryName), createException);
                    }
                    return result;
                }
            }
            result = document.DocumentElement;
            return result;
        }

        /// <summary>
        /// Tries each comma-separated directory in order, appending each candidate's full name to
        /// cachePaths and stopping at the first that exists. If none exists it returns the last
        /// candidate, so the caller must check Exists; Split always yields at least one item, so
        /// the result is never null.
        /// </summary>
        protected FileInfo getCatalogFileInfo(string path, string name, ref string cachePaths)
        {
            FileInfo info;
            string[] strArray;
            if (path.IndexOf(',') > -1)
            {
                strArray = path.Split(new char[] { ',' });
            }
            else
            {
                strArray = new string[] { path };
            }

            info = null;
            foreach (string str in strArray)
            {
                info = this.getFileInfo(str, name);
                if (cachePaths.Length == 0)
                {
                    cachePaths = info.FullName;
                }
                else
                {
                    cachePaths = cachePaths + "," + info.FullName;
                }
                if (info.Exists)
                {
                    break;
                }
            }
            return info;
        }

        private FileInfo getFileInfo(string path, string name)
        {
            // An .enc file takes precedence; if neither exists, the missing .xml candidate is
            // returned.
            FileInfo info = new FileInfo(Path.Combine(path, name + ".enc"));
            if (!info.Exists)
            {
                info = new FileInfo(Path.Combine(path, name + ".xml"));
            }
            return info;
        }

        public override bool containsField(string nameAddress)
        {
            // Only directory catalogs can report a field; any other type returns false.
            if (this.m_type == XmlCatalogContainerNode.FileType.Directory)
            {
                string path = nameAddress;
                if (this.m_versioning != null)
                {
                    path = this.m_versioning.resolve(path);
                }
                // Same right trimming as get, but only .xml files directly under m_base are
                // checked, not .enc files or version paths.
                while (!path.Equals("") && !File.Exists(Path.Combine(this.m_base.FullName, path.Replace("::", ".") + ".xml")))
                {
                    int rhsSep = path.LastIndexOf(this.m_versioningDelimiter);
                    if (rhsSep > 0)
                    {
                        path = path.Substring(0, rhsSep);
                    }
                    else
                    {
                        path = "";
                    }
                }
                // A non-empty path here means the loop stopped on an existing file.
                if (!path.Equals(""))
                {
                    return File.Exists(Path.Combine(this.m_base.FullName, path.Replace("::", ".") + ".xml"));
                }
            }
            return false;
        }
    }
}
