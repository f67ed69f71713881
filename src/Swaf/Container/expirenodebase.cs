/*
 * Holds one value and passes name-address reads and writes through to it when that value supports
 * name addressing itself; a null address reads or replaces the value directly. clear() ends the
 * node's life: with a ContainerBase container it raises that container's expiring event, whose
 * handlers may keep the value, and otherwise it disposes the value if it is IDisposable.
 * Subclasses can override check(), which does nothing here.
 */
using System;
using System.Collections;

namespace Swaf.Container
{

	#region ExpireNodeBase Class
///<summary>
/// Used to store a single <see cref="Swaf.Container.ExpireNode"/> item within <see cref="Swaf.Container.ExpireNodeDictionary"/>
	///</summary>
  [Serializable]
	abstract public class ExpireNodeBase : INameAddressSupport, IEnumerable, IExpireNode
	{
	
		protected object m_value;
    protected bool m_isExpired = false;
    protected INameAddressSupport m_container = null;
		
		#region constructors
		public ExpireNodeBase(){}
		#endregion
		
		#region implements INameAddressSupport
		public virtual void put(string nameAddress, Object val)
		{
			// A null address replaces the stored value; any other address only reaches the value
			// when it supports name addressing, and is ignored otherwise.
			if(nameAddress == null) m_value = val;
			else if(m_value != null && m_value is INameAddressSupport)
				((INameAddressSupport) m_value).put(nameAddress, val);
		}
    void INameAddressSupport.put(string nameAddress, object val, object extraInfo)
    {
        this.put(nameAddress, val);
    }

    public Object get(string nameAddress, Object oneArg) { return get(nameAddress, new Object[] {oneArg}); }
    public Object get(string nameAddress) { return get(nameAddress, new object[]{}); }
		
		public virtual Object get(string nameAddress, params Object[] infoArgs)
		{
			// A name-addressable value receives even a null address, so it decides what comes
			// back; the raw value is returned only when it is not name-addressable.
			if(nameAddress == null && !(m_value is INameAddressSupport)) return m_value;
			else if(m_value != null && m_value is INameAddressSupport)
				return ((INameAddressSupport) m_value).get(nameAddress, infoArgs);
			else return null;
		}
    public bool isGetOnly { get { return false; }}
    public XmlSerializationSupport SerializationSupport {get {return XmlSerializationSupport.None; }}
    public string Xml { get { return null; }}

    public string getXml(string options) { return null;}

    public bool containsField(string nameAddress)
		{ 
			if(nameAddress != null && m_value != null && m_value is INameAddressSupport)
				return ((INameAddressSupport)m_value).containsField(nameAddress);
			else
				return false;
		}
		#endregion
		
    #region clear
		
    public virtual void clear()
    {
      bool suppressClearCall=false;

      // With a ContainerBase container the value is not disposed here; the expiring event handlers
      // get it and may set suppressClearCall to keep the node alive.
      if(m_container != null && m_container is Swaf.Container.ContainerBase)
      {
          ((ContainerBase)m_container).raiseNodeExpiringEvent(m_value, ref suppressClearCall);

      }
      else
      {
          try
          {
              // A failing Dispose is only traced at verbose level, and clearing still goes on
              // below.
              if (m_value is IDisposable) ((IDisposable)m_value).Dispose();
          }
          catch (Exception ex)
          {
              //Just writes to the trace logger.
              Application.currentApp.Trace.write(Logging.TraceLevels.Verbose, "Unable to dispose of object {0} from ExpireNode.",
                  m_value.GetType().Name);
          }
      }
      // Only when no handler suppressed the clear is the value dropped and the node marked
      // expired; otherwise isExpired stays false.
      if(! suppressClearCall)
      {
          m_value = null;
          m_isExpired = true;
      }
    }
    #endregion

    #region check
    public virtual void check() {}
    #endregion
		
		#region properties
		public bool isExpired { get { return m_isExpired; } }
    public INameAddressSupport container { get { return m_container; } set { m_container = value; } }

		#endregion
		#region implements IEnemuberable
		public IEnumerator GetEnumerator()
		{
			// Returns null, not an empty enumerator.
			return null;
		}
		#endregion

  } //class ExpireNodeBase
  #endregion

}
