/*
 * Holds one key/value pair stored in a BTree. Both parts are mutable, so a value can be replaced
 * in place.
 */
using System;

namespace Swaf.Container
{
	/// <summary>
	/// Summary description for BTreeEntry.
	/// </summary>
	[Serializable]
	public class BTreeEntry
	{
		protected IComparable m_key;
		protected object m_value;
		public BTreeEntry(IComparable key, object val)
		{
			m_key = key;
			m_value = val;
		}
		public IComparable Key
		{
			get { return m_key; }
			set { m_key = value; }
		}
		public Object Value
		{
			get { return m_value; }
			set { m_value = value; }
		}
	}
}
