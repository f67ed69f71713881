/*
 * Holds a named key as a type string, an array of key parts and a persist flag, all fixed at
 * construction. The array is stored and returned by reference, so callers share it.
 */
using System;


namespace Swaf.Crypto
{
	/// <summary>
	/// Implements IKeyInfo
	/// </summary>
	public class KeyInfo : IKeyInfo
	{
		protected string m_name;
		protected string m_type;
		protected object[] m_key;
		protected bool m_persist;
		
		public KeyInfo(string name, string type, object[] key, bool persist)
		{
			m_name=name;
			m_type=type;
			m_key=key; 
			m_persist=persist;
		}
			
		public object[] Key { get { return m_key; } }
		public string Name { get { return m_name; } }
		public string Type { get { return m_type; } }
		public bool Persist { get { return m_persist; } }
	}

}
