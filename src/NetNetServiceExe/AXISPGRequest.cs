/*
 * Builds fixed-width ASCII frames for payment gateway requests and writes them as binary messages
 * to a queue whose path comes from configuration. SendDataToAXIS sends a 120-byte heartbeat frame
 * that holds only a message code and a time-based transaction ID. The balance, hold and release
 * path first records the request through a stored procedure, and only then builds the 130-byte
 * frame and puts it on the queue, so a database failure stops the send. Exceptions on these paths
 * are caught and logged inside, so callers get no signal that a send failed.
 */
using MSMQHandler;
using FT.GenericBL;
using System;
using System.Text;

namespace NetNetServiceExe
{
    /// <summary>
    /// Fields of one payment gateway request. Each is written as ASCII into a fixed 130-byte frame.
    /// </summary>
    public struct tagAXISPGStruct
    {
        /// <summary>
        /// Holds one of the configured request IDs chosen by request type. It stays null when the
        /// type matches none of them.
        /// </summary>
        public string MessageCode { get; set; }
        public string UserId { get; set; }
        public string GroupId { get; set; }
        /// <summary>
        /// Holds the blocked amount as text, zero-padded on the left to at least 16 characters.
        /// </summary>
        public string Amount { get; set; }
        public string TransactionId { get; set; }
        public string AccountNo { get; set; }
        public string HoldReleaseFlag { get; set; }
        public string ProductCode { get; set; }
    }
    public class AXISPGRequest
    {
        string strQueuePath;
        /// <summary>
        /// One queue writer is created per instance and shared by every send from that instance.
        /// </summary>
        OrdrEQueuewriter qwSendData;
        public AXISPGRequest()
        {
            // The writer is opened with the binary message format, which carries the byte frames
            // built below.
            qwSendData = new OrdrEQueuewriter(PGConfigManager.PG_AXIS_WRITE_QUEUEPATH, MessageFormat.Binary);            
        }
        /// <summary>
        /// Heartbeat frame of 120 bytes: the message code goes at offset 0 and the transaction ID
        /// at offset 70, the same slots GenerateBytes uses, and every other byte is zero. A null
        /// MessageCode or TransactionId makes GetBytes throw.
        /// </summary>
        private byte[] GenerateBytesForHeartBeat(tagAXISPGStruct pAXISPGStruct)
        {
            byte[] bytMessageCode = Encoding.ASCII.GetBytes(pAXISPGStruct.MessageCode);
            byte[] bytTransactionId = Encoding.ASCII.GetBytes(pAXISPGStruct.TransactionId);
            byte[] bytAllInputData = new byte[120];
            Buffer.BlockCopy(bytMessageCode, 0, bytAllInputData, 0, bytMessageCode.Length);
            Buffer.BlockCopy(bytTransactionId, 0, bytAllInputData, 70, bytTransactionId.Length);
            return bytAllInputData;
        }
        /// <summary>
        /// Slots are the code at 0, user at 10, group at 30, amount at 50, transaction at 70,
        /// account at 90, flag at 110 and product at 120, and unused bytes stay zero. Any null field throws. Any
        /// field longer than 20 characters, or 10 for the flag, runs into the next slot or throws.
        /// </summary>
        private byte[] GenerateBytes(tagAXISPGStruct pAXISPGStruct)
        {
            // ASCII encoding writes one byte per character and replaces anything outside 0-127
            // with '?', so each byte length equals its string length.
            byte[] bytMessageCode = Encoding.ASCII.GetBytes(pAXISPGStruct.MessageCode);
            byte[] bytUserId = Encoding.ASCII.GetBytes(pAXISPGStruct.UserId);
            // Only the group ID is trimmed, so surrounding spaces in the other fields are sent as
            // they are.
            byte[] bytGroupId = Encoding.ASCII.GetBytes(pAXISPGStruct.GroupId.Trim());
            byte[] bytAmount = Encoding.ASCII.GetBytes(pAXISPGStruct.Amount);
            byte[] bytTransactionId = Encoding.ASCII.GetBytes(pAXISPGStruct.TransactionId);
            byte[] bytAccountNo = Encoding.ASCII.GetBytes(pAXISPGStruct.AccountNo);
            byte[] bytHoldReleaseFlag = Encoding.ASCII.GetBytes(pAXISPGStruct.HoldReleaseFlag);

            // A null product code becomes empty, which leaves bytes 120-129 zero. The other fields
            // have no such guard.
            byte[] bytProductCode = Encoding.ASCII.GetBytes(pAXISPGStruct.ProductCode ?? "");
            byte[] bytAllInputData = new byte[130];
            Buffer.BlockCopy(bytMessageCode, 0, bytAllInputData, 0, bytMessageCode.Length);
            Buffer.BlockCopy(bytUserId, 0, bytAllInputData, 10, bytUserId.Length);
            Buffer.BlockCopy(bytGroupId, 0, bytAllInputData, 30, bytGroupId.Length);
            Buffer.BlockCopy(bytAmount, 0, bytAllInputData, 50, bytAmount.Length);
            Buffer.BlockCopy(bytTransactionId, 0, bytAllInputData, 70, bytTransactionId.Length);
            Buffer.BlockCopy(bytAccountNo, 0, bytAllInputData, 90, bytAccountNo.Length);
            Buffer.BlockCopy(bytHoldReleaseFlag, 0, bytAllInputData, 110, bytHoldReleaseFlag.Length);
            Buffer.BlockCopy(bytProductCode, 0, bytAllInputData, 120, bytProductCode.Length);
            return bytAllInputData;
        }   
        public void SendDataToAXIS(int intRequestType)
        {
            try
            {
                tagAXISPGStruct pAXISPGStruct = new tagAXISPGStruct();
                // Only type 4 sets a message code. For any other value MessageCode stays null, the
                // heartbeat builder throws, and the catch below logs it without sending anything.
                if (intRequestType == 4)
                {
                    pAXISPGStruct.MessageCode = PGConfigManager.PG_AXIS_HEARTBEAT_REQUEST_ID;
                }
                // The "HB" prefix plus ddMMyyHHmmss gives 14 characters, within the 20-byte slot.
                // IDs repeat when two are sent within the same second.
                pAXISPGStruct.TransactionId = "HB" + DateTime.Now.ToString("ddMMyyHHmmss");
                qwSendData.WriteMessage(GenerateBytesForHeartBeat(pAXISPGStruct));
            }
            catch (Exception ex)
            {
                // The full exception text is logged and swallowed.
                ErrorLog.WriteLog("AXISPGRequest.cs", "SendDataToAXIS", ex.ToString());
            }
        }
        public void SendDataToAXISAndUpdatedinDB(string strBankId, string strTxnRefNo, string strUserId, string strGroupId, int intRequestType, string strAccountNo, double dblBlockedAmt, double dblAvailBalance, bool bRespReceived, string strHoldReleaseFlag, string strEnteredBy, string strBatchId)
        {
            // Passes an empty product code, so the product slot of the frame stays zero.
            SendDataToAXISAndUpdatedinDBreturn(strBankId, strTxnRefNo, strUserId, strGroupId, intRequestType, strAccountNo, dblBlockedAmt, dblAvailBalance, bRespReceived, strHoldReleaseFlag, strEnteredBy, strBatchId, "");
        }
        /// <summary>
        /// The same request with the product code, written at bytes 120-129 of the 130-byte frame.
        /// </summary>
        public void SendDataToAXISAndUpdatedinDBreturn(string strBankId, string strTxnRefNo, string strUserId, string strGroupId, int intRequestType, string strAccountNo, double dblBlockedAmt, double dblAvailBalance, bool bRespReceived, string strHoldReleaseFlag, string strEnteredBy, string strBatchId, string strProductCode)
        {
            try
            {
                // A database object is created on each call from the configured connection name.
                // The stored procedure's parameters are matched by position to the arguments that
                // follow.
                Microsoft.Practices.EnterpriseLibrary.Data.Database objDataBase = Microsoft.Practices.EnterpriseLibrary.Data.DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
                // The account number, hold/release flag and product code are not passed to the
                // procedure, and the ninth argument is sent as null. The update runs before the
                // queue write, so a failure here skips the send.
                objDataBase.ExecuteNonQuery("stp_PGUpdateBOBRequestResponse", strBankId, strTxnRefNo, strUserId, strGroupId,
                     intRequestType, dblBlockedAmt, dblAvailBalance, bRespReceived, null, strEnteredBy, strBatchId);
                tagAXISPGStruct pAXISPGStruct = new tagAXISPGStruct();
                // Types 1, 2 and 3 map to the balance inquiry, fund hold and fund release IDs. Any
                // other type leaves MessageCode null, so GenerateBytes throws after the database
                // row has already been written.
                if (intRequestType == 1)
                {
                    pAXISPGStruct.MessageCode = PGConfigManager.PG_AXIS_BALANCE_INQUIRY_REQUEST_ID;
                }
                else if (intRequestType == 2)
                {
                    pAXISPGStruct.MessageCode = PGConfigManager.PG_AXIS_FUND_HOLD_REQUEST_ID;
                }
                else if (intRequestType == 3)
                {
                    pAXISPGStruct.MessageCode = PGConfigManager.PG_AXIS_FUND_RELEASE_REQUEST_ID;
                }
                pAXISPGStruct.UserId = strUserId;
                pAXISPGStruct.GroupId = strGroupId;
                // ToString uses the current culture and PadLeft never truncates. For example,
                // 1500.5 becomes "00000000001500.5", 16 characters inside the 20-byte slot, while
                // longer text spills into the next slot.
                pAXISPGStruct.Amount = dblBlockedAmt.ToString().PadLeft(16, '0');
                pAXISPGStruct.TransactionId = strTxnRefNo;
                pAXISPGStruct.AccountNo = strAccountNo;
                pAXISPGStruct.HoldReleaseFlag = strHoldReleaseFlag;
                pAXISPGStruct.ProductCode = strProductCode;
                qwSendData.WriteMessage(GenerateBytes(pAXISPGStruct));
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("AXISPGRequest.cs", "SendDataToAXISAndUpdatedinDB", ex.ToString());
            }
        }
    }
}
