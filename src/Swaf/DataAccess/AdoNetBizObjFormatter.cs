using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using Swaf;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.BizObj.basic;
using Swaf.BGuid;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;

namespace Swaf.DataAccess
{
	
	/// <summary>
	/// A very useful adonetformatter that can match database results to biz objects
	/// 
	/// %b(someBObjectType)[ child node specification]
	/// 
	/// or 
	/// 
	/// b(someBObjectList) [ child node specification]
	/// 
	/// where a bizobj list takes precedence over a single bobject if declared (just like a case with breaks).
	/// Child node specification is a recursive list of baseBObj children to include with the match that will 
	/// be looked for inside the formatter...
	/// </summary>
	public class AdoNetBizObjFormatter : IDataFormatter
	{
		// behaviors that can be turned on/off
		protected enum FormatterBehavior
		{
			addNew,
			mustMatch,
			tryMatch
		}


		/// <summary>
		/// Utility class to keep field index and extra state information in so it doesn't have to be recomputed
		/// once this formatter can read the dataset schema that it will process - not quite there in .net 2 but soon...
		/// 
		/// </summary>
		protected class BizObjField
		{
			protected int m_readerIndex;
			public IBizObjField FieldInfo;
			public bool ConvertType = false;
			public bool HasDefaultField = false;
			protected string m_extraInfo = null;

			public BizObjField(IBizObjField field, int readerIndex, bool convertType, bool hasDefaultField)
			{
				m_readerIndex = readerIndex;
				ConvertType = convertType;
				HasDefaultField = hasDefaultField;
				FieldInfo = field;
				m_extraInfo = "externalTrusted";
			}
			
			public string FieldName
			{
				get
				{
					return FieldInfo.Name;
				}
			}
			

			public int ReaderIndex
			{
				get
				{
					return m_readerIndex;
				}
			}
			
			/// <summary>
			/// extra info on the name value pair being set into the bizobject - for example external_trusted
			/// <seealso cref="BaseBizObj.put"/>
			/// </summary>
			public string ExtraInfo
			{
				get
				{
					return m_extraInfo;
				}
			}
		}


		/// <summary>
		/// Utility class to keep match info for child nodes in so it doesn't have to be recomputed
		/// once this formatter can read the dataset schema that it will process - not quite there in .net 2 but soon...
		/// </summary>
		protected class MatchNodeInfo
		{
			/// <summary>
			///Last key Value as appropriate 
			/// </summary>
			public object LastKey = null;
			public IDictionary Fields;
			public IDictionary Children;
			public IBizObjDefinition Info = null;
			public string Name;
			public bool IsList = false;
			public IBizObjList ParentList = null;
			public IBizObj ParentObj = null;
			public int ParentListPos = 0;

			public MatchNodeInfo(string name, IBizObjDefinition info, bool isList)
			{
				Name = name;
				Fields = new Hashtable();
				Children = new Hashtable();
				Info = info;
				IsList = isList;
			}
		}

		protected AdoNetBizObjFormatter.MatchNodeInfo m_baseNode;
		protected IBizObjSource m_results;
		protected FormatterBehavior m_behavior = FormatterBehavior.addNew;
		protected AdoNetDataResponse m_resp;
		protected string m_bizObjSpec;
		protected Regex m_bizObjSpecElement;
		protected DataTable m_readerStructure;
		protected SourceType m_dataSourceType;
		protected string m_typeInfo;
		protected string m_mergeListName;
		protected IApplication m_app;
		protected bool m_isList = true;

