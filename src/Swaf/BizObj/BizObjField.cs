using System;
using System.Collections;
using Swaf.BGuid;

namespace Swaf.BizObj
{
	[Serializable()]
	public class BizObjField : IBizObjField, ICloneable
	{
		public BizObjField(IBizObjDefinition parent, int parentIndex, string name, BizFieldType bizFieldType, 
			object defaultValue, string actualFieldType, bool inheritedField)
		{
			m_parent = parent;
			m_parentIndex = parentIndex;
			m_name = name;
			m_bizFieldType = bizFieldType;
			m_defaultValue = defaultValue;
            if (m_defaultValue != null)
                m_platformType = m_defaultValue.GetType();
            else
            {
                // With no default value a sample of actualFieldType is created only to learn its
                // type; if the factory returns null the platform type stays null.
                IClassFactory factory = Application.globalApp.factories["BizObjBizFieldTypes"];
                object newSampleVal = factory.createFromPattern(actualFieldType);
                if (newSampleVal != null)
                    m_platformType = newSampleVal.GetType();
            }
			m_actualFieldType = actualFieldType;
			m_inheritedField = inheritedField;

		}
		public BizObjField(BizObjField copyField)
		{
			this.m_parent = copyField.Parent;
			this.m_parentIndex = copyField.BizObjIndex;
			this.m_name = copyField.Name;
			this.m_bizFieldType = copyField.BizType;
            this.m_defaultValue = copyField.SampleValue;
            this.m_platformType = copyField.m_platformType;
			// The validator list and decorator table are the source's own objects, so adding to
			// one field's existing table also changes the other.
			this.m_validators = copyField.m_validators;
			this.m_actualFieldType = copyField.m_actualFieldType;
			this.m_inheritedField = copyField.m_inheritedField;
			this.m_decorators = copyField.m_decorators;
			this.m_hasStandins = copyField.m_hasStandins;
		}

        public Type PlatformType
        {
            get { return m_platformType; }
        }
		public IList Validators
		{
			get { return m_validators;}
			set { m_validators = value; }
		}

		public string Name
		{
			get { return m_name;}
		}

		public IBizObjDefinition Parent
		{
			get { return m_parent;	}
		}

		public BizFieldType BizType
		{
			get { return m_bizFieldType; }
		}

		public string FactoryType
		{
			get { return m_actualFieldType; }
		}

        public object SampleValue
        {
            get { return m_defaultValue; }
        }

        public object DecoratedSampleValue
        {
            get
            {
                bool m_inList = true;
                object results = m_defaultValue;
                if (m_hasStandins)
                {
                    foreach (IDecorator deco in m_decorators.Values)
                    {
                        if (deco.IsStandin)
                            ((IBizObjDecorator)deco).put(null, this, ref results, null, ref m_inList);
                    }
                }
                return results;
            }
        }

		public int BizObjIndex
		{
			get { return m_parentIndex; }
		}

		protected internal void setBizObjIndex(int index)
		{
			m_parentIndex = index;
		}

		public bool InheritedField
		{
			get { return m_inheritedField; }
			set { m_inheritedField = value; }
		}

		public string getBizObjType()
		{
			// Gives the type name of the object or list held as the sample, and null for other
			// field kinds or when there is no sample.
			if (m_defaultValue != null)
			{
				if (m_bizFieldType == BizFieldType.BizObj)
				{
					return ((IBizObj)m_defaultValue).type.Name;
				}
				else if (m_bizFieldType == BizFieldType.BizObjList)
				{
					return ((IBizObjList)m_defaultValue).objectType.Name;
				}
			}
			return null;
		}
		
		public System.Collections.IDictionary Decorators
		{
			get 
			{
                // A field without decorators returns one shared empty table rather than null.
                if (m_decorators != null)
				    return m_decorators;
                else
                    return s_emptyDecos;
			}
		}

        public bool HasStandInDecorators
        {
            get { return m_hasStandins; }
        }
		public void addDecorator(IDecorator deco)
		{
			if (deco.IsStandin)
			{
				m_hasStandins = true;
			}
			if (m_decorators == null)
			{
				m_decorators = new Hashtable();
			}
			m_decorators[deco.Name] = deco;
		}
        public bool doesUseFullXmlElement()
        {
            if (m_bizFieldType == BizFieldType.NetClass)
                return false;
            if (HasStandInDecorators)
            {
                foreach (IDecorator deco in Decorators.Values)
                {
                    if (deco is IBizObjDecorator && !((IBizObjDecorator)deco).doesUseFullXmlElement())
                        return false;
                }
            }
            return true;
        }

        public object Clone()
        {
            return new BizObjField(this);
        }

		protected IBizObjDefinition m_parent;
		protected int m_parentIndex;
		protected string m_name;
		protected BizFieldType m_bizFieldType;
        protected Type m_platformType;
		protected object m_defaultValue;
		protected string m_actualFieldType;
		protected IList m_validators;
        protected IDictionary m_decorators;
        protected static IDictionary s_emptyDecos = new Hashtable();
		protected bool m_inheritedField;
        protected bool m_hasStandins = false;
	}
}
