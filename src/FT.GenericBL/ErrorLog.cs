using System;
using System.Configuration;
using System.IO;

namespace FT.GenericBL
{
    /// <summary>
    /// Text error log: one line per call, appended to ErrorLog_yyyyMMdd.txt in the folder named by
    /// appSettings ERRORLOG_PATH (default "Logs"; a relative folder is taken beside the exe).
    /// Thread-safe; a write that fails is dropped, so WriteLog never throws.
    /// </summary>
    public static class ErrorLog
    {
        private static readonly object objLock = new object();
        private static string strLogFolder;

        /// <summary>Appends "time | file | method | message" to today's log file.</summary>
        public static void WriteLog(string strFileName, string strMethodName, string strMessage)
        {
            try
            {
                string strLine = string.Format("{0} | {1} | {2} | {3}{4}", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss.fff"),
                    strFileName, strMethodName, strMessage, Environment.NewLine);
                lock (objLock)
                {
                    if (strLogFolder == null)
                    {
                        string strFolder = ConfigurationManager.AppSettings["ERRORLOG_PATH"];
                        strFolder = string.IsNullOrWhiteSpace(strFolder) ? "Logs" : strFolder.Trim();
                        strLogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, strFolder);
                    }
                    Directory.CreateDirectory(strLogFolder);
                    File.AppendAllText(Path.Combine(strLogFolder, "ErrorLog_" + DateTime.Now.ToString("yyyyMMdd") + ".txt"), strLine);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs an exception's type and message; the stack trace too when strStackTraceStatus is
        /// "Y", "ON" or "TRUE" (GenericConfigManager.EXCEPTION_STACKTRACE_STATUS).
        /// </summary>
        public static void WriteLog(string strFileName, string strMethodName, string strStackTraceStatus, Exception ex)
        {
            string strMessage = "";
            string strFlag = (strStackTraceStatus ?? "").Trim().ToUpper();
            if (ex != null)
            {
                strMessage = ex.GetType().Name + ": " + ex.Message;
                if (strFlag == "Y" || strFlag == "ON" || strFlag == "TRUE")
                {
                    strMessage += " | StackTrace: " + ex.StackTrace;
                }
            }
            WriteLog(strFileName, strMethodName, strMessage);
        }
    }
}