		public AdoNetBizObjFormatter(Match mr, object[] extraInfo)
		{
			if( extraInfo != null && extraInfo.Length > 0 && extraInfo[0] is AdoNetDataResponse)
			{
				m_resp = (AdoNetDataResponse)extraInfo[0];
				m_app = Application.currentApp;
				m_bizObjSpec = mr.Groups[2].Value;
				m_bizObjSpecElement = Application.currentApp.resMgr.knownGoodPattern(@"{starts-with}{optional-ws}{optional ,}{optional-ws}({identifier}){optional-ws}{optional-balanced()}{optional-ws}");
				
				if( mr.Groups.Count == 4)
				{
					// if we are merging the db into an existing list the set the membership behavior
					if( string.Compare(mr.Groups[1].Value,"merge") == 0)
						m_behavior = FormatterBehavior.tryMatch;
					else if ( string.Compare(mr.Groups[1].Value,"match merge") == 0)
						m_behavior = FormatterBehavior.mustMatch;

					// set the name of the list we will merge into to the parameter listname
					m_mergeListName = mr.Groups[3].Value.Trim();
				}
				else
				{
					// Just report what we see for datasource information until I have time to figure out 
					// why this a datasource type even read/write etc...
					m_dataSourceType = SourceType.BasicSource;
					m_typeInfo = "";
					// "bizobj <spec>" gives the first object (or null), "bizobjlist <spec>" the list.
					m_isList = string.Compare(mr.Groups[1].Value, "bizobj", true) != 0;
				}
			}
		}

		internal string MergeListName
		{
			get
			{
				return m_mergeListName;
			}
		}

		/// <summary>
		/// Assuming the results are from a sql statement format as a bizobjlist... 
		/// When "N types of something from one table are format specification the ordering of the 
		/// results can be limiting because if you try to merge into a list and spec the other records 
		/// (not specified by the query to be returned immediately) you will get an error...
		/// 
		/// 
		/// %b(validatedactivity, validatedproduct(Product)) 
		/// 
		/// 
		/// </summary>
		public object format()
		{
			object formattedResultSet = null;

			try
			{
				IDataReader resultReader = m_resp.Reader;
				
				// need to know the schema in order to put any object in the desired field - need to resolve transforms etc...
				if( resultReader != null )
				{
					m_readerStructure = resultReader.GetSchemaTable();
					if( m_readerStructure == null)
					{
						throw new DataFormatException("No results set data schema was specified, can not format results");
					}

					m_baseNode = buildMatchNodeInfo(m_bizObjSpec,null);

					if( m_mergeListName != null)
					{
						formattedResultSet = m_resp.getPassedItem(m_mergeListName);
					}
					else
					{
						formattedResultSet = FullBizObjList.createInstance("",Application.currentApp.bizObjMgr.getDefinition(m_baseNode.Info.Name));
					}

					// A single business object passed to merge into is filled from the rows.
					if( formattedResultSet is IBizObj)
					{
						m_baseNode.IsList = false;
						m_baseNode.ParentObj = (IBizObj)formattedResultSet;
					}
					else
						m_baseNode.ParentList = (IBizObjList)formattedResultSet;

					int rowCount = 0;
					while(resultReader.Read() )
					{
						processNode(m_baseNode, resultReader);
						rowCount++;
					}
					if( m_baseNode.ParentList != null)
						m_baseNode.ParentList.refresh();
				}
			}
			catch(DataFormatException)
			{
				throw;
			}
			catch(Exception e)
			{
				throw new DataFormatException(GetType().Name, m_bizObjSpec, e);
			}

			if( !m_isList && formattedResultSet != null)
				return ((IBizObjList)formattedResultSet).numElements > 0 ? ((IBizObjList)formattedResultSet)[0] : null;
			return formattedResultSet;
		}

