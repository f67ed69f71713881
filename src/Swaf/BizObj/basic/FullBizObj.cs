/*
 * Holds a business object's field values in a case-insensitive dictionary keyed by field name,
 * read through the IBizObjDefinition it is given, with dirty, validated, new and deleted state
 * kept beside them. XML input goes through createFromStream, which maps attributes and child
 * elements to fields, reads system flag elements, and tries unknown elements as items of list
 * fields. Reads fall back to a cached copy of each field's decorated sample value, and Method
 * fields run as scripts through callScriptMethod. Static createInstance helpers let an optional
 * early-bind factory wrap new objects, and ISerializable saves the definition name, the dictionary
 * and the flags.
 */
namespace Swaf.BizObj.basic {
    using System;
    using System.Collections;
    using System.Xml;
    using System.Text ;
    using System.Runtime.Serialization ;
    using Swaf ;
    using Swaf.BizObj ;
    using Swaf.Script ;
    
    
    /// <summary>
    /// Why the suffix FullBizObj?
    /// The idea is to have different approaches to bizobj implementations,
    /// and the derived classes will ideally have common characteristics.
    /// e.g. OptimizedBizObj could have a set of internal bitflags to denote flags
    ///  but eliminate the single hashtable while storing 'boxed' values.
    ///  whereas this class will store the values as a hashtable and not have
    ///  any encoded flags setting.
    ///
    ///  Somone not experienced in BizObjects might think of this as just having all of the
    /// bizobj data in a bag.  But the interpretation of the bag's contents is 
    /// bounded by the objecttype that is assigned to this bizobj.
    /// </summary>
    [Serializable]
    public class FullBizObj : BaseBizObj, ISerializable {
        /// <summary>
        /// When true, putSingleName logs a message whenever it stores a value whose runtime type
        /// differs from the field's PlatformType; it is false by default.
        /// </summary>
        public static bool s_logTypeMismatch = false ;
        
        /// <summary>
        /// Optional factory shared by all instances. When it is set, createInstance passes each new
        /// FullBizObj to createFromNickName with the definition name, and keeps the plain object if
        /// that call throws.
        /// </summary>
        private static Swaf.IClassFactory s_earlyBindFactory = null ;
        
        /// <summary>
        /// Provide a small amount of performance tuning to support
        /// the internal hashtable to manage values.
        /// </summary>
        protected IDictionary m_assignedFields = null;     // used to be HashTable;
        /// <summary>
        /// One bit per field, indexed by BizObjField.BizObjIndex; removeValue clears the bit, and
        /// an XML element named DirtyFlagName replaces the whole set.
        /// </summary>
        protected BitFlags  m_dirtyFlags = new BitFlags();
        protected BitFlags m_validatedFlags = new BitFlags();
        /// <summary>
        /// New objects start as new and not deleted; XML system flags or deserialization can
        /// overwrite both values.
        /// </summary>
        protected bool  m_isNew = true ;
        protected bool m_isDeleted = false ;

        public FullBizObj(IBizObjDefinition bizObjType):base(bizObjType) {
        }
        
        /// <summary>
        /// Until a field is assigned or cached the dictionary is null, so an empty Hashtable
        /// enumerator is returned instead; entries pair a field name with its value.
        /// </summary>
        public override IEnumerator GetEnumerator() {
            return m_assignedFields == null ? new Hashtable().GetEnumerator() : m_assignedFields.GetEnumerator();
        }

        public FullBizObj(string parentFieldName, IBizObjDefinition info, XmlTextReader xml) :
            this(parentFieldName,info,xml,DefaultFieldDecoInfo) {
        }

        /// <summary>
        /// Reparses the element's outer XML; catalogName is not used.
        /// </summary>
        public FullBizObj(XmlElement ele, string catalogName) : this(ele.OuterXml) {
        }

