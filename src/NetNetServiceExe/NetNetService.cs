/*
 * Hosts a Windows Forms console that reads binary request packets from a message queue and
 * forwards each one to the manager connection named in its first 50 bytes. Start fetches the
 * active manager rows from a settings database, builds one OMSConnect per row keyed by trimmed
 * manager IP, opens a main queue and a "_pending" queue, and starts two loops. SendData routes
 * each packet by its message code, gates some codes through a bank-request-flag lookup and records
 * results in the PG, DP and per-manager databases. ProcessPendingQueue feeds packets that failed
 * to send back into the main queue. Log and status events reach the two list views through
 * PublishLog and UpdatelistofActiveManager, and Stop or Close clears the shared bContinue flag,
 * marks the service stopped in the database and deinitializes every connection.
 */
using FT.GenericBL;
using PaymentGateway.Logs;
using PaymentGateway.QueueReaderWriter;
using System;
using System.Configuration;
using System.Drawing;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Linq;
using NetNetServiceExe.Business;
namespace NetNetServiceExe
{
    public partial class NetNetService : Form
    {
        #region Private Variables
        /// <summary>
        /// Holds a single table of active manager rows that ConnectToDataBaseForAppConfigDetails
        /// clears and refills on every call; LoadSettings reads Tables[0], so it must run only
        /// after a successful fill.
        /// </summary>
        public static DataSet dsNetNetServiceConfig = new DataSet();
        /// <summary>
        /// Loop condition of both SendData and ProcessPendingQueue; only StopService writes it,
        /// setting it to false, and each loop sees the change on its next pass.
        /// </summary>
        public static bool bContinue = true;
        /// <summary>
        /// Pass counter for the reconnect loop in LoadSettings; it is reset to 0 on each call and
        /// shown in log text as a 1-based attempt number.
        /// </summary>
        public static int iAttempts = 0;
        /// <summary>
        /// Set by btnStart_Click once the settings step has run, whether or not loading the
        /// settings succeeded.
        /// </summary>
        public static Boolean bStartComplete = false;
        /// <summary>
        /// "Y" turns on the verbose log lines in the worker loops; it is written from the UI thread
        /// by chkLogEnabled and btnStart_Click and read by the worker threads on every check.
        /// </summary>
        public static string strLogEnabled = "N";
        /// <summary>
        /// Writes every PublishLog entry to the log store; the worker loops also lock on this
        /// instance to keep their two-part error logs together.
        /// </summary>
        private PaymentGateway.Logs.LogWriter lwAppLog;
        /// <summary>
        /// Maps each trimmed manager IP to its OMSConnect; it is created fresh on Start, filled by
        /// LoadSettings, read by SendData for every packet and walked by StopService.
        /// </summary>
        private Hashtable htManagerDetails;
         /// <summary>
         /// Maps each manager IP to the OCConfig.strManagerVersion captured in the first pass of
         /// LoadSettings; SendData uses it to choose packet offsets and payload lengths.
         /// </summary>
         Hashtable htManagerVersion;

        /// <summary>
        /// Main queue at strPGQueuePath: SendData reads from it and ProcessPendingQueue writes back
        /// into it.
        /// </summary>
        PaymentGateway.QueueReaderWriter.QueueReaderWriter qrSendData = null;
        /// <summary>
        /// Queue at strPGQueuePath plus "_pending" that receives whole packets, prefix included,
        /// whenever a send fails or the manager is not connected.
        /// </summary>
        PaymentGateway.QueueReaderWriter.QueueReaderWriter qwPendingData = null;

        /// <summary>
        /// Taken from sReadQueuePath of each active row as LoadSettings walks them, so with several
        /// rows the last one processed decides which queues btnStart_Click opens.
        /// </summary>
        string strPGQueuePath = "";

        /// <summary>
        /// Recreated on every settings fetch with the stored procedure text and connWA.
        /// </summary>
        SqlDataAdapter daNetNetService;
        /// <summary>
        /// Settings connection shared by the settings fetch, the reconnect check and StopService;
        /// each user opens it and closes it again in a finally block.
        /// </summary>
        SqlConnection connWA = new SqlConnection();
        /// <summary>
        /// Connection for the PG flag check and the PG flag update, used only from the SendData
        /// thread.
        /// </summary>
        SqlConnection connPG = new SqlConnection();
        /// <summary>
        /// One command object reused on connWA and connPG; every use resets Connection and
        /// CommandText, and the PG uses also clear Parameters before adding their own.
        /// </summary>
        SqlCommand cmdPgserivce = new SqlCommand();

        /// <summary>
        /// Its connection string is reassigned on every update from the manager's
        /// GetODINDBConnection, so one object serves whichever manager the current packet belongs
        /// to.
        /// </summary>
        SqlConnection connODIN = new SqlConnection();
        SqlCommand cmdODINserivce = new SqlCommand();

        /// <summary>
        /// Connection for the DP flag check and the DP status update, paired with cmdDPserivce.
        /// </summary>
        SqlConnection connDP = new SqlConnection();
        SqlCommand cmdDPserivce = new SqlCommand();

        /// <summary>
        /// Read once in Load: 0 runs the two loops on dedicated threads, and any other value runs
        /// them on the thread pool and also becomes the pool's maximum thread count.
        /// </summary>
        public static int intThreadCount;
        /// <summary>
        /// Milliseconds SendData sleeps each time it finds the main queue empty.
        /// </summary>
        public static int intThreadSleepInterval;

        private List<byte[]> lstPendingQueues = new List<byte[]>();
        #endregion

        #region Thread Declaration
        /// <summary>
        /// Thread for SendData, created only when intThreadCount is 0.
        /// </summary>
        Thread thSend;
        /// <summary>
        /// Thread for ProcessPendingQueue, created only when intThreadCount is 0.
        /// </summary>
        Thread thPendingQueue;
        #endregion

        #region Constructor
        /// <summary>
        /// Builds the designer controls and the log writer; event handlers, connection strings and
        /// the cancellation token are set up later in the Load handler.
        /// </summary>
        public NetNetService()
        {
            InitializeComponent();
            // The writer is built here, before any handler can call PublishLog, because PublishLog
            // and its catch block both dereference it.
            lwAppLog = new PaymentGateway.Logs.LogWriter("PaymentGW", "PaymentGWService", ".");
        }
        #endregion

        #region LoadFunctions

        /// <summary>
        /// This function will the load values form the configuration file into the corresponding variables
        /// </summary>
        private void NetNetService_Load(object sender, EventArgs e)
        {
            // Prepares the form: Stop stays disabled until Start runs, handlers are attached,
            // connection strings and thread settings are read, and the cancellation token is
            // created. If a step throws, the steps after it are skipped; in particular
            // cancelTokensrc stays null, which FormClosing checks before calling Cancel.
            try
            {
                btnStart.Focus();
                btnStop.Enabled = false;

                // Attached before anything can start a connection, so log and status events raised
                // by any OMSConnect or OMSConfig already reach this form.
                RegisterEventListeners();

                connWA.ConnectionString = GenericConfigManager.WEBADMIN_CONN_STRING;
                connPG.ConnectionString = GenericConfigManager.PG_CONN_STRING;
                connDP.ConnectionString = GenericConfigManager.DPGATEWAY_CONN_STRING;

                // Both settings must hold integer text; a non-numeric value throws here and is
                // handled by the catch below.
                intThreadCount = Convert.ToInt32(PGConfigManager.PG_THREAD_COUNT);
                intThreadSleepInterval = Convert.ToInt32(PGConfigManager.PG_THREAD_SLEEP_INTERVAL);

                // The token is passed to every UI-update task and checked inside it, so cancelling
                // it on close stops further updates of the list views.
                cancelTokensrc = new CancellationTokenSource();
                cancelToken = cancelTokensrc.Token;
            }
            catch (Exception exp)
            {
                // Only the stack trace is logged, and with bDisplayInGrid false it goes to the log
                // writer only, not to the grid.
                PublishLog("NetNetService.cs", "NetNetService_Load", exp.StackTrace, EventType.Error, "", false);
            }
        }
        #endregion

        /// <summary>
        /// To register for publishing the log events
        /// </summary>
        public void RegisterEventListeners()
        {
            // These are static events, so the handlers fire for every OMSConnect and OMSConfig
            // instance, on whatever thread raises them; that is why the handlers marshal to the UI
            // thread.
            OMSConnect.evtLogMessageHandler += new OMSConnect.LogMessageHandler(PublishMessageLog);
            OMSConnect.evtManagerStatusHandler += new OMSConnect.ManagerStatusHandler(UpdatelistofActiveManager);
            OMSConfig.evtLogMessageHandler += new OMSConfig.LogMessageHandler(PublishMessageLog);
        }

        /// <summary>
        /// To unregister for publishing the log events
        /// </summary>
        public void UnregisterEventListeners()
        {
            //unregister for event log publishing
            OMSConnect.evtLogMessageHandler -= new OMSConnect.LogMessageHandler(PublishMessageLog);
            // Removing with a fresh delegate works because delegate equality compares target and
            // method, so this undoes the matching += in RegisterEventListeners.
            OMSConnect.evtManagerStatusHandler -= new OMSConnect.ManagerStatusHandler(UpdatelistofActiveManager);
            OMSConfig.evtLogMessageHandler -= new OMSConfig.LogMessageHandler(PublishMessageLog);
        }

        #region Event Message Log & Window Log
        /// <summary>
        /// to publish log to the screen
        /// </summary>
        /// <param name="argLogMsg">Log to see on screen</param>
        private void PublishMessageLog(LogMessageEventArgs argLogMsg)
        {
            // Passes every field of the event through unchanged, so the grid flag and manager IP
            // chosen by the sender decide how the line is shown.
            PublishLog(argLogMsg.ClassName, argLogMsg.FunctionName, argLogMsg.Message, argLogMsg.EvtType, argLogMsg.ManagerIP, argLogMsg.DisplayInGrid);
        }

