using System;
using System.Collections;
using Swaf;
using Swaf.Call;
using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.Logging
{
    /// <summary>This class is the concrete audit logger.  It inherits from <see cref="BaseLog"/>.
    /// The subscriptions are used to furnish a richer management of this kind of log output.</summary>
    public class Audit : BaseLog, IAudit, ISubject
    {
        #region IAudit Members

        public Audit(string groupName)
            : base(groupName)
        {

        }

        /// <summary>
        /// Accepts either an existing AuditInfo business object or any name/address map; other maps
        /// are copied field by field into a new AuditInfo before observers are notified.
        /// </summary>
        public void write(INameAddressSupport map)
        {
            IBizObj bizObj = null;
            string idStr;

            // An AuditInfo passed in is used as is, so only missing id and time are filled; its
            // other fields are left untouched.
            if (map is IBizObj && ((IBizObj)map).type.Name == "AuditInfo")
            {
                bizObj = map as IBizObj;
                if (!bizObj.isFieldSet("id"))
                    bizObj["id"] = Guid.NewGuid().ToString();

                if (!bizObj.isFieldSet("time"))
                    bizObj["time"] = DateTime.Now;
            }
            else
            {
                bizObj = Swaf.Application.currentApp.bizObjMgr.create("AuditInfo");
                idStr = System.String.Empty;
                // A fresh Guid is made when the map has no "id" field or its id is null, empty or
                // not a string.
                if (map.containsField("id"))
                {
                    idStr = map.get("id") as string;
                }
                if (idStr == null || idStr == System.String.Empty)
                    idStr = Guid.NewGuid().ToString();

                bizObj["id"] = idStr;
                // Missing eventId becomes an empty string, missing time becomes the current local
                // time, and missing data1 and data2 become null.
                bizObj["eventId"] = map.containsField("eventId") ? map.get("eventId") : System.String.Empty;
                bizObj["time"] = map.containsField("time") ? map.get("time") : DateTime.Now;
                bizObj["data1"] = map.containsField("data1") ? map.get("data1") : null;
                bizObj["data2"] = map.containsField("data2") ? map.get("data2") : null;
            }

            // create a hashtable for the notification.
            IDictionary info = new System.Collections.Hashtable();
            info["eventId"] = bizObj["eventId"];
            info["time"] = bizObj["time"];
            info["data1"] = bizObj["data1"];
            info["data2"] = bizObj["data2"];
            info["message"] = bizObj; // pick up v of the event to separate consumption.
            info["newLine"] = true;  //Audit events are always on separate lines when consumed.
            info["isStartup"] = false;  //Audit events are never written at startup/shutdown phases
            info["level"] = LogLevel.INFO;
            info["machineName"] = Environment.MachineName;

            // Application, resource and security managers may each be absent, so these keys are
            // only added when present; observers must cope with their absence.
            IApplication app = Swaf.Application.currentApp;
            if (app != null)
            {
                if (app.resMgr != null)
                {
                    info["applicationId"] = app.resMgr.resolve("$ApplicationId$");
                    info["applicationName"] = app.resMgr.resolve("$ApplicationName$");
                }
                if (app.securityMgr != null && app.securityMgr.currentPrincipal != null)
                {
                    info["currentUser"] = app.securityMgr.currentPrincipal.userName;
                }
            }

            notifyObservers(info);
        }

        /// <summary>
        /// Always builds a new AuditInfo with a fresh id and the current time, then goes through
        /// the map overload so notification happens in one place.
        /// </summary>
        public void write(string eventId, object data1, object data2)
        {
            IBizObj auditInfo = Swaf.Application.currentApp.bizObjMgr.create("AuditInfo");

            auditInfo["id"] = Guid.NewGuid().ToString();
            auditInfo["eventId"] = eventId;
            auditInfo["time"] = DateTime.Now;
            auditInfo["data1"] = data1;
            auditInfo["data2"] = data2;

            write(auditInfo);
        }


        #endregion

        /// <summary>
        /// Observers are called in list order under a lock on the list, so adding or removing a
        /// subscriber waits until notification ends.
        /// </summary>
        protected override void notifyObservers(IDictionary info)
        {
            lock(m_observers)
            {
                foreach(ICall subscriber in m_observers)
                {
                    try
                    {
                        if (info != null)
                            subscriber.call(info);
                        else
                            subscriber.call();
                    }
                    catch (Exception ex)
                    {
                        // The first failing subscriber stops the loop; later subscribers are not
                        // notified for this event.
                        throw new AuditException(String.Format("Unable to notify audit observer {0}", subscriber.Method), ex);
                    }
                }							
            }
        }
    }

    /// <summary>A general base exception for anything happening in <see cref="Audit"/></summary>
    [Serializable]
    public class AuditException : BaseException
    {
        /// <summary>ctor</summary>
        public AuditException()
            : base()
        {
        }
        /// <summary>ctor</summary>
        public AuditException(string message)
            : base(message)
        {
        }
        /// <summary>ctor</summary>
        public AuditException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
        /// <summary>ctor</summary>
        public AuditException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }
}
