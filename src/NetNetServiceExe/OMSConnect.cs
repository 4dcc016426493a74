/*
 * Packets between the service and an ODIN manager (one TCP connection per manager).
 * All integers are little-endian (BitConverter); texts are ASCII, NUL-padded to their field length.
 *
 * Every message = header (16 bytes, the fields of tagPGMessageHeader) + body:
 *   offset  len  field
 *   0       4    Int32 message length: the bytes after this field (12 + body length)
 *   4       2    Int16 message code (tagPGMessageHeader.enumMsgCode)
 *   6       2    Int16 error code (tagPGMessageHeader.shortErrorCode): 0 = success
 *   8       8    Int64 time stamp, yyyyMMddHHmmss as a number (tagPGMessageHeader.lTimeStamp)
 *   16      ...  body
 *
 * The first message on a connection is the login request; the manager accepts nothing else before it.
 *   Login request   code = OMSConfig.iMessageCode (login code, e.g. 30301), error code 0, body 94 bytes:
 *                   0   15  dealer id       (Constants.DEALERID_LEN)
 *                   15  15  group id        (Constants.DEALERID_LEN)
 *                   30  13  password        (Constants.DB_PASSWORD_LEN)
 *                   43  13  new password    (Constants.DB_PASSWORD_LEN), all NUL when not set
 *                   56  20  version         (OMSConfig.strVersion)
 *                   76  2   Int16 user type (0 dealer, 1 admin)
 *                   78  8   Int64 session encryption key 1
 *                   86  8   Int64 session encryption key 3
 *   Login reply     code = the login code, error code 0 = logged in, else refused;
 *                   body = ASCII text (at most Constants.MAX_ERROR_STRING_LENGTH), e.g. "LOGIN/PASSWORD INCORRECT".
 *                   The manager closes the connection after a refusal.
 *   Keep-alive      code 1, no body, every OMSConfig.iKeepAliveDelay seconds; the manager answers code 1, no body.
 *   Logout          code 2, no body; the manager closes the connection, no reply.
 *   Data packet     code 13000 (PGMessageCode.PAYMENT_UPDATE), body = the packet as SendDataToOMS receives it
 *                   (the queue packet without its 50-byte IP header; its own message code is an Int16 at body
 *                   offset 7). The manager sends nothing back for it.
 * The manager has 10 seconds to answer the login; a send that blocks for 10 seconds counts as a dropped link.
 * A dropped link is logged in to again like a failed connect: OMSConfig.iReconnectAttempts attempts,
 * OMSConfig.iReConnectDelay seconds apart, until DeInitialize.
 *
 * Each login, refusal, failed connect, dropped link and logout is written to WebAdmin with
 * stp_UpdateManagerConnectionStatus(@ManagerIP = sManagerIP, @Status = "0" logged in / "1" not,
 * @ErrorMessage = "" / the manager's refusal text, e.g. "LOGIN/PASSWORD INCORRECT" / "CONNECTION FAILED : ..." /
 * "CONNECTION LOST : ..." / "LOGGED OUT").
 */

using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FT.GenericBL;
using PaymentGateway.Logs;

namespace NetNetServiceExe
{
    /// <summary>
    /// The connection to one ODIN manager: logs in over TCP with the settings of its OMSConfig,
    /// keeps the session alive and sends it the packets of the queue.
    /// </summary>
    public class OMSConnect
    {
        #region DataMembers
        /// <summary>Handler of the log lines of every connection.</summary>
        public delegate void LogMessageHandler(LogMessageEventArgs data);
        /// <summary>Handler of the managers' status colours.</summary>
        public delegate void ManagerStatusHandler(ManagerStatusEventArgs data);
        /// <summary>A log line of a connection.</summary>
        public static event LogMessageHandler evtLogMessageHandler;
        /// <summary>A manager's status colour: green logged in, red not.</summary>
        public static event ManagerStatusHandler evtManagerStatusHandler;

        private OMSConfig objConfig;

