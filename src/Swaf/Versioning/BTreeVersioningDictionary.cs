/*
 * Supplies the four storage hooks of the base versioning dictionary, backed by one BTreeDictionary
 * as the source and another as the cache. The base lookup resolves a key, tries the cache, then
 * narrows the key through the source and caches any hit. Every IDictionary override here only
 * delegates to the base.
 */
using System;
using System.Collections;

using Swaf.Container;

namespace Swaf.Versioning
{
	/// <summary>
	/// BTreeDictionary based Versioning Dictioary
	/// </summary>
	public class BTreeVersioningDictionary : BaseVersioningDictionary 
	{
		/// <summary>
		/// Source and cache are separate BTreeDictionary instances, so cached entries are not
		/// visible through Keys, Values or Count.
		/// </summary>
		public BTreeVersioningDictionary()
		{
			m_Source=new BTreeDictionary();
			m_Cache=new BTreeDictionary();
		}
		protected override object readFromCache(string key)
		{
			// The base lookup treats a null result as a cache miss and then searches the source.
			return (object)m_Cache[key];
		}
		protected override void writeToCache(string key, object value,object extraInfo)
		{
			// extraInfo is ignored; the base always passes null here.
			m_Cache[key]=value;
		}
		protected override object readFromSource(string key)
		{
			return (object)m_Source[key];
		}
		protected override void writeToSource(string key, object value,object extraInfo)
		{
			// The base indexer clears the cache after this write, but Add does not.
			m_Source[key] = value;
		}
		public override void Remove(object key)
		{
			base.Remove (key);
		}
		public override bool Contains(object key)
		{
			return (base.Contains (key));
		}
		public override void Clear()
		{
			base.Clear ();
		}
		public override ICollection Values
		{
			get
			{
				return (base.Values);
			}
		}
		public override void Add(object key, object value)
		{
			base.Add (key, value);
		}
		public override ICollection Keys
		{
			get
			{
				return (base.Keys);
			}
		}
		public override int Count
		{
			get
			{
				return (base.Count);
			}
		}
		public override void CopyTo(Array array, int index)
		{
			base.CopyTo (array, index);
		}
	
	}
}
