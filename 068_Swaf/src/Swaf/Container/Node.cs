/*
 * Holds a single value that can expire, with a subclass that expires it after a time span. A get
 * or put with a null name acts on the held value itself, while named ones are forwarded only when
 * the value supports name addressing. If the node's container is a ContainerBase, clearing raises
 * that container's expiring event, which can veto removal. Otherwise clearing disposes the value;
 * unless removal was vetoed, it then drops the value and marks the node expired. The timed node
 * computes a deadline in ticks at construction, and check compares the clock against it. For
 * sliding nodes, every get or put pushes the deadline forward.
 */
using System;
using System.Text.RegularExpressions;
using System.Xml;
using Swaf.Cmn;

namespace Swaf.Container
{
	/// <summary>
	/// Summary description for ValueNode.
	/// </summary>
	public abstract class ExpireNodeBase : INameAddressSupport, System.Collections.IEnumerable, IExpireNode
	{
		#region class constructors
		/// <summary>
		/// Set only by clear, and only when removal was not skipped; nothing resets it to false.
		/// </summary>
		protected bool m_isExpired = false;
		protected object m_value;
		/// <summary>
		/// When this is a ContainerBase, clear hands the value to its expiring event instead of
		/// disposing it.
		/// </summary>
		protected INameAddressSupport m_container;
	
		public ExpireNodeBase() 
		{
		}
		#endregion

		#region INameAddressSupport implementation
		public virtual void put(string nameAddress, object val)
		{
			// A null name replaces the held value; a named put reaches only a value that supports
			// name addressing and is silently dropped otherwise.
			if (nameAddress==null)
				m_value = val;
			else if (m_value != null && m_value is INameAddressSupport)
					((INameAddressSupport)m_value).put(nameAddress, val);
		}

		// Satisfy INameAddressSupport interface, by calling normal put with  two providede
		void INameAddressSupport.put(string nameAddress, object val, object extraInfo)
		{this.put(nameAddress, val);	}

		public object get(string nameAddress, object oneArg)
		{	return get(nameAddress, new object[] {oneArg});  }

		public object get(string nameAddress)
		{	return get(nameAddress, new object[0]);  }

		public virtual object get(string nameAddress, params object[] infoArgs)
		{
			// A null name returns the value directly unless it is itself addressable, in which
			// case the null name is forwarded too; a named get on a plain value yields null.
			if (nameAddress == null && ! (m_value is INameAddressSupport))
				return m_value;
			else if (m_value != null && m_value is INameAddressSupport)
				return ((INameAddressSupport)m_value).get(nameAddress, infoArgs);
			return null;
		}

		public bool isGetOnly
		{ get {return false;}	}

		public XmlSerializationSupport SerializationSupport
		{	get {return XmlSerializationSupport.none;}	}

		public string Xml
		{
			get 
			{	return null;	}
		}

		public string getXml(string options)
		{	return null;	}

		public bool containsField(string nameAddress)
		{
			return nameAddress != null && m_value != null && m_value is INameAddressSupport 
				&& ((INameAddressSupport) m_value).containsField(nameAddress);
		}
		#endregion

		#region IExpireNode implementation
		public virtual void clear()
		{
			bool skipRemove = false;
			// The event handler may set skipRemove to keep the value; this branch does not dispose
			// it.
			if (m_container != null && m_container is ContainerBase)
				((ContainerBase) m_container).raiseNodeExpiringEvent(this.m_value, ref skipRemove);
			else
			{
				try
				{
					// A disposal failure is only traced at verbose level, so clearing goes on and
					// the value is still dropped.
					if (m_value is IDisposable)
						((IDisposable) m_value).Dispose();
				}
				catch (Exception)
				{
					Swaf.Application.currentApp.Trace.write(Logging.TraceLevels.verbose
						, "Unable to dispose of object {0} from ExpireNode."
						, m_value.GetType().Name);
				}
			}

			// Only when nothing asked to keep it is the value released and the node marked
			// expired; otherwise the node stays live with its value.
			if (!skipRemove)
			{
				m_value = null;
				m_isExpired = true;
			}
		}

		public virtual void check()
		{ }

		public bool isExpired
		{
			get {return m_isExpired;}
		}

		public INameAddressSupport container
		{
			get {return m_container;}
			set {m_container = value;}
		}
		#endregion

		#region IEnumerable implementation
		public System.Collections.IEnumerator GetEnumerator()
		{
			return null; // super class should not support enumerators
		}
		#endregion
	}


	public class TimeExpireContainerNode : ExpireNodeBase
	{
		protected long m_timeoutTime= 0;
		protected long m_timeToWait = 0;
		protected bool m_sliding = false;

		public TimeExpireContainerNode(Match mr, params object[] extraInfo)
		{
			// Expects three capture groups besides the whole match: start tag, number and interval
			// tag. Any other count leaves the deadline at zero, so the first check clears the
			// node.
			if (mr.Groups.Count == 4)
			{
				string startTag = mr.Groups[1].Value;
				double nbr = double.Parse(mr.Groups[2].Value);
				string intervalTag = mr.Groups[3].Value;
                
				// Only the exact, case-sensitive tag "after" makes the timeout sliding; any other
				// start tag fixes the deadline at construction.
				m_sliding = (String.Compare(startTag, "after") == 0);
				m_timeToWait = calcTime(nbr, intervalTag);
				m_timeoutTime = DateTime.Now.Ticks + m_timeToWait;
                
				// The held value is the first extra argument, so an empty array throws here.
				m_value = extraInfo[0];
            }
		}

		public override object get(string nameAddress, params object[] infoArgs)
		{
			// Sliding nodes restart the full wait on every access, so they expire only after that
			// long with no get or put.
			if (m_sliding)
				m_timeoutTime = DateTime.Now.Ticks + m_timeToWait;
			return base.get(nameAddress, infoArgs);
		}

		public override void put(string nameAddress, object val)
		{
			if (m_sliding)
				m_timeoutTime = DateTime.Now.Ticks + m_timeToWait;
			base.put(nameAddress, val);
		}

		protected long calcTime(double timeLength, string timeType)
		{
			long nbr = 0;
			// DateTime ticks are 100 nanoseconds, so a second is 10,000,000 ticks; for example,
			// 1.5 minutes gives 1.5 * 60 * 10,000,000 = 900,000,000 ticks.
			int tenMillionths = 10000000;
			Swaf.IApplication app = Swaf.Application.currentApp;
            
			// Units are recognised through the resource manager's patterns; an unrecognised unit
			// leaves the span at 0, so the node expires once the clock moves past construction
			// time.
			if (app.resMgr.matches("{sec}", timeType).Success)
				nbr = (long)(timeLength * tenMillionths);
			else if (app.resMgr.matches("{minute}", timeType).Success) 
				nbr = (long)(timeLength * 60 * tenMillionths);
			else if (app.resMgr.matches("{hour}", timeType).Success)
				nbr = (long)(timeLength * 60 * 60 * tenMillionths);
			else if (app.resMgr.matches("{day}", timeType).Success)
				nbr = (long)(timeLength * 24 * 60 * 60 * tenMillionths);
            
			return nbr;
		}

		public override void check()
		{
			// Being strictly past the deadline triggers clear, which can still keep the value if
			// the container skips removal.
			if (DateTime.Now.Ticks > m_timeoutTime)
				this.clear();
		}
    
	}
}
