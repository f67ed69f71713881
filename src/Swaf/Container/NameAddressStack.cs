using System;
using System.Collections;

namespace Swaf.Container
{

	/// <summary>
	/// Implements a stack of INameAddressSupport objects
	/// where a get operation will check each INamedAddress object in
	/// the stack calling 'containsField' on it; if true
	/// the get method will be delegated to that member,
	/// otherwise the next object in the stack will be checked
	/// until there is no more objects on the stack. If nothing
	/// is found a null is returned.
	/// 
	/// The 'put' method works similarly but it always delegates
	/// the 'put' call, thus will always attempt to put in the
	/// last member of the stack;  This is the case so that the
	/// each overriden layer can 'put' the value and maintain
	/// the overidden state.  This is a 'lleady' implementation
	/// that should be teased out to seperate classes one day.
	/// It seems to work for now.
	/// </summary>
	[Serializable]
	public class NameAddressStack : INameAddressSupport
	{
		/// <summary>
		/// Index 0 is the bottom layer. The last element is the top and is always searched first.
		/// </summary>
		protected IList m_stack = new ArrayList();

		//Ensure that given Stack overrides null values
		public NameAddressStack(params INameAddressSupport[] ns)
		{
			// Nulls are skipped here so later casts never see one; push does not filter them.
			foreach (INameAddressSupport el in ns)
			{
				if (el != null)
					m_stack.Add(el);
			}
		}

		public NameAddressStack push(INameAddressSupport el)
		{
			m_stack.Add(el);
			return this;
		}

		public void pop()
		{
			// Popping an empty stack throws ArgumentOutOfRangeException.
			m_stack.RemoveAt(m_stack.Count-1);
		}

		//------------------------------------//
		// INameAddressSupport Implementation //
		//------------------------------------//

		public bool containsField(string nameAddress)
		{
			// Searching top-down lets upper layers override lower ones.
			for (int i = m_stack.Count-1; i >= 0; i--)
			{
				if (((INameAddressSupport)m_stack[i]).containsField(nameAddress))
					return true;
			}

			return false;
		}

		public bool isGetOnly
		{
			get
			{
				// An empty stack reports itself as get-only.
				if (m_stack.Count > 0)
					return ((INameAddressSupport)m_stack[m_stack.Count-1]).isGetOnly;
			
				return true;
			}
		}

		public XmlSerializationSupport SerializationSupport
		{
			get
			{
				return XmlSerializationSupport.None;
			}
		}

		public void put(string nameAddress, object val, object extraInfo)
		{
			// Put to the top?
			Exception last = null;
			for (int i = m_stack.Count - 1; i >= 0; i--)
			{
				try
				{
					((INameAddressSupport)m_stack[m_stack.Count-1]).put(nameAddress,val,  extraInfo);
					last = null;
					break;
				}
				catch (Exception e)
				{
					last = e;
				}
			}


			// On an empty stack the loop never runs, last stays null and the put is dropped
			// without error.
			if (last != null)
			{
                throw new BaseException(string.Format("Unable to 'put' in NameAddressStack.  Key: {0}", nameAddress), last);
			}
		}

		/// <summary>
		/// Walks top-down and stops at the first layer that accepts the value. If all of them
		/// throw, the bottom layer's exception becomes the inner exception.
		/// </summary>
		void INameAddressSupport.put(string nameAddress, object val)
		{
			Exception last = null;
			for (int i = m_stack.Count - 1; i >= 0; i--)
			{
				try
				{
					((INameAddressSupport)m_stack[i]).put(nameAddress, val);
					last = null;
					break;
				}
				catch (Exception e)
				{
					last = e;
				}
			}

			if (last != null)
			{
                throw new BaseException(string.Format("Unable to 'put' in NameAddressStack.  Key: {0}", nameAddress), last);
			}
		}

		public string getXml(string options)
		{
			return null;
		}

		/// <summary>
		/// The first layer that claims the name answers, even with null. Null also comes back when
		/// no layer has the name.
		/// </summary>
		public object get(string nameAddress)
		{
			for (int i = m_stack.Count-1; i >= 0; i--)
			{
				if (((INameAddressSupport)m_stack[i]).containsField(nameAddress))
					return ((INameAddressSupport)m_stack[i]).get(nameAddress);
			}
			return null;
		}

		object INameAddressSupport.get(string nameAddress, object oneArg)
		{
			for (int i = m_stack.Count-1; i >= 0; i--)
			{
				if (((INameAddressSupport)m_stack[i]).containsField(nameAddress))
					return ((INameAddressSupport)m_stack[i]).get(nameAddress, oneArg);
			}
			return null;
		}

		object INameAddressSupport.get(string nameAddress, params object[] infoArgs)
		{
			for (int i = m_stack.Count-1; i >= 0; i--)
			{
				if (((INameAddressSupport)m_stack[i]).containsField(nameAddress))
					return ((INameAddressSupport)m_stack[i]).get(nameAddress, infoArgs);
			}
			return null;
		}

		public string Xml
		{
			get
			{
				return null;
			}
		}

		//---------------------------------//
		// IEnumerator Implementation
		//---------------------------------//

		public System.Collections.IEnumerator GetEnumerator()
		{
			// Enumerates only the bottom layer and throws on an empty stack.
			return ((System.Collections.IEnumerable)m_stack[0]).GetEnumerator();
		}
	}
}
