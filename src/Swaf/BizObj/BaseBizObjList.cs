using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Xml;
using Swaf.Container;

namespace Swaf.BizObj
{
	/// <summary>
	/// Base Implementation of IBizObjList.
	/// </summary>
	abstract public class BaseBizObjList : IBizObjList, INameAddressSupport, ICloneable, IBindingList, IList, ICollection, IEnumerable, ITypedList, IDisposable, ICatalogItem
	{
        // The type class
        protected IBizObjDefinition m_bizObjType;

        // Name
        protected string m_listName;

        // The source, ie the store that created me
        protected IBizObjSource m_source;

        // Catalog stuff
        protected string m_catalogName;
        protected string m_expiration;
        protected string m_key;
        protected string m_searchPath = null;

		public BaseBizObjList(string listName, IBizObjDefinition bizObjType)
		{
            m_bizObjType = bizObjType;
            m_listName = listName;
        }

        public BaseBizObjList(IBizObjSource src)
        {
            m_source = src;
        }

        public BaseBizObjList()
        {
        }

        public void setType(IBizObjDefinition bizObjType)
        {
            m_bizObjType = bizObjType;
        }
        
        public virtual IBizObjSource Source { get { return m_source; } }

        /// <summary>
        /// The index is fetched from the source under the name "listName:fieldList", so the list
        /// name must be set for the lookup to match. Null is returned when the source has no such
        /// list or the list it returns is not keyed.
        /// </summary>
        public IKeyedBizObjList getIndex(string fieldList)
        {
            IBizObjList idx = Source.getList(objectType.Name, m_listName + ":" + fieldList);
            if (idx == null)
                return null;

            return idx is IKeyedBizObjList ? idx as IKeyedBizObjList : null;
        }

        public virtual IBizObjDefinition objectType { get { return m_bizObjType; } }

        /// <summary>
        /// Called after an object is added to this list. The indexes are fetched from the source by
        /// getIndex each time, so this list holds none to refresh; lists that keep their own override it.
        /// </summary>
        public virtual void refreshIndexesFromBizObj(IBizObj insertedObj)
        {
        }

		/// <summary>
		/// Options are matched as substrings. For example, "public deco(Internal)" chooses the
		/// public preset and sets the decoration to "Internal".
		/// </summary>
		virtual public System.String getXml(System.String options)
        {
            string name = Name;

            // Change name to use options if needed
            Regex nameRe = new Regex("name\\((\\w+)\\)");
            Match nm = nameRe.Match(options);
            if (nm.Success)
            {
                name = nm.Groups[1].Value;
            }
            else if (name == null || name == "")
            {
                if (objectType != null)
                    name = objectType.Name + "s";
            }

            // Parse options for use with lower level methods
            Regex decoRe = new Regex("deco\\((\\w+)\\)");
            // This decoration level is used whenever the options give no deco(...).
            String decoInfo = "ExternalUntrusted";
            nm = decoRe.Match(options);
            if (nm.Success)
                decoInfo = nm.Groups[1].Value;

            bool setOnly = options.IndexOf("setOnly") != -1 ? true : false;
            bool dirtyOnly = options.IndexOf("dirtyOnly") != -1 ? true : false;
            bool newOnly = options.IndexOf("newOnly") != -1 ? true : false;
            bool getBasic = options.IndexOf("basicProperties") != -1 ? true : false;
            bool getObjs = options.IndexOf("objProperties") != -1 ? true : false;
            bool getILists = options.IndexOf("listProperties") != -1 ? true : false;
            bool getSysVals = options.IndexOf("sysProperties") != -1 ? true : false;

            // Get convenient options working
            if (options.IndexOf("public") == 0)
            {
                setOnly = BizObjManager.XmlOutSetOnly;
                dirtyOnly = false;
                newOnly = false;
                getBasic = true;
                getObjs = true;
                getILists = true;
                getSysVals = false;
            }
            else if (options.IndexOf("all") == 0)
            {
                setOnly = false;
                dirtyOnly = false;
                newOnly = false;
                getBasic = true;
                getObjs = true;
                getILists = true;
                getSysVals = true;
            }

            return getXml(name, decoInfo, setOnly, dirtyOnly, newOnly, getBasic, getObjs, getILists, getSysVals, null);
        }

        virtual public String getXml(String options, System.IO.TextWriter writer)
        {
            string xml = getXml(options);
            writer.Write(xml);
            return xml;
        }

        virtual public String Xml { get { return getXml("public"); } }

        public String Name 
        { 
            get {
                return m_listName;
            }
            set {
                m_listName = value;
            }
        }

