using System;
using System.Data;
using System.Collections.Generic;
using System.Xml;

using Swaf.Container;
using Swaf.Call;
using Swaf.BizObj;
using Swaf.Security;

namespace Swaf.DataAccess.AdoNet
{
	#region Base Classes
	#region AdoNetDataAccess
	public abstract class AdoNetDataAccess
	{
		public abstract object execute(Swaf.Container.INameAddressSupport info, out string sqql, out IDbCommand cmd);

		// helpers
		protected IApplication App
		{
			get{return Application.currentApp;}
		}

		protected virtual AdoNetFormatter Formatter
		{
			get{return null;}
		}
		protected bool needQuote(object fieldName, Swaf.Container.INameAddressSupport info)
		{
			bool needQuote = true;
			// Quoting is the default; it is only dropped when the field is known and its sample
			// value is one of the numeric types listed below.
			if(this.Formatter != null && fieldName != null)
			{
				try
				{
					IBizObjField field = this.Formatter.BizObjType.getField(fieldName.ToString(), false);
					// A known numeric field drops the quote, and a known non-numeric field keeps it.
					if(field != null && (field.SampleValue is short || field.SampleValue is int || field.SampleValue is Int64 || field.SampleValue is Decimal || field.SampleValue is float))
						needQuote = false;
				}
				catch(Exception){}
			}
			return needQuote;
		}
	}
	#endregion

	#region BizObjFieldDictionary
	public class BizObjFieldDictionary:Dictionary<string, IBizObjField>
	{
	}
	#endregion

	#region AdoNetFormatter
	public abstract class AdoNetFormatter
	{
		protected		string						m_bizObjType = "";

		protected		FieldInfoDictionary			m_dataReaderFields = new FieldInfoDictionary();
		protected		static BizObjFieldDictionary	s_emptyFieldDic = new BizObjFieldDictionary();
		protected		static NodeInfoDictionary		s_emptyNodeDic = new NodeInfoDictionary();

		protected		IComparable		m_lastNodeKey = null;
		public			IComparable		LastNodeKey{get{return m_lastNodeKey;} set{m_lastNodeKey = value;}}

		// this is a bit of a hack...there are issues with key value
		// not being part of the data reader columns, object initialization, etc...
		// we need to know what the previous biz object is so we don't have to 
		// add it...and we don't have to constantly initialize object
		protected		IBizObj			m_currentBizObj = null;
		public			IBizObj			CurrentBizObj{get{return m_currentBizObj; } set{m_currentBizObj = value;}}

		// helpers
		protected IApplication App
		{
			get{return Application.currentApp;}
		}
		public ISecurityPrincipal	CurrentPrincipal
		{
			get{return this.App.securityMgr.currentPrincipal;}
		}

		protected FieldInfo getField(string name)
		{
			FieldInfo info = null;
			this.m_dataReaderFields.TryGetValue(name.ToUpper(), out info);
			return info;
		}
		protected virtual BizObjFieldDictionary	ReaderColNameMappings
		{
			get {return s_emptyFieldDic;}
		}

		protected virtual NodeInfoDictionary ChildNodes
		{
			get {return s_emptyNodeDic;}
		}

		protected abstract string				UpperName{get;}
		protected internal abstract	IBizObjDefinition			BizObjType{get;}
		protected abstract bool					RequiresParentName{get;}

		// method for parsing data into field objects
		protected virtual void mapFieldsFromDataReader(DataTable readerStructure)
		{
			// The column map is built once per formatter, on the first reader seen; later readers
			// reuse the same ordinals.
			if(this.m_dataReaderFields.Count == 0)
			{
				foreach(DataRow row in readerStructure.Rows)
					this.mapField(row["ColumnName"].ToString(), 
						(int)row["ColumnOrdinal"]);

				// Child formatters map the same reader schema, so a child column such as a
				// prefixed "FROM_" name resolves in the child as well.
				foreach(AdoNetFormatter childFmt in this.ChildNodes.Values)
					childFmt.mapFieldsFromDataReader(readerStructure);
			}
		}

