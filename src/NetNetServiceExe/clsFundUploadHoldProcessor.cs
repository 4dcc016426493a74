/*
 * Reads hold-batch messages from a message queue and, for each batch, sends hold requests for its
 * users to a bank, then tracks the bank's answers. FundUploadHoldProcess opens the queue and sets
 * the static fields. SendData then blocks on Receive and hands each pipe-separated message to
 * ProcessFundUploadHoldRequest on a thread-pool task. That method builds a fresh instance whose
 * dictionaries and tables hold the batch's manager status, connection strings and periodicity
 * lists, inserts and sends one request per detail row, and starts FundHoldScheduler on a
 * background thread of the same instance. The scheduler polls for responses, books accepted ones
 * as fund allocations, and reverses or reports the rest, with failures going through
 * BulkUploadError and UpdateErrorCount into the batch's error table and status.
 */
using FT.AdminBL;
using FT.GenericBL;
using FT.PaymentGateway.PG;
using Microsoft.Practices.EnterpriseLibrary.Data;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Messaging;

namespace NetNetServiceExe
{
    /// <summary>
    /// State is split in two. Static fields serve the single queue reader. Each batch gets its own
    /// instance, whose dictionaries and tables are filled in ProcessFundUploadHoldRequest and then
    /// read by that instance's FundHoldScheduler thread.
    /// </summary>
    public class clsFundUploadHoldProcessor
    {
        /// <summary>
        /// Loop condition for SendData. It is set true only in FundUploadHoldProcess, just before
        /// the loop is entered.
        /// </summary>
        static bool bContinue = false;
        static SqlConnection connDP = new SqlConnection();
        /// <summary>
        /// Queue path and idle sleep in milliseconds, both read from PGConfigManager when
        /// processing starts.
        /// </summary>
        static string strFundUploadQueuePath;
        static int intThreadSleepInterval;
        /// <summary>
        /// The last received message's six fields, overwritten by each new message.
        /// ProcessFundUploadHoldRequest has parameters with the same names, which shadow these
        /// fields, so inside it the names mean the values passed for that batch.
        /// </summary>
        static string HoldBatchId;
        static string EnteredBy;
        static string sDatetime;
        static string strUploadType;
        static string strddlBank;
        static string strProductType;
        /// <summary>
        /// Opened once in FundUploadHoldProcess and read only by SendData's loop; inputMessage is
        /// replaced on every Receive.
        /// </summary>
        static System.Messaging.MessageQueue inputQueue;
        static System.Messaging.Message inputMessage;
        /// <summary>
        /// Per-instance scheduler thread and its loop flag. ProcessFundUploadHoldRequest makes a
        /// new instance for every batch, so the thread is null when it is checked there. Each batch
        /// that reaches the send loop therefore starts its own scheduler.
        /// </summary>
        System.Threading.Thread thFundHoldSchedule = null;
        bool bFundHoldScheduleContinue = false;
        /// <summary>
        /// Entry point: reads configuration, opens the queue and then calls SendData. SendData
        /// contains no await, so it runs to completion on this thread, and this method does not
        /// return while the receive loop is running. A failure in the setup steps is logged, and
        /// SendData is never reached.
        /// </summary>
        public static void FundUploadHoldProcess()
        {
            try
            {
                strFundUploadQueuePath = PGConfigManager.FUND_UPLOAD_HOLD_QUEUEPATH;
                // Convert.ToInt32 throws on a missing or non-numeric setting; the catch below then
                // logs it and the queue is never opened.
                intThreadSleepInterval = Convert.ToInt32(PGConfigManager.PG_THREAD_SLEEP_INTERVAL);
                inputQueue = new System.Messaging.MessageQueue(strFundUploadQueuePath);
                inputQueue.MessageReadPropertyFilter.Body = true;
                inputQueue.MessageReadPropertyFilter.Label = true;
                // The formatter is set, but SendData reads the raw BodyStream bytes itself and
                // decodes them as ASCII, so the formatter is not used to deserialize the body.
                inputQueue.Formatter = new System.Messaging.BinaryMessageFormatter();
                // Must be true before SendData starts, or its while loop exits at once.
                bContinue = true;

                SendData();
            }
            catch (Exception ex)
            {
                FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "FundUploadHoldProcess", ex.ToString());
            }
        }
        /// <summary>
        /// Receives messages one at a time and starts a task per batch, so batches can run in
        /// parallel while this loop keeps receiving. The inner catch logs a bad message and goes on
        /// to the next one; only an exception outside it ends the loop, through the outer catch.
        /// </summary>
        private static async void SendData()
        {
            try
            {
                while (bContinue)
                {
                    try
                    {
                        // Receive with no timeout blocks until a message is available and removes
                        // it from the queue, so a message that later fails to parse is not read
                        // again.
                        inputMessage = inputQueue.Receive();
                        if (inputMessage != null)
                        {
                            // The buffer is sized from the stream length, so it holds the whole
                            // body once the position is reset.
                            byte[] inputBuffer = new byte[inputMessage.BodyStream.Length];
                            inputMessage.BodyStream.Position = 0; // Mono's queue provider hands the body over with the stream at its end
                            inputMessage.BodyStream.Read(inputBuffer, 0, inputBuffer.Length);
                            // ASCII decoding turns any byte above 127 into a question mark, so the
                            // fields are expected to be plain ASCII.
                            string strMess = System.Text.Encoding.ASCII.GetString(inputBuffer);

                            // Fields are positional: batch id, entered by, date-time, upload type,
                            // bank id, product type. For "B7|admin|t|2|BK|5" the upload type is
                            // "2" and the product type is "5". Fewer than six parts throws
                            // IndexOutOfRangeException at the first missing index, which the inner
                            // catch logs; extra parts are ignored.
                            string[] arrMsg = strMess.Split('|');
                            HoldBatchId = arrMsg[0];
                            EnteredBy = arrMsg[1];
                            sDatetime = arrMsg[2];
                            strUploadType = arrMsg[3];
                            strddlBank = arrMsg[4];
                            strProductType = arrMsg[5];
                            // The call returns at once and nothing awaits the task. Exceptions
                            // inside the batch are caught and logged in
                            // ProcessFundUploadHoldRequest, not here. The task takes this
                            // message's own fields (arrMsg is new for every message), so the next
                            // message cannot change them before the task starts.
                            Task.Run(() => ProcessFundUploadHoldRequest(arrMsg[0], arrMsg[1], arrMsg[2], arrMsg[3], arrMsg[4], arrMsg[5]));
                        }
                        else
                        {
                            // Idle wait, taken only when no message object was returned.
                            Thread.Sleep(intThreadSleepInterval);
                        }
                    }
                    catch (Exception exTicket)
                    {
                        // Logs a failure for one message, after which the loop continues with the
                        // next Receive.
                        FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "SendData", exTicket.ToString());
                    }

                }
            }
            catch (Exception ex)
            {
                FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "SendData", ex.ToString());
            }
        }
        //Queue Data Processing Functions
        private static void ProcessFundUploadHoldRequest(string HoldBatchId, string EnteredBy, string sDatetime, string strUploadType, string strddlBank, string strProductType)
        {
            // A new instance per batch keeps this batch's manager maps and tables apart from other
            // batches running on other tasks. The scheduler thread started below uses the same
            // instance.
            clsFundUploadHoldProcessor objFA = new clsFundUploadHoldProcessor();
            try
            {
                // Both error tables use these six string columns, the same names BulkUploadError
                // maps to the destination table. dtErrosResult receives at most the single
                // batch-level error row further down.
                objFA.dtErrosResult.Columns.Add("nRecordNo", typeof(string));
                objFA.dtErrosResult.Columns.Add("sUserId", typeof(string));
                objFA.dtErrosResult.Columns.Add("nAmount", typeof(string));
                objFA.dtErrosResult.Columns.Add("sErrorMsg", typeof(string));
                objFA.dtErrosResult.Columns.Add("dLastUpdateTime", typeof(string));
                objFA.dtErrosResult.Columns.Add("sBatchId", typeof(string));
                // Clone copies columns only, so dtUserErrors starts empty and collects one row per
                // failed user.
                DataTable dtUserErrors = objFA.dtErrosResult.Clone();
                DataRow drError;
                string strPGConnString = GenericConfigManager.PG_CONN_STRING;
                string strWebConnString = GenericConfigManager.WEBADMIN_CONN_STRING;
                // Detail rows come from the web-admin database, queried with the batch id and bank
                // id; bank requests and settings further down use the PG connection string.
                Database database = DatabaseFactory.CreateDatabase(strWebConnString, true);
                DbCommand cmdHoldUpload = database.GetStoredProcCommand("stp_WAAXISHoldUpload", HoldBatchId, strddlBank);
                // A CommandTimeout of 0 lets the procedure run with no time limit.
                cmdHoldUpload.CommandTimeout = 0;
                DataSet ds = database.ExecuteDataSet(cmdHoldUpload);
                // If the procedure returns no table, dtDetails stays the empty table created with
                // the instance. Its row count is then 0, and the batch is marked COMPLETED with no
                // errors.
                if (ds != null && ds.Tables.Count > 0)
                {
                    objFA.dtDetails = ds.Tables[0];
                }
                // These extra columns are filled for each detail row in the send loop. If the
                // procedure already returns a column with one of these names, Add throws and the
                // batch ends in the outer catch.
                objFA.dtDetails.Columns.Add("sBatchId", typeof(string));
                objFA.dtDetails.Columns.Add("strBankId", typeof(string));
                // Typed double, so the transaction reference stored into it must parse as a
                // number.
                objFA.dtDetails.Columns.Add("strPGTxnRefNo", typeof(double));
                objFA.dtDetails.Columns.Add("strDefaultProductId", typeof(string));
                objFA.dtDetails.Columns.Add("strManagerId", typeof(string));
                objFA.dtDetails.Columns.Add("strManagerVersion", typeof(string));
                string userId = string.Empty;
                string requestTransactionId = string.Empty;
                string strAccountNumber = string.Empty;
                double txnAmount = 0.00;
                // Fixed payment id passed to the bank request insert for every user.
                string paymentId = "WebAdmin";
                string strBankId = string.Empty;
                string strManagerId = string.Empty;
                string strManagerVersion = string.Empty;
                // Set by any batch-wide check that fails. The reason then becomes one error row
                // for the whole batch instead of per-user rows.
                bool isODINsettingsnotsetProperly = false;
                string strODINsettingsnotsetProperlyReason = string.Empty;
                if (objFA.dtDetails.Rows.Count > 0)
                {
                    // Only element 0 is used. "true" lets the batch continue; anything else,
                    // including the method's own error default, stops it with the not-running
                    // reason.
                    string[] bobTCPConnectionCheckResult = objFA.CheckBOBTCPConnection(strPGConnString, "AXISHOLD");
                    if (bobTCPConnectionCheckResult.Length > 0 && bobTCPConnectionCheckResult[0] == "true")
                    {
                        // Manager list from the web-admin database; each IP in it is then matched
                        // against the active settings rows below.
                        DataSet dsOdinManagers = database.ExecuteDataSet("stp_GetOdinManagerSettings");
                        DataTable dtOdinManagers = new DataTable();
                        if (dsOdinManagers != null && dsOdinManagers.Tables.Count > 0)
                        {
                            dtOdinManagers = dsOdinManagers.Tables[0];
                        }
                        var distinctResult = dtOdinManagers.AsEnumerable().GroupBy(x => x.Field<string>("sManagerIP")).Select(g => g.First());
                        if (distinctResult != null)
                        {
                            DataTable dtManager = dtOdinManagers;
                            // Fresh maps replace the field initializers. dcMgrList holds ON or OFF
                            // per manager IP, dcOdinMgrConn a connection string per IP, and
                            // dcPeriodicityList the comma list filled in the send loop. The
                            // scheduler thread looks up the last two by the manager id stored on
                            // each request.
                            objFA.dcMgrList = new Dictionary<string, string>();
                            objFA.dcOdinMgrConn = new Dictionary<string, string>();
                            objFA.dcPeriodicityList = new Dictionary<string, string>();
                            if (dtManager != null && dtManager.Rows.Count > 0)
                            {
                                // Active settings supply the status, database address, name, login
                                // and password for each manager IP; a manager without a row here
                                // is treated as OFF.
                                DataSet dsMgrStatus = database.ExecuteDataSet("stp_WAGetActiveOMSettings");
                                DataTable dtMgrStatus = new DataTable();
                                if (dsMgrStatus != null && dsMgrStatus.Tables.Count > 0)
                                {
                                    dtMgrStatus = dsMgrStatus.Tables[0];
                                }
                                // Overwritten for every manager that has a settings row, so after
                                // the loop they describe the last matched one, and every user in
                                // the batch is sent to that manager. With managers A and B matched
                                // and C unmatched, B is selected; with none matched, both stay
                                // empty.
                                string strSelectedMgrIP = string.Empty;
                                string strOmsVersion = string.Empty;
                                foreach (DataRow dr in dtManager.Rows)
                                {
                                    string strMgrIP = Convert.ToString(dr["sManagerIP"]);
                                    // FirstOrDefault returns null when no active row has this IP,
                                    // which sends the row to the OFF branch.
                                    DataRow dr1 = dtMgrStatus.AsEnumerable().Where(x => x.Field<string>("sManagerIP") == strMgrIP).FirstOrDefault();
                                    if (dr1 != null)
                                    {
                                        string strMgrStatus = Convert.ToString(dr1["sStatus"]);

                                        // Only a trimmed status of "0" counts as ON: " 0 " gives
                                        // ON, while "1", empty or null give OFF.
                                        if (!string.IsNullOrEmpty(strMgrStatus) && strMgrStatus.Trim() == "0")
                                        {
                                            strMgrStatus = "ON";
                                        }
                                        else
                                        {
                                            strMgrStatus = "OFF";
                                        }
                                        // When the manager list repeats an IP, ContainsKey keeps
                                        // the first status and connection string and skips later
                                        // ones instead of throwing on a duplicate key.
                                        if (!objFA.dcMgrList.ContainsKey(strMgrIP))
                                        {
                                            objFA.dcMgrList.Add(strMgrIP, strMgrStatus);
                                        }
                                        // The stored password is passed through
                                        // CommonMethods.Decrypting before being put into the
                                        // manager database's connection string.
                                        string strPassword = CommonMethods.Decrypting(Convert.ToString(dr1["sDBPassword"]));
                                        string odinConnectionString = "Server=" + Convert.ToString(dr1["sDBIP"]) + ";DataBase=" + Convert.ToString(dr1["sDBName"]) +
                                            ";Uid=" + Convert.ToString(dr1["sDBLoginId"]) + ";Pwd=" + strPassword;
                                        if (!objFA.dcOdinMgrConn.ContainsKey(strMgrIP))
                                        {
                                            objFA.dcOdinMgrConn.Add(strMgrIP, odinConnectionString);
                                        }
                                        //Get the ODIN Version for the Odin Manager Db
                                        Database odinMgrDatabase = DatabaseFactory.CreateDatabase(odinConnectionString, true);
                                        // Queries each matched manager's own database. An
                                        // exception here is not caught in the loop and ends the
                                        // whole batch in the outer catch, with no error rows
                                        // written.
                                        object objManagerVersion = odinMgrDatabase.ExecuteScalar("stp_GetUserManagerVersion");
                                        // Fallback version used when the scalar is null, which
                                        // happens when the procedure returns no rows. A database
                                        // NULL comes back as DBNull and converts to an empty
                                        // version string instead.
                                        strOmsVersion = "10.0.0.5";
                                        if (objManagerVersion != null)
                                        {
                                            strOmsVersion = Convert.ToString(objManagerVersion).Trim();
                                        }
                                        strSelectedMgrIP = Convert.ToString(dr["sManagerIP"]);
                                    }
                                    else
                                    {
                                        // Managers with no active settings row are recorded as OFF
                                        // and get no connection string, so they are never
                                        // selected.
                                        if (!objFA.dcMgrList.ContainsKey(strMgrIP))
                                        {
                                            objFA.dcMgrList.Add(strMgrIP, "OFF");
                                        }
                                    }
                                }
                                // The product type from the message is the default product; empty
                                // or "0" fails the whole batch.
                                string strDefaultProduct = string.Empty;
                                strDefaultProduct = strProductType;
                                if (!string.IsNullOrEmpty(strDefaultProduct) && strDefaultProduct != "0")
                                {
                                    string strLocationId = string.Empty;
                                    if (ConfigManager.XPLAZA_ACTIVE_STATUS.ToUpper().Equals("ON"))
                                    { strLocationId = string.Empty;
                                    }
                                    Database pgDb = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
                                    // The procedure must return two tables: the bank-product
                                    // mapping first and the periodicity mapping second.
                                    DataSet dsBankProdMapping = pgDb.ExecuteDataSet("stp_PGGetFundTransferRelatedSettings", "AXISHOLD", strDefaultProduct, strLocationId,"");
                                    if (dsBankProdMapping != null && dsBankProdMapping.Tables.Count > 0)
                                    {
                                        DataTable dtBankProdMapping = dsBankProdMapping.Tables[0];
                                        // Tables[1] is read whenever any table is present. With
                                        // only one table, indexing throws and the batch ends in
                                        // the outer catch.
                                        DataTable dtPeriodicityMapping = dsBankProdMapping.Tables[1];
                                        if (dtBankProdMapping != null && dtBankProdMapping.Rows.Count > 0)
                                        {
                                            //Merchant ID
                                            string strMerchantID = Convert.ToString(dtBankProdMapping.Rows[0]["sMerchantId"]);
                                            // An empty periodicity table fails the whole batch
                                            // before any request is inserted or the scheduler is
                                            // started.
                                            if (dtPeriodicityMapping != null && dtPeriodicityMapping.Rows.Count > 0)
                                            {
                                                bool bIsFailed = false;
                                                string strFailureReason = string.Empty;
                                                // 1-based record number for error rows. It is
                                                // incremented for every detail row, so after the
                                                // loop count - 1 equals the number of rows: three
                                                // detail rows leave count at 4, and the scheduler is
                                                // told 3 requests.
                                                int count = 1;
                                                foreach (DataRow drDetail in objFA.dtDetails.Rows)
                                                {
                                                    bIsFailed = false;
                                                    strFailureReason = string.Empty;
                                                    // A new reference for each user; GetTransactionRefNo
                                                    // returns an empty string if its query fails.
                                                    string userTxnId = GetTransactionRefNo();
                                                    userId = Convert.ToString(drDetail["sUserId"]);
                                                    string groupId = Convert.ToString(drDetail["sGroupId"]);
                                                    txnAmount = Convert.ToDouble(drDetail["nAmount"]);
                                                    drDetail["sBatchId"] = HoldBatchId;
                                                    strBankId = strddlBank;
                                                    drDetail["strBankId"] = strddlBank;
                                                    requestTransactionId = userTxnId;
                                                    drDetail["strPGTxnRefNo"] = requestTransactionId;
                                                    strAccountNumber = Convert.ToString(drDetail["sAccountNo"]);
                                                    drDetail["strDefaultProductId"] = strDefaultProduct;
                                                    strManagerId = strSelectedMgrIP;
                                                    drDetail["strManagerId"] = strSelectedMgrIP;
                                                    strManagerVersion = strOmsVersion;
                                                    drDetail["strManagerVersion"] = strManagerVersion;
                                                    // Quoting the slashes makes them literal, so the
                                                    // day/month/year separators do not follow the
                                                    // current culture.
                                                    string txnDateTime = DateTime.Now.ToString("dd'/'MM'/'yyyy HH:mm:ss");
                                                    // Users are only sent to the bank while the selected
                                                    // manager is ON. Otherwise, or when no manager matched
                                                    // the active settings (empty id), they are logged as
                                                    // failures and the loop goes on.
                                                    if (objFA.dcMgrList.ContainsKey(strManagerId) && objFA.dcMgrList[strManagerId] == "ON")
                                                    {
                                                        //Get all the periodisties based on the ODIN version
                                                        List<DataRow> lstPeriodicityRows = dtPeriodicityMapping.AsEnumerable()
                                                            .Where(x => x.Field<string>("sVersionNumber") == strManagerVersion)
                                                            .ToList<DataRow>();
                                                        if (lstPeriodicityRows != null)
                                                        {
                                                            // Builds the periodicity XML and a comma list side
                                                            // by side. With ids 3 and 5 the XML is
                                                            // <Periodicity><PId Id='3' /><PId Id='5'
                                                            // /></Periodicity> and the list is "3,5,". With no
                                                            // matching rows the XML is an empty element and the
                                                            // list stays empty.
                                                            string strPeriodicity = "<Periodicity>";
                                                            string strMgrPeriodicityList = string.Empty;
                                                            for (int j = 0; j < lstPeriodicityRows.Count; j++)
                                                            {
                                                                strPeriodicity = strPeriodicity + "<PId Id='"
                                                                    + Convert.ToString(lstPeriodicityRows[j]["nPGPeriodicityId"]) + "' />";
                                                                strMgrPeriodicityList = strMgrPeriodicityList + Convert.ToString(lstPeriodicityRows[j]["nPGPeriodicityId"]) + ",";
                                                            }
                                                            strPeriodicity = strPeriodicity + "</Periodicity>";
                                                            if (!string.IsNullOrEmpty(strMgrPeriodicityList))
                                                            {
                                                                // Removes the trailing comma, so "3,5," becomes
                                                                // "3,5"; the scheduler later splits this value back
                                                                // into ids.
                                                                strMgrPeriodicityList = strMgrPeriodicityList.Remove(strMgrPeriodicityList.LastIndexOf(','));
                                                                // Keyed by the selected manager, so the first user's
                                                                // list is kept. Every user in the batch shares the
                                                                // same manager and version, so later lists would be
                                                                // equal.
                                                                if (!objFA.dcPeriodicityList.ContainsKey(strSelectedMgrIP))
                                                                {
                                                                    objFA.dcPeriodicityList.Add(strSelectedMgrIP, strMgrPeriodicityList);
                                                                }
                                                            }

                                                            // txnRequestAmount keeps the amount asked for, while
                                                            // txnAmount may be lowered to the available balance;
                                                            // both go to the request insert.
                                                            double txnRequestAmount = txnAmount;
                                                            double balance = 0.00;
                                                            bool bIsAuthorized = true;
                                                            //Get Wallet Bank Account Balance
                                                            //If Upload type is Fund Allocation Request check the availability of the balance
                                                            if (strUploadType == "2")
                                                            {
                                                                // The balance is fetched only for upload type "2";
                                                                // for any other type the full amount is sent without
                                                                // a check.
                                                                GenericResponse res = objFA.GetBalanceForSelectedProduct(userId,
                                                                groupId, strDefaultProduct, strddlBank, strAccountNumber);
                                                                // There are three cases. A received balance of 0 or
                                                                // less fails the user. A positive balance below the
                                                                // amount caps it, so 500 requested against 300
                                                                // available sends 300 and records 500 as requested.
                                                                // Anything else sends the full amount. When no
                                                                // balance response arrived, ResponseStatus is false
                                                                // and the full amount goes through the last branch;
                                                                // a null ResponseObject converts to 0.
                                                                balance = Convert.ToDouble(res.ResponseObject);
                                                                if (res.ResponseStatus && balance <= 0)
                                                                {
                                                                    bIsAuthorized = false;
                                                                    bIsFailed = true;
                                                                    strFailureReason = "Insufficient balance amount";
                                                                }
                                                                else if (res.ResponseStatus && balance > 0 && txnAmount > balance)
                                                                {
                                                                    txnRequestAmount = txnAmount;
                                                                    txnAmount = balance;
                                                                }
                                                                else
                                                                {
                                                                    txnRequestAmount = txnAmount;
                                                                }
                                                            }
                                                            // Only authorized users get a bank request row; a
                                                            // user failed on balance skips both the insert and
                                                            // the send.
                                                            if (bIsAuthorized)
                                                            {
                                                                // Inserts the request on the PG database and returns
                                                                // its reference, which is passed to the bank send
                                                                // below. Amounts here are in whole currency units;
                                                                // the send multiplies them by 100.
                                                                string returnBankValue = Convert.ToString(pgDb.ExecuteScalar("stp_PGInsertBankRequest",
                                                                    "EPI", "P", 0, strMerchantID,
                                                                    userId, strAccountNumber, "", "", "HOLD",
                                                                    txnAmount, 0, "INR", "N",
                                                                    "N", strBankId, txnDateTime, paymentId,
                                                                    strManagerId, strDefaultProduct, groupId,
                                                                    "", "", "31/12/2099", "", "", null,
                                                                    true, strManagerVersion, "", true, strPeriodicity, "", "AXISHOLDSERVICE", txnRequestAmount));

                                                                //Send Data to the bank for fund tranfer entry
                                                                #region "Bank Processing"
                                                                if (strBankId == "AXISHOLD")
                                                                {
                                                                    try
                                                                    {
                                                                        // Message code 2 with txnAmount * 100, so 250.75 is
                                                                        // sent as 25075.
                                                                        int intMessageCode = 2;
                                                                        new AXISPGRequest().SendDataToAXISAndUpdatedinDBreturn(strBankId, returnBankValue, userId,
                                                                        groupId, intMessageCode, strAccountNumber, txnAmount * 100, 0, false, "P", userId, HoldBatchId, strProductType);
                                                                        // Pauses after each send for the configured
                                                                        // interval, or 1000 ms when that setting is zero or
                                                                        // less, so requests to the bank are spaced out per
                                                                        // user.
                                                                        if (PGConfigManager.PG_AXIS_REQUEST_THREAD_INTERVAL > 0)
                                                                        {
                                                                            Thread.Sleep(PGConfigManager.PG_AXIS_REQUEST_THREAD_INTERVAL);
                                                                        }
                                                                        else
                                                                        {
                                                                            Thread.Sleep(1000);
                                                                        }
                                                                    }
                                                                    catch (Exception exBank)
                                                                    {
                                                                        // The request row was already inserted before the
                                                                        // send failed; the user is still reported as failed.
                                                                        bIsFailed = true;
                                                                        strFailureReason = "Error while sending request to Bank";
                                                                        FT.GenericBL.ErrorLog.WriteLog("BankFundHoldUpload.cs", "HoldRequest", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, exBank);
                                                                    }
                                                                }
                                                                else
                                                                {
                                                                    // Any other bank id still inserts the request row,
                                                                    // but sends nothing and reports the user as failed.
                                                                    bIsFailed = true;
                                                                    strFailureReason = "Fund Hold Request not supported for banks other than AXISHOLD";
                                                                }
                                                                #endregion
                                                            }
                                                        }
                                                        else
                                                        {
                                                            bIsFailed = true;
                                                            strFailureReason = "Periodicity Mapping is blank or null, hence cannot send the Fund Hold Request to the bank";
                                                        }

                                                    }
                                                    else
                                                    {
                                                        bIsFailed = true;
                                                        strFailureReason = "Request not sent to Bank as the Odin Manager Status is OFF i.e Inactive";
                                                    }

                                                    // nRecordNo is the user's position in the detail
                                                    // table, and nAmount is the possibly capped amount,
                                                    // not the requested one.
                                                    if (bIsFailed)
                                                    {
                                                        drError = dtUserErrors.NewRow();
                                                        drError["nRecordNo"] = count;
                                                        drError["sUserId"] = userId;
                                                        drError["nAmount"] = txnAmount.ToString();
                                                        drError["sErrorMsg"] = strFailureReason;
                                                        drError["sBatchId"] = HoldBatchId;
                                                        drError["dLastUpdateTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                                        dtUserErrors.Rows.Add(drError);
                                                    }
                                                    count++;
                                                }
                                                // Per-user failures are uploaded now and reported
                                                // with status PENDING, while the scheduler has yet
                                                // to collect bank responses.
                                                if (dtUserErrors.Rows.Count > 0)
                                                {
                                                    BulkUploadError(dtUserErrors);
                                                    UpdateErrorCount(HoldBatchId, dtUserErrors.Rows.Count, "WebAdmin", "PENDING");
                                                }
                                                // objFA was created for this batch, so this check
                                                // passes and a scheduler is started even when every
                                                // user failed.
                                                if (objFA.thFundHoldSchedule == null || objFA.thFundHoldSchedule.IsAlive == false)
                                                {
                                                    objFA.bFundHoldScheduleContinue = true;

                                                    Thread.Sleep(1000);
                                                    // The lambda captures objFA, the batch id, the bank
                                                    // id, the detail row count and count - 1. The last
                                                    // is the request count the scheduler uses to tell
                                                    // when every row has been answered.
                                                    objFA.thFundHoldSchedule = new System.Threading.Thread(() => objFA.FundHoldScheduler(HoldBatchId, strddlBank, objFA.dtDetails.Rows.Count, count-1));
                                                    // As a background thread, it does not keep the
                                                    // process alive on shutdown.
                                                    objFA.thFundHoldSchedule.IsBackground = true;
                                                    objFA.thFundHoldSchedule.Start();
                                                }
                                            }
                                            else
                                            {
                                                isODINsettingsnotsetProperly = true;
                                                strODINsettingsnotsetProperlyReason = "Periodicity Mapping is blank or null, hence cannot send the Fund Hold Request to the bank for all users";
                                            }

                                        }
                                        else
                                        {
                                            isODINsettingsnotsetProperly = true;
                                            strODINsettingsnotsetProperlyReason = "Bank Product Mapping is blank or null, hence cannot send the Fund Hold Request to the bank for all users";
                                        }
                                    }
                                    else
                                    {
                                        isODINsettingsnotsetProperly = true;
                                        strODINsettingsnotsetProperlyReason = "Fund Transfer related settings is blank or null, hence cannot send the Fund Hold Request to the bank for all users";
                                    }
                                }
                                else
                                {
                                    isODINsettingsnotsetProperly = true;
                                    strODINsettingsnotsetProperlyReason = "Default Product Id for Fund Hold is blank or not set, hence cannot send the Fund Hold Request to the bank for all users";
                                }
                            }
                            else
                            {
                                isODINsettingsnotsetProperly = true;
                                strODINsettingsnotsetProperlyReason = "Error occurred while fetching Manager IP for all users";
                            }
                        }
                        else
                        {
                            isODINsettingsnotsetProperly = true;
                            strODINsettingsnotsetProperlyReason = "Manager IP is not found for all users";
                        }
                    }
                    else
                    {
                        isODINsettingsnotsetProperly = true;
                        strODINsettingsnotsetProperlyReason = "AXISService is not running for all users, Please contact administrator";
                    }
                }
                else
                {
                    // A batch with no detail rows is closed at once with a failed count of 0.
                    UpdateErrorCount(HoldBatchId, 0, "WebAdmin", "COMPLETED");
                }

                // One error row, with record number 1 and a blank user and amount, carries the
                // batch-wide reason.
                if (isODINsettingsnotsetProperly)
                {
                    objFA.drErrorDetail = objFA.dtErrosResult.NewRow();
                    objFA.drErrorDetail["nRecordNo"] = 1;
                    objFA.drErrorDetail["sUserId"] = "";
                    objFA.drErrorDetail["nAmount"] = "";
                    objFA.drErrorDetail["sErrorMsg"] = strODINsettingsnotsetProperlyReason;
                    objFA.drErrorDetail["sBatchId"] = HoldBatchId;
                    objFA.drErrorDetail["dLastUpdateTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    objFA.dtErrosResult.Rows.Add(objFA.drErrorDetail);
                }
                // dtErrosResult holds only the batch-level row, so this runs only after a
                // batch-wide failure. It closes the batch as COMPLETED with the failed count set
                // to every detail row: 40 rows with no default product give one error row and a
                // count of 40.
                if (objFA.dtErrosResult.Rows.Count > 0)
                {
                    BulkUploadError(objFA.dtErrosResult);
                    UpdateErrorCount(HoldBatchId, objFA.dtDetails.Rows.Count, "WebAdmin", "COMPLETED");
                }

            }
            catch (Exception ex)
            {
                FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "ProcessFundUploadHoldRequest", ex.ToString());
            }
        }
        /// <summary>
        /// Runs on the batch's own background thread after all requests are sent. Each second it
        /// asks the PG database for answered requests of the batch, records each bank response, and
        /// then either books the allocation or reverses it, uploading failures per round. It stops
        /// when the answered rows seen reach requestCount, or after intRetryCount empty polls in a
        /// row. It then lists requests still without a response as errors and closes the batch in
        /// the finally block.
        /// </summary>
        private void FundHoldScheduler(string HoldBatchId,
            string strddlBank, int TotalCount, int requestCount)
        {
            // dtError serves both as the schema cloned for each round's errors and as the table
            // for requests still unanswered after the loop.
            DataTable dtError = new DataTable();
            dtError.Columns.Add("nRecordNo", typeof(string));
            dtError.Columns.Add("sUserId", typeof(string));
            dtError.Columns.Add("nAmount", typeof(string));
            dtError.Columns.Add("sErrorMsg", typeof(string));
            dtError.Columns.Add("dLastUpdateTime", typeof(string));
            dtError.Columns.Add("sBatchId", typeof(string));
            try
            {
                DataSet dsHoldDetails = new DataSet();
                Database pgDb = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
                // Counts every answered row across all rounds, starting at 1, so nSerialNumber - 1
                // is the number processed so far. With requestCount 3, a first round of 2 rows
                // leaves it at 3 and the loop goes on; a second round of 1 row makes it 4 and the
                // loop stops. A row returned again by a later poll is processed and counted again.
                int nSerialNumber = 1;
                DataRow dr;

                // Used twice: as the number of empty polls in a row that ends the loop, and as the
                // poll limit when waiting for the manager's answer below.
                int intRetryCount = ConfigManager.PG_FUNDTRANSFER_LOOPS;
                // counter counts polls since the last round that found rows and resets to 1 on a
                // hit. With intRetryCount 5, the fifth empty poll in a row ends the loop, after
                // four one-second sleeps. With intRetryCount 0 or less the equality is never met,
                // and only the request count can end the loop.
                int counter = 1;
                bool bRecordFound = false;
                while (bFundHoldScheduleContinue)
                {
                    // Polled with 1 here; the rows from the call with 0 after the loop are
                    // reported as not yet answered.
                    dsHoldDetails = pgDb.ExecuteDataSet("stp_PGCheckIfTodaysAXISHOLDRequestProcessed", HoldBatchId, strddlBank, 1);
                    if (dsHoldDetails != null & dsHoldDetails.Tables.Count > 0 & dsHoldDetails.Tables[0].Rows.Count > 0)
                    {
                        bRecordFound = true;
                        counter = 1;
                        DataTable dtHoldResponses = dsHoldDetails.Tables[0];
                        bool bIsFailed = false;
                        string strFailureReason =  string.Empty;
                        // A fresh error table each round, so only this round's failures are
                        // uploaded.
                        DataTable dtErrorResult = dtError.Clone();
                        int nFailedCount = 0;
                        int nSuccCount = 0;
                        foreach (DataRow drSubDetail in dtHoldResponses.Rows)
                        {
                            bIsFailed = false;
                            strFailureReason = string.Empty;
                            bool bIsResponseRecd = false;
                            // Rows whose bResponseRecd is false are skipped but still advance
                            // nSerialNumber, so they count toward requestCount.
                            bIsResponseRecd = Convert.ToBoolean(drSubDetail["bResponseRecd"]);
                            string userId = Convert.ToString(drSubDetail["sUserId"]);
                            string groupId = Convert.ToString(drSubDetail["sGroupId"]);
                            string userTxnId = Convert.ToString(drSubDetail["sTxnRefNo"]);
                            string strProductId = Convert.ToString(drSubDetail["sProductId"]);
                            double dAAmount = Convert.ToDouble(drSubDetail["nAmount"]);
                            string strAccountNumber = Convert.ToString(drSubDetail["sFromAccNo"]);
                            string strManagerId = Convert.ToString(drSubDetail["sManagerId"]);
                            string strManagerVersion = Convert.ToString(drSubDetail["sManagerVersion"]);
                            // The manager id on the row must be a key built by
                            // ProcessFundUploadHoldRequest for this batch. A missing key throws,
                            // leaving the loop through the catch and then the finally.
                            string odinConnString = dcOdinMgrConn[strManagerId];
                            bool isODINUser = Convert.ToBoolean(drSubDetail["bODINUser"]);
                            if (bIsResponseRecd)
                            {
                                int nAuthCode = 0;
                                string strAuthMessage = string.Empty;
                                // Only response code "000" is success, giving nAuthCode 0 with the
                                // code itself as the message. Any other code gives nAuthCode 1
                                // with the bank's description.
                                if (Convert.ToString(drSubDetail["sResponseCode"]) == "000")
                                {
                                    nAuthCode = 0;
                                    strAuthMessage = Convert.ToString(drSubDetail["sResponseCode"]);
                                }
                                else
                                {
                                    nAuthCode = 1;
                                    strAuthMessage = Convert.ToString(drSubDetail["sResponseDesc"]);
                                }
                                // The bank response is recorded for every answered row, success or
                                // failure, before any allocation step.
                                pgDb.ExecuteNonQuery("stp_InsertBankResponse", "EPI", userTxnId, nAuthCode, userId,
                                    "", "INR", dAAmount, 0, 'N', 'N',
                                    DateTime.Now.ToString("dd'/'MM'/'yyyy HH:mm:ss"),
                                    userTxnId, strAuthMessage, "AXISHOLD", strAccountNumber, groupId, "");
                                // dAmount is in hundredths for the allocation procedures, so
                                // 250.75 becomes 25075; dAAmount keeps the whole-unit value for
                                // logs and error rows.
                                double dAmount = dAAmount * 100;
                                // The product id must parse as an int, or Convert.ToInt32 throws
                                // and the loop ends through the catch.
                                int nProductId = Convert.ToInt32(strProductId);
                                string strTxnResponse = string.Empty;
                                if (nAuthCode == 0)
                                {
                                    strTxnResponse = "Success response from bank -> ";
                                }
                                else
                                {
                                    strTxnResponse = "Failure response from bank -> ";
                                }
                                strTxnResponse = strTxnResponse + "UserId - " + userId + " :: Group Id - " + groupId + " :: " +
                                    "PGTransactionRefNo - " + userTxnId + " :: Amount = " + dAAmount.ToString() + " :: " +
                                    "AccountNo - " + strAccountNumber + " :: BankResponse - " + strAuthMessage;
                                FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "FundHoldScheduler - BankResponse", strTxnResponse);
                                if (nAuthCode == 0)
                                {
                                    // Product ids "8" and "7" are booked directly, with no deposit
                                    // message. The request flag is set, and the allocation is
                                    // inserted on the PG database and, for users marked bODINUser,
                                    // on the manager database too.
                                    if (strProductId == "8" || strProductId == "7")
                                    {
                                        //Update the sAuhStatus
                                        pgDb.ExecuteNonQuery("stp_PGUpdateBankRequestFlag",
                                            userTxnId, 'Y');
                                        //Insert the request details in [dbo].[tbl_PGFundAllocationRequest]
                                        pgDb.ExecuteNonQuery("stp_PGInsertFundAllocationRequest", nProductId,
                                            userId, dAmount, userTxnId, "PG",
                                            "AXISHOLDSERVICE", groupId);
                                        // Uses the connection string stored for this row's manager
                                        // when the batch was prepared.
                                        if (isODINUser)
                                        {
                                            Database dbAe = DatabaseFactory.CreateDatabase(odinConnString, true);
                                            dbAe.ExecuteNonQuery("stp_PGInsertFundAllocationRequest", nProductId, userId, dAmount, userTxnId,
                                                     "PG", "AXISHOLDSERVICE", groupId);
                                        }
                                        nSuccCount++;
                                    }
                                    else
                                    {
                                        // The stored comma list for the manager, such as "3,5",
                                        // gives one deposit per periodicity id.
                                        string[] PeriodicityArr = dcPeriodicityList[strManagerId].Split(',');
                                        // ret starts at 1, so when PG_LIMITS_FLAG is not "ON" no
                                        // deposit is sent and the allocation is still booked as a
                                        // success.
                                        int ret = 1;
                                            // Collects the deposits for one user and sends them
                                            // together through SendDataToOMS; the message code
                                            // setting must parse as Int16.
                                            PGHoldDeposit objDepositInfo = new PGHoldDeposit(PGConfigManager.PG_MSMQ_PATH, Int16.Parse(PGConfigManager.PG_MSG_CODE));

                                            if (PGConfigManager.PG_LIMITS_FLAG == "ON")
                                        {
                                            for (int i = 0; i < PeriodicityArr.Count(); ++i)
                                            {
                                                tagDepositStructHold depositInfo;
                                                depositInfo = new tagDepositStructHold();
                                                depositInfo.DealerId = userId;
                                                depositInfo.Periodicity = Int64.Parse(PeriodicityArr[i]);
                                                // Collateral in hundredths; the cast to long drops
                                                // any fraction left after multiplying by 100.
                                                depositInfo.CashCollateral = (long)(dAAmount * 100);
                                                depositInfo.GroupId = groupId;
                                                depositInfo.ManagerId = strManagerId;
                                                depositInfo.TransactionId = userTxnId;
                                                depositInfo.RequestStatusFlag = "Y";
                                                //Code added for cashcollateral when ODIN Version is 11.5
                                                depositInfo.ManagerVersion = strManagerVersion;
                                                // For manager versions listed in
                                                // MANAGER_VERSION_10XPLUS_SSO_LIST with the response
                                                // check ON, the status flag is left empty. The same
                                                // condition below makes the code wait for the
                                                // manager's answer.
                                                if (GenericConfigManager.MANAGER_VERSION_10XPLUS_SSO_LIST.ContainsKey(strManagerVersion) &&
                                                    PGConfigManager.PG_LIMITUPDATE_RESPONSECHECK_FROM_ODIN == "ON")
                                                {
                                                    depositInfo.RequestStatusFlag = "";
                                                }
                                                // Deposits are only queued here. A mapping row is
                                                // inserted for each periodicity on the PG database,
                                                // and on the manager database for bODINUser rows,
                                                // before anything is sent.
                                                objDepositInfo.Add(depositInfo);
                                                //Insert the Periodicity in the table
                                                pgDb.ExecuteNonQuery("stp_PGInsertFundPeriodicityMapping", nProductId,
                                                        depositInfo.Periodicity, depositInfo.DealerId, depositInfo.GroupId,
                                                        depositInfo.CashCollateral, userTxnId, 'Y', "AXISHOLDSERVICE",
                                                        strManagerVersion);

                                                //If Agent is available then update the database of the same
                                                if (isODINUser)
                                                {
                                                    Database dbAe = DatabaseFactory.CreateDatabase(odinConnString, true);
                                                    dbAe.ExecuteNonQuery("stp_PGInsertFundPeriodicityMapping", nProductId, depositInfo.Periodicity,
                                                            depositInfo.DealerId, depositInfo.GroupId, depositInfo.CashCollateral, userTxnId, 'Y',
                                                            "AXISHOLDSERVICE", strManagerVersion);
                                                }
                                            }

                                            // Sends every queued deposit for this user in one
                                            // call.
                                            objDepositInfo.SendDataToOMS();

                                            //Check if the data has been updated in the OMS DB for ODIN version 15.2 when the setting is ON
                                            if (GenericConfigManager.MANAGER_VERSION_10XPLUS_SSO_LIST.ContainsKey(strManagerVersion) &&
                                                    PGConfigManager.PG_LIMITUPDATE_RESPONSECHECK_FROM_ODIN == "ON")
                                            {

                                                // Waiting starts with ret at 0, so a user is booked
                                                // only if a poll reports status "1". Status "-1"
                                                // keeps polling after a sleep; any other status ends
                                                // the wait. Polls returning "-1", "-1", "1" set ret
                                                // to 1 on the third poll. If every poll returns
                                                // "-1", or intRetryCount is 0 or less, ret stays 0
                                                // and the allocation is reversed. If the first poll
                                                // returns no tables, strStatus is still empty, which
                                                // ends the wait with ret 0.
                                                ret = 0;
                                                string strStatus = "";
                                                for (int intLoop = 1; intLoop <= intRetryCount; intLoop++)
                                                {
                                                    DataSet ds = pgDb.ExecuteDataSet("stp_PGCheckFundPeriodicityMapping", userId, groupId, userTxnId);
                                                    if (ds.Tables.Count > 0)
                                                    {
                                                        //nStatus
                                                        strStatus = Convert.ToString(ds.Tables[0].Rows[0]["nStatus"]);
                                                        if (strStatus == "1")
                                                        {
                                                            ret = 1;
                                                        }
                                                        else
                                                        {
                                                            ret = 0;
                                                        }
                                                        //sErrorDesc
                                                        string strErrorDesc = Convert.ToString(ds.Tables[0].Rows[0]["sErrorDesc"]);
                                                    }
                                                        //Break the loop because response recived
                                                        if (strStatus != "-1")
                                                    {
                                                        break;
                                                    }
                                                    else
                                                    {
                                                        Thread.Sleep(ConfigManager.PG_FUNDTRANSFER_RESPONSE_SLEEP_INTERVAL);
                                                    }
                                                }
                                            }
                                            }
                                            // A confirmed or unchecked deposit is booked as an
                                            // allocation. Otherwise the request flag is set to "N"
                                            // and the allocation is deleted on the PG database
                                            // and, for bODINUser rows, on the manager database.
                                            if (ret == 1)
                                        {
                                            //Insert the allocation in the table with Accepted Flag as I
                                            pgDb.ExecuteNonQuery("stp_PGInsertFundAllocationRequest", nProductId,
                                            userId, dAmount, userTxnId, "PG",
                                            "AXISHOLDSERVICE", groupId);
                                            nSuccCount++;
                                        }
                                        else
                                        {
                                            pgDb.ExecuteNonQuery("stp_PGUpdateBankRequestFlagForFailure",
                                                    userTxnId, "N");
                                                //Revert the amount already deducted against PG Failure
                                                pgDb.ExecuteNonQuery("stp_PGDeleteFundAllocationForPGFailure", userId, groupId, 1, userTxnId, dAmount);
                                            if (isODINUser)
                                            {
                                                Database dbAe = DatabaseFactory.CreateDatabase(odinConnString, true);
                                                dbAe.ExecuteNonQuery("stp_PGDeleteFundAllocationForPGFailure", userId, groupId, 1, userTxnId, dAmount);
                                            }
                                            nFailedCount++;
                                            bIsFailed = true;
                                            strFailureReason = "Failed Response received from ODIN";
                                        }
                                    }
                                }
                                else
                                {
                                    //Update the sAuhStatus
                                    pgDb.ExecuteNonQuery("stp_PGUpdateBankRequestFlag",
                                            userTxnId, 'Y');
                                    // A bank failure sets the same "Y" request flag as the
                                    // direct-booking path but books nothing; the user is reported
                                    // as failed.
                                    nFailedCount++;
                                    bIsFailed = true;
                                    strFailureReason = "Failed Response received from bank";
                                }
                            }

                            // nRecordNo here is the running serial across rounds, not the position
                            // in the original upload.
                            if (bIsFailed)
                            {
                                dr = dtErrorResult.NewRow();
                                dr["nRecordNo"] = nSerialNumber;
                                dr["sUserId"] = userId;
                                dr["nAmount"] = dAAmount.ToString();
                                dr["sErrorMsg"] = strFailureReason;
                                dr["sBatchId"] = HoldBatchId;
                                dr["dLastUpdateTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                dtErrorResult.Rows.Add(dr);
                            }
                            nSerialNumber++;
                        }
                        // Each round's failures are uploaded at once and reported as PENDING.
                        if (dtErrorResult.Rows.Count > 0)
                        {
                            BulkUploadError(dtErrorResult);
                            UpdateErrorCount(HoldBatchId, dtErrorResult.Rows.Count, "WebAdmin", "PENDING");
                        }
                    }
                    else
                    {
                        bRecordFound = false;
                    }
                    // Ends polling once the processed row count reaches the number of detail rows
                    // sent; this test also runs after empty polls.
                    if (requestCount == nSerialNumber - 1)
                    {
                        bFundHoldScheduleContinue = false;
                        break;
                    }
                    // Ends polling after intRetryCount empty polls in a row, even if fewer rows
                    // than requested were answered.
                    if (!bRecordFound && counter == intRetryCount)
                    {
                        bFundHoldScheduleContinue = false;
                        break;
                    }
                    counter++;
                    // One second between polls; together with counter, this sets how long the
                    // thread waits for responses.
                    Thread.Sleep(1000);
                }
                dsHoldDetails = new DataSet();
                // Each request still without a response is reported with its reference number,
                // numbered from 1 in dtError.
                dsHoldDetails = pgDb.ExecuteDataSet("stp_PGCheckIfTodaysAXISHOLDRequestProcessed", HoldBatchId, strddlBank, 0);
                if (dsHoldDetails != null & dsHoldDetails.Tables.Count > 0 & dsHoldDetails.Tables[0].Rows.Count > 0)
                {
                    DataTable dtNotResponded = dsHoldDetails.Tables[0];
                    int nSerialNumber1 = 1;
                    foreach (DataRow dr1 in dtNotResponded.Rows)
                    {
                        string exceptionMsg1 = "Bank Response not yet received from AXISHOLD for PG Transaction Ref No - " + Convert.ToString(dr1["sTxnRefNo"]);
                        dr = dtError.NewRow();
                        dr["nRecordNo"] = nSerialNumber1;
                        dr["sUserId"] = Convert.ToString(dr1["sUserId"]);
                        dr["nAmount"] = Convert.ToString(dr1["nAmount"]);
                        dr["sErrorMsg"] = exceptionMsg1;
                        dr["sBatchId"] = HoldBatchId;
                        dr["dLastUpdateTime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        dtError.Rows.Add(dr);
                        nSerialNumber1++;
                    }
                }
                // Unanswered requests are uploaded and reported as PENDING before the finally
                // block closes the batch.
                if (dtError.Rows.Count > 0)
                {
                    BulkUploadError(dtError);
                    UpdateErrorCount(HoldBatchId, dtError.Rows.Count, "WebAdmin", "PENDING");
                }
                Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "FundHoldScheduler", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
            finally
            {
                // Runs on every exit, including after an exception, and marks the batch COMPLETED
                // with a failed count of 0 after any PENDING updates above.
                UpdateErrorCount(HoldBatchId, 0, "WebAdmin", "COMPLETED");
                // Called on the scheduler's own thread as its last step, after the status update.
                thFundHoldSchedule.Abort();
            }
        }
        /// <summary>
        /// Asks the bank for the account balance and waits for the answer to appear in the PG
        /// database. Only bank id "AXISHOLD" sends a request; any other id returns status false and
        /// a balance of 0. ResponseStatus is true only when a polled row reports a received
        /// response. ResponseObject carries the available balance, or 0 when none arrived, unless
        /// an exception skips setting it.
        /// </summary>
        public GenericResponse GetBalanceForSelectedProduct(string strCustomerId,
            string strGroupId, string strDefaultProductId, string strddlBank, string strAccountNo)
        {
            GenericResponse ResponseObj = new GenericResponse();
            string UserId, groupId, bankId,accountNo;
            string strValueAsPerFormat = "0.00";
            double dblBalance = 0;
            UserId = strCustomerId;
            groupId = strGroupId;
            bankId = strddlBank;
            accountNo = strAccountNo;
            try
            {
                double dblBlockedAmt = 0;
                double dblLedgerBal = 0;
                double dblAvailBal = 0;

                ResponseObj.ResponseStatus = false;

                if (bankId == "AXISHOLD")
                {
                        // "BI" plus month, two-digit year, hour, minute and second, so two
                        // enquiries started in the same second get the same id.
                        string strTransactionID = "BI" + DateTime.Now.ToString("MMyyHHmmss");
                        AXISPGRequest objAXIS = new AXISPGRequest();
                        objAXIS.SendDataToAXISAndUpdatedinDB(bankId, strTransactionID, UserId, groupId, 1, accountNo,0,0, false, "", UserId,"");
                            // Polls up to PG_BOB_REQUEST_DBPOLL_COUNT times, with a sleep after
                            // each poll that does not break out. The loop stops early when the
                            // connection status column is false, leaving ResponseStatus false, or
                            // when a response is found. With a count of 0 or less no poll runs and
                            // the balance stays 0.
                            int intRetryCount = PGConfigManager.PG_BOB_REQUEST_DBPOLL_COUNT;
                            DataSet ds = new DataSet();
                            for (int intLoop = 1; intLoop <= intRetryCount; intLoop++)
                            {
                                ds = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true).ExecuteDataSet("stp_PGCheckIfBOBRequestProcessed", bankId, strTransactionID, UserId, groupId, 1, true);
                                if (ds != null && ds.Tables.Count > 0)
                                {
                                    //Check whether the TCP connection is ON, if it is not ON then exit the method specifying the reason
                                    if (!Convert.ToBoolean(ds.Tables[0].Rows[0]["bBOBTCPStatus"]))
                                    {
                                        break;
                                    }
                                    // ResponseStatus follows the latest poll, so it ends true only
                                    // when the loop breaks on a received response.
                                    bool isRecordFound = Convert.ToBoolean(ds.Tables[0].Rows[0]["bResponseRecd"]);
                                    ResponseObj.ResponseStatus = isRecordFound;

                                    //Break the loop because response recived
                                    if (isRecordFound)
                                    {
                                        // Stored values are in hundredths: an nAvailBalance of
                                        // 125050 gives 1250.5. Only the available balance is
                                        // returned.
                                        dblLedgerBal = Convert.ToDouble(ds.Tables[0].Rows[0]["nLedgerBalance"]) / 100;
                                        dblAvailBal = Convert.ToDouble(ds.Tables[0].Rows[0]["nAvailBalance"]) / 100;
                                        dblBlockedAmt = Convert.ToDouble(ds.Tables[0].Rows[0]["nBlockedAmt"]) / 100;
                                        break;
                                    }

                                }
                                Thread.Sleep(PGConfigManager.PG_BOB_REQUEST_SLEEP_INTERVAL);
                            }
                }
                dblLedgerBal.ToString(strValueAsPerFormat);
                dblBlockedAmt.ToString(strValueAsPerFormat);
                // Formatting with "0.00" and parsing back rounds the balance to two decimals. Both
                // steps use the current culture, so the round trip is consistent.
                dblBalance = Convert.ToDouble(dblAvailBal.ToString(strValueAsPerFormat));
                ResponseObj.ResponseObject = dblBalance;
            }
            catch (Exception ex)
            {
                FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "BulkUploadError", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
            return ResponseObj;
        }
        /// <summary>
        /// Appends error rows to tbl_AxisHoldUploadError on the web-admin database, mapping the six
        /// columns by name, so the source table must contain all of them. A write failure is logged
        /// and not rethrown, and callers go on to update the batch status either way.
        /// </summary>
        public static void BulkUploadError(DataTable dtErrosResult)
        {
            try
            {
                if (dtErrosResult != null && dtErrosResult.Rows.Count > 0)
                {
                    SqlBulkCopy objbulk = new SqlBulkCopy(GenericConfigManager.WEBADMIN_CONN_STRING);
                    objbulk.DestinationTableName = "tbl_AxisHoldUploadError";
                    objbulk.ColumnMappings.Add("nRecordNo", "nRecordNo");
                    objbulk.ColumnMappings.Add("sUserId", "sUserId");
                    objbulk.ColumnMappings.Add("nAmount", "nAmount");
                    objbulk.ColumnMappings.Add("sBatchId", "sBatchId");
                    objbulk.ColumnMappings.Add("sErrorMsg", "sErrorMsg");
                    objbulk.ColumnMappings.Add("dLastUpdateTime", "dLastUpdateTime");
                    // A BulkCopyTimeout of 0 means no time limit; rows are sent in batches of
                    // 5000.
                    objbulk.BulkCopyTimeout = 0;
                    objbulk.BatchSize = 5000;
                    try
                    {
                        objbulk.WriteToServer(dtErrosResult);
                    }
                    catch (Exception ex)
                    {
                        FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "BulkUploadError", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                    }
                    // Close also runs after a logged write failure, since the inner catch does not
                    // rethrow.
                    objbulk.Close();
                }
            }
            catch (Exception ex)
            {
                FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "BulkUploadError", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
        }
        /// <summary>
        /// Writes the batch's failed count and status to the web-admin database through
        /// stp_WAUpdateAXISHoldUpload. Negative counts are sent as 0, so -3 becomes 0. Errors are
        /// logged and swallowed, and callers continue.
        /// </summary>
        public static void UpdateErrorCount(string BatchId, int failedCount, string EnterBy, string status)
        {
            try
            {
                failedCount = failedCount > 0 ? failedCount : 0;
                Database webDb = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                // Formatting to whole seconds and parsing back gives the current time with
                // fractions of a second removed.
                DateTime processedDate = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                DateTime LastUpdatedTime = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                DataSet ds = webDb.ExecuteDataSet("stp_WAUpdateAXISHoldUpload", BatchId, 0, failedCount, processedDate, LastUpdatedTime, EnterBy, status);
            }
            catch (Exception ex)
            {
                FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "UpdateErrorCount", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
        }
        /// <summary>
        /// Gets a new transaction reference from stp_GetUniqueID on the PG database. On failure it
        /// logs and returns an empty string, which callers store without a check.
        /// </summary>
        public static string GetTransactionRefNo()
        {
            string TransactionRefNo = string.Empty;
            try
            {
                TransactionRefNo = Convert.ToString(DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true).ExecuteScalar(
                    "stp_GetUniqueID", 12));
            }
            catch (Exception ex)
            {
                FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "GetTransactionRefNo", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
            return TransactionRefNo;
        }

        /// <summary>
        /// Replaced with new dictionaries for each batch in ProcessFundUploadHoldRequest, then read
        /// by FundHoldScheduler on another thread.
        /// </summary>
        private Dictionary<string, string> dcMgrList = new Dictionary<string, string>();
        private Dictionary<string, string> dcOdinMgrConn = new Dictionary<string, string>();
        private Dictionary<string, string> dcPeriodicityList = new Dictionary<string, string>();
        /// <summary>
        /// Starts empty and is replaced by the detail table from the upload procedure when one is
        /// returned; its row count decides whether the batch has work.
        /// </summary>
        private DataTable dtDetails = new DataTable("HoldDetails");
        /// <summary>
        /// Holds at most the single batch-wide error row.
        /// </summary>
        private DataTable dtErrosResult = new DataTable("Table");

        /// <summary>
        /// Returns three strings: a "true" or "false" status, a message and a mode. They default to
        /// "false", a retry message and "1", and are overwritten from the first row of
        /// stp_PGBOBCheckTCPConnection for the given bank id. If the procedure returns a table with
        /// no rows, Rows[0] throws and the catch keeps the status at "false".
        /// </summary>
        public string[] CheckBOBTCPConnection(string strPGConnString, string strBankID)
        {
            string[] strArr = new string[3];
            try
            {
                strArr[0] = "false";
                strArr[1] = "Error occurred, kindly try after some time";
                strArr[2] = "1";
                Database database = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
                DataSet dsBOBStatus = database.ExecuteDataSet("stp_PGBOBCheckTCPConnection", strBankID);
                if (dsBOBStatus != null && dsBOBStatus.Tables.Count > 0)
                {
                    // Element 0 becomes "true" only when bStatus is true; the message and mode are
                    // copied whatever the status.
                    if (Convert.ToBoolean(dsBOBStatus.Tables[0].Rows[0]["bStatus"]))
                    {
                        strArr[0] = "true";
                    }
                    strArr[1] = Convert.ToString(dsBOBStatus.Tables[0].Rows[0]["sErrorDesc"]);
                    strArr[2] = Convert.ToString(dsBOBStatus.Tables[0].Rows[0]["nMessageMode"]);
                }
            }
            catch (Exception ex)
            {
                FT.GenericBL.ErrorLog.WriteLog("clsFundUploadHoldProcessor.cs", "CheckBOBTCPConnection", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                strArr[0] = "false";
            }
            return strArr;
        }
        /// <summary>
        /// The batch-wide error row, kept on the instance before being added to dtErrosResult.
        /// </summary>
        private DataRow drErrorDetail;
    }
}
