namespace FT.GenericBL
{
    /// <summary>
    /// Payment-gateway settings. Values from the PaymentGateway table tbl_Applicationconfig; each key is the member's name.
    /// The table is read once, on first use (ApplicationConfigReader).
    /// </summary>
    public static class PGConfigManager
    {
        #region Threads and queues
        /// <summary>"0" runs two dedicated reader threads; n sets the thread pool to n threads.</summary>
        public static string PG_THREAD_COUNT { get { return ApplicationConfigReader.GetText(nameof(PG_THREAD_COUNT)); } }
        /// <summary>Milliseconds to sleep when a queue is empty.</summary>
        public static string PG_THREAD_SLEEP_INTERVAL { get { return ApplicationConfigReader.GetText(nameof(PG_THREAD_SLEEP_INTERVAL)); } }
        /// <summary>MSMQ path of NetNetService's inbound queue (limit and allocation packets).</summary>
        public static string PG_MSMQ_PATH { get { return ApplicationConfigReader.GetText(nameof(PG_MSMQ_PATH)); } }
        /// <summary>Message code of the fund-allocation packets, "13000".</summary>
        public static string PG_MSG_CODE { get { return ApplicationConfigReader.GetText(nameof(PG_MSG_CODE)); } }
        /// <summary>"ON" sends limit updates to the ODIN manager.</summary>
        public static string PG_LIMITS_FLAG { get { return ApplicationConfigReader.GetText(nameof(PG_LIMITS_FLAG)); } }
        /// <summary>"ON" confirms limit updates of SSO versions from the database.</summary>
        public static string PG_LIMITUPDATE_RESPONSECHECK_FROM_ODIN { get { return ApplicationConfigReader.GetText(nameof(PG_LIMITUPDATE_RESPONSECHECK_FROM_ODIN)); } }
        /// <summary>Milliseconds between bulk PG-limit upload polls.</summary>
        public static string PG_BULKPGLIMITUPLOAD_SLEEP_INTERVAL { get { return ApplicationConfigReader.GetText(nameof(PG_BULKPGLIMITUPLOAD_SLEEP_INTERVAL)); } }
        /// <summary>MSMQ path of the fund-upload hold requests.</summary>
        public static string FUND_UPLOAD_HOLD_QUEUEPATH { get { return ApplicationConfigReader.GetText(nameof(FUND_UPLOAD_HOLD_QUEUEPATH)); } }
        /// <summary>Number of fund-allocation response polls, 500 ms apart.</summary>
        public static string PG_FALOOPS_COUNTER { get { return ApplicationConfigReader.GetText(nameof(PG_FALOOPS_COUNTER)); } }
        #endregion
        #region ODIN manager login
        /// <summary>Milliseconds between manager logins.</summary>
        public static string PG_LOGIN_REQUEST_DELAY { get { return ApplicationConfigReader.GetText(nameof(PG_LOGIN_REQUEST_DELAY)); } }
        /// <summary>Number of manager reconnect passes.</summary>
        public static string PG_LOGIN_RECONNECT_ATTEMPTS { get { return ApplicationConfigReader.GetText(nameof(PG_LOGIN_RECONNECT_ATTEMPTS)); } }
        /// <summary>Milliseconds before each reconnect pass.</summary>
        public static string PG_LOGIN_REQUEST_RECONNECT_DELAY { get { return ApplicationConfigReader.GetText(nameof(PG_LOGIN_REQUEST_RECONNECT_DELAY)); } }
        #endregion
        #region DP auto hold and pledge
        /// <summary>DP auto-hold mode: "LOGIN", "SCHEDULAR" or "OFF".</summary>
        public static string DP_AUTO_HOLD_MODE { get { return ApplicationConfigReader.GetText(nameof(DP_AUTO_HOLD_MODE)); } }
        /// <summary>MSMQ path of the DP auto-hold login messages.</summary>
        public static string DP_AUTO_HOLD_QUEUEPATH { get { return ApplicationConfigReader.GetText(nameof(DP_AUTO_HOLD_QUEUEPATH)); } }
        /// <summary>Seconds between DP auto-hold schedule checks.</summary>
        public static string DP_AUTOHOLD_DBPOOLINGINTERVAL { get { return ApplicationConfigReader.GetText(nameof(DP_AUTOHOLD_DBPOOLINGINTERVAL)); } }
        /// <summary>Time of day of the scheduled DP auto hold, e.g. "09:15".</summary>
        public static string DP_AUTO_HOLD_SCHEDULEDTIME { get { return ApplicationConfigReader.GetText(nameof(DP_AUTO_HOLD_SCHEDULEDTIME)); } }
        /// <summary>Base URL of the PGDP node service, ending in "/".</summary>
        public static string PGDP_NODE_SERVICE_URL { get { return ApplicationConfigReader.GetText(nameof(PGDP_NODE_SERVICE_URL)); } }
        /// <summary>"N" builds the old DP allocation packet; anything else the new one.</summary>
        public static string DP_ALLOCATION_NEW_STRUCTURE { get { return ApplicationConfigReader.GetText(nameof(DP_ALLOCATION_NEW_STRUCTURE)); } }
        /// <summary>"ON" starts the CDSL pledge scheduler.</summary>
        public static string PLEDGE_CDSL_SCHEDULAR { get { return ApplicationConfigReader.GetText(nameof(PLEDGE_CDSL_SCHEDULAR)); } }
        #endregion
        #region AXIS
        /// <summary>AXIS switch host.</summary>
        public static string PG_AXIS_TCP_IP_ADDRESS { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_TCP_IP_ADDRESS)); } }
        /// <summary>AXIS switch port.</summary>
        public static string PG_AXIS_TCP_IP_PORT { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_TCP_IP_PORT)); } }
        /// <summary>MSMQ path that AXISTCPService reads (same queue as PG_AXIS_WRITE_QUEUEPATH).</summary>
        public static string PG_AXIS_READ_QUEUEPATH { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_READ_QUEUEPATH)); } }
        /// <summary>MSMQ path that AXISPGRequest writes.</summary>
        public static string PG_AXIS_WRITE_QUEUEPATH { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_WRITE_QUEUEPATH)); } }
        /// <summary>ISO 8583 message type of AXIS requests.</summary>
        public static string PG_AXIS_REQUEST_MESSAGE_ID { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_REQUEST_MESSAGE_ID)); } }
        /// <summary>ISO 8583 message type of AXIS heartbeats.</summary>
        public static string PG_AXIS_REQUEST_HEARTBEAT_MESSAGE_ID { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_REQUEST_HEARTBEAT_MESSAGE_ID)); } }
        /// <summary>ISO field 24 of AXIS requests.</summary>
        public static string PG_AXIS_FUNCTION_CODE { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_FUNCTION_CODE)); } }
        /// <summary>ISO field 24 of AXIS heartbeats.</summary>
        public static string PG_AXIS_HEARTBEAT_FUNCTION_CODE { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_HEARTBEAT_FUNCTION_CODE)); } }
        /// <summary>ISO field 32 (3 characters).</summary>
        public static string PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE)); } }
        /// <summary>ISO field 34 (9 characters).</summary>
        public static string PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_EXTENDED_PRIMARY_ACCOUNT_NUMBER)); } }
        /// <summary>ISO field 41.</summary>
        public static string PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_CARD_ACCEPTOR_TERMINAL_ID)); } }
        /// <summary>ISO field 42.</summary>
        public static string PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_CARD_ACCEPTOR_IDENTIFICATION)); } }
        /// <summary>ISO field 123 of AXIS requests.</summary>
        public static string PG_AXIS_DC_CONTROLLER_ID { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_DC_CONTROLLER_ID)); } }
        /// <summary>ISO field 123 of AXIS heartbeats.</summary>
        public static string PG_AXIS_HEARTBEAT_DC_CONTROLLER_ID { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_HEARTBEAT_DC_CONTROLLER_ID)); } }
        /// <summary>Leading text of field 125 for a balance inquiry.</summary>
        public static string PG_AXIS_BALANCE_INQUIRY_MESSAGETYPE { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_BALANCE_INQUIRY_MESSAGETYPE)); } }
        /// <summary>Leading text of field 125 for a block (hold).</summary>
        public static string PG_AXIS_BLOCK_MESSAGETYPE { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_BLOCK_MESSAGETYPE)); } }
        /// <summary>Leading text of field 125 for an unblock (release).</summary>
        public static string PG_AXIS_UNBLOCK_MESSAGETYPE { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_UNBLOCK_MESSAGETYPE)); } }
        /// <summary>Default block reason code in field 125.</summary>
        public static string PG_AXIS_BLOCKID_REASON_CODE { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_BLOCKID_REASON_CODE)); } }
        /// <summary>Block action type in field 125.</summary>
        public static string PG_AXIS_BLOCKID_ACTIONTYPE { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_BLOCKID_ACTIONTYPE)); } }
        /// <summary>Remarks in field 125 for a block.</summary>
        public static string PG_AXIS_BLOCKID_REMARKS_FOR_BLOCK { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_BLOCKID_REMARKS_FOR_BLOCK)); } }
        /// <summary>Remarks in field 125 for an unblock.</summary>
        public static string PG_AXIS_BLOCKID_REMARKS_FOR_UNBLOCK { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_BLOCKID_REMARKS_FOR_UNBLOCK)); } }
        /// <summary>Block expiry date in field 125.</summary>
        public static string PG_AXIS_BLOCK_EXPIRY_DATE { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_BLOCK_EXPIRY_DATE)); } }
        /// <summary>Queue message code and processing code of a balance inquiry.</summary>
        public static string PG_AXIS_BALANCE_INQUIRY_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_BALANCE_INQUIRY_REQUEST_ID)); } }
        /// <summary>Queue message code and processing code of a fund hold.</summary>
        public static string PG_AXIS_FUND_HOLD_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_FUND_HOLD_REQUEST_ID)); } }
        /// <summary>Queue message code and processing code of a fund release.</summary>
        public static string PG_AXIS_FUND_RELEASE_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_FUND_RELEASE_REQUEST_ID)); } }
        /// <summary>Queue message code and processing code of a heartbeat.</summary>
        public static string PG_AXIS_HEARTBEAT_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_AXIS_HEARTBEAT_REQUEST_ID)); } }
        /// <summary>Milliseconds between AXIS heartbeats.</summary>
        public static int PG_AXIS_HEARTBEAT_REQUEST_INTERVAL { get { return ApplicationConfigReader.GetNumber(nameof(PG_AXIS_HEARTBEAT_REQUEST_INTERVAL)); } }
        /// <summary>Milliseconds to wait after an AXIS reconnect.</summary>
        public static int PG_AXIS_SERVICE_RECONNECT_INTERVAL { get { return ApplicationConfigReader.GetNumber(nameof(PG_AXIS_SERVICE_RECONNECT_INTERVAL)); } }
        /// <summary>Milliseconds between AXIS hold requests of an upload.</summary>
        public static int PG_AXIS_REQUEST_THREAD_INTERVAL { get { return ApplicationConfigReader.GetNumber(nameof(PG_AXIS_REQUEST_THREAD_INTERVAL)); } }
        #endregion
        #region BOB / MELVAZO
        /// <summary>BOB (MELVAZO) switch host.</summary>
        public static string PG_MELVAZO_TCP_IP_ADDRESS { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_TCP_IP_ADDRESS)); } }
        /// <summary>BOB (MELVAZO) switch port.</summary>
        public static string PG_MELVAZO_TCP_IP_PORT { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_TCP_IP_PORT)); } }
        /// <summary>MSMQ path that BOBTCPService reads (same queue as PG_BOB_WRITE_QUEUEPATH).</summary>
        public static string PG_MELVAZO_READ_QUEUEPATH { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_READ_QUEUEPATH)); } }
        /// <summary>ISO 8583 message type of BOB requests.</summary>
        public static string PG_MELVAZO_REQUEST_MESSAGE_ID { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_REQUEST_MESSAGE_ID)); } }
        /// <summary>ISO 8583 message type of BOB heartbeats.</summary>
        public static string PG_MELVAZO_REQUEST_HEARTBEAT_MESSAGE_ID { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_REQUEST_HEARTBEAT_MESSAGE_ID)); } }
        /// <summary>ISO field 2.</summary>
        public static string PG_MELVAZO_PRIMARY_ACCOUNT_NO { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_PRIMARY_ACCOUNT_NO)); } }
        /// <summary>ISO field 24 of BOB requests.</summary>
        public static string PG_MELVAZO_FUNCTION_CODE { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_FUNCTION_CODE)); } }
        /// <summary>ISO field 24 of BOB heartbeats.</summary>
        public static string PG_MELVAZO_HEARTBEAT_FUNCTION_CODE { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_HEARTBEAT_FUNCTION_CODE)); } }
        /// <summary>ISO field 32.</summary>
        public static string PG_MELVAZO_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_ACQUIRING_INSTITUTION_IDENTIFICATION_CODE)); } }
        /// <summary>ISO field 123 of BOB requests.</summary>
        public static string PG_MELVAZO_DC_CONTROLLER_ID { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_DC_CONTROLLER_ID)); } }
        /// <summary>ISO field 123 of BOB heartbeats.</summary>
        public static string PG_MELVAZO_HEARTBEAT_DC_CONTROLLER_ID { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_HEARTBEAT_DC_CONTROLLER_ID)); } }
        /// <summary>Processing code of a balance inquiry (equal to PG_BOB_BALANCE_INQUIRY_REQUEST_ID).</summary>
        public static string PG_MELVAZO_BALANCE_INQUIRY_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_BALANCE_INQUIRY_REQUEST_ID)); } }
        /// <summary>Processing code of a fund hold (equal to PG_BOB_FUND_HOLD_REQUEST_ID).</summary>
        public static string PG_MELVAZO_FUND_HOLD_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_FUND_HOLD_REQUEST_ID)); } }
        /// <summary>Processing code of a fund release (equal to PG_BOB_FUND_RELEASE_REQUEST_ID).</summary>
        public static string PG_MELVAZO_FUND_RELEASE_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_FUND_RELEASE_REQUEST_ID)); } }
        /// <summary>Processing code of a heartbeat (equal to PG_BOB_HEARTBEAT_REQUEST_ID).</summary>
        public static string PG_MELVAZO_HEARTBEAT_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_MELVAZO_HEARTBEAT_REQUEST_ID)); } }
        /// <summary>Milliseconds between BOB heartbeats.</summary>
        public static int PG_MELVAZO_HEARTBEAT_REQUEST_INTERVAL { get { return ApplicationConfigReader.GetNumber(nameof(PG_MELVAZO_HEARTBEAT_REQUEST_INTERVAL)); } }
        /// <summary>Milliseconds to wait after a BOB reconnect.</summary>
        public static int PG_MELVAZO_SERVICE_RECONNECT_INTERVAL { get { return ApplicationConfigReader.GetNumber(nameof(PG_MELVAZO_SERVICE_RECONNECT_INTERVAL)); } }
        /// <summary>MSMQ path that BOBPGRequest writes.</summary>
        public static string PG_BOB_WRITE_QUEUEPATH { get { return ApplicationConfigReader.GetText(nameof(PG_BOB_WRITE_QUEUEPATH)); } }
        /// <summary>Queue message code of a BOB balance inquiry.</summary>
        public static string PG_BOB_BALANCE_INQUIRY_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_BOB_BALANCE_INQUIRY_REQUEST_ID)); } }
        /// <summary>Queue message code of a BOB fund hold.</summary>
        public static string PG_BOB_FUND_HOLD_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_BOB_FUND_HOLD_REQUEST_ID)); } }
        /// <summary>Queue message code of a BOB fund release.</summary>
        public static string PG_BOB_FUND_RELEASE_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_BOB_FUND_RELEASE_REQUEST_ID)); } }
        /// <summary>Queue message code of a BOB heartbeat.</summary>
        public static string PG_BOB_HEARTBEAT_REQUEST_ID { get { return ApplicationConfigReader.GetText(nameof(PG_BOB_HEARTBEAT_REQUEST_ID)); } }
        /// <summary>"ON" turns on the BOB auto fund hold of GTD orders.</summary>
        public static string PG_BOB_AUTO_FUNDHOLD { get { return ApplicationConfigReader.GetText(nameof(PG_BOB_AUTO_FUNDHOLD)); } }
        /// <summary>Number of polls for a BOB balance reply.</summary>
        public static int PG_BOB_REQUEST_DBPOLL_COUNT { get { return ApplicationConfigReader.GetNumber(nameof(PG_BOB_REQUEST_DBPOLL_COUNT)); } }
        /// <summary>Milliseconds between those polls.</summary>
        public static int PG_BOB_REQUEST_SLEEP_INTERVAL { get { return ApplicationConfigReader.GetNumber(nameof(PG_BOB_REQUEST_SLEEP_INTERVAL)); } }
        #endregion
    }
}
