/*
 * Layers several name-address sources into one, with the most recently pushed layer taking
 * precedence. Lookups scan from the top of the stack down and delegate to the first layer whose
 * containsField accepts the name, returning null if none does. Puts instead try each layer from
 * the top down and stop at the first one that does not throw. push and pop add and drop the top
 * layer.
 */
namespace Alronex.Container
{
	using System;
	using System.Collections;
	using System.Xml;
	using Alronex;

	[Serializable]
	public class NameAddressStack : INameAddressSupport, IEnumerable
	{
		public NameAddressStack(params INameAddressSupport[] ns)
		{
			// Null sources are dropped. The rest are kept in argument order, so the last one given
			// is searched first.
			foreach (INameAddressSupport nas in ns)
				if (nas != null)
					m_stack.Add(nas);
		}

		public NameAddressStack push(INameAddressSupport el)
		{
			m_stack.Add(el);
			return this;
		}

		public void pop()
		{
			// Drops the top layer. On an empty stack, ArrayList.RemoveAt throws
			// ArgumentOutOfRangeException.
			m_stack.RemoveAt(m_stack.Count - 1);
		}

		#region INameAddressSupport implementation
		public bool containsField(string nameAddress)
		{
			for (int i = m_stack.Count - 1; i >= 0; i--)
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
				// Uses the top layer's setting, and an empty stack counts as get-only.
				if (m_stack.Count > 0)
					return ((INameAddressSupport)m_stack[m_stack.Count - 1]).isGetOnly;
				return true;
			}
		}

		public XmlSerializationSupport SerializationSupport
		{
			get { return XmlSerializationSupport.None; }	// unknown, so cannot serialize this
		}

		public void put(string nameAddress, object val, object extraInfo)
		{
			// exceptions may have been thrown while doing get for instances.
			Exception ex = null;
			int index;
			// Each failure is remembered and the next lower layer tried, while a success clears
			// it. If every layer throws, the bottom layer's exception becomes the inner exception.
			// With no layers the loop never runs and the put is silently dropped.
			for (index = m_stack.Count - 1; index >= 0; index--)
			{
				try
				{
					((INameAddressSupport)m_stack[index]).put(nameAddress, val, extraInfo);
					ex = null;
					break;
				}
				catch (Exception tempEx)
				{
					ex = tempEx;
					continue;
				}
			}
			if (ex != null)
				throw new BaseException(
					string.Format("Unable to 'put' in NameAddressStack.  Key: {0}", nameAddress), ex);
		}

		void INameAddressSupport.put(string nameAddress, object val)
		{
			// exceptions may have been thrown while doing get for instances.
			Exception ex = null;
			int index;
			for (index = m_stack.Count - 1; index >= 0; index--)
			{
				try
				{
					((INameAddressSupport)m_stack[index]).put(nameAddress, val);
					ex = null;
					break;
				}
				catch (Exception tempEx)
				{
					ex = tempEx;
					continue;
				}
			}
			if (ex != null)
				throw new BaseException(
					string.Format("Unable to 'put' in NameAddressStack.  Key: {0}", nameAddress), ex);
		}

		public string getXml(string options)
		{
			return null;
		}

		public object get(string nameAddress)
		{
			for (int i = m_stack.Count - 1; i >= 0; i--)
			{
				if (((INameAddressSupport)m_stack[i]).containsField(nameAddress))
					return ((INameAddressSupport)m_stack[i]).get(nameAddress);
			}
			return null;
		}

		object INameAddressSupport.get(string nameAddress, object oneArg)
		{
			for (int i = m_stack.Count - 1; i >= 0; i--)
			{
				if (((INameAddressSupport)m_stack[i]).containsField(nameAddress))
					return ((INameAddressSupport)m_stack[i]).get(nameAddress, oneArg);
			}
			return null;
		}

		object INameAddressSupport.get(string nameAddress, params object[] infoArgs)
		{
			for (int i = m_stack.Count - 1; i >= 0; i--)
			{
				if (((INameAddressSupport)m_stack[i]).containsField(nameAddress))
					return ((INameAddressSupport)m_stack[i]).get(nameAddress, infoArgs);
			}
			return null;
		}

        public string Xml
        {
            get { return null; }
        }
		#endregion IINameAddressSupport

		#region IEnumerable implementation
		public IEnumerator GetEnumerator()
		{
			ArrayList all = new ArrayList();
			// Concatenates the items of each non-null layer from bottom to top. An item present in
			// two layers therefore appears twice, in the reverse of lookup precedence.
			foreach (object layer in m_stack)
				if (layer != null)
					foreach (object item in (IEnumerable)layer)
						all.Add(item);
			return all.GetEnumerator();
		}
		#endregion IEnumerable

		protected IList m_stack = new ArrayList();
	}
}
