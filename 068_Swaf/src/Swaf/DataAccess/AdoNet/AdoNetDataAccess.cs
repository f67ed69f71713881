/*
 * Supplies the base pieces for mapping ADO.NET data reader rows onto business objects.
 * AdoNetDataAccess subclasses run the query through execute and may expose a NodeInfo as
 * Formatter, which needQuote checks for numeric fields. A NodeInfo first matches reader columns to
 * fields of its business object type in mapFieldsFromDataReader, building FieldInfo entries, and
 * does the same for its child nodes. processFields then copies each mapped column of the current
 * row into CurrentBizObj, converting the value where the FieldInfo asks for it.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using Swaf.BizObj;
using Swaf.BizObj.basic;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.Security;


namespace Swaf.DataAccess.AdoNet
{
	public abstract class AdoNetDataAccess
	{
		protected virtual NodeInfo Formatter
		{
			get
			{
				return null;
			}
		}
		protected Swaf.IApplication App
		{
			get
			{
                return Swaf.Application.currentApp;
			}
		}

		public abstract object execute(INameAddressSupport info);

		/// <summary>
		/// Defaults to true; it becomes false only for a known field whose sample value is a
		/// number (Int16, Int32, Int64, decimal or float). Lookup errors keep the default.
		/// </summary>
		protected bool needQuote(object fieldName, INameAddressSupport info)
		{
			bool ret = true;

			if (Formatter != null && fieldName != null)
			{
				try
				{
					IBizObjField fldType = Formatter.BizObjType.getField(fieldName.ToString(), false);

					if (fldType != null &&
						((fldType.SampleValue is Int16) ||
							(fldType.SampleValue is Int32) ||
							(fldType.SampleValue is Int64) ||
							(fldType.SampleValue is decimal) ||
							(fldType.SampleValue is float)))
					{
						ret = false;
					}
				}
				catch (Exception)
				{
				}
			}

			return ret;
		}
	}

	public class BizObjFieldDictionary : Dictionary<string, IBizObjField>
	{
		public BizObjFieldDictionary()
		{
		}
	}


	public abstract class NodeInfo
	{
		protected string m_bizObjType = "";
		/// <summary>
		/// Keyed by column name with the node's UpperName prefix removed, and empty until the first
		/// mapFieldsFromDataReader call.
		/// </summary>
		protected FieldInfoDictionary m_dataReaderFields = new FieldInfoDictionary();

		public abstract  bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info);

		protected NodeInfo()
		{
		}

		protected Swaf.IApplication App
		{
			get
			{
				return Swaf.Application.currentApp;
			}
		}
 
		protected FieldInfo getField(string name)
		{
			FieldInfo fieldInfo = null;
			m_dataReaderFields.TryGetValue(name, out fieldInfo);
			return fieldInfo;
		}

		/// <summary>
		/// Overrides can map an uppercased full column name straight to a field, and that mapping
		/// takes precedence over the name-derived lookup in mapField.
		/// </summary>
		protected virtual BizObjFieldDictionary ReaderColNameMappings
		{
			get
			{
				return s_emptyFieldDic;
			}
		}

		/// <summary>
		/// Every node that does not override the properties shares these instances, so an entry
		/// added to one would show on all of those nodes.
		/// </summary>
		protected static BizObjFieldDictionary s_emptyFieldDic = new BizObjFieldDictionary();
		protected static NodeInfoDictionary s_emptyNodeDic = new NodeInfoDictionary();

		protected virtual NodeInfoDictionary ChildNodes
		{
			get
			{
				return s_emptyNodeDic;
			}
		}

		public IComparable LastNodeKey
		{
			get { return m_lastNodeKey; }
			set { m_lastNodeKey = value; }
		}

		public IBizObj CurrentBizObj
		{
			get { return m_currentBizObj; }
			set { m_currentBizObj = value; }
		}

		protected IComparable m_lastNodeKey = null;
		protected IBizObj m_currentBizObj = null;

		protected abstract string UpperName { get; }

		protected internal abstract IBizObjDefinition BizObjType { get; }
		protected abstract bool RequiresParentName { get; }

		public ISecurityPrincipal CurrentPrincipal
		{
			get
			{
				return App.securityMgr.currentPrincipal;
			}
		}

		protected virtual void mapFieldsFromDataReader(DataTable readerStructure)
		{
			// Mapping runs only once. A node whose field table already has entries skips the
			// schema and does not recurse, so its children also keep their first mapping.
			if (m_dataReaderFields.Count == 0)
			{
				foreach (DataRow dr in readerStructure.Rows)
				{
					mapField(dr["ColumnName"].ToString(), (int)dr["ColumnOrdinal"]);
				} 
				
				foreach (NodeInfo ni in this.ChildNodes.Values)
				{
					ni.mapFieldsFromDataReader(readerStructure);
				}
			}
		}

		protected virtual void mapField(string colName, int colIndex)
		{
			// Any exception while mapping one column is swallowed, which leaves that column
			// unmapped without stopping the others.
			try
			{
				IBizObjField fld = null;

				colName = colName.ToUpper();

				string tmpColName;

				// Example: for a node whose UpperName is ORDER_, column ORDER_ITEM_ID becomes
				// ITEM_ID and field name item.id. A column without that prefix is skipped when
				// RequiresParentName is true, and otherwise used whole.
				if (colName.StartsWith(UpperName))
				{
					tmpColName = colName.Substring(UpperName.Length);
				}
				else if (RequiresParentName)
				{
					return;
				}
				else
				{
					tmpColName = colName;
				}
			
				string fldName = tmpColName.Replace('_', '.').ToLower();

				if (!ReaderColNameMappings.TryGetValue(colName, out fld))
				{
					fld = BizObjType.getField(fldName, false);
				}

				if (fld != null)
				{
					// Columns with no matching field are ignored, and a later column with the same
					// stripped name replaces an earlier one.
					m_dataReaderFields[tmpColName] = new FieldInfo(fld, colIndex, fldName);					
				}
			}
			catch (Exception)
			{
				
			}
		}

		protected virtual void processFields(IDataReader reader)
		{
			foreach (FieldInfo fi in m_dataReaderFields.Values)
			{
				object val = reader.GetValue(fi.ReaderIndex);

				// Only fields that FieldInfo flagged are converted, and null and DBNull values
				// skip conversion.
				if (fi.ConvertType && val != null && val != DBNull.Value)
				{
					if (fi.FieldType.BizType == BizFieldType.BaseBizObj ||
						fi.FieldType.BizType == BizFieldType.BaseBizObjList)
					{
						if (!Cmn.IsEmpty(val))
						{
							try
							{
								// The column holds XML text, which is parsed into a business
								// object or list of the type of the field's sample value. A null
								// XmlResolver stops the reader from resolving external references,
								// and if parsing fails the raw string is kept.
								XmlTextReader reader2 = new XmlTextReader(new StringReader(val.ToString()));
								reader2.XmlResolver = null;

								reader2.MoveToContent();

								if (fi.FieldType.BizType == BizFieldType.BaseBizObj)
								{
									val = FullBizObj.createInstance(null, ((IBizObj)fi.FieldType.SampleValue).type, reader2);
								}
								else if (fi.FieldType.BizType == BizFieldType.BaseBizObjList)
								{
									val = FullBizObjList.createInstance(((IBizObjList)fi.FieldType.SampleValue).objectType, null, reader2);
								}
							}
							catch (Exception)
							{

							}
						}
					}
					else
					{
						val = BaseBizObj.BizObjFieldFactory.createFromNickName(fi.FieldType.FactoryType, val);
					}
				}

				if (val != null && val != DBNull.Value && m_currentBizObj != null)
				{
					if (fi.ExtraInfo == null)
					{
						m_currentBizObj.put(fi.FieldName, val);
					}
					else
					{
						m_currentBizObj.put(fi.FieldName, val, fi.ExtraInfo);
					}
				}

				string fFieldName = fi.FieldName;
				// This runs only when a current business object is set.
				if (m_currentBizObj != null)
					m_currentBizObj.get(fFieldName);
			}
		}

		protected virtual void process(IDataReader reader)
		{
		}
	}
	public class NodeInfoDictionary : Dictionary<string, NodeInfo>
	{
		public NodeInfoDictionary()
		{ }
	}
	public class FieldInfo
	{
		protected IBizObjField m_field;
		protected int m_readerIndex;
		protected bool m_convert;
		protected string m_extra;

		public string FieldName;

		public int ReaderIndex
		{
			get
			{
				return m_readerIndex;
			}
		}

		public bool ConvertType
		{
			get
			{
				return m_convert;
			}
			set
			{
				m_convert = value;
			}
		}

		public string ExtraInfo
		{
			get { return m_extra; }
			set { m_extra = value; }
		}

		public FieldInfo(IBizObjField field, int readerIndex, string fldName)
			: this (field, readerIndex)
		{
			FieldName = fldName;
		}

		/// <summary>
		/// ConvertType is set for decimal formatting nodes, Guid and Map factory types (compared
		/// case-insensitively) and business object fields or lists. All other reader values pass
		/// through unchanged.
		/// </summary>
		public FieldInfo(IBizObjField field, int readerIndex)
		{
			m_field = field;
			m_readerIndex = readerIndex;

			if (field.SampleValue is DecimalFormattingNode ||
				string.Compare(field.FactoryType, "Guid", true) == 0 || 
				string.Compare(field.FactoryType, "Map", true) == 0 || 
				field.BizType == BizFieldType.BaseBizObj || 
				field.BizType == BizFieldType.BaseBizObjList)
			{
				m_convert = true;
			}
		}

		public IBizObjField FieldType
		{
			get
			{
				return m_field;
			}
		}
	}

	public class FieldInfoDictionary : Dictionary<string, FieldInfo> 
	{ 
		public FieldInfoDictionary()
		{}
	}

	public class FieldInfoList : List<FieldInfo>
	{
		public FieldInfoList()
		{}
	}
}
