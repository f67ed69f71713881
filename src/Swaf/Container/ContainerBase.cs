/*
 * Base for containers addressed by dotted name paths. The first segment picks an entry in the
 * field dictionary, and the rest of the path is passed to that entry when it supports name
 * addressing itself. Subclasses decide which names may be used and whether a field's node may be
 * replaced, and both put and get throw for a name that is not allowed. New entries are built by
 * the node factory from a pattern taken from extraInfo or defaultNodeInfo. NodeExpiring lets
 * listeners veto the expiry of a node's contents through the cancel flag.
 */
using System;
using System.Collections;

namespace Swaf.Container
{
	[Serializable]
	public abstract class ContainerBase : INameAddressSupport, IEnumerable
	{
		#region Members
		protected IDictionary m_fields;
		
		[NonSerialized]
		private static IClassFactory s_nodeFactory = null;
		#endregion

		public event ExpirationNotification NodeExpiring;

		public void raiseNodeExpiringEvent(object content, ref bool cancel)
		{
			if (NodeExpiring != null)
			{
				NodeExpiring(content, ref cancel);
			}
		}

		public ContainerBase()
		{
			m_fields = new ThreadSafeHashtable();
		}

		/// <summary>
		/// When reuseDictionary is true, the given dictionary becomes the store itself, so later
		/// changes show in both. Otherwise each entry is copied through put, with keys converted to
		/// strings and checked by canUseField.
		/// </summary>
		public ContainerBase(IDictionary baseStore, bool reuseDictionary)
		{
			m_fields = new ThreadSafeHashtable();
			if (reuseDictionary)
			{
				m_fields = baseStore;
			}
			else
			{
				foreach (DictionaryEntry de in baseStore)
				{
					put(de.Key.ToString(), de.Value);
				}
			}
		}

		public void put(string nameAddress, object val)
		{
			put(nameAddress, val, null);
		}

		public virtual void put(string nameAddress, object val, object extraInfo)
		{
			bool doPut = true;

			string key = NameAddress.getFirstAddress(nameAddress);

			if (canUseField(key))
			{
				// A node is built only when extraInfo is given or the key has no value yet. With
				// no pattern, createNewElement returns the value itself, so put("a", 5) on an
				// empty container stores 5. For a deeper address such as "a.b", the rest is passed
				// on only if the stored entry supports name addressing; otherwise the value
				// overwrites the entry.
				if (extraInfo != null || m_fields[key] == null)
				{
					if (canChangeBizFieldType(key))
					{
						string keyInfo = defaultNodeInfo();

						if (extraInfo != null)
						{
							keyInfo = extraInfo.ToString();
						}

						object obj = createNewElement(key, keyInfo, val);

						if (obj is ICatalog)
						{
							((ICatalog)obj).catalogName = nameAddress;
						}

						if (obj is IExpireNode)
						{
							((IExpireNode)obj).container = this;
						}

						// A null from the factory falls back to storing the raw value.
						if (obj == null)
						{
							m_fields[key] = val;
						}
						else
						{
							m_fields[key] = obj;    
						}

						if (NameAddress.isSingleAddress(nameAddress))
						{
							doPut = false;
						}
					}
				}

				if (doPut)
				{
					object objResult = m_fields[key];

					if (objResult is INameAddressSupport && !NameAddress.isSingleAddress(nameAddress))
					{
						INameAddressSupport na = (INameAddressSupport)objResult;
						na.put(NameAddress.getRemainingAddress(nameAddress), val, infoForField(key));
					}
					else
					{
						m_fields[key] = val;
					}
				}
			}
			else
			{
				throw new Swaf.BaseException(string.Format("Inapropriate to try and access field '{0}'", nameAddress));
			}
		}

		public virtual object get(string nameAddress, object oneArg)
		{
			return get(nameAddress, new object[] { oneArg });
		}

		public virtual object get(string nameAddress)
		{
			return get(nameAddress, new object[0]);
		}

		public virtual object get(string nameAddress, params object[] infoArgs)
		{
			if (nameAddress == null)
			{
				return this;
			}

			string key = NameAddress.getFirstAddress(nameAddress);

			if (canUseField(key))
			{
				object objResult = m_fields[key];

				if (objResult is INameAddressSupport)
				{
					INameAddressSupport na = (INameAddressSupport)objResult;

					// When the subclass supplies info for the field, that info goes first in the
					// arguments passed down the path, ahead of the caller's own.
					object infoField = infoForField(key);
					object[] args = null;
					
					if(infoField != null)
					{
						args = new object[infoArgs.Length + 1];
						args[0] = infoForField(key);
						Array.Copy(infoArgs, 0, args, 1, infoArgs.Length);
					}
					else
					{
						args = infoArgs;
					}
				
					return na.get(NameAddress.getRemainingAddress(nameAddress), args);
				}

				return objResult;
			}
			else
			{
				throw new BaseException(string.Format("Inapropriate to try and access field '{0}'", nameAddress));
			}
		}

		public virtual bool isGetOnly
		{
			get { return false; }
		}

		public virtual Swaf.Container.XmlSerializationSupport SerializationSupport
		{
			get
			{
				return XmlSerializationSupport.None;
			}
		}

		public virtual string Xml
		{
			get
			{
				return null;
			}
		}

		public virtual string getXml(string options)
		{
			return null;
		}

		protected abstract bool canUseField(string name);

		protected abstract bool canChangeBizFieldType(string name);

		public virtual bool containsField(string nameAddress)
		{
			if (NameAddress.isSingleAddress(nameAddress))
			{
				// Checks only that keys exist, without consulting canUseField. A missing first
				// entry gives false.
				return m_fields.Contains(nameAddress);
			}

			INameAddressSupport objResult = (INameAddressSupport)m_fields[NameAddress.getFirstAddress(nameAddress)];

			if (objResult != null)
			{
				return objResult.containsField(NameAddress.getRemainingAddress(nameAddress));
			}

			return false;
		}

		protected static IClassFactory nodeFactory
		{
			get
			{
				// Resolved on first use from the current application and cached statically.
				// resetClassFactoryReferences clears it so the next use looks it up again.
				if (s_nodeFactory == null)
				{
					s_nodeFactory = Application.currentApp.factories[s_defaultFactoryKey];
				}

				return s_nodeFactory;
			}
		}

		public static void resetClassFactoryReferences()
		{
			s_nodeFactory = null;
		}

		[NonSerialized]
		protected static string s_defaultFactoryKey = "GeneralContainerNodes";

		protected virtual object createNewElement(string keyName, string pattern, object extraInfo)
		{
			if (nodeFactory != null && pattern != null)
			{
				return nodeFactory.createFromPattern(pattern, extraInfo);
			}
			else
			{
				return extraInfo;
			}
		}

		protected virtual object infoForField(string name)
		{
			return null;
		}

		protected virtual string defaultNodeInfo()
		{
			return null;
		}

		public override string ToString()
		{
			string xml = this.Xml;

			if (xml == null)
			{
				return base.ToString();
			}
			else
			{
				return xml;
			}
		}

		#region IEnumerable Members
		public virtual IEnumerator GetEnumerator()
		{
			return m_fields.GetEnumerator();
		}
		#endregion
	}
}