        public void put(string nameAddress, object val)
        {
            IBizObj item = (IBizObj)get(NameAddress.getFirstAddress(nameAddress));
            if (item != null)
            {
                item.put(NameAddress.getRemainingAddress(nameAddress), val);
            }
        }

        public void put(string nameAddress, object val, object extraInfo)
        {
            put(nameAddress, val);
        }

        /// <summary>
        /// An address's first part selects the item: "[n]" picks by position, "(field:value)"
        /// searches on that field, and any other text is read as a value of the type's key fields.
        /// The rest of the address is then resolved on the item it found.
        /// </summary>
        public object get(string nameAddress, params object[] infoArgs)
        {
            if (Cmn.IsEmpty(nameAddress))
                return this;
            
            IBizObj ret = null;
            string addr = NameAddress.getFirstAddress(nameAddress);
            bool createErrorObj = false;
            // The "-C" suffix asks for the item to be created when the lookup finds nothing. The
            // suffix is removed before the address is parsed.
            if (addr.EndsWith("-C"))
            {
                addr = addr.Substring(0, addr.Length-2);
                createErrorObj = true;
            }


            string keyName = null;
            object keyVal = null;
            if (addr.Length > 0 && addr[0] == '[')
            {
                // This assumes the text ends with "]". For example, "[3]" yields index 3, and
                // non-numeric text makes int.Parse throw.
                int idx = int.Parse(addr.Substring(1, addr.Length-2));
                ret = this[idx];
            }
            else if (addr.Length > 0 && addr[0] == '(')
            {
                int delimIdx = addr.IndexOf(':');
                // A parenthesised address without a colon leaves ret null rather than throwing.
                if (delimIdx != -1)
                {
                    // For "(city:Oslo)", keyName is "city" and keyVal is "Oslo", kept as a string
                    // with no type conversion.
                    keyName = addr.Substring(1, delimIdx-1);
                    keyVal = addr.Substring(delimIdx+1, addr.Length-delimIdx-2);
                    ret = search(keyName, keyVal);
                }

            }
            else if (addr != null)
            {
                keyName = objectType.KeyFieldNames;
                keyVal = objectType.convertValueToKeyType(addr);
                ret = search(keyName, keyVal);
            }

            // The new object takes the looked-up key with its dirty flags cleared, so it does not
            // look like a pending change. It is added to the key index, when one exists, rather
            // than to this list directly.
            if (createErrorObj && ret == null)
            {
                ret = Application.globalApp.bizObjMgr.create(m_bizObjType.Name);
                ret.put(m_bizObjType.KeyFieldNames, keyVal);
                ret.clearDirtyFlags();
                IKeyedBizObjList idx = Source == null ? null : getIndex(objectType.KeyFieldNames);
                if (idx != null)
                    idx.Add(ret);
            }

            if (NameAddress.isSingleAddress(nameAddress))
                return ret;

            if (ret != null)
                return ret.get(NameAddress.getRemainingAddress(nameAddress), infoArgs);

            return null;
        }

        public object get(string nameAddress, object oneArg)
        {
            return get ( nameAddress, new object [] { oneArg } );
        }

        public object get(string nameAddress)
        {
            return get(nameAddress, (object[])null);
        }

        public bool isGetOnly { get { return false; } }

        public bool containsField(string nameAddress)
        {
            return false;
        }

        public XmlSerializationSupport SerializationSupport {
            get {
                return XmlSerializationSupport.AsElement;
            }
        }

        #region IBindingList Members

        /// <summary>
        /// Adds a <see cref="T:System.ComponentModel.PropertyDescriptor"></see> to the indexes used for searching.
        /// </summary>
        /// <param name="property">The <see cref="T:System.ComponentModel.PropertyDescriptor"></see> to add to the indexes used for searching.</param>
        /// <PermissionSet><IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="UnmanagedCode, ControlEvidence" /></PermissionSet>
        virtual public void AddIndex(PropertyDescriptor property)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Gets a value indicating whether you can add items to the list using <see cref="M:System.ComponentModel.IBindingList.AddNew"></see>.
        /// </summary>
        /// <value></value>
        /// <returns>true if you can add items to the list using <see cref="M:System.ComponentModel.IBindingList.AddNew"></see>; otherwise, false.</returns>
        virtual public bool AllowNew { get { return true; } }