  /// <summary>
  /// Take the match specification and break it down to a key chain of child bizobjs in order of hierarchy for each node we will want to try and find
  /// a database column to handle finding the key and the fields...
  /// 
  /// recursive call for children
  /// </summary>
  /// <param name="bizObjSpec"></param>
  /// <param name="parent"></param>
  protected MatchNodeInfo buildMatchNodeInfo(string bizObjSpec, MatchNodeInfo parent)
  {
   MatchNodeInfo me = null;
   string fieldName = "";
   
   Match patternMatch = m_bizObjSpecElement.Match(bizObjSpec);
   if( patternMatch.Success)
   {
    fieldName = patternMatch.Groups[1].Value;
    string typeSpec = patternMatch.Groups[2].Value;
    bool isWriteType = true;
    IBizObjDefinition bd = null;

    IBizObjField childBizObjField;
    if( parent != null)
    {
     childBizObjField = parent.Info.getField(fieldName,true);
     if( childBizObjField != null)
     {
      if( childBizObjField.BizType == BizFieldType.BizObjList)
       bd = ((IBizObjList)childBizObjField.SampleValue).objectType;
      else if( childBizObjField.BizType == BizFieldType.BizObj)
      {
       bd = ((IBizObj)childBizObjField.SampleValue).type;
       isWriteType = false;
      }
     }
    }
    else
     bd = m_app.bizObjMgr.getDefinition(fieldName);

    if( bd == null)
     throw new BadBizObjTypeException(fieldName);

    me = new AdoNetBizObjFormatter.MatchNodeInfo(fieldName, bd, isWriteType);
    
    // three is no reason to try and loop over additional children if there are none
    while( typeSpec != null && typeSpec.Length > 0)
    {
     if( (patternMatch = m_app.resMgr.matches(m_bizObjSpecElement,typeSpec)) != null && patternMatch.Success)
     {
      // second regex group is '{...}' with brackets around it - if it is not there dont add extraneous empty ()'s - crap costs!
      if( patternMatch.Groups[2].Value == null)
       me.Children[patternMatch.Groups[1].Value] = buildMatchNodeInfo(patternMatch.Groups[1].Value,me);
      else
       me.Children[patternMatch.Groups[1].Value] = buildMatchNodeInfo(patternMatch.Groups[1].Value + "(" + patternMatch.Groups[2].Value + ")",me);
      // step through until we find the next bizonjType
      typeSpec = typeSpec.Substring(patternMatch.Length);
     }
     else
      break;
    }

    string fieldNamePrefix = fieldName.ToUpper();

    // build up the db readerIndex -> biz object field maps...
    try
    {
     IDictionary aliasMap = null;
     int j = m_readerStructure.Columns.Count;
     foreach( DataRow rdata in m_readerStructure.Rows)
     {
      IBizObjField thisField = null;
      string columnName = rdata["ColumnName"].ToString().ToUpper();
      
      string fieldPropName = columnName.StartsWith(fieldNamePrefix) ? columnName.Substring(fieldName.Length) : columnName; 
      string mappedColumnName = (string)m_resp.RequestInfo.FieldMappings[columnName];
      if( mappedColumnName != null && (thisField = bd.getField(mappedColumnName,false)) == null && mappedColumnName.StartsWith(fieldNamePrefix))
       thisField = bd.getField(mappedColumnName.Substring(fieldName.Length),false);
      
      if( thisField == null && mappedColumnName == null)
      {
       if( (thisField = bd.getField(columnName,false)) != null)
       {
        fieldPropName = columnName;
       }
       else if( fieldPropName != columnName && (thisField = bd.getField(fieldPropName,false)) != null)
       {
        fieldPropName = fieldPropName;
       }
       else 
       {
        // ok no direct luck... A field may carry a dbAlias decorator with the database column name so 
        // use it to dig one up if it exists...
        if( aliasMap == null)
        {
         aliasMap = new Hashtable();
         
         foreach(IBizObjField fld in bd.Fields.Values)
         {
          IDecorator decor = fld.Decorators["dbAlias"] as IDecorator;
          if( decor != null)
          {
           aliasMap[decor.Value.ToUpper()] = fld;
          }
         }
        }
        
        if((thisField = aliasMap[columnName] as IBizObjField) == null)
        {
         thisField = aliasMap[fieldPropName] as IBizObjField;
        }
       }
      }

      if( thisField != null )
      {
       fieldPropName = thisField.Name.ToUpper();
       bool convertToType = false;
       bool hasDefaultField = false;
       // its in the list for convert...
       if (thisField.BizType == BizFieldType.BizObj && ((IBizObj)thisField.SampleValue).type.Fields.Contains("") )
        hasDefaultField = true;

       if( !hasDefaultField &&  (thisField.FactoryType == "Guid" || thisField.FactoryType == "Binary" || thisField.BizType == BizFieldType.BizObj || thisField.BizType == BizFieldType.BizObjList) )
        convertToType = true;

       me.Fields[fieldPropName] = new AdoNetBizObjFormatter.BizObjField(thisField, (int)rdata["ColumnOrdinal"], convertToType, hasDefaultField);
      }
     }
    }
    catch(Exception e)
    {
     throw new DataFormatException(GetType().Name, bizObjSpec, e);
    }
   }
   return me;
  }


