// Stands in for the absent Pelvoto control library: the grid, tree and combo web controls, which
// render their rows as plain html (table, nested lists, select) and give the url the client
// fetches them from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

namespace Pelvoto
{
	/// <summary>Where a combo gets its rows; the second names are those of the older version.</summary>
	public enum ComboMode
	{
		Static, Client, LinkClient, Editable, BoundDropDownList,
		ModeII = Static, Remote = Client, FilterService = LinkClient, CallbackGeneratedSearch = Editable, ClientGeneratedSearch = BoundDropDownList
	}

	public enum ComboThemeName { pelvoto, SmoothnessUI }

	public abstract class PelvotoControlBase : WebControl, INamingContainer
	{
		protected ColumnsEntity m_columns = new ColumnsEntity();
		protected XmlDataHandler m_data = new XmlDataHandler();

		/// <summary>Registers the client scripts of the controls with the page.</summary>
		public static void SetupScripts(Page page)
		{
			foreach(string s in new string[] { "1toolkit", "3calendar", "4grid", "5extendedGrid", "6setup" })
				page.ClientScript.RegisterClientScriptInclude(typeof(PelvotoControlBase), s, page.ResolveUrl("~/js/pelvoto." + s + ".js"));
		}

		[PersistenceMode(PersistenceMode.InnerProperty)]
		public ColumnsEntity Columns
		{
			get { return m_columns; }
		}

		public virtual XmlDataHandler Data
		{
			get { return m_data; }
			set { m_data = value; }
		}

		/// <summary>The url the client fetches rows from.</summary>
		public string GetDataUrl { get; set; }

		protected abstract TreeClientEvents Events { get; }

		/// <summary>The rows given on the server, else those the data handler serves for a request of all rows.</summary>
		protected IEnumerable getRows(XmlDataHandler d)
		{
			object src = d.provider().getDataSource();
			if(src == null && d is IDataProvider)
				src = ((IDataProvider)d).getDataSource(Page.Request, new AjaxGetDataHandlerEventArgs());
			return XmlDataHandler.rows(src);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			string load = Events.Load;
			if(!Cmn.IsEmpty(load))
				Page.ClientScript.RegisterStartupScript(GetType(), "PvLoad" + ClientID,
					string.Format("(function(tree){{{0}}})(document.getElementById('{1}'));", load, ClientID), true);
		}

		protected void writeControlAttributes(HtmlTextWriter writer)
		{
			writer.WriteAttribute("id", ClientID);
			if(!Cmn.IsEmpty(CssClass))
				writer.WriteAttribute("class", CssClass, true);
			if(!Cmn.IsEmpty(GetDataUrl))
				writer.WriteAttribute("data-url", GetDataUrl, true);
			Events.writeColumnAttributes(writer);
		}

		protected void writeCell(HtmlTextWriter writer, string tag, object value)
		{
			writer.Write("<" + tag + ">");
			writer.WriteEncodedText(Convert.ToString(value));
			writer.Write("</" + tag + ">");
		}
	}

	/// <summary>Renders its rows as a table, one cell per column; selected rows get the class "selected".</summary>
	public class Grid : PelvotoControlBase
	{
		protected GridClientEvents m_clientEvents = new GridClientEvents();
		protected HiddenField m_selectedRowInfoField = new HiddenField();
		private string[] m_selectedRowIds;
		private string m_selectedFrom;

		[PersistenceMode(PersistenceMode.InnerProperty)]
		public GridClientEvents ClientEvents
		{
			get { return m_clientEvents; }
		}

		protected override TreeClientEvents Events
		{
			get { return m_clientEvents; }
		}

		/// <summary>Keys of the selected rows; posted back comma separated in a hidden field.</summary>
		public string[] SelectedRowIds
		{
			get
			{
				if(m_selectedRowIds == null || m_selectedFrom != m_selectedRowInfoField.Value)
				{
					m_selectedFrom = m_selectedRowInfoField.Value;
					m_selectedRowIds = Cmn.IsEmpty(m_selectedFrom) ? new string[0] : m_selectedFrom.Split(',');
				}
				return m_selectedRowIds;
			}
			set
			{
				m_selectedRowIds = value == null ? new string[0] : value;
				m_selectedFrom = m_selectedRowInfoField.Value;
			}
		}

		protected virtual string WrapperDivAttributes
		{
			get { return ""; }
		}