        /// <summary>
        /// To Log the messages to log file
        /// </summary>
        /// <param name="strClassName">Error Occured at the Class File Name</param>
        /// <param name="strFunctionName">Error Occured function</param>
        /// <param name="strMessage">Error to be logged</param>
        /// <param name="evtType">Different types of Event Type</param>
        public void PublishLog(string strClassName, string strFunctionName, string strMessage, EventType evtType, string strManagerIP = "", bool bDisplayInGrid = false)
        {
            // Logs in two independent paths: the grid line is added on a pool task that marshals
            // to the UI thread, and only when bDisplayInGrid is true, while the log-writer entry
            // is written synchronously on the caller's thread every time. Once StopService has set
            // bServiceStopped, both are skipped, so nothing is logged after a completed stop. A
            // failure in either path is written through the same writer with this method's own
            // names.
            try
            {
                // After a completed StopService every call becomes a no-op, including calls from
                // worker threads still finishing their last pass.
                if (!bServiceStopped)
                {

                // The outer delegate runs on the thread pool so that a worker thread calling
                // PublishLog never blocks waiting for the UI thread.
                System.Action action = delegate ()
                {
                    // Checked again inside the task because the token can be cancelled between
                    // scheduling and running; after FormClosing cancels, no task starts a new
                    // Invoke on the closing form.
                    if (!cancelToken.IsCancellationRequested)
                    {
                        Action action1 = delegate ()
                        {
                            #region Display Error on Window
                            // When bDisplayInGrid is false the task still invokes onto the UI
                            // thread, but the delegate does nothing.
                            if (bDisplayInGrid)
                            {
                                #region write log to grid
                                ListViewItem lstItem = new ListViewItem();
                                // The text is the current time in day/month/year 24-hour form,
                                // then " : ", then the manager IP and another " : " when one was
                                // given, then the message.
                                if (String.IsNullOrEmpty(strManagerIP))
                                {
                                    lstItem.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " : " + strMessage;
                                }
                                else
                                {
                                    lstItem.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " : " + strManagerIP + " : " + strMessage;
                                }

                                // Information is blue, Error red and Warning brown; any other
                                // event type keeps the list's default text color.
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

                                // Inserting at index 0 keeps the newest line at the top of the
                                // list.
                                lstMessage.Items.Insert(0, lstItem);
                                #endregion write log to grid
                            }
                            #endregion
                        };
                        // Invoke blocks this pool thread, not the caller, until the UI thread has
                        // run the delegate; lstMessage belongs to the form's UI thread, so any
                        // control of the form would serve.
                        lstMessage.Invoke(new Action(action1));
                    }
                };

                // Passing the token means a task whose token is already cancelled is never started
                // at all.
                Task.Factory.StartNew(action, cancelToken);
               

                    // Runs on the calling thread regardless of bDisplayInGrid and without waiting
                    // for the grid task, so every logged message reaches the writer while the
                    // service is running.
                    lwAppLog.WriteLog("NetNetService", strClassName, strFunctionName, strMessage, evtType);

                }
            }
            catch (Exception exp)
            {
                // The writer is called directly here rather than through PublishLog, so a failure
                // inside PublishLog is still recorded.
                lwAppLog.WriteLog("NetNetService", "NetNetService.cs", "PublishLog", exp.ToString(), EventType.Error);
            }

        }
        #endregion Event Message log & Window Log

        #region Show Managers
        /// <summary>
        /// Adds one row per manager with an empty first cell for status and the IP in the second
        /// cell, then paints the status cell red; later status events recolor the cell. It is
        /// called from LoadSettings, which runs on the UI thread under btnStart_Click, so it
        /// touches lstManagers directly.
        /// </summary>
        private void UpdateListOfManagers(string strUlManagerIP)
        {
            try
            {
                ListViewItem listViewItem = new ListViewItem();
                // Sub-item 0 is the row's own text, so the IP lands at index 1;
                // UpdatelistofActiveManager looks rows up by SubItems[1].
                listViewItem.SubItems.Add(new ListViewItem.ListViewSubItem(listViewItem, strUlManagerIP));

                lstManagers.Items.Add(listViewItem);
                // The query yields the row just added as soon as any row carries this IP, which
                // the Add above guarantees.
                var item = (from ListViewItem lstMgr in lstManagers.Items
                            where lstMgr.SubItems[1].Text == strUlManagerIP
                            select listViewItem).FirstOrDefault<ListViewItem>();
                // Without this setting a row draws every cell in its own style and the per-cell
                // back color set next would not show.
                item.UseItemStyleForSubItems = false;
                item.SubItems[0].BackColor = Color.Red;

            }
            catch (Exception exp)
            {
                PublishLog("NetNetService.cs", "UpdateListOfManagers", exp.ToString(), EventType.Error, "", false);
            }
        }

        /// <summary>
        /// Handles status events from any OMSConnect: it finds the first manager row whose IP cell
        /// equals the event's ManagerIP and paints the status cell with the event's color. The
        /// update is scheduled and marshalled the same way as the grid lines in PublishLog, and is
        /// skipped after a completed stop or a cancelled token.
        /// </summary>
        private void UpdatelistofActiveManager(ManagerStatusEventArgs argMgrStatus)
        {
            try
            {
                if (!bServiceStopped)
                {
                    System.Action action = delegate ()
                    {
                        if (!cancelToken.IsCancellationRequested)
                        {
                            Action action1 = delegate ()
                            {
                                // The comparison is exact and case-sensitive, and the rows hold
                                // trimmed IPs, so the event must carry the IP in the same trimmed
                                // form.
                                var item = (from ListViewItem lst in lstManagers.Items
                                            where lst.SubItems[1].Text == argMgrStatus.ManagerIP
                                            select lst).FirstOrDefault<ListViewItem>();
                                item.UseItemStyleForSubItems = false;
                                item.SubItems[0].BackColor = argMgrStatus.StatusColor;
                            };
                            // Invoked through lstMessage, which lives on the same UI thread as
                            // lstManagers.
                            lstMessage.Invoke(new Action(action1));
                        }
                    };
                    Task.Factory.StartNew(action, cancelToken);
                   
                }

            }
            catch (Exception exp)
            {
                PublishLog("NetNetService.cs", "UpdatelistofActiveManager", exp.ToString(), EventType.Error, "", false);
            }
        }
        #endregion Show Managers

        #region Start Button
        /// <summary>
        /// Starts everything in a fixed order: settings fetch, LoadSettings (which sets
        /// strPGQueuePath and the manager tables), queue creation, then the two loops and
        /// background processors. The queues must exist before the loops start because both loops
        /// dereference them on their first pass. The Start button is disabled at once and nothing
        /// here re-enables it.
        /// </summary>
        private void btnStart_Click(object sender, EventArgs e)
        {
            try
            {
              

                btnStart.Enabled = false;
                btnStop.Enabled = true;

                // Only sets "Y"; clearing it back to "N" is left to chkLogEnabled_CheckedChanged.
                if (chkLogEnabled.Checked)
                {
                    strLogEnabled = "Y";
                }

                // Fresh tables for every Start, so LoadSettings can Add each manager IP without
                // hitting keys from an earlier run.
                htManagerDetails = new Hashtable();
                htManagerVersion = new Hashtable();

                PublishLog("NetNetService.cs", "btnStart_Click", "NetNetService started...", EventType.Information, "", true);

                // When the fetch fails LoadSettings is skipped, so both tables stay empty and
                // strPGQueuePath keeps its earlier value, yet the queues and loops below are still
                // started.
                if (ConnectToDataBaseForAppConfigDetails())
                {
                    LoadSettings();
                    PublishLog("NetNetService.cs", "btnStart_Click", "Settings loaded successfully...", EventType.Information, "", true);
                }

                // Set whether or not the settings loaded.
                bStartComplete = true;

                //Initializing the queue and reading backup files.
                qrSendData = new PaymentGateway.QueueReaderWriter.QueueReaderWriter(strPGQueuePath, PaymentGateway.QueueReaderWriter.MessageFormat.Xml);
                // The pending queue sits beside the main one: a read path P gives P_pending.
                qwPendingData = new PaymentGateway.QueueReaderWriter.QueueReaderWriter(strPGQueuePath + "_pending", PaymentGateway.QueueReaderWriter.MessageFormat.Xml);

                // With 0 the parameterless overloads run on two dedicated threads; each simply
                // calls the object overload with an empty DataTable.
                if (intThreadCount == 0)
                {
                    thSend = new Thread(new ThreadStart(SendData));
                    thSend.Start();

                    thPendingQueue = new Thread(new ThreadStart(ProcessPendingQueue));
                    thPendingQueue.Start();
                }
                else
                {
                    DataTable dt = new DataTable();
                    // Each loop holds its pool thread for as long as bContinue stays true. The
                    // limit is set after the first item is queued and applies process-wide to
                    // worker and I/O threads alike; the second call repeats the same values.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(SendData), dt);
                    ThreadPool.SetMaxThreads(intThreadCount, intThreadCount);

                    DataTable dt1 = new DataTable();
                    ThreadPool.QueueUserWorkItem(new WaitCallback(ProcessPendingQueue), dt1);
                    ThreadPool.SetMaxThreads(intThreadCount, intThreadCount);
                }

                // The auto-hold processor runs for any mode other than exactly "OFF", but only
                // when DP_ALLOWEDBANKS is non-empty; otherwise the error log gets a line and
                // nothing starts.
                if (PGConfigManager.DP_AUTO_HOLD_MODE != "OFF")
                {
                    if (ConfigManager.DP_ALLOWEDBANKS.ToString() !="")
                    {
                        Task.Factory.StartNew(() =>
                        {
                            clsDPAutoHoldProcessor.DPAutoHoldProcess();
                        });
                    }
                    else
                    {
                        ErrorLog.WriteLog("NetNetService.cs","DPAutoHoldProcessor - LicenseChecking", "License has expired/not taken.");
                    }
                   

                }

                // Unlike the check above, this one needs the exact value "ON"; any other value,
                // including a lower-case one, leaves the pledge scheduler off.
                if (PGConfigManager.PLEDGE_CDSL_SCHEDULAR == "ON")
                {

                    Task.Factory.StartNew(() =>
                    {
                        clsDPPledgeProcessor.PledgeSchedularProcess();
                    });

                }

                // Started on every Start with no setting to gate it.
                Task.Factory.StartNew(() =>
                {
                    clsFundUploadHoldProcessor.FundUploadHoldProcess();
                });



                // Reported only with verbose logging on, after every worker and background task
                // has been queued.
                if (strLogEnabled == "Y")
                {
                    PublishLog("NetNetService.cs", "btnStart_Click", "NetNetService Send Thread Started", EventType.Information, "", true);
                }

            }
            catch (Exception exp)
            {
                // Only the stack trace is logged; the buttons keep the state set above, so Start
                // stays disabled and Stop enabled after a failure.
                PublishLog("NetNetService.cs", "btnStart_Click", exp.StackTrace, EventType.Error, "", false);
            }

        }

