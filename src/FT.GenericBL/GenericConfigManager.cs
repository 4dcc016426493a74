using System;
using System.Collections.Generic;
using System.Configuration;

namespace FT.GenericBL
{
    /// <summary>
    /// Settings from the program's App.config: the three connection strings (connectionStrings)
    /// and the other values (appSettings). Each value is read once, when the class is first used.
    /// A missing entry gives "" (an empty list, or 0 for a number).
    /// </summary>
    public static class GenericConfigManager
    {
        #region Connection strings
        /// <summary>Connection string of the WebAdmin database.</summary>
        public static readonly string WEBADMIN_CONN_STRING = ReadConnectionString("WEBADMIN_CONN_STRING");
        /// <summary>Connection string of the PaymentGateway database.</summary>
        public static readonly string PG_CONN_STRING = ReadConnectionString("PG_CONN_STRING");
        /// <summary>Connection string of the DP gateway database.</summary>
        public static readonly string DPGATEWAY_CONN_STRING = ReadConnectionString("DPGATEWAY_CONN_STRING");
        #endregion

        #region appSettings
        /// <summary>"Y", "ON" or "TRUE" makes ErrorLog write the stack trace of an exception.</summary>
        public static readonly string EXCEPTION_STACKTRACE_STATUS = ReadSetting("EXCEPTION_STACKTRACE_STATUS");
        /// <summary>ODIN manager versions whose packet fields are shifted by 2 bytes (comma list).</summary>
        public static readonly Dictionary<string, string> MANAGER_VERSION_INTEGRATED_10X_LIST = ReadList("MANAGER_VERSION_INTEGRATED_10X_LIST");
        /// <summary>ODIN manager versions with an 8-byte periodicity and a further 4-byte shift (comma list).</summary>
        public static readonly Dictionary<string, string> MANAGER_VERSION_10XPLUS_LIST = ReadList("MANAGER_VERSION_10XPLUS_LIST");
        /// <summary>SSO ODIN manager versions whose limit update is confirmed from the database (comma list).</summary>
        public static readonly Dictionary<string, string> MANAGER_VERSION_10XPLUS_SSO_LIST = ReadList("MANAGER_VERSION_10XPLUS_SSO_LIST");
        /// <summary>Sender address of the mails.</summary>
        public static readonly string SMTP_RESETPASSMAIL_FROM = ReadSetting("SMTP_RESETPASSMAIL_FROM");
        /// <summary>SMTP host.</summary>
        public static readonly string SMTP_SERVER_IPADDR = ReadSetting("SMTP_SERVER_IPADDR");
        /// <summary>SMTP port.</summary>
        public static readonly int SMTP_SERVER_PORT = ReadNumber("SMTP_SERVER_PORT");
        /// <summary>"false" turns SSL off for SMTP; any other value turns it on.</summary>
        public static readonly string SMTP_SSL_FLAG = ReadSetting("SMTP_SSL_FLAG");
        /// <summary>"Y" delivers mail to the IIS pickup folder instead of the network.</summary>
        public static readonly string SMTP_DELIVERY_IIS_STATUS = ReadSetting("SMTP_DELIVERY_IIS_STATUS");
        /// <summary>SMTP user name.</summary>
        public static readonly string SMTP_SERVER_USENAME = ReadSetting("SMTP_SERVER_USENAME");
        /// <summary>SMTP password.</summary>
        public static readonly string SMTP_SERVER_PASSWORD = ReadSetting("SMTP_SERVER_PASSWORD");
        /// <summary>Tenant id sent to the PGDP node service.</summary>
        public static readonly string TENANTID = ReadSetting("TENANTID");
        #endregion

        #region Readers
        private static string ReadConnectionString(string strName)
        {
            try
            {
                ConnectionStringSettings objSetting = ConfigurationManager.ConnectionStrings[strName];
                return objSetting == null ? "" : (objSetting.ConnectionString ?? "");
            }
            catch
            {
                return "";
            }
        }

        private static string ReadSetting(string strKey)
        {
            try
            {
                return ConfigurationManager.AppSettings[strKey] ?? "";
            }
            catch
            {
                return "";
            }
        }

        private static int ReadNumber(string strKey)
        {
            int iValue;
            return int.TryParse(ReadSetting(strKey).Trim(), out iValue) ? iValue : 0;
        }

        private static Dictionary<string, string> ReadList(string strKey)
        {
            Dictionary<string, string> dictList = new Dictionary<string, string>();
            foreach (string strItem in ReadSetting(strKey).Split(','))
            {
                if (strItem.Trim() != "")
                {
                    dictList[strItem.Trim()] = strItem.Trim();
                }
            }
            return dictList;
        }
        #endregion
    }
}
