// Stands in for the absent Pelvoto control library: the entities (columns, client events) its
// controls are configured with.
using System;
using System.Collections.Generic;
using System.Web.UI;

namespace Pelvoto
{
	internal static class Cmn
	{
		public static void writeAttr(HtmlTextWriter writer, string name, string value)
		{
			writer.WriteAttribute(name, value, true);
		}

		public static bool IsEmpty(string s)
		{
			return s == null || s.Length == 0;
		}
	}

	/// <summary>
	/// Base of the settings objects written as inner elements of the controls.
	/// </summary>
	[Serializable]
	public class BaseEntity
	{
		private static readonly List<Type> s_childTypes = new List<Type>();

		public static void registerChildType(Type t)
		{
			lock(s_childTypes)
				if(!s_childTypes.Contains(t))
					s_childTypes.Add(t);
		}

		public static Type[] ChildTypes
		{
			get { lock(s_childTypes) return s_childTypes.ToArray(); }
		}
	}

	[Serializable]
	public class Column : BaseEntity
	{
		private string m_name;

		public virtual string Name
		{
			get { return m_name; }
			set { m_name = value; }
		}

		public string HeaderText { get; set; }

		/// <summary>The value shown for the row; a plain column shows the raw value it is given.</summary>
		public virtual object getValueForRow(string rowId, object rowData, object rawValue)
		{
			return rawValue;
		}

		public virtual bool getContributesToData()
		{
			return false;
		}
	}

	[Serializable]
	public class BoundColumn : Column
	{
		public string DataField { get; set; }

		public override string Name
		{
			get { return base.Name ?? DataField; }
			set { base.Name = value; }
		}

		public override bool getContributesToData()
		{
			return true;
		}
	}

	[Serializable]
	[ParseChildren(true, "Columns")]
	public class ColumnsEntity : BaseEntity
	{
		private List<Column> m_columns = new List<Column>();

		[PersistenceMode(PersistenceMode.InnerDefaultProperty)]
		public List<Column> Columns
		{
			get { return m_columns; }
		}

		public int indexOf(string name)
		{
			for(int i = 0; i < m_columns.Count; i++)
				if(string.Compare(m_columns[i].Name, name, StringComparison.OrdinalIgnoreCase) == 0)
					return i;
			return -1;
		}
	}

	/// <summary>Client script run on grid events; written as on... attributes of the grid table.</summary>
	public class GridClientEvents : TreeClientEvents
	{
		static GridClientEvents() { BaseEntity.registerChildType(typeof(GridClientEvents)); }

		public string RowFocus
		{
			get { return (string)m_events["onrowfocus"]; }
			set { m_events["onrowfocus"] = value; }
		}

		public string AfterCellEdit
		{
			get { return (string)m_events["onaftercelledit"]; }
			set { m_events["onaftercelledit"] = value; }
		}
	}

	public class ComboClientEvents : TreeClientEvents
	{
		static ComboClientEvents() { BaseEntity.registerChildType(typeof(ComboClientEvents)); }

		public string BeforeSelect
		{
			get { return (string)m_events["onbeforeselect"]; }
			set { m_events["onbeforeselect"] = value; }
		}
	}
}
