using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Linq;
using FT.GenericBL;
using Microsoft.Practices.EnterpriseLibrary.Data;

/// <summary>
/// A hold request to a depository bank: its header, the ISIN lines and the calls that number,
/// store and format it.
/// </summary>
public class clsDPSendRequest
{
    /// <summary>Message version, e.g. DPIF0200.</summary>
    public string MessageVersion { get; set; }
    /// <summary>Message type, e.g. HARQ.</summary>
    public string MessageType { get; set; }
    /// <summary>Relation id with the DP bank.</summary>
    public string RelationID { get; set; }
    /// <summary>System id (broker id).</summary>
    public string SystemID { get; set; }
    /// <summary>Exchange.</summary>
    public string Exchange { get; set; }
    /// <summary>Number of records.</summary>
    public int RecordCount { get; set; }
    /// <summary>Description.</summary>
    public string Description { get; set; }
    /// <summary>Batch id.</summary>
    public string BatchId { get; set; }
    /// <summary>DP bank id.</summary>
    public string DPBankId { get; set; }
    /// <summary>Broker id.</summary>
    public string BrokerId { get; set; }
    /// <summary>Time of the request (yyyyMMddHH:mm:ss).</summary>
    public string DateTime { get; set; }
    /// <summary>Total quantity to block.</summary>
    public int TotalBlockedQty { get; set; }
    /// <summary>User id.</summary>
    public string UserId { get; set; }
    /// <summary>Group id.</summary>
    public string GroupId { get; set; }
    /// <summary>Dealer code.</summary>
    public string DealerCode { get; set; }
    /// <summary>DP id (first 8 characters of the beneficiary id).</summary>
    public string DPBenificiaryId { get; set; }
    /// <summary>Client id at the DP.</summary>
    public string ClientId { get; set; }
    /// <summary>DP id and client id.</summary>
    public string ClientKey { get; set; }
    /// <summary>ISIN.</summary>
    public string ISIN { get; set; }
    /// <summary>ODIN manager IP.</summary>
    public string ManagerId { get; set; }
    /// <summary>ODIN manager version.</summary>
    public string ManagerVersion { get; set; }
    /// <summary>Connection string of the ODIN manager's database.</summary>
    public string ODINDBConn { get; set; }
    /// <summary>PG dealer id of the manager.</summary>
    public string PGDealerId { get; set; }
    /// <summary>Transaction reference number.</summary>
    public string TransactionReferenceNo { get; set; }
    /// <summary>ISIN lines: SRNO, ISIN, Quantity, ScripName, AllowPart, DuplicateFlag.</summary>
    public DataTable HoldReleaseDetails { get; set; }

    #region GetDPTransactionRefNo
    /// <summary>
    /// A new numeric transaction reference number from the DPGateway database (stp_GetDPTransactionRefNo,
    /// a sequence kept below 2^31: the reference comes back as the bank reply's CREFNO and goes to the
    /// ODIN manager as a 4-byte number in the 30007 allocation packet). "" when the database cannot give one.
    /// </summary>
    public string GetDPTransactionRefNo(string strAppId)
    {
        string strTxnRefNo = string.Empty;
        try
        {
            Database dbDPGateway = DatabaseFactory.CreateDatabase(GenericConfigManager.DPGATEWAY_CONN_STRING, true);
            strTxnRefNo = Convert.ToString(dbDPGateway.ExecuteScalar("stp_GetDPTransactionRefNo", strAppId ?? ""));
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("clsDPSendRequest.cs", "GetDPTransactionRefNo", ex.ToString());
        }
        return strTxnRefNo;
    }
    #endregion

