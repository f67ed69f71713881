/*
 * Exposes business processes keyed by string, plus a callback for each created one.
 */
using System.Collections.Generic;
using Swaf.Gui;

namespace Alronia.Gui.AspNet.Pelvoto2
{
    public interface IActiveBizProcProvider
    {
        Dictionary<string, IBusinessProcess> ActiveBizProcs { get; }

        void bizProcWasCreated(IBusinessProcess bizProc);
    }
}