        /// <summary>Length of the message header (the length field included).</summary>
        private const int C_I_HEADER_LEN = 16;
        /// <summary>Length of the version field of the login request.</summary>
        private const int C_I_VERSION_LEN = 20;
        /// <summary>Length of the login request body.</summary>
        private const int C_I_LOGIN_BODY_LEN = Constants.DEALERID_LEN + Constants.DEALERID_LEN + Constants.DB_PASSWORD_LEN + Constants.DB_PASSWORD_LEN + C_I_VERSION_LEN + 2 + 8 + 8;
        /// <summary>Message code of the keep-alive.</summary>
        private const short C_S_KEEPALIVE_CODE = 1;
        /// <summary>Message code of the logout.</summary>
        private const short C_S_LOGOUT_CODE = 2;
        /// <summary>Largest message accepted from the manager.</summary>
        private const int C_I_MAX_MESSAGE_LEN = 1048576;
        /// <summary>Milliseconds the manager has to answer the login, and that a send may block.</summary>
        private const int C_I_LOGIN_REPLY_TIMEOUT = 10000;

        /// <summary>Connection status written to WebAdmin: logged in.</summary>
        private const string C_S_STATUS_CONNECTED = "0";
        /// <summary>Connection status written to WebAdmin: not logged in.</summary>
        private const string C_S_STATUS_DISCONNECTED = "1";

        private volatile bool bConnected = false;
        private TcpClient tcpOMSClient;
        private ManualResetEvent mreStop;
        private readonly object objStateLock = new object();
        private readonly object objSendLock = new object();
        /// <summary>Held by the login attempts of Initialize and of a reconnect, one run at a time.</summary>
        private readonly object objLoginLock = new object();
        /// <summary>Set by DeInitialize: no login and no reconnect after it.</summary>
        private volatile bool bDeInitialized = false;
        /// <summary>Wakes a login run that waits between attempts when DeInitialize is called.</summary>
        private readonly ManualResetEvent mreDeInitialize = new ManualResetEvent(false);

        private MessageLogWriter objMessageLog;
        private MessageLogWriter objErrorLog;
        #endregion

        #region Properties
        /// <summary>True while the manager has accepted the login and the link is up.</summary>
        public bool IsConnected
        {
            get { return bConnected; }
        }
        #endregion

        #region SetConfigDetails
        /// <summary>Takes the settings of the manager.</summary>
        /// <param name="objpConfig">Settings of the manager (one row of stp_GetOdinManagerSettings)</param>
        public void SetConfigDetails(OMSConfig objpConfig)
        {
            objConfig = objpConfig;
        }
        #endregion

        #region Initialize
        /// <summary>
        /// Connects and logs in to the manager. A connect failure is retried iReconnectAttempts times,
        /// iReConnectDelay seconds apart; a refused login is not retried. Once logged in, a keep-alive
        /// thread and a reader thread run until DeInitialize or until the link drops; a dropped link
        /// is logged in to again the same way (Reconnect).
        /// The outcome goes to the status event and to WebAdmin (stp_UpdateManagerConnectionStatus).
        /// </summary>
        public void Initialize()
        {
            try
            {
                if (objConfig == null)
                {
                    PublishLog("Initialize", "Manager settings not set, login not attempted", EventType.Error, true);
                    return;
                }

                // A reconnect still waiting between its attempts gives way to this login.
                mreDeInitialize.Set();
                lock (objLoginLock)
                {
                    lock (objStateLock)
                    {
                        bDeInitialized = false;
                        mreDeInitialize.Reset();
                    }
                    CloseLink();
                    OpenLogWriters();
                    Login("Initialize", 1 + Math.Max(0, objConfig.iReconnectAttempts), false);
                }
            }
            catch (Exception exp)
            {
                PublishLog("Initialize", exp.ToString(), EventType.Error, false);
            }
        }

