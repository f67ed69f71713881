using System;
using Swaf.BizObj;

namespace Swaf.Gui
{
    ///<summary>Delegate defined for attaching to an IBizProc's BizObjChanged event.</summary>
    public delegate void BizObjListChanged(object source, IBizObjList changedList);
}
