using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.Text.RegularExpressions;

using Swaf;
using Swaf.Versioning;

namespace Swaf.Container
{
	/// <summary>
	/// This container does XML catalog styles component retrieval with versioning support.
	/// </summary>
	public class VersioningXmlCatalogContainerNode : XmlCatalogContainerNode
	{
        /// <summary>
        /// Versioning partner taken from application data; null when no versioning is configured,
        /// in which case lookups use plain file names.
        /// </summary>
        protected BaseVersioningPartner m_versioning;
        /// <summary>
        /// Separator between name segments; the trailing segment is dropped one at a time when no
        /// file matches the full name.
        /// </summary>
        protected string m_versioningDelimiter;

        /// <summary>
        /// Constructor to accept defination match regular expression match result and 
        /// optional arguments for construction of container node.
        /// </summary>
        /// <param name="mr">Match</param>
        /// <param name="extraInfo">Extra information</param>
        public VersioningXmlCatalogContainerNode(Match mr, object[] extraInfo) : base(mr, extraInfo)
        {
            IApplication app = Swaf.Application.currentApp;
            // The cast throws if "sysObjs-Versioning" holds some other type; a missing entry
            // leaves versioning off.
            m_versioning = (BaseVersioningPartner) app.appData["sysObjs-Versioning"];
            m_versioningDelimiter = "::";
        }