        /// <summary>
        /// Logs in again after the link dropped: iReconnectAttempts attempts, iReConnectDelay seconds
        /// apart, the first one after the delay too. Runs on its own thread; nothing is done while
        /// another login runs, and DeInitialize ends it.
        /// </summary>
        private void Reconnect()
        {
            try
            {
                if (!Monitor.TryEnter(objLoginLock))
                {
                    return;
                }
                try
                {
                    Login("Reconnect", objConfig.iReconnectAttempts, true);
                }
                finally
                {
                    Monitor.Exit(objLoginLock);
                }
            }
            catch (Exception exp)
            {
                PublishLog("Reconnect", exp.ToString(), EventType.Error, false);
            }
        }

        /// <summary>
        /// Up to iMaxAttempts connect-and-login attempts, iReConnectDelay seconds apart (and before the
        /// first when bWaitFirst). Ends at a login, at a refusal, after the last attempt (the manager
        /// is then recorded as not connected) or when DeInitialize is called.
        /// </summary>
        private void Login(string strFunctionName, int iMaxAttempts, bool bWaitFirst)
        {
            string strTargetIP = (objConfig.strMappedServerIp ?? "").Trim();
            if (strTargetIP == "")
            {
                strTargetIP = (objConfig.strServerIP ?? "").Trim();
            }
            string strError = "";

            for (int iAttempt = 1; iAttempt <= iMaxAttempts; iAttempt++)
            {
                if ((iAttempt > 1 || bWaitFirst) && mreDeInitialize.WaitOne(Math.Max(0, objConfig.iReConnectDelay) * 1000))
                {
                    return;
                }
                if (bDeInitialized)
                {
                    return;
                }
                PublishLog(strFunctionName, "Connecting to ODIN Manager " + strTargetIP + ":" + objConfig.iPortNo + " (attempt " + iAttempt + " of " + iMaxAttempts + ")", EventType.Information, false);

                string strReply;
                int iResult = ConnectAndLogin(strTargetIP, out strReply);
                if (iResult == 0)
                {
                    if (!StartSession())
                    {
                        return;
                    }
                    PublishLog(strFunctionName, "Logged in to ODIN Manager as " + objConfig.strDealerId + " : " + strReply, EventType.Information, true);
                    WriteMessageLog(strFunctionName, "Logged in to " + strTargetIP + ":" + objConfig.iPortNo + " as " + objConfig.strDealerId);
                    RaiseManagerStatus(Color.Green);
                    UpdateConnectionStatus(C_S_STATUS_CONNECTED, "");
                    return;
                }
                if (iResult == 1)
                {
                    PublishLog(strFunctionName, "Login refused by ODIN Manager for " + objConfig.strDealerId + " : " + strReply, EventType.Error, true);
                    RaiseManagerStatus(Color.Red);
                    UpdateConnectionStatus(C_S_STATUS_DISCONNECTED, strReply);
                    return;
                }
                strError = strReply;
                PublishLog(strFunctionName, "Connection to ODIN Manager failed (attempt " + iAttempt + " of " + iMaxAttempts + ") : " + strReply, EventType.Error, false);
            }

            if (!bDeInitialized)
            {
                PublishLog(strFunctionName, "Unable to connect to ODIN Manager " + strTargetIP + ":" + objConfig.iPortNo + " : " + strError, EventType.Error, true);
                RaiseManagerStatus(Color.Red);
                UpdateConnectionStatus(C_S_STATUS_DISCONNECTED, "CONNECTION FAILED : " + strError);
            }
        }

