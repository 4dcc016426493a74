/*
 * Builds a depository allocation request, sends it as a fixed-layout binary message to the order
 * system's queue and records it in the database. DPAllocDeallocRequest copies its arguments into
 * the properties, opens a connection and transaction, and calls SendDataToOMS, which encodes the
 * properties with GenerateDPBytes and writes the bytes to the queue at PG_MSMQ_PATH. Only after a
 * successful send is the row inserted and committed. GenerateDPBytes reads the properties, so they
 * must be filled before it runs. CheckResponse polls the database for the reply to a request
 * reference and returns a status code and detail separated by '|'.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using FT.GenericBL;

    public class clsDPOMSRequest
    {
    #region Declarations

    /// <summary>
    /// Backing fields for CVFValue and BuyPrice. DPAllocDeallocRequest sets neither of them, nor
    /// PledgedQuantity, so unless a caller sets these properties first they are encoded as 0.
    /// </summary>
    private int iCVFValue;
    private double dblBuyPrice;
    #endregion
        #region "Properties"
        public string ManagerId { get; set; }
        public string DealerId { get; set; }
        public string MGRDealerId { get; set; }
        public string GroupId { get; set; }
        public string DealerCode { get; set; }
        public string DPBenificiaryId { get; set; }
        public string ISIN { get; set; }
        /// <summary>
        /// Kept as text because GenerateDPBytes compares it by string equality with the configured
        /// allocation code. Message code 7 becomes "7" and would not match a configured "07".
        /// </summary>
        public string DPMessageCode { get; set; }
        public int IncrementalQuantity { get; set; }
        public int CollateralQuantity { get; set; }
        public double CollateralPrice { get; set; }
        public int HaircutPercentage { get; set; }
        public int CVFValue { get { return iCVFValue; } set { iCVFValue = value; } }
        public double BuyPrice { get { return dblBuyPrice; } set { dblBuyPrice = value; } }
        public int PledgedQuantity { get; set; }
        public string TxnRefNo { get; set; }
        /// <summary>
        /// Written as ASCII at the flag offset of the allocation block.
        /// </summary>
        public string RequestStatusFlag { get; set; }

        #endregion


    #region "Private Methods"

        /// <summary>
        /// Returns false when building or writing the message fails. If GenerateDPBytes returns
        /// null, WriteMessage throws on it, so that also returns false.
        /// </summary>
        private bool SendDataToOMS()
        {
            try
            {
                byte[] OutByte;

                OutByte = GenerateDPBytes();
                MSMQHandler.OrdrEQueuewriter msmq = new MSMQHandler.OrdrEQueuewriter(PGConfigManager.PG_MSMQ_PATH, MSMQHandler.MessageFormat.Binary);
                msmq.WriteMessage(OutByte);

                return true;

            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("clsDPOMSRequest.cs", "SendDataToOMS", Convert.ToString(ex));
                return false;
            }
        }

    /// <summary>
    /// Fills the properties from the arguments, sends to the order system, then inserts the request
    /// row inside a transaction. The queue write is not part of that transaction, so a rolled-back
    /// insert leaves a message that has already been sent. The method returns "Y" when both the
    /// send and the insert succeed; "N" when the send fails (no row is inserted), the insert fails,
    /// or opening the connection or starting the transaction throws.
    /// </summary>
    public string DPAllocDeallocRequest(string strpManagerIp, string strOdinConnection, string strDPConnection,
        string strpUserId, string strpGroupId, string strpExchange,
        string strpDPBankId, string strpISIN, string strpDPBenificiayId, int ipIncrementalQuantity, int ipCollateralQuantity,
        string strpDealerCode, double dblpCollateralPrice, int ipHaircutPercentage, int ipDPMessageCode, string strpDesc, string strTxnRefNo,string strPGDealerId)
    {
        try
        {
            string strStoredProcedure = String.Empty;

            SqlConnection conn = new System.Data.SqlClient.SqlConnection();
            SqlCommand cmd = new System.Data.SqlClient.SqlCommand();
            conn.ConnectionString = strDPConnection;

            // The connection and transaction are opened before the send, so a database that cannot
            // be reached answers "N" before anything is queued.
            conn.Open();
            SqlTransaction myTrans = conn.BeginTransaction();
            cmd.Connection = conn;
            // 0 removes the command timeout, so the insert waits as long as the database takes.
            cmd.CommandTimeout = 0;
            cmd.Transaction = myTrans;

            try
            {
                // strpManagerIp feeds the first 50 bytes of the message header. strpDesc,
                // strpExchange and strpDPBankId go only to the database row, not into the message.
                ManagerId = strpManagerIp;
                DealerId = strpUserId;
                GroupId = strpGroupId;
                DealerCode = strpDealerCode;
                DPBenificiaryId = strpDPBenificiayId;
                ISIN = strpISIN;
                IncrementalQuantity = ipIncrementalQuantity;
                CollateralQuantity = ipCollateralQuantity;
                CollateralPrice = dblpCollateralPrice;
                HaircutPercentage = ipHaircutPercentage;
                MGRDealerId = strPGDealerId;
                DPMessageCode = Convert.ToString(ipDPMessageCode);
                TxnRefNo = strTxnRefNo;
                // Every request built here carries the flag "Y".
                RequestStatusFlag = "Y";

                // A failed send is not recorded as a request.
                if (!SendDataToOMS())
                {
                    // Returning here still runs the finally block; nothing has been executed in
                    // the transaction, and it is never committed.
                    return "N";
                }

                // Text command calling the procedure with named parameters, so the values stay
                // parameters and are not spliced into the text.
                strStoredProcedure = "Exec stp_InsertDPOMSRequest @TxnRefNo, @DealerId, @GroupId, @DealerCode, @MGRDealerId, ";
                strStoredProcedure = strStoredProcedure + "@ManagerId, @Exchange, @DPBankId, @DPBenificiaryId, @ISIN, @IncrementalQuantity, ";
                strStoredProcedure = strStoredProcedure + "@CollateralQuantity, @CollateralPrice, @HaircutPercentage, @DPMessageCode, @Desc";

                cmd.CommandType = CommandType.Text;
                cmd.CommandText = strStoredProcedure;
                // Null strings are inserted as empty text rather than NULL.
                cmd.Parameters.AddWithValue("@TxnRefNo", strTxnRefNo ?? "");
                cmd.Parameters.AddWithValue("@DealerId", DealerId ?? "");
                cmd.Parameters.AddWithValue("@GroupId", GroupId ?? "");
                cmd.Parameters.AddWithValue("@DealerCode", DealerCode ?? "");
                cmd.Parameters.AddWithValue("@MGRDealerId", MGRDealerId ?? "");
                cmd.Parameters.AddWithValue("@ManagerId", ManagerId ?? "");
                cmd.Parameters.AddWithValue("@Exchange", strpExchange ?? "");
                cmd.Parameters.AddWithValue("@DPBankId", strpDPBankId ?? "");
                cmd.Parameters.AddWithValue("@DPBenificiaryId", DPBenificiaryId ?? "");
                cmd.Parameters.AddWithValue("@ISIN", ISIN ?? "");
                cmd.Parameters.AddWithValue("@IncrementalQuantity", IncrementalQuantity);
                cmd.Parameters.AddWithValue("@CollateralQuantity", CollateralQuantity);
                cmd.Parameters.AddWithValue("@CollateralPrice", CollateralPrice);
                cmd.Parameters.AddWithValue("@HaircutPercentage", HaircutPercentage);
                // The message code goes in as the original int, not as the string property.
                cmd.Parameters.AddWithValue("@DPMessageCode", ipDPMessageCode);
                cmd.Parameters.AddWithValue("@Desc", strpDesc ?? "");
                cmd.ExecuteNonQuery();

                myTrans.Commit();

            }
            catch (Exception ex)
            {
                // If Rollback itself throws, that exception passes through finally to the outer
                // catch, which also answers "N".
                myTrans.Rollback();
                ErrorLog.WriteLog("clsDPOMSRequest.cs", "DPAllocDeallocRequest", Convert.ToString(ex));
                return "N";
            }
            finally
            {
                // Runs on every exit path, including the early "N" return and the rollback.
                cmd.Dispose();

                if (conn.State != ConnectionState.Closed)
                {
                    conn.Close();
                }
                conn.Dispose();
            }

            return "Y";
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("clsDPOMSRequest.cs", "DPAllocDeallocRequest", Convert.ToString(ex));
            return "N";
        }
    }

    /// <summary>
    /// Encodes the properties as one binary message: a header carrying ManagerId, the reference,
    /// lengths and message type, followed by the allocation block. Integers and doubles go through
    /// BitConverter, so they are in the machine's byte order. Strings are ASCII, with any non-ASCII
    /// character becoming '?'. A null string property or a non-numeric TxnRefNo or DPMessageCode
    /// throws; the error is logged and null is returned.
    /// </summary>
    private byte[] GenerateDPBytes()
    {
        byte[] Result;
        Result = null;
        try
        {
            byte[] byTmpTxnRefNo,
                byTmpDPMessageCode, byTmpDealerId, byTmpGroupId, byTmpDealerCode,
                byTmpISIN, byTmpDPBenificiaryId, byTmpIncrementalQuantity, byTmpCollateralQuantity,
                byTmpCollateralPrice, byTmpHaircutPercentage, byTmpIPAddress, byTmpExcPayload, byTmpPayload, byTmpCVFValue, byTmpBuyPrice,
                byTmpPledgeQty, byTmpHeaderLen, byTmpMGRDealerId, byStatusFlag, byTmpMessageType;

            // Written at header offset 59 as a 4-byte int.
            int iMessageType = 13;

            int ipPayLoadLength = 30007;
            // Shifts every allocation-block offset from the dealer code on, and the header fields
            // from offset 74 on, by 2 bytes; the sizes below add it in the same way.
            int iExtraSpace = 2;
            // These defaults are replaced inside the allocation branch before anything is written.
            int iExcPayLoadLength = 105 + iExtraSpace;
            int iPayLoadLength = 132 + iExtraSpace;

            byTmpIPAddress = System.Text.Encoding.ASCII.GetBytes(ManagerId);
            // A null TxnRefNo converts to 0; text that is not a whole number throws
            // FormatException.
            byTmpTxnRefNo = System.BitConverter.GetBytes(Convert.ToInt64(TxnRefNo));
            byTmpDPMessageCode = System.BitConverter.GetBytes(Convert.ToInt32(DPMessageCode));
            byTmpDealerId = System.Text.Encoding.ASCII.GetBytes(DealerId);
            byTmpGroupId = System.Text.Encoding.ASCII.GetBytes(GroupId);
            byTmpDealerCode = System.Text.Encoding.ASCII.GetBytes(DealerCode);
            byTmpISIN = System.Text.Encoding.ASCII.GetBytes(ISIN);
            byTmpDPBenificiaryId = System.Text.Encoding.ASCII.GetBytes(DPBenificiaryId);
            byTmpIncrementalQuantity = System.BitConverter.GetBytes(IncrementalQuantity);
            byTmpCollateralQuantity = System.BitConverter.GetBytes(CollateralQuantity);
            byTmpCollateralPrice = System.BitConverter.GetBytes(CollateralPrice);
            byTmpHaircutPercentage = System.BitConverter.GetBytes(HaircutPercentage);
            byTmpHeaderLen = System.BitConverter.GetBytes(ipPayLoadLength);
            byTmpExcPayload = System.BitConverter.GetBytes(iExcPayLoadLength);
            byTmpPayload = System.BitConverter.GetBytes(iPayLoadLength);
            byTmpMessageType = System.BitConverter.GetBytes(iMessageType);
            byTmpMGRDealerId = System.Text.Encoding.ASCII.GetBytes(MGRDealerId);
            byStatusFlag = System.Text.Encoding.ASCII.GetBytes(RequestStatusFlag);

            // The two layouts differ only at the tail. The "N" structure ends with the status flag
            // at 119; the new one puts PledgedQuantity at 119 and the flag at 123. The allocation
            // block is therefore 129 or 133 bytes, and the whole message is 208 or 212.
            // Only the allocation message code is built; for any other code Result stays null,
            // WriteMessage throws on it and the request is answered "N".
            if (DPMessageCode == ConfigManager.DP_ALLOCATION_MSGCODE)
            {
                if (PGConfigManager.DP_ALLOCATION_NEW_STRUCTURE == "N")
                {
                    // The value written is 119 for the "N" layout and 123 for the other.
                    iExcPayLoadLength = 117 + iExtraSpace;
                }
                else
                {
                    iExcPayLoadLength = 121 + iExtraSpace;
                }
                // The payload length field is 146 for both layouts.
                int iTempPayLoadLength = 144 + iExtraSpace;
                byTmpExcPayload = System.BitConverter.GetBytes(iExcPayLoadLength);
                byTmpPayload = System.BitConverter.GetBytes(iTempPayLoadLength);

                byTmpCVFValue = System.BitConverter.GetBytes(CVFValue);
                byTmpBuyPrice = System.BitConverter.GetBytes(BuyPrice);
                byTmpPledgeQty = System.BitConverter.GetBytes(PledgedQuantity);

                byte[] byTmpAllocInfo;
                if (PGConfigManager.DP_ALLOCATION_NEW_STRUCTURE == "N")
                {
                    byTmpAllocInfo = new byte[127 + iExtraSpace];
                }
                else
                {
                    byTmpAllocInfo = new byte[131 + iExtraSpace];
                }
                // byTmpTxnRefNo is 8 bytes and the message code is written at 7, so the code
                // overwrites the high byte of TxnRefNo. The same happens in the header, where the
                // reference at 50 meets the header length at 57, which meets the message type at 59.
                // The later copy wins, so this order must not change.
                System.Buffer.BlockCopy(byTmpTxnRefNo, 0, byTmpAllocInfo, 0, byTmpTxnRefNo.Length);
                System.Buffer.BlockCopy(byTmpDPMessageCode, 0, byTmpAllocInfo, 7, byTmpDPMessageCode.Length);
                // Each string field only has room up to the next field's offset: MGRDealerId 15
                // bytes (11 to 25), DealerCode 6, DealerId 16, GroupId 16, ISIN 14 and
                // DPBenificiaryId 9. A longer value runs into the next field and is overwritten by
                // it. A value that runs past the end of the block throws, and null is returned.
                // Shorter values leave zero bytes as padding.
                System.Buffer.BlockCopy(byTmpMGRDealerId, 0, byTmpAllocInfo, 11, byTmpMGRDealerId.Length);
                System.Buffer.BlockCopy(byTmpDealerCode, 0, byTmpAllocInfo, 24 + iExtraSpace, byTmpDealerCode.Length);

                System.Buffer.BlockCopy(byTmpDealerId, 0, byTmpAllocInfo, 30 + iExtraSpace, byTmpDealerId.Length);
                System.Buffer.BlockCopy(byTmpGroupId, 0, byTmpAllocInfo, 46 + iExtraSpace, byTmpGroupId.Length);
                System.Buffer.BlockCopy(byTmpISIN, 0, byTmpAllocInfo, 62 + iExtraSpace, byTmpISIN.Length);
                System.Buffer.BlockCopy(byTmpDPBenificiaryId, 0, byTmpAllocInfo, 76 + iExtraSpace, byTmpDPBenificiaryId.Length);
                // Numeric fields sit at block offsets 87 (incremental quantity), 91 (collateral
                // quantity), 95 (collateral price, 8 bytes), 103 (haircut), 107 (CVF value) and
                // 111 (buy price, 8 bytes), which ends at 118.
                System.Buffer.BlockCopy(byTmpIncrementalQuantity, 0, byTmpAllocInfo, 85 + iExtraSpace, byTmpIncrementalQuantity.Length);
                System.Buffer.BlockCopy(byTmpCollateralQuantity, 0, byTmpAllocInfo, 89 + iExtraSpace, byTmpCollateralQuantity.Length);
                System.Buffer.BlockCopy(byTmpCollateralPrice, 0, byTmpAllocInfo, 93 + iExtraSpace, byTmpCollateralPrice.Length);
                System.Buffer.BlockCopy(byTmpHaircutPercentage, 0, byTmpAllocInfo, 101 + iExtraSpace, byTmpHaircutPercentage.Length);
                System.Buffer.BlockCopy(byTmpCVFValue, 0, byTmpAllocInfo, 105 + iExtraSpace, byTmpCVFValue.Length);
                System.Buffer.BlockCopy(byTmpBuyPrice, 0, byTmpAllocInfo, 109 + iExtraSpace, byTmpBuyPrice.Length);
                if (PGConfigManager.DP_ALLOCATION_NEW_STRUCTURE == "N")
                {
                    System.Buffer.BlockCopy(byStatusFlag, 0, byTmpAllocInfo, 117 + iExtraSpace, byStatusFlag.Length);
                }
                else
                {
                    System.Buffer.BlockCopy(byTmpPledgeQty, 0, byTmpAllocInfo, 117 + iExtraSpace, byTmpPledgeQty.Length);
                    System.Buffer.BlockCopy(byStatusFlag, 0, byTmpAllocInfo, 121 + iExtraSpace, byStatusFlag.Length);
                }

                if (PGConfigManager.DP_ALLOCATION_NEW_STRUCTURE == "N")
                {
                    // The block starts at 78, so 78 + 129 = 207 or 78 + 133 = 211 bytes are
                    // filled, leaving one zero byte at the end in either layout.
                    Result = new byte[204 + iExtraSpace + iExtraSpace];
                }
                else
                {
                    Result = new byte[208 + iExtraSpace + iExtraSpace];
                }

                // ManagerId is copied at 0 and has 50 bytes before the reference at 50; a longer
                // value is overwritten from 50 on.
                System.Buffer.BlockCopy(byTmpIPAddress, 0, Result, 0, byTmpIPAddress.Length);
                System.Buffer.BlockCopy(byTmpTxnRefNo, 0, Result, 50, byTmpTxnRefNo.Length);
                System.Buffer.BlockCopy(byTmpHeaderLen, 0, Result, 57, byTmpHeaderLen.Length);
                System.Buffer.BlockCopy(byTmpMessageType, 0, Result, 59, byTmpMessageType.Length);
                // The payload length goes at 70; bytes 63 to 69 stay zero.
                System.Buffer.BlockCopy(byTmpPayload, 0, Result, 70, byTmpPayload.Length);
                // This field keeps only its first two bytes, because the allocation block copied
                // next starts at 78.
                System.Buffer.BlockCopy(byTmpExcPayload, 0, Result, 74 + iExtraSpace, byTmpExcPayload.Length);
                System.Buffer.BlockCopy(byTmpAllocInfo, 0, Result, 76 + iExtraSpace, byTmpAllocInfo.Length);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged here and not rethrown.
            ErrorLog.WriteLog("clsDPOMSRequest.cs", "GenerateDPBytes", ex.ToString());
        }
        return Result;
    }
    /// <summary>
    /// Polls for the reply to a request reference and returns "Y|" with the allocation transaction
    /// number, "N|No Response received" or "E|SQL Error". It makes up to PG_FALOOPS_COUNTER
    /// attempts, each after a 500 ms sleep, so a counter of 10 waits about 5 s before giving up. A
    /// counter of 0 or less skips the loop and returns an empty string without recording an error.
    /// A counter that is not a number lands in the outer catch.
    /// </summary>
    private string CheckResponse(string sTranReqID, string strDpConnection)
    {
        try
        {
            int iLoopCounter = Convert.ToInt32(PGConfigManager.PG_FALOOPS_COUNTER.Trim());
            string sReturnValue = "";
            int i = 0;
            GenericDBManipulation.DataFetcher objDataFetcher = new GenericDBManipulation.DataFetcher(strDpConnection);

            DataTable dtResponse = new DataTable();
            for (i = 0; i < iLoopCounter; i++)
            {
                int iRetVal = 0;
                string sErrorMessage = string.Empty;
                string sQry = string.Empty;
                // The pause comes before each query, so even the first check waits 500 ms.
                System.Threading.Thread.Sleep(500);



                // Single quotes are doubled so the reference stays one string literal in the EXEC
                // text.
                sQry = "Exec stp_GetDPTransactionId '" + sTranReqID.Trim().Replace("'", "''") + "' ";

                dtResponse = objDataFetcher.ExecuteTable(sQry, ref iRetVal, ref sErrorMessage, 0);
                objDataFetcher.CloseConnection();

                // The code treats a non-zero iRetVal as a SQL error and stops at once; no error
                // row is written for it.
                if (iRetVal == 0)
                {

                    if (dtResponse != null)
                    {
                        if (dtResponse.Rows.Count > 0)
                        {
                            string sDPTransactionId = Convert.ToString(dtResponse.Rows[0][0]);
                            string sAllocationTransactionNo = Convert.ToString(dtResponse.Rows[0][1]);
                            // Only a trimmed first column of "1" counts as a reply; anything else
                            // keeps polling, and the second column supplies the allocation number.
                            if (sDPTransactionId.Trim() == "1")
                            {
                                sReturnValue = "Y|" + sAllocationTransactionNo;
                                break;
                            }
                            else
                            {
                                sReturnValue = "N|No Response received";

                            }
                        }
                        else
                        {
                            sReturnValue = "N|No Response received";
                        }
                    }
                    else
                    {
                        sReturnValue = "N|No Response received";
                    }
                }
                else
                {
                    sReturnValue = "E|SQL Error";
                    break;
                }
            }

            try
            {
                // Only a final "N" is recorded through stp_InsertDPOMSError; "Y", "E" and the
                // empty result are not.
                if (sReturnValue.Contains("|"))
                {
                    if (sReturnValue.Split('|')[0].Trim() == "N")
                    {
                        int iRetVal = 0;
                        string sErrorMessage = string.Empty;
                        string sQry = string.Empty;
                        sQry = "Exec stp_InsertDPOMSError '" + sTranReqID.Trim().Replace("'", "''") + "' ";
                        objDataFetcher.ExecuteQuery(sQry, ref iRetVal, ref sErrorMessage);
                        objDataFetcher.CloseConnection();
                    }
                }

            }
            catch (Exception ex)
            {
                // A failed error insert is logged but does not change the returned value.
                ErrorLog.WriteLog("clsDPOMSRequest.cs", "CheckResponse", Convert.ToString(ex));

            }
            return sReturnValue;
        }
        catch (Exception ex)
        {

            ErrorLog.WriteLog("clsDPOMSRequest.cs", "CheckResponse", Convert.ToString(ex));

            // Errors before or during polling answer as no response, without writing an error row.
            return "N|No Response received";

        }
    }

        #endregion "Private Methods"
}
