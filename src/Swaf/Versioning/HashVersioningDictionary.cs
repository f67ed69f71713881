/*
 * Stores the versioning dictionary's source and cache in two FlexiMaps, each guarded by its own
 * reader/writer lock. The locks are static, so all instances share them and contend with each
 * other. Reads and writes of one map take only that map's lock. Operations touching both maps take
 * the source lock first and then the cache lock, releasing them in reverse. Any change made
 * through Remove or either put empties the whole cache rather than updating one entry.
 */
using System;
using System.Xml;

using Swaf.Container;

using System.Threading;

namespace Swaf.Versioning
{
	/// <summary>
	/// Versioning dictionary that keeps its source and cache in FlexiMaps,
	/// guarded by reader/writer locks.
	/// </summary>
	[Serializable]
	public class HashVersioningDictionary : BaseVersioningDictionary, IMap
	{
		//The lock for accessing the cache
		private static ReaderWriterLock cacheLock = new ReaderWriterLock();
		//The lock for accessing the source collection
		private static ReaderWriterLock sourceLock = new ReaderWriterLock();
		/// <summary>
		/// Lock wait in milliseconds; ReaderWriterLock throws ApplicationException if a lock is not
		/// granted in time, and every caller here lets that propagate.
		/// </summary>
		private const int TIMEOUT = 100;

		public HashVersioningDictionary()
		{
			m_Source = new FlexiMap();
			m_Cache = new FlexiMap();
		}

		protected override object readFromCache(string key)
		{
			object returnVal = null;

			cacheLock.AcquireReaderLock(TIMEOUT);
			try
			{
					returnVal = m_Cache[key];
			}
			catch(Exception e)
			{
				throw;
			}
			finally
			{
				cacheLock.ReleaseReaderLock();
			}

			return returnVal;
		}

		protected override void writeToCache(string key, object value, object extraInfo)
		{
			cacheLock.AcquireWriterLock(TIMEOUT);
			try
			{
				// && binds tighter than ||: the plain indexer is used when neither an expiry type
				// nor extraInfo is given, or when the cache cannot take expiry data. Otherwise put
				// gets extraInfo, falling back to m_expiretype; e.g. null extraInfo with
				// m_expiretype set on an INameAddressSupport cache gives put(key, value,
				// m_expiretype).
				if (this.m_expiretype == null && extraInfo == null || !(this.m_Cache is INameAddressSupport))
				{
					m_Cache[key] = value;
				}
				else
				{
					((INameAddressSupport) this.m_Cache).put (key, value, extraInfo == null ? m_expiretype : extraInfo);
				}
			}
			catch(Exception e)
			{
				throw;
			}
			finally
			{
				cacheLock.ReleaseWriterLock();
			}
		}

		protected override object readFromSource(string key)
		{
			object returnVal = null;

			sourceLock.AcquireReaderLock(TIMEOUT);
			try
			{
					returnVal = m_Source[key];
			}
			catch(Exception e)
			{
				throw;
			}
			finally
			{
				sourceLock.ReleaseReaderLock();
			}

			return returnVal;
		}

		protected override void writeToSource(string key, object value, object extraInfo)
		{
			sourceLock.AcquireWriterLock(TIMEOUT);
			try
			{
				// Same expiry choice as writeToCache, applied to the source map.
				if (this.m_expiretype == null && extraInfo == null || !(this.m_Source is INameAddressSupport))
				{
					// FlexiMap's Add overwrites a key that is already present in the source, as the
					// cache path does.
					m_Source.Add (key, value);
				}
				else
				{
					((INameAddressSupport) this.m_Source).put (key, value, extraInfo == null ? m_expiretype : extraInfo);
				}
			}
			catch (Exception e)
			{
				throw ;
			}
			finally
			{
				sourceLock.ReleaseWriterLock();
			}
		}

		protected override System.Collections.IEnumerator getEnumerator()
		{
			System.Collections.IEnumerable returnVal = null;

			sourceLock.AcquireReaderLock(TIMEOUT);
			try
			{
				returnVal = (System.Collections.IEnumerable) this.m_Source.GetEnumerator();
			}
			catch (Exception e) 
			{
				throw ;
			}
			finally
			{
				sourceLock.ReleaseReaderLock();
			}

			return (System.Collections.IEnumerator) returnVal;
		}

		public override System.Collections.IDictionaryEnumerator GetEnumerator()
		{
			System.Collections.IDictionaryEnumerator returnVal;

			sourceLock.AcquireReaderLock(TIMEOUT);
			try
			{
				returnVal = this.m_Source.GetEnumerator();
			}
			catch (Exception e) 
			{
				throw ;
			}
			finally
			{
				sourceLock.ReleaseReaderLock();
			}

			return returnVal;
		}

		public override void Remove(object key)
		{
			sourceLock.AcquireWriterLock(TIMEOUT);
			try
			{
				// Taking the cache lock only after the source lock, here and in Contains and
				// Clear, keeps one lock order; if it times out, the source lock is released before
				// rethrowing.
				cacheLock.AcquireWriterLock(TIMEOUT);
			}
			catch
			{
				sourceLock.ReleaseWriterLock();
				throw;
			}

			try
			{
				m_Source.Remove ((IComparable) key);
				// The whole cache is emptied, not only this key.
				m_Cache.Clear();
			}
			catch (Exception e) 
			{
				throw ;
			}
			finally
			{
				cacheLock.ReleaseWriterLock();
				sourceLock.ReleaseWriterLock();
			}
		}

