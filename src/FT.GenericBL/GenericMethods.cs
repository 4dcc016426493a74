using System;
using System.Collections.Generic;
using System.Data;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using FT.Crypto;
using Microsoft.Practices.EnterpriseLibrary.Data;

namespace FT.GenericBL
{
    /// <summary>Helpers shared by the services.</summary>
    public static class GenericMethods
    {
        #region Values
        /// <summary>The value stored under strKey, or "" when the key is missing (or null).</summary>
        public static string FindDictionaryVal(Dictionary<string, string> dictValues, string strKey)
        {
            string strValue;
            if (dictValues != null && strKey != null && dictValues.TryGetValue(strKey, out strValue))
            {
                return strValue ?? "";
            }
            return "";
        }

        /// <summary>
        /// A CSV cell: null or DBNull gives ""; a value holding a comma, a quote or a line break is
        /// quoted, with its quotes doubled.
        /// </summary>
        public static string GetWriteableValue(object objValue)
        {
            if (objValue == null || objValue == DBNull.Value)
            {
                return "";
            }
            string strValue = objValue.ToString();
            if (strValue.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) == -1)
            {
                return strValue;
            }
            return "\"" + strValue.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>A batch id: the prefix, "_" and the current time as yyyyMMddHHmmss.</summary>
        public static string GenerateBatchId(string strPrefix)
        {
            return strPrefix + "_" + DateTime.Now.ToString("yyyyMMddHHmmss");
        }
        #endregion

        #region Compression and encryption
        /// <summary>
        /// Uncompresses a column stored compressed (FT.Crypto.GZipCompressor) and returns it as UTF-8 text;
        /// "" when the data is empty or cannot be uncompressed.
        /// </summary>
        public static string UnCompress(byte[] baData)
        {
            try
            {
                if (baData == null || baData.Length == 0)
                {
                    return "";
                }
                return Encoding.UTF8.GetString(new GZipCompressor(GZipCompressor.CompressMode.FULL).UnCompress(baData, true));
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("GenericMethods", "UnCompress", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                return "";
            }
        }

        /// <summary>
        /// Decrypts a stored database password (the DES of NetNetServiceExe.Functions.Decrypting);
        /// "" when it cannot be decrypted.
        /// </summary>
        public static string DecryptPassword(string strEncrypted)
        {
            return NetNetServiceExe.Functions.Decrypting(strEncrypted);
        }

        /// <summary>
        /// AES-256-CBC (PKCS7) of the UTF-8 text under the SHA-256 of strKey, with a random IV
        /// put before the cipher text; returns Base64(IV + cipher text), or "" on failure.
        /// </summary>
        public static string AESEncryptData(string strPlainText, string strKey)
        {
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = AESKey(strKey);
                    aes.GenerateIV();
                    using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    {
                        byte[] baPlain = Encoding.UTF8.GetBytes(strPlainText ?? "");
                        byte[] baCipher = encryptor.TransformFinalBlock(baPlain, 0, baPlain.Length);
                        byte[] baOut = new byte[aes.IV.Length + baCipher.Length];
                        Buffer.BlockCopy(aes.IV, 0, baOut, 0, aes.IV.Length);
                        Buffer.BlockCopy(baCipher, 0, baOut, aes.IV.Length, baCipher.Length);
                        return Convert.ToBase64String(baOut);
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("GenericMethods", "AESEncryptData", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                return "";
            }
        }

        /// <summary>
        /// The inverse of AESEncryptData. Text that is not such cipher text (e.g. "No Record
        /// Found") gives "", not an exception.
        /// </summary>
        public static string AESDecryptData(string strCipherText, string strKey)
        {
            try
            {
                byte[] baIn = Convert.FromBase64String(strCipherText ?? "");
                if (baIn.Length < 32 || baIn.Length % 16 != 0)
                {
                    return "";
                }
                using (Aes aes = Aes.Create())
                {
                    byte[] baIV = new byte[16];
                    Buffer.BlockCopy(baIn, 0, baIV, 0, 16);
                    using (ICryptoTransform decryptor = aes.CreateDecryptor(AESKey(strKey), baIV))
                    {
                        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(baIn, 16, baIn.Length - 16));
                    }
                }
            }
            catch
            {
                return "";
            }
        }

        private static byte[] AESKey(string strKey)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(strKey ?? ""));
            }
        }
        #endregion

        #region Database and services
        /// <summary>
        /// Depository pledge settings from the WebAdmin procedure stp_WAGetPledgeDetails:
        /// Tables[0] with sDPId, sDepository, sReconciliationURL, sBrokerId. An empty DataSet on failure.
        /// </summary>
        public static DataSet GetPledgeDetails()
        {
            try
            {
                return DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true).ExecuteDataSet("stp_WAGetPledgeDetails");
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("GenericMethods", "GetPledgeDetails", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                return new DataSet();
            }
        }

        /// <summary>
        /// True when the WebAdmin procedure stp_GetHolidayStatus(date) returns a value above 0 for
        /// the date; false otherwise or on failure. objUnused is not used (callers pass null).
        /// </summary>
        public static bool GetHolidaysStatus(DateTime dtDate, object objUnused = null)
        {
            try
            {
                object objResult = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true).ExecuteScalar("stp_GetHolidayStatus", dtDate.Date);
                return objResult != null && objResult != DBNull.Value && Convert.ToInt32(objResult) > 0;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("GenericMethods", "GetHolidaysStatus", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                return false;
            }
        }

        /// <summary>
        /// True when GET PGConfigManager.PGDP_NODE_SERVICE_URL + "health" answers 2xx; false, with
        /// an ErrorLog line, otherwise.
        /// </summary>
        public static bool IsPGDPServiceUpAndRunning()
        {
            string strURL = PGConfigManager.PGDP_NODE_SERVICE_URL + "health";
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(strURL);
                request.Method = "GET";
                request.Timeout = 10000;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    int iStatus = (int)response.StatusCode;
                    if (iStatus >= 200 && iStatus < 300)
                    {
                        return true;
                    }
                    ErrorLog.WriteLog("GenericMethods", "IsPGDPServiceUpAndRunning", strURL + " answered " + iStatus);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("GenericMethods", "IsPGDPServiceUpAndRunning", strURL + " : " + ex.Message);
            }
            return false;
        }
        #endregion
    }
}
