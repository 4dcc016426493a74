using System;
using PaymentGateway.Logs;
using FT.GenericBL;
using System.Data.SqlClient;
using System.Data;

namespace NetNetServiceExe
{
    /// <summary>
    /// Holds the connection and login settings. The full constructor also queries two databases to
    /// fill in the manager version and periodicity.
    /// </summary>
    public class OMSConfig
    {
        #region DataMembers
        /// <summary>
        /// Variable that holds the file path where the messages are written by Sender
        /// </summary>
        public string strReadQueuePath;

        /// <summary>
        /// Variable that holds the directory path where the log file should exist
        /// </summary>
        public string strSendMessageLog;

        /// <summary>
        /// Variable that holds the title of the log file
        /// </summary>
        public string strSendMessageLogInitials;

        /// <summary>
        /// Variable that holds the directory path where the Error Log file should exist
        /// </summary>
        public string strErrorLog;

        /// <summary>
        /// Variable that holds the title of the Error log file
        /// </summary>
        public string strErrorLogInitials;

        /// <summary>
        /// Variable that holds the Server IP address
        /// </summary>
        public string strServerIP = "";

        /// <summary>
        /// Variable that holds the mapped Server IP address
        /// </summary>
        public string strMappedServerIp = "";

        /// <summary>
        /// Variable that holds the interval (in seconds) between reconnection attemps after disconnection
        /// </summary>
        public int iReConnectDelay;

        /// <summary>
        /// Variable that holds the number of attemps in reconnecting if disconnected
        /// </summary>
        public int iReconnectAttempts;

        /// <summary>
        /// Variable that holds the time interval between keep alive checks that service has to do
        /// </summary>
        public int iKeepAliveDelay;

        /// <summary>
        /// Variable that holds the server port to which service should connect
        /// </summary>
        public int iPortNo;

        /// <summary>
        /// Variable that holds the value in seconds for which the session can remain inactive
        /// </summary>
        public short iKeepAlive;

        /// <summary>
        /// Variable that holds the dealer Id
        /// </summary>
        public string strDealerId;

        /// <summary>
        /// Variable that holds the group Id
        /// </summary>
        public string strGroupId;

        /// <summary>
        /// Variable that holds the OMS server password
        /// </summary>
        public string strPassword;

        /// <summary>
        /// Variable that holds the new OMS server password
        /// </summary>
        public string strNewPassword;

        /// <summary>
        /// Variable that holds the login message code
        /// </summary>
        public short iMessageCode;

        /// <summary>
        /// Varialbe that holds the version of the OMS server
        /// </summary>
        public string strVersion;

        /// <summary>
        /// Variable that holds the User type
        /// 0-Dealer , 1-Admin
        /// </summary>
        public short iUserType;

        /// <summary>
        /// Value of the Session encryption key 1
        /// </summary>
        public Int64 lEncryptionKey1value;

        /// <summary>
        /// Value of the session encryption Key 3
        /// </summary>
        public Int64 lEncryptionKey3value;

        /// <summary>
        /// This field initializer runs for both constructors, so the PG connection string is read
        /// even by the empty constructor.
        /// </summary>
        SqlConnection connPG1 = new SqlConnection(GenericConfigManager.PG_CONN_STRING);
        SqlCommand cmdPgserivce1 = new SqlCommand();
        /// <summary>
        /// Gets its connection string only inside GetManagerVersion.
        /// </summary>
        SqlConnection connODIN1 = new SqlConnection();
        SqlCommand cmdODINserivce1 = new SqlCommand();
        public string strODINDBConnection;
        public string strManagerVersion;
        /// <summary>
        /// 65535 is kept whenever the periodicity lookup fails or is never run.
        /// </summary>
        public long iAllExchCombinedPeriodicity = 65535;

        public delegate void LogMessageHandler(LogMessageEventArgs data);

