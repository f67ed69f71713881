/*
 * Wraps another name-address container so callers can treat either the root itself or one value
 * looked up from it by a reference path as a node. The target is resolved lazily through the
 * Reference property and cached in m_referenced. Every get, put, containsField and XML call then
 * forwards to that target when it supports INameAddressSupport, and otherwise returns a neutral
 * value: null, false or an empty string. An empty name address means the node itself, so get
 * returns the target and containsField reports whether it is non-null.
 */
using System.Xml;
using System.Xml.XPath;
using Swaf;

namespace Swaf.Container
{
	public class ModelReferenceNode : INameAddressSupport, System.Collections.IEnumerable
	{
		public ModelReferenceNode(INameAddressSupport root, string rootReference)
		{
			m_root = root;
			m_rootReference = rootReference;
		}

		public ModelReferenceNode(INameAddressSupport root)
		{
			m_root = root;
		}
 
		/// <summary>
		/// A null lookup result is not cached, because the null check reruns the resolution; a
		/// reference that resolves to null is therefore looked up again on every access.
		/// </summary>
		protected object Reference
		{
			get
			{
				//caching used so as to only do the resolution once, which is important
				//if one wants to display this node later on - WebGrid did this so it tended
				//to resolve the root reference multiple times and was slow
				if (m_referenced == null)
				{
					if (m_rootReference != null)
						m_referenced = m_root.get(m_rootReference);
					else
						m_referenced = m_root;
				}

				return m_referenced;
			}
		}

		public bool containsField(string nameAddress)
		{
			object refer = Reference;
			INameAddressSupport nas = null;
			if(refer is INameAddressSupport)
				nas = (INameAddressSupport)refer;
				
			if (nameAddress == null || nameAddress.Length==0)
			{
				return refer != null;
			}
			
			if(nas == null)
				return false;

			return nas.containsField(nameAddress);
		}

		public bool isGetOnly
		{
			get
			{
				return false;
			}
		}

		public XmlSerializationSupport SerializationSupport
		{
			get 
			{
				return XmlSerializationSupport.SupportsFullSerialization;
			}
		}

		public void put(string nameAddress, object val, object extraInfo)
		{
			if(Reference is INameAddressSupport)
				((INameAddressSupport)Reference).put(nameAddress, val, extraInfo);
		}

		/// <summary>
		/// Explicit interface implementation, so the two-argument put is reachable only through an
		/// INameAddressSupport reference.
		/// </summary>
		void INameAddressSupport.put(string nameAddress, object val)
		{
			if(Reference is INameAddressSupport)
				((INameAddressSupport)Reference).put(nameAddress, val);
		}

		public string getXml(string options)
		{
			if(Reference is INameAddressSupport)
				return ((INameAddressSupport)Reference).getXml(options);

			return "";
		}

		public object get(string nameAddress, object oneArg)
		{
			return this.get(nameAddress, new object[]{oneArg});
		}

		public object get(string nameAddress)
		{
			return this.get(nameAddress, new object[0]);
		}

		/// <summary>
		/// The one-argument and no-argument overloads wrap their arguments into an array and end up
		/// here.
		/// </summary>
		public object get(string nameAddress, params object[] infoArgs)
		{
			if (nameAddress == null || nameAddress.Length == 0)
			{
				return Reference;
			}

			if(Reference is INameAddressSupport)
				return ((INameAddressSupport)Reference).get(nameAddress, infoArgs);

			return null;
		}
		
		public string Xml
		{
			get
			{
				if(Reference is INameAddressSupport)
					return ((INameAddressSupport)Reference).Xml;

				return "";
			}
		}

		public System.Collections.IEnumerator GetEnumerator()
		{
			return null;
		}


		protected INameAddressSupport m_root;
		protected string m_rootReference;
		protected object m_referenced;

	}
}