		public override bool Contains(object key)
		{
			bool returnVal;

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
				// True if the key is in either map, so a key held only in the cache still counts.
				returnVal = this.m_Source.Contains((IComparable) key) || m_Cache.Contains((IComparable) key);
			}
			catch (Exception e) 
			{
				throw ;
			}
			finally
			{
				cacheLock.ReleaseReaderLock();
				sourceLock.ReleaseReaderLock();
			}

			return returnVal;
		}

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
				throw ;
			}
			finally
			{
				cacheLock.ReleaseWriterLock();
				sourceLock.ReleaseWriterLock();
			}
		}

		public override System.Collections.ICollection Values
		{
			get 
			{
				System.Collections.ICollection returnVal;

				sourceLock.AcquireReaderLock(TIMEOUT);
				try
				{
					returnVal = this.m_Source.Values;
				}
				catch (Exception e) 
				{
					throw ;
				}
				finally
				{
					sourceLock.ReleaseReaderLock();
				}

				return returnVal;
			}
		}

		public override void Add(object key, object value)
		{
			sourceLock.AcquireWriterLock(TIMEOUT);
			try
			{
				// Unlike writeToSource, only m_expiretype is checked. The put branch requires key
				// to be a string, and the other branch requires an IComparable.
				if (this.m_expiretype == null || !(this.m_Source is INameAddressSupport))
				{
					m_Source.Add((IComparable) key, value);
				}
				else
				{
					((INameAddressSupport) this.m_Source).put ((string) key, value, m_expiretype);
				}
			}
			catch (Exception e) 
			{
				throw ;
			}
			finally
			{
				sourceLock.ReleaseWriterLock();
			}
		}

		public override System.Collections.ICollection Keys
		{
			get
			{
				System.Collections.ICollection returnVal;
				sourceLock.AcquireReaderLock(TIMEOUT);
				try
				{
					returnVal = m_Source.Keys;
				}
				catch (Exception e) 
				{
					throw ;
				}
				finally
				{
					sourceLock.ReleaseReaderLock();
				}

				return returnVal;
			}
		}

		public override int Count
		{
			get
			{
				int returnVal;
				sourceLock.AcquireReaderLock(TIMEOUT);
				try
				{
					returnVal = m_Source.Count;
				}
				catch (Exception e) 
				{
					throw ;
				}
				finally
				{
					sourceLock.ReleaseReaderLock();
				}
				return returnVal;
			}
		}

		public override void CopyTo(Array array, int index)
		{
			sourceLock.AcquireReaderLock(TIMEOUT);
			try
			{
				m_Source.CopyTo (array, index);
			}
			catch (Exception e) 
			{
				throw ;
			}
			finally
			{
				sourceLock.ReleaseReaderLock();
			}
		}

		#region IMap Interface Implementation
		/// <summary>
		/// Delegates to Contains, so both source and cache are checked.
		/// </summary>
		public bool containsField(string nameAddress)
		{
			return this.Contains (nameAddress);
		}

		public bool isGetOnly  
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// Reports no XML serialization, matching getXml, which always throws.
		/// </summary>
		public XmlSerializationSupport SerializationSupport
		{
			get
			{
				return XmlSerializationSupport.None;
			}
		}

		/// <summary>
		/// Writes go only to the source, after which the whole cache is emptied.
		/// </summary>
		public void put (string nameAddress, object val, Object extraInfo)
		{
			writeToSource (nameAddress, val, extraInfo);
			m_Cache.Clear();
		}
		#endregion

		#region INameAddress Interface Implementation
		void INameAddressSupport.put (string name, object newValue)
		{
			writeToSource (name, newValue, null);
			m_Cache.Clear();
		}

		/// <summary>
		/// Always throws, so the Xml property below throws as well.
		/// </summary>
		public string getXml(string options)
		{
			throw new NotSupportedException ("Xml Serialization is not supported for the HashVersioningDictionary.");
		}
		#endregion

		#region INameAddressQuerySupport Members

		/// <summary>
		/// Extra arguments are ignored; lookup goes through the base class's getValue.
		/// </summary>
		public object get(string name, params object[] p)
		{
			return this.getValue(name);
		}

		/// <summary>
		/// The getter ignores oneArg and the setter drops it, so this acts as a plain name lookup
		/// and store.
		/// </summary>
		public object this[string nameAddress, object oneArg]
		{
			get { return ((INameAddressSupport)this).get(nameAddress, oneArg); }
			set { ((INameAddressSupport)this).put(nameAddress, value); }
		}

		object Swaf.Container.INameAddressSupport.get(string name, object oneArg)
		{
			return this.getValue (name);
		}

		object Swaf.Container.INameAddressSupport.get(string name)
		{
			return this.getValue (name);
		}

		#endregion

		public string Xml
		{
			get
			{
				return this.getXml("");
			}
		}
	}
}