		protected virtual void mapField(string colName, int colIndex)
		{
			try
			{
				IBizObjField  field = null;
				// Column names are upper-cased so lookups through getField, which also
				// upper-cases, match regardless of database casing.
				colName = colName.ToUpper();
				
				string fieldName;
				
				// different fields with same parent and child biz obj...like aircraft from and to
				if(colName.StartsWith(this.UpperName))
					fieldName = colName.Substring(this.UpperName.Length);
				else
					if(this.RequiresParentName)
						return;
					else
						fieldName = colName; // if it does not require parent name, someone else will map this field

				// Underscores become dots to form a field path, so "ADDRESS_CITY" looks up
				// "address.city".
				string fieldNameLower = fieldName.Replace('_', '.').ToLower();

				// An explicit column-name mapping wins over the name derived from the column.
				if(!this.ReaderColNameMappings.TryGetValue(colName, out field))
					field = this.BizObjType.getField(fieldNameLower, false);

				if(field != null)
				{
					m_dataReaderFields[fieldName] = new FieldInfo(field, colIndex, fieldNameLower);

					// if this is multi node...we'll need to store the fields 
					// in other unique naming...it could be different names for
					// different child objects
					if(colName.Length != fieldName.Length)
						m_dataReaderFields[colName] = m_dataReaderFields[fieldName];
				}
			}
			catch(Exception er)
			{
			}
		}

		protected virtual void processFields(IDataReader reader)
		{
			object val;
			foreach(FieldInfo info in this.m_dataReaderFields.Values)
			{
				val =  reader.GetValue(info.ReaderIndex);
				
				// Null and DBNull are never converted; they also never reach the biz object below.
				if(info.ConvertType && val != null && val != DBNull.Value)
				{
					// it's a biz obj biz obj list
					if(info.FieldType.BizType == BizFieldType.BizObj|| 
						info.FieldType.BizType == BizFieldType.BizObjList)
					{
						// Nested objects are stored as XML text; an empty value is left as is, and
						// a parse failure leaves the raw string in val.
						if(!Cmn.IsEmpty(val))
						{
							try
							{
								XmlTextReader xmlReader = new XmlTextReader(new System.IO.StringReader(val.ToString()));
								// DTD processing is prohibited so the stored XML cannot pull in
								// external entities.
								xmlReader.DtdProcessing = DtdProcessing.Prohibit;
								xmlReader.MoveToContent();
								if(info.FieldType.BizType == BizFieldType.BizObj)
									val = Swaf.BizObj.basic.FullBizObj.createInstance(null, ((IBizObj)info.FieldType.SampleValue).type, xmlReader);
								else if (info.FieldType.BizType == BizFieldType.BizObjList)
									val = Swaf.BizObj.basic.FullBizObjList.createInstance(((IBizObjList)info.FieldType.SampleValue).objectType, null, xmlReader);
							}
							catch(Exception er)
							{
							}
						}
					}
					else
						val = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(info.FieldType.FactoryType,new object[]{val});
				}

				// Rows read before CurrentBizObj is set are discarded rather than failing.
				if(val != null && val != DBNull.Value && m_currentBizObj != null)
					if(info.ExtraInfo == null)
						m_currentBizObj.put(info.FieldName, val);
					else
						m_currentBizObj.put(info.FieldName, val, info.ExtraInfo);
			}
		}
		public abstract bool populateBizObj(IDataReader reader, bool parentKeyChanged, INameAddressSupport info);
		
		protected virtual void process(IDataReader reader)
		{
		}
	}
	#endregion

	#region NodeInfoDictionary
	public class NodeInfoDictionary:Dictionary<string, AdoNetFormatter>
	{
	}
	#endregion

	#region FieldInfo
	public class FieldInfo
	{
		protected	IBizObjField	m_field;
		public		IBizObjField	FieldType{get{return m_field;}}

		protected	int		m_readerIndex;
		public		int		ReaderIndex{get{return m_readerIndex;}}

		public		string	FieldName;

		protected	bool	m_convert = false;
		public		bool	ConvertType{get{return m_convert;} set{m_convert = value;}}
			
		protected	string	m_extra = null;
		public		string	ExtraInfo{get{return m_extra;} set{m_extra = value;}}
		
		public FieldInfo(IBizObjField field, int readerIndex, string fldName):this(field, readerIndex)
		{
			this.FieldName = fldName;
		}
		public FieldInfo(IBizObjField field, int readerIndex)
		{
			m_field = field;
			m_readerIndex = readerIndex;

			// Only formatting nodes, Guid and Map factory types, and nested objects need
			// conversion; other values go into the biz object exactly as the reader returns them.
			if(field.SampleValue is DecimalFormattingNode ||
				field.SampleValue is DateFormattingNode ||
				String.Compare(field.FactoryType, "Guid", true) == 0 ||
				String.Compare(field.FactoryType, "Map", true) == 0 ||
				field.BizType == BizFieldType.BizObj||
				field.BizType == BizFieldType.BizObjList)
				m_convert = true;
		}
	}
	#endregion

	#region FieldInfoDictionary
	public class FieldInfoDictionary:Dictionary<string, FieldInfo>
	{
	}
	#endregion

	#region FieldInfoList
	public class FieldInfoList:List<FieldInfo>
	{
	}
	#endregion

	#endregion
}