        /// <summary>
        /// One attempt: opens the TCP connection, sends the login and reads the reply.
        /// </summary>
        /// <returns>0 logged in, 1 refused by the manager, 2 connection failure</returns>
        private int ConnectAndLogin(string strTargetIP, out string strReply)
        {
            TcpClient tcpClient = new TcpClient();
            try
            {
                tcpClient.NoDelay = true;
                tcpClient.SendTimeout = C_I_LOGIN_REPLY_TIMEOUT;
                tcpClient.Connect(strTargetIP, objConfig.iPortNo);
                NetworkStream nsStream = tcpClient.GetStream();

                byte[] baLogin = BuildMessage(objConfig.iMessageCode, BuildLoginBody());
                nsStream.Write(baLogin, 0, baLogin.Length);
                nsStream.Flush();
                WriteMessageLog("ConnectAndLogin", "Login request sent : code " + objConfig.iMessageCode + " : dealer " + objConfig.strDealerId + " : group " + objConfig.strGroupId + " : version " + objConfig.strVersion + " : user type " + objConfig.iUserType);

                tcpClient.ReceiveTimeout = C_I_LOGIN_REPLY_TIMEOUT;
                tagPGMessageHeader objHeader;
                byte[] baBody;
                if (!ReadMessage(nsStream, out objHeader, out baBody))
                {
                    strReply = "Connection closed by the ODIN Manager before the login reply";
                    tcpClient.Close();
                    return 2;
                }
                strReply = Encoding.ASCII.GetString(baBody).TrimEnd('\0').Trim();
                if ((short)objHeader.enumMsgCode != objConfig.iMessageCode)
                {
                    strReply = "Unexpected message code " + (short)objHeader.enumMsgCode + " in reply to the login";
                    tcpClient.Close();
                    return 2;
                }
                if (objHeader.shortErrorCode != 0)
                {
                    if (strReply == "")
                    {
                        strReply = "LOGIN REFUSED (error code " + objHeader.shortErrorCode + ")";
                    }
                    tcpClient.Close();
                    return 1;
                }

                tcpClient.ReceiveTimeout = 0;
                lock (objStateLock)
                {
                    tcpOMSClient = tcpClient;
                }
                return 0;
            }
            catch (Exception exp)
            {
                strReply = exp.Message;
                tcpClient.Close();
                return 2;
            }
        }

        /// <summary>
        /// Marks the session logged in and starts its reader and keep-alive threads.
        /// </summary>
        /// <returns>false (the new link closed) when DeInitialize came first</returns>
        private bool StartSession()
        {
            TcpClient tcpSession;
            ManualResetEvent mreSession = new ManualResetEvent(false);
            lock (objStateLock)
            {
                if (bDeInitialized)
                {
                    CloseLink();
                    return false;
                }
                mreStop = mreSession;
                tcpSession = tcpOMSClient;
                bConnected = true;
            }

            Thread thReader = new Thread(delegate () { ReadFromOMS(tcpSession, mreSession); });
            thReader.IsBackground = true;
            thReader.Name = "OMSReader " + objConfig.strServerIP;
            thReader.Start();

            if (objConfig.iKeepAliveDelay > 0)
            {
                Thread thKeepAlive = new Thread(delegate () { SendKeepAlive(tcpSession, mreSession); });
                thKeepAlive.IsBackground = true;
                thKeepAlive.Name = "OMSKeepAlive " + objConfig.strServerIP;
                thKeepAlive.Start();
            }
            else
            {
                PublishLog("StartSession", "Keep alive delay is " + objConfig.iKeepAliveDelay + ", no keep-alive sent", EventType.Warning, false);
            }
            return true;
        }
        #endregion

        #region DeInitialize
        /// <summary>Logs out and closes the link; no reconnect follows.</summary>
        public void DeInitialize()
        {
            try
            {
                lock (objStateLock)
                {
                    bDeInitialized = true;
                }
                mreDeInitialize.Set();
                bool bWasConnected = bConnected;
                if (bWasConnected)
                {
                    try
                    {
                        WriteToOMS(tcpOMSClient, C_S_LOGOUT_CODE, new byte[0]);
                    }
                    catch (Exception exp)
                    {
                        PublishLog("DeInitialize", "Logout not sent : " + exp.Message, EventType.Warning, false);
                    }
                }
                CloseLink();

                if (bWasConnected)
                {
                    PublishLog("DeInitialize", "Logged out of ODIN Manager", EventType.Information, true);
                    WriteMessageLog("DeInitialize", "Logged out");
                    RaiseManagerStatus(Color.Red);
                    UpdateConnectionStatus(C_S_STATUS_DISCONNECTED, "LOGGED OUT");
                }
            }
            catch (Exception exp)
            {
                PublishLog("DeInitialize", exp.ToString(), EventType.Error, false);
            }
        }