        /// <summary>
        /// A null definition makes createFromStream look the definition up by the root element name
        /// through the application's bizObjMgr. The string is parsed as an element fragment with
        /// XmlResolver set to null so that no external resources are fetched, and the reader is
        /// closed in finally whether or not parsing succeeds.
        /// </summary>
        public FullBizObj(String xml):this((IBizObjDefinition)null) {
            XmlTextReader r = null ;
            try {
                XmlNameTable names = new NameTable();
                XmlNamespaceManager ns = new XmlNamespaceManager(names);
                XmlParserContext ctx = new XmlParserContext(names, ns, null, XmlSpace.None) ;
                r = new XmlTextReader(xml,XmlNodeType.Element,ctx);
                r.XmlResolver = null ;
                // Fields are read only when the content is an element; text with no element leaves
                // the object with no fields.
                if ( r.MoveToContent() == XmlNodeType.Element )
                    createFromStream(null,null,r,DefaultFieldDecoInfo);
            }catch(Exception ) {
                throw ;
            } finally {
                if ( r != null )
                    r.Close();
            }
        }
        

        /// <summary>
        /// Expects the reader on the object's start element; the chained constructor sets
        /// m_bizObjType before any field is parsed.
        /// </summary>
        public FullBizObj(string parentFieldName, IBizObjDefinition info, XmlTextReader xml,string decoInfo) : this(info) {
            createFromStream(parentFieldName,info,xml,decoInfo);
        }

        /// <summary>
        /// Reads one object from the reader in two passes: attributes first, then child elements
        /// until the closing end tag. Example: &lt;Customer
        /// id='5'&gt;&lt;name&gt;Al&lt;/name&gt;&lt;/Customer&gt; puts "5" into field id and "Al"
        /// into field name, provided the definition has both fields.
        /// </summary>
        protected void createFromStream(string parentFieldName, IBizObjDefinition info, XmlTextReader xml, string decoInfo) {
            if ( info == null )
                info = m_bizObjType = Application.currentApp.bizObjMgr.getDefinition(xml.Name) ;
            
            if ( xml.HasAttributes ) {
                bool skipFurtherRead = false ;  // Read() would have already forwarded a bizobj and cursor to next element 

                // AttributeCount is read once into n before MoveToAttribute moves the cursor.
                for ( int i = 0,n=xml.AttributeCount; i < n; i++ ) {
                    xml.MoveToAttribute(i);
                    BizObjField f = info.Fields[xml.Name] as BizObjField; // does a name exist for these.

                    // Method fields are computed by script, so values given for them in XML are
                    // dropped without a log entry.
                    if ( f != null) {
                      if ( f.BizType != BizFieldType.Method ) { // verify the inverse for boolean get{}'s

                        string val = xml.Value ;
                        putSingleNameProcessed(f,val,decoInfo) ;
                      }
                    } else if ( ! processSystemFlag(xml,out skipFurtherRead) ) {
                        // Attributes that are neither fields nor system flags are logged and
                        // skipped.
                        Swaf.Application.globalApp.Log.write("Unknown attribute '{0}' was found while creating a '{1}' bizobj.  The attribute will be ignored",
                                    xml.Name,info.Name);
                    }
                }
                // Moves the reader back from the last attribute to the element node so that
                // IsEmptyElement and Read below act on the element.
                xml.MoveToElement();   // move container the element to process the child elements.
            }
            // An empty element such as <Customer/> has no child content, so only its attributes
            // are used.
            if (! xml.IsEmptyElement ) {
                // When the object's type has a field keyed by the empty string, that field takes
                // the element's whole text content and child elements are not mapped to fields.
                if ( type.Fields.Contains(string.Empty) ) {
                    put(string.Empty,getXmlContent(xml,info.Fields[string.Empty] as IBizObjField));
                } else {
                    bool isCompletedWithBizObject = false;
                    bool skipFurtherRead = false ;
                    
                    // Reads node by node. skipFurtherRead is set when the previous step already
                    // moved the reader past the element it handled, because ReadOuterXml and
                    // ReadInnerXml leave it on the next node, so that node is examined without a
                    // Read that would skip it.
                    while (! isCompletedWithBizObject ) {
                        if ( ! skipFurtherRead ) {
                            // Read returning false means the stream ended, which also ends the
                            // loop.
                            isCompletedWithBizObject = ! xml.Read() ;
                        }
                        skipFurtherRead = false ;
                        
                        if ( xml.NodeType == XmlNodeType.Element ) {
                            string eleName = xml.Name ;
                            BizObjField f = info.Fields[eleName] as BizObjField ;
                            
                            if ( f != null ) {
                              if ( f.BizType != BizFieldType.Method ) { // verify the inverse for boolean get{}'s
                                object val ;
                                // Fields that use the full XML element receive the element's outer
                                // markup as their value; ReadOuterXml advances the reader, so the
                                // next Read is skipped.
                                if ( skipFurtherRead = f.doesUseFullXmlElement() )
                                    val = xml.ReadOuterXml();
                                else {
                                    // Otherwise getElementContent gathers the text content, which
                                    // may be null for an element marked as null.
                                    val = getXmlContent(xml,f) ;
                                }
                                putSingleNameProcessed(f,val,decoInfo);
                              }
                             } 
                            else if ( ! processSystemFlag(xml,out skipFurtherRead) && ! tryToAddAsBizObjListItem(info,xml) ) {
                                    // Child elements that are not fields, not system flags and not
                                    // items of a matching list field are logged and skipped.
                                    Swaf.Application.globalApp.Log.write("Unknown child element '{0}'was found while creating a '{1}' bizobj.  The element will be ignored",
                                         xml.Name,info.Name);
                            }
                        } else if ( xml.NodeType == XmlNodeType.EndElement) {
                            // Only an end tag named like the object's type or like parentFieldName
                            // ends the object; other end tags are passed over.
                            if ( xml.Name == info.Name || (xml.Name == parentFieldName)) {
                                isCompletedWithBizObject = true ;
                                return ;
                            }
                        }
                    }
                }
            }
       }
        
