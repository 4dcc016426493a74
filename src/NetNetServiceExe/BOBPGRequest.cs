/*
 * Packs payment gateway requests into fixed 120-byte ASCII frames and writes each one as a single
 * message to one queue. The constructor opens that queue. SendDataToMELVAZO sends a heartbeat
 * frame that carries only a code and a time-based ID. SendDataToBOBAndUpdatedinDB first records
 * the request through a stored procedure, then fills a tagBOBPGStruct, packs it with GenerateBytes
 * and queues it. Both send methods catch and log every exception, so a caller never learns that a
 * send failed.
 */
using MSMQHandler;
using FT.GenericBL;
using System;
using System.Text;

namespace NetNetServiceExe
{
    /// <summary>
    /// A value type, so a new instance starts with every field null until the send methods set it.
    /// </summary>
    public struct tagBOBPGStruct
    {
        public string MessageCode { get; set; }
        public string UserId { get; set; }
        public string GroupId { get; set; }
        public string Amount { get; set; }
        public string TransactionId { get; set; }
        public string AccountNo { get; set; }
        public string HoldReleaseFlag { get; set; }
    }
    public class BOBPGRequest
    {
        string strQueuePath;
        /// <summary>
        /// Every queue write from this instance goes to the one configured write queue, in binary
        /// format.
        /// </summary>
        OrdrEQueuewriter qwSendData;
        /// <summary>
        /// A queue open or create failure is thrown out of this constructor, unlike failures in the
        /// send methods, which are only logged.
        /// </summary>
        public BOBPGRequest()
        {
            qwSendData = new OrdrEQueuewriter(PGConfigManager.PG_BOB_WRITE_QUEUEPATH, MessageFormat.Binary);
        }
        /// <summary>
        /// The layout is identical to the 120-byte heartbeat frame used for the other gateway.
        /// </summary>
        private byte[] GenerateBytesForHeartBeat(tagBOBPGStruct pBOBPGStruct)
        {
            byte[] bytMessageCode = Encoding.ASCII.GetBytes(pBOBPGStruct.MessageCode);
            byte[] bytTransactionId = Encoding.ASCII.GetBytes(pBOBPGStruct.TransactionId);
            // Every byte outside the two copied fields stays zero. A transaction ID longer than 50
            // bytes overruns the array and makes BlockCopy throw, and a message code longer than
            // 70 bytes is partly overwritten by the ID.
            byte[] bytAllInputData = new byte[120];
            Buffer.BlockCopy(bytMessageCode, 0, bytAllInputData, 0, bytMessageCode.Length);
            Buffer.BlockCopy(bytTransactionId, 0, bytAllInputData, 70, bytTransactionId.Length);
            return bytAllInputData;
        }
        /// <summary>
        /// The slots are the code at 0, user at 10, group at 30, amount at 50, transaction at 70,
        /// account at 90 and flag at 110. There is no product slot. A null field throws. A flag
        /// longer than 10 bytes throws, because 110 + 10 is the end of the array.
        /// </summary>
        private byte[] GenerateBytes(tagBOBPGStruct pBOBPGStruct)
        {
            byte[] bytMessageCode = Encoding.ASCII.GetBytes(pBOBPGStruct.MessageCode);
            byte[] bytUserId = Encoding.ASCII.GetBytes(pBOBPGStruct.UserId);
            // Only the group ID is trimmed; every other field keeps its spaces.
            byte[] bytGroupId = Encoding.ASCII.GetBytes(pBOBPGStruct.GroupId.Trim());
            byte[] bytAmount = Encoding.ASCII.GetBytes(pBOBPGStruct.Amount);
            byte[] bytTransactionId = Encoding.ASCII.GetBytes(pBOBPGStruct.TransactionId);
            byte[] bytAccountNo = Encoding.ASCII.GetBytes(pBOBPGStruct.AccountNo);
            byte[] bytHoldReleaseFlag = Encoding.ASCII.GetBytes(pBOBPGStruct.HoldReleaseFlag);

            byte[] bytAllInputData = new byte[120];
            Buffer.BlockCopy(bytMessageCode, 0, bytAllInputData, 0, bytMessageCode.Length);
            Buffer.BlockCopy(bytUserId, 0, bytAllInputData, 10, bytUserId.Length);
            Buffer.BlockCopy(bytGroupId, 0, bytAllInputData, 30, bytGroupId.Length);
            // For example, an amount of 1500.5 becomes "00000000001500.5": 16 bytes at 50-65, with
            // 66-69 left zero.
            Buffer.BlockCopy(bytAmount, 0, bytAllInputData, 50, bytAmount.Length);
            Buffer.BlockCopy(bytTransactionId, 0, bytAllInputData, 70, bytTransactionId.Length);
            Buffer.BlockCopy(bytAccountNo, 0, bytAllInputData, 90, bytAccountNo.Length);
            Buffer.BlockCopy(bytHoldReleaseFlag, 0, bytAllInputData, 110, bytHoldReleaseFlag.Length);
            return bytAllInputData;
        }
        public void SendDataToMELVAZO(int intRequestType)
        {
            try
            {
                tagBOBPGStruct pBOBPGStruct = new tagBOBPGStruct();
                // Only type 4 sets a code. Any other type leaves it null, so packing throws and
                // the catch logs it without queuing anything.
                if (intRequestType == 4)
                {
                    pBOBPGStruct.MessageCode = PGConfigManager.PG_BOB_HEARTBEAT_REQUEST_ID;
                }
                // The 12-digit ddMMyyHHmmss value fits its 20-byte slot. Unlike the other gateway,
                // there is no prefix.
                pBOBPGStruct.TransactionId = DateTime.Now.ToString("ddMMyyHHmmss");
                // A failed queue write is logged once and not retried.
                qwSendData.WriteMessage(GenerateBytesForHeartBeat(pBOBPGStruct));
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("BOBPGRequest.cs", "SendDataToMELVAZO", ex.ToString());
            }
        }
        public void SendDataToBOBAndUpdatedinDB(string strBankId, string strTxnRefNo, string strUserId, string strGroupId, int intRequestType, string strAccountNo, double dblBlockedAmt, double dblAvailBalance, bool bRespReceived, string strHoldReleaseFlag, string strEnteredBy, string strBatchId)
        {
            try
            {
                // The stored procedure below takes its values by position, with null in the ninth
                // place, so they must stay in the procedure's parameter order.
                Microsoft.Practices.EnterpriseLibrary.Data.Database objDataBase = Microsoft.Practices.EnterpriseLibrary.Data.DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
                // The row is written before the queue send, so a send failure leaves a logged
                // request that was never delivered.
                objDataBase.ExecuteNonQuery("stp_PGUpdateBOBRequestResponse", strBankId, strTxnRefNo, strUserId, strGroupId,
                     intRequestType, dblBlockedAmt, dblAvailBalance, bRespReceived, null, strEnteredBy, strBatchId);

                tagBOBPGStruct pBOBPGStruct = new tagBOBPGStruct();
                // Request type 1 is a balance inquiry, 2 a hold and 3 a release. Any other value
                // leaves the code null, and GenerateBytes throws.
                if (intRequestType == 1)
                {
                    pBOBPGStruct.MessageCode = PGConfigManager.PG_BOB_BALANCE_INQUIRY_REQUEST_ID;
                }
                else if (intRequestType == 2)
                {
                    pBOBPGStruct.MessageCode = PGConfigManager.PG_BOB_FUND_HOLD_REQUEST_ID;
                }
                else if (intRequestType == 3)
                {
                    pBOBPGStruct.MessageCode = PGConfigManager.PG_BOB_FUND_RELEASE_REQUEST_ID;
                }
                pBOBPGStruct.UserId = strUserId;
                // A null group ID throws at Trim inside GenerateBytes, after the database row is
                // already written.
                pBOBPGStruct.GroupId = strGroupId;
                // The padding is only to the left. Amounts longer than 16 characters are not
                // truncated, and they run past the amount slot.
                pBOBPGStruct.Amount = dblBlockedAmt.ToString().PadLeft(16, '0');
                pBOBPGStruct.TransactionId = strTxnRefNo;
                pBOBPGStruct.AccountNo = strAccountNo;
                pBOBPGStruct.HoldReleaseFlag = strHoldReleaseFlag;
                qwSendData.WriteMessage(GenerateBytes(pBOBPGStruct));
            }
            catch (Exception ex)
            {
                // The caller gets no result, so a failure is visible only in this log entry.
                ErrorLog.WriteLog("BOBPGRequest.cs", "SendDataToBOBAndUpdatedinDB", ex.ToString());
            }
        }
    }
}