        /// <summary>
        /// Sorts the list based on a <see cref="T:System.ComponentModel.PropertyDescriptor"></see> and a <see cref="T:System.ComponentModel.ListSortDirection"></see>.
        /// </summary>
        /// <param name="property">The <see cref="T:System.ComponentModel.PropertyDescriptor"></see> to sort by.</param>
        /// <param name="direction">One of the <see cref="T:System.ComponentModel.ListSortDirection"></see> values.</param>
        /// <PermissionSet><IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="UnmanagedCode, ControlEvidence" /></PermissionSet>
        virtual public void ApplySort(PropertyDescriptor property, ListSortDirection direction)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Gets the <see cref="T:System.ComponentModel.PropertyDescriptor"></see> that is being used for sorting.
        /// </summary>
        /// <value></value>
        /// <returns>
        /// The <see cref="T:System.ComponentModel.PropertyDescriptor"></see> that is being used for sorting.
        /// </returns>
        /// <PermissionSet><IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="UnmanagedCode, ControlEvidence" /></PermissionSet>
        virtual public PropertyDescriptor SortProperty
        {
            get
            {
                return null;            }
        }

        /// <summary>
        /// Returns the index of the row that has the given <see cref="T:System.ComponentModel.PropertyDescriptor"></see>.
        /// </summary>
        /// <param name="property">The <see cref="T:System.ComponentModel.PropertyDescriptor"></see> to search on.</param>
        /// <param name="key">The value of the <paramref name="property"></paramref> parameter to search for.</param>
        /// <returns>
        /// The index of the row that has the given <see cref="T:System.ComponentModel.PropertyDescriptor"></see>.
        /// </returns>
        virtual public int Find(PropertyDescriptor property, object key)
        {
            throw new System.NotImplementedException();
        }

        /// <summary>
        /// Gets whether the list supports sorting.
        /// </summary>
        /// <value></value>
        /// <returns>true if the list supports sorting; otherwise, false.</returns>
        virtual public bool SupportsSorting
        { 
            get 
            { 
                return false; 
            } 
        }

