/*
 * Polls the web-admin database for pending bulk limit batches on a background thread, takes one
 * batch per pass, and logs each step to the form's list view. A pass reads the batch's limit rows
 * and manager settings, then rebuilds the per-manager version, connection and database caches. If
 * any manager is marked not connected, the batch is skipped; otherwise the rows are bulk-copied
 * into the payment database and the stored success records are pushed out as limits. Per-record
 * statuses go back to the payment database as XML fragments, flushed every 40 records. Load must
 * run first, since it sets the queue path, creates the caches and starts the thread.
 */
using FT.GenericBL;
using Microsoft.Practices.EnterpriseLibrary.Data;
using PaymentGateway.Logs;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NetNetServiceExe
{
    public partial class BulkUploadPGLimits : Form
    {
        /// <summary>
        /// PublishBulkPGLog posts to the grid only while this is true; Load sets it before its
        /// first log call, so that message is shown.
        /// </summary>
        bool bProcessRequest = false;
        CancellationTokenSource cancelTokensrc;
        /// <summary>
        /// The polling thread that runs ProcessData; Load starts it and btnClose_Click aborts it.
        /// </summary>
        Thread thUpload = null;
        //Bulk Upload PG Limit message queue
        private string PGQueuePath
        {
            get;
            set;
        }

        /// <summary>
        /// Created when the form is constructed and assigned again in Load from the same setting;
        /// ProcessData uses it for the batch lookup and the upload details.
        /// </summary>
        Database dbWebAdmin = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
        /// <summary>
        /// Used by ProcessPGRequest for the periodicity mapping and fund detail writes; the other
        /// helpers open their own Database from the same connection string.
        /// </summary>
        Database dbPaymentGateway = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);

        /// <summary>
        /// The polling loop in ProcessData runs while this is true and the window is not disposed.
        /// btnClose_Click clears it.
        /// </summary>
        bool bContinue = true;

        /// <summary>
        /// Rows from stp_PGGetAllMappedPeriodicities; ProcessPGRequest matches sProductId and
        /// sVersionNumber against each record and reads nPGPeriodicityId from the matches.
        /// </summary>
        private DataTable ProductPeriodicityList
        {
            get;
            set;
        }

        /// <summary>
        /// Maps a manager IP to the version read from that manager's database; an IP has a key only
        /// when that read succeeded, which ProcessData treats as the manager being known.
        /// </summary>
        private Dictionary<string, string> ManagerVersionList
        {
            get;
            set;
        }

        /// <summary>
        /// Maps a manager IP to its connection flag; a single false value anywhere holds back the
        /// whole batch.
        /// </summary>
        private Dictionary<string, bool> ServiceToManagerConnectionList
        {
            get;
            set;
        }

        /// <summary>
        /// Maps a manager IP to the connection string built from its settings row; used for the
        /// direct limit write for products 7 and 8.
        /// </summary>
        private Dictionary<string, string> ManagerDBConnectionList
        {
            get;
            set;
        }

        /// <summary>
        /// Reset to an empty table at the start of each batch, so if the success-record load fails,
        /// ProcessPGRequest receives no rows and sends nothing.
        /// </summary>
        private DataTable BulkPGLimitSuccessRecordList
        {
            get;
            set;
        }

        public static string strLogEnabled = "N";

        public BulkUploadPGLimits()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Prepares the form state, loads the periodicity mapping and starts polling; if a step
        /// throws, the error is logged and the later steps, including starting the thread, do not
        /// run.
        /// </summary>
        private void BulkUploadPGLimits_Load(object sender, EventArgs e)
        {
            try
            {
                bProcessRequest = true;
                prgBarExport.Value = 0;
                txtMessage.Text = "";

                this.PGQueuePath = PGConfigManager.PG_MSMQ_PATH;

                ProductPeriodicityList = new DataTable();
                ManagerVersionList = new Dictionary<string, string>();
                ServiceToManagerConnectionList = new Dictionary<string, bool>();
                ManagerDBConnectionList = new Dictionary<string, string>();

                Control.CheckForIllegalCrossThreadCalls = false;
                dbWebAdmin = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);

                PublishBulkPGLog("BulkUploadPGLimits.cs", "BulkUploadPGLimits_Load", "Bulk Upload PG Limit form loaded...", EventType.Information, true);
                LoadProductPeriodicitiesList();

                cancelTokensrc = new CancellationTokenSource();
                // Polling runs off the UI thread so the form stays responsive during database and
                // queue work. The thread is never cancelled through cancelTokensrc; it stops
                // through bContinue, Abort, or the window's close box (the window is disposed).
                thUpload = new Thread(new ThreadStart(ProcessData));
                thUpload.Start();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "BulkUploadPGLimits_Load", ex.ToString());
            }
        }

        /// <summary>
        /// Replaces ProductPeriodicityList with the first result table; on an error or an empty
        /// result the previous table stays, which after Load is the empty table created there.
        /// </summary>
        private void LoadProductPeriodicitiesList()
        {
            try
            {
                DataSet dsPeriodicity = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true).ExecuteDataSet("stp_PGGetAllMappedPeriodicities");
                if ((dsPeriodicity != null) & (dsPeriodicity.Tables.Count > 0))
                {
                    ProductPeriodicityList = dsPeriodicity.Tables[0];
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "LoadProductPeriodicitiesList", ex.ToString());
            }
        }

        /// <summary>
        /// For each manager settings row (sManagerIP, sDBIP, sDBName, sDBLoginId, sDBPassword),
        /// builds a connection string, reads the manager version through stp_GetUserManagerVersion,
        /// and then fills the three caches. The ContainsKey guards keep the first row's values for
        /// a repeated IP. A failed read assigns false by index, though, so a later duplicate row
        /// whose read fails turns an earlier true into false.
        /// </summary>
        private void LoadODINManagerVersions(DataTable dtManagerIP)
        {
            try
            {
                if (dtManagerIP != null & dtManagerIP.Rows.Count > 0)
                {
                    foreach (DataRow drManagerIP in dtManagerIP.Rows)
                    {
                        string strManagerIP = Convert.ToString(drManagerIP["sManagerIP"]);
                        string strDBIP = Convert.ToString(drManagerIP["sDBIP"]);
                        string strDBName = Convert.ToString(drManagerIP["sDBName"]);
                        string strDBLoginId = Convert.ToString(drManagerIP["sDBLoginId"]);
                        string strDBPassword = Functions.Decrypting(Convert.ToString(drManagerIP["sDBPassword"]));
                        // A row with sDBIP "dbhost" and sDBName "mgr" gives
                        // "Server=dbhost;DataBase=mgr;Uid=<sDBLoginId>;Pwd=<value from
                        // Functions.Decrypting>".
                        string strODINDBConn = "Server=" + strDBIP + ";" + "DataBase=" + strDBName + ";" + "Uid=" + strDBLoginId + ";Pwd=" + strDBPassword;

                        string strManagerVersion;
                        try
                        {
                            strManagerVersion = Convert.ToString(DatabaseFactory.CreateDatabase(strODINDBConn, true).ExecuteScalar("stp_GetUserManagerVersion"));
                        }
                        catch (Exception ex)
                        {
                            // A manager whose database cannot be read counts as not connected, so
                            // the batch waits for it; the other managers are still read.
                            ErrorLog.WriteLog("BulkUploadPGLimits.cs", "LoadODINManagerVersions", ex.ToString());
                            ServiceToManagerConnectionList[strManagerIP] = false;
                            continue;
                        }
                        // ProcessData clears ManagerVersionList for each batch, so the version
                        // read here is the manager's current one.
                        if (!ManagerVersionList.ContainsKey(strManagerIP))
                        {
                            ManagerVersionList.Add(strManagerIP, strManagerVersion);
                        }

                        if (!ServiceToManagerConnectionList.ContainsKey(strManagerIP))
                        {
                            // The status lookup runs only the first time an IP is seen in the
                            // current batch.
                            bool bManagerConnection = CheckNetNetServiceConnection(strManagerIP);
                            ServiceToManagerConnectionList.Add(strManagerIP, bManagerConnection);
                        }

                        if (!ManagerDBConnectionList.ContainsKey(strManagerIP))
                        {
                            ManagerDBConnectionList.Add(strManagerIP, strODINDBConn);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "LoadODINManagerVersions", ex.ToString());
            }
        }

        /// <summary>
        /// Asks the web-admin database, through stp_GetManagerStatus, for the manager's status and
        /// returns true only when the first row's sStatus is exactly "0". A result with no rows
        /// makes Rows[0] throw, and the catch turns that into false.
        /// </summary>
        private bool CheckNetNetServiceConnection(string strManagerIP)
        {
            bool bNetNetServiceConnection = false;
            try
            {
                DataSet dsStatus = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true).ExecuteDataSet("stp_GetManagerStatus", strManagerIP);
                if (dsStatus != null && dsStatus.Tables.Count > 0 && !string.IsNullOrEmpty(Convert.ToString(dsStatus.Tables[0].Rows[0]["sStatus"])) && Convert.ToString(dsStatus.Tables[0].Rows[0]["sStatus"]) == "0")
                {
                    bNetNetServiceConnection = true;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "CheckNetNetServiceConnection", ex.ToString());
                bNetNetServiceConnection = false;
            }
            return bNetNetServiceConnection;
        }

        /// <summary>
        /// Returns true when the copy FAILS and false when it succeeds, so callers must test for
        /// false. Source columns are matched to table columns by name.
        /// </summary>
        private bool WriteBulkPGLimitData(DataTable dtBulkRecords)
        {
            bool bImportFailed = false;
            SqlBulkCopy sqlBulk = null;
            try
            {
                sqlBulk = new SqlBulkCopy(GenericConfigManager.PG_CONN_STRING);
                sqlBulk.DestinationTableName = "dbo.tbl_PGBulkUploadPGLimits";
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sUserId", "sUserId"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sGroupId", "sGroupId"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("nAmount", "nAmount"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("nProductId", "nProductId"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sManagerIP", "sManagerIP"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sPGTxnRefNo", "sPGTxnRefNo"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sPGBatchId", "sPGBatchId"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sUniqueId", "sUniqueId"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sTranNo", "sTranNo"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("nRecStatus", "nRecStatus"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("nIsErrorRec", "nIsErrorRec"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sErrorMsg", "sErrorMsg"));
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sEnteredBy", "sEnteredBy"));
                // sEnteredBy feeds both sEnteredBy and sModifiedBy, so a new row starts with the
                // same value in each.
                sqlBulk.ColumnMappings.Add(new SqlBulkCopyColumnMapping("sEnteredBy", "sModifiedBy"));
                // A timeout of 0 lets the copy run without a time limit; with a batch size of
                // 5000, 12000 rows go to the server as 5000, 5000 and 2000.
                sqlBulk.BulkCopyTimeout = 0;
                sqlBulk.BatchSize = 5000;
                sqlBulk.WriteToServer(dtBulkRecords);
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "WriteBulkPGLimitData", ex.ToString());
                bImportFailed = true;
            }
            finally
            {
                // Closes the copy's connection after a failed write too.
                if (sqlBulk != null)
                {
                    sqlBulk.Close();
                }
            }
            return bImportFailed;
        }

        /// <summary>
        /// Loads the batch's stored success rows from the payment database; these carry nId, which
        /// ProcessPGRequest reports back as the Txn Id.
        /// </summary>
        private void LoadBulkPGLimitSuccessRecords(string strPGBatchId)
        {
            try
            {
                DataSet dsDepositRecords = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true).ExecuteDataSet("stp_PGGetSuccessRecordsForBulkPGLimits", strPGBatchId);
                if ((dsDepositRecords != null) & (dsDepositRecords.Tables.Count > 0))
                {
                    BulkPGLimitSuccessRecordList = dsDepositRecords.Tables[0];
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "LoadBulkPGLimitSuccessRecords", ex.ToString());
            }
        }

        /// <summary>
        /// Poll loop. Each pass takes one batch (the first row's sPGBatchId), checks every manager
        /// involved, bulk-copies the rows into the payment database, pushes each limit, and then
        /// sleeps. An exception in a pass is logged, and the loop goes on after the sleep.
        /// </summary>
        public void ProcessData()
        {
            try
            {
                while (bContinue && !IsDisposed)
                {
                    try
                    {
                        PublishBulkPGLog("BulkUploadPGLimits.cs", "ProcessData", "Checking for new Bulk Upload PG Limit entries", EventType.Information, true);
                        // Only the first row's sPGBatchId is used, so several pending batches are
                        // handled one per pass, with a sleep between them.
                        DataSet dsDepositWithdraw = dbWebAdmin.ExecuteDataSet("stp_WACheckForBulkPGLimitsEntries");
                        if (dsDepositWithdraw != null && dsDepositWithdraw.Tables.Count > 0 && dsDepositWithdraw.Tables[0].Rows.Count > 0)
                        {
                            BulkPGLimitSuccessRecordList = new DataTable();

                            string strPGBatchId = Convert.ToString(dsDepositWithdraw.Tables[0].Rows[0]["sPGBatchId"]);
                            PublishBulkPGLog("BulkUploadPGLimits.cs", "ProcessData", "Batch Id - " + strPGBatchId + ": Bulk Upload PG Limit process started", EventType.Information, true);

                            // Table 0 holds the limit rows, including sManagerIP and the columns
                            // mapped in WriteBulkPGLimitData; table 1, when present, holds the
                            // manager settings rows read by LoadODINManagerVersions.
                            DataSet dsBulkPGLimitsData = dbWebAdmin.ExecuteDataSet("stp_WAUploadDetailsForBulkPGLimits", strPGBatchId, 1);
                            PublishBulkPGLog("BulkUploadPGLimits.cs", "ProcessData", "Batch Id - " + strPGBatchId + ": Group Id & Manager Id related details updated successfully", EventType.Information, true);

                            if (dsBulkPGLimitsData != null && dsBulkPGLimitsData.Tables.Count > 0)
                            {
                                LoadProductPeriodicitiesList();
                                PublishBulkPGLog("BulkUploadPGLimits.cs", "ProcessData", "Batch Id - " + strPGBatchId + ": Product-Periodicity mapping loaded successfully", EventType.Information, true);

                                // The version, connection and database caches are rebuilt for each
                                // batch so that state is current.
                                ManagerVersionList = new Dictionary<string, string>();
                                ServiceToManagerConnectionList = new Dictionary<string, bool>();
                                ManagerDBConnectionList = new Dictionary<string, string>();

                                DataTable dtBulkPGLimitData = dsBulkPGLimitsData.Tables[0];

                                // Without a second table no versions load, so the loop below marks
                                // the manager of every row as not connected. If table 0 also has
                                // no rows, nothing is marked, and an empty table goes to the bulk
                                // copy.
                                if(dsBulkPGLimitsData.Tables.Count > 1)
                                {
                                    LoadODINManagerVersions(dsBulkPGLimitsData.Tables[1]);
                                    PublishBulkPGLog("BulkUploadPGLimits.cs", "ProcessData", "Batch Id - " + strPGBatchId + ": ODIN Manager versions loaded successfully", EventType.Information, true);
                                }

                                // A row whose manager has no settings row, so nothing was read for
                                // it, counts as a manager not connected.
                                foreach (DataRow drBulkPGLimit in dtBulkPGLimitData.Rows)
                                {
                                    string strManagerIP = Convert.ToString(drBulkPGLimit["sManagerIP"]);
                                    if (!ManagerVersionList.ContainsKey(strManagerIP))
                                    {
                                        ServiceToManagerConnectionList[strManagerIP] = false;
                                    }
                                }
                            
                                // A held-back batch writes nothing to the payment database, but
                                // the completion message at the end of this block is still logged.
                                if (ServiceToManagerConnectionList.ContainsValue(false))
                                {
                                    PublishBulkPGLog("BulkUploadPGLimits.cs", "BulkUploadPGLimits_Load", "Batch Id - " + strPGBatchId + ": NetNetService connection not available", EventType.Error, true);
                                }
                                else
                                {
                                    PublishBulkPGLog("BulkUploadPGLimits.cs", "ProcessData", "Batch Id - " + strPGBatchId + ": NetNetService connection available", EventType.Information, true);

                                    // A false result means the copy succeeded.
                                    bool bImportFailed = WriteBulkPGLimitData(dtBulkPGLimitData);
                                    if (bImportFailed == false)
                                    {
                                        PublishBulkPGLog("BulkUploadPGLimits.cs", "ProcessData", "Batch Id - " + strPGBatchId + ": Bulk Data imported successfully to PG database", EventType.Information, true);
                                        LoadBulkPGLimitSuccessRecords(strPGBatchId);
                                        ProcessPGRequest(BulkPGLimitSuccessRecordList, strPGBatchId);
                                    }
                                }
                                PublishBulkPGLog("BulkUploadPGLimits.cs", "ProcessData", "Batch Id - " + strPGBatchId + ": Bulk Upload PG Limit process completed", EventType.Information, true);
                            }
                        }
                        else
                        {
                            PublishBulkPGLog("BulkUploadPGLimits.cs", "ProcessData", "No records found for Bulk Upload PG Limit", EventType.Information, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed pass (e.g. a database error) is logged; the next pass runs
                        // after the sleep.
                        ErrorLog.WriteLog("BulkUploadPGLimits.cs", "ProcessData", ex.ToString());
                    }
                    // The configured interval is converted to an int and passed to Thread.Sleep as
                    // milliseconds; if the conversion throws, the outer catch ends the loop and
                    // the thread exits.
                    Thread.Sleep(Convert.ToInt32(PGConfigManager.PG_BULKPGLIMITUPLOAD_SLEEP_INTERVAL));
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "ProcessData", ex.ToString());
            }
        }


        /// <summary>
        /// Handles each success record in one of two ways. Products other than 7 and 8 become one
        /// deposit per mapped periodicity and are sent through PGDeposit; products 7 and 8 get
        /// their limit written straight into the payment and manager databases. Each record adds
        /// one Txn element with Stat 2 after the deposit send, 0 after a successful direct write,
        /// or 1 with a reason. Any exception stops the rest of the batch, including statuses not
        /// yet flushed.
        /// </summary>
        private void ProcessPGRequest(DataTable dtBulkRecords, string strPGBatchId)
        {
            try
            {
                if (dtBulkRecords != null && dtBulkRecords.Rows.Count > 0)
                {
                    //Create PG Message XML
                    StringBuilder sbPGMessageRequest = new StringBuilder();
                    
                    // intCount is the 1-based position in the table and triggers the final flush;
                    // intBreakCount counts from 1 to 40 within the current group.
                    int intCount = 1;
                    int intBreakCount = 1;
                    int intCurrRecordCount = dtBulkRecords.Rows.Count;

                    foreach (DataRow drChild in dtBulkRecords.Rows)
                    {
                        //Unique Id no.
                        int intUniqueId = Convert.ToInt32(drChild["nId"]);

                        //Dealer Id
                        string strDealerId = Convert.ToString(drChild["sUserId"]);

                        //Group Id
                        string strGroupId = Convert.ToString(drChild["sGroupId"]);
                            
                        //Product Id
                        string strProductId = Convert.ToString(drChild["nProductId"]);
                        
                        //Manager IP for the product
                        string strManagerIP = Convert.ToString(drChild["sManagerIP"]);

                        // ProcessData copies a batch only when every row's manager is in the
                        // version cache. A missing IP would throw, and the catch at the end would
                        // stop the rest of the batch, including status writes not yet flushed.
                        string strManagerVersion = ManagerVersionList[strManagerIP];

                        //Cash Collateral
                        string strCashCollateral = Convert.ToString(drChild["nAmount"]);

                        //Transaction No.
                        string strTransactionNo = Convert.ToString(drChild["sPGTxnRefNo"]);

                        // The comparison is on the string form of nProductId, so a numeric 8
                        // becomes "8" and takes the direct-write branch.
                        if (strProductId != "8" && strProductId != "7")
                        {
                            if (this.PGQueuePath != string.Empty)
                            {
                                // Keeps the mapping rows whose product id and version both match
                                // this record; each kept row becomes one deposit below.
                                DataTable dtFilter = ProductPeriodicityList.AsEnumerable().Where(x => x.Field<string>("sProductId") == strProductId && x.Field<string>("sVersionNumber") == strManagerVersion).AsDataView().ToTable();

                                if (dtFilter != null && dtFilter.Rows.Count > 0)
                                {
                                    //Send Data to MSMQ.
                                    PGDeposit objPGDeposit = new PGDeposit(this.PGQueuePath, Int16.Parse(PGConfigManager.PG_MSG_CODE));
                                    tagDepositStruct DepositStruct;

                                    //Limit update per mapped periodicity
                                    foreach (DataRow drProduct in dtFilter.Rows)
                                    {
                                        DepositStruct = new tagDepositStruct();

                                        DepositStruct.DealerId = strDealerId;
                                        DepositStruct.Periodicity = long.Parse(Convert.ToString(drProduct["nPGPeriodicityId"]));
                                        // The amount is scaled by 100 and the cast truncates
                                        // toward zero: "1234.567" gives 123456.7, which becomes
                                        // 123456.
                                        DepositStruct.CashCollateral = (long)(decimal.Parse(strCashCollateral) * 100);
                                        DepositStruct.GroupId = strGroupId;
                                        DepositStruct.ManagerId = strManagerIP;
                                        DepositStruct.TransactionId = strTransactionNo;
                                        DepositStruct.ManagerVersion = strManagerVersion;
                                        DepositStruct.RequestStatusFlag = "";
                                        objPGDeposit.Add(DepositStruct);

                                        //Insert Fund Periodicity Mapping
                                        dbPaymentGateway.ExecuteNonQuery("stp_PGInsertFundPeriodicityMapping", strProductId, DepositStruct.Periodicity, DepositStruct.DealerId, DepositStruct.GroupId, DepositStruct.CashCollateral, strTransactionNo, "Y", DepositStruct.DealerId, strManagerVersion);
                                    }

                                    //Insert into Fund Detail Table
                                    if ((int)dbPaymentGateway.ExecuteScalar("stp_PGInsertFundDetail", strDealerId, strGroupId, strTransactionNo, Convert.ToDouble(strCashCollateral), strProductId) == 1)
                                    {
                                        objPGDeposit.SendDataToOMS();
                                        sbPGMessageRequest.Append(GetPGLimitRequestXMLString(intUniqueId, strTransactionNo, 2, 0, ""));
                                    }
                                    else
                                    {
                                        sbPGMessageRequest.Append(GetPGLimitRequestXMLString(intUniqueId, strTransactionNo, 1, 0, "Transaction No already exist in the system"));
                                    }
                                }
                                else
                                {
                                    sbPGMessageRequest.Append(GetPGLimitRequestXMLString(intUniqueId, strTransactionNo, 1, 0, "Periodicities not mapped"));
                                }
                            }
                            else
                            {
                                sbPGMessageRequest.Append(GetPGLimitRequestXMLString(intUniqueId, strTransactionNo, 1, 0, "PG Queue Path cannot be Empty"));
                            }
                        }
                        else
                        {
                            //Insert into Fund Detail Table
                            if ((int)dbPaymentGateway.ExecuteScalar("stp_PGInsertFundDetail", strDealerId, strGroupId, strTransactionNo, Convert.ToDouble(strCashCollateral), strProductId) == 1)
                            {
                                //Limit update for Non Trading Product 
                                string strODINDBConn = ManagerDBConnectionList[strManagerIP];
                                // The connection string is present whenever the version lookup
                                // above succeeded, because both are added in the same step of
                                // LoadODINManagerVersions.
                                bool bLimitUpdate = UpdateNonTradingProductLimit(strDealerId, strGroupId, Convert.ToDouble(strCashCollateral), strTransactionNo, Convert.ToInt32(strProductId), strManagerIP, strODINDBConn);
                                if (!bLimitUpdate)
                                {
                                    sbPGMessageRequest.Append(GetPGLimitRequestXMLString(intUniqueId, strTransactionNo, 1, 0, "Error occurred, kindly contact administrator"));
                                }
                                else
                                {
                                    sbPGMessageRequest.Append(GetPGLimitRequestXMLString(intUniqueId, strTransactionNo, 0, 0, ""));
                                }
                            }
                            else
                            {
                                sbPGMessageRequest.Append(GetPGLimitRequestXMLString(intUniqueId, strTransactionNo, 1, 0, "Transaction No already exist in the system"));
                            }
                        }

                        // Flushes after every 40th record and after the last one. With 85 records,
                        // flushes happen after records 40, 80 and 85; with 80, the 40-branch
                        // handles record 80, and the final check in the else is not reached, so
                        // nothing is sent twice.
                        if (intBreakCount == 40)
                        {
                            intBreakCount = 1;
                            UpdateBulkPGLimitRecordStatus(sbPGMessageRequest);
                            // Empties the builder so the next group starts fresh; the final flush
                            // needs no clearing because the loop ends there.
                            sbPGMessageRequest.Length = 0;
                        }
                        else
                        {
                            intBreakCount++;
                            if (intCount == intCurrRecordCount)
                            {
                                UpdateBulkPGLimitRecordStatus(sbPGMessageRequest);
                            }
                        }
                        intCount++;
                    }
                    PublishBulkPGLog("BulkUploadPGLimits.cs", "ProcessPGRequest", "Batch Id - " + strPGBatchId + ": Bulk PG Limit Data sent to ODIN Manager", EventType.Information, true);
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "ProcessPGRequest", ex.ToString());
            }
        }

          /// <summary>
          /// Builds one self-closing Txn element, escaping the reference and the description with
          /// SecurityElement.Escape. Id 17, reference "A&amp;B", Stat 1 and Desc "x" give &lt;Txn
          /// Id="17" PGNo="A&amp;amp;B" Stat="1" Err="0" Desc="x" /&gt;. Every call in this file
          /// passes 0 for Err.
          /// </summary>
          private string GetPGLimitRequestXMLString(int intUniqueId, string strPGTxnRefNo, int intRecordStatus, int intIsErrorRecord, string strErrorDesc)
        {
            string strXMLString = string.Empty;
            try
            {
                strXMLString = "<Txn Id=\"" + intUniqueId + "\" PGNo=\"" + System.Security.SecurityElement.Escape(strPGTxnRefNo) + "\" Stat=\"" + intRecordStatus + "\" Err=\"" + intIsErrorRecord + "\" Desc=\"" + System.Security.SecurityElement.Escape(strErrorDesc) + "\" />";
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "GetPGLimitRequestXMLString", ex.ToString());
            }
            return strXMLString;
        }

        //Non Trading Limit update
        private static bool UpdateNonTradingProductLimit(string UserId, string GroupId, double Amount, string TransactionNo, int ProductId, string strManagerIP, string strODINDBConn)
        {
            bool bStatus = false;

            try
            {
                Amount = Amount * 100;

                //Update in PG DB
                Database dbPaymentGateway = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
                dbPaymentGateway.ExecuteDataSet("stp_PGInsertFundAllocationRequest", ProductId, UserId, Amount, TransactionNo, "PG", UserId, GroupId);

                //Update in Manager DB
                if (!string.IsNullOrEmpty(strManagerIP))
                {
                    ErrorLog.WriteLog("PGWebservice", "UpdatePGLimits", "Limit update for Non Trading Product - " + ProductId + " in ODIN database");
                    Database dbODIN = DatabaseFactory.CreateDatabase(strODINDBConn, true);
                    dbODIN.ExecuteDataSet("stp_PGInsertFundAllocationRequest", ProductId, UserId, Amount, TransactionNo, "PG", UserId, GroupId);
                }
                bStatus = true;
            }
            catch(Exception ex)
            {
                bStatus = false;
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "UpdateNonTradingProductLimit", ex.ToString());
            }
            return bStatus;
        }


        /// <summary>
        /// Wraps the collected fragments in a PG root, e.g. "&lt;PG&gt;&lt;Txn .../&gt;&lt;Txn
        /// .../&gt;&lt;/PG&gt;", and passes the result to stp_PGUpdateRecordsForBulkPGLimits. A
        /// failure is only logged, and the caller still clears the builder, so those statuses are
        /// not sent again.
        /// </summary>
        private void UpdateBulkPGLimitRecordStatus(StringBuilder sbStatus)
        {
            try
            {
                Database dbPaymentGateway = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
                dbPaymentGateway.ExecuteDataSet("stp_PGUpdateRecordsForBulkPGLimits", "<PG>" + sbStatus.ToString() + "</PG>");
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "UpdateBulkPGLimitRecordStatus", ex.ToString());
            }
        }

        /// <summary>
        /// Answering No leaves the window and the polling thread running; answering Yes stops
        /// polling in the order shown and closes the form.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to exit", "Bulk Upload PG Limits", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                cancelTokensrc.Cancel();
                bContinue = false;
                thUpload.Abort();
                Close();
            }
        }

        /// <summary>
        /// Unpacks a LogMessageEventArgs into the arguments of PublishBulkPGLog.
        /// </summary>
        private void PublishBulkPGMessageLog(LogMessageEventArgs argLogMsg)
        {
            PublishBulkPGLog(argLogMsg.ClassName, argLogMsg.FunctionName, argLogMsg.Message, argLogMsg.EvtType, argLogMsg.DisplayInGrid);
        }

        /// <summary>
        /// Can be called from the polling thread: a task marshals the update onto the list view's
        /// UI thread through Invoke. Only entries with bDisplayInGrid are shown, as "dd/MM/yyyy
        /// HH:mm:ss : message". Information is shown in blue, Error in red and Warning in brown;
        /// other types keep the default colour.
        /// </summary>
        private void PublishBulkPGLog(string strClassName, string strFunctionName, string strMessage, EventType evtType, bool bDisplayInGrid = false, bool bIsTextBold = false)
        {
            try
            {
                if (bProcessRequest)
                {
                    Task.Factory.StartNew(() =>
                    {
                        this.lstMessage.Invoke((Action)(() =>
                        {
                            if (bDisplayInGrid)
                            {
                                ListViewItem lstItem = new ListViewItem();
                                lstItem.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " : " + strMessage;
                                if (bIsTextBold)
                                {
                                    lstItem.Font = new Font(lstItem.Font, FontStyle.Bold); //bold
                                }
                                else
                                {
                                    lstItem.Font = new Font(lstItem.Font, FontStyle.Regular); //normal
                                }

                                if (evtType == EventType.Information)
                                {
                                    lstItem.ForeColor = System.Drawing.Color.Blue;
                                }
                                else if (evtType == EventType.Error)
                                {
                                    lstItem.ForeColor = System.Drawing.Color.Red;
                                }
                                else if (evtType == EventType.Warning)
                                {
                                    lstItem.ForeColor = System.Drawing.Color.Brown;
                                }
                                // Inserting at index 0 keeps the newest entry at the top of the
                                // list.
                                lstMessage.Items.Insert(0, lstItem);
                            }
                        }));
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BulkUploadPGLimits.cs", "PublishBulkPGLog", ex.ToString());
            }
        }
    }
}
