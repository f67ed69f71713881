using System;
using System.Xml;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using Swaf;
using Swaf.Xml;
using System.Reflection;
using System.IO;
using Swaf.Call;
using Swaf.Logging;

namespace Swaf.Container
{
	/// <summary>
	///  A class to hold the contents of a catalog on
	///  disk.  Each file name is the key
	///  and the object is the XmlElement.
	///</summary>
    public class XmlCatalogContainerNode : IMap, INameAddressSupport, IDictionary, ICatalog
	{
        #region Cacheable objects
        public string catalogName
        {
            set { m_catalogName = value; }
            get { return m_catalogName; }
        }

        /// <summary>
        /// Simple function to return the root element of a catalog item.
        /// It will not try to instantiate an instance of the class specified in the CatalogName tag.
        /// </summary>
        /// <param name="fullName"></param>
        /// <returns></returns>
        public System.Xml.XmlElement getCatalogContents ( string fullName )
        {
            NameInfo nameInfo = calculateNameInfo ( fullName );
            XmlElement baseRetVal = find ( nameInfo, true, true ) as XmlElement;
            
            // now find - give it a true flag to make it give back only the contents
            return baseRetVal;
        }
        
        /// <summary>
        /// Used by FileCatalogFactory to create a new Catalog based
        /// on a directory, and potentially a file inside a directory, on
        /// a file system.
        /// </summary>
        /// <param name="mr">
        /// Contains two groups.
        /// <para><b>Group 0</b> 'catalog://' + theFileOrDirectoryName</para>
        /// <para><b>Group 1</b> 'theFileOrDirectoryName'</para>
        /// </param>
        /// <param name="extraInfo">Optional.  First index should be a string representation of the className
        /// for the catalog.<para/>For instance 'myNamespace.MyClassName, myAssemblyName'</param>
        public XmlCatalogContainerNode(Match mr, object[] extraInfo)
        {
            if (mr.Groups.Count == 2 || mr.Groups.Count == 3)
            {
                string name = mr.Groups[1].Value;
                if (name.Length >= 7 && String.Compare(name.Substring(0, 7), "file://", true) == 0)
                {
                    name = name.Substring(7);
                }
                    
                m_type = getType(name);
                if (m_type == FileType.NotExist)
                    throw new Exception("Bad location " + name);
                if (m_type == FileType.Directory)
                    m_base = new DirectoryInfo(name);
                else if (m_type == FileType.File)
                    m_base = new FileInfo(name);
                m_map = new FlexiMap();
                if (mr.Groups.Count == 3)
                    m_childType = mr.Groups[2].Value;
                if (extraInfo.Length > 0 && extraInfo[0] != null)
                    m_className = extraInfo[0].ToString ();

                if ( m_className != null )
                {
                    Match isSpecificFactory = Application.currentApp.resMgr.matches ( "use{ws}({1+ {anychar}}){ws}factory" , m_className );
                    if ( isSpecificFactory.Success )
                    {
                        m_usingSpecifiedClassFactory = true;
                        m_className = isSpecificFactory.Groups [ 1 ].Value;
                    }
                }
                else
                    m_className = "";
            }
        }

        public FileSystemInfo BaseLocation
        {
            get {  return m_base; }
        }
        #endregion
        
        #region Catalog processing events
        /// <summary>
        /// A class that holds the naming info for this catalog
        /// </summary>
        public class NameInfo
        {
            /// <summary>
            /// The name of the cached catalog item, typically the name specified in XML plus the catalog name
            /// </summary>
            public string CatalogCacheKey;

            /// <summary>
            /// The name of the location in the catalog, typically some directory.
            /// </summary>
            public string CatalogLocationName;

            /// <summary>
            /// The catalog entry name, typically a file name.
            /// </summary>
            public string CatalogEntryName;

            /// <summary>
            /// The entire remaining name after a catalog entry name is discovered
            /// </summary>
            public string RemainingName;    // rest of the name passed to the catalog

            /// <summary>
            /// The name of a feature that should be invoked when the catalog entry is
            /// returned to the user.
            /// </summary>
            public string EntryFeatureName; // name of catalog item, or the class of the catalog item

            /// <summary>
            /// The full file name on the filesystem.  Technically this is not needed for most 'binary'
            /// types in the Catalog,
            /// </summary>
            public string FileSystemFullFileName;