        /// <summary>
        /// Recognises the four system flag names and replaces the matching state from the inner
        /// XML. ReadInnerXml leaves the reader on the following node, so wasCursorAdvanced equals
        /// the return value and the caller does not read again. Boolean.Parse throws on text other
        /// than true or false, ignoring case.
        /// </summary>
        private bool processSystemFlag(XmlTextReader xml, out bool wasCursorAdvanced) {
            bool isSystemFlag = true;
            
            if ( xml.Name == DirtyFlagName ) {
                m_dirtyFlags = new BitFlags(xml.ReadInnerXml());
            } else if ( xml.Name == ValidatedFlagName ) {
                m_validatedFlags = new BitFlags(xml.ReadInnerXml());
            } else if ( xml.Name == IsNewFlagName ) {
                m_isNew = Boolean.Parse(xml.ReadInnerXml());
            } else if ( xml.Name == IsDeletedFlagName ) {
                m_isDeleted = Boolean.Parse(xml.ReadInnerXml());
            } else
                isSystemFlag = false ;
            
            wasCursorAdvanced = isSystemFlag ;
            return isSystemFlag ;
        }
        
        
        /// <summary>
        /// An unknown element whose name is a registered definition becomes a new item of the first
        /// list field that holds that object type; the element is parsed with createInstance and a
        /// copy is inserted. Any exception is traced at verbose level and reported as not added.
        /// </summary>
        private bool tryToAddAsBizObjListItem(IBizObjDefinition info, XmlTextReader xml) {
            bool wasAdded = false;
            IApplication app = Swaf.Application.globalApp;
            string name = xml.Name;
            
            try {
                IBizObjDefinition objType = app.bizObjMgr.getDefinition(name);
                if (objType != null) {
                    // Scans the parent definition's fields and stops at the first BizObjList field
                    // whose item type name equals the element name.
                    foreach ( DictionaryEntry entry in info.Fields ) {
                        BizObjField field = (BizObjField)entry.Value ;
                        if ( field.BizType == BizFieldType.BizObjList ) {
                            IBizObjList parentList = (IBizObjList) @get(field.Name) ;
                            if ( parentList.objectType.Name.Equals(name) ) {
                              parentList.insertNewMakeCopy(createInstance(name,objType,xml));
                                wasAdded = true;
                                break;
                            }
                        }
                    }
                }
            }
            catch(Exception ex) {
                app.Trace.write( Swaf.Logging.TraceLevels.Verbose,"Encountered error trying " +
                    "to create bizobj element for ndoe {0} on bizobj {1}.  Error was {2}" ,name,info.Name,ex.ToString());
            }
            return wasAdded;
        }
        
