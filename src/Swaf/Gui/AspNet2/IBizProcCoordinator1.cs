using System;
using System.Web;
using Swaf;
using Swaf.Logging;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.Gui;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Generic;

namespace Swaf.Gui.AspNet2
{
    internal interface IBizProcCoordinator1
    {
        /// <summary>
        /// Gets the active widget for the given widget id (used when recalling an offline bizproc from prior state)
        /// </summary>
        /// <param name="widgetId">Widget id that is being recalled.</param>
        /// <returns>The newly active widget.</returns>
        ActiveWidget getActiveWidget(String widgetId);

        /// <summary>
        /// Returns the named business process action.
        /// </summary>
        /// <param name="bizProcId">Business process id that is the owner scope of the action.</param>
        /// <param name="actionId">Action id of the acton you want.</param>
        /// <returns>The action.</returns>
        IAction getBizProcAction(String bizProcId, String actionId);

        /// <summary>
        /// Gets the named active business process.
        /// </summary>
        /// <param name="bizProcId">Business process id.</param>
        /// <returns>A valid active business process instance.</returns>
        ActiveBizProc getActiveBizProc(String bizProcId);

        /// <summary>
        /// Use this to pass content of one business process's widget to another to give
        /// more immediate feel of content sharing.
        /// </summary>
        /// <param name="dataId">The key you commited a value to previously.</param>
        /// <param name="bizProc">The active business process.</param>
        /// <returns>The value you comitted to the key.</returns>
        object getDataValueFromHostEnvironment(String dataId, ActiveBizProc bizProc);

        /// <summary>
        /// Adds this biz proc offline state to the offline state list.
        /// </summary>
        /// <param name="state">Biz proc offline state.</param>
        void addBizProcOfflineState(BizProcOfflineState state);

        /// <summary>
        /// Gets the running state of the named widget id. Returns null if no running state exists.
        /// </summary>
        /// <param name="widgetId">Widget id.</param>
        /// <returns>The widget's offline state</returns>
        WidgetOfflineState getWidgetOfflineState(String widgetId);

        /// <summary>
        /// Gets the running state of the named biz proc id. Returns null if no running state exists.
        /// </summary>
        /// <param name="bizProcId">Biz proc id.</param>
        /// <returns>The biz proc's offline state</returns>
        BizProcOfflineState getBizProcOfflineState(String bizProcId);

        /// <summary>
        /// Gets all bizprocs that have a callback on this bizproc
        /// </summary>
        /// <param name="bizProcId">Business process id for biz proc you will get active/inactive biz procs that have a callback to it.
        /// </param>
        /// <returns>list of biz procs that would have calbacks to the given biz proc</returns>
        List<ActiveBizProc> getDependentBizProcs(String bizProcId);

        /// <summary>
        /// Remove the bizproc from the offline state list.
        /// </summary>
        /// <param name="bizProcId"></param>
        void removeBizProcOfflineState(String bizProcId);
    }

}