        /// <summary>
        /// The event is static and shared by all instances. It is raised without a null check, so a
        /// handler must be subscribed before the full constructor runs, or a NullReferenceException
        /// escapes.
        /// </summary>
        public static event LogMessageHandler evtLogMessageHandler;
        #endregion

        #region CC

        /// <summary>
        /// Constructor Function for the OMSConfig Class
        /// </summary>
        public OMSConfig()
        { }

        /// <summary>
        /// Constructor Function For the OMSConfig Class to assign the values
        /// </summary>
        /// <param name="strpReadQueuePath">Value of the file path of the Read Queue</param>
        /// <param name="strpSendMessageLog">Value of the file path of Send Message Log</param>
        /// <param name="strpSendMessageLogInitials">Value of the file path of the send message log initials</param>
        /// <param name="strpErrorLog">Value of the file path of Error log</param>
        /// <param name="strpErrorLogInitials">Value of the file path of the Error log initials</param>
        public OMSConfig(string strpReadQueuePath, string strpSendMessageLog, string strpSendMessageLogInitials, string strpErrorLog, string strpErrorLogInitials,
                            int ipReconnectAttempts, int ipReConnectDelay,
                            int ipKeepAliveDelay, string strpServerIP, string strpMappedServerIP, int ipPortNo,
                            short ipKeepAlive, string strpDealerId, string strpPassword, string strpNewPassword, short ipMessageCode,
                            string strpVersion, short ipUserType, long lEncryptionKey1, long lEncryptionKey3, string strpGroupId,
                            string strODINDBIP, string strODINDBName, string strODINDBLoginId, string strODINDBPassword)
        {
            strReadQueuePath = strpReadQueuePath;
            strSendMessageLog = strpSendMessageLog;
            strSendMessageLogInitials = strpSendMessageLogInitials;
            strErrorLog = strpErrorLog;
            strErrorLogInitials = strpErrorLogInitials;
            iReconnectAttempts = ipReconnectAttempts;
            iReConnectDelay = ipReConnectDelay;
            iKeepAliveDelay = ipKeepAliveDelay;
            strServerIP = strpServerIP;
            strMappedServerIp = strpMappedServerIP;
            iPortNo = ipPortNo;
            iKeepAlive = ipKeepAlive;
            strDealerId = strpDealerId;
            strGroupId = strpGroupId;
            strPassword = strpPassword;
            strNewPassword = strpNewPassword;
            iMessageCode = ipMessageCode;
            strVersion = strpVersion;
            iUserType = ipUserType;
            lEncryptionKey1value = lEncryptionKey1;
            lEncryptionKey3value = lEncryptionKey3;
            // The connection string uses SQL login credentials taken from the arguments.
            strODINDBConnection = "Server=" + strODINDBIP + ";DataBase=" + strODINDBName + ";Uid=" + strODINDBLoginId + ";Pwd=" + strODINDBPassword;
            // The version must be read before the periodicity, because the periodicity query takes
            // the version as its parameter.
            strManagerVersion = GetManagerVersion(strODINDBConnection);
            iAllExchCombinedPeriodicity = GetAllExchangeCombinedPeriodicity(strManagerVersion);
            // This only logs an error; iMessageCode is left unchanged.
            if (strManagerVersion == "9.1.0.5++" && iMessageCode != 30301)
            {
                evtLogMessageHandler(new LogMessageEventArgs("OMSConfig.cs", "OMSConfig", "Incorrect Login code for Manager version 9.1.0.5++, value for login should be 30301", EventType.Error, "", false));
            }
            evtLogMessageHandler(new LogMessageEventArgs("OMSConfig.cs", "OMSConfig", "Server IP: " + strpServerIP + " >> Manager Version: " + strManagerVersion + " >> Periodicity: " + Convert.ToString(iAllExchCombinedPeriodicity), EventType.Information, ""));
        }

