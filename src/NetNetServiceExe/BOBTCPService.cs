/*
 * Keeps one TCP link to a remote ISO 8583 host, using the Solab.Iso8583 library. It turns
 * fixed-width records from a message queue into ISO messages, writes them to the link, parses the
 * replies and records each result through stored procedures. The form's Load reads configuration
 * and must run before Connect. ConnectToMELVAZO opens the TcpClient and starts four threads:
 * SendData writes requests, ReceiveData splits and stores replies, KeepAlive watches the OS
 * connection table and reconnects when the link drops, and HeartBeat asks for a heartbeat request
 * on a timer. The threads share tcpClient, nsClient and bContinue, and each loop ends once its
 * thread field points at a newer thread. PublishLog writes every event to the log file and, when
 * asked, to the top of the on-screen list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using EntLib = Microsoft.Practices.EnterpriseLibrary.Data;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PaymentGateway.QueueReaderWriter;
using PaymentGateway.Logs;
using System.Net;
using System.Net.Sockets;
using FT.GenericBL;
using Solab.Iso8583;
using Solab.Iso8583.Parsing;

namespace NetNetServiceExe
{
    public partial class BOBTCPService : Form
    {
        /// <summary>
        /// Created in the constructor. PublishLog writes through it, and SendData also uses it as a
        /// lock object around its error logging.
        /// </summary>
        private LogWriter lwAppLog;

        /// <summary>
        /// A new reader is opened on every connect, from the path read on Load, in text format.
        /// SendData takes records from it only when no pending record is waiting.
        /// </summary>
        private QueueReaderWriter qrSendData;

        private DataSet dsBOBTCPServiceConfig = new DataSet();
        private int iAttempts;
        private bool bStartComplete;
        private int intThreadCount;
        /// <summary>
        /// Milliseconds SendData sleeps on a pass that has nothing to send or finds the link down.
        /// </summary>
        private int intThreadSleepInterval;
        private string strPGBOBQueuePath = "";
        private bool bServiceStopped;

        /// <summary>
        /// "N" until the first connect, which sets it to "Y"; nothing in this class sets it back.
        /// It turns the per-message log lines on and is also passed to every IsoMessage.Write that
        /// sends a request.
        /// </summary>
        public static string strMELVAZOLogEnabled = "N";
        /// <summary>
        /// Requests whose write failed while the link was closed or dropped. SendData adds to the
        /// end and takes from index 0, so they go out oldest first and ahead of the queue.
        /// </summary>
        private List<byte[]> lstPendingQueues = new List<byte[]>();

        /// <summary>
        /// Copies of configuration values, empty until LoadSettings runs on a connect, which
        /// refreshes them on each connect. SendData builds requests from these copies, while
        /// ReceiveData compares reply ids with PGConfigManager directly.
        /// </summary>
        private static string PG_MELVAZO_REQUEST_MESSAGE_ID = string.Empty;
        private static string PG_MELVAZO_REQUEST_HEARTBEAT_MESSAGE_ID = string.Empty;
        private static string PG_MELVAZO_PRIMARY_ACCOUNT_NO = string.Empty;
        private static string PG_MELVAZO_FUNCTION_CODE = string.Empty;
        private static string PG_MELVAZO_HEARTBEAT_FUNCTION_CODE = string.Empty;
        private static string PG_MELVAZO_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE = string.Empty;
        private static string PG_MELVAZO_DC_CONTROLLER_ID = string.Empty;
        private static string PG_MELVAZO_HEARTBEAT_DC_CONTROLLER_ID = string.Empty;
        private static string PG_MELVAZO_CURR_CODE = string.Empty;
        private static string PG_MELVAZO_BALANCE_INQUIRY_REQUEST_ID = string.Empty;
        private static string PG_MELVAZO_FUND_HOLD_REQUEST_ID = string.Empty;
        private static string PG_MELVAZO_FUND_RELEASE_REQUEST_ID = string.Empty;
        private static string PG_MELVAZO_HEARTBEAT_REQUEST_ID = string.Empty;
        /// <summary>
        /// Heartbeat sleep in milliseconds: 600000 is ten minutes. LoadSettings replaces it with
        /// the configured value on connect.
        /// </summary>
        private static int PG_MELVAZO_HEARTBEAT_REQUEST_INTERVAL = 600000;

        /// <summary>
        /// Created on Load and cancelled when the operator confirms closing. PublishLog passes the
        /// token to each grid task, so tasks not yet started are skipped after cancellation.
        /// </summary>
        private CancellationTokenSource cancelTokensrc = null;
        private CancellationToken cancelToken;

        /// <summary>
        /// The current link. Connect replaces both, a manual StopService closes them and sets them
        /// to null, and a reconnect leaves them open until ConnectToMELVAZO swaps them.
        /// </summary>
        private TcpClient tcpClient = null;
        private NetworkStream nsClient = null;

        /// <summary>
        /// Static, and reloaded from XML on every connect. Each factory both builds requests and
        /// parses the replies of its kind; ReplyLength re-packs parsed replies to measure them.
        /// </summary>
        private static MessageFactory mfactBalInq = null;
        private static MessageFactory mfactFundHoldRelease = null;
        private static MessageFactory mfactHeartBeat = null;

        /// <summary>
        /// Each worker loop compares its own thread with the matching field, so assigning new
        /// threads on connect retires the old ones when they next wake.
        /// </summary>
        private Thread thSend;
        private Thread thKeepAlive;
        private Thread thReceive;
        private Thread thHeartBeat;
        /// <summary>
        /// Set after each successful connect, and cleared by KeepAlive on a drop and by
        /// StopService. SendData, ReceiveData and HeartBeat stop on false; KeepAlive does not read
        /// it.
        /// </summary>
        private bool bContinue;
        /// <summary>
        /// Set by KeepAlive just before it calls the disconnect handler, so StopService keeps the
        /// dropped client open and the handler leaves Connect disabled. ConnectToMELVAZO clears it.
        /// </summary>
        private bool bIsReconnectAttempt;

        /// <summary>
        /// Created on Load; both status and response updates run their stored procedures through
        /// it. If Load failed before this line, those updates throw and are only logged.
        /// </summary>
        private EntLib.Database dbPG;

        private System.Net.Sockets.Socket objSocketConnect;
        private System.Net.Sockets.Socket objSocketReceive;
        protected DnsEndPoint objEndPoint;
        protected SocketAsyncEventArgs objSendEventArgs;
        private SocketAsyncEventArgs objReceiveEventArgs;
        private bool bIsConnected;

        public BOBTCPService()
        {
            InitializeComponent();
            // The log writer is created after the controls; every PublishLog call, and its
            // fallback catch, writes through it.
            lwAppLog = new LogWriter("PaymentGW", "PaymentGWService", ".");
        }

        /// <summary>
        /// Reads configuration into fields and text boxes. Steps run in order, so an exception
        /// stops the rest; for example, a bad thread count leaves the token, address, port, queue
        /// path and database unset. The error is logged and the form still opens.
        /// </summary>
        private void BOBTCPService_Load(object sender, EventArgs e)
        {
            try
            {
                btnConnect.Focus();
                btnDisconnect.Enabled = false;
                btnHeartBeat.Enabled = false;
                // Worker threads change buttons, text boxes and colours directly: KeepAlive calls
                // the disconnect handler, and StopService recolours txtStatus. With this switched
                // off, WinForms does not raise its cross-thread InvalidOperationException for
                // those calls.
                Control.CheckForIllegalCrossThreadCalls = false;

                intThreadCount = Convert.ToInt32(FT.GenericBL.PGConfigManager.PG_THREAD_COUNT);
                intThreadSleepInterval = Convert.ToInt32(FT.GenericBL.PGConfigManager.PG_THREAD_SLEEP_INTERVAL);

                cancelTokensrc = new CancellationTokenSource();
                cancelToken = cancelTokensrc.Token;

                // Both text boxes are disabled in the designer, so the operator cannot edit them.
                // ConnectToMELVAZO reads the host and port back from their text.
                txtIPAddress.Text = PGConfigManager.PG_MELVAZO_TCP_IP_ADDRESS;
                txtPort.Text = Convert.ToString(PGConfigManager.PG_MELVAZO_TCP_IP_PORT);
                strPGBOBQueuePath = PGConfigManager.PG_MELVAZO_READ_QUEUEPATH;
                dbPG = EntLib.DatabaseFactory.CreateDatabase(FT.GenericBL.GenericConfigManager.PG_CONN_STRING, true);
            }
            catch (Exception ex)
            {
                PublishLog("BOBTCPService.cs", "BOBTCPService_Load", ex.ToString(), EventType.Error, "", true);
            }
        }

        /// <summary>
        /// To be used as UI thread after Taskfactory.Start
        /// </summary>
        /// <param name="argLogMsg"></param>
        private void PublishMessageLog(LogMessageEventArgs argLogMsg)
        {
            // Passes the event-args fields to PublishLog unchanged, in the same order.
            PublishLog(argLogMsg.ClassName, argLogMsg.FunctionName, argLogMsg.Message, argLogMsg.EvtType, argLogMsg.ManagerIP, argLogMsg.DisplayInGrid);
        }

        /// <summary>
        /// To be used as UI thread after Taskfactory.Start
        /// </summary>
        /// <param name="strMessage"></param>
        /// <param name="evtType"></param>
        /// <param name="strManagerIP"></param>
        /// <param name="bDisplayInGrid"></param>
        public void PublishLog(string strClassName, string strFunctionName, string strMessage, EventType evtType, string strManagerIP = "", bool bDisplayInGrid = false)
        {
            // The file write runs at once on the caller's thread, while the grid row is added
            // later by a task that marshals onto the UI thread through lstMessage.Invoke. File
            // order therefore follows the calls, but rows from separate tasks can land out of
            // order. Nothing is logged, either to file or grid, while bServiceStopped is true.
            try
            {
                if (!bServiceStopped)
                {
                    Task.Factory.StartNew(() =>
                    {
                        // The token can be cancelled between the task being queued and it running,
                        // so it is checked again here before the control is touched.
                        if (!cancelToken.IsCancellationRequested)
                        {
                            lstMessage.Invoke(new Action(() =>
                            {
                                if (bDisplayInGrid)
                                {
                                    ListViewItem lviLogItem = new ListViewItem();
                                    if (String.IsNullOrEmpty(strManagerIP))
                                    {
                                        // Rows read as "dd/MM/yyyy HH:mm:ss : message", with " :
                                        // ip" added before the message when an address is given;
                                        // the time is taken when the row is built, not when
                                        // PublishLog was called.
                                        lviLogItem.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " : " + strMessage;
                                    }
                                    else
                                    {
                                        lviLogItem.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " : " + strManagerIP + " : " + strMessage;
                                    }
                                    // Information is blue, Error red and Warning brown; any other
                                    // event type keeps the list's default colour.
                                    if (evtType == EventType.Information)
                                    {
                                        lviLogItem.ForeColor = Color.Blue;
                                    }
                                    else if (evtType == EventType.Error)
                                    {
                                        lviLogItem.ForeColor = Color.Red;
                                    }
                                    else if (evtType == EventType.Warning)
                                    {
                                        lviLogItem.ForeColor = Color.Brown;
                                    }
                                    // Inserting at index 0 keeps the newest row at the top of the
                                    // list.
                                    lstMessage.Items.Insert(0, lviLogItem);
                                }
                            }));
                        }
                    }, cancelToken);
                    lwAppLog.WriteLog("BOBTCPService", strClassName, strFunctionName, strMessage, evtType);
                }
            }
            catch (Exception ex)
            {
                // An error while queuing or writing the log goes to the file alone, so a failing
                // grid cannot recurse back into PublishLog.
                lwAppLog.WriteLog("BOBTCPService", "BOBTCPService.cs", "PublishLog", ex.ToString(), EventType.Error);
            }
        }

        /// <summary>
        /// Copies every request setting from configuration into the static fields and fixes the
        /// currency code. Called on each connect, before the factories are loaded. If one read
        /// throws, the fields before it already hold new values and the rest keep their previous
        /// ones; the error is logged and the connect goes on.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                PG_MELVAZO_REQUEST_MESSAGE_ID = PGConfigManager.PG_MELVAZO_REQUEST_MESSAGE_ID;
                PG_MELVAZO_REQUEST_HEARTBEAT_MESSAGE_ID = PGConfigManager.PG_MELVAZO_REQUEST_HEARTBEAT_MESSAGE_ID;
                PG_MELVAZO_PRIMARY_ACCOUNT_NO = PGConfigManager.PG_MELVAZO_PRIMARY_ACCOUNT_NO;
                PG_MELVAZO_FUNCTION_CODE = PGConfigManager.PG_MELVAZO_FUNCTION_CODE;
                PG_MELVAZO_HEARTBEAT_FUNCTION_CODE = PGConfigManager.PG_MELVAZO_HEARTBEAT_FUNCTION_CODE;
                PG_MELVAZO_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE = PGConfigManager.PG_MELVAZO_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE;
                PG_MELVAZO_CURR_CODE = "INR";
                PG_MELVAZO_DC_CONTROLLER_ID = PGConfigManager.PG_MELVAZO_DC_CONTROLLER_ID;
                PG_MELVAZO_HEARTBEAT_DC_CONTROLLER_ID = PGConfigManager.PG_MELVAZO_HEARTBEAT_DC_CONTROLLER_ID;
                PG_MELVAZO_BALANCE_INQUIRY_REQUEST_ID = PGConfigManager.PG_MELVAZO_BALANCE_INQUIRY_REQUEST_ID;
                PG_MELVAZO_FUND_HOLD_REQUEST_ID = PGConfigManager.PG_MELVAZO_FUND_HOLD_REQUEST_ID;
                PG_MELVAZO_FUND_RELEASE_REQUEST_ID = PGConfigManager.PG_MELVAZO_FUND_RELEASE_REQUEST_ID;
                PG_MELVAZO_HEARTBEAT_REQUEST_ID = PGConfigManager.PG_MELVAZO_HEARTBEAT_REQUEST_ID;
                PG_MELVAZO_HEARTBEAT_REQUEST_INTERVAL = PGConfigManager.PG_MELVAZO_HEARTBEAT_REQUEST_INTERVAL;
            }
            catch (Exception ex)
            {
                PublishLog("BOBTCPService.cs", "LoadSettings", ex.ToString(), EventType.Error, "", true);
            }
        }

        /// <summary>
        /// Shared by the Connect button and Reconnect; bReconnect only hides the two start-up log
        /// lines. Buttons are switched first, then settings, queue, factories, socket and threads,
        /// in that order. Any exception goes back to the caller, which turns the status red and
        /// records the link as down.
        /// </summary>
        private void ConnectToMELVAZO(bool bReconnect)
        {
            try
            {
                btnConnect.Enabled = false;
                btnDisconnect.Enabled = true;
                btnHeartBeat.Enabled = true;
                strMELVAZOLogEnabled = "Y";

                if (!bReconnect)
                {
                    PublishLog("BOBTCPService.cs", "btnConnect_Click", "MELVAZO Service started...", EventType.Information, "", true);
                }

                LoadSettings();

                if (!bReconnect)
                {
                    PublishLog("BOBTCPService.cs", "btnConnect_Click", "Settings loaded successfully...", EventType.Information, "", true);
                }

                bStartComplete = true;
                bIsReconnectAttempt = false;

                // Opened before the socket, so a bad queue path fails the connect before any link
                // is made.
                qrSendData = new QueueReaderWriter(strPGBOBQueuePath, MessageFormat.Text);
                // Each connect reloads the three message layouts from the BOBFormatFiles
                // folder beside the executable. A missing file fails the whole connect.
                mfactBalInq = ConfigParser.CreateFromFile(Application.StartupPath + @"\BOBFormatFiles\310000.xml");
                mfactFundHoldRelease = ConfigParser.CreateFromFile(Application.StartupPath + @"\BOBFormatFiles\170000.xml");
                mfactHeartBeat = ConfigParser.CreateFromFile(Application.StartupPath + @"\BOBFormatFiles\1804.xml");

                // The host and port come from the text boxes, which are filled from configuration
                // on load. If the connect fails, tcpClient keeps the dropped client, which the
                // running KeepAlive checks again.
                TcpClient tcpDropped = tcpClient;
                // The TcpClient constructor resolves and connects at once, blocking the calling
                // thread: the UI thread for the button, KeepAlive for a reconnect. It throws if
                // the host cannot be reached, and Convert.ToInt32 throws if the port text is not a
                // number.
                tcpClient = new TcpClient(txtIPAddress.Text, Convert.ToInt32(txtPort.Text));
                // ReceiveData polls this stream for waiting bytes, and StopService closes it.
                nsClient = tcpClient.GetStream();
                // The dropped link's client, left open by StopService, is closed with its stream.
                if (tcpDropped != null)
                {
                    tcpDropped.Close();
                }

                txtStatus.BackColor = Color.Green;
                PublishLog("BOBTCPService.cs", "btnConnect_Click", "MELVAZO TCP/IP socket connected on " + txtIPAddress.Text + " : " + txtPort.Text, EventType.Information, "", true);

                // Set only once the socket is open and just before the threads start, so their
                // loops enter. Older threads still exit, because their thread fields no longer
                // point to them.
                bContinue = true;

                // Each loop ends once its thread is no longer the one held here, so the threads of
                // an earlier connect stop when they wake. The heartbeat thread, asleep for most
                // of its interval, is a background thread and does not keep the process alive.
                thSend = new Thread(SendData);
                thSend.Start();

                thKeepAlive = new Thread(KeepAlive);
                thKeepAlive.Start();

                thReceive = new Thread(ReceiveData);
                thReceive.Start();

                thHeartBeat = new Thread(HeartBeat) { IsBackground = true };
                thHeartBeat.Start();

                // Records the link as up through the connection-details procedure.
                UpdateBOBTCPConnectionDetails(true);

                if (strMELVAZOLogEnabled == "Y")
                {
                    PublishLog("BOBTCPService.cs", "btnConnect_Click", "MELVAZO Service Send Thread Started", EventType.Information, "", true);
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// On failure the status turns red, the link is recorded as down, Connect is enabled again
        /// and only the exception message is shown.
        /// </summary>
        private void btnConnect_Click(object sender, EventArgs e)
        {
            try
            {
                ConnectToMELVAZO(false);
            }
            catch (Exception ex)
            {
                txtStatus.BackColor = Color.Red;
                UpdateBOBTCPConnectionDetails(false);
                btnConnect.Enabled = true;
                PublishLog("BOBTCPService.cs", "btnConnect_Click", ex.Message, EventType.Error, "", true);
            }
        }

        /// <summary>
        /// Runs on the KeepAlive thread. On failure it leaves Connect disabled and tcpClient
        /// holding the dropped client, so KeepAlive finds no connection entry again and retries
        /// after the next interval.
        /// </summary>
        private void Reconnect()
        {
            try
            {
                ConnectToMELVAZO(true);
            }
            catch (Exception ex)
            {
                txtStatus.BackColor = Color.Red;
                UpdateBOBTCPConnectionDetails(false);
                PublishLog("BOBTCPService.cs", "Reconnect", ex.Message, EventType.Error, "", true);
            }
        }

        /// <summary>
        /// Builds field 102: the acquiring code, eight spaces, the first four characters of the
        /// account, four spaces, then the whole account. Example: code "123456" and account
        /// "12340000567890" give 6+8+4+4+14 = 36 characters. An account shorter than four
        /// characters, or null, makes Substring throw, and an empty string is returned.
        /// </summary>
        private string FormatAccountNo(string strAccNo)
        {
            try
            {
                return PG_MELVAZO_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE + "        " + strAccNo.Substring(0, 4) + "    " + strAccNo;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Builds field 125 from the request type, a fixed text and the user id right-aligned in
        /// nine characters; "abc" becomes six spaces then "abc". An id longer than nine is logged
        /// as an error and left out, so the field ends after the fixed text. A null id throws on
        /// Length and yields an empty string.
        /// </summary>
        private string FormatReservedField125(string strUserId, string strRequestType)
        {
            try
            {
                string strTempUserID = string.Empty;

                if (strUserId.Length > 9)
                {
                    PublishLog("BOBTCPService.cs", "LoadSettings", "User Id - " + strUserId + " : Length more than 9 characaters", EventType.Error, "", true);
                }
                else
                {
                    strTempUserID = strUserId.PadLeft(9, ' ');
                }
                return strRequestType + "                         OLT          TALRELIO E-Trade " + strTempUserID;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs on its own thread for one connection. Each pass takes at most one record, builds
        /// the matching ISO message and writes it to the current stream. Errors inside a pass are
        /// logged and the loop goes on.
        /// </summary>
        private void SendData()
        {
            try
            {
                while (bContinue && thSend == Thread.CurrentThread)
                {
                    // Declared inside the loop so the catch below can see which record, if any,
                    // was in hand when the write failed.
                    byte[] bSendData = null;
                    try
                    {
                        // A request whose write failed on a lost link is sent before the queue's.
                        // While the link is known to be down (checked after the queue's wait)
                        // nothing is taken, as after an empty queue.
                        if ((lstPendingQueues.Count > 0 || qrSendData.IsDataAvailable) && tcpClient != null && tcpClient.Connected)
                        {
                            // Pending records go before the queue, oldest first.
                            if (lstPendingQueues.Count > 0)
                            {
                                bSendData = lstPendingQueues[0];
                                lstPendingQueues.RemoveAt(0);
                            }
                            else
                            {
                                bSendData = qrSendData.ReadToByte();
                            }
                            // Queued requests are fixed-width ASCII records padded with NUL bytes:
                            // request id at 0–9, user id at 10–29, group id at 30–49, amount
                            // at 50–69, transaction reference at 70–89, account number
                            // at 90–109 and transaction type at 110–119. A record shorter than 120
                            // bytes throws here, and the outer catch logs it after the message has
                            // already been taken off the queue.
                            string strReqID = Encoding.ASCII.GetString(bSendData, 0, 10).TrimEnd('\0');
                            string strUserId = Encoding.ASCII.GetString(bSendData, 10, 20).TrimEnd('\0');
                            string strGroupId = Encoding.ASCII.GetString(bSendData, 30, 20).TrimEnd('\0');
                            // The transaction reference is read from offset 70, ahead of the
                            // amount at 50, so the read order does not follow the
                            // layout; keep the offsets in step with whatever writes the queue.
                            string strTransRef = Encoding.ASCII.GetString(bSendData, 70, 20).TrimEnd('\0');
                            string strAmount = Encoding.ASCII.GetString(bSendData, 50, 20).TrimEnd('\0');
                            string strAccNo = Encoding.ASCII.GetString(bSendData, 90, 20).TrimEnd('\0');
                            string strTransType = Encoding.ASCII.GetString(bSendData, 110, 10).TrimEnd('\0');

                            // The full stamp fills field 12's 14 digits and the date fills field
                            // 17's 8 digits, both taken from the local clock.
                            string strDateTime = DateTime.Now.ToString("yyyyMMddHHmmss");
                            string strDate = DateTime.Now.ToString("yyyyMMdd");

                            // The record's request id picks the message kind. Hold and release
                            // share one layout, and an id matching none of the configured ones is
                            // logged and dropped, not kept as pending.
                            if (strReqID == PG_MELVAZO_BALANCE_INQUIRY_REQUEST_ID)
                            {
                                // Balance inquiry carries no amount (field 4) and no field 125.
                                IsoMessage msgBalInq = mfactBalInq.NewMessage(0x1200);
                                msgBalInq.SetValue(2, PG_MELVAZO_PRIMARY_ACCOUNT_NO, IsoType.LLVAR, 0);
                                msgBalInq.SetValue(3, PG_MELVAZO_BALANCE_INQUIRY_REQUEST_ID, IsoType.NUMERIC, 6);
                                msgBalInq.SetValue(11, strTransRef, IsoType.ALPHA, 12);
                                msgBalInq.SetValue(12, strDateTime, IsoType.NUMERIC, 14);
                                msgBalInq.SetValue(17, strDate, IsoType.NUMERIC, 8);
                                msgBalInq.SetValue(24, PG_MELVAZO_FUNCTION_CODE, IsoType.NUMERIC, 3);
                                msgBalInq.SetValue(32, PG_MELVAZO_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE, IsoType.LLVAR, 0);
                                msgBalInq.SetValue(49, PG_MELVAZO_CURR_CODE, IsoType.ALPHA, 3);
                                msgBalInq.SetValue(102, FormatAccountNo(strAccNo), IsoType.LLVAR, 38);
                                msgBalInq.SetValue(123, PG_MELVAZO_DC_CONTROLLER_ID, IsoType.LLLVAR, 0);
                                // The second argument writes a two-byte length prefix in front of
                                // the message; ReplyLength packs replies with 0 instead.
                                msgBalInq.Write(tcpClient.GetStream(), 2, false, strMELVAZOLogEnabled);
                            }
                            else if (strReqID == PG_MELVAZO_FUND_HOLD_REQUEST_ID || strReqID == PG_MELVAZO_FUND_RELEASE_REQUEST_ID)
                            {
                                IsoMessage msgHoldRel = mfactFundHoldRelease.NewMessage(0x1200);
                                msgHoldRel.SetValue(2, PG_MELVAZO_PRIMARY_ACCOUNT_NO, IsoType.LLVAR, 0);

                                // Only transaction type "P" selects the hold code; any other type
                                // gets the release code, whichever of the two request ids the
                                // record carried.
                                if (strTransType == "P")
                                {
                                    msgHoldRel.SetValue(3, PG_MELVAZO_FUND_HOLD_REQUEST_ID, IsoType.NUMERIC, 6);
                                }
                                else
                                {
                                    msgHoldRel.SetValue(3, PG_MELVAZO_FUND_RELEASE_REQUEST_ID, IsoType.NUMERIC, 6);
                                }
                                // The amount goes in field 4, a 16-digit numeric field.
                                msgHoldRel.SetValue(4, strAmount, IsoType.NUMERIC, 16);
                                msgHoldRel.SetValue(11, strTransRef, IsoType.ALPHA, 12);
                                msgHoldRel.SetValue(12, strDateTime, IsoType.NUMERIC, 14);
                                msgHoldRel.SetValue(17, strDate, IsoType.NUMERIC, 8);
                                msgHoldRel.SetValue(24, PG_MELVAZO_FUNCTION_CODE, IsoType.NUMERIC, 3);
                                msgHoldRel.SetValue(32, PG_MELVAZO_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE, IsoType.LLVAR, 0);
                                msgHoldRel.SetValue(49, PG_MELVAZO_CURR_CODE, IsoType.ALPHA, 3);
                                msgHoldRel.SetValue(102, FormatAccountNo(strAccNo), IsoType.LLVAR, 38);
                                msgHoldRel.SetValue(123, PG_MELVAZO_DC_CONTROLLER_ID, IsoType.LLLVAR, 0);
                                msgHoldRel.SetValue(125, FormatReservedField125(strUserId, strTransType), IsoType.LLLVAR, 0);
                                msgHoldRel.Write(tcpClient.GetStream(), 2, false, strMELVAZOLogEnabled);
                            }
                            else if (strReqID == PG_MELVAZO_HEARTBEAT_REQUEST_ID)
                            {
                                // The heartbeat uses its own factory and message type and carries
                                // no account, amount or date (field 17).
                                IsoMessage msgHeartBeat = mfactHeartBeat.NewMessage(0x1804);
                                msgHeartBeat.SetValue(3, PG_MELVAZO_HEARTBEAT_REQUEST_ID, IsoType.NUMERIC, 6);
                                msgHeartBeat.SetValue(11, strTransRef, IsoType.ALPHA, 12);
                                msgHeartBeat.SetValue(12, strDateTime, IsoType.NUMERIC, 14);
                                msgHeartBeat.SetValue(24, PG_MELVAZO_HEARTBEAT_FUNCTION_CODE, IsoType.NUMERIC, 3);
                                msgHeartBeat.SetValue(123, PG_MELVAZO_HEARTBEAT_DC_CONTROLLER_ID, IsoType.LLLVAR, 0);
                                msgHeartBeat.Write(tcpClient.GetStream(), 2, false, strMELVAZOLogEnabled);
                                PublishLog("BOBTCPService.cs", "SendData", "Heart Beat request sent to server", EventType.Information, "", true);
                            }
                            else
                            {
                                PublishLog("BOBTCPService.cs", "SendData", "Invalid message packet sent, so the packet has been discarded", EventType.Error, "", true);
                            }
                            if (strMELVAZOLogEnabled == "Y")
                            {
                                // When the request id is empty, the transaction type is shown in
                                // its place.
                                PublishLog("BOBTCPService.cs", "SendData", "Data sent to server for Message Code " + (strReqID != string.Empty ? " - " + strReqID : strTransType), EventType.Information, "", true);
                            }
                        }
                        else
                        {
                            // Reached when nothing is waiting or the link is down, so the loop
                            // polls at this interval instead of spinning.
                            Thread.Sleep(intThreadSleepInterval);
                        }
                    }
                    catch (Exception ex)
                    {
                        lock (lwAppLog)
                        {
                            PublishLog("BOBTCPService.cs", "SendData", ex.ToString(), EventType.Error, "", true);
                        }
                        // A request not written because the link is closed or dropped is kept for
                        // the next send, after the reconnect if the link is down.
                        if (bSendData != null && (tcpClient == null || !tcpClient.Connected))
                        {
                            lstPendingQueues.Add(bSendData);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                PublishLog("BOBTCPService.cs", "SendData", ex.ToString(), EventType.Error, "", true);
            }
        }

        /// <summary>
        /// Runs on its own thread for one connection. It polls the stream, reads what has arrived,
        /// peels whole replies off the front and stores the result of each balance or fund reply.
        /// Bytes that do not yet parse wait for the next read.
        /// </summary>
        private void ReceiveData()
        {
            try
            {
                // Reused for every reply in the loop below and reset to null before each parse.
                IsoMessage msgResp = null;
                // The bytes of a reply that the last read cut short; the next read's bytes follow.
                byte[] bPendingReply = new byte[0];
                // The pending bytes live in this method, so a new connection's receive thread
                // starts with none.
                while (bContinue && thReceive == Thread.CurrentThread)
                {
                    try
                    {
                        if (nsClient != null && nsClient.DataAvailable)
                        {
                            // The buffer is sized to the socket's whole receive buffer, not to the
                            // bytes waiting. One Read may return part of a reply or several
                            // replies together.
                            int intBufferSize = tcpClient.ReceiveBufferSize;

                            if (strMELVAZOLogEnabled == "Y")
                            {
                                PublishLog("BOBTCPService.cs", "ReceiveData", "Data received - " + Convert.ToString(intBufferSize), EventType.Information, "", true);
                            }
                            // A fresh buffer each read; only the first intBytesRead bytes are used
                            // below.
                            byte[] bRecvBytes = new byte[intBufferSize];
                            int intBytesRead = tcpClient.GetStream().Read(bRecvBytes, 0, bRecvBytes.Length);
                            // Only the bytes read count, after those of a reply that the last read
                            // cut short. Each pass below takes the reply at the front and cuts it
                            // off; a reply that does not parse yet waits for the next read's bytes.
                            bool bWithPending = bPendingReply.Length > 0;
                            bRecvBytes = bPendingReply.Concat(bRecvBytes.Take(intBytesRead)).ToArray();
                            // Cleared here, so if anything later in this read throws, the pending
                            // bytes are lost along with the rest of the read.
                            bPendingReply = new byte[0];
                            while (bRecvBytes.Length > 0)
                            {
                                // A text view for marker tests and logging only: trailing NUL
                                // bytes are cut and inner ones become "?0", so "A\0B\0\0" reads
                                // "A?0B". Its indexes do not line up with byte offsets, and the
                                // parsers always use the bytes.
                                string strPacket = Encoding.ASCII.GetString(bRecvBytes).TrimEnd('\0').Replace("\0", "?0");

                                if (strMELVAZOLogEnabled == "Y")
                                {
                                    PublishLog("BOBTCPService.cs", "ReceiveData", "Data size - " + Convert.ToString(bRecvBytes.Length) + " : Data packet - " + strPacket, EventType.Information, "", true);
                                }

                                msgResp = null;
                                int iMsgType = 0;

                                // Any reply that carries neither marker below is treated as a
                                // heartbeat response and nothing is recorded for it. A heartbeat
                                // reply (1814) at the front is parsed only to find where it ends;
                                // any other such reply takes the rest of the bytes.
                                iMsgType = 3;
                                // By default a reply takes every remaining byte, so an
                                // unrecognised reply ends this read's loop.
                                int intReplyLength = bRecvBytes.Length;
                                try
                                {
                                    // Contains searches all remaining bytes, not just the front. A
                                    // marker anywhere in them picks the factory, while the parse
                                    // always starts at offset 0.
                                    if (!strPacket.StartsWith("1814") && strPacket.Contains("1111111111310000"))
                                    {
                                        iMsgType = 1;
                                        msgResp = mfactBalInq.ParseMessage(bRecvBytes, 0);
                                        // The re-packed length tells how many bytes this reply
                                        // used, so any reply behind it stays for the next pass.
                                        intReplyLength = ReplyLength(msgResp);
                                    }
                                    else if (!strPacket.StartsWith("1814") && strPacket.Contains("1111111111170000"))
                                    {
                                        iMsgType = 2;
                                        msgResp = mfactFundHoldRelease.ParseMessage(bRecvBytes, 0);
                                        intReplyLength = ReplyLength(msgResp);
                                    }
                                    else
                                    {
                                        //1804000/0002000-Network Management Request [Heart Beat Request]
                                        iMsgType = 4;
                                        if (strPacket.StartsWith("1814"))
                                        {
                                            intReplyLength = ReplyLength(mfactHeartBeat.ParseMessage(bRecvBytes, 0));
                                        }
                                        // Logged for every reply that reaches this branch, whether
                                        // or not it starts with the heartbeat code.
                                        PublishLog("BOBTCPService.cs", "ReceiveData", "Heart Beat response received from server", EventType.Information, "", true);
                                        msgResp = null;
                                    }
                                }
                                catch (Exception)
                                {
                                    // Bytes kept from the last read that still do not parse are
                                    // dropped through the catch below, as a failed read was.
                                    if (bWithPending)
                                    {
                                        throw;
                                    }
                                    // The whole remaining buffer, with the unparsed reply at its
                                    // front, becomes the pending bytes, and this read's loop
                                    // stops.
                                    bPendingReply = bRecvBytes;
                                    break;
                                }

                                // Only balance and fund replies reach here; the heartbeat branch
                                // clears msgResp.
                                if (msgResp != null)
                                {
                                    // Field 3 carries the request id as sent, field 11 the
                                    // transaction reference and field 39 the response code.
                                    string strReqID = Convert.ToString(msgResp.GetObjectValue(3));
                                    string strTransRefNo = Convert.ToString(msgResp.GetObjectValue(11));
                                    string strResponseCode = Convert.ToString(msgResp.GetObjectValue(39));
                                    double dblBlockedAmt = 0;
                                    double dblAvailBal = 0;

                                    // Only "000" reads amounts. Any other code is logged as a
                                    // failure but still recorded, with both amounts left at 0.
                                    if (strResponseCode == "000")
                                    {
                                        if (msgResp.HasField(48))
                                        {
                                            // A sign starts each amount: "+100.00+40.00" splits
                                            // into "", "+100.00" and "+40.00". That gives blocked
                                            // 100.00 − 40.00 = 60 and available 40. Fewer than
                                            // three parts, or text that is not a number in the
                                            // current culture, throws. The outer catch logs it and
                                            // the rest of this read is lost.
                                            string[] strRespAmt = Convert.ToString(msgResp.GetObjectValue(48)).Replace("+", "$+").Replace("-", "$-").Split('$');
                                            dblBlockedAmt = Convert.ToDouble(strRespAmt[1]) - Convert.ToDouble(strRespAmt[2]);
                                            dblAvailBal = Convert.ToDouble(strRespAmt[2]);
                                        }
                                    }
                                    else
                                    {
                                        PublishLog("BOBTCPService.cs", "ReceiveData", "Failure Transaction for Transaction Reference No - " + strTransRefNo + " : Response Code - " + strResponseCode, EventType.Error, "", true);
                                    }
                                    // The stored type comes from the reply's own field 3 compared
                                    // with the live configuration: 1 balance, 2 hold, 3 release.
                                    // If none match, it keeps the value chosen by the marker test.
                                    if (strReqID == FT.GenericBL.PGConfigManager.PG_MELVAZO_BALANCE_INQUIRY_REQUEST_ID)
                                    {
                                        iMsgType = 1;
                                    }
                                    else if (strReqID == FT.GenericBL.PGConfigManager.PG_MELVAZO_FUND_HOLD_REQUEST_ID)
                                    {
                                        iMsgType = 2;
                                    }
                                    else if (strReqID == FT.GenericBL.PGConfigManager.PG_MELVAZO_FUND_RELEASE_REQUEST_ID)
                                    {
                                        iMsgType = 3;
                                    }
                                    // The user and group ids are stored as empty strings, because
                                    // replies carry neither.
                                    UpdateMELVAZOResponse(strTransRefNo, "", "", iMsgType, dblBlockedAmt, dblAvailBal, true, strResponseCode);
                                }
                                // Drops this reply's bytes. Clearing the flag means a later parse
                                // failure in this read keeps its bytes as pending instead of
                                // throwing.
                                bRecvBytes = bRecvBytes.Skip(intReplyLength).ToArray();
                                bWithPending = false;
                            }
                        }
                        // Sleeps 100 ms on every pass, with or without data, so replies are
                        // checked about ten times a second.
                        Thread.Sleep(100);
                    }
                    catch (Exception ex)
                    {
                        PublishLog("BOBTCPService.cs", "ReceiveData", ex.ToString(), EventType.Error, "", true);
                    }
                }
            }
            catch (Exception ex)
            {
                PublishLog("BOBTCPService.cs", "ReceiveData", ex.ToString(), EventType.Error, "", true);
            }
        }

        /// <summary>
        /// The length of a parsed reply as it came: the message packed again, with no length
        /// header, as the switch sends none.
        /// </summary>
        private static int ReplyLength(IsoMessage msgReply)
        {
            using (System.IO.MemoryStream msReply = new System.IO.MemoryStream())
            {
                // "N" keeps this measuring write out of the log; the 0 leaves off the length
                // prefix, so the length matches the reply's bytes.
                msgReply.Write(msReply, 0, false, "N");
                return (int)msReply.Length;
            }
        }

        /// <summary>
        /// Records the link state: true after a connect, false on a failed connect or a stop.
        /// Failures are only logged.
        /// </summary>
        private void UpdateBOBTCPConnectionDetails(Boolean bStatus)
        {
            try
            {
                // Enterprise Library binds these values by position to the procedure's parameters,
                // so their order must match the procedure's.
                dbPG.ExecuteNonQuery(
                    "stp_PGUpdateMELVAZOConnectionDetails",
                    new object[] {
                        "MELVAZO",
                        bStatus});
            }
            catch (Exception ex)
            {
                PublishLog("BOBTCPService.cs", "UpdateBOBTCPConnectionDetails", ex.ToString(), EventType.Error, "", true);
            }
        }

        /// <summary>
        /// Stores one reply's result. The ten values are bound by position, ending with a fixed
        /// source tag. A database error is logged and not rethrown, so ReceiveData goes on to the
        /// next reply.
        /// </summary>
        private void UpdateMELVAZOResponse(string strTransactionRefNo, string strUserId, string strGroupId,
            int intRequestType, double dblBlockedAmt, double dblAvailBal, Boolean bRespReceived, string strRespCode)
        {
            try
            {
                dbPG.ExecuteNonQuery(
                    "stp_PGUpdateMELVAZORequestResponse",
                    new object[] {
                        "MELVAZO",
                        strTransactionRefNo,
                        strUserId,
                        strGroupId,
                        intRequestType,
                        dblBlockedAmt,
                        dblAvailBal,
                        bRespReceived,
                        strRespCode,
                        "PGSERVICE"});
            }
            catch (Exception ex)
            {
                PublishLog("BOBTCPService.cs", "UpdateMELVAZOResponse", ex.ToString(), EventType.Error, "", true);
            }
        }

        /// <summary>
        /// Runs on its own thread for one connection. It checks about every millisecond that the OS
        /// still lists the client's local endpoint; when the entry vanishes it disconnects, waits
        /// the reconnect interval and reconnects.
        /// </summary>
        private void KeepAlive()
        {
            try
            {
                // A reconnect starts a new KeepAlive thread, and this one then ends.
                while (thKeepAlive == Thread.CurrentThread)
                {
                    // The link is taken as alive only while the OS connection table still lists
                    // this client's local endpoint (under mono the remote endpoint of a socket the
                    // peer has reset cannot be read). Once that entry is gone, the link is dropped.
                    TcpConnectionInformation[] tcpConnections = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Where(
                    x => x.LocalEndPoint.Equals(tcpClient.Client.LocalEndPoint)).ToArray();

                    if ((tcpConnections != null) && (tcpConnections.Length == 0))
                    {
                        // Both flags are set before the disconnect call: the cleared flag stops
                        // the other loops, and the reconnect flag makes StopService keep the
                        // dropped client open.
                        bContinue = false;
                        bIsReconnectAttempt = true;

                        PublishLog("BOBTCPService.cs", "KeepAlive", "MELVAZO TCP/IP socket abruptly disconnected on " + txtIPAddress.Text + " : " + txtPort.Text, EventType.Error, "", true);
                        // Called on this worker thread, with null sender and args.
                        btnDisconnect_Click(null, null);

                        // Thread.Sleep takes milliseconds, so the configured interval is read as
                        // milliseconds.
                        Thread.Sleep(PGConfigManager.PG_MELVAZO_SERVICE_RECONNECT_INTERVAL);

                        PublishLog("BOBTCPService.cs", "KeepAlive", "MELVAZO TCP/IP socket attempting to reconnect", EventType.Information, "", true);
                        // A successful Reconnect starts a new KeepAlive thread, and this loop ends;
                        // after a failed one this thread goes on checking the dropped client. A
                        // NullReferenceException in the lookup is written only to the log file and
                        // not shown in the grid.
                        Reconnect();
                    }
                    Thread.Sleep(1);
                }
            }
            catch (NullReferenceException nEx)
            {
                // After a manual disconnect, tcpClient is null, so the next lookup throws here and
                // this thread ends.
                lwAppLog.WriteLog("BOBTCPService", "BOBTCPService.cs", "KeepAlive", nEx.ToString(), EventType.Error);
            }
            catch (Exception ex)
            {
                PublishLog("BOBTCPService.cs", "KeepAlive", ex.ToString(), EventType.Error, "", true);
            }
        }

        /// <summary>
        /// Runs on its own background thread for one connection. Each pass calls
        /// SendDataToMELVAZO(4) on a new BOBPGRequest, then sleeps the configured interval, so the
        /// first call comes right after connect. After a disconnect the thread ends on its next
        /// wake without calling again. An exception skips that pass's sleep, so the next call
        /// follows at once.
        /// </summary>
        private void HeartBeat()
        {
            try
            {
                while (bContinue && thHeartBeat == Thread.CurrentThread)
                {
                    try
                    {
                        BOBPGRequest objBOBPGRequest = new BOBPGRequest();
                        objBOBPGRequest.SendDataToMELVAZO(4);
                        Thread.Sleep(PG_MELVAZO_HEARTBEAT_REQUEST_INTERVAL);
                    }
                    catch (Exception ex)
                    {
                        PublishLog("BOBTCPService.cs", "ReceiveData", ex.ToString(), EventType.Error, "", true);
                    }
                }
            }
            catch (Exception ex)
            {
                PublishLog("BOBTCPService.cs", "HeartBeat", ex.ToString(), EventType.Error, "", true);
            }
        }

        /// <summary>
        /// Makes the same call once, on the UI thread; the button is enabled only while connected.
        /// </summary>
        private void btnHeartBeat_Click(object sender, EventArgs e)
        {
            try
            {
                BOBPGRequest objBOBPGRequest = new BOBPGRequest();
                objBOBPGRequest.SendDataToMELVAZO(4);
            }
            catch (Exception ex)
            {
                PublishLog("BOBTCPService.cs", "btnHeartBeat_Click", ex.ToString(), EventType.Error, "", true);
            }
        }

        /// <summary>
        /// Does nothing unless both the client and the stream are assigned. After a manual stop
        /// they are null, so a second call is a no-op; for example, Close calls this and
        /// FormClosing calls it again. During a reconnect attempt they stay assigned, so each
        /// failed retry records the link as down again.
        /// </summary>
        private void StopService()
        {
            try
            {
                if (!bServiceStopped && tcpClient != null && nsClient != null)
                {
                    // Stops the send, receive and heartbeat loops the next time they check.
                    // KeepAlive does not read this flag.
                    bContinue = false;

                    // During a reconnect the client and stream are left open and still assigned.
                    // ConnectToMELVAZO then replaces them and closes the old ones.
                    if (!bIsReconnectAttempt)
                    {
                        nsClient.Close();
                        nsClient = null;
                        tcpClient.Close();
                        tcpClient = null;
                    }

                    txtStatus.BackColor = Color.Red;
                    // Records the link as down, both after a manual stop and after a drop.
                    UpdateBOBTCPConnectionDetails(false);
                    PublishLog("BOBTCPService.cs", "StopService", "MELVAZO TCP/IP socket disconnected on " + txtIPAddress.Text + " : " + txtPort.Text, EventType.Information, "", true);
                }
            }
            catch (Exception ex)
            {
                PublishLog("BOBTCPService.cs", "StopService", ex.ToString(), EventType.Error, "", true);
            }
        }

        /// <summary>
        /// Called by the Disconnect button and by KeepAlive on a drop; bIsReconnectAttempt tells
        /// the two apart.
        /// </summary>
        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            try
            {
                // Both buttons are disabled on either path; a later connect enables them again.
                btnDisconnect.Enabled = false;
                btnHeartBeat.Enabled = false;

                if (!bIsReconnectAttempt)
                {
                    PublishLog("BOBTCPService.cs", "btnDisconnect_Click", "BOBTCPService stopped", EventType.Information, "", true);
                    // A manual disconnect lets the operator connect again; KeepAlive's own
                    // disconnect leaves Connect off while it reconnects.
                    btnConnect.Enabled = true;
                }

                StopService();
            }
            catch (Exception ex)
            {
                PublishLog("BOBTCPService.cs", "btnDisconnect_Click", ex.ToString(), EventType.Error, "", true);
            }
        }

        /// <summary>
        /// Stops the link before closing. If the operator then answers No in FormClosing, the form
        /// stays open with the link already stopped.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            StopService();
            this.Close();
        }

        /// <summary>
        /// Every close route, including the title-bar button, passes through this prompt.
        /// </summary>
        private void BOBTCPService_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to exit", "BOBTCPService", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                StopService();
                // Cancelled after StopService, so the disconnect log line can still be queued for
                // the grid; later grid updates that have not started are skipped.
                cancelTokensrc.Cancel();
            }
            else
            {
                // Cancelling the close leaves the link and threads as they were.
                e.Cancel = true;
            }
        }
    }
}
