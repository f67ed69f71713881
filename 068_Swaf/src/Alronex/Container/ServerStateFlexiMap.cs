using System;
using System.Collections;
using System.Xml;

// Server state map that is backed by a FlexiMap 
// and provides a mechanism whereby the server
// state will be synchronized to another, if that
// server exists.
namespace Alronex.Container
{
	/// <summary>
	/// Every write is sent over multicast with this node's id in front of the key; incoming
	/// messages that start with our own id are ignored.
	/// </summary>
	public class ServerStateFlexiMap : IMap
	{
		protected FlexiMap m_innerMap = new FlexiMap();
		// state manager to use
		protected IServerStateManager m_stateMgr;
		/// <summary>
		/// This id is created for each instance and not taken from the constructor argument, so it
		/// is the prefix that is stripped from other nodes' messages.
		/// </summary>
		protected string m_id = new Alronex.BGuid.Guid().ToString();
		// keys to use for special menaings 
        protected static string s_clearKey="_____clear_____";
        protected static string s_fullImageKey="_____fullImage_____";
        protected static string s_multiXmlKey="_____multiXml_____";
        protected static string s_publishXmlKey="_____pubXml_____";
        protected static string s_publishMapKey="_____pubMap_____";
		// pass in the id of this node and the multicast settings
        public ServerStateFlexiMap(string id, string multiCastGroupIP, int portNum, int ttlDistance, string cryptoKeyName)
        {
			m_stateMgr = new UdpServerStateManager(id,multiCastGroupIP,portNum,ttlDistance,cryptoKeyName);
			// all state managers are supposed to udpate state, but some may require that we do a sync to be sure
			m_stateMgr.registerMessageHandler(new processMessage(this.updateHandler));
		}
		// protected last sync id that we sent
		protected string m_lastSyncId;

		// action to perform when we receive an adjustment
		protected void updateHandler(string key, object data)
		{
			// only do this if not my message
			if(!key.StartsWith(m_id))
			{
				// strip off the message id
				key = key.Substring(m_id.Length);
			
				// default to calling the delegate
				bool bCallDel = true;
				// is this a clear request
				if(key == s_clearKey)
				{
					// go ahead and clear my state
					m_innerMap.Clear();
				}
				// is this a full update?
				else if(key == s_fullImageKey)
				{
					// A full image is accepted only while our own sync request is still
					// outstanding, and only once per request; unsolicited images are dropped.
					if(m_lastSyncId != null)
					{
						FlexiMap fm = data as FlexiMap;
						if(fm != null)
						{
							// we just replace our map with this one
							m_innerMap = fm;
						}
						// only need do this once
						m_lastSyncId = null;
					}
					else
					{
						bCallDel = false;
					}
				}
				// is this a multi update?
				else if(key == s_multiXmlKey)
				{
					// just send the data to it c'tor
					m_innerMap.populateFromXml(data.ToString());
				}
				// is it a request for our image?
				else if(key == s_publishXmlKey)
				{
					bCallDel = false;
					// Answers a publish request with the XML form of the map, which other nodes
					// merge through populateFromXml.
					m_stateMgr.sendMessage(m_id+s_multiXmlKey,m_innerMap.Xml);
				}
				// is it a request for our map
				else if(key == s_publishMapKey)
				{
					bCallDel = false;
					m_stateMgr.sendMessage(m_id+s_fullImageKey,m_innerMap);
				}
				// else it is a single update
				else
				{
					// A plain update is stored without sending it again, so updates do not loop
					// between nodes.
					m_innerMap.put(key,data);
				}

				// alert user
				if(Changed != null)
				{
					if(bCallDel)
					{
						Changed(key,data);
					}
				}
			}
		}