        /// <summary>
        /// An empty builder counts as all whitespace.
        /// </summary>
        protected bool isAllWhitespace(StringBuilder buff) {
            if (buff.Length != 0) {
                for (int i= buff.Length, j = 0; j < i; ++j) {
                    if ( !Char.IsWhiteSpace(buff[j]) )
                        return false ;
                }
            }
            return true ;
        }

        
        /// <summary>
        /// An attribute supplies its value directly. For an element, getElementContent collects the
        /// text; a null builder afterwards means the element was marked null, so null is returned
        /// instead of an empty string.
        /// </summary>
        protected string getXmlContent(XmlTextReader xml, IBizObjField fld) {
            if ( xml.NodeType == XmlNodeType.Attribute) {
                return xml.Value ;
            } else {
                StringBuilder buff = null;
                getElementContent(xml,ref buff,fld);
                if ( buff != null )
                    return buff.ToString();
                return null ;
            }
        }
        
        /// <summary>
        /// Appends the text of the element the reader is on to buff and leaves the reader on its
        /// end element; buff set to null means a null value. Example:
        /// &lt;name&gt;A&lt;b&gt;B&lt;/b&gt;C&lt;/name&gt; gives "ABC", because child elements are
        /// read recursively into the same buffer.
        /// </summary>
        protected void getElementContent(XmlTextReader xml, ref StringBuilder buff, IBizObjField fld) {
            if ( buff == null )
                buff = new StringBuilder();
            if ( ! xml.IsEmptyElement ) {
                IDecorator d = fld == null ? null : ((IDecorator) fld.Decorators["xmlOut"]) ;
                // A field decorated xmlOut="rawElement", compared ignoring case, keeps its inner
                // markup, tags included, without parsing it.
                if ( d != null && String.Compare("rawElement",d.Value,true) == 0) {
                    buff.Append(xml.ReadInnerXml());
                    return ;
                }
                
                // With NullAsElementAttribute on, an attribute named by NullValueIndicatorName
                // whose value is "true", in any case, marks the value as null.
                if (BizObjManager.NullAsElementAttribute && xml.GetAttribute(BizObjManager.NullValueIndicatorName) != null &&
                        String.Compare(xml.GetAttribute(BizObjManager.NullValueIndicatorName), "true", true) == 0) {
                    buff = null ; // native null
                    return ;
                }
                
                
                while(xml.Read()) {
                    // Once buff is null, later text is no longer collected.
                    if ( buff != null && (xml.NodeType == XmlNodeType.Text || xml.NodeType == XmlNodeType.SignificantWhitespace ||
                         xml.NodeType == XmlNodeType.Whitespace||xml.NodeType==XmlNodeType.CDATA)) {
                        buff.Append(xml.Value);
                    }
                    else if (xml.NodeType == XmlNodeType.Element ) {
                        // A child element named like the null indicator means null only when no
                        // non-whitespace text came before it; otherwise it is read as ordinary
                        // content.
                        if ( xml.Name == BizObjManager.NullValueIndicatorName && isAllWhitespace(buff) ) {
                            buff = null ;
                        } else {
                            getElementContent(xml,ref buff,fld);
                        }
                    } else if ( xml.NodeType == XmlNodeType.EndElement )
                        return ; 
                }
            } else {
                // An empty element yields an empty string unless it carries the null-indicator
                // attribute.
                if (BizObjManager.NullAsElementAttribute && xml.GetAttribute(BizObjManager.NullValueIndicatorName) != null &&
                        String.Compare(xml.GetAttribute(BizObjManager.NullValueIndicatorName), "true", true) == 0) {
                    buff = null ; // native null
                } else buff.Append("");  
            }
        }
        // end of xml elements not our own
        #region BizObj Instance Creation
        
        public static IBizObj createInstance(IBizObjDefinition def) {
            // Each createInstance overload first builds a plain FullBizObj. If the early-bind
            // factory is set, its createFromNickName result replaces that object, and any
            // exception from the factory leaves the plain object in place.
            IBizObj bo = new FullBizObj(def);
            if ( EarlyBindFactory != null ) {
                try {
                    bo = (IBizObj) EarlyBindFactory.createFromNickName( def.Name,bo);
                }
                catch {
                    //do nothing, just return bo as the class type ;
                }
            }
            return bo;
        }
        
        public static IBizObj createInstance(String parentName, IBizObjDefinition info, XmlTextReader xml) {
            // Uses the default field decoration info.
            return createInstance(parentName,info,xml,BaseBizObj.DefaultFieldDecoInfo);
        }
        
