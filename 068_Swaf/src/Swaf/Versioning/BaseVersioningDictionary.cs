/*
 * Implements a dictionary whose reads fall back from a fully versioned key to shorter prefixes.
 * getValue lets the application's versioning partner rewrite the key for the caller, then checks a
 * cache under that full key. On a miss it searches the source, dropping "::" segments from the
 * end, and caches any hit under the full key. Subclasses decide where the source and cache live
 * through four read/write hooks, while writes and removals here go to the source and clear the
 * cache.
 */
using System;
using System.Collections;

namespace Swaf.Versioning{[Serializable] public abstract class BaseVersioningDictionary : IDictionary
    {
    protected IDictionary m_Source;
    protected IDictionary m_Cache;
    protected BaseVersioningPartner m_versioning;
    protected IApplication m_app;
    protected string m_versioningDelimiter;
    protected string m_expiretype;
		
    protected abstract object readFromCache(string key);
    protected abstract void writeToCache(string key, object value, object extraInfo);
    protected abstract object readFromSource(string key);
    protected abstract void writeToSource(string key, object value, object extraInfo);
		
    public BaseVersioningDictionary()
    {
        m_app = Application.currentApp;
        // The partner is taken from application data under "sysObjs-Versioning"; if it is absent,
        // keys are used unchanged.
        m_versioning = (BaseVersioningPartner)((IDictionary)m_app.appData)["sysObjs-Versioning"];
        m_versioningDelimiter = "::";
        string expire = m_app.resMgr.resolve("$VersioningExpire$");           
        // Getting back the literal marker is treated as undefined, which leaves m_expiretype null.
        if (!expire.Equals("$VersioningExpire$"))
        {
            m_expiretype = expire;
        }        
    }		
	
    protected virtual IEnumerator getEnumerator()
    {
        return m_Source.GetEnumerator();
    }
		
		
	
    protected object getValue(string key)
    {
        string test = key;
        string original;
        object ret = null;
        bool isConfigLoading = false;

        if(m_versioning != null)
        {
            isConfigLoading = m_versioning.IsConfigLoading;
            if(!isConfigLoading)
            {
                string caller = Cmn.getCaller(3);
                test = m_versioning.resolve(key, caller);       // wrap it with the versioning built into the key
            }
        }

        original = test;
        if(!isConfigLoading)
        {
            // The cache is keyed by the full resolved key, so a prefix hit is stored under the
            // longer key and found in one step next time.
            ret = readFromCache(test);                     // test the most restrictive key first
            if(ret == null)
            {
                // Example: "app::v2::user" tries "app::v2::user", then "app::v2", then "app";
                // after that test becomes "" and the loop ends with null.
                while(!test.Equals("") && ret == null)
                {
                    // get the most restrictive match
                    ret = readFromSource(test);
                    if(ret == null)                              // less restrictive version...
                    {
                        int lastIndex = test.LastIndexOf(m_versioningDelimiter);
                        if(lastIndex > 0)
                            test = test.Substring(0, lastIndex);
                        else
                            test = "";
                    }
                }
                // store in the cache for the next go round
                if(ret != null)
                    writeToCache(original, ret, null);
            }
        }
        else
        {            
            // While the partner reports config loading, the raw key is read once from the source,
            // with no rewriting, no prefix fallback and no cache.
            ret = readFromSource(key);                // test the most restrictive key first
        }
        return ret;
    }
    #region ICollection extentions
    public bool IsReadOnly
    {
        get { return false; }
    }
    #endregion

    /*=============
    *  IDictionary extentions
    *
    ==============*/
    public virtual IDictionaryEnumerator GetEnumerator()
    {
        return m_Source.GetEnumerator();
    }

    public object this[object key]
    {
        get	{ return getValue((string)key); }
        // Writes go to the source, and the whole cache is cleared because any cached full key may
        // have resolved to this one through fallback.
        set	{ writeToSource((string)key, value, null); m_Cache.Clear(); }
    }
		
    public virtual void Remove(object key)
    {
        // Any cached entry may have come from this key through fallback, so the whole cache is
        // cleared.
        m_Source.Remove((string)key);
        m_Cache.Clear();
    }

    public virtual bool Contains(object key)
    {
        // Cache keys are full resolved keys, so a key can count as contained only because an
        // earlier lookup cached it.
        return m_Source.Contains((string)key) || m_Cache.Contains(key);
    }
		
    public virtual void Clear()
    { 
        m_Source.Clear();
        m_Cache.Clear();
    }
		
    public virtual ICollection Values
    {
        get { return m_Source.Values; }
    }
		
    public virtual void Add(object key, object value)
    {
        writeToSource((string)key, value, null);
    }
		
    public virtual ICollection Keys
    {
        get { return m_Source.Keys; }
    }
		
    public bool IsFixedSize
    {
        get { return false; }
    }
		
	
		
    #region ICollection extentions
    public bool IsSynchronized
    {
        get { return true; }
    }
    public virtual int Count
    {
        get { return m_Source.Count; }
    }
    public virtual void CopyTo(Array array, int index)
    {
        m_Source.CopyTo(array, index);
    }
    public object SyncRoot
    {
        get { return this; }
    }
    #endregion
	
    /// <summary>
    /// Both enumerators walk only the source, not the cache.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator()
    {
        return getEnumerator();
    }
}

}
