/*
 * Runs a Windows Forms tool that collects buy and sell orders from every configured ODIN manager
 * database and places fund holds with the bank and stock holds with the DP bank for them, whenever
 * a WebAdmin status procedure reports that holds are due. Load reads the on/off settings and the
 * email template. Start then loads manager, periodicity and DP settings into dictionaries and
 * properties, and starts ProcessData on a background thread that polls WebAdmin and sends one
 * request per order. Fund holds sent in a batch go into a list shared under objFundHoldLock, which
 * FundHoldScheduler on a second thread works through as bank responses arrive, applying limits and
 * allocations. Both flows bulk-write their outcomes, email a CSV of failures, and report progress
 * through PublishLog to the on-screen list and the log file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.Windows.Forms;
using System.Threading;
using System.Drawing;
using System.Collections.Specialized;
using System.Xml;
using System.Data;

using System.Data.SqlClient;
using System.IO;

using System.Net;
using System.Net.Mail;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

using Newtonsoft.Json;
using FT.GenericBL;
using PaymentGateway.Logs;

namespace NetNetServiceExe
{
    public partial class AutoFundnStockHoldForGTD : Form
    {
        System.Threading.CancellationTokenSource cancelTokensrc = null;
        /// <summary>
        /// ProcessData thread. Only Start creates and starts it, and Start then disables its own
        /// button, so one instance runs. Close aborts it.
        /// </summary>
        Thread thUpload = null;
        /// <summary>
        /// Response thread running FundHoldScheduler. ProcessData creates it after the first
        /// fund-hold batch that has processed rows, and never again while this field is non-null,
        /// so later batches reach the same thread through lstGTDFundHold.
        /// </summary>
        Thread thFundHoldSchedule = null;

        /// <summary>
        /// Log file writer, created in the Load handler. Every method and the PublishLog task write
        /// through it, so nothing here may log before Load has run.
        /// </summary>
        MessageLogWriter LogWriter = null;

        /// <summary>
        /// The three Database objects are built from configured connection strings when the form is
        /// constructed, and dbWebAdmin is built again in Load. All threads in this class share
        /// these instances.
        /// </summary>
        Database dbWebAdmin = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
        Database dbPaymentGateway = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
        Database dbDPGateway = DatabaseFactory.CreateDatabase(GenericConfigManager.DPGATEWAY_CONN_STRING, true);
        static public string strLogEnabled = "N";
        /// <summary>
        /// Loop flags for ProcessData and FundHoldScheduler. Only Stop and Close clear them, from
        /// the UI thread. Each loop reads its flag once per pass, before the pass, so a pass
        /// already running is finished first.
        /// </summary>
        bool bContinue = true;
        bool bFundHoldContinue = true;
        /// <summary>
        /// Gate for PublishLog: while false, PublishLog writes neither to the list view nor to the
        /// log file. Load sets it to true and nothing in this class clears it.
        /// </summary>
        bool bProcessRequest;

        /// <summary>
        /// Pause in seconds between polls, used by both worker loops and multiplied by 1000 for
        /// Thread.Sleep; for example, a setting of 30 gives a 30000 ms sleep after each pass.
        /// </summary>
        int iTimeIntChkDB = ConfigManager.EQSIP_SCHEDULER_DB_POOLING_INTERVAL; //seconds

        /// <summary>
        /// Keyed by manager IP. Each value list, filled by LoadODINManagerSettings, holds at index
        /// 0 the manager version, at 1 "ON" or "OFF", at 2 the ODIN database connection string and
        /// at 3 the PG dealer id. ProcessData indexes these positions directly, so their order must
        /// not change.
        /// </summary>
        private Dictionary<string, List<string>> ODINManagerList = new Dictionary<string, List<string>>();
        /// <summary>
        /// Keyed by manager version. Index 0 holds the periodicity XML sent with each bank request
        /// and index 1 the same ids as a comma list, which is stored on each hold and split when
        /// its limits are pushed.
        /// </summary>
        private Dictionary<string, List<string>> PGPeriodicityList = new Dictionary<string, List<string>>();
        private Dictionary<string, Boolean> ServiceToManagerConnectionList = new Dictionary<string, Boolean>();

        /// <summary>
        /// Fund holds sent to the bank and waiting for responses. Written by ProcessData; read by
        /// FundHoldScheduler, which removes each hold once its response is processed. Both take
        /// objFundHoldLock.
        /// </summary>
        private List<GTDFundHold> lstGTDFundHold = new List<GTDFundHold>();
        /// <summary>
        /// Held by ProcessData while it swaps or appends to lstGTDFundHold, and by
        /// FundHoldScheduler for a whole response pass, so ProcessData waits at its lock for as
        /// long as that pass runs.
        /// </summary>
        private readonly object objFundHoldLock = new object();

        /// <summary>
        /// SendFailedRecordsReport creates this folder when it is missing and appends a trailing
        /// backslash to this field on its first call; later calls find the backslash already there.
        /// </summary>
        string strFundHoldLogFolderPath = Application.StartupPath + "\\GTDFundStockHoldLogs";
        /// <summary>
        /// Set once by CheckIfAutoFundnStockHoldAllowed and read by SendFailedRecordsReport for
        /// both reports. It stays empty when the template could not be read, and MailBody then
        /// sends the count table alone.
        /// </summary>
        string strEmailTemplate = string.Empty;

        /// <summary>
        /// Both flags start false in Load and become true only in CheckIfAutoFundnStockHoldAllowed,
        /// when the configuration switch and the database setting both read "ON". Start does
        /// nothing unless at least one of them is true.
        /// </summary>
        private bool FundHoldAllowed { get; set; }
        private bool StockHoldAllowed { get; set; }
        private DateTime HoldInitiationTime { get; set; }
        private String PGQueuePath { get; set; }
        /// <summary>
        /// Set to "BOB" in Load. It is passed to the settings and request procedures, and
        /// ProcessData sends fund or stock hold requests only while it equals "BOB".
        /// </summary>
        private String BankId { get; set; }
        private String MerchantId { get; set; }
        /// <summary>
        /// Product id from the settings row. It is passed to the ODIN order query and the bank
        /// request and stored on each hold; in ProcessFundHoldResponses the values "7" and "8" take
        /// the allocation-only path, and the value must parse as an int there.
        /// </summary>
        private String FundHoldDefaultProduct { get; set; }
        /// <summary>
        /// Recipient of the failure reports. Reports are mailed only when it differs from the empty
        /// string; Convert.ToString turns a DBNull column into an empty string, so a null database
        /// setting counts as not set.
        /// </summary>
        private String SendLogToEmailId { get; set; }
        /// <summary>
        /// DP settings, filled by LoadStockHoldSettings from the first row returned for BankId.
        /// DPBankHoldURL is both probed for reachability and used as the base URL of every stock
        /// hold request.
        /// </summary>
        private String DPRelationId { get; set; }
        private String DPBrokerId { get; set; }
        private String DPBankHoldURL { get; set; }

        /// <summary>
        /// Only builds the controls; settings are read in the Load handler, and the worker threads
        /// start from the Start button.
        /// </summary>
        public AutoFundnStockHoldForGTD()
        {
            InitializeComponent();
        }

        private void AutoFundnStockHoldForGTD_Load(object sender, EventArgs e)
        {
            try
            {
                // Enables PublishLog before its first call below; the log writer is created right
                // after, before that first call, because PublishLog's task writes to it.
                bProcessRequest = true;
                txtMessage.Text = "";
                // Log files go to the GTDHoldLog folder under the application's startup folder.
                LogWriter = new MessageLogWriter(System.Windows.Forms.Application.StartupPath + "\\GTDHoldLog", "GTDHoldLog", true);
                FundHoldAllowed = false;
                StockHoldAllowed = false;
                PGQueuePath = FT.GenericBL.PGConfigManager.PG_MSMQ_PATH;
                BankId = "BOB";

                // Turns off the WinForms check that throws when a control is touched from a thread
                // other than the one that created it.
                Control.CheckForIllegalCrossThreadCalls = false;

                dbWebAdmin = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);

                PublishLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD_Load", "Auto Fund & Stock Hold For GTD form loaded...", EventType.Information, true);
                // Reads the on/off flags, email settings and template now; Start checks the flags
                // later and loads the remaining settings then.
                CheckIfAutoFundnStockHoldAllowed();
            }
            catch(Exception ex)
            {
                // Goes to ErrorLog rather than LogWriter, which is still null if the failure
                // happens before it is created.
                ErrorLog.WriteLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD_Load", ex.ToString());
            }
        }


        # region Get Configuration Settings For Auto Fund and Stock Hold

        #region CheckIfAutoFundnStockHoldAllowed

        private DataSet GetGTDConfigSettings()
        {
            // Returns the settings procedure's DataSet, or null when the call throws; the caller
            // checks both for null and for a result without tables.
            DataSet dsResult = new DataSet();
            try
            {
                dsResult = dbWebAdmin.ExecuteDataSet("stp_WAGetGTDSettingDetails");
            }
            catch (Exception ex)
            {
                dsResult = null;
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "GetGTDConfigSettings", ex.ToString(), MessageType.Error);
            }
            return dsResult;
        }

        private void CheckIfAutoFundnStockHoldAllowed()
        {
            try
            {
                // Starts as an empty table so a null or table-less result falls through the row
                // check below and leaves every setting unchanged: both flags stay false and
                // SendLogToEmailId stays null.
                DataTable dtConfig = new DataTable();
                DataSet dsGTDHoldSettings = GetGTDConfigSettings();
                if (dsGTDHoldSettings != null && dsGTDHoldSettings.Tables.Count > 0)
                {
                    dtConfig = dsGTDHoldSettings.Tables[0];
                }

                if (dtConfig.Rows.Count > 0)
                {
                    // Fund holds need both the PG configuration switch and the
                    // sAutoFundHoldAllowed column of the first row to equal "ON" exactly; any
                    // other value, including lower-case "on" or an empty column, leaves
                    // FundHoldAllowed false.
                    if (
                        PGConfigManager.PG_BOB_AUTO_FUNDHOLD == "ON" && 
                        !string.IsNullOrEmpty(Convert.ToString(dtConfig.Rows[0]["sAutoFundHoldAllowed"])) && 
                        Convert.ToString(dtConfig.Rows[0]["sAutoFundHoldAllowed"]) == "ON"
                        )
                    {
                        FundHoldAllowed = true;
                        // The default product is read only when fund holds are on; otherwise it
                        // keeps its default of null.
                        FundHoldDefaultProduct = Convert.ToString(dtConfig.Rows[0]["sDefaultProductId"]);
                    }

                    // Stock holds use the same two-part rule with the DP configuration switch and
                    // the sAutoStockHoldAllowed column. The two flags are independent, so either
                    // flow can run without the other.
                    if (
                            ConfigManager.DP_BOB_AUTO_STOCKHOLD == "ON" && 
                            !string.IsNullOrEmpty(Convert.ToString(dtConfig.Rows[0]["sAutoStockHoldAllowed"])) &&
                            Convert.ToString(dtConfig.Rows[0]["sAutoStockHoldAllowed"]) == "ON"
                        )
                    {
                        StockHoldAllowed = true;
                    }

                    // Read from the first row whether or not either flag is on.
                    SendLogToEmailId = Convert.ToString(dtConfig.Rows[0]["sEmailId"]);

                    // Convert.ToDateTime throws on a DBNull column. The flags and email id above
                    // are set by then, so the catch below leaves them set but skips reading the
                    // template, and reports are then mailed with the bare count table as their
                    // body.
                    HoldInitiationTime = Convert.ToDateTime(dtConfig.Rows[0]["dtHoldInitiationTime"]);

                    // The template is read once, from EmailTemplate\GTDHoldEmail.htm under the
                    // startup folder, and reused for every report of both flows.
                    strEmailTemplate = GetGTDHoldEmailContentFromTemplate(Application.StartupPath + "\\EmailTemplate\\GTDHoldEmail.htm");
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "CheckIfAutoFundnStockHoldAllowed", ex.ToString(), MessageType.Error);
            }
        }

        #endregion CheckIfAutoFundnStockHoldAllowed

        #region LoadODINManagerSettings

        /// <summary>
        /// To Add additional field...so that checking both the Service-Manager Connection status and PG-Manager Provisioning status
        /// </summary>
        private void LoadODINManagerSettings()
        {
            try
            {
                // For each active manager row this builds an ODIN connection string with the
                // decrypted password, asks that database for its version and adds the manager to
                // ODINManagerList. A row whose ODIN database cannot be reached throws into the
                // catch below, which ends the loop, so the rows after it are not loaded.
                DataSet dsODIN = dbWebAdmin.ExecuteDataSet("stp_WAGetActiveOMSettings");
                if (dsODIN != null && dsODIN.Tables.Count > 0)
                {
                    foreach (DataRow dr in dsODIN.Tables[0].Rows)
                    {
                        string strMgrIP = Convert.ToString(dr["sManagerIP"]);
                        string strODINDBIP = Convert.ToString(dr["sDBIP"]);
                        string strODINDBName = Convert.ToString(dr["sDBName"]);
                        string strODINDBUsrId = Convert.ToString(dr["sDBLoginId"]);
                        string strODINDBPwd = GenericMethods.DecryptPassword(Convert.ToString(dr["sDBPassword"]));
                        string strPGDealerId = Convert.ToString(dr["sDealerId"]);

                        // Stored at index 2 of the manager entry and reused by ProcessData for the
                        // order query and by both hold flows to write back to this manager's own
                        // database.
                        string strODINDBConn = "Server=" + strODINDBIP + ";DataBase=" + strODINDBName + ";Uid=" + strODINDBUsrId + ";Pwd=" + strODINDBPwd + "";
                        Database dbODIN = DatabaseFactory.CreateDatabase(strODINDBConn, true);
                        // Each ODIN database is opened here at load time, once per row, only to
                        // read its version.
                        object objODINVersion = dbODIN.ExecuteScalar("stp_GetUserManagerVersion");

                        // Used when the version procedure returns null. A DBNull result is not
                        // null here: Convert.ToString turns it into an empty string, which then
                        // becomes the stored version.
                        string sODINVersion = "10.0.0.5";
                        if (objODINVersion != null)
                        {
                            sODINVersion = Convert.ToString(objODINVersion).Trim();
                        }

                        // Only a trimmed status of "0" maps to "ON"; anything else, including an
                        // empty column, maps to "OFF". ProcessData queries every manager in the
                        // list whatever this value is.
                        string strStatus = Convert.ToString(dr["sStatus"]);
                        if (!String.IsNullOrEmpty(strStatus) && strStatus.Trim() == "0")//Status : 0-Manager is Active/Started
                            strStatus = "ON";
                        else
                            strStatus = "OFF";

                        // With duplicate manager IPs the first row's entry is kept; the log line
                        // below is still written for every row.
                        if (!ODINManagerList.ContainsKey(strMgrIP))
                            ODINManagerList.Add(strMgrIP, new List<string> { sODINVersion, strStatus, strODINDBConn, strPGDealerId });

                        LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "LoadODINManagerSettings", "Odin Manager IP - " + strMgrIP + " : Odin Manager Version - " + sODINVersion + " : Status - "+ strStatus, MessageType.Information);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "LoadODINManagerSettings", ex.ToString(), MessageType.Error);
            }
        }

        #endregion LoadODINManagerSettings

        #region LoadFundHoldSettings

        private void LoadFundHoldSettings()
        {
            try
            {
                // Nothing is loaded while fund holds are off, so PGPeriodicityList stays empty and
                // MerchantId stays null.
                if (FundHoldAllowed)
                {
                    string strAmcCode = String.Empty;

                    if (ConfigManager.XPLAZA_ACTIVE_STATUS.ToUpper().Equals("ON"))
                    {
                        strAmcCode = string.Empty;
                    }

                    //Get the Bank Details
                    DataSet dsBankProduct = dbPaymentGateway.ExecuteDataSet("stp_PGGetFundTransferRelatedSettings", BankId, FundHoldDefaultProduct, strAmcCode, "");
                    if (dsBankProduct != null && dsBankProduct.Tables.Count > 0)
                    {
                        //Here also check for Periodicity Mapping and the remove & break the function if they are Blank or Null
                        DataTable dtBankProduct = dsBankProduct.Tables[0];
                        // The first result table supplies the merchant id from its first row; the
                        // second maps periodicity ids to manager versions.
                        DataTable dtPeriodicity = dsBankProduct.Tables[1];
                        if (dtBankProduct != null && dtBankProduct.Rows.Count > 0)
                        {
                            // The merchant id is set from the first bank row even when the
                            // periodicity check that follows fails.
                            MerchantId = Convert.ToString(dtBankProduct.Rows[0]["sMerchantId"]);
                            if (dtPeriodicity != null && dtPeriodicity.Rows.Count > 0)
                            {
                                List<string> lstAllManagerVersion = new List<string>();
                                // Groups the periodicity rows by manager version. For example,
                                // rows (v1, 1), (v1, 3) and (v2, 2) give v1 the XML
                                // <Periodicity><PId Id='1' /><PId Id='3' /></Periodicity> with the
                                // list "1,3", and give v2 a single-id XML with the list "2".
                                lstAllManagerVersion = dtPeriodicity.AsEnumerable().Select(x => x.Field<string>("sVersionNumber")).Distinct().ToList();
                                foreach (string strMgrVersion in lstAllManagerVersion)
                                {
                                    List<DataRow> lstPeriodicityRows = dtPeriodicity.AsEnumerable().Where(x => x.Field<string>("sVersionNumber") == strMgrVersion).ToList();
                                    if (lstPeriodicityRows != null)
                                    {
                                        String strPeriodicityXml = "<Periodicity>";
                                        String strPeriodicityList = "";

                                        for (int j = 0; j < lstPeriodicityRows.Count; j++)
                                        {
                                            strPeriodicityXml = strPeriodicityXml + "<PId Id='" + Convert.ToString(lstPeriodicityRows[j]["nPGPeriodicityId"]) + "' />";
                                            strPeriodicityList = strPeriodicityList + Convert.ToString(lstPeriodicityRows[j]["nPGPeriodicityId"]) + ",";
                                        }
                                        strPeriodicityXml = strPeriodicityXml + "</Periodicity>";

                                        // Drops the trailing comma left by the loop, so "1,3,"
                                        // becomes "1,3"; an empty list is left empty.
                                        if (!string.IsNullOrEmpty(strPeriodicityList)) strPeriodicityList = strPeriodicityList.Remove(strPeriodicityList.LastIndexOf(','));

                                        // Only the first entry per version is kept. ProcessData
                                        // looks up each order's manager version here, so a version
                                        // with no periodicity rows has no entry.
                                        if (!PGPeriodicityList.ContainsKey(strMgrVersion))
                                            PGPeriodicityList.Add(strMgrVersion, new List<string> { strPeriodicityXml, strPeriodicityList });
                                    }
                                }
                            }
                            else
                            {
                                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "LoadFundHoldSettings", "Periodicity Mapping is blank or null, hence cannot send the Fund Hold Request to the bank", MessageType.Error);
                            }
                        }
                        else
                        {
                            LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "LoadFundHoldSettings", "Bank Product Mapping is blank or null, hence cannot send the Fund Hold Request to the bank", MessageType.Error);
                        }
                    }
                    else
                    {
                        LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "LoadFundHoldSettings", "Fund Transfer related settings is blank or null, hence cannot send the Request to the bank", MessageType.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "LoadFundHoldSettings", ex.ToString(), MessageType.Error);
            }
        }

        #endregion LoadFundHoldSettings

        #region LoadStockHoldSettings

        private void LoadStockHoldSettings()
        {
            try
            {
                if (StockHoldAllowed)
                {
                    //Get the Bank Details
                    DataSet dsBankDP = dbDPGateway.ExecuteDataSet("stp_GetDPDetails", BankId);
                    if (dsBankDP != null && dsBankDP.Tables.Count > 0)
                    {
                        // Only the first row of the first table is read; the three values are set
                        // together.
                        DPRelationId = Convert.ToString(dsBankDP.Tables[0].Rows[0]["sRelationId"]);
                        DPBrokerId = Convert.ToString(dsBankDP.Tables[0].Rows[0]["sBrokerId"]);
                        DPBankHoldURL = Convert.ToString(dsBankDP.Tables[0].Rows[0]["sDPHoldURL"]);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "LoadStockHoldSettings", ex.ToString(), MessageType.Error);
            }
        }

        #endregion LoadStockHoldSettings

        #endregion Get Configuration Settings For Auto Fund and Stock Hold

        #region CheckBOBTCPConnection
        /// <summary>
        /// Check whether the TCP Connection is established for BOB
        /// </summary>
        /// <returns></returns>
        private Boolean CheckBOBTCPConnection(String strPGBankId)
        {
            // Starts false, so only a first-row bStatus of true returns true; an empty result, a
            // false status or any exception returns false. Down links are not logged, as the
            // comment below says, but exceptions are.
            Boolean bIsTCPConn = false;
            try
            {
                DataSet dsResult = new DataSet();
                // Builds its own Database object on each call instead of using dbPaymentGateway.
                Database dbPG = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
                dsResult = dbPG.ExecuteDataSet("stp_PGBOBCheckTCPConnection", strPGBankId);
                if (dsResult != null && dsResult.Tables.Count > 0 && Convert.ToBoolean(dsResult.Tables[0].Rows[0]["bStatus"]) == true)
                {
                    bIsTCPConn = true;
                }
                else
                {
                    //Can't Log this information as it will be logged every time the service pools for the TCP connection status when the connection is down
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "CheckBOBTCPConnection", ex.ToString(), MessageType.Error);
                bIsTCPConn = false;
            }
            return bIsTCPConn;
        }
        #endregion CheckBOBTCPConnection

        #region WriteBulkFundData
        /// <summary>
        /// Bulk Write into the tbl_WABulkGTDFundHold table of WebAdmin
        /// </summary>
        /// <param name="dtBulkRecords"></param>
        /// <returns></returns>
        private bool WriteBulkFundData(DataTable dtBulkRecords)
        {
            // Returns true when the copy failed and false when it succeeded; any failure is logged
            // here.
            Boolean bIsError = false;
            try
            {
                // Maps the five columns by name, so the source table must carry columns named
                // sUserId, sGroupId, nAmount, nProductId and sManagerIP; any other columns in it
                // are not copied.
                SqlBulkCopy objSQLBulk = new SqlBulkCopy(GenericConfigManager.WEBADMIN_CONN_STRING);
                objSQLBulk.DestinationTableName = "dbo.tbl_WABulkGTDFundHold";
                objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sUserId", "sUserId"));                
                objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sGroupId", "sGroupId"));
                objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("nAmount", "nAmount"));
                objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("nProductId", "nProductId"));
                objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sManagerIP", "sManagerIP"));                
                
                // A timeout of 0 means no time limit; rows are sent to the server 5000 at a time.
                objSQLBulk.BulkCopyTimeout = 0;
                objSQLBulk.BatchSize = 5000;

                objSQLBulk.WriteToServer(dtBulkRecords);

                objSQLBulk.Close();
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "WriteBulkFundData", ex.ToString(), MessageType.Error);
                bIsError = true;
            }
            return bIsError;
        }
        #endregion WriteBulkFundData

        #region WriteBulkStockData
        /// <summary>
        /// Bulk Write into the tbl_WABulkGTDStockHold table of WebAdmin
        /// </summary>
        /// <param name="dtBulkRecords"></param>
        /// <returns></returns>
        private bool WriteBulkStockData(DataTable dtBulkRecords)
        {
            Boolean bIsError = false;
            try
            {
                // Same kind of copy as WriteBulkFundData for sell rows, mapping sUserId, sGroupId,
                // sISIN, nQuantity and sManagerIP by name and returning true on failure.
                SqlBulkCopy objSQLBulk = new SqlBulkCopy(GenericConfigManager.WEBADMIN_CONN_STRING);
                objSQLBulk.DestinationTableName = "dbo.tbl_WABulkGTDStockHold";
                objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sUserId", "sUserId"));
                objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sGroupId", "sGroupId"));
                objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sISIN", "sISIN"));
                objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("nQuantity", "nQuantity"));
                objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sManagerIP", "sManagerIP"));
                                
                objSQLBulk.BulkCopyTimeout = 0;
                objSQLBulk.BatchSize = 5000;

                objSQLBulk.WriteToServer(dtBulkRecords);

                objSQLBulk.Close();
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "WriteBulkStockData", ex.ToString(), MessageType.Error);
                bIsError = true;
            }
            return bIsError;
        }
        #endregion WriteBulkStockData

        #region ProcessData

        private void ProcessData()
        {
            try
            {
                while (bContinue)
                {
                    // A failing cycle is logged and the loop polls again after the pause below.
                    try
                    {
                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Checking for Fund & Stock Hold Initiation Time", EventType.Information, true);
                    // Asks WebAdmin whether holds are due. "1" starts a full pass; "2" and any
                    // other value only log, and the loop sleeps and asks again.
                    string strGTDHoldStatus = Convert.ToString(dbWebAdmin.ExecuteScalar("stp_WAGetGTDHoldInitiationDetails"));

                    if (!string.IsNullOrEmpty(strGTDHoldStatus) && strGTDHoldStatus == "1")
                    {
                        // These collect the orders of all managers. The first Merge into each
                        // empty table copies the source schema, so their columns are the ones the
                        // ODIN procedure returns.
                        DataTable dtBuyAllOrders = new DataTable();
                        DataTable dtSellAllOrders = new DataTable();

                        PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Checking for GTD Buy & Sell Orders in ODIN Databases", EventType.Information, true);
                        // Every manager in ODINManagerList is queried, whether its status entry is
                        // "ON" or "OFF".
                        foreach (string strManagerIP in ODINManagerList.Keys)
                        {
                            Database dbODIN = DatabaseFactory.CreateDatabase(ODINManagerList[strManagerIP][2], true);

                            PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Fetching GTD Buy & Sell Orders from Manager IP - " + strManagerIP, EventType.Information, true);

                            // A failing ODIN query is logged and leaves this empty DataSet, whose
                            // zero table count leads to the no-records message, so one unreachable
                            // manager does not stop the others from being read.
                            DataSet dsODIN = new DataSet();
                            try
                            {
                                // Passes the manager IP and the default product; the first result
                                // table is read as buy orders and the optional second as sell
                                // orders.
                                dsODIN = dbODIN.ExecuteDataSet("stp_ODINGetGTDFundAndStockData", strManagerIP, FundHoldDefaultProduct);                                
                            }
                            catch (Exception ex)
                            {
                                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", ex.ToString(), MessageType.Error);
                            }

                            if (dsODIN != null && dsODIN.Tables.Count > 0)
                            {
                                //Storing Buy Orders in a separate data table
                                if (dsODIN.Tables[0].Rows.Count > 0)
                                {
                                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Buy Orders count for GTD from Manager IP - " + strManagerIP + " is " + dsODIN.Tables[0].Rows.Count, EventType.Information, true);
                                    dtBuyAllOrders.Merge(dsODIN.Tables[0]);
                                }
                                else
                                {
                                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "No records found for Buy Orders for GTD from Manager IP - " + strManagerIP, EventType.Information, true);
                                }
                                //Storing Sell Orders in a separate data table
                                if(dsODIN.Tables.Count > 1 && dsODIN.Tables[1].Rows.Count > 0)
                                {
                                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Sell Orders count for GTD from Manager IP - " + strManagerIP + " is " + dsODIN.Tables[1].Rows.Count, EventType.Information, true);
                                    dtSellAllOrders.Merge(dsODIN.Tables[1]);
                                }
                                else
                                {
                                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "No records found for Sell Orders for GTD from Manager IP - " + strManagerIP, EventType.Information, true);
                                }
                            }
                            else
                            {
                                PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "No records found for Buy & Sell Orders for GTD from Manager IP - " + strManagerIP, EventType.Information, true);
                            }

                        }//end of foreach

                        //Bulk Insert all Fund Hold Requests accumulated from the ODIN Databases
                        if (dtBuyAllOrders.Rows.Count > 0)
                        {
                            // Fund holds are sent only when the feature is on and the bank's TCP
                            // link reports up. In either other case no request goes out, but the
                            // status log after this block is still written.
                            if (FundHoldAllowed)
                            {
                                if (CheckBOBTCPConnection(BankId))
                                {
                                    // Stages the buy rows in WebAdmin; the procedure called next
                                    // returns the processed rows with sAccountNo, sUserId,
                                    // sGroupId, nAmount and sManagerIP, and those rows, not the
                                    // staged ones, drive the requests.
                                    WriteBulkFundData(dtBuyAllOrders);
                                    //For all the orders which are Fresh or Pending to Updated status, update the Client Account No and Product based on Processing Algorithm
                                    DataSet dsProcessedUserData = dbWebAdmin.ExecuteDataSet("stp_WAUpdateBulkGTCFundRecords");
                                    if (dsProcessedUserData != null)
                                    {
                                        // Only the first table of the update result is used.
                                        DataTable dtProcessedUserData = dsProcessedUserData.Tables[0];
                                        if (dtProcessedUserData != null)
                                        {
                                            BOBPGRequest objBOBPGReq = new BOBPGRequest();
                                            // Batch id from the local time to the second, "GTC_"
                                            // followed by yyyyMMddHHmmss. Every hold of this pass
                                            // carries it, and ProcessFundHoldResponses queries the
                                            // bank rows by it.
                                            string strBatchId = "GTC_" + DateTime.Now.ToString("yyyyMMddHHmmss");
                                            // A new list for each batch, as the scheduler looks the
                                            // list up by one batch id. The scheduler thread reads
                                            // this field on every pass, so it picks up the new instance.
                                            lock (objFundHoldLock)
                                            {
                                                lstGTDFundHold = new List<GTDFundHold>();
                                            }
                                            foreach (DataRow dr in dtProcessedUserData.Rows)
                                            {
                                                //Get the Bank Product Mapping details based on the Manager IP
                                                string strManagerVersion = ODINManagerList[Convert.ToString(dr["sManagerIP"])][0];

                                                string strUserId = Convert.ToString(dr["sUserId"]);
                                                // The quoted slashes force '/' whatever the current
                                                // culture's date separator is.
                                                string strLastModified = DateTime.Now.ToString("dd'/'MM'/'yyyy HH:mm:ss");
                                                double amount = Convert.ToDouble(dr["nAmount"]);

                                                // Rows with zero or negative amounts are logged and
                                                // skipped without a request.
                                                if (amount > 0)
                                                {
                                                    // Index 0 is the periodicity XML for this manager
                                                    // version; a version absent from PGPeriodicityList
                                                    // throws KeyNotFoundException here, just as a
                                                    // missing manager does above.
                                                    string strPeriodicityXml = PGPeriodicityList[strManagerVersion][0];

                                                    if (strPeriodicityXml != "")
                                                    {
                                                        if(!string.IsNullOrEmpty(Convert.ToString(dr["sAccountNo"])))
                                                        {
                                                            // Creates the bank request row in the payment
                                                            // gateway and returns its transaction reference,
                                                            // which keys everything after it: the send, the
                                                            // tracked hold and the later match against the
                                                            // bank's response rows.
                                                            string TransactionRefNum = Convert.ToString(dbPaymentGateway.ExecuteScalar("stp_PGInsertBankRequest"
                                                                                                                                                , "EPI", "P"
                                                                                                                                                , 0, MerchantId, strUserId
                                                                                                                                                , Convert.ToString(dr["sAccountNo"]), "", ""
                                                                                                                                                , "HOLD", amount
                                                                                                                                                , 0, "INR", "N", "N", BankId
                                                                                                                                                , strLastModified, "GTD", Convert.ToString(dr["sManagerIP"]), FundHoldDefaultProduct, Convert.ToString(dr["sGroupId"]), ""
                                                                                                                                                , "", "31/12/2099", "", ""
                                                                                                                                                , null, 1
                                                                                                                                                , strManagerVersion
                                                                                                                                                , "", true, strPeriodicityXml
                                                                                                                                                , "", "PGService"
                                                                                                                                            ));

                                                            if (BankId == "BOB")
                                                            {
                                                                try
                                                                {
                                                                    int intReqType = 2; //1-MF 2-ODIN 3-XTENDER 4-CSAT 5-INHOUSE

                                                                    // The amount goes to the bank in paisa, amount *
                                                                    // 100, so 500 rupees is sent as 50000.
                                                                    objBOBPGReq.SendDataToBOBAndUpdatedinDB(BankId, TransactionRefNum, Convert.ToString(dr["sUserId"]), Convert.ToString(dr["sGroupId"]), intReqType, Convert.ToString(dr["sAccountNo"]), amount * 100, 0, false, "P", "PGService", strBatchId);                                                                    

                                                                    // Waits one second after each send, so a batch of
                                                                    // 300 holds spends at least five minutes in this
                                                                    // loop.
                                                                    Thread.Sleep(1000);

                                                                    // The hold is tracked only when the send returns
                                                                    // without throwing; a failed send leaves its request
                                                                    // row in the payment gateway but no entry in the
                                                                    // list, so no response is ever processed for it.
                                                                    GTDFundHold objGTDFundHold = new GTDFundHold();
                                                                    objGTDFundHold.ClientId = Convert.ToString(dr["sUserId"]);
                                                                    objGTDFundHold.GroupId = Convert.ToString(dr["sGroupId"]);
                                                                    objGTDFundHold.Amount = amount;
                                                                    objGTDFundHold.ProductId = FundHoldDefaultProduct;
                                                                    // Index 1, the comma list of periodicity ids, is
                                                                    // stored so the response pass can push one limit
                                                                    // entry per id.
                                                                    objGTDFundHold.Periodicity = PGPeriodicityList[strManagerVersion][1];
                                                                    objGTDFundHold.DateTime = strLastModified;
                                                                    objGTDFundHold.BankId = BankId;
                                                                    objGTDFundHold.BankAccountNo = Convert.ToString(dr["sAccountNo"]);
                                                                    objGTDFundHold.MerchantId = MerchantId;
                                                                    objGTDFundHold.PGTransactionRefNo = TransactionRefNum;
                                                                    objGTDFundHold.ManagerIP = Convert.ToString(dr["sManagerIP"]);
                                                                    objGTDFundHold.ManagerVersion = strManagerVersion;
                                                                    // Kept so the response pass can write allocations
                                                                    // and periodicity mappings to this manager's own
                                                                    // database.
                                                                    objGTDFundHold.ODINDBConn = ODINManagerList[Convert.ToString(dr["sManagerIP"])][2];
                                                                    objGTDFundHold.IsODINUser = true;
                                                                    objGTDFundHold.BatchId = strBatchId;
                                                                    lock (objFundHoldLock)
                                                                    {
                                                                        lstGTDFundHold.Add(objGTDFundHold);
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", ex.ToString(), MessageType.Error);
                                                                }
                                                            }
                                                            else
                                                            {
                                                                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", "Fund Hold Request not supported for banks other than BOB", MessageType.Error);
                                                            }
                                                        } 
                                                        else
                                                        {
                                                            LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", "Account No field is empty for User Id - " + strUserId, MessageType.Error);
                                                        }
                                                    }
                                                    else 
                                                    {
                                                        LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", "Periodicity Mapping is blank or null, hence cannot send the Fund Hold Request to the bank", MessageType.Error);
                                                    }
                                                }
                                                else
                                                {
                                                    LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", "Amount should be greater than or equal to 0 for User Id - " + strUserId, MessageType.Error);
                                                }
                                            }
                                            // Started once, after the first batch with processed
                                            // rows; later batches are picked up by the running
                                            // thread through the new list.
                                            if (thFundHoldSchedule == null)
                                            {
                                                thFundHoldSchedule = new Thread(FundHoldScheduler);
                                                thFundHoldSchedule.IsBackground = true;
                                                thFundHoldSchedule.Start();
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Link down with Bank, kindly try after some time", EventType.Error, true);
                                }
                            }
                            // Written after every pass that found buy orders, even when fund holds
                            // are off or the bank link is down. The stock flow writes its own
                            // entry with the first two arguments swapped.
                            dbWebAdmin.ExecuteNonQuery("stp_WASaveGTDHoldStatusLogs"
                                                        , 0
                                                        , 1
                                                        , "PGService"
                                                    );
                        }
                        else
                        {
                            PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "No records found for Fund Hold", EventType.Information, true);
                        }

                        if (dtSellAllOrders.Rows.Count > 0)
                        {
                            //Call the Stock Hold flow
                            if (StockHoldAllowed)
                            {
                                //Stock Hold for Delivery Based Orders
                                //Create Stock Hold Request for DP Bank for all the Stock Orders
                                //Store the Success/Failure response in a table - tbl_DPGTDStockHoldRequests

                                //Check if the Bank URL is active or not
                                bool bIsDPBankURLOnline = true;
                                // Probes the DP hold URL. Only an exception whose text contains
                                // "UNABLE TO CONNECT" marks it offline; an HTTP error status, a
                                // timeout or any other failure still counts as online, and the
                                // holds are sent.
                                HttpWebResponse response = null;
                                try
                                {
                                    HttpWebRequest request = WebRequest.Create(new Uri(DPBankHoldURL)) as HttpWebRequest;
                                    request.Method = ConfigManager.DP_BOB_REQUEST_METHOD;
                                    response = request.GetResponse() as HttpWebResponse;
                                }
                                catch (Exception ex)
                                {
                                    if (ex.ToString().ToUpper().Contains("UNABLE TO CONNECT"))
                                        bIsDPBankURLOnline = false;
                                }
                                finally
                                {
                                    if (response != null)
                                        response.Close();
                                }
                                if (bIsDPBankURLOnline)
                                {
                                    // Result columns in this exact order: the bulk copy below maps
                                    // them by ordinal, not by name.
                                    DataTable dtResults = new DataTable();
                                    dtResults.Columns.Add("User Id", typeof(string));
                                    dtResults.Columns.Add("Group Id", typeof(string));
                                    dtResults.Columns.Add("Bank Id", typeof(string));
                                    dtResults.Columns.Add("Transaction Ref. No.", typeof(string));
                                    dtResults.Columns.Add("DPBeneficiaryId", typeof(string));
                                    dtResults.Columns.Add("ISIN", typeof(string));
                                    dtResults.Columns.Add("Qty", typeof(string));
                                    dtResults.Columns.Add("Status", typeof(int));
                                    dtResults.Columns.Add("Manager IP", typeof(string));
                                    dtResults.Columns.Add("Manager Version", typeof(string));
                                    dtResults.Columns.Add("Batch Id", typeof(string));
                                    dtResults.Columns.Add("Reason for Failure", typeof(string));
                                    dtResults.Columns.Add("Entered By", typeof(string));
                                    dtResults.Columns.Add("Transaction Date", typeof(string));

                                    string strErrorMessage = string.Empty;

                                    // One DP batch id covers every stock hold of the pass and is
                                    // written into each result row.
                                    string strBatchId = GenericMethods.GenerateBatchId("DP");

                                    // One-row detail table reused for every order; it is cleared
                                    // before each order so a request never carries the previous
                                    // order's ISIN.
                                    DataTable dtHoldReleaseData = new DataTable();
                                    dtHoldReleaseData.Columns.Add("SRNO", typeof(string));
                                    dtHoldReleaseData.Columns.Add("ISIN", typeof(string));
                                    dtHoldReleaseData.Columns.Add("Quantity", typeof(string));
                                    dtHoldReleaseData.Columns.Add("ScripName", typeof(string));
                                    dtHoldReleaseData.Columns.Add("AllowPart", typeof(string));
                                    dtHoldReleaseData.Columns.Add("DuplicateFlag", typeof(string));

                                    // One request object serves all sell orders. Its header fields
                                    // are set once here, and the per-order fields are blanked at
                                    // the top of each iteration so a result row written for a
                                    // rejected order never shows values from the order before it.
                                    clsDPSendRequest objDPRequest = new clsDPSendRequest();
                                    objDPRequest.MessageVersion = "DPIF0200";
                                    objDPRequest.MessageType = "HARQ";
                                    objDPRequest.RelationID = DPRelationId;
                                    objDPRequest.SystemID = DPBrokerId;
                                    objDPRequest.Exchange = "NSE";
                                    objDPRequest.RecordCount = 1;
                                    objDPRequest.Description = "HOLD REQUEST";
                                    objDPRequest.BatchId = strBatchId;

                                    objDPRequest.DPBankId = BankId;
                                    objDPRequest.BrokerId = DPBrokerId;

                                    foreach (DataRow drScrip in dtSellAllOrders.Rows)
                                    {
                                        strErrorMessage = string.Empty;

                                        string strLastModified = DateTime.Now.ToString("dd MMM yyyy HH:mm:ss");

                                        objDPRequest.DateTime = string.Empty;
                                        objDPRequest.TotalBlockedQty = 0;
                                        objDPRequest.UserId = string.Empty;
                                        objDPRequest.GroupId = string.Empty;
                                        objDPRequest.DealerCode = string.Empty;
                                        objDPRequest.DPBenificiaryId = string.Empty;
                                        objDPRequest.ClientId = string.Empty;
                                        objDPRequest.ClientKey = string.Empty;
                                        objDPRequest.ISIN = string.Empty;
                                        objDPRequest.ManagerId = string.Empty;
                                        objDPRequest.ManagerVersion = string.Empty;
                                        objDPRequest.ODINDBConn = string.Empty;
                                        objDPRequest.PGDealerId = string.Empty;
                                        objDPRequest.TransactionReferenceNo = string.Empty;

                                        dtHoldReleaseData.Clear();
                                        objDPRequest.HoldReleaseDetails = dtHoldReleaseData;

                                        // Timestamp with no separator between date and hour, in
                                        // the form yyyyMMddHH:mm:ss.
                                        objDPRequest.DateTime = DateTime.Now.ToString("yyyyMMddHH:mm:ss");
                                        objDPRequest.TotalBlockedQty = Convert.ToInt32(drScrip["nQuantity"]);
                                        objDPRequest.UserId = Convert.ToString(drScrip["sUserId"]);
                                        objDPRequest.GroupId = Convert.ToString(drScrip["sGroupId"]);
                                        objDPRequest.DealerCode = Convert.ToString(drScrip["sDealerCode"]);

                                        // A zero or negative quantity produces a failure result
                                        // row with the reason below, and no request is sent.
                                        if (objDPRequest.TotalBlockedQty > 0)
                                        {
                                            // A blank beneficiary id also produces a failure
                                            // result row and no request.
                                            string strClientBenId = Convert.ToString(drScrip["sDPBeneficiaryId"]);
                                            if (!string.IsNullOrEmpty(strClientBenId))
                                            {
                                                // The first eight characters form the DP id and the
                                                // rest the client id; ClientKey joins them back, so
                                                // it equals the original value. For example,
                                                // "AAAAAAAABBBBBBBB" splits into "AAAAAAAA" and
                                                // "BBBBBBBB". A shorter value makes Substring throw,
                                                // ending the pass through the per-pass catch.
                                                objDPRequest.DPBenificiaryId = strClientBenId.Substring(0, 8);
                                                objDPRequest.ClientId = strClientBenId.Substring(8);
                                                objDPRequest.ClientKey = objDPRequest.DPBenificiaryId + objDPRequest.ClientId;
                                                objDPRequest.ISIN = Convert.ToString(drScrip["sISINCode"]).Trim();

                                                objDPRequest.ManagerId = Convert.ToString(drScrip["sManagerIP"]);
                                                // Version, ODIN connection and PG dealer id come
                                                // from indexes 0, 2 and 3 of the manager entry for
                                                // this order's manager IP.
                                                objDPRequest.ManagerVersion = ODINManagerList[Convert.ToString(drScrip["sManagerIP"])][0];
                                                objDPRequest.ODINDBConn = ODINManagerList[Convert.ToString(drScrip["sManagerIP"])][2];
                                                objDPRequest.PGDealerId = ODINManagerList[Convert.ToString(drScrip["sManagerIP"])][3];

                                                // For any other bank id, an order with a beneficiary
                                                // id gets no request and no result row.
                                                if (BankId == "BOB")
                                                {
                                                    // A new reference is taken for each order from
                                                    // GetDPTransactionRefNo.
                                                    objDPRequest.TransactionReferenceNo = objDPRequest.GetDPTransactionRefNo("");
                                                    dtHoldReleaseData.Clear();
                                                    DataRow drHoldRequestData = dtHoldReleaseData.NewRow();
                                                    drHoldRequestData["SRNO"] = 1;
                                                    drHoldRequestData["ISIN"] = objDPRequest.ISIN;
                                                    drHoldRequestData["Quantity"] = objDPRequest.TotalBlockedQty;
                                                    drHoldRequestData["ScripName"] = "";
                                                    drHoldRequestData["AllowPart"] = "N";
                                                    drHoldRequestData["DuplicateFlag"] = "N";
                                                    dtHoldReleaseData.Rows.Add(drHoldRequestData);
                                                    objDPRequest.HoldReleaseDetails = dtHoldReleaseData;

                                                    // The request row is inserted before the bank is
                                                    // called, so it exists even when the call fails.
                                                    objDPRequest.InsertDPBankRequest(string.Empty, objDPRequest.UserId, objDPRequest.GroupId, objDPRequest.DealerCode, objDPRequest, "");

                                                    // Returns "0000" on success and otherwise the bank's
                                                    // description, or an empty string when the call or
                                                    // the parsing threw before a result was read; only
                                                    // "0000" gives status 1.
                                                    string sRespCode = ProcessBOBDPBankRequest("12", objDPRequest);

                                                    int iStatus = 0;
                                                    if (sRespCode == "0000")
                                                    {
                                                        iStatus = 1;
                                                    }
                                                    else
                                                    {
                                                        iStatus = 0;
                                                    }

                                                    // The reason column gets the response code itself,
                                                    // so successful rows carry "0000" and failed rows
                                                    // the bank's description.
                                                    dtResults.Rows.Add(objDPRequest.UserId
                                                                        , objDPRequest.GroupId
                                                                        , BankId
                                                                        , objDPRequest.TransactionReferenceNo
                                                                        , objDPRequest.ClientKey
                                                                        , objDPRequest.ISIN
                                                                        , objDPRequest.TotalBlockedQty
                                                                        , iStatus
                                                                        , objDPRequest.ManagerId
                                                                        , objDPRequest.ManagerVersion
                                                                        , strBatchId
                                                                        , sRespCode
                                                                        , "PGService"
                                                                        , strLastModified
                                                                    );
                                                }
                                            }
                                            else
                                            {
                                                strErrorMessage = "DP Client Beneficiary Id is blank for User Id - " + objDPRequest.UserId;
                                                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", strErrorMessage, MessageType.Error);

                                                // Failure rows carry the blanked request fields:
                                                // ClientKey, ISIN, TransactionReferenceNo, ManagerId
                                                // and ManagerVersion are all empty, since they are
                                                // set only in the branch that sends a request.
                                                dtResults.Rows.Add(objDPRequest.UserId
                                                                    , objDPRequest.GroupId
                                                                    , BankId
                                                                    , objDPRequest.TransactionReferenceNo
                                                                    , objDPRequest.ClientKey
                                                                    , objDPRequest.ISIN
                                                                    , objDPRequest.TotalBlockedQty
                                                                    , 0
                                                                    , objDPRequest.ManagerId
                                                                    , objDPRequest.ManagerVersion
                                                                    , strBatchId
                                                                    , strErrorMessage
                                                                    , "PGService"
                                                                    , strLastModified
                                                                );
                                            }
                                        }
                                        else
                                        {
                                            strErrorMessage = "Blocked Qty should be greater than or equal to 0 for User Id - " + objDPRequest.UserId;
                                            LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", strErrorMessage, MessageType.Error);

                                            dtResults.Rows.Add(objDPRequest.UserId
                                                                , objDPRequest.GroupId
                                                                , BankId
                                                                , objDPRequest.TransactionReferenceNo
                                                                , objDPRequest.ClientKey
                                                                , objDPRequest.ISIN
                                                                , objDPRequest.TotalBlockedQty
                                                                , 0
                                                                , objDPRequest.ManagerId
                                                                , objDPRequest.ManagerVersion
                                                                , strBatchId
                                                                , strErrorMessage
                                                                , "PGService"
                                                                , strLastModified
                                                            );
                                        }
                                    }//end of foreach

                                    //Bulk Insert all Stock Hold Requests accumulated from the ODIN Databases in the DP Database
                                    if (dtResults.Rows.Count > 0)
                                    {
                                        // Source ordinals 0 to 4 go to destination columns 1 to 5,
                                        // and 5 to 13 go to 7 to 15; destination columns 0 and 6
                                        // get nothing from this table.
                                        SqlBulkCopy objSQLBulk = new SqlBulkCopy(GenericConfigManager.DPGATEWAY_CONN_STRING);

                                        objSQLBulk.DestinationTableName = "dbo.tbl_DPGTDStockHoldRequests";
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(0, 1));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(1, 2));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(2, 3));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(3, 4));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(4, 5));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(5, 7));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(6, 8));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(7, 9));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(8, 10));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(9, 11));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(10, 12));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(11, 13));
                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(12, 14));

                                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(13, 15));

                                        LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", "GTD Stock Hold records will now be bulk inserted in tbl_DPGTDStockHoldRequests table", MessageType.Information);
                                        objSQLBulk.BulkCopyTimeout = 0;
                                        objSQLBulk.BatchSize = 5000;
                                        // The rows are copied to the DP gateway database before
                                        // any report is built; a failing copy throws to the
                                        // per-pass catch, and then no report is sent.
                                        objSQLBulk.WriteToServer(dtResults);

                                        objSQLBulk.Close();

                                        LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", "GTD Fund Hold records bulk inserted in tbl_PGGTDFundHoldRequests table", MessageType.Information);

                                        // These LINQ queries are lazy and run again at each Any,
                                        // Count and CopyToDataTable below; status 1 counts as
                                        // success and 0 as failure.
                                        EnumerableRowCollection<DataRow> SuccessRecords = dtResults.AsEnumerable().Where(x => x.Field<int>("Status") == 1);

                                        EnumerableRowCollection<DataRow> FailedRecords = dtResults.AsEnumerable().Where(x => x.Field<int>("Status") == 0);

                                        DataTable dtRecordsCount = new DataTable();
                                        dtRecordsCount.Columns.Add("Description", typeof(String));
                                        dtRecordsCount.Columns.Add("Records Count", typeof(Int32));

                                        string strSucRecordsText = "Success Records";
                                        int iSucCount = 0;
                                        string strFailRecordsText = "Failure Records";
                                        int iFailCount = 0;

                                        if (SuccessRecords.Any())
                                            iSucCount = SuccessRecords.Count();

                                        if (FailedRecords.Any())
                                            iFailCount = FailedRecords.Count();

                                        // Two rows, the success and failure counts, which MailBody
                                        // turns into the email's table; for example 8 sent and 2
                                        // failed give (Success Records, 8) and (Failure Records,
                                        // 2).
                                        dtRecordsCount.Rows.Add(strSucRecordsText, iSucCount);
                                        dtRecordsCount.Rows.Add(strFailRecordsText, iFailCount);

                                        LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", "Filtered the GTD Stock Hold failure records from the bulk table", MessageType.Information);
                                        //Create Report only if there are any failure records
                                        if (FailedRecords.Any())
                                        {
                                            DataTable dtRecords = new DataTable();
                                            // The failure report keeps six of the fourteen
                                            // columns: after the removals and reordering, User Id,
                                            // Group Id, ISIN, Qty, Transaction Date and Reason for
                                            // Failure, in that order, which becomes the CSV
                                            // header.
                                            dtRecords = FailedRecords.CopyToDataTable();

                                            // Column removal and reordering act on this copy only;
                                            // dtResults, already bulk-copied, keeps all its
                                            // columns.
                                            dtRecords.Columns.Remove("Bank Id");
                                            dtRecords.Columns.Remove("Transaction Ref. No.");
                                            dtRecords.Columns.Remove("DPBeneficiaryId");
                                            dtRecords.Columns.Remove("Status");
                                            dtRecords.Columns.Remove("Manager IP");
                                            dtRecords.Columns.Remove("Manager Version");
                                            dtRecords.Columns.Remove("Batch Id");
                                            dtRecords.Columns.Remove("Entered By");

                                            dtRecords.Columns["User Id"].SetOrdinal(0);
                                            dtRecords.Columns["Group Id"].SetOrdinal(1);
                                            dtRecords.Columns["ISIN"].SetOrdinal(2);
                                            dtRecords.Columns["Qty"].SetOrdinal(3);
                                            dtRecords.Columns["Transaction Date"].SetOrdinal(4);
                                            dtRecords.Columns["Reason for Failure"].SetOrdinal(5);
                                            dtRecords.AcceptChanges();

                                            LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", "GTD Stock Hold Failure records count in the bulk table - " + dtRecords.Rows.Count, MessageType.Information);

                                            if (SendLogToEmailId != String.Empty)
                                            {
                                                // The microsecond part of the name keeps two reports
                                                // created in the same second apart.
                                                string strFileName = "GTDStockHold_" + DateTime.Now.ToString("ddMMyyyyHHmmssffffff") + ".csv";
                                                string strSubject = "GTD Stock Hold Failure Report generated on " + DateTime.Now.ToString("dd/MMM/yyyy HH:mm");

                                                if (SendFailedRecordsReport(dtRecordsCount, dtRecords, strFileName, strSubject))
                                                {
                                                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "GTD Stock Hold Failure records report generated successfully and sent to the mail id - " + SendLogToEmailId, EventType.Information, true);
                                                }
                                                else
                                                {
                                                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Failed to generate GTD Stock Hold Failure records report", EventType.Error, true);
                                                }
                                            }
                                            else
                                            {
                                                PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Email Id not set for sending the GTD Stock Hold Logs", EventType.Error, true);
                                            }
                                        }
                                        else
                                        {
                                            PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "No GTD Stock Hold Failure records found, hence report not generated", EventType.Information, true);
                                        }
                                    }
                                }
                                else
                                {
                                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Link down with DP Bank, kindly try after some time", EventType.Information, true);
                                }
                                // Written only when stock holds are on, after the stock work
                                // whatever its outcome, including a down DP link.
                                dbWebAdmin.ExecuteNonQuery("stp_WASaveGTDHoldStatusLogs"
                                                            , 1
                                                            , 0
                                                            , "PGService"
                                                        );
                                PublishLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD_Load", "Stock Hold for GTD process completed", EventType.Information, true);
                            }
                        }
                        else
                        {
                            PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "No records found for GTD Stock Hold", EventType.Information, true);
                        }
                    }
                    else if (!string.IsNullOrEmpty(strGTDHoldStatus) && strGTDHoldStatus == "2")
                    {
                        // Status "2" is logged as an error on every poll for as long as it lasts.
                        PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Fund & Stock Hold data for GTD has already been processed for Today", EventType.Error, true);
                    }
                    else
                    {
                        // Any other status, including an empty or null result, only logs and waits
                        // for the next poll.
                        PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Fund & Stock Hold processing will not be started as the Initiation Time is greater than the current time", EventType.Information, true);
                    }
                    }
                    catch (ThreadAbortException)
                    {
                    }
                    catch (Exception ex)
                    {
                        LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", ex.ToString(), MessageType.Error);
                        // The day is logged as handled, as after a pass whose bank link was down,
                        // so the next pass does not send the day's earlier holds again. A day that
                        // cannot be logged (database down) is tried again.
                        try
                        {
                            dbWebAdmin.ExecuteNonQuery("stp_WASaveGTDHoldStatusLogs", 0, 0, "PGService");
                        }
                        catch (Exception exStatus)
                        {
                            LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", exStatus.ToString(), MessageType.Error);
                        }
                    }
                    
                    // The ThreadAbortException handlers in this loop are empty, but the runtime
                    // raises that exception again at the end of each handler, so an abort from
                    // Close still leaves the loop and ends the thread.
                    Thread.Sleep(iTimeIntChkDB * 1000);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                // Reached only by an exception outside the per-pass handlers; it ends the
                // ProcessData thread.
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessData", ex.ToString(), MessageType.Error);
            }
        }

        #endregion ProcessData

        #region FundHoldScheduler
        /// <summary>
        /// This is used to schedule the FundHold Response
        /// </summary>

        private void FundHoldScheduler()
        {
            try
            {
                // While fund holds are waiting, each pass keeps the lock through
                // ProcessFundHoldResponses, which can sleep for several seconds per hold;
                // ProcessData blocks at its own lock until the pass ends.
                while (bFundHoldContinue)
                {
                    lock (objFundHoldLock)
                    {
                        // An empty list is skipped without touching the database, so the scheduler
                        // idles between batches.
                        if (lstGTDFundHold.Count > 0)
                        {
                            // ProcessFundHoldResponses removes the holds whose responses it
                            // processed. Holds still waiting for the bank stay for the next pass.
                            ProcessFundHoldResponses(lstGTDFundHold);
                            // Logged after every call, including passes after which some holds are
                            // still waiting for the bank.
                            PublishLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD_Load", "Fund Hold for GTD process completed", EventType.Information, true);
                        }
                    }
                    // Polls the shared list at the same interval as ProcessData.
                    Thread.Sleep(iTimeIntChkDB * 1000);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                // An exception here ends the scheduler thread, and ProcessData does not start
                // another while thFundHoldSchedule is set.
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "FundHoldScheduler", ex.ToString(), MessageType.Error);
            }
        }

        #endregion FundHoldScheduler

        #region ProcessFundHoldResponses

        private bool ProcessFundHoldResponses(List<GTDFundHold> lstGTDFundHoldData)
        {
            bool bStatus = false;
            try
            {
                // Returns false for an empty list, which is left as it is.
                if (lstGTDFundHoldData.Count > 0)
                {
                    // All holds in the list share one batch id, because ProcessData starts a new
                    // list for each batch, so the first hold's id serves for the whole query.
                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessData", "Total GTD Fund Hold Requests to be processed for response - " + lstGTDFundHoldData.Count, EventType.Information, true);
                    //Check if BOB processing for this batch is over and all the responses are updated in the tbl_PGBOBRequest and tbl_PGBOBTransactions
                    DataSet dsBOB = dbPaymentGateway.ExecuteDataSet("stp_PGCheckIfTodaysBOBRequestProcessed"
                                                                    , lstGTDFundHoldData[0].BatchId
                                                                    );
                    if (dsBOB != null & dsBOB.Tables.Count > 0)
                    {
                        // The bank rows for the batch; each hold below is matched to one of them
                        // by its transaction reference.
                        DataTable dtBOBData = dsBOB.Tables[0];

                        DataTable dtResults = new DataTable();
                        dtResults.Columns.Add("User Id", typeof(string));
                        dtResults.Columns.Add("Group Id", typeof(string));
                        dtResults.Columns.Add("Bank Id", typeof(string));
                        dtResults.Columns.Add("Transaction Ref. No.", typeof(string));
                        dtResults.Columns.Add("Account No.", typeof(string));
                        dtResults.Columns.Add("Amount", typeof(string));
                        dtResults.Columns.Add("Status", typeof(int));
                        dtResults.Columns.Add("Product Id", typeof(string));
                        dtResults.Columns.Add("Manager IP", typeof(string));
                        dtResults.Columns.Add("Manager Version", typeof(string));
                        dtResults.Columns.Add("Batch Id", typeof(string));
                        dtResults.Columns.Add("Reason for Failure", typeof(string));
                        dtResults.Columns.Add("Entered By", typeof(string));
                        dtResults.Columns.Add("Transaction Date", typeof(string));

                        // Source ordinal i maps to destination ordinal i + 1 for all fourteen
                        // result columns; destination column 0 gets nothing from this table.
                        SqlBulkCopy objSQLBulk = new SqlBulkCopy(GenericConfigManager.PG_CONN_STRING);
                        objSQLBulk.DestinationTableName = "dbo.tbl_PGGTDFundHoldRequests";
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(0, 1));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(1, 2));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(2, 3));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(3, 4));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(4, 5));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(5, 6));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(6, 7));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(7, 8));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(8, 9));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(9, 10));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(10, 11));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(11, 12));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(12, 13));
                        objSQLBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping(13, 14));

                        EnumerableRowCollection<DataRow> SuccessRecords;
                        EnumerableRowCollection<DataRow> FailedRecords;

                        // Result Status for the current hold, 1 for bank success and 0 for bank
                        // failure.
                        int iStatus = 0;

                        foreach (GTDFundHold objFundHold in lstGTDFundHoldData)
                        {
                            // Matches the hold to its bank row by transaction reference;
                            // bResponseRecd tells whether the bank has answered it yet.
                            DataRow drBOB = dtBOBData.AsEnumerable().Where(x => x.Field<string>("sTxnRefNo") == objFundHold.PGTransactionRefNo).FirstOrDefault();
                            bool bIsResponse = Convert.ToBoolean(drBOB["bResponseRecd"]);

                            // Stays empty for a bank success unless the limit check further down
                            // sets it.
                            string strFailureReason = string.Empty;

                            if (bIsResponse)
                            {
                                int iTranStatus = 0;
                                string strBankResponse = string.Empty;

                                // Response code "000" is success. iTranStatus uses 0 for success
                                // and 1 for failure when stp_InsertBankResponse records it, the
                                // reverse of the result row's Status set further down.
                                if (Convert.ToString(drBOB["sResponseCode"]) == "000")
                                {
                                    iTranStatus = 0;
                                    strBankResponse = Convert.ToString(drBOB["sResponseCode"]);
                                }
                                else
                                {
                                    iTranStatus = 1;                                    
                                    strBankResponse = Convert.ToString(drBOB["sResponseDesc"]);

                                    strFailureReason = strBankResponse;
                                }

                                // Records the bank's answer against the request; the transaction
                                // reference is passed both as the request id and as the bank
                                // reference.
                                dbPaymentGateway.ExecuteNonQuery("stp_InsertBankResponse"
                                                            , "EPI", objFundHold.PGTransactionRefNo
                                                            , iTranStatus
                                                            , objFundHold.ClientId, "", "INR"
                                                            , objFundHold.Amount, 0, 'N', 'N'
                                                            , DateTime.Now.ToString("dd'/'MM'/'yyyy HH:mm:ss")
                                                            , objFundHold.PGTransactionRefNo
                                                            , strBankResponse
                                                            , BankId, objFundHold.BankAccountNo
                                                            , objFundHold.GroupId, ""
                                                            );
                                // Amount in paisa for the allocation and deletion procedures; 750
                                // rupees gives 75000.
                                double dFundsInPaisa = objFundHold.Amount * 100;
                                // Product id as an int; a non-numeric product id throws here, and
                                // the method's catch ends the pass before any hold is removed from
                                // the list.
                                int iProductId = Convert.ToInt32(objFundHold.ProductId);
                                string strLastModified = DateTime.Now.ToString("dd MMM yyyy HH:mm:ss");

                                string strResponseForLog = string.Empty;
                                if (iTranStatus == 0)
                                    strResponseForLog = "Success response from bank -> ";
                                else
                                    strResponseForLog = "Failure response from bank -> ";
                                strResponseForLog += "UserId - " + objFundHold.ClientId + " :: " + "Group Id - " + objFundHold.GroupId + " :: ";
                                strResponseForLog += "PGTransactionRefNo - " + objFundHold.PGTransactionRefNo + " :: Amount = " + objFundHold.Amount + " :: ";
                                strResponseForLog += "AccountNo - " + objFundHold.BankAccountNo + " :: BankResponse - " + strBankResponse;

                                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessFundHoldResponses", strResponseForLog, MessageType.Information);
                                
                                if (iTranStatus == 0)
                                {
                                    if (objFundHold.ProductId == "8" || objFundHold.ProductId == "7")//Added for HOLD of IP-KYC batch orders. Fund Hold Status Should be Y before calling PGInsertFundAllocationRequest SP
                                    {
                                        dbPaymentGateway.ExecuteNonQuery("stp_PGUpdateBankRequestFlag", objFundHold.PGTransactionRefNo, 'Y');
                                        dbPaymentGateway.ExecuteNonQuery("stp_PGInsertFundAllocationRequest", iProductId, objFundHold.ClientId, dFundsInPaisa, objFundHold.PGTransactionRefNo, "PG", "PGService", objFundHold.GroupId);
                                        if (objFundHold.IsODINUser)
                                        {
                                            Database odbODIN = DatabaseFactory.CreateDatabase(objFundHold.ODINDBConn, true);
                                            odbODIN.ExecuteNonQuery("stp_PGInsertFundAllocationRequest", iProductId, objFundHold.ClientId, dFundsInPaisa, objFundHold.PGTransactionRefNo, "PG", "PGService", objFundHold.GroupId);
                                        }
                                    }
                                    else
                                    {
                                        // The comma list stored on the hold, for example "1,3",
                                        // gives one deposit entry and one mapping row per id.
                                        string[] vVectorPeriodicitySplitted = objFundHold.Periodicity.Split(',');
                                        // Here 1 means the limit update succeeded. It stays 1 when
                                        // the limits switch is off or the version is not checked
                                        // below, so the allocation is then inserted without
                                        // waiting for a result.
                                        int intTranStatus = 1;

                                        // Collects one deposit entry per periodicity and sends
                                        // them together with SendDataToOMS after the loop.
                                        PGDeposit objDepositInfo = new PGDeposit(PGConfigManager.PG_MSMQ_PATH, short.Parse(PGConfigManager.PG_MSG_CODE));
                                        // With the limits switch off, no deposit is sent and no
                                        // periodicity mapping is written.
                                        if (PGConfigManager.PG_LIMITS_FLAG == "ON")
                                        {
                                            for (int i = 0; i < vVectorPeriodicitySplitted.Count(); i++)
                                            {
                                                tagDepositStruct depositInfo = new tagDepositStruct();
                                                depositInfo.DealerId = objFundHold.ClientId;
                                                // Each periodicity id must parse as a long.
                                                depositInfo.Periodicity = long.Parse(vVectorPeriodicitySplitted[i]);
                                                // Converts rupees to paisa, rounded to the nearest
                                                // paisa. For example, 1250.50 becomes 125050, and
                                                // 1024.10, whose product is 102409.99999999999,
                                                // becomes 102410.
                                                depositInfo.CashCollateral = (long)Math.Round(objFundHold.Amount * 100);
                                                depositInfo.GroupId = objFundHold.GroupId;
                                                depositInfo.ManagerId = objFundHold.ManagerIP;
                                                depositInfo.TransactionId = objFundHold.PGTransactionRefNo;
                                                // Flag "Y" for each entry, cleared to empty for
                                                // manager versions in the SSO list when ODIN's limit
                                                // response is to be checked; those same versions are
                                                // then polled below.
                                                depositInfo.RequestStatusFlag = "Y";
                                                depositInfo.ManagerVersion = objFundHold.ManagerVersion;
                                                //IsSSOEnabled
                                                if (GenericConfigManager.MANAGER_VERSION_10XPLUS_SSO_LIST.ContainsKey(objFundHold.ManagerVersion)
                                                    && PGConfigManager.PG_LIMITUPDATE_RESPONSECHECK_FROM_ODIN == "ON")
                                                {
                                                    depositInfo.RequestStatusFlag = "";
                                                }

                                                objDepositInfo.Add(depositInfo);
                                                // The mapping is written to the payment gateway and,
                                                // for ODIN users, to the manager's own database,
                                                // once per periodicity.
                                                dbPaymentGateway.ExecuteNonQuery("stp_PGInsertFundPeriodicityMapping", iProductId
                                                                                                , depositInfo.Periodicity, depositInfo.DealerId
                                                                                                , depositInfo.GroupId, depositInfo.CashCollateral
                                                                                                , objFundHold.PGTransactionRefNo, 'Y'
                                                                                                , "PGService", objFundHold.ManagerVersion);
                                                if (objFundHold.IsODINUser)
                                                {
                                                    Database odbODIN = DatabaseFactory.CreateDatabase(objFundHold.ODINDBConn, true);
                                                    odbODIN.ExecuteNonQuery("stp_PGInsertFundPeriodicityMapping", iProductId
                                                                                                , depositInfo.Periodicity, depositInfo.DealerId
                                                                                                , depositInfo.GroupId, depositInfo.CashCollateral
                                                                                                , objFundHold.PGTransactionRefNo, 'Y'
                                                                                                , "PGService", objFundHold.ManagerVersion);
                                                }
                                            }
                                            // One send per hold, after all its periodicity entries
                                            // are added.
                                            objDepositInfo.SendDataToOMS();

                                            // Only SSO-listed versions with the ODIN response
                                            // check on wait for ODIN's result; all others keep
                                            // intTranStatus 1 and count as successful once the
                                            // send returns.
                                            if (GenericConfigManager.MANAGER_VERSION_10XPLUS_SSO_LIST.ContainsKey(objFundHold.ManagerVersion)
                                                    && PGConfigManager.PG_LIMITUPDATE_RESPONSECHECK_FROM_ODIN == "ON")
                                            {
                                                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessFundHoldResponses", "UserId: " + objFundHold.ClientId
                                                                                                                            + " - User Manager Version: " + objFundHold.ManagerVersion
                                                                                                                            + " - PG_LIMITUPDATE_RESPONSECHECK_FROM_ODIN: " + PGConfigManager.PG_LIMITUPDATE_RESPONSECHECK_FROM_ODIN
                                                                                                                            , MessageType.Information);
                                                // Polls the mapping status one second after the
                                                // send, then up to loopCount checks one second apart
                                                // while the status is "-1". With loopCount 5 a
                                                // pending hold waits about six seconds, all while
                                                // the scheduler holds objFundHoldLock.
                                                int loopCount = ConfigManager.PG_FUNDTRANSFER_LOOPS;
                                                int loop = 1;

                                                // Reset to failure, so a status that stays "-1"
                                                // through every check counts as failed. An empty
                                                // result set leaves strDealerStatus empty, which is
                                                // not "-1", so the loop stops at once, also as a
                                                // failure.
                                                intTranStatus = 0;
                                                string strDealerStatus = "";
                                                strFailureReason = "";

                                                Thread.Sleep(1000);

                                                while (loop <= loopCount)
                                                {
                                                    DataSet dsLimitResult = dbPaymentGateway.ExecuteDataSet("stp_PGCheckFundPeriodicityMapping"
                                                                                                    , objFundHold.ClientId, objFundHold.GroupId
                                                                                                    , objFundHold.PGTransactionRefNo);
                                                    // Reads only the first row of the first table.
                                                    if (dsLimitResult.Tables.Count > 0)
                                                    {
                                                        strDealerStatus = Convert.ToString(dsLimitResult.Tables[0].Rows[0]["nStatus"]);
                                                        // "1" is success; any other value, including "-1" on
                                                        // the last check, is failure. The last error
                                                        // description read becomes the failure reason.
                                                        if (strDealerStatus == "1")
                                                        {
                                                            intTranStatus = 1;
                                                        }
                                                        else
                                                        {
                                                            intTranStatus = 0;
                                                        }
                                                        strFailureReason = Convert.ToString(dsLimitResult.Tables[0].Rows[0]["sErrorDesc"]);
                                                    }

                                                    if (strDealerStatus != "-1") break;

                                                    Thread.Sleep(1000);
                                                    loop++;
                                                }
                                                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessFundHoldResponses", "UserId: " + objFundHold.ClientId
                                                                                                                                + " - Transaction Status: " + strDealerStatus
                                                                                                                                + " - intTranStatus: " + intTranStatus
                                                                                                                                + " - Error Desc: " + strFailureReason
                                                                                                                                , MessageType.Information);
                                            }
                                        }

                                        // On success the allocation is written only to the payment
                                        // gateway; on failure the request flag is set to "N" and
                                        // the allocation is deleted in the payment gateway and,
                                        // for ODIN users, in the manager's database.
                                        if (intTranStatus == 1)
                                        {
                                            dbPaymentGateway.ExecuteNonQuery("stp_PGInsertFundAllocationRequest", iProductId, objFundHold.ClientId, dFundsInPaisa, objFundHold.PGTransactionRefNo, "PG", "PGService", objFundHold.GroupId);
                                        }
                                        else
                                        {
                                            dbPaymentGateway.ExecuteNonQuery("stp_PGUpdateBankRequestFlagForFailure", objFundHold.PGTransactionRefNo, "N");
                                            dbPaymentGateway.ExecuteNonQuery("stp_PGDeleteFundAllocationForPGFailure", objFundHold.ClientId, objFundHold.GroupId, 1, objFundHold.PGTransactionRefNo, dFundsInPaisa);
                                            if (objFundHold.IsODINUser)
                                            {
                                                Database odbODIN = DatabaseFactory.CreateDatabase(objFundHold.ODINDBConn, true);
                                                odbODIN.ExecuteNonQuery("stp_PGDeleteFundAllocationForPGFailure", objFundHold.ClientId, objFundHold.GroupId, 1, objFundHold.PGTransactionRefNo, dFundsInPaisa);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // A bank failure only sets the request flag to 'Y'; no
                                    // allocation or limit work is done.
                                    dbPaymentGateway.ExecuteNonQuery("stp_PGUpdateBankRequestFlag", objFundHold.PGTransactionRefNo, 'Y');
                                }

                                // Result Status follows the bank answer alone: a later limit
                                // failure does not change it, though its description still fills
                                // Reason for Failure.
                                if (iTranStatus == 0)
                                    iStatus = 1;
                                else
                                    iStatus = 0;

                                // Amount is written with two decimals, so 1250.5 becomes
                                // "1250.50"; strLastModified is the time this response was
                                // processed.
                                dtResults.Rows.Add(objFundHold.ClientId
                                                    , objFundHold.GroupId
                                                    , objFundHold.BankId
                                                    , objFundHold.PGTransactionRefNo
                                                    , objFundHold.BankAccountNo
                                                    , objFundHold.Amount.ToString("0.00")
                                                    , iStatus
                                                    , objFundHold.ProductId
                                                    , objFundHold.ManagerIP
                                                    , objFundHold.ManagerVersion
                                                    , objFundHold.BatchId
                                                    , strFailureReason
                                                    , "PGService", strLastModified
                                                );
                            }
                            else
                            {
                                // This hold gets no result row and so stays in the list for the
                                // next pass.
                                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessFundHoldResponses", "Bank Response not yet received from BOB for PG Transaction Ref No - " + objFundHold.PGTransactionRefNo, MessageType.Information);
                            }
                        }//end of foreach

                        // Removes only the holds that got a result row. Holds whose response has
                        // not come yet stay in the list for the next pass.
                        lstGTDFundHoldData.RemoveAll(x => dtResults.AsEnumerable().Any(r => r.Field<string>("Transaction Ref. No.") == x.PGTransactionRefNo));
                        // Set once the bank rows were returned, even when no hold had a response
                        // yet.
                        bStatus = true;

                        // Nothing is written or mailed when no hold got a response in this pass.
                        if (dtResults.Rows.Count > 0)
                        {                            
                            LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessFundHoldResponses", "GTD Fund Hold records will now be bulk inserted in tbl_PGGTDFundHoldRequests table", MessageType.Information);

                            objSQLBulk.BulkCopyTimeout = 0;
                            objSQLBulk.BatchSize = 5000;
                            objSQLBulk.WriteToServer(dtResults);

                            objSQLBulk.Close();
                            
                            LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessFundHoldResponses", "GTD Fund Hold records bulk inserted in tbl_PGGTDFundHoldRequests table", MessageType.Information);

                            SuccessRecords = dtResults.AsEnumerable().Where(x => x.Field<int>("Status") == 1);

                            FailedRecords = dtResults.AsEnumerable().Where(x => x.Field<int>("Status") == 0);

                            DataTable dtRecordsCount = new DataTable();
                            dtRecordsCount.Columns.Add("Description", typeof(String));
                            dtRecordsCount.Columns.Add("Records Count", typeof(Int32));

                            string strSucRecordsText = "Success Records";
                            int iSucCount = 0;
                            string strFailRecordsText = "Failure Records";
                            int iFailCount = 0;

                            if (SuccessRecords.Any())
                                iSucCount = SuccessRecords.Count();

                            if (FailedRecords.Any())
                                iFailCount = FailedRecords.Count();

                            dtRecordsCount.Rows.Add(strSucRecordsText, iSucCount);
                            dtRecordsCount.Rows.Add(strFailRecordsText, iFailCount);

                            LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessFundHoldResponses", "Filtered the GTD Fund Hold failure records from the bulk table", MessageType.Information);
                            //Create Report only if there are any failure records
                            if (FailedRecords.Any())
                            {
                                DataTable dtRecords = new DataTable();
                                // The failure report keeps five columns: User Id, Group Id,
                                // Amount, Transaction Date and Reason for Failure, in that order.
                                dtRecords = FailedRecords.CopyToDataTable();

                                dtRecords.Columns.Remove("Bank Id");
                                dtRecords.Columns.Remove("Transaction Ref. No.");
                                dtRecords.Columns.Remove("Account No.");
                                dtRecords.Columns.Remove("Status");
                                dtRecords.Columns.Remove("Product Id");
                                dtRecords.Columns.Remove("Manager IP");
                                dtRecords.Columns.Remove("Manager Version");
                                dtRecords.Columns.Remove("Batch Id");
                                dtRecords.Columns.Remove("Entered By");

                                dtRecords.Columns["User Id"].SetOrdinal(0);
                                dtRecords.Columns["Group Id"].SetOrdinal(1);
                                dtRecords.Columns["Amount"].SetOrdinal(2);
                                dtRecords.Columns["Transaction Date"].SetOrdinal(3);
                                dtRecords.Columns["Reason for Failure"].SetOrdinal(4);
                                dtRecords.AcceptChanges();

                                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessFundHoldResponses", "GTD Fund Hold Failure records count in the bulk table - " + dtRecords.Rows.Count, MessageType.Information);

                                if (SendLogToEmailId != String.Empty)
                                {
                                    string strFileName = "GTDFundHold_" + DateTime.Now.ToString("ddMMyyyyHHmmssffffff") + ".csv";
                                    string strSubject = "GTD Fund Hold Failure Report generated on " + DateTime.Now.ToString("dd/MMM/yyyy HH:mm");
                                    if (SendFailedRecordsReport(dtRecordsCount, dtRecords, strFileName, strSubject))
                                    {
                                        PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessFundHoldResponses", "GTD Fund Hold Failure records report generated successfully and sent to the mail id - " + SendLogToEmailId, EventType.Information, true);
                                    }
                                    else
                                    {
                                        PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessFundHoldResponses", "Failed to generate GTD Fund Hold Failure records report", EventType.Error, true);
                                    }
                                }
                                else
                                {
                                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessFundHoldResponses", "Email Id not set for sending the GTD Fund Hold Logs", EventType.Error, true);
                                }
                            }
                            else
                            {
                                PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessFundHoldResponses", "No GTD Fund Hold Failure records found, hence report not generated", EventType.Information, true);
                            }
                        }
                        objSQLBulk = null;
                    }
                    else
                    {
                        // The same message is logged for a bank result without tables and, below,
                        // for an empty list.
                        PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessFundHoldResponses", "No GTD Fund Hold Requests found in BOB Request table in PG database", EventType.Information, true);
                    }
                }
                else
                {
                    PublishLog("AutoFundnStockHoldForGTD.cs", "ProcessFundHoldResponses", "No GTD Fund Hold Requests found in BOB Request table in PG database", EventType.Information, true);
                }
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessFundHoldResponses", ex.ToString(), MessageType.Error);
            }
            return bStatus;
        }

        #endregion ProcessFundHoldResponses

        #region Write DP Request

        /// <summary>
        /// Stock Hold for One Security One Record
        /// </summary>
        /// <param name="strGroupCode"></param>
        /// <param name="objDPRequest"></param>
        /// <returns></returns>
        private string ProcessBOBDPBankRequest(string strGroupCode, clsDPSendRequest objDPRequest)
        {
            string sRespCode = string.Empty;
            try
            {
                string xmlupload = string.Empty;

                // FormQueryString returns one or more XML messages joined by '^', and each is sent
                // as the XMLDATA query value. sRespCode is overwritten per message, so the method
                // returns the last message's result.
                string strFormedXML = objDPRequest.FormQueryString(strGroupCode, DPBankHoldURL);
                string[] vFormedXML = strFormedXML.Split('^');
                string strRequestMethod = ConfigManager.DP_BOB_REQUEST_METHOD;
                foreach (string sFormedXML in vFormedXML)
                {
                    xmlupload = DPBankHoldURL + "?XMLDATA=" + sFormedXML;

                    LogWriter.WriteLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessBOBDPBankRequest", "RequestType : " + objDPRequest.MessageType + "\\nRequest to Bank : \\n" + xmlupload, MessageType.Information);
                    HttpWebRequest req = WebRequest.Create(new Uri(xmlupload)) as HttpWebRequest;
                    req.Method = strRequestMethod;
                    string response = string.Empty;
                    // The whole response is read, and the reader and response are closed even
                    // when reading throws.
                    using (HttpWebResponse rep = (HttpWebResponse)req.GetResponse())
                    using (StreamReader sr = new StreamReader(rep.GetResponseStream(), System.Text.Encoding.ASCII))
                    {
                        response = sr.ReadToEnd();
                    }

                    // The whole response is parsed. A response without a direct TXNDTL element
                    // leaves the description empty.
                    System.Xml.Linq.XElement rxml = System.Xml.Linq.XElement.Parse(response);
                    System.Xml.Linq.XElement xelem = new System.Xml.Linq.XElement("Error_Description", "");
                    foreach (var e in rxml.Elements("TXNDTL").Elements())
                        if (e.Name == "RESPDESC") xelem = e;
                    // The bank returns the transaction XML escaped; unescaping &lt; and &gt; turns
                    // it into markup, and everything from the first <DPIFTXN> onward is passed on
                    // for parsing.
                    string strContent = response.Replace("&lt;", "<").Replace("&gt;", ">");
                    int i = strContent.IndexOf("<DPIFTXN>");
                    strContent = strContent.Substring(i);

                    LogWriter.WriteLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessBOBDPBankRequest", "Response after formatting : \\n" + strContent, MessageType.Information);
                    NameValueCollection nvcResponse = new NameValueCollection();
                    // ParseDPBankResponse and AllDPResponse both read the XML under the key
                    // "ResponseParameter".
                    nvcResponse.Add("ResponseParameter", strContent);
                    sRespCode = ParseDPBankResponse(nvcResponse, objDPRequest.DPBankId);
                    // Only a "0000" result is handed to AllDPResponse, together with the order's
                    // ODIN connection, dealer code, manager IP and PG dealer id; other results are
                    // only logged.
                    if (sRespCode == "0000")
                    {
                        AllDPResponse objAllDPResponse = new AllDPResponse();
                        objAllDPResponse.ODINDBConn = objDPRequest.ODINDBConn;
                        objAllDPResponse.DealerCode = objDPRequest.DealerCode;
                        objAllDPResponse.ManagerIP = objDPRequest.ManagerId;
                        objAllDPResponse.PGDealerId = objDPRequest.PGDealerId;

                        objAllDPResponse.ProcessDPResponse(objDPRequest.DPBankId, nvcResponse);
                    }
                    else
                        LogWriter.WriteLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessBOBDPBankRequest"
                                            , "DP Bank Response : \\n" + sRespCode, MessageType.Information);
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ProcessBOBDPBankRequest", ex.ToString(), MessageType.Error);
            }
            // Empty when the request or parsing threw before any result was read.
            return sRespCode;
        }

        #endregion Write DP Request

        #region Parse DP Bank Response

        private string ParseDPBankResponse(NameValueCollection nvcResponse, string strDPBankId)
        {
            // Returns the last RESPDESC text found, "0000" when the last RESPCD found is "0000",
            // and an empty string when nothing matches or parsing throws.
            string strResponseHeader = string.Empty;
            try
            {
                string strResponse = nvcResponse["ResponseParameter"];
                string strResponseCode = string.Empty;
                XmlDocument xmlResDoc = new XmlDocument();
                // With no resolver the parser fetches no external DTDs or entities named in the
                // response.
                xmlResDoc.XmlResolver = null;
                xmlResDoc.LoadXml(strResponse);
                // HDFC and BOB responses choose their detail element by message type; other bank
                // ids read TXNDTL directly.
                if (strDPBankId == "HDFC" || strDPBankId == "BOB")
                {
                    string strMessageType = string.Empty;
                    // The message type comes from MSGTP; with several TXNHDR elements the last one
                    // wins.
                    foreach (XmlElement xnTXNHDR in xmlResDoc.GetElementsByTagName("TXNHDR"))
                    {
                        if (xnTXNHDR.GetElementsByTagName("MSGTP")[0] != null)
                        {
                            strMessageType = xnTXNHDR.GetElementsByTagName("MSGTP")[0].InnerText;
                        }
                    }

                    XmlNodeList xnlDetails = null;
                    // HDRP and AERP responses carry their result in TXNDTL1, while HARP and HRRP
                    // use TXNDTL.
                    if (strMessageType == "HDRP" || strMessageType == "AERP")
                    {
                        xnlDetails = xmlResDoc.GetElementsByTagName("TXNDTL1");
                    }
                    else if (strMessageType == "HARP" || strMessageType == "HRRP")
                    {
                        xnlDetails = xmlResDoc.GetElementsByTagName("TXNDTL");
                    }

                    // With several detail elements, the last code and description found are kept.
                    foreach (XmlElement xnTXNDTL in xnlDetails)
                    {
                        if (xnTXNDTL.GetElementsByTagName("RESPCD")[0] != null)
                        {
                            strResponseCode = xnTXNDTL.GetElementsByTagName("RESPCD")[0].InnerText;
                        }
                        if (xnTXNDTL.GetElementsByTagName("RESPDESC")[0] != null)
                        {
                            strResponseHeader = xnTXNDTL.GetElementsByTagName("RESPDESC")[0].InnerText;
                        }
                    }
                }
                else
                {
                    foreach (XmlElement xnTXNDTL in xmlResDoc.GetElementsByTagName("TXNDTL"))
                    {

                        if (xnTXNDTL.GetElementsByTagName("RESPCD")[0] != null)
                        {
                            strResponseCode = xnTXNDTL.GetElementsByTagName("RESPCD")[0].InnerText;
                        }
                        if (xnTXNDTL.GetElementsByTagName("RESPDESC")[0] != null)
                        {
                            strResponseHeader = xnTXNDTL.GetElementsByTagName("RESPDESC")[0].InnerText;
                        }
                    }
                }

                // Callers test for "0000", so a success replaces the description with the code.
                if (strResponseCode == "0000")
                    strResponseHeader = "0000";
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "ParseDPBankResponse", ex.ToString(), MessageType.Error);
            }
            return strResponseHeader;
        }
        #endregion Parse DP Bank Response


        #region Email Related Code

        #region GetGTDHoldEmailContentFromTemplate

        /// <summary>
        /// Methed to Get the email Content from Template...from given path
        /// </summary>
        /// <param name="strGTDHoldEmailTemplatePath"></param>
        /// <returns></returns>
        private string GetGTDHoldEmailContentFromTemplate(string strGTDHoldEmailTemplatePath)
        {
            // Returns the whole template text, or an empty string when the file cannot be read;
            // MailBody then sends the table alone.
            string strEmailTemplate = string.Empty;
            StreamReader streamReader = null;

            try
            {
                streamReader = new StreamReader(strGTDHoldEmailTemplatePath);
                strEmailTemplate = streamReader.ReadToEnd();
                streamReader.Dispose();
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "GetGTDHoldEmailContentFromTemplate", ex.ToString(), MessageType.Error);
                strEmailTemplate = string.Empty;
            }
            finally
            {
                if (streamReader != null)
                {
                    streamReader.Dispose();
                }
            }

            return strEmailTemplate;
        }

        #endregion GetGTDHoldEmailContentFromTemplate

        #region SendFailedRecordsReport

        /// <summary>
        /// Send the Failed Records Report via Email
        /// </summary>
        /// <returns></returns>
        private bool SendFailedRecordsReport(DataTable dtRecordsCount, DataTable dtFailedRecordLog, string strFileName, string strSubject)
        {
            SmtpClient sc = null;
            MailMessage mailMessage = null;
            Boolean isSend = false;
            try
            {
                // Creates the report folder when missing; the trailing backslash appended below
                // stays in the field for later calls.
                if (!Directory.Exists(strFundHoldLogFolderPath))
                {
                    Directory.CreateDirectory(strFundHoldLogFolderPath);
                }

                if (!strFundHoldLogFolderPath.EndsWith("\\"))
                {
                    strFundHoldLogFolderPath = strFundHoldLogFolderPath + "\\";
                }

                Boolean bIsFailureRecExists = false;
                //Failed Records Log
                string filePath = strFundHoldLogFolderPath + strFileName;
                string[] temp;
                // The CSV is written only when there are failure rows: a header of column names,
                // then one line per row, each value passed through GetWriteableValue and joined
                // with commas. File.CreateText replaces any file of the same name.
                if (dtFailedRecordLog.Rows.Count > 0) //File is created only if the fail records count is > 0
                {
                    bIsFailureRecExists = true;
                    StreamWriter outputFile = File.CreateText(filePath);
                    temp = new string[dtFailedRecordLog.Columns.Count];
                    for (int i = 0; i < dtFailedRecordLog.Columns.Count; i++)
                    {
                        temp[i] = dtFailedRecordLog.Columns[i].ColumnName;
                        temp[i] = GenericMethods.GetWriteableValue(temp[i]);
                    }
                    outputFile.WriteLine(String.Join(",", temp));

                    for (int iLL = 0; iLL < dtFailedRecordLog.Rows.Count; iLL++)
                    {
                        temp = new string[dtFailedRecordLog.Columns.Count];
                        for (int j = 0; j < dtFailedRecordLog.Columns.Count; j++)
                        {
                            Object objRecordData = dtFailedRecordLog.Rows[iLL][j];

                            temp[j] = GenericMethods.GetWriteableValue(objRecordData);
                        }
                        outputFile.WriteLine(String.Join(",", temp));
                    }
                    outputFile.Close();
                }

                //Send Email
                string strSenderEmailId = GenericConfigManager.SMTP_RESETPASSMAIL_FROM;
                // The body is the count table set into the template; the CSV, when written, is
                // attached.
                string strMailBody = MailBody(dtRecordsCount, strEmailTemplate);
                mailMessage = new MailMessage();
                mailMessage.Body = strMailBody;
                mailMessage.Subject = strSubject;
                mailMessage.From = new MailAddress(strSenderEmailId);
                mailMessage.IsBodyHtml = true;
                mailMessage.To.Add(new MailAddress(SendLogToEmailId));
                mailMessage.Priority = System.Net.Mail.MailPriority.High;

                if (bIsFailureRecExists)
                {
                    Attachment at = new Attachment(filePath);
                    mailMessage.Attachments.Add(at);
                }

                sc = new SmtpClient();
                sc.Host = GenericConfigManager.SMTP_SERVER_IPADDR;
                sc.Port = GenericConfigManager.SMTP_SERVER_PORT;//Added for 587 port
                // SSL is off only when the setting reads "false" in any letter case; any other
                // value turns it on, and port 465 turns it on regardless.
                if (GenericConfigManager.SMTP_SSL_FLAG.ToLower() == "false".ToLower())
                {
                    sc.EnableSsl = false; //Added for https based SMTP MAIL 
                }
                else
                {
                    sc.EnableSsl = true; //Added for https based SMTP MAIL 
                }
                //Added for 465 port
                if (sc.Port == 465)
                {
                    sc.EnableSsl = true;
                }


                // "Y" hands the message to the IIS pickup directory; any other value sends it over
                // the network to the configured host and port.
                if (GenericConfigManager.SMTP_DELIVERY_IIS_STATUS == "Y")
                    sc.DeliveryMethod = SmtpDeliveryMethod.PickupDirectoryFromIis;
                else
                    sc.DeliveryMethod = SmtpDeliveryMethod.Network;
                // Credentials come from configuration and are set whatever the delivery method is.
                sc.Credentials = new NetworkCredential(GenericConfigManager.SMTP_SERVER_USENAME, GenericConfigManager.SMTP_SERVER_PASSWORD);

                // Timeout in milliseconds, about 500 seconds.
                sc.Timeout = 500000;
                // The ServicePoint idle time and connection limit are not set: mono's SmtpClient.ServicePoint throws.
                sc.Send(mailMessage);

                Thread.Sleep(1);                
                // True only when Send returned without throwing; any failure above is logged and
                // gives false.
                isSend = true;

            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "SendFailedRecordsReport", ex.ToString(), MessageType.Error);
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                }
                // Disposing the message closes the attached CSV file.
                if (mailMessage != null)
                {
                    mailMessage.Dispose();
                }
            }

            return isSend;
        }
        #endregion SendFailedRecordsReport

        #region MailBody

        /// <summary>
        /// Methed to Get the email Content from Template...after replacing the message
        /// </summary>
        /// <returns></returns>
        private string MailBody(DataTable dtRecordsCount, string strEmailTemplateContent)
        {
            string strMessage = string.Empty;
            try
            {
                StringBuilder sbMessage = new StringBuilder();

                // Builds a bordered HTML table with a header row of column names and one row per
                // record; for the count table that is Description and Records Count, followed by
                // the success and failure rows.
                sbMessage.Append("<div><br><table border='1' bordercolor='black' cellspacing='0' width='300px'>");
                        sbMessage.Append("<tr>");
                        for (int iCol = 0; iCol < dtRecordsCount.Columns.Count; iCol++)
                        {
                            sbMessage.Append("<td class='tddata' align='center'><b>").Append(dtRecordsCount.Columns[iCol].ColumnName).Append("</b></td>");
                        }
                        sbMessage.Append("</tr>");
                        for (int iRow = 0; iRow < dtRecordsCount.Rows.Count; iRow++)
                        {
                            sbMessage.Append("<tr>");
                            for (int iCol = 0; iCol < dtRecordsCount.Columns.Count; iCol++)
                            {
                                sbMessage.Append("<td class='tddata' align='center'>").Append(dtRecordsCount.Rows[iRow][iCol]).Append("</td>");
                            }
                            sbMessage.Append("</tr>");
                        }

                sbMessage.Append("</table><div>");

                // The table replaces %%=MESSAGE=%% in the template, so a template without that
                // marker is sent unchanged and without the table. An empty template gives the
                // table alone.
                if (strEmailTemplateContent.Length > 0)
                {
                    strMessage = strEmailTemplateContent.Replace("%%=MESSAGE=%%", sbMessage.ToString());
                }
                else
                {
                    strMessage = sbMessage.ToString();
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "MailBody", ex.ToString(), MessageType.Error);
            }
            return strMessage;
        }
        #endregion MailBody

        #endregion Email Related Code

        #region btnStart_Click
        private void btnStart_Click(object sender, EventArgs e)
        {
            try
            {
                PublishLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD_Load", "Fund and Stock Hold for GTD process started", EventType.Information, true);

                PublishLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD_Load", "Auto Fund Hold Value - " + FundHoldAllowed, EventType.Information, true);
                PublishLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD_Load", "Auto Stock Hold Value - " + StockHoldAllowed, EventType.Information, true);

                // Settings are loaded here, before the thread starts, because ProcessData reads
                // the dictionaries and properties without locking. Start is disabled only when the
                // thread starts, and nothing in this class enables it again.
                if (FundHoldAllowed || StockHoldAllowed)
                {
                    LoadODINManagerSettings();
                    LoadFundHoldSettings();
                    LoadStockHoldSettings();

                    cancelTokensrc = new System.Threading.CancellationTokenSource();
                    thUpload = new Thread(ProcessData);
                    thUpload.IsBackground = true;
                    thUpload.Start();
                    btnStart.Enabled = false;
                }
                else
                {
                    PublishLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD_Load", "Auto Fund & Stock Hold values are OFF, so Transactions will not be processed", EventType.Error, true);
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "btnStart_Click", ex.ToString(), MessageType.Error);
            }
        }
        #endregion btnStart_Click

        #region btnStop_Click
        private void btnStop_Click(object sender, EventArgs e)
        {
            try
            {
                // Both loops finish their current pass and sleep before they see the flags, so
                // stopping can take a pass plus one polling interval; the threads are not joined.
                bContinue = false;
                bFundHoldContinue = false;
                PublishLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD_Load", "Fund and Stock Hold for GTD process stopped", EventType.Information, true);
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "btnStop_Click", ex.ToString(), MessageType.Error);
            }
        }
        #endregion btnStop_Click

        #region btnClose_Click
        private void btnClose_Click(object sender, EventArgs e)
        {
            try
            {
                if (MessageBox.Show("Are you sure you want to exit", "Auto Fund and Stock Hold For GTD", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {                                        
                    // Aborts both threads after the user confirms; both loops treat
                    // ThreadAbortException as a normal end, so the scheduler stops without its
                    // flag being cleared.
                    bContinue = false;
                    if (thUpload != null)
                    {
                        thUpload.Abort();
                    }
                    if (thFundHoldSchedule != null)
                    {
                        thFundHoldSchedule.Abort();
                    }
                    Close();
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "btnClose_Click", ex.ToString(), MessageType.Error);
            }
        }
        #endregion btnClose_Click

        #region PublishLog
        private void PublishLog(string strClassName, string strFunctionName, string strMessage, EventType evtType, bool bDisplayInGrid = false, bool bIsTextBold = false)
        {
            try
            {
                //if message is come from another thread, then use Invoke member method.
                if (bProcessRequest)
                {
                    Task.Factory.StartNew(() =>
                    {
                        lstMessage.Invoke((Action)(() =>
                        {
                            // The message is shown only with bDisplayInGrid, newest on top.
                            // Information is blue, Error red and Warning brown; any other type
                            // keeps the default colour.
                            if (bDisplayInGrid)
                            {
                                ListViewItem lstItem = new ListViewItem();
                                lstItem.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " : " + strMessage;
                                if (bIsTextBold)
                                {
                                    // The font is built from the item's current font, so only the
                                    // style changes.
                                    lstItem.Font = new Font(lstItem.Font, FontStyle.Bold);
                                }
                                else
                                {
                                    lstItem.Font = new Font(lstItem.Font, FontStyle.Regular);
                                }

                                if (evtType == EventType.Information)
                                {
                                    lstItem.ForeColor = Color.Blue;
                                }
                                else if (evtType == EventType.Error)
                                {
                                    lstItem.ForeColor = Color.Red;
                                }
                                else if (evtType == EventType.Warning)
                                {
                                    lstItem.ForeColor = Color.Brown;
                                }

                                lstMessage.Items.Insert(0, lstItem);
                            }                            

                            // The file entry is always written as Information whatever evtType is,
                            // and it runs inside the UI-thread callback.
                            LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", strClassName, strFunctionName, strMessage, MessageType.Information);
                        }));
                    });
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteGTDLog("AutoFundnStockHoldForGTD.cs", "AutoFundnStockHoldForGTD", "PublishLog", ex.ToString(), MessageType.Error);
            }
        }
        #endregion PublishLog
    }
}
