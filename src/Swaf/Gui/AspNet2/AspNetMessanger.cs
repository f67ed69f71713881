/*
 * Keeps an ordered list of user messages; callers add them one at a time or in batches, read the
 * list back, and clear it.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

using Swaf;
using Swaf.Container;

namespace Swaf.Gui.AspNet2
{
	// ### Messanger ##################################################################### 
	[System.Serializable]
	public class AspNetMessanger : IMessanger
	{
		public List <UserMessage> ActiveUserMessages
		{
			// Returns the live list itself, so changes a caller makes here are seen by every later
			// reader.
			get { return m_activeUserMessages; }
		}
		public void add (string msgId, INameAddressSupport replacements = null)
		{
			// Duplicate ids are kept as separate entries.
			m_activeUserMessages.Add (new UserMessage(msgId, replacements));
		}
		public void addRange (List <UserMessage> msgs)
		{
			m_activeUserMessages.AddRange (msgs);
		}
		public void clearAll ()
		{
			// Called whenever a BizProcCoordinator is constructed.
			m_activeUserMessages.Clear ();
		}

		protected List <UserMessage> m_activeUserMessages = new List <UserMessage>();
	}
} //EndNamespace
