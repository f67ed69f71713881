/*
 * A combo that triggers bizproc actions when an entry is selected. The action list is kept in
 * widget state under "actions". OnLoad copies it from the field when state lacks it, and the
 * getter reads state before the field. A selection triggers each enabled action with the chosen
 * object's id.
 */
using System;
using System.Collections.Generic;
using Swaf;
using Swaf.Container;
using Swaf.Gui;
using Swaf.Gui.AspNet2;
using Utl = Swaf.Cmn;

namespace Alronia.Gui.AspNet.Pelvoto2
{
    public class PelvotoActionParamDropDown : Combo, IActionTrigger
    {
        protected string m_bizprocActions;
        public PelvotoActionParamDropDown()
        {
        }

        public PelvotoActionParamDropDown(ActiveWidget widget)
            : base(widget)
        {
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (State.State["actions"] == null)
            {
                State.State.put("actions", m_bizprocActions);
            }
        }

        public string Actions
        {
            get 
            {
                string tmp = (string) State.State["actions"];
                if (tmp != null)
                {
                    return tmp;
                }
                return m_bizprocActions;
            }
            set 
            {
                m_bizprocActions = value;
                // Without BPC the value stays in the field until OnLoad copies it into state.
                if (BPC != null)
                {
                    State.State.put("actions", value);
                }
            }
        }

        protected override void processBizObjSelected(string bizObjId)
        {
            List<IAction> acts = BPC.getBizProcActions(Actions);
            foreach (IAction act in acts)
            {
                // Disabled actions are skipped, not triggered.
                if (act.Enabled)
                {
                    act.trigger(bizObjId);
                }
            }
        }

        #region IActionTrigger Members

        public void setupStateFromActions()
        {
        }

        #endregion
    }
}