        /// <summary>
        /// Stops the threads of the session and closes the socket.
        /// </summary>
        private void CloseLink()
        {
            lock (objStateLock)
            {
                bConnected = false;
                if (mreStop != null)
                {
                    mreStop.Set();
                }
                if (tcpOMSClient != null)
                {
                    try
                    {
                        tcpOMSClient.Close();
                    }
                    catch
                    {
                    }
                }
                tcpOMSClient = null;
            }
        }

        /// <summary>
        /// Called by the threads when the link fails: closes it, turns the status red, records it and
        /// starts the reconnect (when iReconnectAttempts is above 0). Nothing is done if the session has
        /// already ended.
        /// </summary>
        private void LinkDropped(TcpClient tcpSession, ManualResetEvent mreSession, string strReason)
        {
            lock (objStateLock)
            {
                if (mreSession.WaitOne(0) || tcpSession != tcpOMSClient)
                {
                    return;
                }
                CloseLink();
            }
            PublishLog("LinkDropped", "Connection to ODIN Manager lost : " + strReason, EventType.Error, true);
            RaiseManagerStatus(Color.Red);
            UpdateConnectionStatus(C_S_STATUS_DISCONNECTED, "CONNECTION LOST : " + strReason);
            if (objConfig.iReconnectAttempts > 0 && !bDeInitialized)
            {
                Thread thReconnect = new Thread(Reconnect);
                thReconnect.IsBackground = true;
                thReconnect.Name = "OMSReconnect " + objConfig.strServerIP;
                thReconnect.Start();
            }
        }
        #endregion

        #region Session threads
        /// <summary>
        /// Reader thread: reads what the manager sends until the session ends; notices the link dropping.
        /// </summary>
        private void ReadFromOMS(TcpClient tcpSession, ManualResetEvent mreSession)
        {
            try
            {
                NetworkStream nsStream = tcpSession.GetStream();
                while (!mreSession.WaitOne(0))
                {
                    tagPGMessageHeader objHeader;
                    byte[] baBody;
                    if (!ReadMessage(nsStream, out objHeader, out baBody))
                    {
                        LinkDropped(tcpSession, mreSession, "connection closed by the ODIN Manager");
                        return;
                    }
                    if ((short)objHeader.enumMsgCode != C_S_KEEPALIVE_CODE)
                    {
                        PublishLog("ReadFromOMS", "Message from ODIN Manager : code " + (short)objHeader.enumMsgCode + " : error code " + objHeader.shortErrorCode + " : " + Encoding.ASCII.GetString(baBody).TrimEnd('\0'), EventType.Warning, false);
                    }
                }
            }
            catch (Exception exp)
            {
                LinkDropped(tcpSession, mreSession, exp.Message);
            }
        }

        /// <summary>
        /// Keep-alive thread: sends a keep-alive every iKeepAliveDelay seconds until the session ends.
        /// </summary>
        private void SendKeepAlive(TcpClient tcpSession, ManualResetEvent mreSession)
        {
            while (!mreSession.WaitOne(objConfig.iKeepAliveDelay * 1000))
            {
                try
                {
                    WriteToOMS(tcpSession, C_S_KEEPALIVE_CODE, new byte[0]);
                    PublishLog("SendKeepAlive", "Keep-alive sent to ODIN Manager", EventType.Information, false);
                }
                catch (Exception exp)
                {
                    LinkDropped(tcpSession, mreSession, "keep-alive not sent : " + exp.Message);
                    return;
                }
            }
        }
        #endregion

