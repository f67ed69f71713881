// Stands in for the absent Pelvoto control library: the data handler that serves a control's rows
// as XML to its live-stream url and takes row updates back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Web;
using System.Xml;

namespace Pelvoto
{
	public enum UpdateAction { None, Add, Change, Delete, Insert = Add, Update = Change }

	public interface IRow
	{
		object RowKey { get; }
		UpdateAction UpdateAction { get; }
		object this[string columnName] { get; }
	}

	public class Row : IRow
	{
		private readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public Row(object key, UpdateAction action)
		{
			RowKey = key;
			UpdateAction = action;
		}

		public object RowKey { get; private set; }
		public UpdateAction UpdateAction { get; private set; }

		public object this[string columnName]
		{
			get { object v; return m_values.TryGetValue(columnName, out v) ? v : null; }
			set { m_values[columnName] = value; }
		}
	}

	/// <summary>
	/// What a data request asks for. Read from the request parameters pvDsid, pvSearch, pvParent,
	/// pvStart, pvCount and pvCols (comma separated data fields).
	/// </summary>
	public class AjaxGetDataHandlerEventArgs : EventArgs
	{
		public AjaxGetDataHandlerEventArgs()
		{
			Columns = new ColumnsEntity();
			NumRecords = -1;
		}

		public AjaxGetDataHandlerEventArgs(HttpRequest request) : this()
		{
			DataSourceId = request["pvDsid"];
			SearchString = request["pvSearch"];
			if(request["pvParent"] != null)
				ParentRow = new Row(request["pvParent"], UpdateAction.None);
			int n;
			if(int.TryParse(request["pvStart"], out n))
				StartRecordIndex = n;
			if(int.TryParse(request["pvCount"], out n))
				NumRecords = n;
			string cols = request["pvCols"];
			if(!Cmn.IsEmpty(cols))
				foreach(string f in cols.Split(','))
				{
					BoundColumn c = new BoundColumn();
					c.DataField = f.Trim();
					Columns.Columns.Add(c);
				}
		}

		public string DataSourceId { get; set; }
		public string SearchString { get; set; }
		public IRow ParentRow { get; set; }
		public int StartRecordIndex { get; set; }
		public int NumRecords { get; set; }
		public ColumnsEntity Columns { get; set; }
		/// <summary>A GetData handler may supply the rows here.</summary>
		public object DataSource { get; set; }
	}

	/// <summary>
	/// Row updates sent by a control: &lt;updates&gt;&lt;e xk="key" xa="add|change|delete" field="value" .../&gt;&lt;/updates&gt;,
	/// fields named as in the data xml. Only the given columns are read.
	/// </summary>
	public class AjaxSaveDataHandlerEventArgs : EventArgs
	{
		private readonly List<IRow> m_rows = new List<IRow>();

		public AjaxSaveDataHandlerEventArgs(string updatesXml, ColumnsEntity columns)
		{
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(updatesXml);
			foreach(XmlNode n in doc.DocumentElement.ChildNodes)
			{
				XmlElement e = n as XmlElement;
				if(e == null)
					continue;
				string a = e.GetAttribute("xa").ToLower();
				UpdateAction action = a == "delete" ? UpdateAction.Delete : a == "add" ? UpdateAction.Add : UpdateAction.Change;
				Row row = new Row(e.GetAttribute("xk"), action);
				foreach(Column c in columns.Columns)
				{
					string attr = XmlConvert.EncodeLocalName(c.Name);
					if(e.HasAttribute(attr))
						row[c.Name] = e.GetAttribute(attr);
				}
				m_rows.Add(row);
			}
		}

		public int Count { get { return m_rows.Count; } }
		public IRow this[int index] { get { return m_rows[index]; } }
	}

	public delegate void AjaxGetDataHandler(object sender, AjaxGetDataHandlerEventArgs e);
	public delegate void AjaxSaveDataHandler(object sender, AjaxSaveDataHandlerEventArgs e);

	public interface IDataProvider
	{
		string DataId { get; }
		object getDataSource(HttpRequest request, AjaxGetDataHandlerEventArgs info);
		int getTotalDataSize(HttpRequest request, AjaxGetDataHandlerEventArgs info);
	}

	/// <summary>Holds the data source a control was given on the server.</summary>
	public class DataSourceProvider : IDataProvider
	{
		private object m_source;

		public object getDataSource() { return m_source; }
		public void setDataSource(object source) { m_source = source; }

		public string DataId { get { return ""; } }
		public object getDataSource(HttpRequest request, AjaxGetDataHandlerEventArgs info) { return m_source; }
		public int getTotalDataSize(HttpRequest request, AjaxGetDataHandlerEventArgs info) { return XmlDataHandler.count(m_source); }
	}

	public class XmlDataHandler
	{
		protected DataSourceProvider m_provider = new DataSourceProvider();

		public event AjaxGetDataHandler GetData;
		public event AjaxSaveDataHandler SaveData;

		public DataSourceProvider provider()
		{
			return m_provider;
		}

