using System;

namespace Swaf.BizObj
{
    /// <summary>
    /// Makes a field stand for another field of the same business object: alias="baseTitle" on
    /// "title" reads and writes baseTitle.
    /// </summary>
    [Serializable]
    public class AliasFieldDecorator : GenericDecorator, IBizObjDecorator
    {
        public AliasFieldDecorator(string name, string val, object otherInfo) : base(name, val, otherInfo)
        {
        }

        public void put(IBizObj parent, IBizObjField field, ref object val, object extraInfo, ref bool shouldBeFieldType)
        {
            // The field's default value is decorated with no parent.
            if (parent != null)
                parent.put(m_val, val);
        }

        public void get(IBizObj parent, IBizObjField field, ref object val, object[] extraInfo, ref bool shouldBeFieldType)
        {
            val = parent.get(m_val);
            shouldBeFieldType = false;
        }

        public bool doesUseFullXmlElement()
        {
            return false;
        }

        public override bool IsStandin
        {
            get { return true; }
        }
    }
}
