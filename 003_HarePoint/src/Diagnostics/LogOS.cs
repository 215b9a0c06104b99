/*
 * Writes messages to the Windows Application event log under a named source. Both registering and
 * writing run with elevated privileges, and every failure is swallowed, so logging never throws to
 * the caller.
 */
using Microsoft.SharePoint;
using System;
using System.Diagnostics;

namespace HarePoint.Diagnostics
{
    internal class LogOS
    {
        private string source;

        /// <summary>
        /// Registers the source once, if it is missing. Creating a source needs administrative
        /// rights, hence the elevation.
        /// </summary>
        public LogOS(string source)
        {
            try
            {
                this.source = source;
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(() =>
                {
                    try
                    {
                        if (!EventLog.SourceExists(source))
                        {
                            EventLog.CreateEventSource(source, "Application");
                        }
                    }
                    catch { }
                }));
            }
            catch { }
        }

        /// <summary>
        /// Writes nothing when the source does not exist, for example after registration failed, so
        /// those messages are silently lost.
        /// </summary>
        public void Write(string message, EventLogEntryType eventType)
        {
            try
            {
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(() =>
                {
                    try
                    {
                        if (EventLog.SourceExists(source))
                        {
                            using (var log = new EventLog
                            {
                                Source = source
                            })
                                log.WriteEntry(message, eventType);
                        }
                    }
                    catch { }
                }));
            }
            catch { }
        }

        public void WriteError(string message)
        {
            WriteError(message, null);
        }

        /// <summary>
        /// Without an exception, the current call stack is attached. With one, the exception's
        /// message and its own stack trace are attached instead.
        /// </summary>
        public void WriteError(string message, Exception exception)
        {
            var stack = "";

            // Building the stack trace is guarded so that a failure here cannot stop the message
            // from being logged.
            try { stack = new StackTrace().ToString(); }
            catch { }

            Write(message + (exception == null 
                                ? Environment.NewLine + stack 
                                : Environment.NewLine + exception.Message + Environment.NewLine + exception.StackTrace), EventLogEntryType.Error);
        }
    }
}
