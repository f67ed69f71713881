/*
 * Handles password reset requests. A new request becomes a stored reset record for the user who
 * matches the email, and observers are notified asynchronously about it. An existing request is
 * applied by updating the user's password, marking the request completed and notifying observers
 * again. Failures come back as a list of messages, and null means there are no messages.
 */
using System;
using System.Collections.Generic;
using Swaf;
using Swaf.BGuid;
using Swaf.Xml;
using Swaf.BizRule;
using Swaf.Container;
using Swaf.BizObj;
using Swaf.Security;

namespace UserLogin {
	public class UserResetPasswordBizRules : Alronia.BaseBizRules {
		public List<string> updateResetPasswordRequest(IApplication app, IRuleContext context, IBizObj req) {
			List<string> validationMsgs = null;
			IResults rslts;

			// isNew decides the path: a saved request carries out the reset, while a new one
			// starts it.
			if (!req.isNew)
				rslts = context.RuleGroup.execute(context, "resetPasswordFromResetRequest", req);
			else
				rslts = context.RuleGroup.execute(context, "sendResetPasswordEmail", req);

			// Anything the chosen rule returns that is not a List<string> becomes null.
			validationMsgs = rslts.CallResults as List<string>;

			return validationMsgs;
		}

		public List<string> sendResetPasswordEmail(IApplication app, IRuleContext context, IBizObj reqInfo) {
			List<string> validationMsgs = null;
			IResults rslts = context.RuleGroup.execute(context, "getUserFromEmail", reqInfo.get("email"));
			IBizObj userSearch = rslts.CallResults as IBizObj;
			// Null is returned whether or not a user matched the email, so the caller cannot tell
			// the two cases apart from the result.
			if (userSearch != null) {
				//attach a RequestId to this user and send a reset email.
				IBizObj resetRequest = app.bizObjMgr.create("UserPasswordResetRequest");
				resetRequest.put("id", new Swaf.BGuid.Guid());
				resetRequest.put("userId", userSearch.get("id"));
				resetRequest.put("userName", userSearch.get("userName"));
				resetRequest.put("email", reqInfo.get("email"));
				resetRequest.put("dateCreated", DateTime.UtcNow);
				resetRequest.put("sessionId", app.sessionId);		//the user is loging this from session 'x'
				app.appData.put(@"DA.UserLogin.AddUserResetPasswordRequest", resetRequest);

				//notify observes who will send this to the templated email system,
				//where the nessesary dynamic content will be added: request id, and their password.
				context.RuleGroup.executeAsync("notifyObservers", null, "", new object[] { "userResetPasswordRequest", resetRequest });
			} else {
			}

			return validationMsgs;
		}

		public IBizObj getResetPasswordRequest(IApplication app, IRuleContext context, Swaf.BGuid.Guid requestId) {
			FlexiMap findParams = new FlexiMap();
			findParams["id"] = requestId;

			// Null when the data lookup does not return a business object.
			IBizObj retRequest = app.appData.get(@"DA.UserLogin.GetUserResetPasswordRequest", findParams) as IBizObj;

			return retRequest;
		}


		public List<string> resetPasswordFromResetRequest(IApplication app, IRuleContext context, IBizObj req) {
			List<string> validationMsgs = null;

			int numAffected = (int)(app.appData.get(@"DA.UserLogin.UpdateUserPassword", req));
			// Exactly one updated row counts as success; zero or several rows produce the single
			// failure message and no notification.
			if (numAffected == 1) {
				// dateCompleted is set before the notification is queued, so observers get the
				// completed request; the request record is saved separately afterwards.
				req.put("dateCompleted", DateTime.UtcNow);
				context.RuleGroup.executeAsync("notifyObservers", null, "", new object[] { "userResetPasswordCompleted", req });
				numAffected = (int)(app.appData.get(@"DA.UserLogin.UpdateUserResetPasswordRequest", req));
				if (numAffected != 1) {

				}
			} else {
				validationMsgs = new List<string>();
				validationMsgs.Add("The password could not be reset.");
			}

			return validationMsgs;
		}
	}
}
