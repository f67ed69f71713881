using System;
using System.IO;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.Xml;
using System.Text;


using Swaf.Container;


namespace Swaf.BizObj.basic
{
    /// <summary>
    /// Used to sort biz objects by fields.
    /// </summary>
    [Serializable]
    public class BizObjSorter
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BizObjSorter"/> class.
        /// </summary>
        /// <param name="sortInfo">The sort info.</param>
        public BizObjSorter(string sortInfo)
        {
            Debug.Assert(sortInfo != null);
            m_sortFields = sortInfo.Split(",".ToCharArray());
        }

        /// <summary>
        /// Creates the key.
        /// </summary>
        /// <param name="obj">The obj.</param>
        /// <returns></returns>
        public object createKey(IBizObj obj)
        {
            Debug.Assert(obj != null);
            if (m_sortFields.Length == 1)
                return obj.get(m_sortFields[0]);
            else {
                // Several sort fields: build a comparable container of their values.
                CompositeComparable cvalues = new CompositeComparable (false/*caseSensitive*/, true /*ascending*/);
                foreach (string sortField in m_sortFields)
                {
                    object fieldValue = obj.get(sortField);
                    cvalues.Add(fieldValue);
                }
                return cvalues;
            }
        }

        protected string[] m_sortFields;

        /// <summary>
        /// The sort fields as a comma separated list.
        /// </summary>
        public string sortCriteria
        {
            get 
            {
                StringBuilder bldr = new StringBuilder(50);
                int lastIndex = m_sortFields.Length - 1;
                for (int i = 0; i < lastIndex; ++i)
                {
                    bldr.Append(m_sortFields[i]);
                    bldr.Append(",");
                }
                if (lastIndex != -1) bldr.Append(m_sortFields[lastIndex]);
                return bldr.ToString();
            }
        }
    }


    /// <summary>
    /// Filters a bizobjlist.
    /// </summary>
    [Serializable]
    public class BizObjFilterer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="BizObjFilterer"/> class.
        /// </summary>
        /// <param name="filterInfo">The filter info.</param>
        public BizObjFilterer(string filterInfo)
        {
            m_filterInfo = filterInfo;

            // Modify so that filterInfo == null or (empty string)
            // results in a straightforward copy.
            if( m_filterInfo != null && !m_filterInfo.Equals( string.Empty ) ) {
                string[] filters = m_filterInfo.Split(",".ToCharArray());
                foreach (string data in filters)
                {
                    string[] rval = data.Split("=".ToCharArray());
                    rval[1] = rval[1].ToLower();
                    values.Add(rval);
                }
            }
        }

        /// <summary>Checks the object against the filter values.</summary>
        /// <param name="obj"></param>
        /// <returns>true if object should be FILTERED out</returns>
        public bool shouldFilter(IBizObj obj) {

            string fieldName  = "";
            string fieldValue = "";

            foreach( string [] rval in values) {
                fieldName = rval[0] ;
                fieldValue = rval[1] ;

                // Test equal and don't add if not.
                object actual = obj.get(fieldName);
                if ( actual == null || !actual.ToString().ToLower().Equals(fieldValue) )
                    return true ;
            }
            
            // Hey! it passed, no filtering...
            return false ;
        }

        /// <summary>
        /// The filter info the filterer was created with.
        /// </summary>
        public string filterCriteria {
            get {
                return m_filterInfo;
            }
        }

        protected string m_filterInfo;
        protected IList values = new ArrayList ();
    }

    /// <summary>
    /// This list object will just create a cursor and sort/filter that cursor and serve it up to
    /// the people on the other side..  As you move around you are moving thorough the queried list
    /// of objects that are held in that cursor.  You have all the features of the BizObjList
    /// but a smaller resources footprint that is fixed no matter how big the db query actually is.
    /// </summary>
    [Serializable]
    public class IndexedFullBizObjList : BaseBizObjList, IKeyedBizObjList
    {
        public IndexedFullBizObjList(IBizObjList srcList, string sortInfo, string filterInfo) :
            this(srcList, sortInfo, filterInfo, true)
        {
        }

        public IndexedFullBizObjList(IBizObjList srcList, string sortInfo, string filterInfo,
            bool canUpdateSortFilter) :
            base(srcList.Source)
        {
            m_srcList = srcList;
            m_sort = new BizObjSorter(sortInfo);
            m_filter = new BizObjFilterer(filterInfo);
            m_canUpdateSortFilter = canUpdateSortFilter;

            refresh();
        }

        public bool sortAscending
        {
            get { return m_sortAscending; }
            set { m_sortAscending = value; }
        }

        public override IBizObj this[int index]
        {
            get { return (IBizObj)m_index[m_sortAscending ? index : m_index.Count - (index+1)].Value; }
            set {}
        }

        /// <summary>
        /// Insert a new object both in the index and source BizObjList.
        /// </summary>
        /// <returns>The object.</returns>
        public override IBizObj insertNew()
        {
            // this will return a reference for us to share
            IBizObj element = m_srcList.insertNew();

            // Add the new element to the index as well.
            m_index.Add((IComparable)m_sort.createKey(element), element);

            return element;
        }

        /// <summary>
        /// </summary>
        /// <remarks>Rule of thumb - number of elements</remarks>
        public override int numElements
        {
            get { return m_index.Count; }
        }

        /// <summary>
        /// Insert a new object as a clone of input and used a shared ptr to element on our iindex list.
        /// </summary>
        /// <returns>The new object.</returns>
        public override IBizObj insertNewMakeCopy(IBizObj obj)
        {
            // Make copy and put it in source index
            IBizObj element = m_srcList.insertNewMakeCopy(obj);
            
            // Share reference
            m_index.Add((IComparable)m_sort.createKey(element), element);

            return element;
        }

        /// <summary>
        /// Adds the object to the index and the source list.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="value"></param>
        /// <remarks>
        /// It is questionable whether this method should change the index based on the comparison key
        /// or if it only changes the underlying source list.  I do not know what it would mean to insert
        /// a value of some key and an index when the index itself does not seem to be relevant any longer.
        /// </remarks>
        public override void Insert(int index, object value)
        {
            IBizObj element = value as IBizObj;
            if (element != null)
            {
                // Share a reference here
                m_index.Add((IComparable)m_sort.createKey((IBizObj)value), (IBizObj)value);
                // normally they don't want to to use this method -- use addNew() instead, so I assume this is not
                // expected to be often used!
                m_srcList.Add((IBizObj)value);
            }
        }

        public override int Add(object value)
        {
            IBizObj element = value as IBizObj;
            if (element != null)
            {
                m_index.Add((IComparable)m_sort.createKey((IBizObj)value), (IBizObj)value);
                return m_srcList.Add((IBizObj)value);
            }
            return -1;
        }

        /// <summary>
        /// Add behavior but do not update source list.
        /// </summary>
        protected internal virtual void addBizObj (IBizObj obj)
        {
            m_index.Add((IComparable)m_sort.createKey(obj), obj);
        }

        public override IBizObjDefinition objectType
        {
            get
            {
                return m_srcList.objectType;
            }
        }

        /// <summary>
        /// Perform a query for an element and if found, return it.  If not found, return null
        /// </summary>
        /// <param name="fieldList">comma separated list of field names to match</param>
        /// <param name="matchValue">value to match</param>
        /// <returns>null or the matching object</returns>
        public override IBizObj search(string fieldList, object matchValue)
        {
           return m_srcList.search(fieldList, matchValue);
        }

        /// <summary>
        /// Perform a query for an element and if found, return it.  If not found and findNearestMatch = true,
        /// return element where only those fieldList matches.
        /// </summary>
        /// <param name="fieldList">comma separated list of field names to match</param>
        /// <param name="matchValue">value to match</param>
        /// <param name="findNearestMatch"></param>
        /// <returns>null or the matching object</returns>
        public override IBizObj search(string fieldList, object matchValue, bool findNearestMatch)
        {
            return m_srcList.search(fieldList, matchValue, findNearestMatch);
        }

        public override void removeAt(int index)
        {
            // NOTE: conceptually an index is irrelevant here -- we think the caller should have asked for the object
            // reference to delete!
        }

        public override void Remove(object value)
        {
            lock (m_index)
            {
                m_index.Remove((IComparable)m_sort.createKey((IBizObj)value));
                m_srcList.Remove(value);
            }
        }

        public override void refresh()
        {
            m_index = new BTree();

            for (IBizObjCursor cursor = m_srcList.createCursor(); !cursor.eof; cursor.moveNext())
            {
                // Filtering:
                if (!m_filter.shouldFilter(cursor.currentElement)) {
                    IComparable key = (IComparable)m_sort.createKey(cursor.currentElement);
                    if (key != null)
                        m_index.Add(key, cursor.currentElement);
                }
            }
        }

        public override IBizObjCursor createCursor()
        {
            return new IndexedFullBizObjCursor(this);
        }

        public override string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic,
            bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
        {
            return getXml(name, BaseBizObj.DefaultFieldDecoInfo, setOnly, dirtyOnly,
                newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
        }

        public override string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut) {

            bool createdXmlTextWriter = false;
            StringWriter sw = null;
            if (xmlOut == null)
            {
                // Create a new XmlTextWriter. xmlOut == null signals
                // toplevel entry.
                sw = new StringWriter();
                xmlOut = new XmlTextWriter(sw);
                createdXmlTextWriter = true;
            }

            // Optionally wrap the output within a name space... the actual obj stream handles this
            // for us if special name space indicators are actually incuded by writer calls.
            if (name != "")
                xmlOut.WriteStartElement(name);

            // Write the type attribute.
            if (getSysVals)
                xmlOut.WriteAttributeString ("type", m_srcList.objectType.Name);

            // Do we either have a nonempty list, OR don't require it to be set?
            if (m_index.Count > 0 || !setOnly) {
                for (int i = 0; i < m_index.Count; ++i) {
                    IBizObj element = ((IBizObjList)this)[i];
                    element.getXml(null, decoInfo, setOnly, dirtyOnly, newOnly, getBasic,
                        getObjs, getILists, getSysVals, xmlOut);
                }
            }

            // End the name space element if we began one.
            if (name != "")
                xmlOut.WriteEndElement();

            if( createdXmlTextWriter ) {
                // Close output buffers if we created a local xmlOut

                xmlOut.Close(); // aka flush output
                sw.Close();

                return sw.ToString();
            }
            else
                return null;
        }

        public IBizObj this[IComparable sortBasedKey]
        {
            get {
                if (sortBasedKey is int )
                    return this[(int)sortBasedKey];
                else {
                    int rank = m_index.Rank(sortBasedKey, false);
                    if (rank != -1)
                        return (IBizObj)m_index[rank].Value;
                    else
                        return null;
                }
            }

            // Can't set using this operator.
        }

        public string Sort
        {
            get { return m_sort.sortCriteria; }
            set {
                if (!m_canUpdateSortFilter)
                    throw new NotSupportedException("The Sort property cannot be changed on this object");

                m_sort = new BizObjSorter(value);
                refresh();
            }
        }

        public IBizObj find(IComparable sortBasedKey, bool nearestMatchOk)
        {
            int rank = m_index.Rank(sortBasedKey, nearestMatchOk);
            if (rank != -1)
                return (IBizObj)m_index[rank].Value;
            else
                return null;
        }

        public string Filter
        {
            get { return m_filter.filterCriteria; }
            set {
                if (!m_canUpdateSortFilter)
                    throw new NotSupportedException("The Filter property cannot be changed on this object");

                m_filter = new BizObjFilterer(value);
                refresh();
            }
        }

        public bool canChangeSortFilter
        {
            get { return m_canUpdateSortFilter; }
        }

        public override void Clear() {
            m_index = new BTree();
        }

        public override object Clone() {
            return null;
        }

        public override bool AllowNew {
            get {
                return true;
            }
        }

        public override void ApplySort(PropertyDescriptor property, ListSortDirection direction) {
            m_sort = new BizObjSorter(property.Name);
            m_sortAscending = direction == ListSortDirection.Ascending;
            m_sortProperty = property;

            // Because the search index order has changed, the index order has to be recalculated.
            refresh();
        }

        public override PropertyDescriptor SortProperty {
            get {
                return m_sortProperty;
            }
        }

        public override bool SupportsSorting {
            get {
                return true;
            }
        }

        public override bool IsSorted {
            get {
                return true;
            }
        }

        public override bool AllowRemove {
            get {
                return true;
            }
        }

        public override bool SupportsSearching {
            get {
                return false;
            }
        }

        public override ListSortDirection SortDirection {
            get {
                return m_sortAscending ? ListSortDirection.Ascending : ListSortDirection.Descending;
            }
        }

        public override event ListChangedEventHandler ListChanged
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { ci += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { ci -= value; }
        }

        public override bool SupportsChangeNotification {
            get {
                return false;
            }
        }

        public override object AddNew() {
            return insertNew ();
        }

        private ListChangedEventHandler ci = null;

        protected bool m_sortAscending = true;
        protected PropertyDescriptor m_sortProperty = null;

        public override bool AllowEdit
        {
            get { return true; }
        }

        // protected vars are mostly clones in the datasource, since they may come in handy there too...
        protected IBizObjList  m_srcList ;
        protected BTree        m_index;
        protected BizObjSorter m_sort;
        protected BizObjFilterer m_filter;
        protected bool m_canUpdateSortFilter;
    }
}