        #region SendDataToOMS
        /// <summary>Sends one packet to the manager.</summary>
        /// <param name="baData">The queue packet without its 50-byte IP header</param>
        /// <returns>true when sent; false when not logged in or the send failed (the caller re-queues it)</returns>
        public bool SendDataToOMS(byte[] baData)
        {
            TcpClient tcpSession = null;
            ManualResetEvent mreSession = null;
            try
            {
                if (baData == null)
                {
                    PublishLog("SendDataToOMS", "No packet data to send", EventType.Error, false);
                    return false;
                }
                short shortPacketCode = baData.Length >= 9 ? BitConverter.ToInt16(baData, 7) : (short)0;
                lock (objSendLock)
                {
                    lock (objStateLock)
                    {
                        tcpSession = tcpOMSClient;
                        mreSession = mreStop;
                    }
                    if (!bConnected || tcpSession == null)
                    {
                        PublishLog("SendDataToOMS", "Not logged in to ODIN Manager, packet not sent", EventType.Warning, false);
                        return false;
                    }
                    WriteToOMS(tcpSession, (short)PGMessageCode.PAYMENT_UPDATE, baData);
                }

                PublishLog("SendDataToOMS", "Packet sent to ODIN Manager : message code " + shortPacketCode + " : " + baData.Length + " bytes", EventType.Information, false);
                WriteMessageLog("SendDataToOMS", "Packet sent : message code " + shortPacketCode + " : " + baData.Length + " bytes : " + BitConverter.ToString(baData).Replace("-", ""));
                return true;
            }
            catch (Exception exp)
            {
                PublishLog("SendDataToOMS", "Packet not sent : " + exp.Message, EventType.Error, false);
                if (tcpSession != null && mreSession != null)
                {
                    LinkDropped(tcpSession, mreSession, exp.Message);
                }
                return false;
            }
        }
        #endregion

        #region GetODINDBConnection
        /// <summary>The connection string of the manager's own database.</summary>
        public string GetODINDBConnection()
        {
            return objConfig == null ? "" : objConfig.strODINDBConnection;
        }
        #endregion

        #region Packets
        /// <summary>Writes one message to the manager's socket; the sends of the threads do not interleave.</summary>
        private void WriteToOMS(TcpClient tcpSession, short shortCode, byte[] baBody)
        {
            lock (objSendLock)
            {
                byte[] baMessage = BuildMessage(shortCode, baBody);
                NetworkStream nsStream = tcpSession.GetStream();
                nsStream.Write(baMessage, 0, baMessage.Length);
                nsStream.Flush();
            }
        }

        /// <summary>
        /// Builds one message: the header (length, code, error code 0, time stamp) followed by the body.
        /// </summary>
        private byte[] BuildMessage(short shortCode, byte[] baBody)
        {
            tagPGMessageHeader objHeader = new tagPGMessageHeader();
            objHeader.enumMsgCode = (PGMessageCode)shortCode;
            objHeader.shortErrorCode = 0;
            objHeader.lTimeStamp = Convert.ToInt64(DateTime.Now.ToString("yyyyMMddHHmmss"));

            byte[] baMessage = new byte[C_I_HEADER_LEN + baBody.Length];
            Buffer.BlockCopy(BitConverter.GetBytes(C_I_HEADER_LEN - 4 + baBody.Length), 0, baMessage, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((short)objHeader.enumMsgCode), 0, baMessage, 4, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(objHeader.shortErrorCode), 0, baMessage, 6, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(objHeader.lTimeStamp), 0, baMessage, 8, 8);
            Buffer.BlockCopy(baBody, 0, baMessage, C_I_HEADER_LEN, baBody.Length);
            return baMessage;
        }

