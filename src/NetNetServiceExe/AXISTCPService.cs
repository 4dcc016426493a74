/*
 * Connects a byte-message queue to a TCP link from a Windows Forms window. The Connect button
 * opens the link and starts worker threads. SendData reads queue messages at fixed byte offsets,
 * builds length-prefixed packets and writes them to the stream. ReceiveData splits incoming bytes
 * into replies and hands each one to ParseAXISResponse, which stores balances through a stored
 * procedure; HeartBeat sends a dummy inquiry on a timer, and KeepAlive watches the OS connection
 * table and reconnects after a drop. The threads share tcpClient, nsClient, bContinue and the
 * current-thread fields, and every packet write holds objWriteLock. The Load handler builds the
 * fixed headers and the product map that every packet reads, and settings are re-read on each
 * connect.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net.NetworkInformation;

using Microsoft.Practices.EnterpriseLibrary.Data;

using PaymentGateway.QueueReaderWriter;
using FT.GenericBL;

namespace NetNetServiceExe
{
    /// <summary>
    /// The form owns all of the connection state. Worker threads read and set its fields directly,
    /// and the only lock in use is the one around stream writes.
    /// </summary>
    public class AXISTCPService : Form
    {
        /// <summary>
        /// File log that gets every PublishLog message. It is also written to directly where a
        /// message should not reach the on-screen list. It writes under a fixed folder with a fixed
        /// file prefix.
        /// </summary>
        private MessageLogWriter mlwErrorLog;
        /// <summary>
        /// Queue of raw byte messages, opened in the Load handler. SendData is the only code here
        /// that reads from it, taking one message per pass.
        /// </summary>
        private QueueReaderWriter qrSendData;

        private int intThreadCount;
        /// <summary>
        /// Requests whose stream write failed while the link was down. SendData takes them from the
        /// front before it reads the queue and adds new failures at the end, so a request that
        /// fails twice moves behind any others already waiting.
        /// </summary>
        private List<byte[]> lstPendingQueues = new List<byte[]>();

        /// <summary>
        /// Milliseconds SendData sleeps when it has nothing to send or the link is not connected.
        /// Read from configuration in the Load handler.
        /// </summary>
        private int intThreadSleepInterval;

        private bool bServiceStopped;
        /// <summary>
        /// Cancelled only when the operator confirms closing the form. Queued grid-log tasks then
        /// skip the UI update, so none of them calls Invoke on a control being torn down.
        /// </summary>
        private CancellationTokenSource cancelTokensrc;
        private CancellationToken cancelToken;

        /// <summary>
        /// The current connection. A successful connect replaces it and a manual disconnect sets it
        /// to null. It keeps pointing at a dropped client while KeepAlive retries, and KeepAlive
        /// reads its local endpoint to detect a drop.
        /// </summary>
        private TcpClient tcpClient;
        /// <summary>
        /// Stream of tcpClient. SendData and the heartbeat code write to it under objWriteLock, and
        /// ReceiveData polls it.
        /// </summary>
        private NetworkStream nsClient;

        /// <summary>
        /// Each worker loop runs only while its thread is the one stored in its field. StopThreads
        /// clears these fields so that a new set can be started without stopping the old threads by
        /// force.
        /// </summary>
        private Thread thSend;
        private Thread thKeepAlive;
        private Thread thReceive;
        private Thread thHeartBeat;
        /// <summary>
        /// Loop condition for the send, receive and heartbeat threads. KeepAlive clears it on a
        /// drop; a loop whose thread is no longer the one in thSend, thReceive or thHeartBeat ends
        /// too, so a loop still asleep when the reconnect sets it again does not run on.
        /// </summary>
        private bool bContinue;
        /// <summary>
        /// KeepAlive sets this before it runs the disconnect path, so btnDisconnect_Click and
        /// StopService leave the stream open and Connect disabled. ConnectToAXIS clears it just
        /// before it opens the new link.
        /// </summary>
        private bool bIsReconnectAttempt;

        /// <summary>
        /// Held while a packet is written, so the send thread and a heartbeat never interleave
        /// their bytes on the stream.
        /// </summary>
        private readonly object objWriteLock = new object();

        private DataSet dsAXISTCPServiceConfig = new DataSet();
        /// <summary>
        /// Database for the connection-status and response stored procedures. It is created in the
        /// Load handler from the shared connection-string setting.
        /// </summary>
        private Database dbPG;

        protected DnsEndPoint objEndPoint;
        protected SocketAsyncEventArgs objSendEventArgs;

        private System.ComponentModel.IContainer components;
        private Button btnConnect;
        private Button btnDisconnect;
        public ListView lstMessage;
        private ColumnHeader colMessages;
        private Button btnClose;
        private Label lblStatus;
        private TextBox txtStatus;
        private Label lblPort;
        private Label lblIPAddress;
        private TextBox txtIPAddress;
        private TextBox txtPort;
        private Button btnHeartBeat;

        /// <summary>
        /// Fixed 16-byte blocks placed between the length prefix and the body of each packet. They
        /// are filled once in the Load handler and after that only read, so the sending threads can
        /// share them.
        /// </summary>
        private byte[] baBalInquiryHeader = new byte[16];
        private byte[] baBlockUnBlockHeader = new byte[16];
        private byte[] baHeartBeatHeader = new byte[16];

        /// <summary>
        /// Settings copied from PGConfigManager by LoadSettings on each connect. They are static,
        /// so every instance of this form shares them, and they stay empty strings until the first
        /// connect.
        /// </summary>
        private static string PG_AXIS_REQUEST_MESSAGE_ID = string.Empty;
        private static string PG_AXIS_REQUEST_HEARTBEAT_MESSAGE_ID = string.Empty;
        private static string PG_AXIS_FUNCTION_CODE = string.Empty;
        private static string PG_AXIS_HEARTBEAT_FUNCTION_CODE = string.Empty;
        private static string PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE = string.Empty;
        private static string PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER = string.Empty;
        private static string PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID = string.Empty;
        private static string PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION = string.Empty;
        private static string PG_AXIS_DC_CONTROLLER_ID = string.Empty;
        private static string PG_AXIS_HEARTBEAT_DC_CONTROLLER_ID = string.Empty;
        private static string PG_AXIS_CURR_CODE = string.Empty;
        private static string PG_AXIS_BALANCE_INQUIRY_MESSAGETYPE = string.Empty;
        private static string PG_AXIS_BLOCK_MESSAGETYPE = string.Empty;
        private static string PG_AXIS_UNBLOCK_MESSAGETYPE = string.Empty;
        private static string PG_AXIS_BLOCKID_REASON_CODE = string.Empty;
        private static string PG_AXIS_BLOCKID_ACTIONTYPE = string.Empty;
        private static string PG_AXIS_BLOCKID_REMARKS_FOR_BLOCK = string.Empty;
        private static string PG_AXIS_BLOCKID_REMARKS_FOR_UNBLOCK = string.Empty;
        private static string PG_AXIS_BLOCK_EXPIRY_DATE = string.Empty;

        private static string PG_AXIS_BALANCE_INQUIRY_REQUEST_ID = string.Empty;
        private static string PG_AXIS_FUND_HOLD_REQUEST_ID = string.Empty;
        private static string PG_AXIS_FUND_RELEASE_REQUEST_ID = string.Empty;
        private static string PG_AXIS_HEARTBEAT_REQUEST_ID = string.Empty;

        /// <summary>
        /// Milliseconds between heartbeat packets. This starting value applies only until
        /// LoadSettings overwrites it with the configured one.
        /// </summary>
        private static int PG_AXIS_HEARTBEAT_REQUEST_INTERVAL = 600000;//10 minutes

        /// <summary>
        /// Maps a product id to a block id. It is filled once in the Load handler, and
        /// FormatReservedField125 reads it for every request that names a product.
        /// </summary>
        private Dictionary<string, string> dProductBlockId = new Dictionary<string, string>();


        /// <summary>
        /// Builds the controls, then opens the file log before the Load handler can log anything,
        /// since PublishLog writes to the file on every call.
        /// </summary>
        public AXISTCPService()
        {
            InitializeComponent();
            this.mlwErrorLog = new MessageLogWriter(@"C:\AXIS", "AXISTCP_", true);
        }

        /// <summary>
        /// Runs once, when the form first shows. It reads the thread settings, shows the configured
        /// host and port in the read-only boxes, opens the queue and database, fills the three
        /// packet headers and loads the product map. An exception at any step skips the remaining
        /// steps, leaves their fields unset and is logged to the grid.
        /// </summary>
        private void AXISTCPService_Load(object sender, EventArgs e)
        {
            try
            {
                btnConnect.Focus();
                btnDisconnect.Enabled = false;
                btnHeartBeat.Enabled = false;

                // Workers such as KeepAlive and StopService set control properties like
                // txtStatus.BackColor from their own threads. With this check off, WinForms does
                // not raise its cross-thread InvalidOperationException for those calls.
                Control.CheckForIllegalCrossThreadCalls = false;
                // Convert.ToInt32 throws on a non-numeric setting, which ends the Load handler at
                // this step.
                intThreadCount = Convert.ToInt32(PGConfigManager.PG_THREAD_COUNT);
                intThreadSleepInterval = Convert.ToInt32(PGConfigManager.PG_THREAD_SLEEP_INTERVAL);

                cancelTokensrc = new CancellationTokenSource();
                cancelToken = cancelTokensrc.Token;
                txtIPAddress.Text = PGConfigManager.PG_AXIS_TCP_IP_ADDRESS;
                txtPort.Text = Convert.ToString(PGConfigManager.PG_AXIS_TCP_IP_PORT);
                
                // Messages are read as raw bytes because SendData picks its fields out by byte
                // offset.
                qrSendData = new QueueReaderWriter(PGConfigManager.PG_AXIS_READ_QUEUEPATH, MessageFormat.Bytes);
                dbPG = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING);

                // The headers are filled in place, and the returned arrays are those same fields,
                // so the return values need not be kept.
                SetBalanceInquiry128BitHeader();
                SetBlockUnBlock128BitHeader();
                SetHeartBeat128BitHeader();

                // PopulateProductBlockId logs and rethrows, so a failed lookup is logged twice:
                // once there and once by the catch below.
                PopulateProductBlockId();
            }
            catch (Exception ex)
            {
                this.PublishLog("AXISTCPService.cs", "AXISTCPService_Load", ex.ToString(), EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// Writes one log message to the file and, when bDisplayInGrid is set, adds a timestamped,
        /// coloured line to the grid. The file write happens on the calling thread. The grid update
        /// runs on a pool task that marshals to the UI thread, so callers never wait for the UI. An
        /// exception here goes only to the file log and never back to the caller.
        /// </summary>
        private void PublishLog(string strClassName, string strFunctionName, string strMessage, EvtType evtType, string strManagerIP = "", bool bDisplayInGrid = false)
        {
            try
            {
                if (!bServiceStopped)
                {
                    // Only Error and Warning keep their kind in the file. Every other event kind,
                    // including the heartbeat and request kinds, is written as Information.
                    MessageType msgType = MessageType.Information;
                    if (evtType == EvtType.Error)
                        msgType = MessageType.Error;
                    else if (evtType == EvtType.Warning)
                        msgType = MessageType.Warning;

                    // Invoke blocks until the UI thread runs the delegate. Calling it from a pool
                    // task keeps a UI-thread caller from waiting on itself and keeps worker
                    // threads from stalling on a busy UI.
                    Task.Factory.StartNew(() =>
                    {
                        // Once closing is confirmed the token is cancelled. A task already running
                        // then skips the Invoke, and a task not yet started is not run at all.
                        if (!cancelToken.IsCancellationRequested)
                        {
                            lstMessage.Invoke(new Action(() =>
                            {
                                if (bDisplayInGrid)
                                {
                                    ListViewItem lvItem = new ListViewItem();
                                    // With a manager address the line reads "time : address :
                                    // message"; without one it reads "time : message".
                                    if (string.IsNullOrEmpty(strManagerIP))
                                        lvItem.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " : " + strMessage;
                                    else
                                        lvItem.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " : " + strManagerIP + " : " + strMessage;

                                    if (evtType == EvtType.Information)
                                        lvItem.ForeColor = Color.Blue;
                                    else if (evtType == EvtType.Error)
                                    {
                                        lvItem.ForeColor = Color.Red;
                                    }
                                    else if (evtType == EvtType.Warning)
                                    {
                                        lvItem.ForeColor = Color.Brown;
                                    }
                                    else if (evtType == EvtType.HeartBeat)
                                        lvItem.ForeColor = Color.DarkViolet;

                                    else if (evtType == EvtType.BalanceInquiry)
                                        lvItem.ForeColor = Color.DarkGreen;
                                    else if (evtType == EvtType.FundHold)
                                        lvItem.ForeColor = Color.DarkTurquoise;
                                    else if (evtType == EvtType.FundRelease)
                                        lvItem.ForeColor = Color.DarkOrange;

                                    // Inserting at index 0 keeps the newest line at the top of the
                                    // grid.
                                    lstMessage.Items.Insert(0, lvItem);
                                }
                            }));
                        }
                    }, cancelToken);

                    mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "PublishLog", strMessage, msgType);
                }
            }
            catch (Exception ex)
            {
                mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "PublishLog", ex.ToString(), MessageType.Error);
            }
        }

        /// <summary>
        /// Copies the protocol settings into the static fields that are used to build packets. It
        /// runs on every connect and reconnect, so changed configuration values are taken up then.
        /// An exception stops the copy part way through, and the later fields keep their earlier
        /// values.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                PG_AXIS_REQUEST_MESSAGE_ID = PGConfigManager.PG_AXIS_REQUEST_MESSAGE_ID;
                PG_AXIS_REQUEST_HEARTBEAT_MESSAGE_ID = PGConfigManager.PG_AXIS_REQUEST_HEARTBEAT_MESSAGE_ID;
                PG_AXIS_FUNCTION_CODE = PGConfigManager.PG_AXIS_FUNCTION_CODE;
                PG_AXIS_HEARTBEAT_FUNCTION_CODE = PGConfigManager.PG_AXIS_HEARTBEAT_FUNCTION_CODE;
                PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE = PGConfigManager.PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE;
                PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER = PGConfigManager.PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER;
                PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID = PGConfigManager.PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID;
                // PadRight only widens. A configured id longer than 16 characters is kept whole,
                // and every packet grows by the excess.
                PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID = PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID.PadRight(16, ' ');

                PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION = PGConfigManager.PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION;
                // Same rule as the terminal id, with a width of 15.
                PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION = PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION.PadRight(15, ' ');
                // The currency code is fixed here and is not read from configuration.
                PG_AXIS_CURR_CODE = "INR";
                PG_AXIS_DC_CONTROLLER_ID = PGConfigManager.PG_AXIS_DC_CONTROLLER_ID;
                PG_AXIS_HEARTBEAT_DC_CONTROLLER_ID = PGConfigManager.PG_AXIS_HEARTBEAT_DC_CONTROLLER_ID;
                PG_AXIS_BALANCE_INQUIRY_MESSAGETYPE = PGConfigManager.PG_AXIS_BALANCE_INQUIRY_MESSAGETYPE;
                PG_AXIS_BLOCK_MESSAGETYPE = PGConfigManager.PG_AXIS_BLOCK_MESSAGETYPE;
                PG_AXIS_UNBLOCK_MESSAGETYPE = PGConfigManager.PG_AXIS_UNBLOCK_MESSAGETYPE;

                PG_AXIS_BLOCKID_REASON_CODE = PGConfigManager.PG_AXIS_BLOCKID_REASON_CODE;
                PG_AXIS_BLOCKID_ACTIONTYPE = PGConfigManager.PG_AXIS_BLOCKID_ACTIONTYPE;
                PG_AXIS_BLOCKID_REMARKS_FOR_BLOCK = PGConfigManager.PG_AXIS_BLOCKID_REMARKS_FOR_BLOCK;
                PG_AXIS_BLOCKID_REMARKS_FOR_UNBLOCK = PGConfigManager.PG_AXIS_BLOCKID_REMARKS_FOR_UNBLOCK;
                PG_AXIS_BLOCK_EXPIRY_DATE = PGConfigManager.PG_AXIS_BLOCK_EXPIRY_DATE;
                PG_AXIS_BALANCE_INQUIRY_REQUEST_ID = PGConfigManager.PG_AXIS_BALANCE_INQUIRY_REQUEST_ID;
                PG_AXIS_FUND_HOLD_REQUEST_ID = PGConfigManager.PG_AXIS_FUND_HOLD_REQUEST_ID;
                PG_AXIS_FUND_RELEASE_REQUEST_ID = PGConfigManager.PG_AXIS_FUND_RELEASE_REQUEST_ID;
                PG_AXIS_HEARTBEAT_REQUEST_ID = PGConfigManager.PG_AXIS_HEARTBEAT_REQUEST_ID;
                PG_AXIS_HEARTBEAT_REQUEST_INTERVAL = PGConfigManager.PG_AXIS_HEARTBEAT_REQUEST_INTERVAL;
                
            }
            catch (Exception ex)
            {
                this.PublishLog("AXISTCPService.cs", "LoadSettings", ex.ToString(), EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// Opens the link and starts the workers. bReconnect is true only when KeepAlive calls in
        /// through Reconnect; that keeps the start-up log lines quiet and leaves KeepAlive itself
        /// running. On success it marks the link as up in the database, and any exception is
        /// rethrown for the caller to handle.
        /// </summary>
        private void ConnectToAXIS(bool bReconnect)
        {
            try
            {
                // The buttons switch before the connect attempt, so they already show the
                // connected state while the TcpClient constructor blocks.
                btnConnect.Enabled = false;
                btnDisconnect.Enabled = true;
                btnHeartBeat.Enabled = true;

                // From the first connect on, SendData and ReceiveData write their optional
                // per-request log lines.
                strAXISLogEnabled = "Y";
                // Clears the old thread references so StartThreads creates new Thread objects, on a
                // reconnect and on a Connect after Disconnect alike. An old loop that is still
                // asleep ends when it wakes, as its thread is no longer the current one.
                StopThreads();

                if (!bReconnect)
                {
                    this.PublishLog("AXISTCPService.cs", "btnConnect_Click", "AXIS Service started...", EvtType.Information, "", true);
                }
                LoadSettings();
                if (!bReconnect)
                {
                    this.PublishLog("AXISTCPService.cs", "btnConnect_Click", "Settings loaded successfully...", EvtType.Information, "", true);
                }
                // Cleared before the connect attempt, so after a failed reconnect it stays false
                // until KeepAlive sets it again on its next pass.
                bIsReconnectAttempt = false;
                // Blocks until the host accepts the connection or refuses it. On failure nothing
                // below runs, bContinue stays false and tcpClient keeps the dropped client, which
                // KeepAlive checks again.
                TcpClient tcpDropped = tcpClient;
                tcpClient = new TcpClient(txtIPAddress.Text, Convert.ToInt32(txtPort.Text));
                nsClient = tcpClient.GetStream();
                // The dropped link's client, left open by StopService, is closed with its stream.
                if (tcpDropped != null)
                    tcpDropped.Close();
                // Green shows a live link. StopService and the catch blocks in btnConnect_Click
                // and Reconnect set it back to red.
                txtStatus.BackColor = Color.Green;
                this.PublishLog("AXISTCPService.cs", "btnConnect_Click", "AXIS TCP/IP socket connected on " + txtIPAddress.Text + " : " + txtPort.Text, EvtType.Information, "", true);

                // Set only after the stream exists, because the loops started next read nsClient
                // at once.
                bContinue = true;

                StartThreads(bReconnect);
                // The link is recorded as up only after the threads have been started.
                UpdateAXISTCPConnectionDetails(true);
            }
            catch (Exception ex)
            {
                // Rethrowing sends the exception to btnConnect_Click or Reconnect. Both mark the
                // link as down and log the message.
                throw ex;
            }
        }

        /// <summary>
        /// Creates and starts each worker thread if needed. On a reconnect, KeepAlive is not
        /// restarted, because it is the thread doing the reconnect and is still running; on a
        /// Connect it is started only when no KeepAlive thread is alive. KeepAlive and HeartBeat
        /// are background threads, so neither keeps the process alive once the form has closed.
        /// </summary>
        private void StartThreads(bool bReconnect)
        {
            try
            {
                // A thread that has started but is asleep is in WaitSleepJoin, not Running, so
                // calling Start on it would throw. This code relies on StopThreads having cleared
                // the fields first, which ConnectToAXIS does, so each field here is new and
                // Unstarted.
                if (thSend == null)
                    thSend = new Thread(new ThreadStart(SendData));
                if (thSend.ThreadState != System.Threading.ThreadState.Running)
                    thSend.Start();

                if (!bReconnect)
                {
                    if (thKeepAlive == null || !thKeepAlive.IsAlive)
                    {
                        thKeepAlive = new Thread(new ThreadStart(KeepAlive));
                        thKeepAlive.IsBackground = true;
                        thKeepAlive.Start();
                    }
                }

                // The SendData and ReceiveData threads keep the default foreground setting, so the
                // process does not exit until both loops have ended.
                if (thReceive == null)
                    thReceive = new Thread(new ThreadStart(ReceiveData));
                if (thReceive.ThreadState != System.Threading.ThreadState.Running)
                    thReceive.Start();

                if (thHeartBeat == null)
                    thHeartBeat = new Thread(new ThreadStart(HeartBeat)) { IsBackground = true };
                if (thHeartBeat.ThreadState != System.Threading.ThreadState.Running)
                    thHeartBeat.Start();
            }
            catch (Exception ex)
            {
                // A failure to start a thread is written only to the file, so the window still
                // shows the link as connected even if a worker did not start.
                mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "StartThreads", ex.ToString(), MessageType.Error);
            }
        }

        /// <summary>
        /// thKeepAlive is not cleared, so the watcher keeps running across reconnects and manual
        /// disconnects. The attribute asks callers for thread-control permission under code access
        /// security.
        /// </summary>
        [System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.Demand, ControlThread = true)]
        private void StopThreads()
        {
            try
            {
                thSend = null;
                thReceive = null;
                thHeartBeat = null;
            }
            catch (Exception ex)
            {
                mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "StopThreads", ex.ToString(), MessageType.Error);

            }
        }

        /// <summary>
        /// Handles the Connect button. On failure it shows red, records the link as down and
        /// re-enables Connect so the operator can try again.
        /// </summary>
        private void btnConnect_Click(object sender, EventArgs e)
        {
            try
            {
                this.ConnectToAXIS(false);
            }
            catch (Exception ex)
            {
                txtStatus.BackColor = Color.Red;

                this.UpdateAXISTCPConnectionDetails(false);
                btnConnect.Enabled = true;
                this.PublishLog("AXISTCPService.cs", "btnConnect_Click", ex.Message, EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// The reconnect path used by KeepAlive. On failure it marks the link as down and logs the
        /// message, but it leaves Connect disabled because KeepAlive keeps retrying on its own.
        /// </summary>
        private void Reconnect()
        {
            try
            {
                this.ConnectToAXIS(true);
            }
            catch (Exception ex)
            {
                txtStatus.BackColor = Color.Red;

                this.UpdateAXISTCPConnectionDetails(false);
                this.PublishLog("AXISTCPService.cs", "Reconnect", ex.Message, EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// Builds the account field from the institution code, eight spaces, the first three
        /// characters of the account, five spaces and the whole account, padded on the right to 38.
        /// A six-character code and a 15-digit account give 6+8+3+5+15 = 37 characters plus one pad
        /// space. The literal "38" written just before this field in each packet equals that width.
        /// </summary>
        private string FormatAccountNo(string strAccNo)
        {
            try
            {
                return (PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE + "        " + strAccNo.Substring(0, 3) + "     " + strAccNo).PadRight(38, ' ');
            }
            catch
            {
                // An account shorter than three characters makes Substring throw, and the field is
                // then empty. A result longer than 38 characters is not cut.
                return "";
            }
        }

        /// <summary>
        /// Builds the trailing reserved field from a message type and a block reason code. The
        /// branch is chosen first by request type, so every balance inquiry, the heartbeat
        /// included, gets the short form. Only other requests look at the hold/release flag, and a
        /// flag other than P or N gives an empty field.
        /// </summary>
        private string FormatReservedField125(string strRequestType, string strHoldReleaseFlag, string strProductCode = "")
        {
            try
            {
                var strBlockReasonCode = PG_AXIS_BLOCKID_REASON_CODE;

                // Looks the product up in the map. When the product is not there, the configured
                // default code stays.
                if (strProductCode != "" && dProductBlockId.ContainsKey(strProductCode))
                    strBlockReasonCode = dProductBlockId[strProductCode];

                mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "FormatReservedField125", " Product :" + strProductCode + " Block Id: " + strBlockReasonCode, MessageType.Information);
                // The code put into the field is the one GenericMethods.FindDictionaryVal returns
                // for the product, and it replaces the value chosen above. The two log lines
                // around this call show both values.
                strBlockReasonCode = GenericMethods.FindDictionaryVal(dProductBlockId, strProductCode);
                mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "FormatReservedField125", " Product :" + strProductCode + "Block Id: " + strBlockReasonCode, MessageType.Information);

                string strReservedField = "";

                if (strRequestType == PG_AXIS_BALANCE_INQUIRY_REQUEST_ID)
                {
                    strReservedField = PG_AXIS_BALANCE_INQUIRY_MESSAGETYPE + strBlockReasonCode;
                    // The short form is padded to 17 characters and prefixed with "017", the same
                    // number as its width. That gives 20 characters when the content fits.
                    strReservedField = "017" + strReservedField.PadRight(17, ' ');
                }
                else if (strHoldReleaseFlag == "P")
                {
                    strReservedField = PG_AXIS_BLOCK_MESSAGETYPE + strBlockReasonCode + " " + PG_AXIS_BLOCKID_ACTIONTYPE + "               "
                        + strBlockReasonCode + " " + PG_AXIS_BLOCKID_REMARKS_FOR_BLOCK + "                                     " + PG_AXIS_BLOCK_EXPIRY_DATE;
                    // The hold form, selected by flag P, is padded to 91 characters and prefixed
                    // with "091", giving 94 characters when the content fits.
                    strReservedField = "091" + strReservedField.PadRight(91, ' ');
                }
                else if (strHoldReleaseFlag == "N")
                {
                    strReservedField = PG_AXIS_UNBLOCK_MESSAGETYPE + strBlockReasonCode + " " + PG_AXIS_BLOCKID_ACTIONTYPE + "               "
                        + strBlockReasonCode + " " + PG_AXIS_BLOCKID_REMARKS_FOR_UNBLOCK + "                            " + PG_AXIS_BLOCK_EXPIRY_DATE;
                    // The release form, selected by flag N, has the same width. It differs from
                    // the hold form in its message type, its remarks and the run of spaces after
                    // them.
                    strReservedField = "091" + strReservedField.PadRight(91, ' ');
                }

                return strReservedField;
            }
            catch
            {
                // Any exception yields an empty field, and the packet is still built and sent
                // without it.
                return "";
            }
        }

        /// <summary>
        /// Queue consumer. Each message is read before it is parsed, so a message that fails to
        /// parse is logged and not retried; one whose write fails because the link is down is
        /// kept and sent first once the link is back. An empty queue waits intThreadSleepInterval
        /// milliseconds before polling again.
        /// </summary>
        private void SendData()
        {
            try
            {
                while (bContinue && thSend == Thread.CurrentThread)
                {
                    byte[] btData = null;
                    try
                    {
                        // A request whose write failed on a lost link is sent before the queue's.
                        // While the link is known to be down (checked after the queue's wait)
                        // nothing is taken, as after an empty queue.
                        if ((lstPendingQueues.Count > 0 || qrSendData.IsDataAvailable) && tcpClient != null && tcpClient.Connected)
                        {
                            // Pending requests go first, one per pass, oldest first.
                            if (lstPendingQueues.Count > 0)
                            {
                                btData = lstPendingQueues[0];
                                lstPendingQueues.RemoveAt(0);
                            }
                            else
                                btData = qrSendData.ReadToByte();
                            if (strAXISLogEnabled == "Y")
                                PublishLog("AXISTCPService.cs", "SendData", " Start ", EvtType.BalanceInquiry, "", true);
                            // Queue message layout by byte offset: code at 0–9, amount at 50–69,
                            // reference at 70–89, account at 90–109, hold/release flag at 110–119
                            // and product at 120–129. Bytes 10–49 are not read. Each field is
                            // ASCII with trailing NULs trimmed, and a message shorter than 130
                            // bytes makes GetString throw into the catch below.
                            string strMsgCode = System.Text.Encoding.ASCII.GetString(btData, 0, 10).TrimEnd(new Char[] { '\0' });
                            string strAmt = System.Text.Encoding.ASCII.GetString(btData, 50, 20).TrimEnd(new Char[] { '\0' });
                            string strTxnRefNo = System.Text.Encoding.ASCII.GetString(btData, 70, 20).TrimEnd(new Char[] { '\0' });
                            string strPPINumber = System.Text.Encoding.ASCII.GetString(btData, 90, 20).TrimEnd(new Char[] { '\0' });
                            string strHoldReleaseFlag = System.Text.Encoding.ASCII.GetString(btData, 110, 10).TrimEnd(new Char[] { '\0' });
                            string strProductCode = System.Text.Encoding.ASCII.GetString(btData, 120, 10).TrimEnd(new Char[] { '\0' });
                            if (strAXISLogEnabled == "Y")
                                PublishLog("AXISTCPService.cs", "SendData", "strProductCode - " + strProductCode ?? "", EvtType.BalanceInquiry, "", true);

                            // The timestamp and the date go into the packet as text. They come
                            // from two separate reads of the clock.
                            string strDateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                            string strDate = System.DateTime.Now.ToString("yyyyMMdd");

                            // The message code picks the packet kind by comparing it with the
                            // configured request ids.
                            if (strMsgCode == PG_AXIS_BALANCE_INQUIRY_REQUEST_ID)
                            {
                                // This string is built only to be measured. Its 16 placeholder
                                // characters stand in for the 16-byte header that takes their
                                // place in the real packet, and the message id is counted too.
                                string strSendBalInqData = PG_AXIS_REQUEST_MESSAGE_ID + "xxxxxxxxxxxxxxxx" + PG_AXIS_BALANCE_INQUIRY_REQUEST_ID + strTxnRefNo;
                                strSendBalInqData = strSendBalInqData + strDateTime + strDate + PG_AXIS_FUNCTION_CODE + "03" + PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE;
                                strSendBalInqData = strSendBalInqData + "09" + PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER + PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID + PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION;
                                strSendBalInqData = strSendBalInqData + PG_AXIS_CURR_CODE + "38" + this.FormatAccountNo(strPPINumber) + "003" + PG_AXIS_DC_CONTROLLER_ID;
                                strSendBalInqData = strSendBalInqData + this.FormatReservedField125(PG_AXIS_BALANCE_INQUIRY_REQUEST_ID, strHoldReleaseFlag, strProductCode);

                                // The prefix is the four-digit length followed by the message id.
                                // For example, a 2-character id and a 200-character body give
                                // 2+16+200 = 218, written as "0218", which equals the number of
                                // bytes after the four digits. A length above 9999 would be
                                // written with five digits.
                                string strPacketLengthStr = Convert.ToString(strSendBalInqData.Length).PadLeft(4, '0') + PG_AXIS_REQUEST_MESSAGE_ID;
                                byte[] baPacketLengthStr = Encoding.ASCII.GetBytes(strPacketLengthStr);

                                // The real body has the same fields in the same order as the
                                // measured string, without the message id and placeholder, so the
                                // two strings must always be changed together.
                                string strBalInqDataForPack = PG_AXIS_BALANCE_INQUIRY_REQUEST_ID + strTxnRefNo + strDateTime + strDate + PG_AXIS_FUNCTION_CODE;
                                strBalInqDataForPack = strBalInqDataForPack + "03" + PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE + "09" + PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER;
                                strBalInqDataForPack = strBalInqDataForPack + PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID + PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION + PG_AXIS_CURR_CODE + "38";
                                strBalInqDataForPack = strBalInqDataForPack + this.FormatAccountNo(strPPINumber) + "003" + PG_AXIS_DC_CONTROLLER_ID
                                    + this.FormatReservedField125(PG_AXIS_BALANCE_INQUIRY_REQUEST_ID, strHoldReleaseFlag, strProductCode);
                                byte[] baBalInqDataForPack = System.Text.Encoding.ASCII.GetBytes(strBalInqDataForPack);

                                // The packet is the length-and-id prefix, then the header, then
                                // the body, copied end to end; i tracks the write offset.
                                byte[] baBalInqRequest = new byte[baPacketLengthStr.Length + baBalInquiryHeader.Length + baBalInqDataForPack.Length];
                                int i = 0;
                                System.Buffer.BlockCopy(baPacketLengthStr, 0, baBalInqRequest, 0, baPacketLengthStr.Length);
                                i += baPacketLengthStr.Length;
                                System.Buffer.BlockCopy(baBalInquiryHeader, 0, baBalInqRequest, i, baBalInquiryHeader.Length);
                                i += baBalInquiryHeader.Length;
                                System.Buffer.BlockCopy(baBalInqDataForPack, 0, baBalInqRequest, i, baBalInqDataForPack.Length);

                                mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "Balance Inquiry Final Data",
                                    Encoding.ASCII.GetString(baBalInqRequest), MessageType.Information);
                                // If the link has dropped, this throws. The inner catch logs the
                                // error and keeps the request for the next send.
                                lock (objWriteLock)
                                    nsClient.Write(baBalInqRequest, 0, baBalInqRequest.Length);

                                if (strAXISLogEnabled == "Y")
                                    PublishLog("AXISTCPService.cs", "SendData", "Request sent for Balance Inquiry :: Message Code - " + strMsgCode + " :: Transaction Id - " + strTxnRefNo, EvtType.BalanceInquiry, "", true);
                            }
                            else if (strMsgCode == PG_AXIS_FUND_HOLD_REQUEST_ID || strMsgCode == PG_AXIS_FUND_RELEASE_REQUEST_ID)
                            {
                                string strSendBlockData = "", strBlockDataForPack = "";

                                string strReqId = string.Empty;

                                // strReqId ends up equal to strMsgCode in both cases.
                                if (strMsgCode == PG_AXIS_FUND_HOLD_REQUEST_ID)
                                    strReqId = PG_AXIS_FUND_HOLD_REQUEST_ID;
                                else if (strMsgCode == PG_AXIS_FUND_RELEASE_REQUEST_ID)
                                    strReqId = PG_AXIS_FUND_RELEASE_REQUEST_ID;


                                // The amount follows the request id in hold and release packets,
                                // while balance inquiries carry no amount.
                                strSendBlockData = PG_AXIS_REQUEST_MESSAGE_ID + "xxxxxxxxxxxxxxxx" + strReqId + strAmt + strTxnRefNo;
                                strSendBlockData = strSendBlockData + strDateTime + strDate + PG_AXIS_FUNCTION_CODE + "03" + PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE;
                                strSendBlockData = strSendBlockData + "09" + PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER + PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID + PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION;
                                strSendBlockData = strSendBlockData + PG_AXIS_CURR_CODE + "38" + this.FormatAccountNo(strPPINumber) + "003" + PG_AXIS_DC_CONTROLLER_ID;
                                // The measured string passes strMsgCode and the body passes
                                // strReqId. The two are equal, so both strings get the same
                                // reserved field.
                                strSendBlockData = strSendBlockData + this.FormatReservedField125(strMsgCode, strHoldReleaseFlag, strProductCode);

                                string strPacketLengthStr = Convert.ToString(strSendBlockData.Length).PadLeft(4, '0') + PG_AXIS_REQUEST_MESSAGE_ID;
                                byte[] baPacketLengthStr = Encoding.ASCII.GetBytes(strPacketLengthStr);

                                // The body mirrors the measured string without the message id and
                                // placeholder, and both must be changed together.
                                strBlockDataForPack = strReqId + strAmt + strTxnRefNo + strDateTime + strDate + PG_AXIS_FUNCTION_CODE + "03" + PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE;
                                strBlockDataForPack = strBlockDataForPack + "09" + PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER + PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID + PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION;
                                strBlockDataForPack = strBlockDataForPack + PG_AXIS_CURR_CODE + "38" + this.FormatAccountNo(strPPINumber) + "003" + PG_AXIS_DC_CONTROLLER_ID;
                                strBlockDataForPack = strBlockDataForPack + this.FormatReservedField125(strReqId, strHoldReleaseFlag, strProductCode);
                                byte[] baBlockDataForPack = Encoding.ASCII.GetBytes(strBlockDataForPack);

                                byte[] baBlockUnBlockRequest = new byte[baPacketLengthStr.Length + baBlockUnBlockHeader.Length + baBlockDataForPack.Length];
                                int i = 0;
                                System.Buffer.BlockCopy(baPacketLengthStr, 0, baBlockUnBlockRequest, 0, baPacketLengthStr.Length);
                                i += baPacketLengthStr.Length;
                                System.Buffer.BlockCopy(baBlockUnBlockHeader, 0, baBlockUnBlockRequest, i, baBlockUnBlockHeader.Length);
                                i += baBlockUnBlockHeader.Length;
                                System.Buffer.BlockCopy(baBlockDataForPack, 0, baBlockUnBlockRequest, i, baBlockDataForPack.Length);

                                mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "Block UnBlock Final Data",
                                   Encoding.ASCII.GetString(baBlockUnBlockRequest), MessageType.Information);
                                lock (objWriteLock)
                                    nsClient.Write(baBlockUnBlockRequest, 0, baBlockUnBlockRequest.Length);

                                // A flag of P logs a fund hold whatever the code is. Otherwise
                                // only the release code logs a fund release, so a hold code with
                                // flag N writes no request log line.
                                if (strAXISLogEnabled == "Y")
                                {
                                    if (strHoldReleaseFlag == "P")
                                        PublishLog("AXISTCPService.cs", "SendData", "Request sent for Fund Hold :: Message Code - " + strMsgCode + " :: Transaction Id - " + strTxnRefNo, EvtType.FundHold, "", true);
                                    else if (strMsgCode == PG_AXIS_FUND_RELEASE_REQUEST_ID)
                                        PublishLog("AXISTCPService.cs", "SendData", "Request sent for Fund Release :: Message Code - " + strMsgCode + " :: Transaction Id - " + strTxnRefNo, EvtType.FundRelease, "", true);
                                }
                            }
                            else if (strMsgCode == PG_AXIS_HEARTBEAT_REQUEST_ID)
                            {
                                // A queued message with the heartbeat code writes nothing to the
                                // stream; only this log line is made.
                                PublishLog("AXISTCPService.cs", "SendData", "Request sent for Heart Beat :: Message Code - " + strMsgCode + " :: Transaction Id - " + strTxnRefNo, EvtType.HeartBeat, "", true);
                            }
                            else
                                PublishLog("AXISTCPService.cs", "SendData", "Invalid message packet sent, so the packet has been discarded :: Message Code - " + strMsgCode + " :: Transaction Id - " + strTxnRefNo, EvtType.Error, "", true);
                        }
                        else
                        {
                            // Reached when nothing is pending and the queue is empty, or when the
                            // link is null or not connected.
                            Thread.Sleep(intThreadSleepInterval);
                        }
                    }
                    catch (Exception ex)
                    {
                        PublishLog("AXISTCPService.cs", "SendData", ex.ToString(), EvtType.Error, "", true);
                        // A request not written because the link is closed or dropped is kept for
                        // the next send, after the reconnect if the link is down.
                        if (btData != null && (tcpClient == null || !tcpClient.Connected))
                            lstPendingQueues.Add(btData);
                    }
                }
            }
            catch (Exception ex1)
            {
                PublishLog("AXISTCPService.cs", "SendData", ex1.ToString(), EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// Fills the 16-byte header that balance-inquiry and heartbeat packets copy as it is.
        /// </summary>
        private byte[] SetBalanceInquiry128BitHeader()
        {
            baBalInquiryHeader[0] = 160;
            baBalInquiryHeader[1] = 48;
            baBalInquiryHeader[2] = 129;
            baBalInquiryHeader[3] = 1;
            baBalInquiryHeader[4] = 64;
            baBalInquiryHeader[5] = 192;
            baBalInquiryHeader[6] = 128;
            baBalInquiryHeader[7] = 0;
            baBalInquiryHeader[8] = 0;
            baBalInquiryHeader[9] = 0;
            baBalInquiryHeader[10] = 0;
            baBalInquiryHeader[11] = 0;
            baBalInquiryHeader[12] = 4;
            baBalInquiryHeader[13] = 0;
            baBalInquiryHeader[14] = 0;
            baBalInquiryHeader[15] = 40;

            return baBalInquiryHeader;
        }

        /// <summary>
        /// Fills the header that hold and release packets copy. It differs from the inquiry header
        /// only in its first byte.
        /// </summary>
        private byte[] SetBlockUnBlock128BitHeader()
        {
            baBlockUnBlockHeader[0] = 176;
            baBlockUnBlockHeader[1] = 48;
            baBlockUnBlockHeader[2] = 129;
            baBlockUnBlockHeader[3] = 1;
            baBlockUnBlockHeader[4] = 64;
            baBlockUnBlockHeader[5] = 192;
            baBlockUnBlockHeader[6] = 128;
            baBlockUnBlockHeader[7] = 0;
            baBlockUnBlockHeader[8] = 0;
            baBlockUnBlockHeader[9] = 0;
            baBlockUnBlockHeader[10] = 0;
            baBlockUnBlockHeader[11] = 0;
            baBlockUnBlockHeader[12] = 4;
            baBlockUnBlockHeader[13] = 0;
            baBlockUnBlockHeader[14] = 0;
            baBlockUnBlockHeader[15] = 40;

            return baBlockUnBlockHeader;
        }

        private byte[] SetHeartBeat128BitHeader()
        {
            baHeartBeatHeader[0] = 160;
            baHeartBeatHeader[1] = 48;
            baHeartBeatHeader[2] = 129;
            baHeartBeatHeader[3] = 0;
            baHeartBeatHeader[4] = 0;
            baHeartBeatHeader[5] = 0;
            baHeartBeatHeader[6] = 0;
            baHeartBeatHeader[7] = 0;
            baHeartBeatHeader[8] = 0;
            baHeartBeatHeader[9] = 0;
            baHeartBeatHeader[10] = 0;
            baHeartBeatHeader[11] = 0;
            baHeartBeatHeader[12] = 0;
            baHeartBeatHeader[13] = 0;
            baHeartBeatHeader[14] = 0;
            baHeartBeatHeader[15] = 32;

            return baHeartBeatHeader;
        }

        /// <summary>
        /// Sends a balance-inquiry packet on a dummy all-zero account as a heartbeat. The
        /// transaction id is "HB" plus ddMMHHmmss, 12 characters in all. That matches the
        /// 12-character reference slice in ReceiveData, which spots "HB" there to tell heartbeat
        /// replies apart from real inquiries. Two heartbeats in the same second share an id.
        /// </summary>
        private void CreateAndSendHeartBeatRequest()
        {
            try
            {
                // The heartbeat follows the balance-inquiry layout, with the HB id in place of a
                // transaction reference and an all-zero account. FormatAccountNo turns that
                // account into the institution code, eight spaces, "000", five spaces and the
                // zeros.
                string strDateTime = System.DateTime.Now.ToString("yyyyMMddHHmmss");
                string strDate = System.DateTime.Now.ToString("yyyyMMdd");
                string strTransID = "HB" + System.DateTime.Now.ToString("ddMMHHmmss");
                string strPPINumber = "000000000000000";

                string strSendHeartBeatData = PG_AXIS_REQUEST_MESSAGE_ID + "xxxxxxxxxxxxxxxx" + PG_AXIS_BALANCE_INQUIRY_REQUEST_ID + strTransID;
                strSendHeartBeatData = strSendHeartBeatData + strDateTime + strDate + PG_AXIS_FUNCTION_CODE + "03" + PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE;
                strSendHeartBeatData = strSendHeartBeatData + "09" + PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER + PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID + PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION;
                strSendHeartBeatData = strSendHeartBeatData + PG_AXIS_CURR_CODE + "38" + this.FormatAccountNo(strPPINumber) + "003" + PG_AXIS_DC_CONTROLLER_ID;
                // An empty flag and product are passed. The inquiry request type selects the short
                // reserved form, so the flag is never looked at.
                strSendHeartBeatData = strSendHeartBeatData + this.FormatReservedField125(PG_AXIS_BALANCE_INQUIRY_REQUEST_ID, "", "");

                string strPacketLengthStr = Convert.ToString(strSendHeartBeatData.Length).PadLeft(4, '0') + PG_AXIS_REQUEST_MESSAGE_ID;
                byte[] baPacketLengthStr = Encoding.ASCII.GetBytes(strPacketLengthStr);

                string strHeartBeatDataForPack = PG_AXIS_BALANCE_INQUIRY_REQUEST_ID + strTransID + strDateTime + strDate + PG_AXIS_FUNCTION_CODE;
                strHeartBeatDataForPack = strHeartBeatDataForPack + "03" + PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE + "09" + PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER;
                strHeartBeatDataForPack = strHeartBeatDataForPack + PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID + PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION + PG_AXIS_CURR_CODE + "38";
                strHeartBeatDataForPack = strHeartBeatDataForPack + this.FormatAccountNo(strPPINumber) + "003" + PG_AXIS_DC_CONTROLLER_ID +
                    this.FormatReservedField125(PG_AXIS_BALANCE_INQUIRY_REQUEST_ID, "", "");
                byte[] baHeartBeatDataForPack = Encoding.ASCII.GetBytes(strHeartBeatDataForPack);

                byte[] baBalInqRequest = new byte[baPacketLengthStr.Length + baBalInquiryHeader.Length + baHeartBeatDataForPack.Length];
                int i = 0;
                System.Buffer.BlockCopy(baPacketLengthStr, 0, baBalInqRequest, 0, baPacketLengthStr.Length);
                i += baPacketLengthStr.Length;
                System.Buffer.BlockCopy(baBalInquiryHeader, 0, baBalInqRequest, i, baBalInquiryHeader.Length);
                i += baBalInquiryHeader.Length;
                System.Buffer.BlockCopy(baHeartBeatDataForPack, 0, baBalInqRequest, i, baHeartBeatDataForPack.Length);

                // After a manual disconnect nsClient is null, so this write throws and the catch
                // below logs it.
                lock (objWriteLock)
                    nsClient.Write(baBalInqRequest, 0, baBalInqRequest.Length);

                PublishLog("AXISTCPService.cs", "SendData", "Request sent for Heart Beat :: Message Code - " + PG_AXIS_BALANCE_INQUIRY_REQUEST_ID + " :: Transaction Id - " + strTransID, EvtType.HeartBeat, "", true);
            }
            catch (Exception ex)
            {
                PublishLog("AXISTCPService.cs", "CreateAndSendHeartBeatRequest", ex.ToString(), EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// Polls every 100 ms for incoming data. Only whole replies, each its 4-digit length and
        /// that many bytes, are parsed; the bytes of a reply that a read cuts short are kept and
        /// parsed with the next read's. An exception in parsing drops the rest of those replies
        /// but keeps the loop going.
        /// </summary>
        private void ReceiveData()
        {
            try
            {
                byte[] btReadBuf;
                // The bytes of a reply that the last read cut short; the next read's bytes follow.
                byte[] baPendingReply = new byte[0];

                while (bContinue && thReceive == Thread.CurrentThread)
                {
                    try
                    {
                        // DataAvailable is checked first so that Read does not block. A null
                        // stream after a manual disconnect just falls through to the sleep.
                        if (nsClient != null && nsClient.DataAvailable)
                        {
                            // A new buffer sized to the socket receive buffer is used for each
                            // read. Only the bytes read count, after those kept from the last read.
                            btReadBuf = new byte[tcpClient.ReceiveBufferSize];
                            // Read may return fewer bytes than the buffer holds and may stop in
                            // the middle of a reply.
                            int nBytes = nsClient.Read(btReadBuf, 0, btReadBuf.Length);
                            btReadBuf = baPendingReply.Concat(btReadBuf.Take(nBytes)).ToArray();
                            // nBytes becomes the length of the whole replies at the front. A length
                            // that is no number cannot be waited for, so then every byte goes on.
                            int intLength = 0;
                            nBytes = 0;
                            // Example: with nothing pending, a read of "0005abcde0003xy" (15
                            // bytes) gives a first length of 5 that covers bytes 0–8, so nBytes
                            // becomes 9. The second reply needs 9+4+3 = 16 bytes but only 15
                            // exist, so the loop stops, "0003xy" is kept, and a next read of "z"
                            // completes it. NumberStyles.None rejects signs and spaces, so " 12"
                            // does not count as a length.
                            while (nBytes + 4 <= btReadBuf.Length && int.TryParse(Encoding.ASCII.GetString(btReadBuf, nBytes, 4), System.Globalization.NumberStyles.None, null, out intLength)
                                && nBytes + 4 + intLength <= btReadBuf.Length)
                                nBytes += 4 + intLength;
                            // Fewer than four bytes left over are always kept for the next read,
                            // even if they are digits.
                            if (nBytes + 4 <= btReadBuf.Length && !int.TryParse(Encoding.ASCII.GetString(btReadBuf, nBytes, 4), System.Globalization.NumberStyles.None, null, out intLength))
                                nBytes = btReadBuf.Length;
                            baPendingReply = btReadBuf.Skip(nBytes).ToArray();
                            // When no whole reply has arrived yet, the loop continues at once and
                            // skips the 100 ms sleep.
                            if (nBytes == 0)
                                continue;
                            // Only the whole replies are turned into text.
                            string strReceiveData = Encoding.ASCII.GetString(btReadBuf, 0, nBytes).TrimEnd(new Char[] { '\0' });
                            strReceiveData = strReceiveData.Replace("\0", "?0"); //to replace the end of string with special character

                            if (!string.IsNullOrEmpty(strReceiveData))
                            {
                                // Everything up to and including the first '(' is dropped, which
                                // also removes the first reply's four-digit length. Without a '('
                                // the text after the first '*' is kept, or the whole text when
                                // there is neither.
                                if (strReceiveData.IndexOf('(') != -1)
                                    strReceiveData = strReceiveData.Substring(strReceiveData.IndexOf('(') + 1);
                                else
                                    strReceiveData = strReceiveData.Substring(strReceiveData.IndexOf('*') + 1);
                            }

                            if (strAXISLogEnabled == "Y")
                                PublishLog("AXISTCPService.cs", "ReceiveData", "Data size - " + Convert.ToString(nBytes) + " : Data packet - " + strReceiveData, EvtType.Information, "", true);

                            // Every "0(" becomes the separator, so each later reply starts just
                            // after it. A "0(" inside a reply's data splits that reply as well.
                            strReceiveData = strReceiveData.Replace("0(", "#@#");
                            string[] strAXISMultiSingleResp = strReceiveData.Split(new string[] { "#@#" }, StringSplitOptions.None);

                            // Counts every piece, matched or not, so the logged number is the
                            // piece's 1-based position in this read.
                            int intPacketCount = 1;

                            for (int i = 0; i < strAXISMultiSingleResp.Length; i++)
                            {
                                string strMultiPacket = strAXISMultiSingleResp[i];

                                int intRequestType = 0;
                                string strMsgCode = String.Empty;
                                string strTxnRefNo = String.Empty;
                                string strRespCode = String.Empty;
                                string strAmount = String.Empty;

                                // The first characters of each piece choose its kind. A piece that
                                // matches no kind is only written to the file log.
                                if (strMultiPacket.StartsWith("390000"))
                                {
                                    intRequestType = 1; //balance inquiry
                                    strMsgCode = FT.GenericBL.PGConfigManager.PG_AXIS_BALANCE_INQUIRY_REQUEST_ID;
                                    strTxnRefNo = strMultiPacket.Substring(6, 12);
                                    // A heartbeat reply gets "---", so ParseAXISResponse skips
                                    // both the balance parse and the database update.
                                    if (strTxnRefNo.Contains("HB"))
                                    {
                                        strRespCode = "---";
                                        intRequestType = 4;
                                        strMsgCode = FT.GenericBL.PGConfigManager.PG_AXIS_HEARTBEAT_REQUEST_ID;
                                    }
                                    else
                                        strRespCode = strMultiPacket.Substring(56, 3);
                                    // The balance slice is 85 characters from offset 93, so this
                                    // branch needs a piece of at least 178 characters; a shorter
                                    // piece throws.
                                    strAmount = strMultiPacket.Substring(93, 85);
                                    this.ParseAXISResponse(strRespCode, strAmount, strMsgCode, intRequestType, strMultiPacket, strTxnRefNo, intPacketCount);
                                }
                                else if (strMultiPacket.StartsWith("970000"))
                                {
                                    intRequestType = 2; //fund hold
                                    strMsgCode = FT.GenericBL.PGConfigManager.PG_AXIS_FUND_HOLD_REQUEST_ID;
                                    // Same fields as the inquiry branch, 16 characters further on:
                                    // the reference at 22, the response code at 72 and the
                                    // balances at 109. A piece therefore needs at least 194
                                    // characters.
                                    strTxnRefNo = strAXISMultiSingleResp[i].Substring(22, 12);
                                    strRespCode = strAXISMultiSingleResp[i].Substring(72, 3);
                                    strAmount = strAXISMultiSingleResp[i].Substring(109, 85);
                                    this.ParseAXISResponse(strRespCode, strAmount, strMsgCode, intRequestType, strAXISMultiSingleResp[i], strTxnRefNo, intPacketCount);
                                }
                                else if (strMultiPacket.StartsWith("1814"))
                                {
                                    // No reference is read here, and the "---" code means no
                                    // update is written. The balance slice is still taken, so a
                                    // piece under 194 characters throws.
                                    intRequestType = 4; //Heart beat
                                    strMsgCode = FT.GenericBL.PGConfigManager.PG_AXIS_HEARTBEAT_REQUEST_ID;
                                    strRespCode = "---";
                                    strAmount = strMultiPacket.Substring(109, 85);
                                    this.ParseAXISResponse(strRespCode, strAmount, strMsgCode, intRequestType, strMultiPacket, strTxnRefNo, intPacketCount);
                                }
                                else
                                {
                                    mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "ReceiveData", "Else Packet - " + strMultiPacket, MessageType.Information);
                                }

                                intPacketCount++;
                            }
                        }
                        Thread.Sleep(100);
                    }
                    catch (Exception ex)
                    {
                        PublishLog("AXISTCPService.cs", "ReceiveData", ex.ToString(), EvtType.Error, "", true);
                    }
                }
            }
            catch (Exception ex1)
            {
                PublishLog("AXISTCPService.cs", "ReceiveData", ex1.ToString(), EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// For response code "000" it reads the ledger and available balances from the amount slice
        /// and sets the blocked amount to their difference. For "---" it reads nothing, and any
        /// other code is logged as a failure. Unless the reply is a heartbeat, it then stores the
        /// reference, balances and code through UpdateAXISResponse, so a failed request is stored
        /// with zero balances.
        /// </summary>
        private void ParseAXISResponse(string strRespCode, string strAmount, string strMsgCode, int intRequestType, string strReceiveData, string strTxnRefNo, int intPacketCount)
        {
            try
            {
                double dblLedgerBal = 0, dblAvailBal = 0, dblBlockedAmt = 0;

                if (strRespCode == "000")
                {
                    // Example: "A+100.00-20.00" becomes "A$+100.00$-20.00", and splitting on '$'
                    // gives "A", "+100.00" and "-20.00". That makes the ledger 100, the available
                    // balance −20 and the blocked amount 120. The text before the first sign lands
                    // in piece 0 and is ignored.
                    strAmount = strAmount.Replace("+", "$+");
                    strAmount = strAmount.Replace("-", "$-");

                    string[] strAmt = strAmount.Split('$');
                    dblLedgerBal = Convert.ToDouble(strAmt[1]);
                    dblAvailBal = Convert.ToDouble(strAmt[2]);
                    // Both numbers are parsed in the current culture's number format. With fewer
                    // than two signs the indexing throws, the catch logs it, and no update is
                    // written.
                    dblBlockedAmt = (Convert.ToDouble(strAmt[1]) - Convert.ToDouble(strAmt[2]));
                }
                else if (strRespCode == "---")
                {
                    //null response
                }
                else
                {
                    PublishLog("AXISTCPService.cs", "ReceiveData", "Failure Transaction for Transaction Reference No - " + strTxnRefNo + " : Response Code - " + strRespCode, EvtType.Error, "", true);
                }

                string strLogInfo = String.Empty;

                // The type is set again from the ids in PGConfigManager rather than from the
                // static copies. A heartbeat code matches none of them, so type 4 stays and the
                // update below is skipped.
                if (strMsgCode == PGConfigManager.PG_AXIS_BALANCE_INQUIRY_REQUEST_ID)
                {
                    intRequestType = 1; //balance inquiry
                    strLogInfo = intPacketCount + " - Response received for Balance Inquiry - ";
                }
                else if (strMsgCode == PGConfigManager.PG_AXIS_FUND_HOLD_REQUEST_ID)
                {
                    intRequestType = 2; //fund hold
                    strLogInfo = intPacketCount + " - Response received for Fund Hold/Release - ";
                }
                else if (strMsgCode == PGConfigManager.PG_AXIS_FUND_RELEASE_REQUEST_ID)
                {
                    intRequestType = 3; //fund release
                    strLogInfo = intPacketCount + " - Response received for Fund Hold/Release - ";
                }

                // A heartbeat reply is neither written to the file log here nor stored.
                if (intRequestType != 4)
                {
                    mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "ReceiveData", strLogInfo + strReceiveData, MessageType.Information);
                    this.UpdateAXISResponse(strTxnRefNo, "", "", intRequestType, dblLedgerBal, dblAvailBal, dblBlockedAmt, true, strRespCode);
                }
            }
            catch (Exception ex)
            {
                this.PublishLog("AXISTCPService.cs", "ParseAXISResponse", ex.ToString(), EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// Records the link as up or down through a stored procedure under a fixed key. Failures
        /// are only logged, so connect and disconnect carry on.
        /// </summary>
        private void UpdateAXISTCPConnectionDetails(bool bStatus)
        {
            try
            {
                dbPG.ExecuteNonQuery("stp_PGUpdateBOBConnectionDetails", new object[] { "AXISHOLD", bStatus });
            }
            catch (Exception ex)
            {
                this.PublishLog("AXISTCPService.cs", "UpdateAXISTCPConnectionDetails", ex.ToString(), EvtType.Error, "", true);
            }
        }

        private void UpdateAXISResponse(String strTransactionRefNo, String strUserId, String strGroupId, int intRequestType, double dblLedgerBal, double dblAvailBal, double dblBlockedAmt, bool bRespReceived, String strRespCode)
        {
            try
            {
                // Enterprise Library assigns these values to the procedure's parameters by
                // position. The order here, with the blocked amount before the available balance
                // and the ledger last, must match the procedure, not this method's own parameter
                // order. ParseAXISResponse passes empty user and group ids.
                dbPG.ExecuteNonQuery("stp_PGUpdateBOBRequestResponse", new object[] { "AXISHOLD", strTransactionRefNo, strUserId, strGroupId, intRequestType, dblBlockedAmt, dblAvailBal,
                bRespReceived, strRespCode, "PGSERVICE", null, dblLedgerBal});
            }
            catch (Exception e)
            {
                this.PublishLog("AXISTCPService.cs", "UpdateAXISResponse", e.ToString(), EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// Runs for the life of the form, as a background thread. Once a second it checks whether
        /// the socket's local endpoint still appears in the OS active TCP table (the remote
        /// endpoint of a socket the peer has reset cannot be read under mono). If it is missing,
        /// it ends the worker loops, tidies up through the disconnect path, reconnects, then
        /// waits the reconnect interval before checking again. If the reconnect fails, the old tcpClient is checked
        /// again next time, so retries continue. An error in one pass is logged to the file and
        /// the next pass goes on.
        /// </summary>
        private void KeepAlive()
        {
            try
            {
                while (true)
                {
                    try
                    {
                        IPGlobalProperties ipGlobalProp = IPGlobalProperties.GetIPGlobalProperties();
                        // After a manual disconnect tcpClient is null, so each pass only idles,
                        // and no reconnect is tried until Connect is pressed.
                        if (tcpClient != null)
                        {
                            TcpConnectionInformation[] tConnInfoArr = ipGlobalProp.GetActiveTcpConnections().Where(x => x.LocalEndPoint.Equals(tcpClient.Client.LocalEndPoint)).ToArray();

                            if (tConnInfoArr != null)
                            {
                                if (tConnInfoArr.Length == 0)
                                {
                                    bContinue = false;
                                    bIsReconnectAttempt = true;
                                    this.PublishLog("AXISTCPService.cs", "KeepAlive", "AXIS TCP/IP socket abruptly disconnected on " + txtIPAddress.Text + " : " + txtPort.Text, EvtType.Error, "", true);
                                    // With bIsReconnectAttempt set, the disconnect path disables
                                    // Disconnect and Heart Beat, marks the link as down and leaves
                                    // the dropped stream open.
                                    btnDisconnect_Click(null, null);
                                    this.PublishLog("AXISTCPService.cs", "KeepAlive", "AXIS TCP/IP socket attempting to reconnect", EvtType.Information, "", true);
                                    // The whole connect runs on this thread, so the next check
                                    // waits until the TcpClient constructor returns or fails.
                                    this.Reconnect();
                                    // This pause follows every reconnect attempt, successful or
                                    // not, before the regular one-second checks resume.
                                    Thread.Sleep(PGConfigManager.PG_AXIS_SERVICE_RECONNECT_INTERVAL);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A manual disconnect may close or null tcpClient while its endpoint is
                        // read. The loop goes on, so later drops are still found.
                        mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "KeepAlive", ex.ToString(), MessageType.Error);
                    }
                    Thread.Sleep(1000);
                }
            }
            catch (NullReferenceException nex)
            {
                mlwErrorLog.WriteLog("NetNetService", "AXISTCPService.cs", "KeepAlive", nex.ToString(), MessageType.Error);

            }
            catch (Exception ex)
            {
                this.PublishLog("AXISTCPService.cs", "KeepAlive", ex.ToString(), EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// Sends a heartbeat as soon as the thread starts, then one per interval.
        /// CreateAndSendHeartBeatRequest catches its own errors, so a failed send does not cut the
        /// wait short.
        /// </summary>
        private void HeartBeat()
        {
            try
            {
                while (bContinue && thHeartBeat == Thread.CurrentThread)
                {
                    try
                    {
                        this.CreateAndSendHeartBeatRequest();
                        Thread.Sleep(PG_AXIS_HEARTBEAT_REQUEST_INTERVAL);
                    }
                    catch (Exception ex)
                    {
                        PublishLog("AXISTCPService.cs", "HeartBeat", ex.ToString(), EvtType.Error, "", true);
                    }
                }
            }
            catch (Exception ex1)
            {
                PublishLog("AXISTCPService.cs", "HeartBeat", ex1.ToString(), EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// Sends one heartbeat at once, independently of the timer thread.
        /// </summary>
        private void btnHeartBeat_Click(object sender, EventArgs e)
        {
            try
            {
                this.CreateAndSendHeartBeatRequest();
            }
            catch (Exception ex)
            {
                this.PublishLog("AXISTCPService.cs", "btnHeartBeat_Click", ex.ToString(), EvtType.Error, "", true);
            }
        }


        /// <summary>
        /// Closes the link and records it as down. On a reconnect attempt the stream objects are
        /// left as they are. KeepAlive's next connect replaces them and closes the old ones. Does
        /// nothing if there is no open stream.
        /// </summary>
        private void StopService()
        {
            try
            {
                if (!bServiceStopped)
                {
                    if (tcpClient != null && nsClient != null)
                    {
                        // Clearing bContinue ends the send, receive and heartbeat loops after
                        // their current wait.
                        bContinue = false;
                        if (!bIsReconnectAttempt)
                        {
                            nsClient.Close();
                            nsClient = null;
                            tcpClient.Close();
                            tcpClient = null;
                            this.PublishLog("AXISTCPService.cs", "StopService", "AXIS TCP/IP socket disconnected on " + txtIPAddress.Text + " : " + txtPort.Text, EvtType.Information, "", true);
                        }
                        // The red status and the database record are set after a drop as well as
                        // after a manual disconnect.
                        txtStatus.BackColor = Color.Red;

                        this.UpdateAXISTCPConnectionDetails(false);
                    }
                }
            }
            catch (Exception ex)
            {
                this.PublishLog("AXISTCPService.cs", "StopService", ex.ToString(), EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// Used both by the Disconnect button and by KeepAlive after a drop; bIsReconnectAttempt
        /// tells the two cases apart.
        /// </summary>
        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            try
            {
                // Heart Beat and Disconnect are turned off in both cases, since the stream is no
                // longer used.
                btnDisconnect.Enabled = false;
                btnHeartBeat.Enabled = false;
                if (!bIsReconnectAttempt)
                {
                    this.PublishLog("AXISTCPService.cs", "btnDisconnect_Click", "AXISTCPService stopped", EvtType.Information, "", true);
                    // A manual disconnect lets the operator connect again; KeepAlive's own
                    // disconnect leaves Connect off while it reconnects.
                    btnConnect.Enabled = true;
                }
                this.StopService();
            }
            catch (Exception ex)
            {
                this.PublishLog("AXISTCPService.cs", "btnDisconnect_Click", ex.ToString(), EvtType.Error, "", true);
            }
        }

        /// <summary>
        /// Close raises FormClosing, which calls StopService again after the prompt. Once the link
        /// is closed, that second call finds no stream and does nothing.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            this.StopService();
            this.Close();
        }

        private void AXISTCPService_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only Yes lets the form close; any other answer sets e.Cancel.
            if (MessageBox.Show("Are you sure you want to exit", "AXISTCPService", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                this.StopService();
                cancelTokensrc.Cancel();
            }
            else
                e.Cancel = true;
        }

        /// <summary>
        /// Loads product-to-block-id pairs from a stored procedure into dProductBlockId. It keeps
        /// the first row for each product id and ignores later duplicates. It adds to the existing
        /// map without clearing it and returns that same dictionary.
        /// </summary>
        private Dictionary<string, string> PopulateProductBlockId()
        {
            try
            {
                
                PublishLog("NetNetService.cs", "PopulateProductBlockId", "NetNetService started...", EvtType.Information, "", true);
                // Uses its own Database object, made from the same connection string as dbPG.
                Database dbPg = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING);
                DataSet dsPro = dbPg.ExecuteDataSet("stp_GetBlockIdDetails");

                foreach (DataRow dr in dsPro.Tables[0].Rows)
                {
                    if (!dProductBlockId.ContainsKey(dr["sProductId"].ToString()))
                    {
                        dProductBlockId.Add(dr["sProductId"].ToString(), dr["sBlockId"].ToString());
                    }
                }



            }
            catch (Exception ex)
            {
                PublishLog("AXISTCPService.cs", "PopulateProductBlockId", ex.ToString(), EvtType.Error, "", true);
                throw;
            }

            return dProductBlockId;
        }

        /// <summary>
        /// Disposes the designer's component container and then the form; streams and threads are
        /// not touched here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AXISTCPService));
            this.btnConnect = new Button();
            this.btnDisconnect = new Button();
            this.lstMessage = new ListView();
            this.colMessages = new ColumnHeader();
            this.btnClose = new Button();
            this.lblStatus = new Label();
            this.txtStatus = new TextBox();
            this.lblPort = new Label();
            this.lblIPAddress = new Label();
            this.txtIPAddress = new TextBox();
            this.txtPort = new TextBox();
            this.btnHeartBeat = new Button();
            this.SuspendLayout();
            // 
            // btnConnect
            // 
            this.btnConnect.BackColor = SystemColors.ButtonFace;
            this.btnConnect.FlatAppearance.BorderColor = Color.Black;
            this.btnConnect.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.btnConnect.Location = new Point(461, 634);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new Size(87, 30);
            this.btnConnect.TabIndex = 1;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = false;
            this.btnConnect.Click += new EventHandler(this.btnConnect_Click);
            // 
            // btnDisconnect
            // 
            this.btnDisconnect.BackColor = SystemColors.ButtonFace;
            this.btnDisconnect.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.btnDisconnect.Location = new Point(554, 634);
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.Size = new Size(95, 30);
            this.btnDisconnect.TabIndex = 2;
            this.btnDisconnect.Text = "Disconnect";
            this.btnDisconnect.UseVisualStyleBackColor = false;
            this.btnDisconnect.Click += new EventHandler(this.btnDisconnect_Click);
            // 
            // lstMessage
            // 
            this.lstMessage.BackColor = Color.Ivory;
            this.lstMessage.BorderStyle = BorderStyle.FixedSingle;
            this.lstMessage.Columns.AddRange(new ColumnHeader[] { this.colMessages });
            this.lstMessage.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lstMessage.FullRowSelect = true;
            this.lstMessage.GridLines = true;
            this.lstMessage.HeaderStyle = ColumnHeaderStyle.Nonclickable;
            this.lstMessage.LabelWrap = false;
            this.lstMessage.Location = new Point(14, 13);
            this.lstMessage.Name = "lstMessage";
            this.lstMessage.Size = new Size(964, 607);
            this.lstMessage.TabIndex = 24;
            this.lstMessage.UseCompatibleStateImageBehavior = false;
            this.lstMessage.View = View.Details;
            // 
            // colMessages
            // 
            this.colMessages.Text = "Logs";
            this.colMessages.Width = 1500;
            // 
            // btnClose
            // 
            this.btnClose.BackColor = SystemColors.ButtonFace;
            this.btnClose.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.btnClose.Location = new Point(893, 634);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new Size(85, 30);
            this.btnClose.TabIndex = 4;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = false;
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.Location = new Point(333, 644);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(47, 13);
            this.lblStatus.TabIndex = 30;
            this.lblStatus.Text = "Status:";
            // 
            // txtStatus
            // 
            this.txtStatus.BackColor = Color.Red;
            this.txtStatus.Enabled = false;
            this.txtStatus.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.txtStatus.Location = new Point(380, 640);
            this.txtStatus.Name = "txtStatus";
            this.txtStatus.Size = new Size(68, 20);
            this.txtStatus.TabIndex = 29;
            // 
            // lblPort
            // 
            this.lblPort.AutoSize = true;
            this.lblPort.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblPort.Location = new Point(231, 644);
            this.lblPort.Name = "lblPort";
            this.lblPort.Size = new Size(34, 13);
            this.lblPort.TabIndex = 27;
            this.lblPort.Text = "Port:";
            // 
            // lblIPAddress
            // 
            this.lblIPAddress.AutoSize = true;
            this.lblIPAddress.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.lblIPAddress.Location = new Point(13, 644);
            this.lblIPAddress.Name = "lblIPAddress";
            this.lblIPAddress.Size = new Size(72, 13);
            this.lblIPAddress.TabIndex = 25;
            this.lblIPAddress.Text = "IP Address:";
            // 
            // txtIPAddress
            // 
            this.txtIPAddress.Enabled = false;
            this.txtIPAddress.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.txtIPAddress.Location = new Point(85, 640);
            this.txtIPAddress.Name = "txtIPAddress";
            this.txtIPAddress.Size = new Size(132, 20);
            this.txtIPAddress.TabIndex = 26;
            this.txtIPAddress.Text = "0.0.0.0";
            // 
            // txtPort
            // 
            this.txtPort.Enabled = false;
            this.txtPort.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.txtPort.Location = new Point(265, 640);
            this.txtPort.Name = "txtPort";
            this.txtPort.Size = new Size(55, 20);
            this.txtPort.TabIndex = 28;
            this.txtPort.Text = "0";
            // 
            // btnHeartBeat
            // 
            this.btnHeartBeat.BackColor = SystemColors.ButtonFace;
            this.btnHeartBeat.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.btnHeartBeat.Location = new Point(655, 634);
            this.btnHeartBeat.Name = "btnHeartBeat";
            this.btnHeartBeat.Size = new Size(115, 30);
            this.btnHeartBeat.TabIndex = 3;
            this.btnHeartBeat.Text = "Send Heart Beat";
            this.btnHeartBeat.UseVisualStyleBackColor = false;
            this.btnHeartBeat.Click += new EventHandler(this.btnHeartBeat_Click);
            // 
            // AXISTCPService
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(992, 675);
            this.Controls.Add(this.btnHeartBeat);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.txtStatus);
            this.Controls.Add(this.lblPort);
            this.Controls.Add(this.lblIPAddress);
            this.Controls.Add(this.txtIPAddress);
            this.Controls.Add(this.txtPort);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.lstMessage);
            this.Controls.Add(this.btnDisconnect);
            this.Controls.Add(this.btnConnect);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "AXISTCPService";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "AXIS Service 1.0.0.0";
            this.Load += new EventHandler(this.AXISTCPService_Load);
            this.FormClosing += new FormClosingEventHandler(this.AXISTCPService_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Shared switch for the optional per-request log lines in SendData and ReceiveData. "Y"
        /// turns them on and any other value turns them off; ConnectToAXIS sets it to "Y".
        /// </summary>
        public static string strAXISLogEnabled = "N";
        /// <summary>
        /// Event kinds for PublishLog. They choose the grid colour, and Error and Warning also
        /// choose the message type written to the file.
        /// </summary>
        private enum EvtType
        {
            Warning = -2,
            Error = -1,
            Information = 0,
            HeartBeat = 1,
            BalanceInquiry = 2,
            FundHold = 3,
            FundRelease = 4,
        }
    }
}