            public NameInfo(string cacheKey, string locationName, string entryName, string remainingName, string featureName)
            {
                CatalogCacheKey = cacheKey;
                CatalogLocationName = locationName;
                CatalogEntryName = entryName;
                RemainingName = remainingName;
                EntryFeatureName = featureName;
            }
        }

        protected enum FileType
		{
			Directory, File, NotExist
		};


        protected static CatalogEvents sm_catalogEvents = null;
        
        protected static IDictionary CatalogEventsHandlers
        {
            get
            {
                if (sm_catalogEvents == null)
                {
                    sm_catalogEvents = ((INameAddressSupport)Swaf.Application.currentApp.appData).get("sysObjs-CatalogEvents") as CatalogEvents;
                }

                if (sm_catalogEvents != null)
                    return sm_catalogEvents.EventHandlers;
                return null;
            }
        }
        #endregion
        
        #region Caching and Cache invalidation
        #region Directory key invalidation
        protected void cacheEntry ( string fileName, string key, object entry )
        {
            if ( m_childType == null || m_childType.Equals ( String.Empty ) )
            {
                // broadcast to any listeners that a new object is being cached
                IDictionary handlers = CatalogEventsHandlers;
                IList listeners = handlers == null ? null : handlers [ CatalogEvents.CachingCatalogItemEvent ] as IList;
                if ( listeners != null )
                {
					// call all the delegates
					foreach ( ICall listener in listeners )
					{
						try
						{
                            listener.call ( entry , key );
						}
						catch ( Exception e )
						{
							Application.currentApp.Log.println ( 100, "Unable to call catalog event handler {0}, received exception {1}", listener.Method, e.ToString () );
						}
					} // for each listener
				}

				// for xml type thingees, cache within an expirenode
				IExpireNode node = null;
                ICatalogItem theCatalogItem = entry as ICatalogItem;
                if ( theCatalogItem != null && theCatalogItem.expiration != null && !theCatalogItem.expiration.Equals ( "" ) )
                {
                    IClassFactory factory = Application.currentApp.factories [ "GeneralContainerNodes" ];
                    node = (IExpireNode)factory.createFromPattern ( theCatalogItem.expiration, new object [] { entry } );
                }
                else
                {
                    if ( theCatalogItem != null )
                    {
                        theCatalogItem.expiration = "expire on change of " + fileName;
                        addDefaultExpire ( Application.currentApp, theCatalogItem );
                    }
				    node = new ChangeJournalExpireNode ( fileName, entry );
                }
			    m_map.put ( key, node );
			}
			else if (!m_childType.Equals("none"))
			    m_map.put (key, entry, m_childType);
		}
		#endregion

		#region put()
		public void put(string nameAddress, object val)
		{
            INameAddressSupport thing = get(nameAddress) as INameAddressSupport;
            if ( thing != null && thing != this )
                thing.put ( nameAddress, val );

 		}

		public void put(string nameAddress, object val, object extraInfo)
		{
		    // get the node that can handle the value
            INameAddressSupport thing = get ( nameAddress ) as INameAddressSupport;
            if ( thing != null && thing != this )
                thing.put ( nameAddress, val, extraInfo );
		}

        public object get(string nameAddress, object oneArg)
        {
            return get(nameAddress, new object[] { oneArg });
        }

        public object get(string nameAddress)
        {
            return get(nameAddress, new object[] { });
        }

        /// <summary>
        /// Get an object out of the catalog.
        /// </summary>
        /// <param name="nameAddress">The 'key' which includes one of more specifications.</param>
        /// <param name="infoArgs">Optional arguments passed to the class constructors
        /// if this address is the specification to a class.</param>
        /// <returns>The object referenced by 'nameAddress'</returns>
        /// <exception cref="Swaf.Container.CatalogException">
        /// An error occured within the catalog file system catalog.
        /// </exception>
        /// <exception cref="System.Exception">Some other error occurred in the OS.</exception>
        public virtual object get ( string nameAddress, params object[] infoArgs )
        {
            if (nameAddress == null)
                return this;

            object[] retVal = find ( nameAddress, true );
            object retBaseObj = retVal[0];
            NameInfo nameInfo = retVal [ 1 ] as NameInfo;

            if (retBaseObj != null)
            {

                string retBaseObjType = retBaseObj.GetType().Name;
                try
                {
                    // nameinfo may have been discovered during the initial object access
                    // remove it so we dont have to deal with it below

                    string finalNameAddress = ( nameInfo.RemainingName == "" ) ? null : nameInfo.RemainingName;
                    
                    if ( retBaseObj is INameAddressSupport )
                    {
                        if ( infoArgs != null && infoArgs.Length > 0 )
				            retBaseObj = ((INameAddressSupport)retBaseObj).get ( finalNameAddress, infoArgs );
                        else
                            retBaseObj = ((INameAddressSupport) retBaseObj).get ( finalNameAddress );
                    }
                }
                catch ( Exception connExp )
                {
                    throw new CatalogException ( String.Format ( "Exception while calling get on catalog entry '{0}.{1}' (class type {2})", m_catalogName, nameAddress, retBaseObjType ), connExp );
                }
            }
            else
            {
                throw new CatalogException ( String.Format ( "Unable to create an instance of catalog entry '{0}.{1}'", m_catalogName, nameAddress ) );
            }

            return retBaseObj;
        }