		/// <summary>
		/// Handle all the logic for creating a bizobj based on the node and reader and testing for first encounter of a particlar node instance (matching keys in resultset)
		/// </summary>
		/// <param name="node"></param>
		/// <param name="reader"></param>
		protected void processNode(MatchNodeInfo node, IDataReader reader)
		{
			IComparable nodeKeyVal = null;
			bool haveNodeData = false;
			IBizObj keyNodeInstance = null;
			Exception eTemp;

			// step 1 - find the key (uniqueness) so you know if this is an instance of the node type not just the node type
			try
			{
				if( node.IsList )
				{
					nodeKeyVal = makeNodeKey(node, reader);
					
					if( nodeKeyVal == null)
					{
						return;
					}
				}
			}
			catch(DataFormatException)
			{
				throw;
			}
			catch(Exception e)
			{
				eTemp = e;
				throw new DataFormatException(string.Format("No key node exists so object can not be processed for format {0} in node {1}.",m_bizObjSpec,node.Name), eTemp);
			}

			// Step 2: if the node instance is new in the resultset - create a new node's biz object...
			try
			{
				if( !node.IsList || node.LastKey == null || !node.LastKey.Equals(nodeKeyVal) )
				{
					node.LastKey = nodeKeyVal;

					// if this is a new instance of the type from db on if the records in the query are in the 
					// same order as the specification for the list structure make sure the list parent is initialized 
					// at the start of a new parent
					foreach(MatchNodeInfo childNode in node.Children.Values)
					{
						// I want no sticky state for children nodes
						childNode.LastKey = null;

						// if you are formatting a biz list and your format assumes order I want to reset the ParentListPos for a new instance...
						if( node.LastKey != null && childNode.IsList)
						{
							childNode.ParentListPos = 0;
						}
					}

					// create the biz object for the begining of a new data row or id change
					if( node.IsList)
					{
                        // add to list depending on what type of formatter i have - default is to create new records
                        if (m_behavior == FormatterBehavior.addNew)
                        {
                            keyNodeInstance = node.ParentList.insertNew();
                        }
                        else // the biz list id's can be null but if not it is a composite list and may be a partial match so be flexible to relationship changes but dont add records...
                        {
                            IBizObj rsBizObj = (node.ParentListPos >= node.ParentList.numElements ? null : node.ParentList[node.ParentListPos]);
                            int comparisonResult = 0;

                            if (rsBizObj == null)
                            {
                                // Ok they asked for new record based on order in resultset.  I created as many records 
                                // as complete matches on parent key
                                // all I can do now is create a new node
                                keyNodeInstance = node.ParentList.insertNew();
                                node.ParentListPos++;
                            }
                            else
                            {
                                // Lets see if the current list node is the current record
                                // if the sort order of the list (or db) changes to something other than the list definition
                                // sort order we may not find it but will keep looking until 
                                // the end of the list in which case it won't match the key

                                IComparable rsBizKeyObj = (IComparable)rsBizObj.KeyValue;
                                // this is an attempt to make strings case sensitive if thats what the encoding says... not quite there yet...
                                if (rsBizKeyObj is CompositeComparable)
                                    ((CompositeComparable)rsBizKeyObj).HasConflictingEncoding = m_resp.RequestInfo.DbConnection.encoding == BasicConnectionItem.ASCIIEncoding;
                                comparisonResult = encodingCompareTo(nodeKeyVal, rsBizKeyObj);
                                
                                if (comparisonResult == 0)
                                {
                                    keyNodeInstance = rsBizObj;
                                    node.ParentListPos++;
                                }
                                else if (comparisonResult < 0)
                                {
                                    // well ok I didn't find it right now so will gray areas in sorting in bizobjs vs. db i will keep going until i find it...
                                    bool matchExists = false;
                                    while (comparisonResult < 0 && ++node.ParentListPos < node.ParentList.numElements)
                                    {
                                        rsBizObj = node.ParentList[node.ParentListPos];
                                        rsBizKeyObj = (IComparable)rsBizObj.KeyValue;
                                        if (rsBizKeyObj is CompositeComparable)
                                            ((CompositeComparable)rsBizKeyObj).HasConflictingEncoding = m_resp.RequestInfo.DbConnection.encoding == BasicConnectionItem.ASCIIEncoding;
                                        if (encodingCompareTo(nodeKeyVal, rsBizKeyObj) == 0)
                                        {
                                            keyNodeInstance = rsBizObj;
                                            node.ParentListPos++;
                                            matchExists = true;
                                            break;
                                        }
                                    }
                                    if (!matchExists)
                                        throw new DataFormatException(string.Format("Attempting to locate key {0} for format {1} in node {2}.  Check resultset sort order and for parentless children.", nodeKeyVal, m_bizObjSpec, node.Name));
                                }
                                else
                                    throw new DataFormatException(string.Format("Attempting to locate key {0} for format {1} in node {2}.  Check resultset sort order and for parentless children.", nodeKeyVal, m_bizObjSpec, node.Name));

                            }
                        }
					}
					else
						keyNodeInstance = node.ParentObj;

					// 3: handle all key and column data being encountered for the first time - this is always expected for list results
					// since lists are guaranteed to allways have a different key
					try
					{
						object rCellValue = null; 
						BizObjField bField = null;

						foreach( BizObjField field in node.Fields.Values)
						{
							bField = field;
							rCellValue = reader.GetValue(field.ReaderIndex);

							if( field.ConvertType && rCellValue != null && rCellValue != DBNull.Value) 
							{
								// bizobj data stored as its XML text (as the generated requests store it) is read back from the XML
								if( rCellValue is string && (field.FieldInfo.BizType == BizFieldType.BizObj || field.FieldInfo.BizType == BizFieldType.BizObjList) && !field.HasDefaultField)
								{
									System.Xml.XmlTextReader xmlIn = new System.Xml.XmlTextReader(new System.IO.StringReader((string)rCellValue));
									xmlIn.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
									xmlIn.MoveToContent();
									if (field.FieldInfo.BizType == BizFieldType.BizObj)
										rCellValue = FullBizObj.createInstance(null, ((IBizObj)field.FieldInfo.SampleValue).type, xmlIn);
									else
										rCellValue = FullBizObjList.createInstance(((IBizObjList)field.FieldInfo.SampleValue).objectType, null, xmlIn);
								}
								// bizobj data is stored as a serialized byte array
								else if( (field.FieldInfo.BizType == BizFieldType.BizObj || field.FieldInfo.BizType == BizFieldType.BizObjList) && !field.HasDefaultField) 
								{
									BinaryFormatter deser = new BinaryFormatter();
									Binary serObjData = new Binary((byte[])rCellValue);
									DateTime st = DateTime.Now;
									rCellValue = deser.Deserialize(serObjData.DataStream);
									serObjData.Dispose();
									DateTime et = DateTime.Now;
									Console.WriteLine("{1}:Time to deserialize {0}",et - st, Thread.CurrentThread.Name );
								} 
								else
								{
									rCellValue = BaseBizObj.BizObjFieldFactory.createFromNickName(field.FieldInfo.FactoryType, new object[]{rCellValue});
								}
							}
								
							// only put it if my destination here is saying add it...
							if( rCellValue != null && rCellValue != System.DBNull.Value && keyNodeInstance != null)
							{
								if( field.ExtraInfo == null || field.HasDefaultField)
								{
									if(field.HasDefaultField)
									{
										IBizObj pbo = (IBizObj)((IBizObj)field.FieldInfo.SampleValue).Clone();
										pbo.put("", rCellValue);
										keyNodeInstance.put(field.FieldName, pbo);
									}
									else
									{
										keyNodeInstance.put(field.FieldName, rCellValue);
									}
								}
								else
								{
									keyNodeInstance.put(field.FieldName, rCellValue, field.ExtraInfo);
								}
							}
						}
					}
					catch(Exception e)
					{
						eTemp = e;
						throw new DataFormatException(string.Format("Unable to handle field information formatting bizObj {0} using format {1}.",(keyNodeInstance != null ? keyNodeInstance.type.Name : "unknown"),m_bizObjSpec), eTemp);
					}
				
					if( keyNodeInstance != null)
						haveNodeData = true;
				}
				else 
				{
					// then current node instance is the rule instance (1 to many ids in resultset and its the same object as before
					// do nothing
				}

				// 4: handle all children (recursive)
				try
				{
					foreach(MatchNodeInfo childNode in node.Children.Values)
					{
						if( haveNodeData)
						{
							// start handling non lists assuming it is 1 to many or one to one - not many to many...
							if( childNode.IsList)
							{
								childNode.ParentList = (IBizObjList)keyNodeInstance.get(childNode.Name);
							}
							else
							{
								childNode.ParentObj = (IBizObj)keyNodeInstance.get(childNode.Name);
							}
						}

						try
						{
							processNode(childNode, reader);
						}
						catch(Exception e)
						{
							throw new DataFormatException(string.Format("Failed to recusively call process node for childnode {0} using format {1}.", childNode.Name, m_bizObjSpec), e);
						}
					}
						
					if( keyNodeInstance != null)
					{
						keyNodeInstance.clearDirtyFlags();
						keyNodeInstance.isNew = false;
					}
				}
				catch(DataFormatException)
				{
					throw;
				}
				catch(Exception e)
				{
					eTemp = e;
					throw new DataFormatException(string.Format("Failure handling child biz obj for parent {0}, format {1}", (keyNodeInstance != null ? keyNodeInstance.type.Name : "unknown"),m_bizObjSpec), eTemp);
				}
			}
			catch(DataFormatException)
			{
				throw;
			}
			catch(Exception e)
			{
				eTemp = e;
				throw new DataFormatException(string.Format("Failure formatting node {0}, format {1}", node.Name, m_bizObjSpec), eTemp);
			}
		}

