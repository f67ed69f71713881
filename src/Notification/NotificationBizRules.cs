using System;
using System.Collections;

// Swaf objects
using Swaf;
using Swaf.BGuid;
using Swaf.BizRule;
using Swaf.BizObj;
using Swaf.Container;
using Swaf.DataAccess;
using Swaf.Logging;
using Guid = Swaf.BGuid.Guid;

// BizObjTypes
using Notification;
using Alronia;

namespace Notification
{
    /// <summary>
    /// Notification biz rules.
    /// </summary>
    public class NotificationBizRules: BaseBizRules {

        /// <summary>
        /// Get email articles.
        /// </summary>
        /// <param name="app">The application object.</param>
        /// <param name="context">The rule context.</param>
        public IBizObjList getNotificationEmailArticles(IApplication app, IRuleContext context) {
            
            FlexiMap ht = new FlexiMap();
            
            // Lists the article folder "SystemEmails" itself as well as its children. An empty
            // list means the folder is missing.
            ht.put("listDetailLevel", DetailLevel.idOnly);
            ht.put("includeTranslations", true);
            ht.put("includeSelf", true);
            ht.put("parentId", "SystemEmails");

            IResults mr = context.RuleGroup.execute("getArticles", ht, null);
            IBizObjList bizObjList = mr.CallResults as IBizObjList;
            // The error is thrown only when no list came back. An empty list is a valid result.
            if (bizObjList == null && mr.ExceptionInfo != null) throw mr.ExceptionInfo;

            // check if the root system folder exists for the notification email articles.
            if (bizObjList != null && bizObjList.numElements == 0) {
                // Creates the missing root folder; it is saved through updateArticle but is still
                // returned inside the otherwise empty list.
                IBizObj article = bizObjList.insertNew();
                Guid saveArticleId = null;
                String saveArticleIdStr = "SystemEmails";

                article.put("id", new Guid());
                article.put("title", "System Event Notification Emails");
                article.put("uniqueTitle", saveArticleIdStr);
                article.put("summary", "Child articles are used as emails that " +
                    "can be sent when system events occur.");
                article.put("treeName", "Articles");

                mr = app.ruleMgr.execute("updateArticle", article);
            }

            return bizObjList;
        }


        /// <summary>
        /// Get the notification events.
        /// </summary>
        /// <param name="app">The application object.</param>
        /// <param name="context">The rule context.</param>
        /// <returns>The notification events.</returns>
        public IBizObjList getNotificationEvents(IApplication app, IRuleContext context) {

            IBizObjList bizObjList = app.bizObjMgr.createList("NotificationEvent");
            FlexiMap events = app.appData.get("notificationEvents") as FlexiMap;
            // A missing notificationEvents entry makes events null, and the foreach then throws.
            foreach (String eventName in events.Keys) {
                    IBizObj event_ = bizObjList.insertNew();
                    event_.put("name", eventName);
            }
            return bizObjList;
        }


        /// <summary>
        /// Get the notification observers from the observers table.
        /// </summary>
        /// <param name="app">The application object.</param>
        /// <param name="context">The rule context.</param>
        /// <returns>The notification observers.</returns>
        public IBizObjList getNotificationObservers(IApplication app, IRuleContext context) {
            FlexiMap ht = new FlexiMap();
            // Observers are always limited to the active company.
            ht.put("companyId", BaseBizRules.ActiveCompanyId);

            return app.appData.get("DA.Notification.GetAllNotificationObservers", ht) as IBizObjList;
        }


        /// <summary>
        /// Get the notification observers for the given event from the 
        /// observers table.
        /// </summary>
        public IBizObjList getNotificationObserversForEvent(IApplication app, IRuleContext context,
            String notificationEventName) {

            FlexiMap ht = new FlexiMap();
            ht.put("companyId", BaseBizRules.ActiveCompanyId);
            ht.put("eventId", notificationEventName);

            return app.appData.get("DA.Notification.GetNotificationObservers", ht) as IBizObjList;
        }