		/// <summary>
		/// Broken out to make it easier to test
		/// </summary>
		/// <param name="nameAddress"></param>
		/// <param name="throwException"></param>
		/// <returns></returns>
		public virtual object[] find(string nameAddress,
				bool throwException)
		{
			Object retVal = null;
			NameInfo nameInfo = null;
			try
			{
				// go through the resolver here, so no one else needs to, its
				// faster to do here.
				IApplication app = Swaf.Application.currentApp;
				string newVal = app.resMgr.resolve(nameAddress);

				nameInfo = calculateNameInfo(newVal);
				retVal = find(nameInfo, throwException);
			}
            catch (CatalogException)
            {
                if ( throwException )
                    throw;
            }
			catch (Exception other)
			{
                if ( throwException )
				    throw new CatalogException("Unknown exception thrown while getting catalog entry. See innerException", other);
			}
			return new object[] { retVal, nameInfo };
		}

		public virtual object find(XmlCatalogContainerNode.NameInfo nameInfo, bool throwException)
        {
            return find (nameInfo, throwException, false);
        }
        
        /// <summary>
        /// Look for a nameinfo entry in the catalog and call the appropriate constructor
        /// if the object is not yet cached.
        /// </summary>
        /// <param name="nameInfo"></param>
        /// <param name="throwException"></param>
        /// <param name="returnXmlContentOnly"></param>
        /// <returns></returns>
        public virtual object find(XmlCatalogContainerNode.NameInfo nameInfo, bool throwException, bool returnXmlContentOnly)
		{
			object retVal = null;
            IApplication currentApp = Swaf.Application.currentApp;
            string catalogEntryNameWithLocation = nameInfo.CatalogLocationName + nameInfo.CatalogEntryName;

			if (nameInfo.CatalogEntryName != null)
			{
			    // if we were not simply asking for the XML contents, then try to find a cached entry .
                // if we only care about the XML contents then we always want to hit
			    // the disk so we can report whether or not the object exists
                if (returnXmlContentOnly || (retVal = m_map.get(nameInfo.CatalogCacheKey)) == null)
                {
                    FileInfo fileInfo = getCatalogFileInfo(catalogEntryNameWithLocation);
                    
                    if ( fileInfo.Exists )
                    {
                        LineInfoXmlDocument xmlDoc;
                        try
                        {
                            xmlDoc = new LineInfoXmlDocument();
                            string validFullpathFileName = fileInfo.FullName.Replace("\\\\", "").Replace("\\", "/");
                            string xmlCryptoFileName = "filecrypto://" + validFullpathFileName;
                            xmlDoc.Load(xmlCryptoFileName);

                            nameInfo.FileSystemFullFileName = validFullpathFileName;

                            if (returnXmlContentOnly)
                            {
                                return xmlDoc.DocumentElement;
                            }
                        }
                        catch ( Exception loadErr )
                        {
                            if ( throwException )
                                throw new CatalogException ( String.Format ( "Cannot load XML for catalog entry '{0}'" , catalogEntryNameWithLocation ) , loadErr );
                            else
                                return null;
                        }
                        
                        if ( m_usingSpecifiedClassFactory )
                        {
                            IClassFactory factory = currentApp.factories [ m_className ];
                            if ( factory == null )
                            {
                                if ( throwException )
                                    throw new CatalogException ( String.Format ( "Cannot locate factory named '{0}' for catalog entry '{1}'" , m_className, catalogEntryNameWithLocation ) );
                                else
                                    return null;
                            }

                            string theType = xmlDoc.DocumentElement.Name;

                            try
                            {
    			                retVal = factory.createFromPattern(theType, new object[] { xmlDoc.DocumentElement, nameInfo });
                            }
                            catch ( Exception )
                            {
                                try
                                {
    			                    retVal = factory.createFromPattern(theType, new object[] { xmlDoc.DocumentElement, catalogEntryNameWithLocation });
                                }
                                catch (Exception factoryErr)
                                {
                                    if ( throwException )
                                        throw new CatalogException ( String.Format ( "Unable to create an instance of '{0}' from the factory '{1}' for catalog entry '{2}'", theType, m_className, catalogEntryNameWithLocation ), factoryErr );
                                    else
                                        return null;
                                }
                            }
                        }
                        else if ( m_className.Length > 0 )
                        {
                            object[] ctorArgs = null;
                            ConstructorInfo cInfo = null;
                            Type t = Cmn.findType(m_className);
                            ConstructorInfo[] ci = t.GetConstructors();
                                
                            foreach ( ConstructorInfo c in ci )
                            {
                                ParameterInfo[] parmInfo = c.GetParameters ();
                                if ( parmInfo.Length == 2 && parmInfo [ 1 ].ParameterType == typeof ( XmlCatalogContainerNode.NameInfo ) )
                                {
                                    cInfo = c;
                                    ctorArgs = new object [ 2 ] { xmlDoc.DocumentElement, nameInfo };
                                    break;
                                }
                            }

                            if ( cInfo == null )
                            {
                                foreach ( ConstructorInfo c in ci )
                                {
                                    ParameterInfo[] parmInfo = c.GetParameters ();
                                    if ( parmInfo.Length == 2 && parmInfo [ 1 ].ParameterType == typeof ( string ) )
                                    {
                                        cInfo = c;
                                        ctorArgs = new object [ 2 ] { xmlDoc.DocumentElement, catalogEntryNameWithLocation };
                                        break;
                                    }
                                }
                            }
                            if ( cInfo == null )
                            {
                                foreach ( ConstructorInfo c in ci )
                                {
                                    ParameterInfo[] parmInfo = c.GetParameters ();
                                    if ( parmInfo.Length == 1 && parmInfo [ 0 ].ParameterType == typeof ( XmlElement ) )
                                    {
                                        cInfo = c;
                                        ctorArgs = new object [ 1 ] { xmlDoc.DocumentElement };
                                        break;
                                    }
                                }
                            }
                            if ( cInfo == null )
                            {
                                if ( throwException )
                                    throw new CatalogException ( String.Format ( "Could not find a suitable constructor on '{0}' for catalog entry '{1}'" , m_className, catalogEntryNameWithLocation ) );
                                else
                                    return null;
                            }

                            try
                            {
    			                retVal = cInfo.Invoke(ctorArgs);
                            }
                            catch ( Exception ctorErr )
                            {
                                if ( throwException )
                                    throw new CatalogException ( String.Format ( "Unable to create an instance of '{0}' for catalog entry '{1}'", m_className, catalogEntryNameWithLocation ), ctorErr );
                                else
                                    return null;
                            }
                        }

                        // if they sent us an XML Element, then just return that one, otherwise return the new object
                        if ( retVal == null )
                            retVal = xmlDoc.DocumentElement;
        
                        // The default is that the catalog entry wants to be cached ( it will be unless it marks itself as non cacheable )
                        bool isCacheable = true;

                        ICatalogItem theCatalogItem = retVal as ICatalogItem;
                        if ( theCatalogItem != null )
                        {
                            // make sure the catalog name is set on the item
                            theCatalogItem.catalogName = m_catalogName;

                            // make sure the expire time is set on the item, and then let them know, incase they need to check it
                            theCatalogItem.expiration = "expire on change of " + fileInfo.FullName;

                            // update the item with the defaults
                            addDefaultExpire ( currentApp , theCatalogItem );

                            theCatalogItem.key = catalogEntryNameWithLocation;
                            theCatalogItem.searchPath = fileInfo.FullName;

                            isCacheable = theCatalogItem.isCacheable;
                        }

                        // Cache the item into memory if its cachable
                        if ( isCacheable )
						    cacheEntry(fileInfo.FullName, nameInfo.CatalogCacheKey, retVal);
                    }
                    else if ( throwException )
                        throw new CatalogException ( String.Format ( "Cannot find catalog entry '{0}' in catalog" , catalogEntryNameWithLocation ) );
                }
			}
			return retVal;
		}

