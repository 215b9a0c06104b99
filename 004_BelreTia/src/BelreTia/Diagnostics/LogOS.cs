/*
 * Writes messages to the Windows Application event log under one named source, registering that
 * source on construction and running each log operation with elevated SharePoint privileges.
 * WriteError builds on Write by appending a stack trace, and each failure is caught and dropped,
 * so logging never throws to the caller.
 */
using System;
using System.Diagnostics;
using Microsoft.SharePoint;

namespace BelreTia.Diagnostics
{
    internal class LogOS
    {
        private string source;

        public LogOS(string source){
            try
            {
                this.source = source;
                // Creating an event source needs more rights than a request usually has, so the
                // check and creation run elevated; if creation fails, later writes find no source
                // and do nothing.
                SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(()=>
                {
                    try
                    {
                        if (!EventLog.SourceExists(source))
                        {
                            EventLog.CreateEventSource(source, "Application");
                        }
                    }
                    catch (Exception)
                    {}
                }));
            }
            catch{ }
        }

        public void Write(string message, EventLogEntryType eventType)
        {
            try
            {
                    SPSecurity.RunWithElevatedPrivileges(new SPSecurity.CodeToRunElevated(()=> 
                    {
                        try
                        {
                            // Writes are skipped unless the source is registered.
                            if (EventLog.SourceExists(source))
                            {
                                using (EventLog log = new EventLog())
                                {
                                    log.Source = source;
                                    log.WriteEntry(message, eventType);
                                }
                            }
                        }
                        catch(Exception)
                        { }
                    }));
           }
            catch (Exception)
            { }
        }

        public void WriteError(string message)
        {
            WriteError(message, null);
        }

        public void WriteError(string message, Exception exception)
        {
            string st = "";
            try
            {
                st = new StackTrace().ToString();
            }
            catch(Exception)
            { }
            
            // Without an exception, the trace of this call site is appended; with one, its message
            // and its own stack trace are appended instead.
            Write(message+(exception==null ? Environment.NewLine +st : Environment.NewLine +exception.Message+Environment.NewLine+exception.StackTrace), EventLogEntryType.Error);
        }
    }
}
