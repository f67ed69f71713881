namespace Swaf.BizObj
{
    /// <summary>
    /// BizObj type programming support for Enhanced BizObjs after the fact
    /// </summary>
    public interface IBizObjDefinitionEx2 : IBizObjDefinition
    {
        /// <summary>
        /// Adds, decorates or removes fields after the definition already exists.
        /// </summary>
        IBizObjField addField(string name, BizFieldType BizFieldType, object newValue, string actualFieldType);
        IBizObjField decorateField(string name);
        void removeField(string name);
    }
}