        /// <summary>
        /// Convert the specified name into NameInfo.  NameInfo will contain:
        /// <list type="table">
        ///<item>
        /// <term>'CatalogCacheKey'</term>
        /// <description>The name of the catalog this name applies to</description>
        /// </item>
        /// <item>
        /// <term>'CatalogLocationName'</term>
        /// <description>The fully qualified name of the location in the catalog, in a directory
        /// catalog this would be the name of the subdirectory catalog item is located in.  This
        /// would end up being a fully qualified name from the current directory.</description>
        /// </item>
        /// <item>
        /// <term>CatalogEntryName</term>
        /// <description>Typically returns a file name ( like trancodeit.xml )</description>
        /// </item>
        /// <item>
        /// <term>RemainingName</term>
        /// <description>Any remaining text in the name that could be associated with a feature</description>
        /// </item>
        /// <item>
        /// <term>EntryFeatureName</term>
        /// <description>Typically the class the file name should be instantiated as</description>
        /// </item>
        /// </list>
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public NameInfo calculateNameInfo ( string name )
		{
			string baseName = "";
			StringBuilder locationName = new StringBuilder(255);
			StringBuilder catalogName = new StringBuilder(255);
			NameInfo nameInfo = null;
            string catalogEntryName = "";

			if (name != null)
			{
				// this will be a three step process, first compare against whats there
				// to make NameInfo, then attempt to see if there's an extra featurename
				// if there is, then just remove that...
                string[] calculateName = name.Split ( '.' );

				if (m_type == FileType.Directory)
				{
				    DirectoryInfo currentDirInfo = (DirectoryInfo) m_base;

				    int start = 0, numParts = 1;
					while (start + numParts <= calculateName.Length)
					{
						catalogEntryName = createNameParts ( calculateName, start, numParts );

                        DirectoryInfo[] dirInfos = currentDirInfo.GetDirectories ( catalogEntryName );
                        if ( dirInfos.Length > 0 )
                        {
						    if (locationName.Length == 0)
							    baseName = catalogEntryName;
						    locationName.Append(catalogEntryName).Append("\\");
						    catalogName.Append(catalogEntryName).Append("_");

                            currentDirInfo = dirInfos [ 0 ];
                            start += numParts;
                            numParts = 1;
                        }
                        else
                        {
                            FileInfo fileInfo = getCatalogFileInfo(catalogEntryName, currentDirInfo);
                            if (fileInfo.Exists)
                            {
                                start += numParts;
                                catalogName.Append(catalogEntryName);
                                nameInfo = new NameInfo(catalogName.Replace(".", "_").ToString(),
                                                        locationName.ToString(), catalogEntryName,
                                                        createNameParts(calculateName, start, calculateName.Length - start),
                                                        baseName);

                                break;
                            }

                            numParts++;
					    }
					}
				}
			}

			if (nameInfo == null)
				return new NameInfo(catalogName.Replace(".", "_").ToString(), locationName.ToString(),
					catalogEntryName, null, baseName);
			return nameInfo;
        }

