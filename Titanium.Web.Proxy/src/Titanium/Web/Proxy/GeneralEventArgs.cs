/*
 * Carries one general event from the proxy to its host: either a log line with its level, text and
 * caller location, or a request to change the log level.
 */
using System;
using LoggerLib;

namespace Titanium.Web.Proxy
{
    /// <summary>
    /// Contains General Event Callback input parameters
    /// </summary>
    public class GeneralEventArgs 
    {
        /// <summary>
        /// WriteLog is fixed at 0, so SetLogLevel is 1.
        /// </summary>
        public enum EventType {
            WriteLog = 0,
            SetLogLevel
        };
        public String str;
        public Logger.LogLevel logLevel;
        public EventType eventType;
        public string callingMethod;
        public string callingFilePath;
        public int callingFileLineNumber;
        public int requestId;
        /// <summary>
        /// Log-line form; requestId is left at zero because it is never set here.
        /// </summary>
        public GeneralEventArgs(Logger.LogLevel a_level, String a_str, string a_callingMethod, string a_callingFilePath, int a_callingFileLineNumber)
        {
            this.str = a_str;
            this.logLevel = a_level;
            this.eventType = EventType.WriteLog;
            this.callingMethod = a_callingMethod;
            this.callingFilePath = a_callingFilePath;
            this.callingFileLineNumber = a_callingFileLineNumber;
        }

        /// <summary>
        /// Level-change form: only logLevel carries meaning, and the text and caller fields are set
        /// to empty strings so consumers can read them without null checks.
        /// </summary>
        public GeneralEventArgs(Logger.LogLevel a_level)
        {
            this.callingMethod = "";
            this.callingFilePath = "";
            this.callingFileLineNumber = 0;
            this.str = "";
            this.logLevel = a_level;
            this.eventType = EventType.SetLogLevel;
        }
    }
}