		// send all this state to remote
		public void sync()
		{
			// send back a full image notification
			m_lastSyncId = new Alronex.BGuid.Guid().ToString();
			// Asks other nodes to send their whole map; the id only marks that a sync is pending.
			m_stateMgr.sendMessage(m_id+s_publishMapKey,m_lastSyncId);
		}
		// event for when our state changes
		public event mapChanged Changed;

#region IMap methods
		public void put(string nameAddress,object val)
		{
			m_innerMap.put(nameAddress,val);
			// now broadcast to the others
			m_stateMgr.sendMessage(m_id+nameAddress,val);
		}
		
		// make a relative name put
		public void put(string nameAddress,object val, object extraInfo)
		{
			// The extra info applies only to the local map; remote nodes receive the plain value.
			m_innerMap.put(nameAddress,val,extraInfo);
			// broadcast without extra info
			m_stateMgr.sendMessage(m_id+nameAddress,val);
		}
		
		public object get(string nameAddress, params object[] infoArgs)
		{
			return m_innerMap.get(nameAddress,infoArgs);
		}
		
		public object get(string nameAddress, object oneArg)
		{
			return m_innerMap.get(nameAddress,oneArg);
		}
		
		public object get(string nameAddress)
		{
			return m_innerMap.get(nameAddress);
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
				return m_innerMap.SerializationSupport;
			}
		}

		public string Xml
		{
			get
			{
				return m_innerMap.Xml;
			}
		}

		public string getXml(string options)
		{
			return m_innerMap.getXml(options);
		}

		public bool containsField(string nameAddress)
		{
			return m_innerMap.containsField(nameAddress);
		}
#endregion
	#region IDictionary members
		// add a nameAddress (for querying) and an object
		// to the map
		public void Add(object key, object value)
		{
			m_innerMap.Add(key,value);
			// broadcast without extra info
			m_stateMgr.sendMessage(m_id+key.ToString(),value);
		}
		// clear the map
		public void Clear()
		{
			m_innerMap.Clear();
			// tell others about this clear
			m_stateMgr.sendMessage(m_id+s_clearKey,"");
		}
		// test for key
		public bool Contains(object key)
		{
			return m_innerMap.Contains(key);
		}
		// get ennumerator for the map
		public IDictionaryEnumerator GetEnumerator()
		{
			return m_innerMap.GetEnumerator();
		}
		// false
		public bool IsFixedSize
		{
			get
			{
				return false;
			}
		}
		// false
		public bool IsReadOnly
		{
			get
			{
				return false;
			}
		}
		// get the ICollectin of IDictionary keys
		public ICollection Keys
		{
			get
			{
				return m_innerMap.Keys;
			}
		}
		// remove a key from the map
		public void Remove(object key)
		{
			// Removal is local only and is not sent to other nodes, so they keep the key.
			m_innerMap.Remove(key);
		}
		// gets ICollection fo values in the map
		public ICollection Values
		{
			get
			{
				return m_innerMap.Values;
			}
		}
		// get or set an item by indexed item
		public object this[object key]
		{
			// gets a name/value pair
			get
			{
				return m_innerMap[key];
			}
			set
			{
				m_innerMap[key] = value;
				// broadcast without extra info
				m_stateMgr.sendMessage(m_id+key.ToString(),value);
			}
		}
	#endregion

	#region ICollection
		// copy the map to an existing Array starting at a defined index
		public void CopyTo(Array array, int index)
		{
			m_innerMap.CopyTo(array,index);
		}

		// get a count fo the items in the map
		public int Count
		{
			get
			{
				return m_innerMap.Count;
			}
		}

		// get whether this map is multithread capable
		public bool IsSynchronized
		{
			get
			{
				return false;
			}
		}
		// get an object to synchronize on if we are multithreaded
		public object SyncRoot
		{
			get
			{
				// Locks on the wrapper and not on the inner map, because a full-image update can
				// replace the inner map.
				return this;
			}
		}
	#endregion
		System.Collections.IEnumerator 
			System.Collections.IEnumerable.GetEnumerator() { return m_innerMap.GetEnumerator(); }
	}
}