        protected string createNameParts (string[] parts, int start, int numParts )
        {
            StringBuilder builder = new StringBuilder ( 255 );

            if ( numParts == 0 )
                return "";
            if ( numParts == 1 )
                return parts [ start ];

            int end = start + numParts;
			for (int i = start; i < end; i++)
			    builder.Append (parts[i]).Append(".");

            return builder.ToString ( 0 , builder.Length - 1 );
        }

        protected void addDefaultExpire(IApplication app, ICatalogItem info)
		{
			string val = app.resMgr.resolve("$CatalogDefaultTimeExpire$");
			if (!Cmn.IsEmpty(val) && !val.Equals("$CatalogDefaultTimeExpire$"))
				info.expiration = val + ";" + info.expiration;
		}

        protected FileInfo getCatalogFileInfo(string name, DirectoryInfo baseLocation)
        {
            string basePath = baseLocation == null ? "" : baseLocation.FullName;
            FileInfo info = new FileInfo(System.IO.Path.Combine(basePath, name + ".enc"));
            if (!info.Exists)
                info = new FileInfo(System.IO.Path.Combine(basePath, name + ".xml"));
            return info;
        }
		
        protected FileInfo getCatalogFileInfo(string name)
        {
            return getCatalogFileInfo(name, m_base as DirectoryInfo);
        }
		#endregion