		/// <summary>
		/// Answers a data request (one with pvCols) with the rows as xml, or a save request (a posted
		/// pvUpdates) by raising SaveData, and ends the response. Returns false for any other request.
		/// </summary>
		public virtual bool checkForAndProcessAjaxRequest(HttpRequest request, HttpResponse response)
		{
			string updates = request.Form["pvUpdates"];
			if(request["pvCols"] == null && updates == null)
				return false;
			AjaxGetDataHandlerEventArgs info = new AjaxGetDataHandlerEventArgs(request);
			response.Clear();
			response.ContentType = "text/xml";
			if(updates != null)
			{
				AjaxSaveDataHandlerEventArgs args = new AjaxSaveDataHandlerEventArgs(updates, info.Columns);
				if(SaveData != null)
					SaveData(this, args);
				response.Write(string.Format("<saved count=\"{0}\"/>", args.Count));
			}
			else
			{
				if(GetData != null)
					GetData(this, info);
				object source = info.DataSource;
				int total;
				if(source == null)
				{
					IDataProvider dp = getDataProviderForGetRequest(request, info);
					source = dp.getDataSource(request, info);
					total = dp.getTotalDataSize(request, info);
				}
				else
					total = count(source);
				generateCompressedXml(response.Output, info.Columns, source, total, info);
			}
			response.End();
			return true;
		}

		protected virtual IDataProvider getDataProviderForGetRequest(HttpRequest request, AjaxGetDataHandlerEventArgs info)
		{
			return m_provider;
		}

		/// <summary>
		/// Writes &lt;data total="n"&gt; with one &lt;e xi="index" xk="key" field="value" .../&gt; per row,
		/// from info.StartRecordIndex on, at most info.NumRecords rows when that is not negative.
		/// </summary>
		public virtual void generateCompressedXml(TextWriter writer, ColumnsEntity columns, object dataSource, int totalRowCount, AjaxGetDataHandlerEventArgs info)
		{
			XmlWriterSettings settings = new XmlWriterSettings();
			settings.OmitXmlDeclaration = true;
			using(XmlWriter xw = XmlWriter.Create(writer, settings))
			{
				xw.WriteStartElement("data");
				xw.WriteAttributeString("total", totalRowCount.ToString());
				int start = info == null ? 0 : info.StartRecordIndex;
				int max = info == null ? -1 : info.NumRecords;
				int i = 0;
				foreach(object row in rows(dataSource))
				{
					if(i >= start && (max < 0 || i < start + max))
					{
						string key = Convert.ToString(getRowKey(row, columns, i));
						xw.WriteStartElement("e");
						xw.WriteAttributeString("xi", i.ToString());
						xw.WriteAttributeString("xk", key);
						foreach(Column c in columns.Columns)
							xw.WriteAttributeString(XmlConvert.EncodeLocalName(c.Name), Convert.ToString(getColumnValue(row, c, key)));
						xw.WriteEndElement();
					}
					i++;
				}
				xw.WriteEndElement();
			}
		}

		/// <summary>The field of a row: a dictionary entry, a DataRow column, a property or a string indexer.</summary>
		protected virtual object getRawColumnValueFromDataSourceElement(object rowData, BoundColumn column)
		{
			if(rowData == null || column.DataField == null)
				return null;
			if(rowData is IDictionary)
				return ((IDictionary)rowData)[column.DataField];
			if(rowData is DataRowView)
				rowData = ((DataRowView)rowData).Row;
			if(rowData is DataRow)
				return ((DataRow)rowData)[column.DataField];
			Type t = rowData.GetType();
			PropertyInfo p = t.GetProperty(column.DataField);
			if(p != null && p.GetIndexParameters().Length == 0)
				return p.GetValue(rowData, null);
			p = t.GetProperty("Item", new Type[] { typeof(string) });
			return p == null ? null : p.GetValue(rowData, new object[] { column.DataField });
		}

		/// <summary>The row's KeyValue property when it has one, else its first column's value, else its index.</summary>
		protected virtual object getRowKey(object rowData, ColumnsEntity columns, int index)
		{
			PropertyInfo p = rowData == null ? null : rowData.GetType().GetProperty("KeyValue");
			if(p != null)
				return p.GetValue(rowData, null);
			if(columns.Columns.Count > 0)
				return getColumnValue(rowData, columns.Columns[0], index.ToString());
			return index;
		}

		internal object getColumnValue(object rowData, Column column, string rowId)
		{
			BoundColumn bc = column as BoundColumn;
			return column.getValueForRow(rowId, rowData, bc == null ? null : getRawColumnValueFromDataSourceElement(rowData, bc));
		}

		internal string getKey(object rowData, ColumnsEntity columns, int index)
		{
			return Convert.ToString(getRowKey(rowData, columns, index));
		}

		internal static IEnumerable rows(object source)
		{
			if(source == null)
				return new object[0];
			if(source is DataTable)
				return ((DataTable)source).Rows;
			if(source is IEnumerable && !(source is string) && !(source is IDictionary))
				return (IEnumerable)source;
			return new object[] { source };
		}

		internal static int count(object source)
		{
			if(source == null)
				return 0;
			if(source is ICollection)
				return ((ICollection)source).Count;
			int n = 0;
			foreach(object o in rows(source))
				n++;
			return n;
		}
	}
}
