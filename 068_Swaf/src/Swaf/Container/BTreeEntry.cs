/*
 * Pairs a comparable key with the object stored under it; both can be reassigned, and the
 * constructor checks neither for null.
 */
namespace Swaf.Container {

	using System;

	[Serializable()]
	public class BTreeEntry {
		protected IComparable m_key;
		protected object m_value;

		public BTreeEntry(IComparable key, Object val) {
			m_key = key;
			m_value = val;
		}

		public IComparable Key {
			get {return m_key;}
			set {m_key = value;}
		}
 
		public Object Value {
			get {return m_value;}
			set {m_value = value;}
		}
	}

}