		protected override void CreateChildControls()
		{
			m_selectedRowInfoField.ID = "SelRows";
			Controls.Add(m_selectedRowInfoField);
		}

		protected override void OnLoad(EventArgs e)
		{
			EnsureChildControls();
			base.OnLoad(e);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			EnsureChildControls();
			List<string> selected = new List<string>(SelectedRowIds);
			m_selectedRowInfoField.Value = m_selectedFrom = string.Join(",", SelectedRowIds);
			writer.Write("<div " + WrapperDivAttributes + ">");
			writer.Write("<table");
			writeControlAttributes(writer);
			writer.Write("><thead><tr>");
			foreach(Column c in m_columns.Columns)
				writeCell(writer, "th", c.HeaderText ?? c.Name);
			writer.Write("</tr></thead><tbody>");
			XmlDataHandler d = Data;
			int i = 0;
			foreach(object row in getRows(d))
			{
				string key = d.getKey(row, m_columns, i++);
				writer.Write("<tr");
				writer.WriteAttribute("data-xk", key, true);
				if(selected.Contains(key))
					writer.WriteAttribute("class", "selected");
				writer.Write(">");
				foreach(Column c in m_columns.Columns)
					writeCell(writer, "td", d.getColumnValue(row, c, key));
				writer.Write("</tr>");
			}
			writer.Write("</tbody></table>");
			m_selectedRowInfoField.RenderControl(writer);
			writer.Write("</div>");
		}
	}

	/// <summary>
	/// Renders its rows as a list: a node shows its first column, and a column whose value is a
	/// list of rows renders them as the node's nested list.
	/// </summary>
	public class Tree : PelvotoControlBase
	{
		protected TreeClientEvents m_clientEvents = new TreeClientEvents();

		[PersistenceMode(PersistenceMode.InnerProperty)]
		public TreeClientEvents ClientEvents
		{
			get { return m_clientEvents; }
		}

		protected override TreeClientEvents Events
		{
			get { return m_clientEvents; }
		}

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<div");
			writeControlAttributes(writer);
			writer.Write(">");
			XmlDataHandler d = Data;
			writeNodes(writer, d, getRows(d));
			writer.Write("</div>");
		}