        /// <summary>
        /// This function connects to database
        /// </summary>
        /// <returns>true/false</returns>
        private bool ConnectToDataBaseForAppConfigDetails()
        {
            // Returns true only when both the error-message procedure and the settings fetch
            // succeed; on any exception it returns false and the finally block closes connWA.
            bool result = false;
            try
            {
                string strQry = "";

                #region connectionErrorMsg

                // Runs before the fetch and its result is ignored, so the sErrorMessage values
                // read in the LoadSettings retry loop come after this procedure has run.
                strQry = "Exec stp_UpdateManagerErrorMessage";

                // Opened explicitly for the non-query and closed before the adapter runs, because
                // Fill opens a closed connection itself and closes it again afterwards.
                connWA.Open();
                cmdPgserivce.Connection = connWA;
                cmdPgserivce.CommandText = strQry;

                cmdPgserivce.ExecuteNonQuery();
                connWA.Close();
                #endregion connectionErrorMsg

                strQry = "Exec stp_GetOdinManagerSettings";
                // A new adapter per call; the procedure takes no parameters.
                daNetNetService = new SqlDataAdapter(strQry, connWA);

                DataTable dtQuery = new DataTable();

                // If Fill throws, the Clear below is never reached, so the previously loaded table
                // stays in dsNetNetServiceConfig.
                daNetNetService.Fill(dtQuery);

                DataView dvQuery = dtQuery.DefaultView;
                // Keeps only rows whose sActive equals 'Y', compared under the table's
                // case-sensitivity setting, so every row LoadSettings sees has already passed this
                // test.
                dvQuery.RowFilter = "sActive = 'Y'";
                dsNetNetServiceConfig.Tables.Clear();
                // ToTable makes an independent copy of the filtered rows, and that copy becomes
                // Tables[0] for LoadSettings and the retry loop.
                dsNetNetServiceConfig.Tables.Add(dvQuery.ToTable());

                PublishLog("NetNetService.cs", "ConnectToDataBaseForAppConfigDetails", "Odin Manager Settings fetched successfully", EventType.Information, "", true);
                result = true;

            }
            catch (Exception exp)
            {
                // Only the stack trace is logged, and only to the writer; the caller sees false.
                PublishLog("NetNetService.cs", "ConnectToDataBaseForAppConfigDetails", exp.StackTrace, EventType.Error, "", false);
                result = false;
            }
            finally
            {
                // A failed call must not leave the shared connection open for the next Open.
                if (connWA.State == ConnectionState.Open)
                {
                    connWA.Close();
                }
            }
            // Returned after the finally block has closed connWA.
            return result;
        }

