using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading;

namespace FT.GenericBL
{
    /// <summary>
    /// Holds the PaymentGateway table tbl_Applicationconfig (sKey, sValue) for PGConfigManager,
    /// ConfigManager and AdminConfigManager. The table is read once, on the first value asked for.
    /// A missing key or an unreachable database gives "" (or 0) and an ErrorLog line; nothing throws.
    /// </summary>
    internal static class ApplicationConfigReader
    {
        private static readonly Lazy<Dictionary<string, string>> dictSettings =
            new Lazy<Dictionary<string, string>>(LoadSettings, LazyThreadSafetyMode.ExecutionAndPublication);
        private static readonly HashSet<string> hsReportedKeys = new HashSet<string>();

        /// <summary>The value of the key, or "" when the key is not in the table.</summary>
        internal static string GetText(string strKey)
        {
            string strValue;
            if (dictSettings.Value.TryGetValue(strKey, out strValue))
            {
                return strValue;
            }
            Report(strKey, "Key not found in tbl_Applicationconfig: " + strKey);
            return "";
        }

        /// <summary>The value of the key as a whole number, or 0 when it is missing or not a number.</summary>
        internal static int GetNumber(string strKey)
        {
            string strValue = GetText(strKey);
            int iValue;
            if (int.TryParse(strValue.Trim(), out iValue))
            {
                return iValue;
            }
            if (strValue != "")
            {
                Report(strKey, "Value of " + strKey + " in tbl_Applicationconfig is not a number: " + strValue);
            }
            return 0;
        }

        private static void Report(string strKey, string strMessage)
        {
            lock (hsReportedKeys)
            {
                if (!hsReportedKeys.Add(strKey))
                {
                    return;
                }
            }
            ErrorLog.WriteLog("ApplicationConfigReader", "GetText", strMessage);
        }

        private static Dictionary<string, string> LoadSettings()
        {
            Dictionary<string, string> dictValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using (SqlConnection conn = new SqlConnection(GenericConfigManager.PG_CONN_STRING))
                using (SqlCommand cmd = new SqlCommand("SELECT sKey, sValue FROM tbl_Applicationconfig", conn))
                {
                    conn.Open();
                    using (SqlDataReader dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            if (!dr.IsDBNull(0))
                            {
                                dictValues[Convert.ToString(dr[0]).Trim()] = dr.IsDBNull(1) ? "" : Convert.ToString(dr[1]);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("ApplicationConfigReader", "LoadSettings", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
            return dictValues;
        }
    }
}
