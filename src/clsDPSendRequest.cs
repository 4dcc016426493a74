using System;
using System.Data;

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

    /// <summary>
    /// A new numeric transaction reference number from the DPGateway database (finished by the GTD issue).
    /// </summary>
    public string GetDPTransactionRefNo(string strAppId)
    {
        throw new NotImplementedException("GTD issue");
    }

    /// <summary>
    /// Stores one request row per ISIN line in the DPGateway database (finished by the GTD issue).
    /// </summary>
    public void InsertDPBankRequest(string strAppId, string strUserId, string strGroupId, string strDealerCode, clsDPSendRequest objRequest, string strSource)
    {
        throw new NotImplementedException("GTD issue");
    }

    /// <summary>
    /// The requests in the bank group's format, joined by '^' (finished by the GTD issue).
    /// </summary>
    public string FormQueryString(string strGroupCode, string strURL)
    {
        throw new NotImplementedException("GTD issue");
    }
}
