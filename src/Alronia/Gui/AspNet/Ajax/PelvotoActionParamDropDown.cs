/*
 * A combo that, on selection, triggers a configured set of biz proc actions with the selected id
 * instead of selecting a business object. The action names live in the offline state under
 * "actions", seeded in OnLoad from the markup value when absent; only enabled actions are
 * triggered.
 */
using System;
using System.Collections.Generic;
using Swaf.Gui;
using Pelvoto;

namespace Alronia.Gui.AspNet.Ajax
{
    public class PelvotoActionParamDropDown : Combo, IActionTrigger
    {
        protected string m_bizprocActions = null;

        public PelvotoActionParamDropDown() : base() { }

        public PelvotoActionParamDropDown(ActiveWidget widget) : base(widget) { }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            if (State.State.get("actions") == null)
                State.State.put("actions", m_bizprocActions);
        }

        public string Actions
        {
            get
            {
                // The offline value is preferred, with the field as a fallback.
                string val = (string) State.State.get("actions");
                return (val == null) ? m_bizprocActions : val;
            }
            set
            {
                m_bizprocActions = value;

                if (BPC != null)
                    State.State.put("actions", value);
            }
        }

        protected override void processBizObjSelected(string bizObjId)
        {
            List<IAction> actions =  BPC.getBizProcActions(Actions, true);
            foreach (IAction a in actions)
            {
                if (a.Enabled)  // only run enabled actions.
                    a.trigger(bizObjId);
            }
        }

        public void setupStateFromActions()
        {
        }
    }
}