        /// <summary>
        /// Returns 65535 on any failure. ExecuteScalar with no rows gives null, which converts to
        /// 0. A DBNull result throws, so the method returns 65535.
        /// </summary>
        private long GetAllExchangeCombinedPeriodicity(string strManagerVersion)
        {
            string SQLstring = "";

            long ExchCombinedPeriodicity = 65535;
            try
            {
                SQLstring = "Exec stp_GetAllExchangeCombinedPeriodicity @ManagerVersion";
                connPG1.Open();
                cmdPgserivce1.Connection = connPG1;
                cmdPgserivce1.CommandText = SQLstring;
                // The command object is a reused field, so old parameters are cleared first;
                // otherwise a second call would add a duplicate @ManagerVersion.
                cmdPgserivce1.Parameters.Clear();
                // A null version is sent as "" so that the parameter always carries a value.
                cmdPgserivce1.Parameters.AddWithValue("@ManagerVersion", strManagerVersion ?? "");
                ExchCombinedPeriodicity = Convert.ToInt64(cmdPgserivce1.ExecuteScalar());
                connPG1.Close();
                return ExchCombinedPeriodicity;
            }
            catch (SqlException ex)
            {
                evtLogMessageHandler(new LogMessageEventArgs("OMSConfig.cs", "GetAllExchangeCombinedPeriodicity", ex.Message, EventType.Error, ""));
                evtLogMessageHandler(new LogMessageEventArgs("OMSConfig.cs", "GetAllExchangeCombinedPeriodicity", ex.ToString(), EventType.Error, ""));
                ExchCombinedPeriodicity = 65535;
                return ExchCombinedPeriodicity;
            }
            catch (Exception ex)
            {
                evtLogMessageHandler(new LogMessageEventArgs("OMSConfig.cs", "GetAllExchangeCombinedPeriodicity", ex.ToString(), EventType.Error, ""));
                ExchCombinedPeriodicity = 65535;
                return ExchCombinedPeriodicity;
            }
            finally
            {
                // This closes the connection only when an exception left it open; on success it
                // was already closed.
                if (connPG1.State == ConnectionState.Open)
                {
                    connPG1.Close();
                }
            }
        }

        /// <summary>
        /// Function to get the Manager Version.
        /// </summary>
        /// <param name="strODINConnection">
        /// strODINConnection
        /// </param>
        /// <returns>
        /// strPGMngrVersion
        /// </returns>
        private string GetManagerVersion(string strODINConnection)
        {
            string SQLstring = "";
            String ManagerVersion = "9.1.0.5++"; //By default set 9.1.0.5++
            try
            {
                SQLstring = "Exec stp_GetUserManagerVersion";
                connODIN1.ConnectionString = strODINConnection;
                connODIN1.Open();
                cmdODINserivce1.Connection = connODIN1;
                cmdODINserivce1.CommandText = SQLstring;
                ManagerVersion = Convert.ToString(cmdODINserivce1.ExecuteScalar());
                connODIN1.Close();
                return ManagerVersion;
            }
            catch (SqlException ex)
            {
                // The first message carries the server IP and is flagged for the grid; the second
                // holds the full exception text for the log only.
                evtLogMessageHandler(new LogMessageEventArgs("OMSConfig.cs", "GetManagerVersion", ex.Message, EventType.Error, strServerIP, true));
                evtLogMessageHandler(new LogMessageEventArgs("OMSConfig.cs", "GetManagerVersion", ex.ToString(), EventType.Error, ""));
                ManagerVersion = "9.1.0.5++";
                return ManagerVersion;
            }
            catch (Exception ex)
            {
                evtLogMessageHandler(new LogMessageEventArgs("OMSConfig.cs", "GetManagerVersion", ex.Message, EventType.Error, strServerIP, true));
                evtLogMessageHandler(new LogMessageEventArgs("OMSConfig.cs", "GetManagerVersion", ex.ToString(), EventType.Error, ""));
                ManagerVersion = "9.1.0.5++";
                return ManagerVersion;
            }
            finally
            {
                if (connODIN1.State == ConnectionState.Open)
                {
                    connODIN1.Close();
                }
            }
        }
        #endregion
    }
}
