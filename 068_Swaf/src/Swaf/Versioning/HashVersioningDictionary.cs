using System;
using System.Collections;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using Swaf.Container;

namespace Swaf.Versioning
{
	/// <summary>
	/// Summary description for VersioningDictionaryContainer.
	/// </summary>
	[Serializable]
	public class HashVersioningDictionary : BaseVersioningDictionary,
        IMap, INameAddressSupport
	{
		/// <summary>
		/// Static locks are shared by every dictionary instance, so writes to one instance block
		/// reads of all others.
		/// </summary>
		private static ReaderWriterLock cacheLock = new ReaderWriterLock();
		private static ReaderWriterLock sourceLock = new ReaderWriterLock();

		/// <summary>
		/// Lock waits are in milliseconds; if a lock is not granted in 100 ms an
		/// ApplicationException is thrown before the try block, so no release is attempted.
		/// </summary>
		private const int TIMEOUT = 100;

		/// <summary>
		/// Initializes a new instance of the VersioningDictionaryContainer
		/// </summary>
		public HashVersioningDictionary()
		{
			m_Source = new FlexiMap();
			m_Cache = new FlexiMap();
		}

		/// <summary>
		/// reading from the cache dictionary for the specific nickname
		/// </summary>
		/// <param name="key">Nickname used to indicate the XSLT to return.</param>
		/// <returns>the XSLT indicated by the provided nickname.</returns>
		protected override object readFromCache(string key)
		{
			object retVal = null;

			cacheLock.AcquireReaderLock(TIMEOUT);
			try
			{
				retVal = m_Cache[key] as object;
			}
			catch (Exception e)
			{
				throw;
			}
			finally 
			{
				cacheLock.ReleaseReaderLock();
			}
			return retVal;
		}

		/// <summary>
		/// Writing to the cache dictionary for the specific nickname.
		/// </summary>
		/// <param name="key">Nickname used to indicate the XSLT to return.</param>
		/// <param name="value">the XSLT indicated by the provided nickname.</param>
        /// <param name="extraInfo">extra information for expiration type, dependency info, or
        /// custom expiration factory information.</param>
		protected override void writeToCache(string key, object value, object extraInfo)
		{

            // -- THIS IS INTENTIONAL, THIS CACHE IS USED BY VERSIONING ENGINE
            // -- EXPLICITLY FOR EXPIRATION, SO IF WE CACHE CHILD CONTAINERS WITH
            // -- VERSIONING RULES. VERSIONING RULES WILL ALSO CLEAR/CLOSE/EXPIRE THIS
            // -- CACHE CAUSING THE CACHED ITEMS TO ALSO GET CLEARED. IF WE WANT TO
            // -- USE VERSIONING CACHE FOR CACHING CHILD CONTAINER, WE WILL NEED
            // -- TO DISABLE EXPIRATION
			cacheLock.AcquireWriterLock(TIMEOUT);
            try
			{
                // Plain indexer storage is used when no expiration applies or the cache map cannot
                // take expiration info; otherwise the caller's info wins over the default
                // expiration type.
                if(m_expiretype == null && extraInfo == null || !(m_Cache is INameAddressSupport))
				    m_Cache[key] = value;
                else
                    ((INameAddressSupport) m_Cache).put(key, value, extraInfo==null?m_expiretype:extraInfo);
			}
			catch (Exception e)
			{
				throw;
			}
			finally 
			{
				cacheLock.ReleaseWriterLock();
			}
		}


		/// <summary>
		/// reading from the primary source dictionary for the specific nickname
		/// </summary>
		/// <param name="key">Nickname used to indicate the XSLT to return.</param>
		/// <returns>the XSLT indicated by the provided nickname.</returns>
		protected override object readFromSource(string key)
		{
			object retVal = null;

			sourceLock.AcquireReaderLock(TIMEOUT);
			try
			{
				retVal = m_Source[key] as object;
			}
			catch (Exception e)
			{
				throw;
			}
			finally 
			{
				sourceLock.ReleaseReaderLock();
			}
			return retVal;
		}
		
		/// <summary>
		/// Writing to the primary source dictionary for the specific nickname.
		/// </summary>
		/// <param name="key">Nickname used to indicate the XSLT to return.</param>
		/// <param name="value">the XSLT indicated by the provided nickname.</param>
        /// <param name="extraInfo">extra information for expiration type, dependency info, or
        /// custom expiration factory information.</param>
		protected override void writeToSource(string key, object value, object extraInfo)
		{
			sourceLock.AcquireWriterLock(TIMEOUT);
			try
			{
                // FlexiMap's Add overwrites a key already present, as the cache write does.
                if(m_expiretype == null && extraInfo == null || !(m_Source is INameAddressSupport))
                    m_Source.Add(key, value);
                else
                    ((INameAddressSupport) m_Source).put(key, value, extraInfo==null?m_expiretype:extraInfo);
			}
			catch (Exception e)
			{
				throw;
			}
			finally 
			{
				sourceLock.ReleaseWriterLock();
			}
		}


		protected override IEnumerator getEnumerator()
		{
			IEnumerator retVal;

			sourceLock.AcquireReaderLock(TIMEOUT);
			try
			{
                // The enumerator is returned after the lock is released, so walking it is not
                // guarded against concurrent writes.
                retVal = (IEnumerator) m_Source.GetEnumerator();
			}
			catch (Exception e)
			{
				throw;
			}
			finally 
			{
				sourceLock.ReleaseReaderLock();
			}
			return retVal;
		}

		/// <summary>
		/// returns an enumerator for all the XSLTs and their respective keys/nicknames.
		/// </summary>
		/// <returns>IDictionaryEnumerator</returns>
		public override IDictionaryEnumerator GetEnumerator()
		{
			sourceLock.AcquireReaderLock(TIMEOUT);
			try
			{
				return((IDictionaryEnumerator) m_Source.GetEnumerator());
			}
			catch (Exception e)
			{
				throw;
			}
			finally 
			{
				sourceLock.ReleaseReaderLock();
			}
		}

		/// <summary>
		/// Removes XSLT from any versioned objects in the dictionary provided the specified key.
		/// </summary>
		/// <param name="key">Nickname used to indicate the XSLT.</param>
		public override void Remove(object key)
		{
			// Source lock is always taken before the cache lock and released in reverse, keeping
			// the lock order the same in every method.
			sourceLock.AcquireWriterLock(TIMEOUT);
			try
			{
				cacheLock.AcquireWriterLock(TIMEOUT);
			}
			catch
			{
				sourceLock.ReleaseWriterLock();
				throw;
			}
			try
			{
				m_Source.Remove((IComparable)key);
				// Any removal clears the whole cache, since cached entries may have been resolved
				// through the removed key.
				m_Cache.Clear();
			}
			catch (Exception e)
			{
				throw;
			}
			finally 
			{
				cacheLock.ReleaseWriterLock();
				sourceLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Determines if a xslt object is currently is referenced for the specified key.
		/// </summary>
		/// <param name="key">Nickname used to indicate the placement of the XSLT.</param>
		/// <returns>True if an XSLT object exist with the specified key.  False if the object is null.</returns>
		public override bool Contains(object key)
		{
			sourceLock.AcquireReaderLock(TIMEOUT);
			try
			{
				cacheLock.AcquireReaderLock(TIMEOUT);
			}
			catch
			{
				sourceLock.ReleaseReaderLock();
				throw;
			}
			try
			{
				// True when the key is in either the source or the cache.
				return(m_Source.Contains((IComparable)key) || m_Cache.Contains((IComparable)key));
			}
			catch (Exception e)
			{
				throw;
			}
			finally 
			{
				cacheLock.ReleaseReaderLock();
				sourceLock.ReleaseReaderLock();
			}
 
		}

		/// <summary>
		/// Removes all of the objects in the dictionary.
		/// </summary>
		public override void Clear()
		{
			sourceLock.AcquireWriterLock(TIMEOUT);
			try
			{
				cacheLock.AcquireWriterLock(TIMEOUT);
			}
			catch
			{
				sourceLock.ReleaseWriterLock();
				throw;
			}
			try
			{
				m_Source.Clear();
				m_Cache.Clear();
			}
			catch (Exception e)
			{
				throw;
			}
			finally 
			{
				cacheLock.ReleaseWriterLock();
				sourceLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Gets a collection containing all the XSLTs for each nickname/key.
		/// </summary>
		public override System.Collections.ICollection Values
		{
			get
			{
				sourceLock.AcquireReaderLock(TIMEOUT);
				try
				{
					// Returns the live collection; reads of it after this returns happen outside
					// the lock.
					return(m_Source.Values);
				}
				catch (Exception e)
				{
					throw;
				}
				finally 
				{
					sourceLock.ReleaseReaderLock();
				}
			}
		}

		/// <summary>
		/// Adds an item to the XSLTDictionary object.
		/// </summary>
		/// <param name="key">Nickname used to indicate the placement of the XSLT.</param>
		/// <param name="value">The XSLT.</param>
		public override void Add(object key, object value)
		{
			sourceLock.AcquireWriterLock(TIMEOUT);
			try
			{
                // Unlike writeToSource, only the default expiration type is considered here.
                if(m_expiretype == null || !(m_Source is INameAddressSupport))
                    m_Source.Add((IComparable)key, value);
                else
                    ((INameAddressSupport) m_Source).put((string)key, value, m_expiretype);
			}
			catch (Exception e)
			{
				throw;
			}
			finally 
			{
				sourceLock.ReleaseWriterLock();
			}
		}

		/// <summary>
		/// Gets a collection containing all the nicknames for the XSLTs.
		/// </summary>
		public override System.Collections.ICollection Keys
		{
			get
			{
				sourceLock.AcquireReaderLock(TIMEOUT);
				try
				{
					return(m_Source.Keys);
				}
				catch (Exception e)
				{
					throw;
				}
				finally 
				{
					sourceLock.ReleaseReaderLock();
				}
			}
		}

		/// <summary>
		/// Returns the total count of XSLTs in the dictionary.
		/// </summary>
		public override int Count
		{
			get
			{
				sourceLock.AcquireReaderLock(TIMEOUT);
				try
				{
					return(m_Source.Count);
				}
				catch (Exception e)
				{
					throw;
				}
				finally 
				{
					sourceLock.ReleaseReaderLock();
				}			
			}
		}

		/// <summary>
		/// Copies the elements of the Collection to an Array,  starting at a particular Array index.
		/// </summary>
		/// <param name="array">The one-dimensional Array that is the destination of the elements copied from Collection. The Array must have zero-based indexing.</param>
		/// <param name="index">The zero-based index in array at which copying begins.</param>
		public override void CopyTo(Array array, int index)
		{
			sourceLock.AcquireReaderLock(TIMEOUT);
			try
			{
				m_Source.CopyTo(array, index);
			}
			catch (Exception e)
			{
				throw;
			}
			finally 
			{
				sourceLock.ReleaseReaderLock();
			}
		}



        public bool  containsField(string nameAddress)
        {
 	        return Contains(nameAddress);
        }

        public bool isGetOnly
        {
            get { return false; }
        }


        public XmlSerializationSupport SerializationSupport
        {
            get { return XmlSerializationSupport.SaveNode; }
        }


        public void put(string nameAddress, object val, object extraInfo)
        {
            writeToSource(nameAddress, val, extraInfo);
            m_Cache.Clear();
        }

        void INameAddressSupport.put(string name, object newValue)
        {
            writeToSource(name, newValue, null);
            m_Cache.Clear();
        }

        public string getXml(string options)
        {
            // Xml and getXml always throw, so this dictionary cannot be written out as XML.
            throw new NotSupportedException("Xml Serialization is not supported for the HashVersioningDictionary.");
        }



        public object get(string name, params object[] p)
        {
            return getValue(name);
        }

        object INameAddressSupport.get(string name, object oneArg)
        {
            return getValue(name);
        }

        object INameAddressSupport.get(string name)
        {
            return getValue(name);
        }

        public string Xml
        {
            get
            { return getXml(""); }
        }


    }
}
