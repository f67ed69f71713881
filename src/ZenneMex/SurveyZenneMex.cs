/*
 * ZenneMex variant whose options are Survey business objects, edited with the
 * SurveyOptionsRWDisplay template.
 */
using Swaf;
using Swaf.Container;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.BGuid;

namespace ZenneMex
{
    public class SurveyZenneMex : BaseZenneMex
    {
       public override string OptionsBizObjType
        {
            get { return "Survey"; }
        }

        public override string OptionsDisplayTemplate
        {
            get { return "ZenneMex.Gui.AspNet.SurveyOptionsRWDisplay"; }
        }
    }
}
