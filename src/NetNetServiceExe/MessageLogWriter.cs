using System;
using System.IO;

namespace NetNetServiceExe
{
    /// <summary>
    /// Writes log entries to one text file per day, named base path + initials + yyyyMMdd + ".txt".
    /// Every call opens, writes and closes its own writer, so no file handle stays open between
    /// calls.
    /// </summary>
    public class MessageLogWriter
    {
        #region Properties
        string strFilePath;
        StreamWriter swLog;
        bool bAppend;
        string strActualFileName;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor For MessageLogWriter
        /// </summary>
        /// <param name="strpPath">Value of the Log File Path</param>
        /// <param name="strpFileInitials">Value of the Log File Initials</param>
        /// <param name="bpAppend">Boolean indicates whether log writer has to be overwritten or written in append mode</param>
        public MessageLogWriter(string strpPath, string strpFileInitials, bool bpAppend)
        {
            // The directory is created up front so that later opens do not fail on a missing
            // folder; CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(strpPath))
            {
                Directory.CreateDirectory(strpPath);
            }
            // A backslash separator is assumed. For example, "C:\Logs" with initials "Err" gives
            // "C:\Logs\Err", and "C:\Logs\" gives the same result.
            if (!strpPath.EndsWith("\\"))
            {
                strFilePath = strpPath + "\\" + strpFileInitials;
            }
            else
            {
                strFilePath = strpPath + strpFileInitials;
            }
            this.bAppend = bpAppend;

            // strFilePath is overwritten with the dated name on every write, so the undated prefix
            // is kept here.
            strActualFileName = strFilePath;
        }
        #endregion

        #region Write Log
        /// <summary>
        /// Method to Write the Log for the Success and Failure
        /// </summary>
        /// <param name="strpModuleName">Name of the Module where the Logging has to be done</param>
        /// <param name="strpClassName">Name of the class used</param>
        /// <param name="strpMethodName">Name of the method within the concerned class</param>
        /// <param name="strpMessage">Either the final success or exception description</param>
        /// <param name="messagetype"> Either Success, Warning or Error</param>

        public void WriteLog(string strpModuleName, string strpClassName, string strpMethodName, string strpMessage, MessageType messagetype, string strpErrorMessage)
        {
            // Every failure is swallowed, so writing a log entry never throws to the caller.
            try
            {
                string strMessagetype;
                // Any value other than Error or Success is written as "Warning".
                if (messagetype == MessageType.Error)
                {
                    strMessagetype = "Error";
                }
                else if (messagetype == MessageType.Success)
                {
                    strMessagetype = "Success";
                }
                else
                {
                    strMessagetype = "Warning";
                }

                // The date is appended as four-digit year, two-digit month and two-digit day. For
                // example, month 3 and day 5 give "Err" + year + "0305.txt".
                strFilePath = strActualFileName + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + ".txt";
                // When bAppend is false, each call overwrites the day's file, so only the latest
                // entry remains.
                swLog = new StreamWriter(strFilePath, bAppend);
                // This overload stamps HH:mm:ss, omits the module name and puts the message on its
                // own line after the error text.
                swLog.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " : " + strpClassName + " : " + strpMethodName + " : " + strMessagetype + " : " + strpErrorMessage + " : " + "\r\n" + strpMessage + "\r\n");
                swLog.Close();
            }
            catch
            {
                // This releases the file if the write failed after the open. Closing a writer that
                // is already closed does nothing.
                if (swLog != null)
                    swLog.Close();
            }
        }

        /// <summary>
        /// Method to Write the Log for the Success and Failure
        /// </summary>
        /// <param name="strpModuleName">Name of the Module where the Logging has to be done</param>
        /// <param name="strpClassName">Name of the class used</param>
        /// <param name="strpMethodName">Name of the method within the concerned class</param>
        /// <param name="strpMessage">Either the final success or exception description</param>
        /// <param name="messagetype"> Either Success, Warning or Error</param>

        public void WriteLog(string strpModuleName, string strpClassName, string strpMethodName, string strpMessage, MessageType messagetype)
        {
            try
            {
                string strMessagetype;
                if (messagetype == MessageType.Error)
                {
                    strMessagetype = "Error";
                }
                else if (messagetype == MessageType.Success)
                {
                    strMessagetype = "Success";
                }
                else
                {
                    strMessagetype = "Warning";
                }

                strFilePath = strActualFileName + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + ".txt";
                swLog = new StreamWriter(strFilePath, bAppend);
                // This overload writes the module name first, adds no timestamp and ends each
                // entry with a line of asterisks.
                swLog.WriteLine(strpModuleName + " : " + strpClassName + " : " + strpMethodName + " : " + strMessagetype + " : " + strpMessage + "\r\n*" +
                                       "*******************************************************************************");
                swLog.Close();
            }
            catch
            {
                if (swLog != null)
                    swLog.Close();
            }
        }

