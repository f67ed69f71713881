/*
 * Holds the shape of one business object type: a case-insensitive map of field definitions, a list
 * of fields in position order, and a set of key field names. setKeyFields first records key names
 * with no field attached; addField and setParent later attach the matching field objects to those
 * names. setParent puts cloned parent fields, marked as inherited, ahead of this type's own
 * fields. createInstance builds a definition from XML and fills an empty expiration from the
 * resource system.
 */
using System;
using System.Xml;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;

namespace Swaf.BizObj
{
	[Serializable]
	public class BizObjDefinition:IBizObjDefinitionEx2
	{

		public static readonly string DefaultExpiration = string.Empty;
		public BizObjDefinition(string name, string keyFieldNames)
		{
            m_name = name;
			setKeyFields( keyFieldNames );
		}
		public BizObjDefinition( string name, bool injectionFieldsOnly )
		{
			m_name = name;
			m_injectionFieldsOnly = injectionFieldsOnly;
			// A null list gives an empty key set, so a definition built this way has no key
			// fields.
			setKeyFields( null );
		}
		public static IBizObjDefinition createInstance( XmlElement req, string catalogName )
		{ 
            BizObjDef defDef = new BizObjDef ( req );
		
			BizObjDefinition def = defDef.create ( false ) as BizObjDefinition;
			Debug.Assert( def != null, "A different implementation that BizObjDefinition was use to create the IBizObjDefition instance" );
			if ( def.expiration == string.Empty )
			{
                // See if the default expiration is expressed in the resource system.
                string exp = Application.currentApp.resMgr.resolve( "$DynamicBizObjExpiration$" );
                // The resolved value is only used when it is non-null, non-empty and does not
                // start with '$'. Otherwise the static default is used.
                if ( exp == null || exp == string.Empty || exp[0] == '$' )
                {
                    exp = BizObjDefinition.DefaultExpiration;
                }
                def.expiration = exp;
			}

			return def;
		}

		public bool isKindOf( string bizobjType  )
		{
			// Walks up the parent chain comparing names case-sensitively. The walk stops early if
			// a parent is not a BizObjDefinition, because the 'as' cast yields null.
			for ( BizObjDefinition def = this; def != null; def = def.Parent as BizObjDefinition )
				if (  def.Name == bizobjType )
					return true;
			return false;
		}

		protected internal void setKeyFields( string keyFieldNames )
		{

            if(keyFieldNames!=null){
			    // For example "id, code" gives the keys "id" and "code", each mapped to null until
			    // its field is attached.
			    string[] keys=keyFieldNames.Split( new char[]{','} );

			    m_keyFields=new ListDictionary();
			    foreach( string key in keys)
				    m_keyFields[key.Trim()]=null;
            }
            else
                m_keyFields=new ListDictionary();
		}
        protected internal bool IsInjectedFieldsOnly { get{ return m_injectionFieldsOnly; } set{ m_injectionFieldsOnly=value; } }
		#region IBizObjDefinition Members
		public string Name 
		{ 
			get { return m_name; } 
		}
		public IBizObjDefinition Parent 
		{ 
			get 
			{ 
				return m_parent; 
			} 
		}
	    internal void setParent( IBizObjDefinition parent )
		{
			m_parent=parent;
			
			// put fields from parent bizobj first
			ArrayList fields = new ArrayList( parent.OrderedFields.Count );
			BizObjField fieldDef, curfieldDef, injectedfieldDef;
			foreach( object field in parent.OrderedFields ){
				fieldDef = (BizObjField) field;
				// A parent field that already exists here is accepted only if it was injected as
				// inherited; a field this type defined itself under that name throws.
				if ( m_fields.Contains( fieldDef.Name ) )
				{
					curfieldDef = m_fields[ fieldDef.Name ] as BizObjField;
					if( !curfieldDef.InheritedField )
						throw new BadBizObjFieldException( m_name, fieldDef.Name, "Trying to redefine a field that was defined in the parent" );
				}
				else
				{
					// Parent fields missing here are cloned and flagged as inherited, so a later
					// setParent call can accept them again.
					injectedfieldDef= fieldDef.Clone() as BizObjField;
					injectedfieldDef.InheritedField = true;
					m_fields[ injectedfieldDef.Name ] = injectedfieldDef;

					// if key field in parent the inject in this fieldDef
					if( m_keyFields.Contains( injectedfieldDef.Name ) )
						m_keyFields[ injectedfieldDef.Name ] = injectedfieldDef;

					fields.Add( injectedfieldDef );			
			}
			}
			// add my fields
			foreach( object field in m_origionalOrderFields)
			{
				fieldDef=(BizObjField) field;
				fields.Add( fieldDef );
			}
			m_origionalOrderFields = fields;
        }
		public IList KeyFields 
		{
			// Returns a fresh copy of the values, so callers cannot change the key set through it.
			// An entry is null when its key field has not been added yet.
			get{ return new ArrayList( m_keyFields.Values ); }
		}
		public String KeyFieldNames 
		{
			get
			{ 
				System.Text.StringBuilder keyfieldnames = new System.Text.StringBuilder();
				foreach ( string fieldName in m_keyFields.Keys )
					keyfieldnames.Append( fieldName ).Append( "," );

				// Drops the trailing comma, so the keys id and code give "id,code,", which is
				// returned as "id,code".
				return ( keyfieldnames.Length == 0 ) ? "" : keyfieldnames.ToString( 0, keyfieldnames.Length - 1 );
			}
		}
		public System.Collections.IDictionary Fields{ get { return m_fields; } }
		public System.Collections.IList FieldList { get { return m_origionalOrderFields; } }
		public System.Collections.IList OrderedFields { get { return m_origionalOrderFields; } }

