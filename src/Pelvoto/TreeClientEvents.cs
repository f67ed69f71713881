#region Using directives
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Web.UI;
using System.Web.UI.WebControls;
#endregion

namespace Pelvoto
{
	public class TreeClientEvents : BaseEntity
	{
		/// <summary>
		/// Registers this type with BaseEntity once, when the class is first touched.
		/// </summary>
		static TreeClientEvents() {BaseEntity.registerChildType(typeof(TreeClientEvents));}
		
		protected internal System.Collections.Hashtable Events
		{
			get{return m_events;}
		}
		
		#region DataReady Event
		/// <summary>
		/// Get or set the javascript function/method that will be called when the DataReady event is fired client side.
		/// </summary>
		public string DataReady
		{
			// Returns null until the setter has run for this event.
			get{return (string)m_events["ondataready"];}
			set{m_events["ondataready"] = value;}
		}
		#endregion
		
		#region Select Event
		/// <summary>
		/// Get or set the javascript function/method that will be called when a row is selected client side.
		/// </summary>
		public string Select
		{
			get{return (string)m_events["onselect"];}
			set{m_events["onselect"] = value;}
		}
		#endregion
		
		#region DeSelect Event
		/// <summary>
		/// Get or set the javascript function/method that will be called when a row is deselected client side.
		/// </summary>
		public string DeSelect
		{
			get{return (string)m_events["ondeselect"];}
			set{m_events["ondeselect"] = value;}
		}
		#endregion
		
		#region Click Event
		/// <summary>
		/// Get or set the javascript function/method that will be called when the tree is clicked client side.
		/// </summary>
		public string Click
		{
			get{return (string)m_events["onclick"];}
			set{m_events["onclick"] = value;}
		}
		#endregion
		
		#region MouseOver Event
		/// <summary>
		/// Get or set the javascript function/method that will be called when the tree is mouseover'ed client side.
		/// </summary>
		public string MouseOver
		{
			get{return (string)m_events["onmouseover"];}
			set{m_events["onmouseover"] = value;}
		}
		#endregion
		
		#region MouseOut Event
		/// <summary>
		/// Get or set the javascript function/method that will be called when the tree is mouseout'ed client side.
		/// </summary>
		public string MouseOut
		{
			get{return (string)m_events["onmouseout"];}
			set{m_events["onmouseout"] = value;}
		}
		#endregion


		#region Load Event
		/// <summary>
		/// Get or set the javascript function/method for the Load event.
		/// </summary>
		public string Load
		{
			get
			{
				return m_load;
			}
			set
			{
				m_load = value;
			}
		}
		#endregion


		/// <summary>
		/// Keys are the lowercase HTML attribute names; writeColumnAttributes writes them verbatim,
		/// so a new event needs its attribute name as the key.
		/// </summary>
		protected System.Collections.Hashtable m_events = new System.Collections.Hashtable();
		/// <summary>
		/// Load lives outside m_events, so it is never written by writeColumnAttributes; it starts
		/// as an empty string rather than null.
		/// </summary>
		protected string m_load = "";


		public virtual void writeColumnAttributes(HtmlTextWriter writer)
		{
			// Iterates a Hashtable, so attributes come out in no fixed order; only events that
			// were set at least once are written, and one set to null is still written with a null
			// value.
			foreach(System.Collections.DictionaryEntry de in m_events)
			{
				Cmn.writeAttr(writer, (string)de.Key, (string)de.Value);
			}

		}

	}
}