		protected int encodingCompareTo(IComparable currentRsNodeKey, IComparable listElementKey)
		{
			int comparisonResult = 0;

			if (m_resp.RequestInfo.DbConnection.encoding == BasicConnectionItem.ASCIIEncoding && listElementKey is string && currentRsNodeKey is string)
			{
				comparisonResult = System.Globalization.CultureInfo.CurrentCulture.CompareInfo.Compare(listElementKey as string, currentRsNodeKey as string, System.Globalization.CompareOptions.StringSort);
			}
			else
			{
				comparisonResult = listElementKey.CompareTo(currentRsNodeKey);
			}
			return comparisonResult;
		}

		protected IComparable makeNodeKey(MatchNodeInfo node, IDataReader reader)
		{
			IList nodeKeyColumnList = node.Info.KeyFields;
			bool nullKeyFieldsFound = true;
			if (nodeKeyColumnList == null)
			{
				throw new DataAccessException(string.Format("Cannot use bizobj types that do not define a key: BizObj type '{0}' doesn't have a key defined",node.Info.Name));
			}

			BizObjField bField = null;
			object rCellValue = 'x';
			// optimize for common key length of 1
			if( nodeKeyColumnList.Count == 1)
			{
				try
				{
					bField = (BizObjField)node.Fields[((IBizObjField)nodeKeyColumnList[0]).Name.ToUpper()];
					rCellValue = reader.GetValue(bField.ReaderIndex); 
					if(rCellValue is System.DBNull) 
						return null;
					if( rCellValue is System.Guid)
						rCellValue = new Swaf.BGuid.Guid((System.Guid)rCellValue);

					return (IComparable)rCellValue;
				}
				catch(Exception e)
				{
					throw new DataFormatException(string.Format("BizObjFormatter unable to find key field {0} in the db resultset.  The query must return the key values for each bizobj in the formatter to have the results formatted correctly.", ((IBizObjField)nodeKeyColumnList[0]).Name), e);
				}
			}
			else
			{
				CompositeComparable retVal = new CompositeComparable(m_resp.RequestInfo.DbConnection.encoding == BasicConnectionItem.ASCIIEncoding);
				nullKeyFieldsFound = true;

				foreach(IBizObjField keyField in nodeKeyColumnList)
				{
					String Name = keyField.Name.ToUpper();
					bField = (BizObjField)node.Fields[Name];
					if (bField != null)
					{
						int index = bField.ReaderIndex;
						// incase of null key fields encountered - it will return null as the call result
						
						object readerResult = reader.GetValue(index);
						if ( !(readerResult is System.DBNull) && readerResult != null)
						{
							nullKeyFieldsFound = false;
						}
						retVal.Add((readerResult is DBNull ? null : readerResult));
					}
					else
					{
						throw new DataAccessException(string.Format("Unable to obtain field info for field {0} in BizObj {1}",Name, node.Name));
					}
				}
				if (!nullKeyFieldsFound)
					return retVal;
				else
					return null;
			}
		}

	}
}
