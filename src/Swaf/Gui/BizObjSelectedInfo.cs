using System;
using Swaf.BizObj;

namespace Swaf.Gui
{
    ///<summary>Delegate defined for attaching to an IBizProc's BizObjSelected event.</summary>
    ///<remarks>Includes information about the cause of the selection.</remarks>
    public delegate void BizObjSelectedInfo(object source, IBizObj selectedBizObj, string info);
}