		public IBizObjField getField( string name, bool caseSensitive )
		{
			if ( NameAddress.isSingleAddress( name ) )
				return m_fields[ name ] as IBizObjField;
			else // multiple names
			{
				// Compound address: the first part is looked up here, the manager supplies that
				// field's bizobj type definition, and the lookup recurses with the rest. Null is
				// returned when the first field is missing or has no bizobj type.
				IBizObjField firstField = m_fields[ NameAddress.getFirstAddress( name ) ] as IBizObjField;
				if ( firstField == null || firstField.getBizObjType() == null )
					return null;
				else
				{
					IBizObjDefinition firstDef = Application.currentApp.bizObjMgr.getDefinition( firstField.getBizObjType() );
					return firstDef.getField( NameAddress.getRemainingAddress( name ), false );
				}
			}
		}

		public IComparable convertValueToKeyType( string val )
		{
			Debug.Assert( val != null );
			IList keyFields = KeyFields;
			// No key gives null. A composite key or a Method-typed key gives the raw string.
			// Otherwise the key field's FactoryType nickname builds a typed value from the string.
			if ( keyFields.Count == 0 )
				return null;
			// can't convert a multi-field value to any proper type so we'll just return the string
			else if ( keyFields.Count > 1 )
				return val;
			// can't convert a method so we'll just return the string
			else if ( ( (BizObjField)keyFields[ 0 ] ).BizType == BizFieldType.Method )
				return val;
			else
				return (IComparable) Application.currentApp.factories[ "BizObjBizFieldTypes" ].createFromNickName( ( (BizObjField)keyFields[ 0 ] ).FactoryType, new object[] { val } );
		}

		public IBizObjField addField( string name, BizFieldType BizFieldType, object newValue, string actualFieldType )
		{
			int bizObjIndex = m_origionalOrderFields.Count;

			BizObjField newField = new BizObjField(  this, bizObjIndex, name, BizFieldType, newValue, actualFieldType, false );
			addField( newField );			
				
			return newField;
		}
		public IBizObjField decorateField( string name )
		{
            throw new BaseException( "The method or operation is not implemented." );
		}
		internal void addField( BizObjField field )
		{
			// The list search compares names case-sensitively, while m_fields ignores case. With
			// fields a and b, adding b replaces slot 1 and keeps index 1. Adding c appends it with
			// index 2.
			int bizObjFieldIndex = -1;
			// do search for existing field
			for ( int i = 0; i < m_origionalOrderFields.Count; i ++ )
				if ( string.Compare( field.Name, ( (BizObjField )m_origionalOrderFields[ i ] ).Name, false ) == 0 )
				{
					bizObjFieldIndex = i;
					break;
				}
			// Okay this is ugly. While WE use the BizObjField index to represent the index of the field in its originally defined position, we
			// MAY update the field during redefininion such that it appears in a different position in the list of fields in the bizobj.
			// We will still need to know the origional position (inded) when writting back to persistence store to ensure alignement with SQL.
			field.setBizObjIndex( (bizObjFieldIndex != -1 ) ? bizObjFieldIndex : m_origionalOrderFields.Count );
			m_fields[ field.Name ] = field;

            //store new field
            if (bizObjFieldIndex != -1)
				m_origionalOrderFields[ bizObjFieldIndex ] = field;
			else
				m_origionalOrderFields.Add( field );

			// if key field than add to this 
			if ( m_keyFields.Contains( field.Name ) )
				 m_keyFields[ field.Name ] = field;
		}

		public void removeField( string name )
		{
			IBizObjField field = m_fields[ name ] as IBizObjField;
			if ( field != null )
			{
				// The field is removed from the map, the key set and the ordered list. Other
				// fields keep their indexes.
				m_fields.Remove( name );
				if ( m_keyFields.Contains( field.Name ) )
					m_keyFields.Remove( field.Name );
				if ( m_origionalOrderFields.Contains( field ) )
					m_origionalOrderFields.Remove( field );
			}
		}
		#endregion

		#region ICatalogItem Members
		public string catalogName
		{
			get{ return m_catalogName; }
			set{ m_catalogName=value; }
		}

		public string key
		{
			get { return m_key; }
			set { m_key = value; }
		}

		public string expiration
		{
			get{ return m_expiration; }
			set{ m_expiration=value; }
		}

		public string searchPath
		{ get{ return m_searchPath; } set{ m_searchPath = value; } }

		public bool isCacheable { get{ return m_isCacheable; } }

		#endregion

		protected string m_name;
		protected ListDictionary m_keyFields;
		protected IBizObjDefinition m_parent = null;
		// should be used privatly only
        protected Hashtable m_fields = new Hashtable( new CaseInsensitiveHashCodeProvider(), new CaseInsensitiveComparer() );

		/// <summary>
		/// After setParent this holds the parent's fields followed by this type's own fields.
		/// </summary>
		protected ArrayList m_origionalOrderFields = new ArrayList();
		protected bool m_injectionFieldsOnly = false;
		private bool m_isCacheable = true;
		private string m_searchPath = string.Empty; 
		private string m_expiration= string.Empty;
		private string m_key = string.Empty;
		private string m_catalogName = string.Empty;

	}
}
