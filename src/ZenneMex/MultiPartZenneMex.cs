using Swaf;
using Swaf.BizRule;
using Swaf.BGuid;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Resource;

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
