/*
 * Exposes one business object field to System.ComponentModel data binding as a PropertyDescriptor.
 * Values are read and written through INameAddressSupport get and put on whatever biz object is
 * passed, using m_fieldName, which is the field name unless the third constructor gives another.
 * The descriptor can be tied to an object instance or only to a definition.
 */
using System;
using System.ComponentModel;
using Swaf.Container;
using Swaf;
namespace Swaf.BizObj
{
	//We are serializable so that when 2 BizObjWidgets are different domains
	//and people try to bind one widget that contains a biz obj to another,
	//everything works
	[Serializable()]
	class BizObjPropertyDescriptor : PropertyDescriptor
	{
		protected BizObjField		m_field;
		protected IBizObj			m_bizObj;
		protected IBizObjDefinition	m_bizObjType;
		protected string			m_fieldName;
		
		public BizObjPropertyDescriptor(BizObjField field, IBizObj bizObj) : base(field.Name
																				,	new Attribute[] {})	
		{
			m_field		= field;
			m_bizObj	= bizObj;
			m_fieldName = field.Name;
		}

		public BizObjPropertyDescriptor(BizObjField field, IBizObjDefinition bizObjType) : base(field.Name
		,	new Attribute[] {})	
		{
			m_field		= field;
			m_bizObjType= bizObjType;
			m_fieldName = field.Name;
		}

		public BizObjPropertyDescriptor(BizObjField field, IBizObjDefinition bizObjType, string name) : base(name, new Attribute[] {})	
		{
			m_field			= field;
			m_bizObjType	= bizObjType;
			m_fieldName		= name;
		}

		public string BizObjTypeName
		{
			// Prefers the bound instance's type name, then the definition's, else null.
			get{return (m_bizObj != null) ? m_bizObj.type.Name : ((m_bizObjType != null) ? m_bizObjType.Name : null);}
		}
		
		public BizObjField Field
		{
			get{return m_field;}
		}
		
		public override Type ComponentType
		{
			get {return m_bizObj.GetType();}
		}

		public override bool IsReadOnly
		{
			get {return false;}
		}
		
		public override Type PropertyType 
		{
			get{
				// Without a sample value the type is found by creating an instance from
				// FactoryType through the current application's BizObjBizFieldTypes factory; null
				// when the factory returns nothing.
				if (m_field.SampleValue != null)
					return m_field.SampleValue.GetType();
				string type = this.m_field.FactoryType;
				IClassFactory factory = Application.currentApp.factories["BizObjBizFieldTypes"];
				object o = factory.createFromPattern(type);
				return (o != null) ? o.GetType() : null;
			}
		}
		
		public override bool CanResetValue(object component)
		{
			//User must update property bizobj, reset is not supported.
			return false;
		}

		public override object GetValue(object component)
		{
			// Any IBizObj works, not just the bound one; other components give null.
			return (component is IBizObj) ? ((INameAddressSupport)component).get(m_fieldName) : null;
		}
		
		public override void ResetValue(object component)
		{
			//User must update property bizobj, reset is not supported.
		}

		public override void SetValue(object component, object value)
		{
				// Components that are not IBizObj are ignored without error.
				if (component is IBizObj)
				{
					((INameAddressSupport)component).put(m_fieldName, value);
				}
		}
		
		public override bool ShouldSerializeValue(object component)
		{
			return false;
		}
	}
	
}