        public static IBizObj createInstance(String parentName, IBizObjDefinition info, XmlTextReader xml,string decoInfo) {
            IBizObj bo = new FullBizObj(parentName,info,xml,decoInfo);
            if ( EarlyBindFactory != null ) {
                try {
                    bo = (IBizObj) EarlyBindFactory.createFromNickName( info.Name,bo);
                }
                catch {
                    //do nothing, just return bo as the class type ;
                }
            }
            return bo;
        }
        public static IClassFactory EarlyBindFactory {
            get { return s_earlyBindFactory ; }
            set { s_earlyBindFactory = value ;}
        }
        /// <summary>
        /// Clears the shared factory, so later createInstance calls return plain FullBizObj
        /// objects.
        /// </summary>
        public static void resetFactoryReferences() {
            s_earlyBindFactory = null ;
        }

        #endregion
        
        
        /// <summary>
        /// A field missing from the definition counts as absent. Method fields always count as
        /// present because they are computed. Other fields count only when the dictionary holds a
        /// value for them, whether assigned or cached by a read of the sample value.
        /// </summary>
        public override bool containsSingleField(string singleName) {
            IBizObjField ifield = m_bizObjType.getField(singleName,false);

            if ( ifield == null) return false ;
            if ( ifield.BizType == Swaf.BizObj.BizFieldType.Method )
                return true ;
            
            return (m_assignedFields != null && m_assignedFields.Contains(singleName)) ;
        }
        
        /// <summary>
        /// Removes only fields that are defined and currently held in the dictionary, and clears
        /// their dirty and validated bits at the same time; otherwise nothing changes.
        /// </summary>
        protected override void removeValue(string singleName) {
            BizObjField f = m_bizObjType.getField(singleName,true) as BizObjField ;
            if ( f != null && (m_assignedFields != null) && m_assignedFields.Contains(singleName)) {
                m_assignedFields.Remove(singleName);
                m_dirtyFlags.setBit(f.BizObjIndex,false);  // should it be removed.
                m_validatedFlags.setBit(f.BizObjIndex,false);
            }
        }
    
        
        #region Flag Set/Read Impls
        protected override BitFlags DirtyFlags { get { return m_dirtyFlags; }}
        protected override BitFlags ValidatedFlags { get { return m_validatedFlags ;}}
        
        public override bool isNew { 
            get {return m_isNew; } 
            set {m_isNew = value;}
        }
        
        public override bool isDeleted { 
            get  { return m_isDeleted ; } 
            set { m_isDeleted = value ; }
        }
        #endregion

        public override Object Clone() {
            // Copies by writing the object to XML with the "all setOnly" options and parsing that
            // text back into a new object of the same definition, so values are re-created from
            // their XML text.
            XmlTextReader r = new XmlTextReader(new System.IO.StringReader(getXml("all setOnly")));
            r.MoveToContent();
            return new FullBizObj(null,m_bizObjType,r);
        }
        
        #region Get Impls
        
        /// <summary>
        /// A field counts as set only if it is in the dictionary and its value differs from the
        /// field's decorated sample value; a stored null counts as set only when the sample is not
        /// null. Example: a sample of "0" with a stored "0" gives false.
        /// </summary>
        protected override bool isSingleFieldSet(string singleName) {
            // Unlike isSingleField methods which don't directly go to the internal hashtable,
            // this one always access that hashtable. not the getSingleField()
            object val = null;
            if ( m_assignedFields != null && m_assignedFields.Contains(singleName)) {
                val = m_assignedFields[singleName];
                    if ( val == null )
                        return ( m_bizObjType.getField(singleName,true).DecoratedSampleValue != null );
                    else return (! m_assignedFields[singleName].Equals(m_bizObjType.getField(singleName,true).DecoratedSampleValue));
            }
            return false;
        }
        
