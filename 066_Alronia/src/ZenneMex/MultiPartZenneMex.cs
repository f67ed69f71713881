using Swaf;
using Swaf.BRules;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.BizBuilder;
using Swaf.BizObj;
using Swaf.DA;
using Swaf.Resource;
using Swaf.Exceptions;
using Swaf.Tracer;

namespace ZenneMex
{
    /// <summary>
    /// Zennemex whose options use the "MultiPart" bizobj type.
    /// </summary>
    public class MultiPartZenneMex : BaseZenneMex
    {
        public override string OptionsBizObjType
        {
            get
            {
                return "MultiPart";
            }
        }
    }
}
