namespace FT.GenericBL
{
    /// <summary>
    /// General settings. Values from the PaymentGateway table tbl_Applicationconfig; each key is the member's name.
    /// The table is read once, on first use (ApplicationConfigReader).
    /// DP_ALLOWEDBANKS is in ConfigManager.Licence.cs.
    /// </summary>
    public static partial class ConfigManager
    {
        #region Values
        /// <summary>Root folder of the user-list export.</summary>
        public static string CSV_FOLDER_PATH { get { return ApplicationConfigReader.GetText(nameof(CSV_FOLDER_PATH)); } }
        /// <summary>Seconds between GTD polls.</summary>
        public static int EQSIP_SCHEDULER_DB_POOLING_INTERVAL { get { return ApplicationConfigReader.GetNumber(nameof(EQSIP_SCHEDULER_DB_POOLING_INTERVAL)); } }
        /// <summary>"ON" turns on the BOB auto stock hold of GTD orders.</summary>
        public static string DP_BOB_AUTO_STOCKHOLD { get { return ApplicationConfigReader.GetText(nameof(DP_BOB_AUTO_STOCKHOLD)); } }
        /// <summary>"ON" when XPLAZA is active.</summary>
        public static string XPLAZA_ACTIVE_STATUS { get { return ApplicationConfigReader.GetText(nameof(XPLAZA_ACTIVE_STATUS)); } }
        /// <summary>HTTP method of the BOB depository requests, e.g. "GET".</summary>
        public static string DP_BOB_REQUEST_METHOD { get { return ApplicationConfigReader.GetText(nameof(DP_BOB_REQUEST_METHOD)); } }
        /// <summary>Number of polls for a fund-transfer result.</summary>
        public static int PG_FUNDTRANSFER_LOOPS { get { return ApplicationConfigReader.GetNumber(nameof(PG_FUNDTRANSFER_LOOPS)); } }
        /// <summary>Milliseconds between those polls.</summary>
        public static int PG_FUNDTRANSFER_RESPONSE_SLEEP_INTERVAL { get { return ApplicationConfigReader.GetNumber(nameof(PG_FUNDTRANSFER_RESPONSE_SLEEP_INTERVAL)); } }
        /// <summary>DP allocation message code, e.g. "30124".</summary>
        public static string DP_ALLOCATION_MSGCODE { get { return ApplicationConfigReader.GetText(nameof(DP_ALLOCATION_MSGCODE)); } }
        /// <summary>Minutes between CDSL pledge inquiries.</summary>
        public static int PLEDGE_CDSL_PSN_CHECKTIME { get { return ApplicationConfigReader.GetNumber(nameof(PLEDGE_CDSL_PSN_CHECKTIME)); } }
        /// <summary>CDSL shared AES key, stored encoded with AESEncodeDecode(key, 'E', "&lt;AES_DECODE_KEY&gt;").</summary>
        public static string PLEDGE_CDSL_ENCDECR_KEY { get { return ApplicationConfigReader.GetText(nameof(PLEDGE_CDSL_ENCDECR_KEY)); } }
        #endregion
        #region AES
        /// <summary>
        /// Encodes ('E') or decodes ('D') a value with AES under the given key, as
        /// GenericMethods.AESEncryptData / AESDecryptData do. Any other mode gives "".
        /// </summary>
        public static string AESEncodeDecode(string strValue, char chMode, string strKey)
        {
            if (chMode == 'E')
            {
                return GenericMethods.AESEncryptData(strValue, strKey);
            }
            if (chMode == 'D')
            {
                return GenericMethods.AESDecryptData(strValue, strKey);
            }
            return "";
        }
        #endregion
    }
}