        /// <summary>
        /// Returns a stored value first. Otherwise a Method field runs its script with no extra
        /// arguments and is not cached. Other fields take a copy of the decorated sample value,
        /// made by Clone or by the field factory, and cache it so later reads see the same
        /// instance. A null sample returns null without caching.
        /// </summary>
        protected override object getSingleName(string singleName) {
            object retVal  = null ;
            if ( m_assignedFields != null && m_assignedFields.Contains(singleName) ) {
                retVal = m_assignedFields[singleName];
            } else {
                IBizObjField fld = m_bizObjType.getField(singleName,true);
                if ( fld.BizType == BizFieldType.Method ) {
                    retVal = callScriptMethod(fld,new object[0],true);
                }
                else {
                    retVal = fld.DecoratedSampleValue ;
                    if ( retVal != null) {
                        if ( retVal is ICloneable)
                            retVal = ((ICloneable)retVal).Clone();
                        else
                            retVal = BaseBizObj.BizObjFieldFactory.createFromNickName(fld.FactoryType,retVal);
                        // The dictionary is created lazily under a lock on this object, with a
                        // second null check inside so two threads cannot both create it. Keys
                        // compare ignoring case, so "Name" and "name" are one field.
                        if ( m_assignedFields == null) {
                            lock( this) {
                                if ( m_assignedFields == null) {
                                    m_assignedFields = new Hashtable(new CaseInsensitiveHashCodeProvider(),new CaseInsensitiveComparer());
                                }
                            }
                        }
                        // cache value for later accessor
                        m_assignedFields[singleName] = retVal;
                    }
                }
            }
            return retVal ;
        }
        
        /// <summary>
        /// Runs the field's script node with the object itself, then the current application, then
        /// the caller's values. For a get whose argument count is one more than
        /// node.Parameters.Length, a trailing string or null is dropped. Example: two infoArgs give
        /// four; a node with three parameters then gets three arguments. A field whose sample value
        /// is not a ScriptContainerNode returns null.
        /// </summary>
        protected object callScriptMethod(IBizObjField field, object [] infoArgs, bool isGet) {
            ScriptContainerNode node = field.SampleValue as ScriptContainerNode ;
            if ( node == null )
                return null ;

            int argLength = infoArgs.Length + 2;
            int aCount = argLength ;

            if ( isGet && argLength == node.Parameters.Length + 1) {
                // attempting to get a parameterized accessor, but it it may
                // not be setting the name of the cursor
                if ( infoArgs[infoArgs.Length - 1] is string || infoArgs[infoArgs.Length - 1] == null)
                    aCount-- ;
            }

            object[] args = new object[aCount] ;
            args[0] = this;
            args[1] = Application.currentApp;

            Array.Copy(infoArgs,0,args,2,aCount - 2);  // baseline
            if ( isGet ) {
                return (node.@get(null,args));
            } else {
                node.put(null,args);
                return null ;
            }
        }

        /// <summary>
        /// Behaves like the single-argument overload, except that Method fields receive the extra
        /// values as script arguments.
        /// </summary>
        protected override object getSingleName(string singleName, object [] extra) {
            object retVal  = null ;
            if ( m_assignedFields != null && m_assignedFields.Contains(singleName) ) {
                retVal = m_assignedFields[singleName];
            } else {
                IBizObjField fld = m_bizObjType.getField(singleName,true);
                if ( fld.BizType == BizFieldType.Method ) {
                    retVal = callScriptMethod(fld,extra,true);
                }
                else {
                    retVal = fld.DecoratedSampleValue ;
                    if ( retVal != null) {
                        if ( retVal is ICloneable)
                            retVal = ((ICloneable)retVal).Clone();
                        else
                            retVal = BaseBizObj.BizObjFieldFactory.createFromNickName(fld.FactoryType,retVal);
                        if ( m_assignedFields == null) {
                            lock( this) {
                                if ( m_assignedFields == null) {
                                    m_assignedFields = new Hashtable(new CaseInsensitiveHashCodeProvider(),new CaseInsensitiveComparer());
                                }
                            }
                        }
                        // cache value for later accessor
                        m_assignedFields[singleName] = retVal;
                    }
                }
            }
            return retVal ;
        }
        #endregion
    
