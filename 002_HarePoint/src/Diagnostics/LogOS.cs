using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System;
using System.Diagnostics;
using System.Security.Principal;

namespace HarePoint.Diagnostics
{
    /// <summary>
    /// Writes to the Windows Application event log under the given source. Every failure is
    /// swallowed, so logging never throws back into the caller.
    /// </summary>
    class LogOS
    {
        private string source;
        private bool DisableLogging;

        public LogOS(string source, bool DisableLogging)
        {
            this.DisableLogging = DisableLogging;
            this.source = source;

            //To create message source we need elevated privileges
            try
            {
                SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        try
                        {
                            // The source is only created if it doesn't already exist, so the
                            // constructor can run many times.
                            if (!EventLog.SourceExists(source))
                            {
                                EventLog.CreateEventSource(source, "Application");
                            }
                        }
                        catch { }
                    });
            }
            catch { }
        }

        public void Write(string message, EventLogEntryType eventType)
        {
            try
            {
                // DisableLogging suppresses every entry, errors included.
                if (!DisableLogging)
                {
                    SPSecurity.RunWithElevatedPrivileges(delegate()
                    {
                        try
                        {
                            // If the source could not be created, messages are dropped without
                            // notice.
                            if (EventLog.SourceExists(source))
                            {
                                using (EventLog appLog = new EventLog { Source = source })
                                {
                                    appLog.WriteEntry(message, eventType);
                                }
                            }
                        }
                        catch { }
                    });
                }
            }
            catch { }
        }

        public void WriteError(string message)
        {
            WriteError(message, null);
        }

        public void WriteError(string message, Exception exception)
        {
            // Without an exception, the current stack trace is appended so the entry still shows
            // where it came from.
            Write(message + Environment.NewLine + (exception == null ? Environment.StackTrace : exception.ToString()), EventLogEntryType.Error);
        }
    }
}