        /// <summary>
        /// Gets whether the items in the list are sorted.
        /// </summary>
        /// <value></value>
        /// <returns>true if <see cref="M:System.ComponentModel.IBindingList.ApplySort(System.ComponentModel.PropertyDescriptor,System.ComponentModel.ListSortDirection)"></see> has been called and <see cref="M:System.ComponentModel.IBindingList.RemoveSort"></see> has not been called; otherwise, false.</returns>
        /// <PermissionSet><IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="UnmanagedCode, ControlEvidence" /></PermissionSet>
        virtual public bool IsSorted 
        { 
            get 
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether you can remove items from the collection using <see cref="M:System.Collections.IList.Remove(System.Object)"></see> or <see cref="M:System.Collections.IList.RemoveAt(System.Int32)"></see>.
        /// </summary>
        /// <value></value>
        /// <returns>true if you can remove items from the list; otherwise, false.</returns>
        virtual public bool AllowRemove 
        { 
            get
            {
                return true;
            } 
        }

        /// <summary>
        /// Gets whether you can search for items in the list using the <see cref="M:System.ComponentModel.IBindingList.Find(System.ComponentModel.PropertyDescriptor,System.Object)"></see> method.
        /// </summary>
        /// <value></value>
        /// <returns>true if the list supports searching using the <see cref="M:System.ComponentModel.IBindingList.Find(System.ComponentModel.PropertyDescriptor,System.Object)"></see> method; otherwise, false.</returns>
        virtual public bool SupportsSearching 
        { 
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets the direction the list is sorted.
        /// </summary>
        /// <value></value>
        /// <returns>One of the <see cref="T:System.ComponentModel.ListSortDirection"></see> values.</returns>
        virtual public ListSortDirection SortDirection 
        { 
            get 
            {
                return ListSortDirection.Ascending;
            }
        }

        /// <summary>
        /// Occurs when the list changes or an item in the list changes.
        /// </summary>
        /// <PermissionSet><IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="UnmanagedCode, ControlEvidence" /></PermissionSet>
        virtual public event ListChangedEventHandler ListChanged;


        /// <summary>
        /// Gets whether a <see cref="E:System.ComponentModel.IBindingList.ListChanged"></see> event is raised when the list changes or an item in the list changes.
        /// </summary>
        /// <value></value>
        /// <returns>true if a <see cref="E:System.ComponentModel.IBindingList.ListChanged"></see> event is raised when the list changes or when an item changes; otherwise, false.</returns>
        virtual public bool SupportsChangeNotification
        { 
            get {
                return false;
            }
        }

        /// <summary>
        /// Removes any sort applied using <see cref="M:System.ComponentModel.IBindingList.ApplySort(System.ComponentModel.PropertyDescriptor,System.ComponentModel.ListSortDirection)"></see>.
        /// </summary>
        /// <PermissionSet><IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="UnmanagedCode, ControlEvidence" /></PermissionSet>
        virtual public void RemoveSort()
        { 
            throw new System.NotImplementedException(); 
        }

        /// <summary>
        /// Removes an item from the collection.
        /// </summary>
        /// <param name="value">The <see cref="T:System.Object"></see> to remove from the <see cref="T:System.Collections.IList"></see>.</param>
        virtual public void Remove(object value)
        {
            throw new System.NotImplementedException();
        }

        virtual public object AddNew() 
        {
            return insertNew();
        }
        virtual public bool AllowEdit 
        { 
            get 
            {
                return true;
            }
        }

        public void RemoveIndex(PropertyDescriptor property)
        {
            throw new System.NotImplementedException();
        }

        #endregion

        #region IList Members

        public bool IsReadOnly { 
            get {
                return false;
            }
        }

        /// <summary>
        /// Writes through the non-generic indexer are ignored. Assignment must go through the typed
        /// indexer.
        /// </summary>
        object IList.this[int index]
        {
            get
            {
                return ((IBizObjList)this)[index];
            }
            set
            {
            }
        }

        public void RemoveAt(int index)
        {
            removeAt (index);
        }


        /// <summary>
        /// Inserts an item to the <see cref="IList"></see> at the specified index.
        /// </summary>
        /// <param name="index">The zero-based index at which value should be inserted.</param>
        /// <param name="value">The <see cref="Object"></see> to insert into the <see cref="IList"></see>.</param>
        virtual public void Insert(int index, object value)
        {
        }

        public bool Contains(object value)
        {
            return false;
        }

        /// <summary>
        /// Determines the index of a specific item in the <see cref="IList"></see>.
        /// </summary>
        /// <param name="value">The <see cref="Object"></see> to locate in the <see cref="IList"></see>.</param>
        /// <returns>
        /// The index of value if found in the list; otherwise, -1.
        /// </returns>
        virtual public int IndexOf(object value)
        {
            return 0;
        }


        virtual public int Add(object value)
        {
            return 0;
        }

        public bool IsFixedSize { get { return false; } }

        #endregion

        #region ICollection Members

        /// <summary>
        /// Gets a value indicating whether access to the <see cref="T:System.Collections.ICollection"></see> is synchronized (thread-safe).
        /// </summary>
        /// <value></value>
        /// <returns>true if access to the <see cref="T:System.Collections.ICollection"></see> is synchronized (thread-safe); otherwise, false.</returns>
        /// <PermissionSet><IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="UnmanagedCode, ControlEvidence" /></PermissionSet>
        public bool IsSynchronized 
        { 
            get { return false; }
        }

        public int Count { get { return numElements; } }

        /// <summary>
        /// Copies the elements of the <see cref="T:System.Collections.ICollection"></see> to an <see cref="T:System.Array"></see>, starting at a particular <see cref="T:System.Array"></see> index.
        /// </summary>
        /// <param name="array">The one-dimensional <see cref="T:System.Array"></see> that is the destination of the elements copied from <see cref="T:System.Collections.ICollection"></see>. The <see cref="T:System.Array"></see> must have zero-based indexing.</param>
        /// <param name="index">The zero-based index in array at which copying begins.</param>
        /// <PermissionSet><IPermission class="System.Security.Permissions.SecurityPermission, mscorlib, Version=1.0.5000.0, Culture=neutral, PublicKeyToken=b77a5c561934e089" version="1" Flags="UnmanagedCode, ControlEvidence" /></PermissionSet>
        public void CopyTo(Array array, int index)
        {
        }

        /// <summary>
        /// Gets an object that can be used to synchronize access to the <see cref="T:System.Collections.ICollection"></see>.
        /// </summary>
        /// <value></value>
        /// <returns>An object that can be used to synchronize access to the <see cref="T:System.Collections.ICollection"></see>.</returns>
        public object SyncRoot { get { return null; } }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Returns an <see cref="T:System.Collections.IEnumerator"></see> that can be used to iterate through the collection.
        /// </summary>
        /// <returns>
        /// An <see cref="T:System.Collections.IEnumerator"></see> that can be used to iterate through the collection.
        /// </returns>
        public IEnumerator GetEnumerator()
        {
            return new BizObjListEnumerator(this);
        }

        #endregion

        #region ITypedList Members

        /// <summary>
        /// Object-typed fields are flattened: each subfield becomes its own descriptor named
        /// "parent.child". The first pass counts the descriptors so the array can be sized exactly.
        /// Both passes must follow the same rules, or the second pass will run past the array or
        /// leave null slots.
        /// </summary>
        public PropertyDescriptorCollection GetItemProperties(PropertyDescriptor[] listAccessors)
        {
            int numPds = 0;
            IBizObjDefinition def = objectType;
            BizObjPropertyDescriptor bizPd;
            if (listAccessors != null && listAccessors.Length > 0)
            {
                // Only the first accessor is considered. When it is a list field, the descriptors
                // describe the element type of that list's sample value.
                bizPd =(BizObjPropertyDescriptor) listAccessors[0];
                if (bizPd.Field.BizType == BizFieldType.BizObjList)
                {
                    def = ((IBizObjList)bizPd.Field.SampleValue).objectType;
                }
            }

            foreach (BizObjField bzf in def.Fields.Values)
            {
                if (bzf.BizType == BizFieldType.BizObj)
                {
                    foreach (BizObjField tmp in ((IBizObj)bzf.SampleValue).type.Fields.Values)
                        numPds++;
                }
                else
                    numPds ++;
            }
            PropertyDescriptor [] pds = new PropertyDescriptor[numPds];

            int idx = 0;
            foreach (BizObjField bzf in def.Fields.Values)
            {
                if (bzf.BizType == BizFieldType.BizObj)
                {
                    IBizObjDefinition subDef = ((IBizObj)bzf.SampleValue).type;
                    foreach (BizObjField bf in subDef.Fields.Values)
                    {
                        pds[idx++]=new BizObjPropertyDescriptor(bf, subDef, bzf.Name + "." + bf.Name);
                    }
                }
                else
                    pds[idx ++]=new BizObjPropertyDescriptor(bzf, def);
            }

            return new PropertyDescriptorCollection(pds);
        }

        public string GetListName(PropertyDescriptor[] listAccessors)
        {
            if (listAccessors != null && listAccessors.Length > 0)
            {
                BizObjPropertyDescriptor bizPd =(BizObjPropertyDescriptor) listAccessors[0];
                if (bizPd.Field.BizType == BizFieldType.BizObjList)
                {
                    return ((IBizObjList)bizPd.Field.SampleValue).objectType.Name;
                }
                else
                    return objectType.Name;
            }
            else
                return objectType.Name;
        }
        #endregion

        /// <summary>
        /// Dispose and the finalizer share cleanUp. SuppressFinalize stops the finalizer from
        /// clearing the list and removing it from the source a second time.
        /// </summary>
        public void Dispose ( )
        {
            cleanUp();
            System.GC.SuppressFinalize(this);
        }

        void cleanUp ( )
        {
            Clear();
            // The list is unregistered from its source by name, so two lists with the same name in
            // one source would affect each other.
            if (Source != null) Source.RemoveList ( Name );
        }

        ~BaseBizObjList()
        {
            cleanUp();
        }

        public abstract IBizObj this [ int index ]
        {
            get; set;
        }

        public abstract IBizObj insertNew ( );

        public abstract int numElements { get; }

        public abstract IBizObj insertNewMakeCopy ( IBizObj obj );

        public abstract void refresh ( );

        public abstract string getXml (string name, string decoInfo, bool setOnly, bool dirtyOnly, bool newOnly,bool getBasic, bool getObjs, bool getILists, bool getSysVals, System.Xml.XmlTextWriter xmlOut);
        public abstract string getXml ( string name, bool setOnly, bool dirtyOnly, bool newOnly,
            bool getBasic, bool getObjs, bool getILists, bool getSysVals, System.Xml.XmlTextWriter xmlOut
            );

        public abstract void removeAt ( int index );

        public abstract IBizObjCursor createCursor ( );

        public abstract IBizObj search ( string fieldList, object matchValue );

        public abstract IBizObj search ( string fieldList, object matchValue, bool findNearestMatch );

        public abstract object Clone ( );

        public abstract void Clear ( );

        public string catalogName {
            get { 
                return m_catalogName;
            }
            set {
                   m_catalogName = value;
            }
        }


        public string key {
            get {
                return m_key;
            }
            set {
                m_key = value;
            }
        }

        public string expiration {
            get { 
                return m_expiration;
            }
            set { 
                    m_expiration = value;
            }
        }

        public string searchPath {
            get {
                return m_searchPath;
            }
            set {
                m_searchPath = value;
            }
        }


        public bool isCacheable { get { return true; } }

    }
}