        #region Set Impls
        /// <summary>
        /// Creates the dictionary on first write with the same double-checked lock as the getters.
        /// Ordinary fields are stored under the definition's field name, so the key keeps the
        /// definition's spelling whatever case the caller used. Method fields receive the value as
        /// their only script argument and store nothing. A type mismatch is logged only when
        /// s_logTypeMismatch and shouldValueBeFieldType are both set, and the value is stored
        /// anyway.
        /// </summary>
        protected override void putSingleName(string singleName,object val, object extraInfo, bool shouldValueBeFieldType) {
            BizObjField f ;

            if ( m_assignedFields == null) {
                lock( this) {
                    if ( m_assignedFields == null) {
                        m_assignedFields = new Hashtable(new CaseInsensitiveHashCodeProvider(),new CaseInsensitiveComparer());
                    }
                }
            }
            
            f = m_bizObjType.getField(singleName,true) as BizObjField ;

            // log if the new value is not the expected type for the bizobj field (do it in put() ?)
            if ( f.BizType != BizFieldType.Method ) {
                if ( shouldValueBeFieldType && val != null && f.PlatformType != val.GetType() && s_logTypeMismatch == true) {
                    Application.globalApp.Log.write(
                        string.Format("Putting a different type into bizobj '{0}.{1}'. Expected type is '{2}', but being put with  '{3}'",
                            m_bizObjType.Name,singleName,f.PlatformType.Name,val.GetType().Name));
               }
                m_assignedFields[f.Name] = val ;
            } else {
                callScriptMethod(f,new object[] {val},false) ;
            }
        }

        /// <summary>
        /// Converts a raw value into the field's platform type. NetClass fields go through the
        /// field factory, where an empty string produces a default instance and a null value stays
        /// null. BizObj fields parse the value's text as XML for the factory type's definition, and
        /// BizObjList fields parse it as a list. Any failure is logged and the value is returned
        /// unconverted.
        /// </summary>
        protected override object createPlatformTypeInstance(BizObjField field, object val) {
            try {
                if ( field.BizType == BizFieldType.NetClass) {
                    if ( val != null ) {
                        if ( val is string && ((string)val).Length == 0) {
                            val = BizObjFieldFactory.createFromNickName(field.FactoryType);
                        } else
                            val = BizObjFieldFactory.createFromNickName(field.FactoryType,val);
                    }
                } else if ( field.BizType == BizFieldType.BizObj ) {
                    IBizObjDefinition objInfo = Swaf.Application.globalApp.bizObjMgr.getDefinition(field.FactoryType);
                    if ( objInfo != null ) {
                        XmlTextReader xml = new XmlTextReader(new System.IO.StringReader(val.ToString()));
                        xml.XmlResolver = null ;
                        xml.MoveToContent() ;
                        val = createInstance(objInfo.Name,objInfo,xml);
                    }
                } else if ( field.BizType == BizFieldType.BizObjList ) {
                    XmlTextReader xml = new XmlTextReader(new System.IO.StringReader(val.ToString()));
                    xml.XmlResolver = null ;
                    xml.MoveToContent() ;
                    val = FullBizObjList.createInstance(null,null,xml);
                }
            } catch {
                Application.globalApp.Log.write(
                    string.Format("Unable to convert a '{0}' to a '{1}' for bizobj field '{2}.{3}'",(val == null ) ? "null" : val.GetType().Name,field.PlatformType.Name,field.Parent.Name,field.Name));
            }
            return val ;
        }            

        #endregion
        
        #region ISerializable impl
        /// <summary>
        /// Restores the state written by GetObjectData under the same short keys. The definition is
        /// looked up again by name in the global application's bizObjMgr, so it must be registered
        /// in the receiving process.
        /// </summary>
        public FullBizObj(SerializationInfo info, StreamingContext context):
            base(null) { 
            m_bizObjType = Application.globalApp.bizObjMgr.getDefinition(info.GetString("n"));
            m_assignedFields  = (IDictionary) info.GetValue("a",typeof(Hashtable));
            m_dirtyFlags = (BitFlags) info.GetValue("d",typeof(BitFlags));
            m_validatedFlags = (BitFlags) info.GetValue("v",typeof(BitFlags));            
            m_isNew = info.GetBoolean("in") ;
            m_isDeleted = info.GetBoolean("id") ;
        }
        
        /// <summary>
        /// Writes the definition's name rather than the definition itself, plus the dictionary and
        /// the flags; the keys must match those the deserializing constructor reads.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context) {
            // force all values to be serialized along with the hashtable.
            info.AddValue("n",m_bizObjType.Name);
            info.AddValue("a",m_assignedFields);
            info.AddValue("d",m_dirtyFlags);
            info.AddValue("v",m_validatedFlags);                        
            info.AddValue("in",m_isNew) ;
            info.AddValue("id",m_isDeleted) ;
 
        }
        #endregion
    }
}
