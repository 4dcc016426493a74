using System;
using System.Diagnostics;

namespace PaymentGateway.Logs
{
    /// <summary>
    /// Writes entries to a Windows event log through System.Diagnostics.EventLog (under mono,
    /// MONO_EVENTLOG_TYPE=local:&lt;folder&gt; makes it write files). It never throws into its
    /// caller: when the event log cannot be used, the entry goes to the console's error stream.
    /// </summary>
    public class LogWriter
    {
        #region Fields
        // The longest message a Windows event-log entry takes.
        private const int MAX_MESSAGE_LENGTH = 31839;
        private readonly object objLock = new object();
        private EventLog elLog;
        #endregion

        #region Constructor
        /// <summary>
        /// Opens the log, creating the source in it when the source does not exist yet.
        /// </summary>
        /// <param name="strLogName">Event log name, e.g. "PaymentGW"</param>
        /// <param name="strSource">Event source, e.g. "PaymentGWService"</param>
        /// <param name="strMachine">Machine name; "." is this machine</param>
        public LogWriter(string strLogName, string strSource, string strMachine)
        {
            try
            {
                if (!EventLog.SourceExists(strSource, strMachine))
                {
                    EventSourceCreationData escdSource = new EventSourceCreationData(strSource, strLogName);
                    escdSource.MachineName = strMachine;
                    EventLog.CreateEventSource(escdSource);
                }
                elLog = new EventLog(strLogName, strMachine, strSource);
            }
            catch (Exception ex)
            {
                elLog = null;
                WriteToConsole("LogWriter: event log " + strLogName + "/" + strSource + " not available: " + ex.Message);
            }
        }
        #endregion

        #region Write Log
        /// <summary>
        /// Writes one entry holding the module, class, function and message. Never throws.
        /// </summary>
        /// <param name="strModule">Module that logs</param>
        /// <param name="strClassName">Class (or file) that logs</param>
        /// <param name="strFunction">Function that logs</param>
        /// <param name="strMessage">Text of the entry</param>
        /// <param name="evtType">Information, Warning or Error</param>
        public void WriteLog(string strModule, string strClassName, string strFunction, string strMessage, EventType evtType)
        {
            string strEntry = "Module : " + strModule + Environment.NewLine
                            + "Class : " + strClassName + Environment.NewLine
                            + "Function : " + strFunction + Environment.NewLine
                            + "Message : " + strMessage;
            if (strEntry.Length > MAX_MESSAGE_LENGTH)
            {
                strEntry = strEntry.Substring(0, MAX_MESSAGE_LENGTH);
            }

            try
            {
                lock (objLock)
                {
                    if (elLog != null)
                    {
                        elLog.WriteEntry(strEntry, ToEntryType(evtType));
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                WriteToConsole("LogWriter: event log write failed: " + ex.Message);
            }
            WriteToConsole(DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " " + evtType + " " + strEntry);
        }
        #endregion

        #region Helpers
        private static EventLogEntryType ToEntryType(EventType evtType)
        {
            switch (evtType)
            {
                case EventType.Error:
                    return EventLogEntryType.Error;
                case EventType.Warning:
                    return EventLogEntryType.Warning;
                default:
                    return EventLogEntryType.Information;
            }
        }

        private static void WriteToConsole(string strText)
        {
            try
            {
                Console.Error.WriteLine(strText);
            }
            catch
            {
                // Nowhere left to write; the caller must not fail because of its log.
            }
        }
        #endregion
    }
}
