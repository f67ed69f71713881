/*
 * A log observer that writes each entry's message to the Windows event log. It uses the
 * ApplicationId macro as the source and one entry type fixed at construction.
 */
using System;
using System.Collections;
using System.Diagnostics;

using Swaf.BizObj;
using Swaf.Container;

namespace Swaf.Logging
{
      /// <summary>
      /// EventLogLogObserver LogObserver that writes log entries to the Windows event log. 
      /// </summary>
      public class EventLogLogObserver : BaseLogObserver
      {
            /// <summary>
            /// Stays Information unless a constructor with an entryType string parses a different
            /// value.
            /// </summary>
            private EventLogEntryType m_eventType = EventLogEntryType.Information;

            public EventLogLogObserver()
            { }

            public EventLogLogObserver(bool logCaller)
                  :base(logCaller)
            { }

            public EventLogLogObserver(bool logCaller, string entryType) : base(logCaller)
            {
                  init(entryType);
            }

            public EventLogLogObserver(string entryType)
            {
                  init(entryType);
            }

            private void init(string entryType)
            {
                  EventLogEntryType e;

                  //Pretty weak error checking here
                  try
                  {
                        // Matching ignores case: "warning" gives Warning, while an unknown or null
                        // string falls back to Information.
                        e = (EventLogEntryType)Enum.Parse(typeof(EventLogEntryType), entryType, true);
                  }
                  catch (Exception )
                  {
                        e = EventLogEntryType.Information;
                  }

                  m_eventType = e;
            }

            public void writeEntry(IDictionary info)
            {
                  String msg = "";

                  // info must hold a non-null "message". An INameAddressSupport message is logged
                  // as its XML, and anything else through ToString.
                  if (info["message"] is INameAddressSupport)
                  {
                        msg = ((INameAddressSupport)info["message"]).Xml;
                  }
                  else
                  {
                        msg = info["message"].ToString();
                  }

                  EventLog.WriteEntry(Application.currentApp.resMgr.getMacro("ApplicationId"), msg, m_eventType);
            }
      }
}