        /// <summary>
        /// retrieves reference to a object following the provided naming address
        /// </summary>
        public override object get(string nameAddress, params object[] infoArgs)
        {
            object retVal = null;

            string cachePath = "";

            IApplication app = Swaf.Application.currentApp;

            // array list for holding VersionedCatalogSearchEntry that may be returned from our versioning dictionary container
            // either the array list or a string for the lookup for the file and path name will be defined
            IList versionSearchEntries = null;

            // A null address resolves to this node itself, so callers can hold the container and
            // look up further later.
            if (nameAddress == null)
            {
                /// just return ourselves
                return this;
            }

            NameInfo ni = calculateNameInfo(nameAddress);
            string catalogEntryName = ni.CatalogEntryName;
            // The location is rooted at this node's base directory before versioning may rewrite
            // it.
            string catalogLocationName = Path.Combine(m_base.FullName, ni.CatalogLocationName);

            if (m_versioning != null)
            {
                // A non-null result switches to the versioned branch below, which walks the
                // returned entries in order instead of probing by name.
                versionSearchEntries = m_versioning.getVersionInfo(app, catalogEntryName, catalogLocationName, m_catalogName);
                // see if we have a real item name, or versioning has translated it to something
                // else
                catalogEntryName = m_versioning.resolve(catalogEntryName, m_catalogName);
                // The path is only rewritten for plain lookups; versioned entries already carry
                // their own version paths.
                if(versionSearchEntries == null)
                {
                    // see if we have a real path location or versioning has translated it to something
                    // else
                    catalogLocationName = m_versioning.resolvePath(catalogLocationName, m_catalogName);
                }
            }
            // see if we already have the entry
            
			if((retVal = m_map.get(catalogEntryName)) == null)
			{
                
				/// no entry, so we have to try locating it from files
                if(versionSearchEntries == null)
                {
                    // see if exact match exist
                    string tmpEntryName = catalogEntryName;
                    // Segments separated by "::" map to dots in file names, so "a::b" is looked
                    // for as "a.b.enc" or "a.b.xml".
                    FileInfo fileInfo = getCatalogFileInfo(catalogLocationName, tmpEntryName.Replace("::", "."), ref cachePath);
                    // Falls back from the most specific name to shorter prefixes: "a::b::c" tries
                    // "a.b.c", then "a.b", then "a".
                    while(!tmpEntryName.Equals("") && !fileInfo.Exists)
                    {
                        int index = tmpEntryName.LastIndexOf(m_versioningDelimiter);
                        // An index of zero means the name starts with the delimiter and cannot be
                        // shortened further, so the loop ends.
                        if(index > 0)
                        {
                            tmpEntryName = tmpEntryName.Substring(0, index);
                            fileInfo = getCatalogFileInfo(catalogLocationName, tmpEntryName.Replace("::", "."), ref cachePath);
                        }
                        else
                        {
                            tmpEntryName = "";
                        }

                    } // -- end of if no exact match

                    if (fileInfo.Exists)
					{
                        // The cache key is the requested entry name rather than the shortened one
                        // found, so later requests for the full name hit the cache.
                        retVal = getFromXmlFile(app, ni, fileInfo, cachePath, infoArgs);
                        bool addToCache = true;
                        ICatalogItem item = retVal as ICatalogItem;
                        if(item != null)
                        {
                            item.catalogName = m_catalogName;
							// cachePath lists every file probed, so changes to any candidate
							// expire the item.
							item.expiration = "expire on change of " + cachePath;
							addDefaultExpire(app, item);
                            item.key = ni.CatalogEntryName;
                            item.searchPath = cachePath;
                            addToCache = item.isCacheable;
                        }
                        // Items that report themselves not cacheable are still returned but built
                        // again on every request.
                        if(addToCache)
                        {
                            // cache this item from this catalog
                            string n = ni.CatalogEntryName;
                            cacheEntry(cachePath, n, retVal);
                        }

					}
					else
					{
						// Reached when neither the full name nor any shorter prefix has a file.
						throw new CatalogException(string.Format("Cannot find catalog extry '{0}' in catalog", catalogEntryName));
					}
                }
                else
                {
                    // this is a versioned lookup
                    
                    int foundIndex = 0;
                    // Collects version keys that had no file, so the first file found can also be
                    // cached under each of them.
                    Stack s = new Stack();
                    FileInfo fileInfo;

                    foreach(VersionedCatalogSearchEntry versEntry in versionSearchEntries)
                    {
                        fileInfo = getFileInfo(versEntry.versionPath, versEntry.searchFileName);
                        // cachePath builds a comma list of every probed file, in search order,
                        // used as the expiration dependency.
                        if (cachePath.Length == 0)
                            cachePath = versEntry.versionPath + "\\" + fileInfo.Name;
                        else
                            cachePath = cachePath + "," + versEntry.versionPath + "\\" + fileInfo.Name;

                        if(fileInfo.Exists)
                        {
                            // lets see if the specific file we have found already exist in the cache
                            retVal = m_map[versEntry.versionString];
                            // A cached object under this version string is reused; it is also
                            // cached under the requested name below.
                            if(retVal == null)
                            {
                                // we don't, so we have to create a new item from the file and cache
                                // it using the versioned entry
                                retVal = getFromXmlFile(app, ni, fileInfo, cachePath, infoArgs);
                                bool addToCache = true;
                                ICatalogItem item = retVal as ICatalogItem;
                                if(item != null)
                                {
                                    item.catalogName = m_catalogName;
				                    item.expiration = "expire on change of " + cachePath;
				                    addDefaultExpire(app, item);
                                    item.key = versEntry.versionString;
                                    item.searchPath = cachePath;
                                    addToCache = item.isCacheable;
                                }
                                // A non-cacheable item also skips caching under the earlier missed
                                // version keys.
                                if(!addToCache)
                                {
                                    // skip for objects that considered not cacheable
                                    break;
                                }
                                string tmp = versEntry.versionString;

                                // Caches the found item under its own version key and under each
                                // earlier version that lacked a file, so later requests for those
                                // versions skip the file search.
                                do
                                {
                                    // cache the specific file location, as well as the currently
                                    // requested version entry path
                                    cacheEntry(cachePath, tmp, retVal);
                                    tmp =  (s.Count>0)?s.Pop() as string:null;
                                }while(tmp != null);

                                break;
                            }
                            else
                            {
                                cacheEntry(cachePath, catalogEntryName, retVal);
                                break;
                            }
                        }

                        s.Push(versEntry.versionString);
                        foundIndex++;

                    }

                }
			}   // --- end of check to see if cache already exist
			
		// resolve the remaining name address
		{
			// An empty remainder becomes null so a nested container returns itself instead of
			// looking up an empty name.
			string remainingName = ni.RemainingName == "" ? null : ni.RemainingName;
			
			// Also reached when every versioned entry had no file, so that case ends here with an
			// exception.
			if(retVal != null)
			{
				/// call recursively if result is INameAddressSupport
				if (retVal is INameAddressSupport)
				{	
                    // Extra arguments are passed on only when there are some, choosing the
                    // overload without them otherwise.
                    if(infoArgs != null && infoArgs.Length > 0)
                    {
					    retVal = ((INameAddressSupport)retVal).get(remainingName, infoArgs);
                    }
                    else
                    {
					    retVal = ((INameAddressSupport)retVal).get(remainingName);
                    }
				}
			}
			else
			{
				throw new CatalogException(string.Format("Unable to create an instance of '{0}' from catalog", catalogEntryName));
			}
		}
            
		return retVal;

		}
		
