/*
 * Turns a depository gateway response, given as a name-value collection, into the public fields of
 * one object. FormResponse branches on the group code. Some groups read plain query values, some
 * parse an XML document from the ResponseParameter or XML value, and group 3 slices a fixed-width
 * string whose layout depends on RequestType. Several branches then call SetDPUserDetails, which
 * looks up the client in the database and overwrites UserId, GroupId and DematAccNo from the first
 * row. FormResponse itself catches nothing, so a missing key, tag or too-short string throws to
 * the caller, while failures in the lookup are only logged.
 */
using GenericDBManipulation;
using FT.GenericBL;
using System;
using System.Xml;
using System.Collections.Specialized;
using System.Data;

public class clsDPResponse
{
    /// <summary>
    /// Backing field read through strHoldActionType. The fixed-width hold response writes to it
    /// directly.
    /// </summary>
    private string _strHoldActionType;
    private string _strDate;
    /// <summary>
    /// Response code.
    /// </summary>
    public string RespCode { get; set; }
    /// <summary>
    /// Response batch ID.
    /// </summary>
    public string RespBatchId { get; set; }
    /// <summary>
    /// Error source.
    /// </summary>
    public string ErrSource { get; set; }
    /// <summary>
    /// Error code.
    /// </summary>
    public string ErrCode { get; set; }
    /// <summary>
    /// Complete error description.
    /// </summary>
    public string ErrorDesc { get; set; }
    /// <summary>
    /// User ID.
    /// </summary>
    public string UserId { get; set; }
    /// <summary>
    /// User group ID.
    /// </summary>
    public string GroupId { get; set; }
    /// <summary>
    /// Message value.
    /// </summary>
    public int MessageValue { get; set; }
    /// <summary>
    /// Exchange name.
    /// </summary>
    public string Exchange { get; set; }
    /// <summary>
    /// Transaction reference number.
    /// </summary>
    public string TransactionReferenceNo { get; set; }
    /// <summary>
    /// Date/time.
    /// </summary>
    public string DateTime { get; set; }
    /// <summary>
    /// DP beneficiary ID.
    /// </summary>
    public string DPBenificiaryId { get; set; }
    /// <summary>
    /// Client ID.
    /// </summary>
    public string ClientId { get; set; }
    /// <summary>
    /// Demat a/c#.
    /// </summary>
    public string DematAccNo { get; set; }
    /// <summary>
    /// DP bank ID.
    /// </summary>
    public string DPBankId { get; set; }
    /// <summary>
    /// Broker ID.
    /// </summary>
    public string BrokerId { get; set; }
    /// <summary>
    /// Result.
    /// </summary>
    public string Result { get; set; }
    /// <summary>
    /// Bank refrence #.
    /// </summary>
    public string BankRefNo { get; set; }
    /// <summary>
    /// Message type.
    /// </summary>
    public string MessageType { get; set; }
    /// <summary>
    /// Message version.
    /// </summary>
    public string MessageVersion { get; set; }
    /// <summary>
    /// Relation ID.
    /// </summary>
    private string RelationID { get; set; }
    /// <summary>
    /// System ID.
    /// </summary>
    private string SystemID { get; set; }
    /// <summary>
    /// C reference #.
    /// </summary>
    private string CRefNo { get; set; }
    /// <summary>
    /// Message identifier.
    /// </summary>
    public string SMID { get; set; }
    /// <summary>
    /// Client name.
    /// </summary>
    public string ClientName { get; set; }
    /// <summary>
    /// Balance account type.
    /// </summary>
    public int BalType { get; set; }
    /// <summary>
    /// Remarks.
    /// </summary>
    public string Remarks { get; set; }
    public string Filler { get; set; }
    /// <summary>
    /// Set only by the fixed-width group 3 responses: 12 untrimmed characters for BITB203A, trimmed
    /// for BITB103A/104A.
    /// </summary>
    public string ISIN { get; set; }
    /// <summary>
    /// These four hold the hold and free balance types and amounts that are split out of the
    /// BITB103A/104A balance block.
    /// </summary>
    public string strHolBalType { get; set; }
    public string strHoBal { get; set; }
    public string strFreBalType { get; set; }
    public string strFreBal { get; set; }
    /// <summary>
    /// The last three characters of the response, or of the balance block for BITB103A/104A.
    /// </summary>
    public string strResultCode { get; set; }
    /// <summary>
    /// Taken from the 12-character host message slot. For BITB103A/104A it is also copied to
    /// BankRefNo.
    /// </summary>
    public string strHostMsgId { get; set; }
    /// <summary>
    /// Returns "P" for a blank or all-space value. Reading before any value is set throws, because
    /// Trim is called on null.
    /// </summary>
    public string strHoldActionType
    {
        get
        {
            if (_strHoldActionType.Trim() == "")
            {
                return "P";
            }
            else
            {
                return _strHoldActionType;
            }
        }
        set
        {
            _strHoldActionType = value;
        }
    }
    public string strDate
    {
        get
        {
            // Parses the stored text with Convert.ToDateTime under the current culture and
            // reformats it as yyyyMMdd. Blank text gives an empty string; null or unparseable text
            // throws.
            if (_strDate.Trim() != "")
            return System.Convert.ToDateTime(_strDate).ToString("yyyyMMdd");
            else
                return string.Empty;
        }

        set
        {
            _strDate = value;
        }
    }
    public string strProcessCode { get; set; }
    public string strActionId { get; set; }
    /// <summary>
    /// Parsed from the 17-character numeric slot of BITB103A/104A.
    /// </summary>
    public int QuantityAffected { get; set; }
    /// <summary>
    /// Holds the whole 80-character blocks after offset 68, for BITB106A and BITB203A.
    /// </summary>
    public string MulScripsBal { get; set; }
    public clsDPResponse()
    {
    }
    /// <summary>
    /// The collection indexer returns null for a missing key and joins repeated keys with commas,
    /// so callers must handle null.
    /// </summary>
    public string GetValue(NameValueCollection pcolQueryString, string strpName)
    {
        return pcolQueryString[strpName];
    }
    /// <summary>
    /// The defaults let groups 1 and 3 look up by client ID alone, while group 11 also passes the
    /// bank and user.
    /// </summary>
    public void SetDPUserDetails(string strDPClientId, string strDPBankId = "", string strUserId = "")
    {
        try
        {
            int intResult = 0;
            string strErrorDesc = "";
            DataFetcher objDataFetcher = new DataFetcher(FT.GenericBL.GenericConfigManager.DPGATEWAY_CONN_STRING);
            // For each value, single quotes are doubled and null becomes empty before the value is
            // quoted into the Exec text. The result and error outputs are not checked, and a null
            // table or no rows leaves the three properties unchanged.
            DataTable objUserDetails = objDataFetcher.ExecuteTable("Exec stp_GetDPUserDetails '" + (strDPClientId ?? "").Replace("'", "''") + "', '" + (strDPBankId ?? "").Replace("'", "''") + "', '" + (strUserId ?? "").Replace("'", "''") + "'", ref intResult, ref strErrorDesc, 0);
            objDataFetcher.CloseConnection();
            if (objUserDetails != null && objUserDetails.Rows.Count > 0)
            {
                // Only the first row is used. DematAccNo takes the client ID stored in the
                // database, which group 11 then slices.
                UserId = System.Convert.ToString(objUserDetails.Rows[0]["sUserId"]);
                GroupId = System.Convert.ToString(objUserDetails.Rows[0]["sGroupId"]);
                DematAccNo = System.Convert.ToString(objUserDetails.Rows[0]["sDPClientId"]);
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so FormResponse carries on with whatever values it
            // already has.
            ErrorLog.WriteLog("clsDPResponse.cs", "SetDPUserDetails ", ex.ToString());
        }
    }
    /// <summary>
    /// A group code that matches no case sets nothing.
    /// </summary>
    public void FormResponse(NameValueCollection colpResponse, string strpGroupCode, string strpBankId)
    {
        string strData;
        switch (strpGroupCode)
        {
            case "1":
                // A missing msg value converts to 0. Non-numeric text throws FormatException out
                // of this method.
                MessageValue = System.Convert.ToInt32(GetValue(colpResponse, "msg"));
                ClientId = GetValue(colpResponse, "clid");
                // The lookup runs before the rest of the response is read, so a matching row fills
                // UserId, GroupId and DematAccNo first.
                SetDPUserDetails(ClientId);
                Result = GetValue(colpResponse, "record");
                DPBankId = strpBankId;
                // With no record value but an approval code, the record text is built here. For
                // example, ISIN "X", Qty "10" and code "000" give "X,10, true ,10", and any other
                // code puts false instead. Message value 4 is reported as 3 on this path. A
                // missing ISIN or Qty throws on ToString.
                if (Result == null && GetValue(colpResponse, "approvalcode") != null)
                {
                    if (MessageValue == 4) MessageValue = 3;
                    if (GetValue(colpResponse, "approvalcode").ToString().Trim() == "000")
                    {
                        Result = GetValue(colpResponse, "ISIN").ToString() + "," + GetValue(colpResponse, "Qty").ToString() + ", true ," + GetValue(colpResponse, "Qty").ToString();
                        RespCode = GetValue(colpResponse, "approvalcode").ToString();
                    }
                    else
                    {
                        Result = GetValue(colpResponse, "ISIN").ToString() + "," + GetValue(colpResponse, "Qty").ToString() + ", false ," + GetValue(colpResponse, "Qty").ToString();
                        RespCode = GetValue(colpResponse, "approvalcode").ToString();
                    }
                }
                // Message value 6 skips the broker, exchange, DP and reference fields, leaving
                // them as they were.
                if (MessageValue != 6)
                {
                    BrokerId = GetValue(colpResponse, "brkid");
                    Exchange = GetValue(colpResponse, "exc");
                    DPBenificiaryId = GetValue(colpResponse, "dpid");
                    TransactionReferenceNo = GetValue(colpResponse, "brktransid");
                    BankRefNo = GetValue(colpResponse, "pnbtransid");
                }
                break;

            case "2":
            case "9":
            case "10":
                DPBankId = strpBankId;
                strData = GetValue(colpResponse, "ResponseParameter");
                XmlDocument objXmlDocICICI = new XmlDocument();
                // A null or malformed ResponseParameter makes LoadXml throw.
                objXmlDocICICI.LoadXml(strData);


                // Each TXNHDR overwrites the header fields, so the last one wins. If a child tag
                // is missing, the [0] lookup gives null and InnerText throws. Reference numbers
                // are read only for HDRP messages.
                foreach (XmlElement objXmlElement in objXmlDocICICI.GetElementsByTagName("TXNHDR"))
                {
                    MessageVersion = objXmlElement.GetElementsByTagName("MSGVER")[0].InnerText;
                    MessageType = objXmlElement.GetElementsByTagName("MSGTP")[0].InnerText;
                    SystemID = objXmlElement.GetElementsByTagName("SYSID")[0].InnerText;
                    Exchange = objXmlElement.GetElementsByTagName("EXGCD")[0].InnerText;
                    DateTime = objXmlElement.GetElementsByTagName("SENDTM")[0].InnerText;
                    if (MessageType == "HDRP")
                    {
                        TransactionReferenceNo = objXmlElement.GetElementsByTagName("TXNREFNO")[0].InnerText;
                        CRefNo = objXmlElement.GetElementsByTagName("CREFNO")[0].InnerText;
                    }
                }

                // Result is the RECCNT of the last TXNDTL. With no TXNDTL, Result keeps its
                // earlier value.
                foreach (XmlElement objXmlElement in objXmlDocICICI.GetElementsByTagName("TXNDTL"))
                {
                    Result = objXmlElement.GetElementsByTagName("RECCNT")[0].InnerText;
                }
                break;

            case "3":
                // Exchange is fixed to NSE for every fixed-width response of this group.
                Exchange = "NSE";
                DPBankId = strpBankId;
                Result = GetValue(colpResponse, "ResponseParameter");
                // Only BITB106A, BITB203A, BITB103A and BITB104A are parsed. A null RequestType
                // passes the first two checks and throws at the Equals call.
                string RequestType = GetValue(colpResponse, "RequestType");

                // Layout: SMID 8 characters at 0, broker 10 at 8, message type 8 at 18, date/time
                // 14 at 26, DP ID 8 at 40, client 8 at 48, host message ID 12 at 56, then
                // repeating 80-character blocks from 68. Text shorter than 68 characters throws.
                if (RequestType == "BITB106A")
                {
                    SMID = Result.Substring(0, 8).Trim();
                    BrokerId = Result.Substring(8, 10).Trim();
                    MessageType = Result.Substring(18, 8).Trim();
                    DateTime = Result.Substring(26, 14).Trim();
                    DPBenificiaryId = Result.Substring(40, 8).Trim();
                    ClientId = Result.Substring(48, 8).Trim();
                    // ClientId becomes the client followed by the DP ID, so "C1" and "D1" give
                    // "C1D1", and the lookup searches for that combined value.
                    ClientId += DPBenificiaryId;
                    strHostMsgId = Result.Substring(56, 12).Trim();
                    string strFillerData = Result.Substring(68);
                    // Counts whole 80-character blocks. For example, 250 filler characters give 3
                    // blocks, so MulScripsBal keeps the first 240 and drops the trailing 10.
                    int iQty = strFillerData.Length / 80;
                    MulScripsBal = strFillerData.Substring(0, 80 * iQty);
                    // The result code is the last three characters of the whole response, which
                    // can also fall inside the last block.
                    strResultCode = Result.Substring((Result.Length - 3));
                    SetDPUserDetails(ClientId);
                }

                // Same header layout as BITB106A, but the client ID is kept on its own and the
                // first 12 characters after the header are taken as the ISIN without trimming.
                if (RequestType == "BITB203A")
                {
                    SMID = Result.Substring(0, 8).Trim();
                    BrokerId = Result.Substring(8, 10).Trim();
                    MessageType = Result.Substring(18, 8).Trim();
                    DateTime = Result.Substring(26, 14).Trim();
                    DPBenificiaryId = Result.Substring(40, 8).Trim();
                    ClientId = Result.Substring(48, 8).Trim();
                    strHostMsgId = Result.Substring(56, 12).Trim();
                    string strFillerData = Result.Substring(68);
                    ISIN = Result.Substring(68, 12);
                    int iQty = strFillerData.Length / 80;
                    MulScripsBal = strFillerData.Substring(0, 80 * iQty);
                    strResultCode = Result.Substring((Result.Length - 3));
                    SetDPUserDetails(ClientId);
                }

                // This layout is shifted: SMID takes 10 characters, so each later header slot
                // starts 2 characters later. It is followed by ISIN 12 at 70, action ID 20 at 82,
                // hold action 1 at 102, quantity 17 at 103 and an 80-character balance block at
                // 120, so the text must be at least 200 characters.
                if (RequestType.Equals("BITB103A") || RequestType.Equals("BITB104A"))
                {
                    SMID = Result.Substring(0, 10).Trim();
                    TransactionReferenceNo = SMID;
                    BrokerId = Result.Substring(10, 10).Trim();
                    MessageType = Result.Substring(20, 8).Trim();
                    DateTime = Result.Substring(28, 14).Trim();
                    DPBenificiaryId = Result.Substring(42, 8).Trim();
                    ClientId = Result.Substring(50, 8).Trim();
                    strHostMsgId = Result.Substring(58, 12).Trim();
                    ISIN = Result.Substring(70, 12).Trim();
                    strActionId = Result.Substring(82, 20).Trim();
                    _strHoldActionType = Result.Substring(102, 1).Trim();
                    // An all-space quantity trims to empty and fails to parse, which throws
                    // FormatException.
                    QuantityAffected = System.Convert.ToInt32(Result.Substring(103, 17).Trim());
                    BankRefNo = strHostMsgId;
                    string strData1 = Result.Substring(120, 80).Trim();
                    if (strData1.Trim().Length > 0)
                    {
                        // The block splits on '|'. Part 1 is the free balance and part 2 the hold
                        // balance, each a 2-character type followed by the amount. For example,
                        // "A|FB1200|HB300|000" gives FB/1200 and HB/300 with result code 000.
                        // Fewer than three parts throws.
                        string[] strArrMultiBal = strData1.Split('|');
                        strFreBalType = strArrMultiBal[1].Substring(0, 2).Trim();
                        strFreBal = strArrMultiBal[1].Substring(2).Trim();
                        strHolBalType = strArrMultiBal[2].Substring(0, 2).Trim();
                        strHoBal = strArrMultiBal[2].Substring(2).Trim();
                        strResultCode = strData1.Substring(strData1.Length - 3).Trim();
                    }
                    // The lookup uses the 8-character client ID alone.
                    SetDPUserDetails(ClientId);
                }
                break;

            // Parsed exactly as groups 2, 9 and 10.
            case "5":
            case "7":
                DPBankId = strpBankId;
                strData = GetValue(colpResponse, "ResponseParameter");
                XmlDocument objXmlDocHDFC = new XmlDocument();
                objXmlDocHDFC.LoadXml(strData);

                foreach (XmlElement objXmlElement in objXmlDocHDFC.GetElementsByTagName("TXNHDR"))
                {
                    MessageVersion = objXmlElement.GetElementsByTagName("MSGVER")[0].InnerText;
                    MessageType = objXmlElement.GetElementsByTagName("MSGTP")[0].InnerText;
                    SystemID = objXmlElement.GetElementsByTagName("SYSID")[0].InnerText;
                    Exchange = objXmlElement.GetElementsByTagName("EXGCD")[0].InnerText;
                    DateTime = objXmlElement.GetElementsByTagName("SENDTM")[0].InnerText;
                    if (MessageType == "HDRP")
                    {
                        TransactionReferenceNo = objXmlElement.GetElementsByTagName("TXNREFNO")[0].InnerText;
                        CRefNo = objXmlElement.GetElementsByTagName("CREFNO")[0].InnerText;
                    }
                }

                foreach (XmlElement objXmlElement in objXmlDocHDFC.GetElementsByTagName("TXNDTL"))
                {
                    Result = objXmlElement.GetElementsByTagName("RECCNT")[0].InnerText;
                }
                break;

            // Parsed exactly as groups 2, 9 and 10.
            case "6":
                DPBankId = strpBankId;
                strData = GetValue(colpResponse, "ResponseParameter");
                XmlDocument objXmlDocNetsol = new XmlDocument();
                objXmlDocNetsol.LoadXml(strData);

                foreach (XmlElement objXmlElement in objXmlDocNetsol.GetElementsByTagName("TXNHDR"))
                {
                    MessageVersion = objXmlElement.GetElementsByTagName("MSGVER")[0].InnerText;
                    MessageType = objXmlElement.GetElementsByTagName("MSGTP")[0].InnerText;
                    SystemID = objXmlElement.GetElementsByTagName("SYSID")[0].InnerText;
                    Exchange = objXmlElement.GetElementsByTagName("EXGCD")[0].InnerText;
                    DateTime = objXmlElement.GetElementsByTagName("SENDTM")[0].InnerText;
                    if (MessageType == "HDRP")
                    {
                        TransactionReferenceNo = objXmlElement.GetElementsByTagName("TXNREFNO")[0].InnerText;
                        CRefNo = objXmlElement.GetElementsByTagName("CREFNO")[0].InnerText;
                    }
                }

                foreach (XmlElement objXmlElement in objXmlDocNetsol.GetElementsByTagName("TXNDTL"))
                {
                    Result = objXmlElement.GetElementsByTagName("RECCNT")[0].InnerText;
                }
                break;

            case "8":
                DPBankId = strpBankId;
                strData = GetValue(colpResponse, "ResponseParameter");
                XmlDocument objXmlDocKarvy = new XmlDocument();
                objXmlDocKarvy.LoadXml(strData);

                // Each header tag is read from its first occurrence anywhere in the document. Both
                // reference numbers are read whatever the message type.
                MessageVersion = objXmlDocKarvy.GetElementsByTagName("MSGVER")[0].InnerText;
                MessageType = objXmlDocKarvy.GetElementsByTagName("MSGTP")[0].InnerText;
                SystemID = objXmlDocKarvy.GetElementsByTagName("SYSID")[0].InnerText;
                DateTime = objXmlDocKarvy.GetElementsByTagName("SENDTM")[0].InnerText;
                TransactionReferenceNo = objXmlDocKarvy.GetElementsByTagName("TXNREFNO")[0].InnerText;
                CRefNo = objXmlDocKarvy.GetElementsByTagName("CREFNO")[0].InnerText;

                string strNodeName = "TXNDTL";
                // HDRP responses count TXNDTL1 nodes; other responses count TXNDTL.
                if (MessageType.Trim() == "HDRP")
                {
                    strNodeName = "TXNDTL1";
                }
                int iCounter = 0;
                // Result becomes the node count as text, so three nodes give "3". With no nodes,
                // Result is not set.
                foreach (XmlNode objXmlElement in objXmlDocKarvy.GetElementsByTagName(strNodeName))
                {
                    Result = (++iCounter).ToString();
                }
                break;

            case "11":
                DPBankId = strpBankId;
                // These values come straight from the query rather than from ResponseParameter.
                TransactionReferenceNo = GetValue(colpResponse, "ITC");
                UserId = GetValue(colpResponse, "ClientCode");
                ClientId = GetValue(colpResponse, "DMT");
                SetDPUserDetails(ClientId, DPBankId, UserId);
                // Takes the first 8 characters of the looked-up DematAccNo. If the lookup found no
                // row or the value is shorter than 8, this throws.
                DPBenificiaryId = DematAccNo.Substring(0, 8);
                // MessageType is set to HDRP without being read from the response.
                MessageType = "HDRP";
                XmlDocument objXmlDocKarvy1 = new XmlDocument();
                objXmlDocKarvy1.LoadXml(GetValue(colpResponse, "XML"));
                foreach (XmlElement objXmlElement in objXmlDocKarvy1.GetElementsByTagName("TXNDTL"))
                {
                    Result = objXmlElement.GetElementsByTagName("RECCNT")[0].InnerText;
                }
                break;

            case "12":
                DPBankId = strpBankId;
                strData = GetValue(colpResponse, "ResponseParameter");
                XmlDocument objXmlDocKarvy1Res = new XmlDocument();
                objXmlDocKarvy1Res.LoadXml(strData);

                MessageVersion = objXmlDocKarvy1Res.GetElementsByTagName("MSGVER")[0].InnerText;
                MessageType = objXmlDocKarvy1Res.GetElementsByTagName("MSGTP")[0].InnerText;
                SystemID = objXmlDocKarvy1Res.GetElementsByTagName("SYSID")[0].InnerText;
                DateTime = objXmlDocKarvy1Res.GetElementsByTagName("SENDTM")[0].InnerText;
                // Here TransactionReferenceNo takes CREFNO and CRefNo takes TXNREFNO, the reverse
                // of group 8.
                TransactionReferenceNo = objXmlDocKarvy1Res.GetElementsByTagName("CREFNO")[0].InnerText;
                CRefNo = objXmlDocKarvy1Res.GetElementsByTagName("TXNREFNO")[0].InnerText;

                string strNodeName1 = "TXNDTL";
                // AERP responses count TXNDTL1 nodes and others count TXNDTL, in the same way as
                // group 8.
                if (MessageType.Trim() == "AERP")
                {
                    strNodeName1 = "TXNDTL1";
                }
                int iCounter1 = 0;
                foreach (XmlNode objXmlElement in objXmlDocKarvy1Res.GetElementsByTagName(strNodeName1))
                {
                    Result = (++iCounter1).ToString();
                }
                break;
        }
    }
}
