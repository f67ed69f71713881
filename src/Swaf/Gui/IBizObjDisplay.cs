/*
 * A widget that shows one biz obj passed in through displayBizObj or updateBizObj. BizObjSelected
 * handlers receive the source, the biz obj and an info string.
 */
using Swaf.BizObj;
using Swaf.Security;

namespace Swaf.Gui
{
    ///<summary>A widget that displays a single biz obj.</summary>
    public interface IBizObjDisplay : IWidget
    {
        void displayBizObj( IBizObj album );

        void updateBizObj( IBizObj album );

        bool isSelected { get; }

        bool isDisplayingContent { get; }

        Privileges EditPrivilege { get; set; }

        event BizObjSelectedInfo BizObjSelected;
    }
}
