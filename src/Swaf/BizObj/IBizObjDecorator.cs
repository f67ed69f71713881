/*
 * A field decorator whose put and get can rewrite the value by reference and flag whether it
 * should keep the field's type.
 */
namespace Swaf.BizObj
{
    public interface IBizObjDecorator : IDecorator
    {
        void put(IBizObj parent, IBizObjField field, ref object val, object extraInfo, ref bool shouldBeFieldType);
        void get(IBizObj parent, IBizObjField field, ref object val, object[] extraInfo, ref bool shouldBeFieldType);
        bool doesUseFullXmlElement();

    }
}