        /// <summary>
        /// Method to Write the Log for the Success and Failure
        /// </summary>
        /// <param name="strpModuleName">Name of the Module where the Logging has to be done</param>
        /// <param name="strpClassName">Name of the class used</param>
        /// <param name="strpMethodName">Name of the method within the concerned class</param>
        /// <param name="bapMessage">Either the final success or exception description</param>
        /// <param name="messagetype"> Either Success, Warning or Error</param>

        public void WriteLog(string strpModuleName, string strpClassName, string strpMethodName, byte[] bapMessage, MessageType messagetype, string strErrorMessage)
        {
            // Logs a byte array with error text in the same layout as the string overload without
            // a timestamp.
            try
            {
                string strMessagetype;
                if (messagetype == MessageType.Error)
                {
                    strMessagetype = "Error";
                }
                else if (messagetype == MessageType.Success)
                {
                    strMessagetype = "Success";
                }
                else
                {
                    strMessagetype = "Warning";
                }
                string strMessage = "";
                // Bytes are written as space-separated decimals, so {1, 255} becomes "1 255". An
                // empty array gives "". A null array throws, the exception is swallowed and
                // nothing is written.
                for (int i = 0; i < bapMessage.Length; i++)
                {
                    strMessage += (i > 0 ? " " : "") + bapMessage[i].ToString();
                }

                strFilePath = strActualFileName + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + ".txt";
                swLog = new StreamWriter(strFilePath, bAppend);
                swLog.WriteLine(strpModuleName + " : " + strpClassName + " : " + strpMethodName + " : " + strMessagetype + " : " + strErrorMessage + " : " + strMessage + "\r\n*" +
                                       "*******************************************************************************");
                swLog.Close();
            }
            catch
            {
                if (swLog != null)
                    swLog.Close();
            }
        }

        /// <summary>
        /// Method to Write the Log for the Success and Failure
        /// </summary>
        /// <param name="strpModuleName">Name of the Module where the Logging has to be done</param>
        /// <param name="strpClassName">Name of the class used</param>
        /// <param name="strpMethodName">Name of the method within the concerned class</param>
        /// <param name="bapMessage">Either the final success or exception description</param>
        /// <param name="messagetype"> Either Success, Warning or Error</param>

        public void WriteLog(string strpModuleName, string strpClassName, string strpMethodName, byte[] bapMessage, MessageType messagetype)
        {
            // Same as the overload above, but without the error text.
            try
            {
                string strMessagetype;
                if (messagetype == MessageType.Error)
                {
                    strMessagetype = "Error";
                }
                else if (messagetype == MessageType.Success)
                {
                    strMessagetype = "Success";
                }
                else
                {
                    strMessagetype = "Warning";
                }
                string strMessage = "";
                // Same byte formatting as above: space-separated decimal values.
                for (int i = 0; i < bapMessage.Length; i++)
                {
                    strMessage += (i > 0 ? " " : "") + bapMessage[i].ToString();
                }

                strFilePath = strActualFileName + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + ".txt";
                swLog = new StreamWriter(strFilePath, bAppend);
                swLog.WriteLine(strpModuleName + " : " + strpClassName + " : " + strpMethodName + " : " + strMessagetype + " : " + strMessage + "\r\n*" +
                                       "*******************************************************************************");
                swLog.Close();
            }
            catch
            {
                if (swLog != null)
                    swLog.Close();
            }
        }

        /// <summary>
        /// Method to Write the GTD Log for the Success and Failure
        /// </summary>
        /// <param name="strpModuleName">Name of the Module where the Logging has to be done</param>
        /// <param name="strpClassName">Name of the class used</param>
        /// <param name="strpMethodName">Name of the method within the concerned class</param>
        /// <param name="strpMessage">Either the final success or exception description</param>
        /// <param name="messagetype"> Either Success, Warning or Error</param>

        public void WriteGTDLog(string strpModuleName, string strpClassName, string strpMethodName, string strpMessage, MessageType messagetype)
        {
            // Writes a timestamped entry with labelled fields.
            try
            {
                string strMessagetype;
                if (messagetype == MessageType.Error)
                {
                    strMessagetype = "Error";
                }
                else if (messagetype == MessageType.Success)
                {
                    strMessagetype = "Success";
                }
                else
                {
                    strMessagetype = "Warning";
                }

                strFilePath = strActualFileName + DateTime.Now.Year.ToString() + DateTime.Now.Month.ToString("00") + DateTime.Now.Day.ToString("00") + ".txt";
                swLog = new StreamWriter(strFilePath, bAppend);
                // Each time part is padded to two digits, so 9:05:03 is written as "09:05:03".
                swLog.WriteLine(DateTime.Now.Hour.ToString("00") + ":" + DateTime.Now.Minute.ToString("00") + ":" + DateTime.Now.Second.ToString("00") + " --> " +
                                "Module:" + strpModuleName + "  Class:" + strpClassName + "  Method:" + strpMethodName + "  MessageType:" + strMessagetype + "  " +
                                "Message: " + strpMessage + "\r\n********************************************************************************");
                swLog.Close();
            }
            catch
            {
                if (swLog != null)
                    swLog.Close();
            }
        }

        #endregion
    }
}