        /// <summary>
        /// This function will the load values form the configuration file into the corresponding variables
        /// </summary>
        public void LoadSettings()
        {
            // Runs in two phases on the UI thread. First, each active row becomes an OMSConfig and
            // an initialized OMSConnect registered under its trimmed IP, with a pause after each
            // login. Then, for up to PG_LOGIN_RECONNECT_ATTEMPTS passes, it asks the database
            // whether any manager needs a reconnect and, if so, refreshes the rows and replaces
            // the connection of each active, disconnected row whose error is not a bad login. Any
            // exception ends the whole method, leaving later rows unloaded and the retry loop
            // unrun.
            try
            {
                for (int i = 0; i < dsNetNetServiceConfig.Tables[0].Rows.Count; i++)
                {
           
                    // Convert.ToString turns DBNull into an empty string, so a null text column
                    // passes through as "" while a null numeric column makes the Parse calls below
                    // throw.
                    string strUlReadBasePath = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sReadQueuePath"]);
                    string strUlErrorBasePath = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sErrorLogPath"]);
                    string strUlSendMessageLogInitials = "NetNetServiceMessage";
                    string strUlErrorBackPath = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sErrorLogPath"]);
                    string strUlErrorLogInitials = "NetNetServiceError";
                    // Each numeric column must hold integer text in range for its type; Int16
                    // columns accept only -32768 to 32767, and anything else throws and ends
                    // LoadSettings in the catch.
                    int iUlReconnectAttempts = int.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sReconnectAttempt"]));
                    int iUlReconnectDelay = int.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sReconnectDelay"]));
                    int iUlKeepAliveDelay = int.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sKeepAliveDelay"]));
                    // Trimmed because this value becomes the hashtable key and the grid text, and
                    // SendData matches it against the NUL-stripped packet prefix.
                    string strUlManagerIP = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sManagerIP"]).Trim();
                    string strUlMappedManagerIP = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sMappedManagerIP"]).Trim();
                    int iUlPort = int.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sPort"]));
                    short iUlKeepAlive = Int16.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sKeepAlive"]));
                    string strUlDealerID = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sDealerId"]);
                    string strGroupId = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sGroupId"]);
                    // Password columns are stored in the form Functions.Decrypting expects and are
                    // passed to OMSConfig after decryption.
                    string strUlPassword = Functions.Decrypting(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sPassword"]));
                    string strUlNewPassword = Functions.Decrypting(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sNewpassword"]));
                    short sUlUserLoginCode = Int16.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sLoginCode"]));
                    string strUlClientVersion = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sVersion"]);
                    short sUlUserType = Int16.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sUserType"]));
                    // Both key columns are parsed as 64-bit integers.
                    long sUlEncryptionKey1 = Int64.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sEncryptionKey1"]));
                    long sUlEncryptionKey3 = Int64.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sEncryptionKey3"]));

                    string strULActive = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sActive"]);

                    string strULDBIP = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sDBIP"]);
                    string strULDBName = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sDBName"]);
                    string strULDBLoginId = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sDBLoginId"]);
                    string strULDBPassword = Functions.Decrypting(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sDBPassword"]));

                    // Rows already passed the DataView filter; this check additionally trims and
                    // upper-cases the value before comparing.
                    if (strULActive.ToUpper().Trim() == "Y")
                    {
                        // Overwritten for every active row, so with several rows the last one
                        // processed wins.
                        strPGQueuePath = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sReadQueuePath"]);

                        // OMSConfig takes 25 positional arguments, several of the same type, so
                        // swapping two neighbours would still compile; the order here must match
                        // the constructor.
                        OMSConfig OCConfig = new OMSConfig(strUlReadBasePath, strUlErrorBasePath, strUlSendMessageLogInitials, strUlErrorBackPath, strUlErrorLogInitials,
                            iUlReconnectAttempts, iUlReconnectDelay, iUlKeepAliveDelay, strUlManagerIP, strUlMappedManagerIP,
                            iUlPort, iUlKeepAlive, strUlDealerID, strUlPassword,  strUlNewPassword,  sUlUserLoginCode, strUlClientVersion, sUlUserType,
                            sUlEncryptionKey1,sUlEncryptionKey3,  strGroupId, strULDBIP, strULDBName, strULDBLoginId, strULDBPassword);
                
                        OMSConnect OCConnect = new OMSConnect();
                        // The configuration must be set before Initialize is called below.
                        OCConnect.SetConfigDetails(OCConfig);
                
                        // Add throws on a repeated manager IP, and the outer catch then ends
                        // LoadSettings, so no later rows load and the retry loop does not run.
                        htManagerDetails.Add(strUlManagerIP, OCConnect);
                        // The grid row exists before Initialize, so status events this connection
                        // raises for its IP find a row to color.
                        UpdateListOfManagers(strUlManagerIP);
                
                        // The version is recorded once, from this first pass; the retry loop below
                        // does not update it.
                        htManagerVersion.Add(strUlManagerIP, OCConfig.strManagerVersion);
                        // Started only after the connection is registered in the table and in the
                        // grid.
                        OCConnect.Initialize();
                
                        // Sleeps on the calling thread, which under btnStart_Click is the UI
                        // thread, so the window processes no messages, queued grid updates
                        // included, during each pause.
                        System.Threading.Thread.Sleep(Convert.ToInt32(PGConfigManager.PG_LOGIN_REQUEST_DELAY));
                    }

                }
                // One more pause after the last row before the first reconnect check; with 3
                // active rows and a delay of 2000 the method waits about 8000 ms before the loop.
                System.Threading.Thread.Sleep(Convert.ToInt32(PGConfigManager.PG_LOGIN_REQUEST_DELAY));
                // A value of 0 or less skips the retry loop entirely.
                int iManagerReconnectAttempts = Convert.ToInt32(PGConfigManager.PG_LOGIN_RECONNECT_ATTEMPTS);
                
                // Reset so each call gets a full set of attempts.
                iAttempts = 0;
                while (iAttempts < iManagerReconnectAttempts)
                {
                    // When no manager needs a reconnect nothing sleeps and the pass still counts,
                    // so with 3 attempts and all managers connected the loop ends almost at once
                    // after three quick checks.
                    bool bConnectOdinManager = GetManagerStatusForReconnectAttempt();
                    
                    if (bConnectOdinManager)
                    {
                        // The wait comes before the refresh, giving connections started in the
                        // previous pass time to report their status to the database.
                        System.Threading.Thread.Sleep(Convert.ToInt32(PGConfigManager.PG_LOGIN_REQUEST_RECONNECT_DELAY));
                        // Refreshes Tables[0] so the loop below reads current sConnectionStatus
                        // and sErrorMessage values; its return value is ignored, and on failure
                        // the previous rows are reused.
                        ConnectToDataBaseForAppConfigDetails();
                    
                        for (int i = 0; i < dsNetNetServiceConfig.Tables[0].Rows.Count; i++)
                        {
                            string strULActive = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sActive"]);
                            // "ACTIVE" in any case is mapped to "0", so the single test below
                            // treats "0" or ACTIVE as connected and any other value, an empty one
                            // included, as disconnected.
                            string strConnectionSatus = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sConnectionStatus"]);
                            if (strConnectionSatus.ToUpper() == "ACTIVE")
                            {
                                strConnectionSatus = "0";
                            }
                            string strErrorMessage = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sErrorMessage"]);
                            
                                // Rows whose error text contains the bad-login message, in any
                                // case, are skipped, so a wrong password does not trigger repeated
                                // logins.
                                if (strULActive.ToUpper().Trim() == "Y" && strConnectionSatus.Trim() != "0" && (!strErrorMessage.ToUpper().Contains("LOGIN/PASSWORD INCORRECT")))
                                {
                                    string strUlReadBasePath = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sReadQueuePath"]);
                                    // Updated again here, but the queues are opened from whatever
                                    // value this holds once LoadSettings returns.
                                    strPGQueuePath = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sReadQueuePath"]);
                                    string strUlErrorBasePath = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sErrorLogPath"]);
                                    string strUlSendMessageLogInitials = "NetNetServiceMessage";
                                    string strUlErrorBackPath = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sErrorLogPath"]);
                                    string strUlErrorLogInitials = "NetNetServiceError";
                                    int iUlReconnectAttempts = int.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sReconnectAttempt"]));
                                    int iUlReconnectDelay = int.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sReconnectDelay"]));
                                    int iUlKeepAliveDelay = int.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sKeepAliveDelay"]));
                                    string strUlManagerIP = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sManagerIP"]).Trim();
                                    string strUlMappedManagerIP = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sMappedManagerIP"]).Trim();
                                    int iUlPort = int.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sPort"]));
                                    short iUlKeepAlive = Int16.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sKeepAlive"]));
                                    string strUlDealerID = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sDealerId"]);
                                     string strGroupId = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sGroupId"]);
                                    string strUlPassword = Functions.Decrypting(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sPassword"]));
                                    string strUlNewPassword = Functions.Decrypting(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sNewpassword"]));
                                    short sUlUserLoginCode = Int16.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sLoginCode"]));
                                    string strUlClientVersion = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sVersion"]);
                                    short sUlUserType = Int16.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sUserType"]));
                                    long sUlEncryptionKey1 = Int64.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sEncryptionKey1"]));
                                    long sUlEncryptionKey3 = Int64.Parse(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sEncryptionKey3"]));

                                    string strULDBIP = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sDBIP"]);
                                    string strULDBName = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sDBName"]);
                                    string strULDBLoginId = Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sDBLoginId"]);
                                    string strULDBPassword = Functions.Decrypting(Convert.ToString(dsNetNetServiceConfig.Tables[0].Rows[i]["sDBPassword"]));
                                    if (strLogEnabled == "Y")
                                    {
                                        // The attempt number shown is 1-based: on the first pass
                                        // iAttempts is 0 and the text reads 1.
                                        PublishLog("NetNetService.cs", "LoadSettings - LoginReConnectAttempt", "ManagerIP - " + strUlManagerIP + " : DealerId - " + strUlDealerID + " : ReconnectAttempt - " + Convert.ToString(iAttempts + 1) + " : Reason - " + strErrorMessage, EventType.Warning, "", true);
                                    }
                                    OMSConfig OCConfig = new OMSConfig(strUlReadBasePath, strUlErrorBasePath, strUlSendMessageLogInitials, strUlErrorBackPath, strUlErrorLogInitials,
                                        iUlReconnectAttempts, iUlReconnectDelay, iUlKeepAliveDelay, strUlManagerIP, strUlMappedManagerIP,
                                        iUlPort, iUlKeepAlive, strUlDealerID, strUlPassword, strUlNewPassword, sUlUserLoginCode, strUlClientVersion, sUlUserType,
                                        sUlEncryptionKey1,  sUlEncryptionKey3, strGroupId, strULDBIP, strULDBName, strULDBLoginId, strULDBPassword);

                                    // This connection object replaces the one registered in the
                                    // first pass, so SendData sends through it.
                                    OMSConnect OCConnect = new OMSConnect();
                                    OCConnect.SetConfigDetails(OCConfig);
                                    // The indexer adds or replaces without throwing, unlike Add in
                                    // the first pass, and htManagerVersion is left as it was.
                                    htManagerDetails[strUlManagerIP] = OCConnect;
                                    // Initialized only after the new object is in the table.
                                    OCConnect.Initialize();

                                }

                        }
                    }
                    // Incremented on every pass, whether or not any connection was replaced.
                    iAttempts++;
                }
            }
            catch (Exception exp)
            {
                // Exceptions whose text contains this phrase, in any case, are not logged at all.
                if (!(exp.ToString().ToUpper().Contains("RETRIEVING THE COM CLASS FACTORY")))
                {
                    // The full exception text and the stack trace go out as two separate entries.
                    PublishLog("NetNetService.cs", "LoadSettings", exp.ToString(), EventType.Error, "", false);
                    PublishLog("NetNetService.cs", "LoadSettings", exp.StackTrace, EventType.Error, "", false);
                }
            }
        }

        #endregion
        #region SendData
        #region SendData using Thread
        /// <summary>
        /// Dedicated-thread entry; the empty DataTable only fills the parameter and the object
        /// overload never reads it.
        /// </summary>
        public void SendData()
        {
            DataTable dt = new DataTable();
            SendData(dt);
        }
        #endregion SendData using Thread

        #region SendData using Threadpool
        /// <summary>
        /// Reads one packet per pass. The first 50 bytes carry the manager IP, and an Int16 message
        /// code at offset 57 picks the branch; the payload sent to the manager is the packet
        /// without that prefix, sometimes also shortened at the end. Codes 13000, 13015 and some
        /// 30007 sub-codes are checked with CheckBankRequestFlag before sending and recorded with
        /// UpdateBankRequestFlag after, while failed sends write the whole packet, prefix included,
        /// to the pending queue so it can be routed again. Any exception for one packet is logged
        /// and the loop moves on.
        /// </summary>
        public void SendData(Object obj)
        {
            try
            {
                // bContinue is read once per packet or sleep, so a stop takes effect after the
                // current packet or the current sleep.
                while (bContinue)
                {
                    try
                    {
                        // Polls the queue property instead of blocking on a read.
                        if (qrSendData.IsDataAvailable) //If data available in queue
                        {
                            // The read removes the message, so if a later step throws, the catch
                            // below only logs it and the packet is not written back to either
                            // queue.
                            byte[] baData = qrSendData.ReadToByte();
                            byte[] baManagerIPCheck = new byte[50];
                            Buffer.BlockCopy(baData, 0, baManagerIPCheck, 0, 50);   //Added to get Manager IP from first 50 character
                            // ASCII decoding of the fixed 50-byte field with trailing NULs
                            // stripped; trailing spaces are kept, so the sender must pad with NULs
                            // for the lookup to match the trimmed key. A packet shorter than 50
                            // bytes makes BlockCopy throw, which the inner catch logs.
                            string strManagerIP = System.Text.Encoding.ASCII.GetString(baManagerIPCheck, 0, 50).TrimEnd('\0');

                            // Only IPs registered by LoadSettings are served; any other packet is
                            // logged in the else branch and dropped.
                            if (htManagerDetails.ContainsKey(strManagerIP))
                            {

                                OMSConnect OCBaseConn = (OMSConnect)htManagerDetails[strManagerIP];
                                // The code is read as a 16-bit integer in machine byte order at
                                // offset 57, which is byte 7 of the payload sent on, and compared
                                // below as decimal text.
                                string strIID = Convert.ToString(BitConverter.ToInt16(baData, 57));
                                // A manager missing from htManagerVersion gives an empty version
                                // string, which matches no version list, so no offset shift
                                // applies.
                                string strVersion = Convert.ToString(htManagerVersion[strManagerIP]);
                                if (strLogEnabled == "Y")
                                {
                                    PublishLog("NetNetService.cs", "SendData", "Data packet picked for processing - " + strIID, EventType.Information, strManagerIP, false);
                                    ErrorLog.WriteLog("NetNetService.cs", "SendData", "Data packet picked for processing - " + strIID); 
                                }
                                // Versions in the integrated 10X list have every field shifted by
                                // 2 bytes; IN carries that shift into the offsets below and into
                                // the database helpers.
                                int IN = 0;
                                if (GenericConfigManager.MANAGER_VERSION_INTEGRATED_10X_LIST.ContainsKey(strVersion))
                                {
                                    IN = 2;

                                }
                                // Versions in the 10XPLUS list add another 4 bytes, used only for
                                // the 13000 transaction number and system flag; a version in both
                                // lists reads the transaction number at 114 + 2 + 4 = 120, one in
                                // neither at 114.
                                int iIL  = 0;
                                if (GenericConfigManager.MANAGER_VERSION_10XPLUS_LIST.ContainsKey(strVersion))
                                {
                                    iIL = 4;

                                }
                                if (strIID == "13000") //Fund Allocation
                                {
                                    byte[] baDataSend;
                                    string strPeriodicity, strTransactionNo;
                                    string strSystemFlag = string.Empty;

                                    // A 20-byte ASCII field with NUL padding trimmed from both
                                    // ends.
                                    strTransactionNo = System.Text.Encoding.ASCII.GetString(baData, 114 + IN + iIL, 20).TrimStart('\0').TrimEnd('\0');
                                    // The 10-byte system flag follows the transaction number
                                    // directly; it decides below both the payload length and the
                                    // status passed to UpdateBankRequestFlag.
                                    strSystemFlag = System.Text.Encoding.ASCII.GetString(baData, 134 + IN + iIL, 10).TrimStart('\0').TrimEnd('\0');
                                    if (strLogEnabled == "Y")
                                    {
                                        ErrorLog.WriteLog("NetNetService.cs", "SendData", "Fund transfer request received for TransactionRefNo: " + strTransactionNo);
                                    }
                                    // An SSO-list version whose flag is empty or "C" keeps the
                                    // payload up to 10 bytes from the end; every other case drops
                                    // the last 30. For a 300-byte packet that gives 240 or 220
                                    // bytes, the first 50 always removed.
                                    if (GenericConfigManager.MANAGER_VERSION_10XPLUS_SSO_LIST.ContainsKey(strVersion) && string.IsNullOrEmpty(strSystemFlag))
                                    {
                                        baDataSend = new byte[baData.Length - 60];
                                        Buffer.BlockCopy(baData, 50, baDataSend, 0, baData.Length - 60);
                                    }
                                    else if (GenericConfigManager.MANAGER_VERSION_10XPLUS_SSO_LIST.ContainsKey(strVersion) && strSystemFlag == "C")
                                    {
                                        baDataSend = new byte[baData.Length - 60];
                                        Buffer.BlockCopy(baData, 50, baDataSend, 0, baData.Length - 60);
                                    }
                                    else
                                    {
                                        baDataSend = new byte[baData.Length - 80];
                                        Buffer.BlockCopy(baData, 50, baDataSend, 0, baData.Length - 80);
                                    }
                                    // The periodicity width depends on the version: 8 bytes for
                                    // 10XPLUS versions, 4 bytes otherwise, both at 110 + IN.
                                    if (GenericConfigManager.MANAGER_VERSION_10XPLUS_LIST.ContainsKey(strVersion))
                                    {
                                        strPeriodicity = Convert.ToString(BitConverter.ToInt64(baData, 110 + IN));
                                    }
                                    else
                                    {
                                        strPeriodicity = Convert.ToString(BitConverter.ToInt32(baData, 110 + IN));
                                    }

                                    // Empty, blank or "N" becomes "Y"; "C" is kept, and
                                    // UpdateBankRequestFlag treats it as a withdrawal status
                                    // update instead of a new allocation.
                                    if ((string.IsNullOrEmpty(strSystemFlag)) || strSystemFlag.Trim() == "" || strSystemFlag.Trim() == "N")
                                    {
                                        strSystemFlag = "Y";
                                    }

                                    // false means proceed; true, returned for an already-flagged
                                    // request, an "E" result or a failed lookup, skips the packet
                                    // without sending or re-queuing it.
                                    Boolean bContinueProcess = CheckBankRequestFlag(strTransactionNo, baData, "PG", strPeriodicity, IN);
                                    if (!bContinueProcess)
                                    {
                                        //send data to Odin server if connection is available
                                        if (OCBaseConn.IsConnected)
                                        {
                                            // A refused send puts the original packet, prefix and
                                            // all, on the pending queue so SendData can route it
                                            // again later.
                                            if (!OCBaseConn.SendDataToOMS(baDataSend))
                                            {
                                                qwPendingData.WriteMessage(baData);
                                                if (strLogEnabled == "Y")
                                                {
                                                    PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                                    ErrorLog.WriteLog("NetNetService.cs", "SendData", "1-Packet re-written to MessageQueue as connection to ODIN Manager is not available. TransactionRefNo: " + strTransactionNo + " :: Periodicity: " + strPeriodicity + " :: CheckBankRequestFlag: " + bContinueProcess.ToString());
                                                }
                                            }
                                            else
                                            {
                                                if (strLogEnabled == "Y")
                                                {
                                                    PublishLog("NetNetService.cs", "SendData", "Packet data sent to ODIN Manager", EventType.Information, strManagerIP, true);
                                                    ErrorLog.WriteLog("NetNetService.cs", "SendData", "Packet data sent to ODIN Manager. TransactionRefNo: " + strTransactionNo + " :: Periodicity: " + strPeriodicity + " :: CheckBankRequestFlag: " + bContinueProcess.ToString());
                                                }
                                                // Recorded only after a successful send, using the
                                                // database connection string of the manager that
                                                // took the packet.
                                                UpdateBankRequestFlag(strTransactionNo, baData, OCBaseConn.GetODINDBConnection(), strSystemFlag, "PG", strPeriodicity, IN);
                                            }
                                        }
                                        else
                                        {
                                            qwPendingData.WriteMessage(baData);
                                            if (strLogEnabled == "Y")
                                            {
                                                PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                                ErrorLog.WriteLog("NetNetService.cs", "SendData", "2-Packet re-written to MessageQueue as connection to ODIN Manager is not available. TransactionRefNo: " + strTransactionNo + " :: Periodicity: " + strPeriodicity + " :: CheckBankRequestFlag: " + bContinueProcess.ToString());
                                            }
                                        }
                                    }
                                }
                                else if (strIID == "13015") //Fund Allocation with withdrawal amount
                                {
                                    byte[] baDataSend;
                                    string strPeriodicity, strTransactionNo;
                                    string strSystemFlag = string.Empty;

                                    // This code uses fixed offsets with no version shift: a
                                    // 50-byte transaction number at 138 and a 10-byte system flag
                                    // at 316.
                                    strTransactionNo = System.Text.Encoding.ASCII.GetString(baData, 138, 50).TrimStart('\0').TrimEnd('\0');
                                    strSystemFlag = System.Text.Encoding.ASCII.GetString(baData, 316, 10).TrimStart('\0').TrimEnd('\0');

                                    if (GenericConfigManager.MANAGER_VERSION_10XPLUS_SSO_LIST.ContainsKey(strVersion) && string.IsNullOrEmpty(strSystemFlag))
                                    {
                                        baDataSend = new byte[baData.Length - 60];
                                        Buffer.BlockCopy(baData, 50, baDataSend, 0, baData.Length - 60);
                                    }
                                    else if (GenericConfigManager.MANAGER_VERSION_10XPLUS_SSO_LIST.ContainsKey(strVersion) && strSystemFlag == "C")
                                    {
                                        // "C" is written into the packet at offset 228 before the
                                        // copy, so the payload carries it at offset 178, and a
                                        // re-queued packet keeps it too.
                                        byte[] baSystemFlag = System.Text.Encoding.ASCII.GetBytes("C");
                                        Buffer.BlockCopy(baSystemFlag, 0, baData, 228, baSystemFlag.Length);
                                        baDataSend = new byte[baData.Length - 60];
                                        Buffer.BlockCopy(baData, 50, baDataSend, 0, baData.Length - 60);
                                    }
                                    else
                                    {
                                        baDataSend = new byte[baData.Length - 80];
                                        Buffer.BlockCopy(baData, 50, baDataSend, 0, baData.Length - 80);
                                    }
                                    // Always an 8-byte periodicity at offset 130 for this code,
                                    // whatever the version.
                                    strPeriodicity = Convert.ToString(BitConverter.ToInt64(baData, 130));

                                    if ((string.IsNullOrEmpty(strSystemFlag)) || strSystemFlag.Trim() == "" || strSystemFlag.Trim() == "N")
                                    {
                                        strSystemFlag = "Y";
                                    }
                                    
                                    // IN is passed for uniformity; the PG path of
                                    // CheckBankRequestFlag does not read its last argument.
                                    Boolean bContinueProcess = CheckBankRequestFlag(strTransactionNo, baData, "PG", strPeriodicity, IN);
                                    if (!bContinueProcess)
                                    {
                                        //send data to Odin server if connection is available
                                        if (OCBaseConn.IsConnected)
                                        {
                                            if (!OCBaseConn.SendDataToOMS(baDataSend))
                                            {
                                                qwPendingData.WriteMessage(baData);
                                                if (strLogEnabled == "Y")
                                                {
                                                    PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                                    ErrorLog.WriteLog("NetNetService.cs", "SendData", "1-Packet re-written to MessageQueue as connection to ODIN Manager is not available. TransactionRefNo: " + strTransactionNo + " :: Periodicity: " + strPeriodicity + " :: CheckBankRequestFlag: " + bContinueProcess.ToString());
                                                }
                                            }
                                            else
                                            {
                                                if (strLogEnabled == "Y")
                                                {
                                                    PublishLog("NetNetService.cs", "SendData", "Packet data sent to ODIN Manager", EventType.Information, strManagerIP, true);
                                                    ErrorLog.WriteLog("NetNetService.cs", "SendData", "Packet data sent to ODIN Manager. TransactionRefNo: " + strTransactionNo + " :: Periodicity: " + strPeriodicity + " :: CheckBankRequestFlag: " + bContinueProcess.ToString());
                                                }
                                                // Passing the message code makes
                                                // UpdateBankRequestFlag read the amount from offset
                                                // 110.
                                                UpdateBankRequestFlag(strTransactionNo, baData, OCBaseConn.GetODINDBConnection(), strSystemFlag, "PG", strPeriodicity, IN, strIID);
                                            }
                                        }
                                        else
                                        {
                                            qwPendingData.WriteMessage(baData);
                                            if (strLogEnabled == "Y")
                                            {
                                                PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                                ErrorLog.WriteLog("NetNetService.cs", "SendData", "2-Packet re-written to MessageQueue as connection to ODIN Manager is not available. TransactionRefNo: " + strTransactionNo + " :: Periodicity: " + strPeriodicity + " :: CheckBankRequestFlag: " + bContinueProcess.ToString());
                                            }
                                        }
                                    }
                                }
                                else if (strIID == "13001") //FA Status
                                {
                                    byte[] baDataSend;
                                    string strStatusFlag, strPeriodicity, strTransactionNo;

                                    // This code is forwarded whole after the prefix, with no
                                    // trailing bytes dropped.
                                    baDataSend = new byte[baData.Length - 50];
                                    Buffer.BlockCopy(baData, 50, baDataSend, 0, baData.Length - 50);

                                    strStatusFlag = "N";
                                    // An 8-byte periodicity at 112 + IN.
                                    strPeriodicity = Convert.ToString(BitConverter.ToInt64(baData, 112 + IN));         //Changed from int to long

                                    // The 9105-plus version and integrated-list versions place the
                                    // transaction number 2 bytes further on: with IN = 2 it is
                                    // read at 118, otherwise at 114 + IN.
                                    if (strVersion == Constants.C_S_MANAGER_VER_9105_PLUS || GenericConfigManager.MANAGER_VERSION_INTEGRATED_10X_LIST.ContainsKey(strVersion))
                                    {
                                        strTransactionNo = System.Text.Encoding.ASCII.GetString(baData, 116+IN, 20).TrimStart('\0').TrimEnd('\0');
                                    }
                                    else
                                    {
                                        strTransactionNo = System.Text.Encoding.ASCII.GetString(baData, 114 + IN, 20).TrimStart('\0').TrimEnd('\0');
                                    }

                                    if ((string.IsNullOrEmpty(strStatusFlag)) || strStatusFlag.Trim() == "" || strStatusFlag.Trim() == "N")
                                    {
                                        strStatusFlag = "Y";
                                    }

                                    // Unlike 13000 and 13015, a successful send on this path
                                    // records nothing in the databases.
                                    if (!CheckBankRequestFlag(strTransactionNo, baData, "PG", strPeriodicity, IN))
                                    {
                                        //send data to Odin server if connection is available
                                        if (OCBaseConn.IsConnected)
                                        {
                                            if (!OCBaseConn.SendDataToOMS(baDataSend))
                                            {
                                                qwPendingData.WriteMessage(baData);
                                                if (strLogEnabled == "Y")
                                                {
                                                    PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                                }
                                            }
                                            else
                                            {
                                                if (strLogEnabled == "Y")
                                                {
                                                    PublishLog("NetNetService.cs", "SendData", "Packet data sent to ODIN Manager", EventType.Information, strManagerIP, true);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (strLogEnabled == "Y")
                                            {
                                                PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                            }
                                            qwPendingData.WriteMessage(baData);
                                        }
                                    }
                                }
                                else if (strIID == "30007") //DP Status
                                {
                                    byte[] baDataSend;
                                    // The transaction number is a 4-byte integer at 76 + IN
                                    // rendered as decimal text, and the sub-code a 2-byte integer
                                    // at 83 + IN.
                                    string strTransactionNo = Convert.ToString(BitConverter.ToInt32(baData, 76+IN));
                                    string strDPTransCode = Convert.ToString(BitConverter.ToInt16(baData, 83+IN));
                                    string strStatusFlag = string.Empty;
                                    // Only these three sub-codes drop the last 10 bytes, go
                                    // through the DP flag check and get their status recorded;
                                    // every other sub-code is forwarded whole with no database
                                    // work.
                                    if (strDPTransCode == "30124" || strDPTransCode == "30192" || strDPTransCode == "30317")
                                    {
                                        baDataSend = new byte[baData.Length - 60];
                                        Buffer.BlockCopy(baData, 50, baDataSend, 0, baData.Length - 60);
                                        if ((string.IsNullOrEmpty(strStatusFlag)) || strStatusFlag.Trim() == "" || strStatusFlag.Trim() == "N")
                                        {
                                            strStatusFlag = "Y";
                                        }

                                        // The DP path of CheckBankRequestFlag ignores the
                                        // periodicity, so "0" only fills the argument.
                                        if (!CheckBankRequestFlag(strTransactionNo, baData, "DP", "0", IN))
                                        {
                                            //send data to Odin server if connection is available
                                            if (OCBaseConn.IsConnected)
                                            {
                                                if (!OCBaseConn.SendDataToOMS(baDataSend))
                                                {
                                                    qwPendingData.WriteMessage(baData);
                                                    if (strLogEnabled == "Y")
                                                    {
                                                        PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                                    }
                                                }
                                                else
                                                {
                                                    if (strLogEnabled == "Y")
                                                    {
                                                        PublishLog("NetNetService.cs", "SendData", "Packet data sent to ODIN Manager", EventType.Information, strManagerIP, true);
                                                    }
                                                    // The status is always "Y" here, set just above from
                                                    // the empty starting value.
                                                    UpdateBankRequestFlag(strTransactionNo, baData, OCBaseConn.GetODINDBConnection(), strStatusFlag, "DP", "0", IN);
                                                }
                                            }
                                            else
                                            {
                                                if (strLogEnabled == "Y")
                                                {
                                                    PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                                }
                                                qwPendingData.WriteMessage(baData);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Any other sub-code takes the plain path; a successful
                                        // send is not logged here.
                                        baDataSend = new byte[baData.Length - 50];
                                        Buffer.BlockCopy(baData, 50, baDataSend, 0, baData.Length - 50);
                                        if (OCBaseConn.IsConnected)
                                        {
                                            if (!OCBaseConn.SendDataToOMS(baDataSend))
                                            {
                                                qwPendingData.WriteMessage(baData);
                                                if (strLogEnabled == "Y")
                                                {
                                                    PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            if (strLogEnabled == "Y")
                                            {
                                                PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                            }
                                            qwPendingData.WriteMessage(baData);
                                        }
                                    }
                                }
                                
                                else if (strIID == "13020") //Equity SIP
                                {
                                    // The starting value is empty, so the check below always turns
                                    // it into "Y".
                                    string strStatusFlag = string.Empty;
                                    
                                    if (strLogEnabled == "Y")
                                    {
                                        PublishLog("NetNetService.cs", "SendData", "EQSIP ORDER request received", EventType.Error, strManagerIP, true);
                                        ErrorLog.WriteLog("NetNetService.cs", "SendData", "EQSIP ORDER request received");
                                    }
                                    byte[] baDataSend;
                                    // Forwarded whole after the prefix, with no flag check before
                                    // the send and nothing recorded after it.
                                    baDataSend = new byte[baData.Length - 50];
                                    Buffer.BlockCopy(baData, 50, baDataSend, 0, baData.Length - 50);
                                    
                                    if ((string.IsNullOrEmpty(strStatusFlag)) || strStatusFlag.Trim() == "" || strStatusFlag.Trim() == "N")
                                    {
                                        strStatusFlag = "Y";
                                    }
                                    if (OCBaseConn.IsConnected)
                                    {
                                        if (!OCBaseConn.SendDataToOMS(baDataSend))
                                        {
                                            qwPendingData.WriteMessage(baData);
                                            if (strLogEnabled == "Y")
                                            {
                                                PublishLog("NetNetService.cs", "SendData", "EQSIP Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                                ErrorLog.WriteLog("NetNetService.cs", "SendData", "EQSIP 1-Packet re-written to MessageQueue as connection to ODIN Manager is not available.");
                                            }
                                        }
                                        else
                                        {
                                            if (strLogEnabled == "Y")
                                            {
                                                PublishLog("NetNetService.cs", "SendData", "EQSIP Packet data sent to ODIN Manager", EventType.Information, strManagerIP, true);
                                                ErrorLog.WriteLog("NetNetService.cs", "SendData", "EQSIP Packet data sent to ODIN Manager.");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        qwPendingData.WriteMessage(baData);
                                        if (strLogEnabled == "Y")
                                        {
                                            PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                            ErrorLog.WriteLog("NetNetService.cs", "SendData", "2-Packet re-written to MessageQueue as connection to ODIN Manager is not available.");
                                        }
                                    }
                                }
                                else
                                {
                                    byte[] baDataSend;
                                    // Every other message code is forwarded whole after the prefix
                                    // with no database checks.
                                    baDataSend = new byte[baData.Length - 50];
                                    Buffer.BlockCopy(baData, 50, baDataSend, 0, baData.Length - 50);
                                    //send data to Odin server if connection is available
                                    if (OCBaseConn.IsConnected)
                                    {
                                        if (!OCBaseConn.SendDataToOMS(baDataSend))
                                        {
                                            qwPendingData.WriteMessage(baData);
                                            if (strLogEnabled == "Y")
                                            {
                                                PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (strLogEnabled == "Y")
                                        {
                                            PublishLog("NetNetService.cs", "SendData", "Packet re-written to MessageQueue as connection to ODIN Manager is not available", EventType.Error, strManagerIP, true);
                                        }
                                        qwPendingData.WriteMessage(baData);
                                    }
                                }
                            }
                            else
                            {
                                // The packet has already been read, so it is neither sent nor
                                // re-queued.
                                PublishLog("NetNetService.cs", "SendData", "Manager IP in the packet data does not match with the managers in Odin Manager Settings table", EventType.Error, strManagerIP, true);
                            }
                        }
                        else
                        {
                          
                            // Sleeps only when the queue was empty; after a packet the loop polls
                            // again at once.
                            Thread.Sleep(intThreadSleepInterval);
                        }
                    }
                    catch (Exception exp)
                    {
                        // Both entries are written under the same lock that the pending loop's
                        // catch takes, keeping this pair together relative to that loop's error
                        // entries.
                        lock (lwAppLog)
                        {
                            PublishLog("NetNetService.cs", "SendData", exp.ToString(), EventType.Error, "", false);
                            PublishLog("NetNetService.cs", "SendData", exp.StackTrace, EventType.Error, "", false);
                        }
                    }
                }
                
            }
            catch (Exception exp)
            {
                // Reached only if something outside the inner try throws; the loop is then over
                // until the next Start.
                PublishLog("NetNetService.cs", "SendData", exp.StackTrace, EventType.Error, "", false);
            }
        }
        #endregion SendData using Threadpool
        #endregion

        #region Manager Disconnect
        //to check if there are managers which need to reconnect
        private bool GetManagerStatusForReconnectAttempt()
        {
            // Runs a procedure that returns one scalar: null or empty counts as "0", "0" gives
            // false, and any other text gives true, so "2" means reconnect. Errors are logged and
            // give false, which makes LoadSettings treat the pass as needing nothing.
            bool bResult = false;
            try
            {
                string strQuery = "";
                strQuery = "Exec stp_GetManagerStatusForReconnectAttempt";

                connWA.Open();
                cmdPgserivce.Connection = connWA;
                cmdPgserivce.CommandText = strQuery;

                // ExecuteScalar returns the first column of the first row; Convert.ToString turns
                // a null result into "".
                string strManagerNo = Convert.ToString(cmdPgserivce.ExecuteScalar());
                connWA.Close();

                if (String.IsNullOrEmpty(strManagerNo))
                {
                    strManagerNo = "0";
                }

                if (strManagerNo == "0")
                {
                    bResult = false;
                }
                else
                {
                    bResult = true;
                }
            }
            catch (Exception exp)
            {
                PublishLog("NetNetService.cs", "GetManagerStatusForReconnectAttempt()", exp.ToString(), EventType.Error, "", false);
                bResult = false;
            }
            finally
            {
                if (connWA.State == ConnectionState.Open)
                {
                    connWA.Close();
                }
            }
            return bResult;
        }

        /// <summary>
        /// Returns true to mean skip the packet. "" (the request was not found, also logged) and
        /// "N" give false, so the packet is sent; any other result, "E" included, gives true. A
        /// product other than "PG" or "DP" leaves the result empty and so also gives false, and any
        /// exception gives true so a failed lookup never leads to a send.
        /// </summary>
        private bool CheckBankRequestFlag(string strTransactionRefNo, byte[] baData, string strProduct, string strPeriodicity, int intAddPacketLength)
        {
            bool bResult = true;
            try
            {
                string strQuery = "";
                string strResult = "";

                if (strProduct == "PG")
                {
                    // Opens connPG and reuses the shared command, clearing earlier parameters
                    // before adding its own.
                    connPG.Open();
                    cmdPgserivce.Connection = connPG;
                    strQuery = "Exec stp_PGCheckBankRequestFlag @TransactionRefNo, @Periodicity";

                    cmdPgserivce.CommandText = strQuery;
                    cmdPgserivce.Parameters.Clear();
                    cmdPgserivce.Parameters.AddWithValue("@TransactionRefNo", strTransactionRefNo);
                    // The periodicity text must parse as a 64-bit integer; otherwise the catch
                    // returns true and the packet is skipped.
                    cmdPgserivce.Parameters.AddWithValue("@Periodicity", Convert.ToInt64(strPeriodicity));
                    strResult = Convert.ToString(cmdPgserivce.ExecuteScalar());
                    connPG.Close();
                }
                else if (strProduct == "DP")
                {
                    // The DP fields shift by twice IN: with IN = 2 they are read at 110, 126 and
                    // 142; with IN = 0 at 106, 122 and 138.
                    string strUlInvestorId = System.Text.Encoding.ASCII.GetString(baData, 106 + intAddPacketLength + intAddPacketLength, 16).TrimStart('\0').TrimEnd('\0');
                    string strUlInvestorBOId = System.Text.Encoding.ASCII.GetString(baData, 122 + intAddPacketLength + intAddPacketLength, 16).TrimStart('\0').TrimEnd('\0');
                    string strUlInvestorIdentificationNumber = System.Text.Encoding.ASCII.GetString(baData, 138 + intAddPacketLength + intAddPacketLength, 14).TrimStart('\0').TrimEnd('\0');

                    connDP.Open();
                    cmdDPserivce.Connection = connDP;
                    // Four positional parameters in the order the procedure declares them.
                    strQuery = "Exec stp_DPCheckBankRequestFlag @InvestorId, @InvestorBOId, @InvestorIdentificationNumber, ";
                    strQuery = strQuery + "@TransactionRefNo";

                    cmdDPserivce.CommandText = strQuery;
                    cmdDPserivce.Parameters.Clear();
                    cmdDPserivce.Parameters.AddWithValue("@InvestorId", strUlInvestorId);
                    cmdDPserivce.Parameters.AddWithValue("@InvestorBOId", strUlInvestorBOId);
                    cmdDPserivce.Parameters.AddWithValue("@InvestorIdentificationNumber", strUlInvestorIdentificationNumber);
                    cmdDPserivce.Parameters.AddWithValue("@TransactionRefNo", strTransactionRefNo);
                    strResult = Convert.ToString(cmdDPserivce.ExecuteScalar());
                    connDP.Close();
                }

                // Trimmed once so that padded results compare equal to the one-letter values
                // below.
                strResult = strResult.Trim();
                // "E" is logged here and then falls into the last branch, returning true so the
                // packet is skipped.
                if (strResult.Trim() == "E")
                {
                    PublishLog("NetNetService.cs", "CheckBankRequestFlag", strProduct + " Transaction for the Reference No: " + strTransactionRefNo + " ignored, as it was done when service was not up", EventType.Error, "", true);
                }

                if (strResult == "")
                {
                    PublishLog("NetNetService.cs", "CheckBankRequestFlag", strProduct + " Transaction for the Reference No: " + strTransactionRefNo + " does not exist", EventType.Error, "", true);
                    bResult = false;
                }
                else if (strResult == "N")
                {
                    bResult = false;
                }
                else
                {
                    bResult = true;
                }

            }
            catch (Exception exp)
            {
                PublishLog("NetNetService.cs", "CheckBankRequestFlag", exp.ToString(), EventType.Error, "", false);
                // A failed lookup counts as already processed, so the packet is dropped instead of
                // being sent.
                bResult = true;
            }
            finally
            {
                // Closes whichever of the three shared connections is still open after an
                // exception part-way through.
                if (connODIN.State == ConnectionState.Open)
                {
                    connODIN.Close();
                }
                if (connPG.State == ConnectionState.Open)
                {
                    connPG.Close();
                }
                if (connDP.State == ConnectionState.Open)
                {
                    connDP.Close();
                }
            }

            return bResult;

        }

        /// <summary>
        /// Records a sent request. For PG with status "C" it updates the withdrawal status in the
        /// manager database only; for any other status it inserts a fund request into the manager
        /// database and then sets the PG flag. For DP it updates the response status. Errors are
        /// only logged: the packet has already gone out and is not retried.
        /// </summary>
        private void UpdateBankRequestFlag(string strTransactionRefNo, byte[] baData, string strODINDBConn, string strStatusFlag, string strProduct, string strPeriodicity, int intAddPacketLength, string strMsgCode = "")
        {
            try
            {
                string strQuery = "";

                if (strProduct == "PG")
                {
                    // The fund type is always 1 on this path.
                    int iFundType = 1;
                    // Member code and client code are 16-byte ASCII fields at 74 + IN and 90 + IN,
                    // NUL-trimmed.
                    string strIntMemberCode = System.Text.Encoding.ASCII.GetString(baData, 74 + intAddPacketLength, 16).TrimStart('\0').TrimEnd('\0');
                    string strClientCode = System.Text.Encoding.ASCII.GetString(baData, 90 + intAddPacketLength, 16).TrimStart('\0').TrimEnd('\0');
                    double dAmount;
                    // The amount is a 4-byte integer, at offset 110 for 13015 and at 106 + IN
                    // otherwise, converted to double with no scaling.
                    if (strMsgCode == "13015")
                    {
                        dAmount = Convert.ToDouble(BitConverter.ToInt32(baData, 110));
                    }
                    else
                    {
                        dAmount = Convert.ToDouble(BitConverter.ToInt32(baData, 106 + intAddPacketLength));
                    }

                    // A "C" status only updates the withdrawal status; the PG flag update in the
                    // else branch is not made.
                    if (strStatusFlag == "C")
                    {
                        strQuery = "Exec stp_PGUpdateFundWithdrawalStatus @IntMemberCode, @TransactionRefNo, ";
                        strQuery = strQuery + "@StatusFlag";

                        // The connection string comes from the manager that took the packet, so
                        // each call may point connODIN at a different database.
                        connODIN.ConnectionString = strODINDBConn;
                        connODIN.Open();
                        cmdODINserivce.Connection = connODIN;
                        cmdODINserivce.CommandText = strQuery;
                        cmdODINserivce.Parameters.Clear();
                        cmdODINserivce.Parameters.AddWithValue("@IntMemberCode", strIntMemberCode);
                        cmdODINserivce.Parameters.AddWithValue("@TransactionRefNo", strTransactionRefNo);
                        cmdODINserivce.Parameters.AddWithValue("@StatusFlag", strStatusFlag);

                        cmdODINserivce.ExecuteNonQuery();
                        connODIN.Close();
                    }
                    else
                    {
                        string strFAmode = "PG";
                        // A negative amount switches the mode to "FA" and adds the periodicity
                        // argument; an amount of -500 gives "FA", while 0 or more keeps "PG"
                        // without it.
                        if (dAmount < 0)
                        {
                            strFAmode = "FA";
                        }
                        // @IntMemberCode appears twice in the text, and the single parameter added
                        // below fills both positions.
                        strQuery = "Exec stp_PGInsertFundAllocationRequest @FundType, @IntMemberCode, ";
                        strQuery = strQuery + "@Amount, @TransactionRefNo, @FAMode, ";
                        strQuery = strQuery + "@IntMemberCode, @ClientCode";
                        if (strFAmode == "FA")
                        {
                            strQuery = strQuery + ", @Periodicity";
                        }

                        connODIN.ConnectionString = strODINDBConn;
                        connODIN.Open();
                        cmdODINserivce.Connection = connODIN;
                        cmdODINserivce.CommandText = strQuery;
                        cmdODINserivce.Parameters.Clear();
                        cmdODINserivce.Parameters.AddWithValue("@FundType", iFundType);
                        cmdODINserivce.Parameters.AddWithValue("@IntMemberCode", strIntMemberCode);
                        cmdODINserivce.Parameters.AddWithValue("@Amount", dAmount);
                        cmdODINserivce.Parameters.AddWithValue("@TransactionRefNo", strTransactionRefNo);
                        cmdODINserivce.Parameters.AddWithValue("@FAMode", strFAmode);
                        cmdODINserivce.Parameters.AddWithValue("@ClientCode", strClientCode);
                        if (strFAmode == "FA")
                        {
                            cmdODINserivce.Parameters.AddWithValue("@Periodicity", Convert.ToInt64(strPeriodicity));
                        }

                        // The manager-side insert comes first; if it throws, the catch skips the
                        // PG flag update below.
                        cmdODINserivce.ExecuteNonQuery();
                        connODIN.Close();

                        // Marks the request in the PG database with the status and periodicity
                        // from the packet.
                        strQuery = "Exec stp_PGUpdateBankRequestFlag @TransactionRefNo, @StatusFlag, @Periodicity";
                        connPG.Open();
                        cmdPgserivce.Connection = connPG;
                        cmdPgserivce.CommandText = strQuery;
                        cmdPgserivce.Parameters.Clear();
                        cmdPgserivce.Parameters.AddWithValue("@TransactionRefNo", strTransactionRefNo);
                        cmdPgserivce.Parameters.AddWithValue("@StatusFlag", strStatusFlag);
                        cmdPgserivce.Parameters.AddWithValue("@Periodicity", Convert.ToInt64(strPeriodicity));

                        cmdPgserivce.ExecuteNonQuery();
                        connPG.Close();
                    }
                }
                else if (strProduct == "DP")
                {
                    // Same offsets as the DP lookup in CheckBankRequestFlag, so both calls
                    // identify the same investor.
                    string strUlInvestorId = System.Text.Encoding.ASCII.GetString(baData, 106 + intAddPacketLength + intAddPacketLength, 16).TrimStart('\0').TrimEnd('\0');
                    string strUlInvestorBOId = System.Text.Encoding.ASCII.GetString(baData, 122 + intAddPacketLength + intAddPacketLength, 16).TrimStart('\0').TrimEnd('\0');
                    string strUlInvestorIdentificationNumber = System.Text.Encoding.ASCII.GetString(baData, 138 + intAddPacketLength + intAddPacketLength, 14).TrimStart('\0').TrimEnd('\0');

                    // Five positional parameters in the order the procedure declares them.
                    strQuery = "Exec stp_DPUpdateResponseStatus @InvestorId, @InvestorBOId, @InvestorIdentificationNumber, ";
                    strQuery = strQuery + "@TransactionRefNo, @StatusFlag";

                    connDP.Open();
                    cmdDPserivce.Connection = connDP;
                    cmdDPserivce.CommandText = strQuery;
                    cmdDPserivce.Parameters.Clear();
                    cmdDPserivce.Parameters.AddWithValue("@InvestorId", strUlInvestorId);
                    cmdDPserivce.Parameters.AddWithValue("@InvestorBOId", strUlInvestorBOId);
                    cmdDPserivce.Parameters.AddWithValue("@InvestorIdentificationNumber", strUlInvestorIdentificationNumber);
                    cmdDPserivce.Parameters.AddWithValue("@TransactionRefNo", strTransactionRefNo);
                    cmdDPserivce.Parameters.AddWithValue("@StatusFlag", strStatusFlag);

                    cmdDPserivce.ExecuteNonQuery();
                    connDP.Close();
                }
            }
            catch (Exception exp)
            {
                // Logged without the grid; the caller has no way to see the failure.
                PublishLog("NetNetService.cs", "UpdateBankRequestFlag", exp.ToString(), EventType.Error, "", false);
            }
            finally
            {
                // Closes any of the three shared connections left open by an exception part-way
                // through.
                if (connODIN.State == ConnectionState.Open)
                {
                    connODIN.Close();
                }
                if (connPG.State == ConnectionState.Open)
                {
                    connPG.Close();
                }
                if (connDP.State == ConnectionState.Open)
                {
                    connDP.Close();
                }
            }
        }
        #endregion Manager Disconnect

        #region ProcessPendingQueue
        #region ProcessPendingQueue using Thread
        /// <summary>
        /// Dedicated-thread entry; like SendData, it passes an unused empty DataTable to the object
        /// overload.
        /// </summary>
        private void ProcessPendingQueue()
        {
            DataTable dt = new DataTable();
            ProcessPendingQueue(dt);
        }
        #endregion ProcessPendingQueue using Thread

        #region ProcessPendingQueue using Threadpool
        /// <summary>
        /// Moves each pending packet unchanged back onto the main queue, where SendData routes it
        /// again by its prefix. A packet that keeps failing cycles between the two queues until it
        /// is sent or the service stops. When the pending queue is empty the loop sleeps for the
        /// PENDING_QUEUE_SLEEPINTERVAL app setting.
        /// </summary>
        public void ProcessPendingQueue(Object obj)
        {
            try
            {

                while (bContinue)
                {
                    try
                    {
                        if (qwPendingData.IsDataAvailable)
                        {
                            byte[] baData = qwPendingData.ReadToByte();
                            // The packet is written back whole, prefix included, since SendData
                            // needs the IP to route it.
                            qrSendData.WriteMessage(baData);
                        }
                        else
                        {
                            // The setting is read on every empty poll; a missing key gives
                            // Convert.ToInt32(null), which is 0, so the loop then only yields
                            // between polls.
                            Thread.Sleep(Convert.ToInt32(ConfigurationManager.AppSettings["PENDING_QUEUE_SLEEPINTERVAL"]));
                        }
                    }
                    catch (Exception exp)
                    {
                        // Same lock as the error logging in SendData.
                        lock (lwAppLog)
                        {
                            PublishLog("NetNetService.cs", "ProcessPendingQueue", exp.ToString(), EventType.Error, "", false);
                        }
                    }
                }

            }
            catch (Exception exp)
            {
                // Reached only if something outside the inner try throws; the pending loop then
                // ends.
                PublishLog("NetNetService.cs", "ProcessPendingQueue", exp.StackTrace, EventType.Error, "", false);
            }
        }
        #endregion ProcessPendingQueue using Threadpool
        #endregion ProcessPendingQueue

        #region Stop Service
        /// <summary>
        /// To Stop the Service
        /// </summary>
        private void StopService()
        {
            // Stops the loops, tells the database the service stopped, and deinitializes every
            // manager connection. bServiceStopped is set only at the very end, so if any step
            // throws, a later call runs everything again.
            try
            {
                if (!bServiceStopped)
                {
                    // Cleared first, so both loops wind down after their current pass even if the
                    // database call below fails.
                    bContinue = false;

                    //To Update the Service Status as Stopped in DB So that Controller can take the call which is stopped
                    string strQuery = "";
                    strQuery = "Exec stp_PGServiceStopped";

                    // Uses connWA, which the finally block closes if the procedure throws.
                    connWA.Open();
                    // A command of its own: the send thread may be using cmdPgserivce right now.
                    SqlCommand cmdStop = new SqlCommand(strQuery, connWA);

                    cmdStop.ExecuteNonQuery();
                    connWA.Close();

                    // Null when Start never ran, and then there is nothing to deinitialize.
                    if (htManagerDetails != null)
                    {
                        foreach (String strMgrIp in htManagerDetails.Keys)
                        {
                            OMSConnect objManagerInfo = (OMSConnect)htManagerDetails[strMgrIp];
                            // An exception from one connection skips the remaining ones and leaves
                            // bServiceStopped false.
                            objManagerInfo.DeInitialize();
                        }
                    }
                    // From here on, PublishLog and UpdatelistofActiveManager do nothing, and
                    // further StopService calls return at once.
                    bServiceStopped = true;
                }
            }
            catch (Exception exp)
            {
                PublishLog("NetNetService.cs", "StopService", exp.StackTrace, EventType.Error, "", false);
            }
            finally
            {
                // Closes connWA when the stop procedure or a DeInitialize call threw after it was
                // opened.
                if (connWA.State == ConnectionState.Open)
                {
                    connWA.Close();
                }
            }
        }
        /// <summary>
        /// To invoke the Stop Service Function
        /// </summary>
        private void btnStop_Click(object sender, EventArgs e)
        {
            try
            {
                // Disabled first so a second click cannot start a second stop while this one runs.
                btnStop.Enabled = false;
                // Logged before StopService because once the stop completes PublishLog writes
                // nothing.
                PublishLog("NetNetService.cs", "StopService", "NetNetService stopped", EventType.Information, "", true);
                StopService();
            }
            catch (Exception exp)
            {
                PublishLog("NetNetService.cs", "btnStop_Click", exp.StackTrace, EventType.Error, "", false);
            }
        }
        #endregion Stop Service

        /// <summary>
        /// Stops the service and then closes the form, which raises FormClosing; that handler calls
        /// StopService again, which returns at once when the first call completed.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            StopService();
            this.Close();
        }

        /// <summary>
        /// Asks for confirmation: Yes stops the service and cancels the token so queued grid
        /// updates stop touching the closing form; No sets e.Cancel and keeps the form open.
        /// </summary>
        private void NetNetService_FormClosing(object sender, FormClosingEventArgs e)
        {

            DialogResult dlgResult = MessageBox.Show("Are you sure you want to exit", "NetNetService", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1);

            if (dlgResult == DialogResult.Yes)
            {
                StopService();
                // Null when the Load handler failed before creating the source.
                if (cancelTokensrc != null)
                {
                    cancelTokensrc.Cancel();
                }
            }
            else
            {
                e.Cancel = true;
            }
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Writes the shared static flag that the worker threads read on each check, so a change
        /// takes effect from their next packet.
        /// </summary>
        private void chkLogEnabled_CheckedChanged(object sender, EventArgs e)
        {
            if (chkLogEnabled.Checked)
            {
                strLogEnabled = "Y";
            }
            else
            {
                strLogEnabled = "N";
            }
        }
      
    }
}
