/*
 * Provides business rules that read, save and delete edit sessions through data-access calls on
 * `app.appData`. Each rule packs its arguments (a FlexiMap or the edit session object itself) and
 * hands them to a named "DA.EditSession.*" request.
 */
using System;

using Alronia;
using Swaf;
using Swaf.BGuid;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.Config;
using Swaf.BizObj;

namespace EditSession
{
	public class EditSessionBizRules : BaseBizRules
	{

        #region EditSession Rules

        public IBizObjList getEditSessionsForUser(IApplication app, IRuleContext context, Swaf.BGuid.Guid userId, string contextName)
        {
            FlexiMap parameters = new FlexiMap();
            parameters["userId"] = userId;
            parameters["contextName"] = contextName;

            // A result that is not an IBizObjList comes back as null instead of throwing.
            IBizObjList EditSessions =
                app.appData.get("DA.EditSession.GetEditSessionsForUser", parameters) as IBizObjList;

            return EditSessions;
        }

        public void updateEditSession(IApplication app, IRuleContext context, IBizObj editSession)
        {
            // One UTC timestamp is used for both lastEditDate and, on new sessions, startDate, so
            // a new session starts with the two values equal.
            DateTime now = DateTime.UtcNow;
            editSession.put("lastEditDate", now);

            Int32 retVal = 0;
            if (editSession.isNew)
            {
                editSession.put("startDate", now);
                retVal = (Int32)app.appData.get("DA.EditSession.AddNewEditSession", editSession);
            }
            else
                retVal = (Int32)app.appData.get("DA.EditSession.UpdateEditSession", editSession);

			// Tries the update first and calls AddNewEditSessionBizObj only when the update
			// returns 0. The update request therefore has to run before the add.
			if ((retVal = (Int32) app.appData.get("DA.EditSession.UpdateEditSessionBizObj", editSession)) == 0)
				retVal = (Int32) app.appData.get("DA.EditSession.AddNewEditSessionBizObj", editSession);
        }

        public void deleteEditSession(IApplication app, IRuleContext context, Swaf.BGuid.Guid editSessionId)
        {
            FlexiMap parameters = new FlexiMap();
            parameters["id"] = editSessionId;

            Int32 retVal =
                (Int32)app.appData.get("DA.EditSession.DeleteEditSession", parameters);
        }

        #endregion


	}
}
