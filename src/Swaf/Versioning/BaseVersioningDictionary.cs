using System;
using System.Collections;

namespace Swaf.Versioning
{
	/// <summary>
	/// the Base Class For a Versioning Dictionary
	/// </summary>
	[System.Serializable]
	public abstract class BaseVersioningDictionary : IDictionary
	{
		protected IDictionary m_Source=null;
		protected IDictionary m_Cache=null;
		protected BaseVersioningPartner m_versioning;
		protected IApplication m_app;
		protected string m_versioningDelimiter;

		public BaseVersioningDictionary()
		{
			m_app = Application.currentApp;
			// Null when no versioning partner was stored; getValue then uses the key unchanged.
			m_versioning = (BaseVersioningPartner)m_app.appData["sysObjs-Versioning"];
			m_versioningDelimiter = "::";

			string expireVar = m_app.resMgr.resolve("$VersioningExpire$");
			// resolve returns the token itself when the variable is undefined, so the expire type
			// is only set when configured.
			if(!expireVar.Equals("$VersioningExpire$")) m_expiretype=expireVar;
		}

		//this first reads the "Full versioning" for this key from source
		//if not found, it will decompose (by delimiters ) the vesioned name and read by "narrowing down"
		//that is, the get(key="d1::d2::d3::d4") would try "d1::d2::d3::d4" then "d1::d2::d3" then "d1::d2" then "d1"
		protected abstract object readFromSource(string key);
		protected abstract void writeToSource(string key, object value, object extraInfo);
		protected abstract object readFromCache(string key);
		protected abstract void writeToCache(string key, object value, object extraInfo);

		//READ
		//The "Dictionary", given a key, will talk to the source and find the value
		//this is the fisrt thing to be done when serving "GET" 
		protected virtual IEnumerator getEnumerator()
		{
			return m_Source.GetEnumerator();
		}

		protected object getValue( string key)
		{
			string actualKey = key;
			string keyForSave;
			object val = null;
			bool fileBackup = false;

			if(m_versioning!=null)
			{
                // While configuration is loading, keys are neither resolved nor cached and only
                // the exact key is read from the source.
                fileBackup = m_versioning.IsConfigLoading;
				if(!fileBackup)
				{
                    string callingClass = Cmn.getCaller(3);
                    //actualKey - will now have "transformed" key based on AvVer, AiVer and AVerSeq
					actualKey = m_versioning.resolve(key);
				}
			}
			// The cache is filled under the fully resolved key even when the value was found under
			// a shorter prefix, so later reads skip the narrowing.
			keyForSave = actualKey;

			//if fileBackup == true, we are building the set of files
			//backup should not read cache
			if(!fileBackup)
			{
				val = readFromCache(actualKey);
				if(val==null)
				{
					// Narrows the key one segment at a time, e.g. "a::b::c" then "a::b" then "a",
					// stopping at the first non-null value.
					while(!actualKey.Equals("") && val==null)
					{
						val = readFromSource(actualKey);
						if(val == null)
						{
							int delimiter_loc = actualKey.LastIndexOf(m_versioningDelimiter);
							// A delimiter at position 0 or none ends the search, since the key is
							// then set to empty.
							if(delimiter_loc>0)
							{
								actualKey = actualKey.Substring(0,delimiter_loc);
							}
							else
							{
								actualKey = "";
							}
						}
					}

					if(val!=null)
					{
						writeToCache(keyForSave, val,null);
					}
				}
			}
			else
			{
				val = readFromSource(key);
			}
			return val;
		}
	
		/////// Implementing IDictionary ////////
		public bool IsReadOnly{ get{ return false;}}
		public virtual IDictionaryEnumerator GetEnumerator()
		{ return m_Source.GetEnumerator(); }
		public object this[object key]
		{
			get{ return getValue((string)key); }
			// Writes go to the source and clear the cache, since cached entries may hold values
			// inherited from that key by prefix.
			set{ writeToSource((string)key,value,null); m_Cache.Clear();}
		}
		public virtual void Remove(object key)
		{
			m_Source.Remove((string)key);
			// Removing one key clears the whole cache, because cached entries may hold values
			// inherited from that key by prefix.
			m_Cache.Clear();
		}
		public virtual bool Contains(object key)
		{ return m_Source.Contains((string)key) || m_Cache.Contains(key);}
		public virtual void Clear()
		{
			m_Source.Clear();
			m_Cache.Clear();
		}
		public virtual ICollection Values{ get{ return m_Source.Values;} }
		public virtual void Add(object key, object value)
		{ writeToSource((string)key,value,null);}
		public virtual ICollection Keys { get{ return m_Source.Keys;} }

		// Implementing IColletion
		public bool IsFixedSize{ get{ return false;} }
		public bool IsSynchronized{get {return true;}}
		public virtual int Count{ get{ return m_Source.Count;} }
		public virtual void CopyTo(Array array, int index)
		{ m_Source.CopyTo(array,index); }
		public object SyncRoot{ get{ return this; } }
	
		//Enumerable

        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return getEnumerator();
        }

		//expire type could Time_Limited_SlidingExp, Time_Limited_SavedExp, Time_Limited_AbsoluteExp, Forever
		protected string m_expiretype=null;
	
	}
}
