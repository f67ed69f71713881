/*
 * Presents a sorted, filtered view over another business object list by holding an ordered BTree
 * index of the source's elements. refresh rebuilds the index by walking a cursor over the source
 * list, skipping objects the filterer rejects and keying the rest with the sorter's createKey.
 * Reads by position come from the index, and descending order is produced by reading the index
 * from its end rather than by rebuilding it. Additions go into both the index and the source list.
 * Changing Sort or Filter, or calling ApplySort, replaces the sorter or filterer and then rebuilds
 * the index, so the index always reflects the latest sort and filter.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Xml;

using Swaf.BizRule;
using Swaf.Config;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.IO;

namespace Swaf.BizObj.basic
{
	[Serializable]
	public class IndexedFullBizObjList : BaseBizObjList, IKeyedBizObjList
    {
        /// <summary>
        /// The list being viewed; new and added objects are stored here as well as in the index.
        /// </summary>
        protected IBizObjList m_srcList;
        /// <summary>
        /// Kept in ascending key order; replaced by a new tree on each refresh and on Clear.
        /// </summary>
        protected BTree m_index;
        protected BizObjSorter m_sort;
        protected BizObjFilterer m_filter;
        /// <summary>
        /// When false, the Sort and Filter setters throw NotSupportedException.
        /// </summary>
        protected bool m_canUpdateSortFilter;
        /// <summary>
        /// Set only by ApplySort and returned by SortProperty.
        /// </summary>
        protected PropertyDescriptor m_sortProperty;
        /// <summary>
        /// Only changes the order positions are read in; the index itself stays ascending.
        /// </summary>
        protected bool m_sortAscending = true;
        
        public IndexedFullBizObjList(IBizObjList srcList, string sortInfo, string filterInfo): 
                            this(srcList, sortInfo, filterInfo, true)
        {
        }

        /// <summary>
        /// The base is given the source list's Source, and the index is built straight away by
        /// refresh, so the view is usable as soon as it is constructed.
        /// </summary>
        public IndexedFullBizObjList(IBizObjList srcList, 
                string sortInfo, 
                string filterInfo, 
                bool canUpdateSortFilter
            ):base(srcList.Source)
        {
            m_srcList = srcList;
            m_sort = new BizObjSorter(sortInfo);
            m_filter = new BizObjFilterer(filterInfo);
            m_canUpdateSortFilter = canUpdateSortFilter;
            
            refresh();
        }
        public bool sortAscending
        {
            get
            {
                return m_sortAscending;
            }
            set
            {
                m_sortAscending = value;
            }
        }
        public override IBizObj this[int index]
        {
            get
            {
                // Descending reads mirror the position: with 5 entries, position 0 maps to index
                // entry 5 - (0 + 1) = 4, the largest key.
                return (IBizObj) m_index[((m_sortAscending)?index:m_index.Count - (index+1))].Value;
            }
            set
            {
            }
        }
        public override IBizObj insertNew()
        {
            IBizObj obj = m_srcList.insertNew();
            // The key must implement IComparable or the cast throws; the new object is put in the
            // source list first, so a failed cast still leaves it there.
            m_index.Add((IComparable)m_sort.createKey(obj), obj);
            return obj;
        }
		public override int numElements
		{
			get
			{
				// Counts indexed entries only, so it can be smaller than the source list when the
				// filter excludes objects.
				return m_index.Count;
			}
		}
        public override IBizObj insertNewMakeCopy(IBizObj obj)
        {
            IBizObj newObj = m_srcList.insertNewMakeCopy(obj);
            m_index.Add((IComparable)m_sort.createKey(newObj), newObj);
            return newObj;
        }

        

        public override void Insert(int index, object value)
        {
            if (value is IBizObj)
            {
                m_index.Add((IComparable)m_sort.createKey((IBizObj)value), (IBizObj)value);
                m_srcList.Add((IBizObj)value);
            }
        }

        public override int Add(object value)
        {
            if (value is IBizObj)
            {
                m_index.Add((IComparable)m_sort.createKey((IBizObj)value), (IBizObj)value);
                // The returned position is the one in the source list, not the object's position
                // in this sorted view.
                return m_srcList.Add((IBizObj)value);
            }
            return -1;
        }

        public override IBizObjDefinition objectType
        {
            get
            {
                return m_srcList.objectType;
            }
        }

        public override IBizObj search(string fieldList, object matchValue)
        {
            // Searches go to the source list, so they can return objects this view's filter
            // excludes.
            return m_srcList.search(fieldList, matchValue);
        }
        public override IBizObj search(string fieldList, object matchValue, bool findNearestMatch)
        {
            return m_srcList.search(fieldList, matchValue, findNearestMatch);
        }

        public override void removeAt(int index)
        {
            return;
        }
		public override void refresh()
		{
			// A fresh tree is built instead of clearing the old one, so every entry is re-keyed
			// with the current sorter.
			m_index = new BTree();
            IBizObjCursor c = m_srcList.createCursor();
            while (!c.eof)
            {
                if (!m_filter.shouldFilter(c.currentElement))
                    m_index.Add((IComparable)m_sort.createKey(c.currentElement), c.currentElement);
                c.moveNext();
            }
        }

        public override IBizObjCursor createCursor()
        {
            return new IndexedFullBizObjCursor(this);
        }

        public override string getXml(string name, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
        {
            return getXml(name, BaseBizObj.DefaultFieldDecoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
        }
        /// <summary>
        /// When no writer is passed, one over a StringWriter is created here, closed at the end,
        /// and its text returned; with a caller's writer, output is appended and null is returned.
        /// </summary>
        public override string getXml(string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly, bool getBasic, bool getObjs, bool getILists, bool getSysVals, XmlTextWriter xmlOut)
        {
            
            bool isMyWriter = false;
            StringWriter sw = null;

            if (xmlOut == null)
            {
                sw = new StringWriter();
                xmlOut = new XmlTextWriter(sw);
                isMyWriter = true;
            }


			if (name != "")
				xmlOut.WriteStartElement(name);

            if (getSysVals)
                xmlOut.WriteAttributeString("type", m_srcList.objectType.Name);

			if (m_index.Count > 0 || !setOnly)
			{
				for(int i = 0; i < m_index.Count; ++i)
				{
                    // Reading through the indexer writes the objects in the current sort
                    // direction.
                    IBizObj obj = this[i];
                    obj.getXml(null, decoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, xmlOut);
				}
			}
			
            if (name != "")
				xmlOut.WriteEndElement();

            if (isMyWriter)
            {
                xmlOut.Close();
                sw.Close();
                return sw.ToString();
            }

            return null;
        }


        public IBizObj this[IComparable sortBasedKey]
        {
            get
            {
                // An int key is taken as a position, not a sort key, so with a numeric sort field
                // the key 3 returns the fourth element rather than the object whose field is 3.
                if (sortBasedKey is int)
                    return this[(int)sortBasedKey];
                // Exact match only; a rank of -1 means no entry has that key and null is returned.
                int pos = m_index.Rank(sortBasedKey, false);
                if (pos != -1)
                    return (IBizObj) m_index[pos].Value;
                return null;
            }
        }

        public string Sort
        {
            get
            {
                return this.m_sort.sortCriteria;
            }
            set
            {
                if (!m_canUpdateSortFilter)
                    throw new NotSupportedException("The Sort property cannot be changed on this object");
                // The new sorter takes effect only after refresh re-keys every object.
                m_sort = new BizObjSorter(value);
                refresh();
            }
        }

        public IBizObj find(IComparable sortBasedKey, bool nearestMatchOk)
        {
            // With nearestMatchOk the rank may point at a nearby key; the position is used
            // directly, so m_sortAscending does not affect the result.
            int pos = m_index.Rank(sortBasedKey, nearestMatchOk);
            if (pos != -1)
                return (IBizObj) m_index[pos].Value;
            return null;
        }

        public string Filter
        {
            get
            {
                return m_filter.filterCriteria;
            }
            set
            {
                if (!m_canUpdateSortFilter)
                    throw new NotSupportedException("The Filter property cannot be changed on this object");
                // Passing null or an empty string gives a filterer that excludes nothing, so every
                // source object is indexed.
                m_filter = new BizObjFilterer(value);
                refresh();
            }
        }

        public bool canChangeSortFilter
        {
            get
            {
                return m_canUpdateSortFilter;
            }
        }



        #region IList Members

        
        public override void  Clear()
		{
			// Only the index is emptied; the source list keeps its objects, and a later refresh
			// brings them back.
			m_index = new BTree();
		}

		public override object Clone()
		{
			return null;
		}
        #endregion

        #region IBindingList Members

        public override void AddIndex(PropertyDescriptor property)
        {
            throw new NotImplementedException ();		
        }

        public override bool AllowNew
        {
            get 
            { 
                return true;
            }
        }

        public override void ApplySort(PropertyDescriptor property, ListSortDirection direction)
        {
            // The property name becomes the only sort field, so the index is keyed on that single
            // field's raw value.
            m_sort = new BizObjSorter(property.Name);
            // Direction is stored separately and applied when positions are read, not when the
            // tree is built.
            m_sortAscending = (direction == ListSortDirection.Ascending);
            m_sortProperty = property;
            refresh();
        }

        public override PropertyDescriptor SortProperty
        {
            get 
            { 
                return m_sortProperty;
            }
        }

        public override int Find(PropertyDescriptor property, object key)
        {
            throw new NotImplementedException ();		
        }

        public override bool SupportsSorting
        {
            get 
            { 
                return true;
            }
        }

        public override bool IsSorted
        {
            get 
            { 
                return true;
            }
        }

        public override bool AllowRemove
        {
            get 
            { 
                return true;
            }
        }

        public override bool SupportsSearching
        {
            get 
            { 
                return false;
            }
        }

        public override ListSortDirection SortDirection
        {
            get 
            { 
                return (m_sortAscending ? ListSortDirection.Ascending : ListSortDirection.Descending);
            }
        }

        public override event ListChangedEventHandler ListChanged;

        public override bool SupportsChangeNotification
        {
            get 
            { 
                return false;
            }
        }

        public override void RemoveSort()
        {
            throw new NotImplementedException ();
        }

        #endregion

        #region IList2 Members

		public override object AddNew()
		{
			// Delegates to insertNew, so the new object goes to the source list and the index.
			return insertNew();
		}

        public override bool AllowEdit
        {
            get
            {
                return true;
            }
        }

        #endregion
    }
}
