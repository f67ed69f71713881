/*
 * Mirrors a local FlexiMap across peers through a server state manager. Local put, Add, Clear and
 * indexer writes update the inner map, then send the change under a key prefixed with this
 * instance's random id; reads use only the inner map. updateHandler applies incoming messages from
 * other ids and raises Changed. sync asks peers to publish their whole map, and the first full
 * image that comes back replaces the inner map.
 */
using System;
using System.Collections;

namespace Swaf.Container
{
	public class ServerStateFlexiMap:IMap
	{
		private mapChanged ch;
		public event mapChanged Changed
		{
			[System.Runtime.CompilerServices.MethodImpl(
					System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add { ch += value; }

			[System.Runtime.CompilerServices.MethodImpl(
				System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove { ch -= value; }
		}

		protected		FlexiMap				m_innerMap = new FlexiMap();
		protected		IServerStateManager		m_stateMgr = null;

		/// <summary>
		/// Random per-instance prefix on every outgoing key; it is separate from the id given to
		/// the constructor, which goes only to the state manager.
		/// </summary>
		protected		string					m_id = new Swaf.BGuid.Guid().ToString();
		

		// dirty...but for now if it's not null, we will start accepting full image
		// and will clear out this property...we can't start copying state,
		// unless it's the first Sync
		protected		string					m_lastSyncId = null;
		
		
		/// <summary>
		/// Reserved key suffixes that updateHandler treats as commands rather than as map entries.
		/// </summary>
		protected		static string			s_clearKey = "_____clear_____";
		protected		static string			s_fullImageKey = "_____fullImage_____";
		protected		static string			s_multiXmlKey = "_____multiXml_____";
		protected		static string			s_publishXmlKey = "_____pubXml_____";
		protected		static string			s_publishMapKey = "_____pubMap_____";
		
		protected void updateHandler(string key, object data)
		{
			// Messages whose key starts with this instance's id are its own sends and are ignored;
			// the strip below assumes the sender's id is as long as m_id.
			if(!key.StartsWith(m_id))
			{
				key = key.Substring(m_id.Length);
				bool notify = true;
				
				if(key == s_clearKey)
					m_innerMap.Clear();
				else if(key == s_fullImageKey)
				{
					// Accepted only while a sync is pending; a full image that is not a FlexiMap
					// still ends the pending state, and later images are dropped without notifying
					// Changed.
					if(m_lastSyncId != null)
					{
						FlexiMap tempMap = data as FlexiMap;
						if(tempMap != null)
							m_innerMap = tempMap;
						m_lastSyncId = null;
					}
					else
						notify = false;
				}
				else if(key == s_multiXmlKey)
					m_innerMap.populateFromXml(data.ToString());
				else if (key == s_publishXmlKey)
				{
					// Publish requests are answered rather than applied, so listeners are not
					// notified; the reply carries this instance's id, so it skips its own reply.
					notify = false;
					m_stateMgr.sendMessage(m_id + s_multiXmlKey, m_innerMap.Xml);
				}
				else if (key == s_publishMapKey)
				{
					notify = false;
					m_stateMgr.sendMessage(m_id + s_fullImageKey, m_innerMap);
				}
					
				else
					m_innerMap.put(key, data);
			
				// Listeners get the key with the sender prefix already removed.
				if(ch != null && notify)
					ch(key, data);
			}
		}

		public ServerStateFlexiMap(string id, 
			string multiCastGroupIP, int portNum, int ttlDistance, string cryptoKeyName)
		{
			m_stateMgr = new UdpServerStateManager(id, multiCastGroupIP, portNum, ttlDistance, cryptoKeyName);
			m_stateMgr.registerMessageHandler(new processMessage(updateHandler));
		}

		public void sync()
		{
			// A non-null m_lastSyncId marks the sync as pending until the first full image arrives
			// in updateHandler.
			m_lastSyncId = new Swaf.BGuid.Guid().ToString();
			m_stateMgr.sendMessage(m_id + s_publishMapKey, m_lastSyncId);
		}

		public void put (string nameAddress, object val)
		{
			m_innerMap.put(nameAddress, val);
			m_stateMgr.sendMessage(m_id + nameAddress, val);
		}

		public void put (string nameAddress, object val, object extraInfo)
		{
			m_innerMap.put(nameAddress, val, extraInfo);
			m_stateMgr.sendMessage(m_id + nameAddress, val);
		}

		public object get (string nameAddress, params object[] infoArgs)
		{
			return m_innerMap.get(nameAddress, infoArgs);
		}

		public object get (string nameAddress, object oneArg)
		{
			return m_innerMap.get(nameAddress, oneArg);
		}
		public object get (string nameAddress)
		{
			return m_innerMap.get(nameAddress);
		}

		public bool isGetOnly {get{return false;}}
		public XmlSerializationSupport SerializationSupport {get{return m_innerMap.SerializationSupport;}}
		public string Xml {get{return m_innerMap.Xml;}}
		public string getXml (string options)
		{
			return m_innerMap.getXml(options);
		}
		
		public bool containsField(string nameAddress)
		{
			return m_innerMap.containsField(nameAddress);
		}

		public void Add(object key, object value)
		{
			m_innerMap.Add(key, value);
			m_stateMgr.sendMessage(m_id + key.ToString(), value);
		}

		public void Clear()
		{
			m_innerMap.Clear();
			m_stateMgr.sendMessage(m_id + s_clearKey, "");
		}

		public bool Contains(object key)
		{
			return m_innerMap.Contains(key);
		}

		public IDictionaryEnumerator GetEnumerator()
		{
			return m_innerMap.GetEnumerator();
		}

		public bool IsFixedSize {get{return false;}}
		public bool IsReadOnly {get{return false;}}

		public ICollection Keys {get{return m_innerMap.Keys;}}
		/// <summary>
		/// Removal changes only the local map; no message is sent.
		/// </summary>
		public void Remove(object key)
		{
			m_innerMap.Remove(key);
		}

		public ICollection Values {get{return m_innerMap.Values;}}

		public object this[string nameAddress, object oneArg]
		{
			get { return ((INameAddressSupport)this).get(nameAddress, oneArg); }
			// The setter ignores oneArg and broadcasts through put.
			set { ((INameAddressSupport)this).put(nameAddress, value); }
		}

		public object this[object key] 
		{
			get {return m_innerMap[key];}
			set { m_innerMap[key] = value;
				m_stateMgr.sendMessage(m_id + key.ToString(), value);
			}
		}

		public void CopyTo(Array array, int index)
		{
			m_innerMap.CopyTo(array, index);
		}

		public int Count{get{return m_innerMap.Count;}}
		public bool IsSynchronized {get{return false;}}
		public object SyncRoot {get{return this;}}

		System.Collections.IEnumerator IEnumerable.GetEnumerator()
		{
			return m_innerMap.GetEnumerator();
		}
	}
}