        /// <summary>
        /// Builds the body of the login request from the manager settings.
        /// </summary>
        private byte[] BuildLoginBody()
        {
            byte[] baBody = new byte[C_I_LOGIN_BODY_LEN];
            int iOffset = 0;
            iOffset = PutText(baBody, iOffset, objConfig.strDealerId, Constants.DEALERID_LEN, "dealer id");
            iOffset = PutText(baBody, iOffset, objConfig.strGroupId, Constants.DEALERID_LEN, "group id");
            iOffset = PutText(baBody, iOffset, objConfig.strPassword, Constants.DB_PASSWORD_LEN, "password");
            iOffset = PutText(baBody, iOffset, objConfig.strNewPassword, Constants.DB_PASSWORD_LEN, "new password");
            iOffset = PutText(baBody, iOffset, objConfig.strVersion, C_I_VERSION_LEN, "version");
            Buffer.BlockCopy(BitConverter.GetBytes(objConfig.iUserType), 0, baBody, iOffset, 2);
            Buffer.BlockCopy(BitConverter.GetBytes(objConfig.lEncryptionKey1value), 0, baBody, iOffset + 2, 8);
            Buffer.BlockCopy(BitConverter.GetBytes(objConfig.lEncryptionKey3value), 0, baBody, iOffset + 10, 8);
            return baBody;
        }

        /// <summary>
        /// Writes a text as ASCII into a NUL-padded field; a longer text is cut (and logged).
        /// </summary>
        /// <returns>The offset after the field</returns>
        private int PutText(byte[] baBuffer, int iOffset, string strValue, int iFieldLen, string strFieldName)
        {
            byte[] baValue = Encoding.ASCII.GetBytes((strValue ?? "").Trim());
            if (baValue.Length > iFieldLen)
            {
                PublishLog("BuildLoginBody", "The " + strFieldName + " is longer than " + iFieldLen + " characters and is cut", EventType.Warning, false);
            }
            Buffer.BlockCopy(baValue, 0, baBuffer, iOffset, Math.Min(baValue.Length, iFieldLen));
            return iOffset + iFieldLen;
        }

        /// <summary>
        /// Reads one message from the manager.
        /// </summary>
        /// <returns>false when the manager closed the connection</returns>
        private bool ReadMessage(NetworkStream nsStream, out tagPGMessageHeader objHeader, out byte[] baBody)
        {
            objHeader = new tagPGMessageHeader();
            baBody = null;
            byte[] baLength = new byte[4];
            if (!ReadExactly(nsStream, baLength, 4))
            {
                return false;
            }
            int iLength = BitConverter.ToInt32(baLength, 0);
            if (iLength < C_I_HEADER_LEN - 4 || iLength > C_I_MAX_MESSAGE_LEN)
            {
                throw new InvalidDataException("Invalid message length " + iLength + " from the ODIN Manager");
            }
            byte[] baMessage = new byte[iLength];
            if (!ReadExactly(nsStream, baMessage, iLength))
            {
                return false;
            }
            objHeader.enumMsgCode = (PGMessageCode)BitConverter.ToInt16(baMessage, 0);
            objHeader.shortErrorCode = BitConverter.ToInt16(baMessage, 2);
            objHeader.lTimeStamp = BitConverter.ToInt64(baMessage, 4);
            baBody = new byte[iLength - (C_I_HEADER_LEN - 4)];
            Buffer.BlockCopy(baMessage, C_I_HEADER_LEN - 4, baBody, 0, baBody.Length);
            return true;
        }

        /// <summary>
        /// Reads exactly iCount bytes; false when the connection closes first.
        /// </summary>
        private bool ReadExactly(NetworkStream nsStream, byte[] baBuffer, int iCount)
        {
            int iRead = 0;
            while (iRead < iCount)
            {
                int iBytes = nsStream.Read(baBuffer, iRead, iCount - iRead);
                if (iBytes <= 0)
                {
                    return false;
                }
                iRead += iBytes;
            }
            return true;
        }
        #endregion