		#region ICatalog implementation
		public bool isGetOnly
		{
			get { return true; }
		}

		public XmlSerializationSupport SerializationSupport
		{
            get { return XmlSerializationSupport.None; }
		}
		#endregion
        
        public string Xml
        {
            get { return null; }
        }

		public string getXml(string options)
		{
			return null;
		}

		public virtual bool containsField(string nameAddress)
		{
			if (m_type == FileType.Directory &&
				File.Exists(System.IO.Path.Combine(m_base.FullName, nameAddress + ".xml")))
				return true;
			return false;
		}
		#endregion

		#region IEnumerable implementation

		protected class XmlCatalogContainerNodeEnumerator : IDictionaryEnumerator
		{
			public XmlCatalogContainerNodeEnumerator(XmlCatalogContainerNode parent, FlexiMap map,
				System.IO.FileSystemInfo baseInfo,
				FileType typeInfo)
			{
				FlexiMap result = new FlexiMap();
				if (typeInfo == FileType.Directory)
				{
					DirectoryInfo tempDir = (DirectoryInfo)baseInfo;
					FileInfo[] files = tempDir.GetFiles("*.xml");
					foreach (FileInfo file in files)
					{
						string entryName = System.IO.Path.GetFileNameWithoutExtension(file.Name);
						result.put(entryName, parent.get(entryName));
					}
				}
				else if (typeInfo == FileType.File)
					parent.get(((FileInfo)baseInfo).Name);

				if (map.Count != 0)
					m_enum = map.GetEnumerator();
				else
					m_enum = result.GetEnumerator();
			}
			
			protected IDictionaryEnumerator m_enum;
			public void Reset()
			{
				m_enum.Reset();
			}

			public object Current
			{
				get { return m_enum.Current; }
			}

			public bool MoveNext()
			{
				return m_enum.MoveNext();
			}

			public DictionaryEntry Entry
			{
				get { return m_enum.Entry; }
			}
			
			public object Key
			{
				get { return m_enum.Key; }
			}

			public object Value
			{
				get { return m_enum.Value; }
			}
		}
		
		IEnumerator IEnumerable.GetEnumerator()
		{
			return new XmlCatalogContainerNodeEnumerator(this, m_map, m_base, m_type);
		}
		#endregion

		protected FileType getType(string path)
		{
			FileInfo file = new FileInfo(path);
			DirectoryInfo dir = new DirectoryInfo(path);
			if (!file.Exists && dir.Exists)
				return FileType.Directory;
			else if (file.Exists && !dir.Exists)
				return FileType.File;
			return FileType.NotExist;
		}

		#region IDictionary implementation
		IDictionaryEnumerator IDictionary.GetEnumerator()
		{
			return new XmlCatalogContainerNodeEnumerator(this, m_map, m_base, m_type);
		}

		public object this[string nameAddress, object oneArg]
		{
			get { return get(nameAddress, oneArg); }
			set { put(nameAddress, value); }
		}

		public object this[object key]
		{
			get { return get(key.ToString()); }
			set { ; }
		}
		public void Remove(object key) {}

		public bool Contains(object key)
		{
			return containsField(key.ToString());
		}

		public bool IsReadOnly
		{
			get { return true; }
		}

		public void Clear()
		{
			m_map.Clear();
		}

		public ICollection Values
		{
			get { return m_map.Values; }
		}

		public void Add(object key, object value) {}

		public ICollection Keys
		{
			get { return m_map.Keys; }
		}

		public bool IsFixedSize
		{
			get { return true; }
		}
		#endregion

		#region ICollection implementation
		public bool IsSynchronized
		{
			get { return false; }
		}

		public int Count
		{
			get
			{
				if (m_type == FileType.Directory)
				{
					DirectoryInfo info = (DirectoryInfo)m_base;
					FileInfo[] files = info.GetFiles("*.xml");
					return files.Length;
				}
				else if (m_type == FileType.File)
					return 1;
				return 0;
			}
		}

		public void CopyTo(Array array, int index) {}

		public object SyncRoot
		{
			get { return m_map.SyncRoot; }
		}
		#endregion
		
		protected FileSystemInfo m_base;
		protected FileType m_type;
		protected string m_childType;
		protected string m_className;
		protected FlexiMap m_map;
		protected bool m_usingSpecifiedClassFactory = false;
        protected string m_catalogName = null;
	}
}