        /// <summary>
        /// Update an existing notification observer or add it if the 
        /// current input notify is new.
        /// </summary>
        public void updateNotifyObserver(IApplication app, IRuleContext context, IBizObj notify) {
            // companyId is set from the active company, so any value the caller passed in is
            // replaced.
            notify.put("companyId", BaseBizRules.ActiveCompanyId);
            if (notify.isNew) {
                app.appData.put("DA.Notification.AddNotificationObserver", notify);
            }
            else {
                app.appData.put("DA.Notification.UpdateNotificationObserver", notify);
            }
        }


        /// <summary>
        /// Delete a notification observer.
        /// </summary>
        public void deleteNotifyObserver(IApplication app, IRuleContext context, Guid notifyId) {
            FlexiMap ht = new FlexiMap();
            ht.put("id", notifyId);
            app.appData.put("DA.Notification.DeleteNotificationObserver", ht);
        }


        /// <summary>
        /// Call this to delete the notification data associated with a company.
        /// </summary>
        /// <param name="app">The application object.</param>
        /// <param name="context">The rule caller context.</param>
        /// <param name="returnValue">The return value for the original biz rule call.</param>
        /// <param name="inputParams">The original input params.</param>
        public void postExtendNotificationDeleteCompany(IApplication app, IRuleContext context, 
            Object returnValue, Object[] inputParams) {
            // context itself is passed as the data-access parameter, so the company id has to be
            // reachable through it.
            app.appData.put("DA.Notification.DeleteAllCompanyNotificationData", context);
        }


        /// <summary>
        /// Notify the observers of the given event name (which is the same as the
        /// biz rule call name that is being extended (e.g. "postUpdateBizObj").
        /// </summary>
        /// <param name="info">Information pertaining to the event that occurred.</param>
        public void notifyObservers(IApplication app, IRuleContext context,
            String notificationEventName, INameAddressSupport info) {
            
            // get observers
            IResults mr = context.RuleGroup.execute("getNotificationObserversForEvent", notificationEventName);
            IBizObjList observers = mr.CallResults as IBizObjList;
            if (observers != null) {
                // info is used directly if it is already a dictionary; otherwise it is wrapped so
                // it can fill tags.
                IDictionary mapForResolvingTags = (info as IDictionary);
                if (mapForResolvingTags == null)
                    mapForResolvingTags = new NameAddressSupportDictionaryWrapper(info);
                
                // put the email together.
                FlexiMap msg = new FlexiMap();
                foreach (IBizObj observer in observers) {

                    // The observer's articleId selects the email template article.
                    mr = context.RuleGroup.execute("getArticleDetail",
                        observer.get("articleId"), null, true, DetailLevel.fullDetails, false, true, null);
                    IBizObj email = mr.CallResults as IBizObj;
                    if (email != null) {

                        // The body goes through processContent first, and its tags are resolved
                        // after that; the title, recipient and sender addresses are resolved from
                        // the same event data.
                        mr = context.RuleGroup.execute("processContent",
                            info, email.get("body").ToString());
                        String mod = mr.CallResults as String;
                        msg["body"] = app.resMgr.resolve(mod, mapForResolvingTags);
                        msg["emailTo"] = app.resMgr.resolve(observer.get("emailTo").ToString(), mapForResolvingTags);
                        msg["emailFrom"] = app.resMgr.resolve(observer.get("emailFrom").ToString(), mapForResolvingTags);
                        msg["subject"] = app.resMgr.resolve(email.get("title").ToString(), mapForResolvingTags);

                        try {
                            BaseBizRule.App.appData.put("Messages.Notification.Basic", msg);
                        }
                        catch (Exception ex) {
                            // A send failure stops the loop, so the observers after it get no
                            // email.
                            throw new BaseException("Unable to send email for notification event", ex);
                        }
                    }
                    else {
                        // A missing template is only logged, and the loop moves on to the next
                        // observer.
                        String reason = (mr.ExceptionInfo != null) ? mr.ExceptionInfo.ToString() : "No Exception info either";
                        app.Log.println(LoggingLevels.Low,
                            "Cannot get email article for event {0}: {1}", notificationEventName, reason);
                    }
                }
            }
            else {
            }
        }
    }
}