        private object getFromXmlFile(IApplication app, NameInfo name, 
            FileInfo f, string cachePath, params object[] infoArgs)
        {
            object tVal;

			XmlDocument doc;
			try
			{
				doc = new XmlDocument();
                doc.Load("filecrypto://" + f.FullName.Replace(@"\\", "").Replace("\\", "/"));
			}
			catch(Exception e)
			{
				throw new CatalogException(string.Format("Cannot load XML for catalog entry '{0}'", name.CatalogEntryName), e);
			}
			
			string fName = "GeneralContainerNodes";
			string cName = m_className;
			
			// With a specified class factory the root element name picks the pattern; otherwise
			// this node's class name is created through "GeneralContainerNodes".
			if(m_usingSpecifiedClassFactory)
			{
				fName = m_className;
				cName = doc.DocumentElement.Name;
			}

            object[] callArgs = null;
            // The root element always goes first, followed by any caller arguments in order.
            if(infoArgs != null && infoArgs.Length > 0)
            {
                callArgs = new object[1 + infoArgs.Length];
                callArgs[0] = doc.DocumentElement;
                for (int i=0; i<infoArgs.Length; i++)
                {
                    callArgs[i+1] = infoArgs[i];
                }
            }
            else
            {
                callArgs = new object[]{doc.DocumentElement};
            }

			// With no class name the raw root element is returned.
			if(cName != null && cName.Length > 0)
			{
                IClassFactory factory = app.factories[fName];
				if(factory == null)
				{
					throw new CatalogException(string.Format("Cannot locat factory named '{0}' for entry '{1}'", fName, name.CatalogEntryName));
				}
				
				try
				{
                    // lets try to see if we can use the catalog entry name as the
                    // object name.
                    tVal = factory.createFromPattern(cName, new object[]{doc.DocumentElement, name.CatalogEntryName});
                    // A null from the factory falls back to calling the constructor directly, but
                    // only when the general factory was used.
                    if(tVal == null)
                    {
                        // we then try to use the catalog name attribute value as the object name. this 
                        // will be used when we have multiple version match relationship where
                        // the versioning component return catalog name/location that cannot directly
                        // be mapped into a real xml file. This is then use to validate that we are
                        // actually getting what we are asking for.
                        if(!m_usingSpecifiedClassFactory)
                        {
                            tVal = Cmn.callCtor(m_className, 
                                new Type[]{
                                    doc.DocumentElement.GetType(),
                                    typeof(string)}, 
                                new object[]{
                                    doc.DocumentElement, 
                                    name.CatalogEntryName});
                        }
                    }
				}
				catch(Exception)
				{
					// just incase, create from corresponding nick name create
					try
					{
						// Second try passes the whole NameInfo instead of the entry name string.
						tVal = factory.createFromPattern(cName, new object[]{doc.DocumentElement, name});
					}
					catch(Exception exc)
					{
						throw new CatalogException(string.Format("Unable to create an instance of '{0}' from the factory '{1}'", name.CatalogEntryName, fName), exc);
					}
				}
			}
			else
			{
				/// get xndocument for now
                tVal = doc.DocumentElement;

			}

            return tVal;

        }

		/// <summary>
		/// Gets a FileInfo to a catalog entry file. This function will also
        /// tries out multiple versions/extension of the file exist in the 
        /// file system.
        /// 
        /// This function is used by inherited classes as well, so extension still
        /// applies.
		/// </summary>
		/// <param name="path">File system root point for the catalog.</param>
		/// <param name="name">Catalog entry name to retrieve.</param>
        /// <param name="cachePaths">text string containing referenced file path at source</param>
		/// <returns></returns>
		protected FileInfo getCatalogFileInfo(string path, string name, ref string cachePaths)
		{
            string [] paths;

            // A location may be a comma list of folders, searched in order; the first folder
            // holding the file wins.
            if(path.IndexOf(',') > -1)
			    paths = path.Split(',');
            else
                paths = new string[]{path};
            FileInfo fi = null;

            foreach(string subPath in paths)
            {
                fi = getFileInfo(subPath, name);
                // Every probed path is recorded in cachePaths, including ones where the file does
                // not exist.
                if(cachePaths.Length == 0)
                    cachePaths = fi.FullName;
                else
                    cachePaths = cachePaths + "," + fi.FullName;

                if(fi.Exists)
                    break;
            }
			
			// When no folder holds the file, the last probed FileInfo is returned, with Exists
			// false.
			return fi;
		}

        private FileInfo getFileInfo(string path, string name)
        {
			// An encrypted ".enc" file takes precedence over a plain ".xml" file of the same name.
			FileInfo fi = new FileInfo(Path.Combine(path, name + ".enc"));
			if(!fi.Exists)
			{
				fi = new FileInfo(Path.Combine(path, name + ".xml"));
			}
			
			return fi;

        }

		/// <summary>
		/// If the current naming address is in the catalog root directory.  Will return true if the resulting name and argument string
        /// resolves to a file in the root.
		/// </summary>
		/// <param name="nameAddress"></param>
		/// <returns></returns>
		public override bool containsField(string nameAddress)
		{
			// Only the root node answers for its own directory; other node types always report
			// false.
			if(m_type == ContainerNodeType.Root)
			{
                string updAddress = nameAddress;
                // if versioning exist, resolve the name, so we can determine
                // whether it exist in the container/catalog
                if(m_versioning != null)
                    updAddress = m_versioning.resolve(updAddress, typeof(VersioningXmlCatalogContainerNode).Name);

                // since Version receiving sync can get messed if we don't get resolved names because
                // entries in container has not been received, let's try to find it directly. If we
                // cannot find, it we will see if it is actually an exact match.
                while(!updAddress.Equals("") && !getFileInfo(m_base.FullName, updAddress.Replace("::", ".")).Exists)
                {
                    int index = updAddress.LastIndexOf(m_versioningDelimiter);
                    if(index > 0)
                    {
                        updAddress = updAddress.Substring(0, index);
                    }
                    else
                    {
                        updAddress = "";
                    }

                } // -- end of if no exact match
                if(!updAddress.Equals(""))
    				return getFileInfo(m_base.FullName, updAddress.Replace("::", ".")).Exists;
			}
			
			return false;
			
		}
	}

}
