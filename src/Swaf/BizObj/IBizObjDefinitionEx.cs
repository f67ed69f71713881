using System.Collections;
using System.Collections.Generic;

namespace Swaf.BizObj
{
	/// <summary>
    /// Biz obj definition extension performed after initialization to better handle complex definitions
    /// </summary>
	public interface IBizObjDefinitionEx
	{
        /// <summary>
        /// Extends a definition after it is initialized, for complex definitions.
        /// </summary>
        IBizObjField addField(string name, BizFieldType BizFieldType, object newValue, bool cloneOnCreate, IList validators, string actualFieldType);
		IBizObjField decorateField(string name);
    }
}
