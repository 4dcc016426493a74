/*
 * Carries one log entry as event data: class, function, message text, event type, an optional
 * manager IP and a grid-display flag. The setters are internal, so only this assembly can change
 * values after construction.
 */
using System;
using PaymentGateway.Logs;

namespace NetNetServiceExe
{
    /// <summary>
    /// Define this class and publish the event
    /// </summary>
    public class LogMessageEventArgs : EventArgs
    {
        public string ClassName { get; internal set; }
        public string FunctionName { get; internal set; }
        public string ManagerIP { get; internal set; }
        public string Message { get; internal set; }
        public EventType EvtType { get; internal set; }
        public Boolean DisplayInGrid { get; internal set; }

        /// <summary>
        /// Manager IP defaults to "" and DisplayInGrid to false when callers omit them.
        /// </summary>
        public LogMessageEventArgs(string strClassName, string strFunctName, string strMessage, EventType evtType, string strManagerIP = "", Boolean bDisplayInGrid = false)
        {
            ClassName = strClassName;
            FunctionName = strFunctName;
            ManagerIP = strManagerIP;
            Message = strMessage;
            EvtType = evtType;
            DisplayInGrid = bDisplayInGrid;
        }
    }
}