    #region InsertDPBankRequest
    /// <summary>
    /// Stores the request in the DPGateway database (stp_InsertDPBankRequest), one row per ISIN line
    /// of HoldReleaseDetails, under the request's transaction reference: stp_GetDPOMSDetails finds the
    /// manager and dealer code again from the reference and ISIN of the bank's reply, and NetNetService
    /// checks and flags the row (user, group, ISIN, reference) when the allocation packet goes out.
    /// </summary>
    public void InsertDPBankRequest(string strAppId, string strUserId, string strGroupId, string strDealerCode, clsDPSendRequest objRequest, string strSource)
    {
        try
        {
            Database dbDPGateway = DatabaseFactory.CreateDatabase(GenericConfigManager.DPGATEWAY_CONN_STRING, true);
            foreach (DataRow drLine in objRequest.HoldReleaseDetails.Rows)
            {
                dbDPGateway.ExecuteNonQuery("stp_InsertDPBankRequest"
                                            , strAppId ?? "", objRequest.MessageType ?? "", objRequest.TransactionReferenceNo ?? ""
                                            , strUserId ?? "", strGroupId ?? "", strDealerCode ?? ""
                                            , objRequest.ManagerId ?? "", objRequest.Exchange ?? "", objRequest.DPBankId ?? ""
                                            , objRequest.ClientId ?? "", objRequest.DPBenificiaryId ?? ""
                                            , Convert.ToString(drLine["ScripName"]), Convert.ToString(drLine["ISIN"]).Trim()
                                            , Convert.ToInt32(drLine["Quantity"])
                                            , Convert.ToString(drLine["AllowPart"]), Convert.ToString(drLine["DuplicateFlag"])
                                            , strSource ?? "", objRequest.BatchId ?? ""
                                            );
            }
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("clsDPSendRequest.cs", "InsertDPBankRequest", ex.ToString());
        }
    }
    #endregion

    #region FormQueryString
    /// <summary>
    /// The request in the bank group's format, one request per ISIN line, joined by '^'; each one
    /// URL-encoded, ready to follow "?XMLDATA=" (the caller puts strURL and "?XMLDATA=" before it).
    /// Group "12" (BOB) is the DPIF XML that clsDPResponse reads back from the reply:
    /// &lt;DPIFTXN&gt;&lt;TXNHDR&gt;MSGVER, MSGTP, RELID, SYSID, EXGCD, SENDTM, CREFNO (the transaction
    /// reference), BATCHID, RECCNT, DESC&lt;/TXNHDR&gt;&lt;TXNDTL&gt;SRNO, CLIKEY, ISIN, IREQQTY, SCRIPNM,
    /// ALLOWPART, DUPFLAG&lt;/TXNDTL&gt;&lt;/DPIFTXN&gt;. Other groups give "".
    /// </summary>
    public string FormQueryString(string strGroupCode, string strURL)
    {
        List<string> lstRequests = new List<string>();
        try
        {
            if (strGroupCode == "12")
            {
                foreach (DataRow drLine in HoldReleaseDetails.Rows)
                {
                    XElement xeRequest = new XElement("DPIFTXN",
                        new XElement("TXNHDR",
                            new XElement("MSGVER", MessageVersion ?? ""),
                            new XElement("MSGTP", MessageType ?? ""),
                            new XElement("RELID", RelationID ?? ""),
                            new XElement("SYSID", SystemID ?? ""),
                            new XElement("EXGCD", Exchange ?? ""),
                            new XElement("SENDTM", DateTime ?? ""),
                            new XElement("CREFNO", TransactionReferenceNo ?? ""),
                            new XElement("BATCHID", BatchId ?? ""),
                            new XElement("RECCNT", 1),
                            new XElement("DESC", Description ?? "")),
                        new XElement("TXNDTL",
                            new XElement("SRNO", Convert.ToString(drLine["SRNO"])),
                            new XElement("CLIKEY", ClientKey ?? ""),
                            new XElement("ISIN", Convert.ToString(drLine["ISIN"]).Trim()),
                            new XElement("IREQQTY", Convert.ToString(drLine["Quantity"])),
                            new XElement("SCRIPNM", Convert.ToString(drLine["ScripName"])),
                            new XElement("ALLOWPART", Convert.ToString(drLine["AllowPart"])),
                            new XElement("DUPFLAG", Convert.ToString(drLine["DuplicateFlag"]))));
                    lstRequests.Add(Uri.EscapeDataString(xeRequest.ToString(SaveOptions.DisableFormatting)));
                }
            }
            else
            {
                ErrorLog.WriteLog("clsDPSendRequest.cs", "FormQueryString", "No request format for group code " + strGroupCode);
            }
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("clsDPSendRequest.cs", "FormQueryString", ex.ToString());
        }
        return string.Join("^", lstRequests);
    }
    #endregion
}