		protected void writeNodes(HtmlTextWriter writer, XmlDataHandler d, IEnumerable nodes)
		{
			writer.Write("<ul>");
			int i = 0;
			foreach(object node in nodes)
			{
				string key = d.getKey(node, m_columns, i++);
				writer.Write("<li");
				writer.WriteAttribute("data-xk", key, true);
				writer.Write(">");
				bool first = true;
				foreach(Column c in m_columns.Columns)
				{
					object v = d.getColumnValue(node, c, key);
					if(v is ICollection)
						writeNodes(writer, d, (ICollection)v);
					else if(first)
						writeCell(writer, "span", v);
					first = false;
				}
				writer.Write("</li>");
			}
			writer.Write("</ul>");
		}
	}

	/// <summary>
	/// Renders a text field (EBAComboBoxTextValue+ClientID) and a select of its rows posting the
	/// first column as ClientID+"SelectedValue0"; the other columns of the selected row go in
	/// hidden fields ClientID+"SelectedValue"+i. A changed selection raises Select on postback.
	/// </summary>
	public class Combo : PelvotoControlBase, IPostBackDataHandler
	{
		protected ComboClientEvents m_clientEvents = new ComboClientEvents();
		protected List<string> m_selectedRowValues;
		protected string m_initialValue;
		protected HtmlInputText m_textBox = new HtmlInputText();

		public event EventHandler Select;

		public static void SetupScriptsAndStyleSheets(Page page, ComboThemeName theme)
		{
			page.ClientScript.RegisterClientScriptInclude(typeof(Combo), "2combo", page.ResolveUrl("~/js/pelvoto.2combo.js"));
			if(page.Header != null && page.Header.FindControl("PvComboCss") == null)
			{
				HtmlLink css = new HtmlLink();
				css.ID = "PvComboCss";
				css.Href = page.ResolveUrl("~/css/pelvoto.combo." + theme + ".css");
				css.Attributes["rel"] = "stylesheet";
				page.Header.Controls.Add(css);
			}
		}

		[PersistenceMode(PersistenceMode.InnerProperty)]
		public ComboClientEvents ClientEvents
		{
			get { return m_clientEvents; }
		}

		protected override TreeClientEvents Events
		{
			get { return m_clientEvents; }
		}

		public ComboMode Mode { get; set; }

		/// <summary>The column shown as the row's text.</summary>
		public string DataTextField { get; set; }

		public HtmlInputText TextBox
		{
			get { return m_textBox; }
		}

		/// <summary>The selected row's values, one per column.</summary>
		public List<string> SelectedValues
		{
			get
			{
				if(m_selectedRowValues == null)
					m_selectedRowValues = new List<string>();
				return m_selectedRowValues;
			}
		}

		protected int calculateColIndex(string columnName)
		{
			return m_columns.indexOf(columnName);
		}

		protected virtual void OnSelect(EventArgs e)
		{
			if(Select != null)
				Select(this, e);
		}

		protected override void OnInit(EventArgs e)
		{
			base.OnInit(e);
			if(Page != null)
				Page.RegisterRequiresPostBack(this);
		}

		protected override void OnPreRender(EventArgs e)
		{
			base.OnPreRender(e);
			ViewState["sel0"] = SelectedValues.Count > 0 ? SelectedValues[0] : "";
		}

		public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
		{
			string text = postCollection["EBAComboBoxTextValue" + ClientID];
			if(text != null)
				TextBox.Value = m_initialValue = text;
			string v0 = postCollection[ClientID + "SelectedValue0"];
			if(v0 == null)
				return false;
			SelectedValues.Clear();
			for(int i = 0; i < Math.Max(1, m_columns.Columns.Count); i++)
				SelectedValues.Add(postCollection[ClientID + "SelectedValue" + i] ?? "");
			return string.Compare(v0, (string)ViewState["sel0"] ?? "") != 0;
		}

		public void RaisePostDataChangedEvent()
		{
			OnSelect(EventArgs.Empty);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			string selected = SelectedValues.Count > 0 ? SelectedValues[0] : null;
			int textCol = DataTextField == null ? -1 : calculateColIndex(DataTextField);
			writer.Write("<span");
			writeControlAttributes(writer);
			writer.Write("><input");
			bool typed = Mode == ComboMode.Editable || Mode == ComboMode.BoundDropDownList;
			writer.WriteAttribute("type", typed ? "text" : "hidden");
			writer.WriteAttribute("id", "EBAComboBoxTextValue" + ClientID);
			writer.WriteAttribute("name", "EBAComboBoxTextValue" + ClientID);
			writer.WriteAttribute("value", TextBox.Value ?? m_initialValue, true);
			writer.Write("/><select");
			writer.WriteAttribute("id", ClientID + "SelectedValue0");
			writer.WriteAttribute("name", ClientID + "SelectedValue0");
			writer.Write("><option value=\"\"></option>");
			XmlDataHandler d = Data;
			int i = 0;
			foreach(object row in getRows(d))
			{
				string key = m_columns.Columns.Count > 0 ? Convert.ToString(d.getColumnValue(row, m_columns.Columns[0], "")) : d.getKey(row, m_columns, i);
				object text = textCol == -1 ? key : d.getColumnValue(row, m_columns.Columns[textCol], key);
				writer.Write("<option");
				writer.WriteAttribute("value", key, true);
				if(key == selected)
					writer.WriteAttribute("selected", "selected");
				writer.Write(">");
				writer.WriteEncodedText(Convert.ToString(text));
				writer.Write("</option>");
				i++;
			}
			writer.Write("</select>");
			for(int c = 1; c < m_columns.Columns.Count; c++)
			{
				writer.Write("<input type=\"hidden\"");
				writer.WriteAttribute("id", ClientID + "SelectedValue" + c);
				writer.WriteAttribute("name", ClientID + "SelectedValue" + c);
				writer.WriteAttribute("value", c < SelectedValues.Count ? SelectedValues[c] : "", true);
				writer.Write("/>");
			}
			writer.Write("</span>");
		}
	}

	/// <summary>A menu of nested lists; the ASP.NET menu does the rendering.</summary>
	public class Menu : System.Web.UI.WebControls.Menu
	{
	}

	/// <summary>A toolbar button showing Text.</summary>
	public class ButtonItem : WebControl
	{
		public string Text { get; set; }

		protected override void Render(HtmlTextWriter writer)
		{
			writer.Write("<button type=\"button\"");
			writer.WriteAttribute("id", ClientID);
			if(!Cmn.IsEmpty(CssClass))
				writer.WriteAttribute("class", CssClass, true);
			writer.Write(">");
			writer.WriteEncodedText(Text ?? "");
			writer.Write("</button>");
		}
	}
}