        #region Status and logs
        /// <summary>
        /// Writes the manager's connection status and error text to WebAdmin. A failure is logged, never thrown.
        /// </summary>
        /// <param name="strStatus">"0" logged in, "1" not logged in</param>
        /// <param name="strErrorMessage">Why not ("" when logged in)</param>
        private void UpdateConnectionStatus(string strStatus, string strErrorMessage)
        {
            SqlConnection connWA = new SqlConnection();
            try
            {
                connWA.ConnectionString = GenericConfigManager.WEBADMIN_CONN_STRING;
                SqlCommand cmdWAservice = new SqlCommand("Exec stp_UpdateManagerConnectionStatus @ManagerIP, @Status, @ErrorMessage", connWA);
                cmdWAservice.Parameters.AddWithValue("@ManagerIP", (objConfig.strServerIP ?? "").Trim());
                cmdWAservice.Parameters.AddWithValue("@Status", strStatus);
                cmdWAservice.Parameters.AddWithValue("@ErrorMessage", strErrorMessage ?? "");
                connWA.Open();
                cmdWAservice.ExecuteNonQuery();
                connWA.Close();
            }
            catch (Exception exp)
            {
                PublishLog("UpdateConnectionStatus", "Connection status " + strStatus + " not written to WebAdmin : " + exp.Message, EventType.Error, false);
            }
            finally
            {
                if (connWA.State == ConnectionState.Open)
                {
                    connWA.Close();
                }
            }
        }

        /// <summary>
        /// Raises the manager's status colour for the grid (keyed by sManagerIP).
        /// </summary>
        private void RaiseManagerStatus(Color objColor)
        {
            try
            {
                ManagerStatusHandler objHandler = evtManagerStatusHandler;
                if (objHandler != null)
                {
                    objHandler(new ManagerStatusEventArgs((objConfig.strServerIP ?? "").Trim(), objColor));
                }
            }
            catch (Exception exp)
            {
                PublishLog("RaiseManagerStatus", exp.ToString(), EventType.Error, false);
            }
        }

        /// <summary>
        /// Publishes a log line of this connection; errors also go to the error log file.
        /// </summary>
        private void PublishLog(string strFunctionName, string strMessage, EventType evtType, bool bDisplayInGrid)
        {
            try
            {
                string strManagerIP = objConfig == null ? "" : (objConfig.strServerIP ?? "").Trim();
                LogMessageHandler objHandler = evtLogMessageHandler;
                if (objHandler != null)
                {
                    objHandler(new LogMessageEventArgs("OMSConnect.cs", strFunctionName, strMessage, evtType, strManagerIP, bDisplayInGrid));
                }
                MessageLogWriter objLog = objErrorLog;
                if (evtType == EventType.Error && objLog != null)
                {
                    lock (objLog)
                    {
                        objLog.WriteLog("NetNetService", "OMSConnect.cs", strFunctionName, strManagerIP + " : " + strMessage, MessageType.Error);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes a line to the message log file of the manager (OMSConfig strSendMessageLog).
        /// </summary>
        private void WriteMessageLog(string strFunctionName, string strMessage)
        {
            try
            {
                MessageLogWriter objLog = objMessageLog;
                if (objLog != null)
                {
                    lock (objLog)
                    {
                        objLog.WriteLog("NetNetService", "OMSConnect.cs", strFunctionName, (objConfig.strServerIP ?? "").Trim() + " : " + strMessage, MessageType.Success);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens the message and error log files named in the manager settings (none when the path is empty).
        /// </summary>
        private void OpenLogWriters()
        {
            try
            {
                if (objMessageLog == null && !string.IsNullOrEmpty(objConfig.strSendMessageLog))
                {
                    objMessageLog = new MessageLogWriter(objConfig.strSendMessageLog, objConfig.strSendMessageLogInitials, true);
                }
                if (objErrorLog == null && !string.IsNullOrEmpty(objConfig.strErrorLog))
                {
                    objErrorLog = new MessageLogWriter(objConfig.strErrorLog, objConfig.strErrorLogInitials, true);
                }
            }
            catch (Exception exp)
            {
                PublishLog("OpenLogWriters", exp.Message, EventType.Warning, false);
            }
        }
        #endregion
    }
}
