/*
 * Turns the rows of an ADO.NET data reader into a tree of business objects, following a nested
 * spec such as Name(child, other(grandchild)). The constructor takes the response and the spec
 * text from a regex match. format() reads the reader's schema and has buildMatchNodeInfo map
 * result columns onto the fields of each node in the spec. It then feeds every row to processNode,
 * which recurses through the child nodes with the same row. Rows must arrive sorted by key: each
 * list node remembers the last key it saw and, in merge modes, its position in an existing list,
 * so consecutive rows with the same key fill one object and add to its children.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Threading;
using System.Text.RegularExpressions;
using System.Runtime.Serialization.Formatters.Binary;
using Swaf;
using Swaf.BizObj;
using Swaf.BizObj.basic;
using Swaf.Container;

namespace Swaf.DataAccess
{
	/// <summary>
	/// AdoNetBizObjFormatter results formatter for AdoNet readers and data sets.
	/// </summary>
	public class AdoNetBizObjFormatter : IDataFormatter
	{
		protected Swaf.BizObj.IBizObjSource m_results;
		protected AdoNetDataResponse m_resp;
		/// <summary>
		/// Spec text from group 2 of the constructor's match; buildMatchNodeInfo parses it into the
		/// node tree.
		/// </summary>
		protected string m_bizObjSpec;
		/// <summary>
		/// Matches one spec element; buildMatchNodeInfo reads group 1 as the element name and group
		/// 2 as the text inside its optional parentheses.
		/// </summary>
		protected System.Text.RegularExpressions.Regex m_bizObjSpecElement;
		/// <summary>
		/// Schema table of the reader being formatted, with one row per result column;
		/// buildMatchNodeInfo reads the ColumnName and ColumnOrdinal values from it.
		/// </summary>
		protected DataTable m_readerStructure;
		protected SourceType m_dataSourceType;
		protected string m_typeInfo;
		/// <summary>
		/// Keeps its default of addNew, the first enum member, unless the constructor sees a merge
		/// keyword.
		/// </summary>
		protected FormatterBehavior m_behavior;
		/// <summary>
		/// Name of a list passed in with the request; when it is set, rows are merged into that
		/// list instead of into a new one.
		/// </summary>
		protected string m_mergeListName;

		protected Swaf.IApplication m_app;
		/// <summary>
		/// Root of the node tree built from the spec; its ParentList is the list that format()
		/// returns.
		/// </summary>
		protected MatchNodeInfo m_baseNode;

		/// <summary>
		/// Create bizobj formatter.  It expects that the
		/// response is an AdoNetDataResponse.
		/// </summary>
		/// <param name="mr">spec info</param>
		public AdoNetBizObjFormatter(System.Text.RegularExpressions.Match mr, object[] extraInfo)
		{
            // The formatter is configured only when the first extra argument is an
            // AdoNetDataResponse; otherwise every field keeps its default.
            if (extraInfo != null && extraInfo.Length > 0 && (extraInfo[0] is AdoNetDataResponse))
            {
                m_resp = (AdoNetDataResponse)extraInfo[0];
                m_app = Application.currentApp;
                m_bizObjSpec = mr.Groups[2].Value;
                m_bizObjSpecElement = Application.currentApp.resMgr.knownGoodPattern("{starts-with}{optional-ws}{optional ,}{optional-ws}({identifier}){optional-ws}{optional-balanced()}{optional-ws}");
                // Four groups means the pattern carries a merge keyword in group 1 and a list name
                // in group 3. The comparison is case-sensitive: "merge" selects tryMatch, "match
                // merge" selects mustMatch, and any other keyword leaves addNew.
                if (mr.Groups.Count == 4) {
                    if (string.Compare(mr.Groups[1].Value, "merge") == 0) {
                        m_behavior = FormatterBehavior.tryMatch;
                    }
                    else if (string.Compare(mr.Groups[1].Value, "match merge") == 0) {
                        m_behavior = FormatterBehavior.mustMatch;
                    }

                    m_mergeListName = mr.Groups[3].Value.Trim();
                }
                else {
                    m_dataSourceType = SourceType.Results;
                    m_typeInfo = "";
                }
            }
		}

        internal string MergeListName {
            get {
                return m_mergeListName;
            }
        }

        /// <summary>
        /// IDataFormatter implementation
        /// </summary>
        /// <returns>formatted data source from dbconnection request</returns>
        public object format()
        {
            object fmtData = null;
            try
            {
                // A null reader makes format() return null without error. Otherwise the schema
                // table is required, because all field mapping is built from it.
                IDataReader reader = m_resp.Reader;
                if (reader != null)
                {
                    m_readerStructure = reader.GetSchemaTable();
                    if (m_readerStructure == null)
                    {
                        throw new DataFormatException("No results set data schema was specified, can not format results");
                    }

                    // The node tree is built only after the schema has been read, because
                    // buildMatchNodeInfo matches result columns against m_readerStructure.
                    m_baseNode = buildMatchNodeInfo(m_bizObjSpec, null);

                    // In merge mode the target is looked up by name among the items passed with
                    // the request. Otherwise a new empty list is created for the root node's type.
                    if (m_mergeListName != null) {
                        fmtData = m_resp.getPassedItem(m_mergeListName);
                    }
                    else {
                        fmtData = FullBizObjList.createInstance("", m_app.bizObjMgr.getDefinition(m_baseNode.Info.Name));
                    }

                    // The passed item must be a biz object list; any other object makes this cast
                    // throw, and the exception is wrapped as a DataFormatException below.
                    m_baseNode.ParentList = (IBizObjList)fmtData;

                    int bizObjCount = 0;
                    // Every row goes through the root node; processNode decides whether the row
                    // starts a new object or only adds children to the current one.
                    while (reader.Read()) {
                        processNode(m_baseNode, reader);
                        bizObjCount++;
                    }

                    //Force deferred execution of the query generating this list
                    m_baseNode.ParentList.refresh();
                }
            }
            catch (DataFormatException)
            {
                // DataFormatExceptions pass through unchanged so they are not wrapped twice. Any
                // other exception is wrapped with the formatter type name and the spec.
                throw;
            }
            catch (Exception e) {
                throw new DataFormatException(GetType().Name, m_bizObjSpec, e);
            }

            return fmtData;
        }

        /// <summary>
        /// One node of the parsed spec. It holds the fields mapped to reader columns, keyed by
        /// upper-case field name, and the child nodes by name. It also holds the running state that
        /// processNode carries from row to row.
        /// </summary>
        protected class MatchNodeInfo {
            public IDictionary Fields;
            public IDictionary Children;
            /// <summary>
            /// Key of the object the previous row filled; a row with an equal key reuses that
            /// object instead of creating or locating one.
            /// </summary>
            public object LastKey;
            public IBizObjDefinition Info;
            /// <summary>
            /// List being filled by a list node. format() sets it for the root, and processNode
            /// sets it for each child from the parent object's field of the same name.
            /// </summary>
            public IBizObjList ParentList;
            /// <summary>
            /// Target object of a single (non-list) node, taken by processNode from the parent
            /// object's field of the same name.
            /// </summary>
            public IBizObj ParentObj;
            public string Name;
            public bool IsList;
            /// <summary>
            /// In merge modes, the index in ParentList of the next element expected to match a row.
            /// It advances each time a row matches an element or appends one.
            /// </summary>
            public int ParentListPos;
            public MatchNodeInfo(string name, IBizObjDefinition info, bool isList) {
                Name = name;
                Fields = new Hashtable();
                Children = new Hashtable();
                Info = info;
                IsList = isList;
            }
        }

        /// <summary>
        /// Links a biz object field to a reader column ordinal. Its flags tell processNode whether
        /// the raw value needs converting or must be wrapped in a default-field object.
        /// </summary>
        protected class BizObjField {
            protected int m_readerIndex;
            public IBizObjField FieldInfo;
            public bool ConvertType;
            public bool HasDefaultField;
            protected string m_extraInfo;
            public BizObjField(IBizObjField field, int readerIndex, bool convertType, bool hasDefaultField) {
                m_readerIndex = readerIndex;
                ConvertType = convertType;
                HasDefaultField = hasDefaultField;
                FieldInfo = field;

                //Force retrieved information to be flagged as externalTrusted
                m_extraInfo = "externalTrusted";
            }
            public string FieldName {
                get {
                    return FieldInfo.Name;
                }
            }
            public int ReaderIndex {
                get {
                    return m_readerIndex;
                }
            }
            /// <summary>
            /// Never null, because the constructor always sets it. processNode therefore passes it
            /// as the third argument of put for every field that has no default field.
            /// </summary>
            public string ExtraInfo {
                get {
                    return m_extraInfo;
                }
            }
        }

        /// <summary>
        /// addNew inserts a new object for every new key. tryMatch and mustMatch both walk an
        /// existing list in step with the rows, and processNode handles the two in the same way.
        /// </summary>
        protected enum FormatterBehavior {
            addNew,
            mustMatch,
            tryMatch
        }

        /// <summary>
        /// Parses one spec element and, recursively, its children. It resolves the biz object
        /// definition of each node and maps reader columns onto that definition's fields.
        /// </summary>
        protected MatchNodeInfo buildMatchNodeInfo(string bizObjSpec, MatchNodeInfo parent) {
            MatchNodeInfo bldNode = null;
            string nodeName = "";

            // When the spec does not match, null is returned.
            Match m = m_bizObjSpecElement.Match(bizObjSpec);
            if (m.Success) {
                nodeName = m.Groups[1].Value;
                string args = m.Groups[2].Value;

                bool isList = true;
                IBizObjDefinition info = null;
                IBizObjField bizObjField;
                // A child's type comes from the parent's field of the same name: a list field
                // gives the element type, and a single field gives the object type with isList
                // false. The root's type is looked up by name in the biz object manager.
                if (parent != null) {
                    bizObjField = parent.Info.getField(nodeName, true);
                    if (bizObjField != null) {
                        if (bizObjField.BizType == BizFieldType.list) {
                            info = ((IBizObjList)bizObjField.SampleValue).objectType;
                        }
                        else if (bizObjField.BizType == BizFieldType.single) {
                            info = ((IBizObj)bizObjField.SampleValue).type;
                            isList = false;
                        }
                    }
                }
                else {
                    info = m_app.bizObjMgr.getDefinition(nodeName);
                }

                // An unknown root name, a missing child field, or a child field that is neither
                // list nor single all end in BadBizObjTypeException.
                if (info == null) {
                    throw new BadBizObjTypeException(nodeName);
                }

                bldNode = new MatchNodeInfo(nodeName, info, isList);
                // Each pass takes one child element from the front of the argument text and drops
                // the matched length. For Name(a, b(c)) this builds children a and b, and b builds
                // its own child c by recursion.
                while (args != null && args.Length > 0) {
                    m = m_app.resMgr.matches(this.m_bizObjSpecElement, args);
                    if (m != null && m.Success) {
                        if (m.Groups[2].Value == null)
                            bldNode.Children[m.Groups[1].Value] = buildMatchNodeInfo(m.Groups[1].Value, bldNode);
                        else
                            bldNode.Children[m.Groups[1].Value] = buildMatchNodeInfo(m.Groups[1].Value + "(" + m.Groups[2].Value + ")", bldNode);
                        args = args.Substring(m.Length);
                    }
                    else
                        break;
                }

                // Upper-cased node name used as a column prefix; for node Item, the column
                // ITEMPRICE gets the local name PRICE.
                string parentName = nodeName.ToUpper();

                try {
                    IDictionary aliasedFields = null;

                    // int result for aggregate operations like "Count(*)" will return Columns.Count of 0.
                    //    but we still need to traverse and test columns names
                    // We will assert an exception only for a Result Set with no rows and no columns.
                    int colcount = m_readerStructure.Columns.Count;

                    // A column is kept only if it resolves to a field of this node's type. Columns
                    // that match nothing are silently left out of Fields.
                    foreach (DataRow readerDesc in m_readerStructure.Rows) {
                        IBizObjField fieldInfo = null;

                        string fieldName = readerDesc["ColumnName"].ToString().ToUpper();
                        string localName = fieldName.StartsWith(parentName) ? fieldName.Substring(nodeName.Length) : fieldName;
                        // An explicit mapping from the request wins. When a column has one, the
                        // name and alias lookups below are skipped even if the mapped name
                        // resolves to no field.
                        string mappedField = (string)m_resp.RequestInfo.FieldMappings[fieldName];

                        //Use explicit field defined in a mapping statement
                        if (mappedField != null) {
                            fieldInfo = info.getField(mappedField, false); //Try full field statement
                            if (fieldInfo == null && mappedField.StartsWith(parentName)) 
                                fieldInfo = info.getField(mappedField.Substring(nodeName.Length), false); //Try relative field statement
                        }

                        // Lookup order is the full column name, then the name without the node
                        // prefix, then the dbAlias decorators matched against either form.
                        if (fieldInfo == null && mappedField == null) {
                            //First try to find a match from the database field
                            fieldInfo = info.getField(fieldName, false);
                            if (fieldInfo != null) {
                                localName = fieldName;
                            }
                            else {
                                if (localName != fieldName) {
                                    fieldInfo = info.getField(localName, false);
                                    if (fieldInfo != null) {
                                        localName = localName;
                                    }
                                }

                                if (fieldInfo == null) { //Must use alias 
                                    // The alias table is built lazily, once per node, keyed by the
                                    // upper-cased alias value.
                                    if (aliasedFields == null) {
                                        aliasedFields = new Hashtable();
                                        foreach(IBizObjField field in info.Fields.Values) {
                                            IDecorator alias = field.Decorators["dbAlias"] as IDecorator;
                                            if (alias != null) {
                                                aliasedFields[alias.Value.ToUpper()] = field;
                                            }
                                        }
                                    }

                                    fieldInfo = aliasedFields[fieldName] as IBizObjField;
                                    if (fieldInfo == null) {
                                        fieldInfo = aliasedFields[localName] as IBizObjField;
                                    }
                                }
                            }
                        }

                        //If we finally found our field, make note of it
                        if (fieldInfo != null) {
                            // Whatever name matched, the entry is stored under the field's own
                            // upper-cased name. makeNodeKey relies on this when it looks up the
                            // key fields.
                            localName = fieldInfo.Name.ToUpper();

                            bool convertType = false;
                            bool hasDefaultField = false;
                            //If this is a list or we have the default field of a single composite
                            if (fieldInfo.BizType == BizFieldType.single && ((IBizObj)fieldInfo.SampleValue).type.Fields.Contains("")) {
                                hasDefaultField = true;
                            }

                            // Guid and Binary factory types, and nested objects stored as
                            // serialized bytes, are converted after reading. All other values are
                            // put as read.
                            if (!hasDefaultField) {
                                //Guids come back as general objects that are not convertable via a constricto
                                //General serializable objects must be deserialized
                                if (fieldInfo.FactoryType == "Guid"
                                    || fieldInfo.FactoryType == "Binary"
                                    || fieldInfo.BizType == BizFieldType.single
                                    || fieldInfo.BizType == BizFieldType.list) {
                                    convertType = true; 
                                }
                            }

                            // If a later column resolves to the same field, it replaces the
                            // earlier entry.
                            bldNode.Fields[localName] = new BizObjField(fieldInfo, (int)readerDesc["ColumnOrdinal"], convertType, hasDefaultField);
                        }
                    }
                }
                catch (Exception e) {
                    throw new DataFormatException(GetType().Name, bizObjSpec, e);
                }
            }

            return bldNode;
        }

        /// <summary>
        /// Applies one reader row to a node. It uses the key to decide whether the row starts a new
        /// object, fills the mapped fields, then recurses into every child with the same row. This
        /// way one flattened join result fills parents and nested children together.
        /// </summary>
        protected void processNode(MatchNodeInfo node, IDataReader reader) {
            IComparable key = null;

            bool haveRecord = false;
            IBizObj bizObj = null;

            try {
                // Only list nodes use keys. A null key, from a DBNull single key or an all-null
                // composite key, means the row holds nothing for this node, so the node and its
                // children are skipped.
                if (node.IsList) {
                    key = makeNodeKey(node, reader);
                    if (key == null) {
                        //Child node, or first node in single spec with no defined field, ignore key 
                        return;
                    }
                }
            }
            catch (DataFormatException) {
                throw;
            }
            catch (Exception e) {
                throw new DataFormatException(string.Format(
                    "No key node exists so object can not be processed for format {0} in node {1}.",
                    m_bizObjSpec, node.Name), e);
            }

            try {
                // Work is done when the key changes, and on every row for single nodes. A repeated
                // key goes straight to the children, so three rows with parent key 7 and child
                // keys 1, 2, 3 fill parent 7 once and add three child entries.
                if (!node.IsList || node.LastKey == null || !node.LastKey.Equals(key)) {
                    node.LastKey = key;

                    // Children forget their last key so the first row under the new parent is
                    // treated as new. Child list positions restart at 0 when this node has a key,
                    // because the parent object has changed.
                    foreach (MatchNodeInfo childNode in node.Children.Values) {
                        childNode.LastKey = null;
                        if (node.LastKey != null && childNode.IsList) {
                            //Causes biz objects to be refetched if the parent object has been replaced.
                            childNode.ParentListPos = 0;
                        }
                    }

                    if (node.IsList) {
                        if (m_behavior == FormatterBehavior.addNew) {
                            bizObj = node.ParentList.insertNew();
                        }
                        else {
                            // In merge modes the list is walked in step with the rows. Past the
                            // end of the list a new element is appended; otherwise the element at
                            // ParentListPos is checked against the row's key.
                            IBizObj listElement = node.ParentList.numElements <= node.ParentListPos ? null : node.ParentList[node.ParentListPos];

                            if (listElement == null) {
                                //Add at end
                                bizObj = node.ParentList.insertNew();
                                node.ParentListPos++;
                            }
                            else {
                                IComparable elementKey = (IComparable)listElement.KeyValue;
                                // Composite keys taken from the list are told whether the
                                // connection uses ASCII encoding, just as the row key built in
                                // makeNodeKey is.
                                if (elementKey is CompositeComparable) {
                                    ((CompositeComparable)elementKey).HasConflictingEncoding = (m_resp.RequestInfo.DbConnection.encoding == BasicConnectionItem.ASCIIEncoding);
                                }

                                //Sort array order matches result deterministically
                                int compareval = 0;
                                // The result is the element key compared to the row key, so a
                                // negative value means the element sorts first. Example: list keys
                                // 1, 2, 5, position 0 and row key 2 give -1, so the loop moves to
                                // index 1, matches, and leaves the position at 2.
                                compareval = encodingCompareTo(key, elementKey);
                                if (compareval == 0) {
                                    bizObj = listElement;
                                    node.ParentListPos++;
                                }
                                else if (compareval < 0) {
                                    //Try to find match up the list, try to recover someone else has tampered with pos
                                    bool found = false;
                                    // Scans forward until an equal key is found or the list ends;
                                    // reaching the end raises DataFormatException.
                                    while (compareval < 0 && (++node.ParentListPos < node.ParentList.numElements)) {
                                        listElement = node.ParentList[node.ParentListPos];
                                        elementKey = (IComparable)listElement.KeyValue;
                                        if (elementKey is CompositeComparable) {
                                            ((CompositeComparable)elementKey).HasConflictingEncoding = (m_resp.RequestInfo.DbConnection.encoding == BasicConnectionItem.ASCIIEncoding);
                                        }
                                        if (encodingCompareTo(key, elementKey) == 0) {
                                            bizObj = listElement;
                                            node.ParentListPos++;
                                            found = true;
                                            break;
                                        }
                                    }
                                    if (!found) {
                                        throw new DataFormatException(String.Format(
                                            "Attempting to locate key {0} for format {1} in node {2}.  " 
                                            + "Check resultset sort order and for parentless children.", key, m_bizObjSpec, node.Name));
                                    }
                                }
                                else {
                                    // The element at the current position sorts after the row key,
                                    // so in a list sorted like the rows the key cannot appear
                                    // further on.
                                    throw new DataFormatException(String.Format(
                                        "Attempting to locate key {0} for format {1} in node {2}.  "
                                        + "Check resultset sort order and for parentless children.", key, m_bizObjSpec, node.Name));
                                }
                            }
                        }
                    }
                    else { //Must be the parent we have been setup as something that needs filling
                        // A single node fills the object that its parent's row processing stored
                        // in ParentObj.
                        bizObj = node.ParentObj;
                    }

                    object readerData;
                    try {
                        readerData = null;
                        foreach (BizObjField fieldInfo in node.Fields.Values) {
                            // Columns are read by ordinal. Null and DBNull values are never put,
                            // so the values already in an object are kept in merge mode.
                            readerData = reader.GetValue(fieldInfo.ReaderIndex);

                            if (fieldInfo.ConvertType && readerData != null && readerData != System.DBNull.Value) {
                                //Binary objects need to be deserialized
                                if ((fieldInfo.FieldInfo.BizType == BizFieldType.single || fieldInfo.FieldInfo.BizType == BizFieldType.list) && ! fieldInfo.HasDefaultField) {
                                    BinaryFormatter formatter = new BinaryFormatter();
                                    Swaf.Binary contents = new Swaf.Binary((byte[])readerData);
                                    DateTime start = DateTime.Now;
                                    readerData = formatter.Deserialize(contents.DataStream);
                                    contents.Dispose();
                                    DateTime end = DateTime.Now;
                                    Console.WriteLine("{1}:Time to deserialize {0}", end - start, Thread.CurrentThread.Name);
                                }
                                else {
                                    readerData = Swaf.BizObj.BaseBizObj.BizObjFieldFactory.createFromNickName(fieldInfo.FieldInfo.FactoryType, readerData);
                                }
                            }

                            if (readerData != null && readerData != System.DBNull.Value && bizObj != null) {
                                // Because ExtraInfo is always set, the two-argument put is used
                                // only for default-field entries. Every other field is put with
                                // ExtraInfo as a third argument.
                                if (fieldInfo.ExtraInfo == null || fieldInfo.HasDefaultField) {
                                    if (fieldInfo.HasDefaultField) {
                                        IBizObj userData = (IBizObj)((IBizObj)fieldInfo.FieldInfo.SampleValue).Clone();
                                        ((INameAddressSupport)userData).put("", readerData);
                                        ((INameAddressSupport)bizObj).put(fieldInfo.FieldName, userData);
                                    }
                                    else {
                                        ((INameAddressSupport)bizObj).put(fieldInfo.FieldName, readerData);
                                    }
                                }
                                else {
                                    ((INameAddressSupport)bizObj).put(fieldInfo.FieldName, readerData, fieldInfo.ExtraInfo);
                                }
                            }
                        }
                    }
                    catch (Exception e) {
                        throw new DataFormatException(
                            String.Format("Unable to handle field information formatting bizObj {0} using format {1}.",
                            bizObj != null ? bizObj.type.Name: "unknown", m_bizObjSpec), e);
                    }

                    // haveRecord stays false when the key repeated, so the children keep the
                    // ParentList or ParentObj set by the earlier row.
                    if (bizObj != null) {
                        haveRecord = true;
                    }
                }

                try {
                    foreach (MatchNodeInfo childNode in node.Children.Values) {
                        //Make sure parent object is completed before going on to process children
                        if (haveRecord) { 
                            if (childNode.IsList) {
                                childNode.ParentList = (IBizObjList)((INameAddressSupport)bizObj).get(childNode.Name);
                            }
                            else {
                                childNode.ParentObj = (IBizObj)((INameAddressSupport)bizObj).get(childNode.Name);
                            }
                        }

                        try {
                            processNode(childNode, reader);
                        }
                        catch (Exception e) {
                            throw new DataFormatException(String.Format(
                                "Failed to recusively call process node for childnode {0} using format {1}.",
                                childNode.Name, m_bizObjSpec), e);
                        }
                    }

                    // This runs only for rows that filled the object, and only after all its
                    // children have been processed, so isNew is also cleared on appended elements.
                    if (bizObj != null) {
                        //Reset flags to original state, previous event for instance may have marked the bizobj dirty
                        bizObj.clearDirtyFlags();
                        bizObj.isNew = false;
                    }
                }
                catch (DataFormatException) {
                    throw;
                }
                catch (Exception e) {
                    throw new DataFormatException(String.Format("Failure "
                        + "handling child biz obj for parent {0}, format {1}", bizObj != null ? bizObj.type.Name : "unknown", m_bizObjSpec), e);
                }                
            }
            catch (DataFormatException) {
                throw;
            }
            catch (Exception e) {
                throw new DataFormatException(String.Format("Failure formatting node {0}, format {1}",
                    node.Name, m_bizObjSpec), e);
            }
        }

        /// <summary>
        /// Compares the list element key against the row key, with the sign of CompareTo on the
        /// element. On ASCII connections with string keys it uses a current-culture StringSort
        /// comparison instead of the keys' own CompareTo.
        /// </summary>
        protected int encodingCompareTo(IComparable currentRsNodeKey, IComparable listElementKey) {
            int compareval = 0;

            //For legacy support of badly setup case insensitive dbs
            //cause the sort to exactly match case insensitive db sorting order
            if ((m_resp.RequestInfo.DbConnection.encoding == BasicConnectionItem.ASCIIEncoding)
                && listElementKey is string && currentRsNodeKey is string) {

                compareval = System.Globalization.CultureInfo.CurrentCulture.CompareInfo.Compare(
                    listElementKey as string,
                    currentRsNodeKey as string,
                    System.Globalization.CompareOptions.StringSort);
            }
            else {
                compareval = listElementKey.CompareTo(currentRsNodeKey);
            }

            return compareval;
        }


        /// <summary>
        /// Builds the row's key for a node from its type's key fields. One key field gives the raw
        /// column value; several give a CompositeComparable of all the values.
        /// </summary>
        protected IComparable makeNodeKey(MatchNodeInfo node, IDataReader reader) {
            object keyData;

            IList keyFields = node.Info.KeyFields;
            bool allNulls = true;
            if (keyFields == null) {
                throw new DataAccessException(string.Format(
                    "Cannot use bizobj types that do not define a key: BizObj type '{0}' doesn't have a key defined",
                    node.Info.Name));
            }

            BizObjField fieldInfo = null;
            keyData = 'x';
            CompositeComparable cckey;
            if(keyFields.Count == 1) {
                try {
                    // The key field must have been mapped to a column by buildMatchNodeInfo. If it
                    // was not, the lookup yields null, the read throws, and the message below asks
                    // for the key columns in the query.
                    fieldInfo = (BizObjField)node.Fields[((IBizObjField)keyFields[0]).Name.ToUpper()];
                    keyData = reader.GetValue(fieldInfo.ReaderIndex);
                    if (keyData is System.DBNull) {
                        return null;
                    }
                    else if (keyData is System.Guid) {
                        // A System.Guid value is wrapped in BGuid.Guid before it is returned as
                        // the key.
                        keyData = new BGuid.Guid((System.Guid)keyData);
                    }

                    return (System.IComparable)keyData;
                }
                catch (Exception e) {
                    throw new DataFormatException(String.Format(
                        "BizObjFormatter unable to find key field {0} in the db resultset.  The query must return" 
                        + " the key values for each bizobj in the formatter to have the results formatted correctly.",
                        ((IBizObjField)keyFields[0]).Name), e);
                }
            }
            else { //Intentially does NOT throw if key not found for bizobj... case of single or related data
                // A composite key treats DBNull as null and is null only when every part is. For
                // example, parts (5, DBNull) give the key (5, null), while (DBNull, DBNull) makes
                // processNode skip the row.
                cckey = new CompositeComparable(m_resp.RequestInfo.DbConnection.encoding == BasicConnectionItem.ASCIIEncoding);
                allNulls = true;
                foreach (IBizObjField keyField in keyFields) {
                    string name = keyField.Name.ToUpper();
                    fieldInfo = (BizObjField)node.Fields[name];
                    if (fieldInfo != null) {
                        keyData = reader.GetValue(fieldInfo.ReaderIndex);
                        if (!(keyData is System.DBNull) && keyData != null) {
                            allNulls = false;
                        }
                        cckey.Add(keyData is System.DBNull ? null : keyData);
                    }
                    else {
                        // Unlike the single-key case, a composite key field with no mapped column
                        // throws DataAccessException directly.
                        throw new DataAccessException(
                            String.Format("Unable to obtain field info for field {0} in BizObj {1}", name, node.Name));
                    }
                }

                if (!allNulls)
                    return cckey;
                else
                    return null;
            }
        }
    }
}
