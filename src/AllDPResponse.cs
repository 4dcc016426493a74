/*
 * Takes a depository bank's response as a name-value collection and records its hold results in
 * the database. A bank id is mapped to a message value, and a clsDPResponse parses the collection.
 * For message values 8 and 12 only, the XML in the "ResponseParameter" entry is read. HDRP/AERP
 * replies become a holdings table built in memory. HARP/HRRP replies become one row per ISIN, and
 * HARP rows are handed to InsertDPHoldResponse. That method finds the client in the ODINDBConn
 * database, updates holdings, records the bank response and notifies the manager through
 * clsDPOMSRequest. Every database helper reassigns the shared dfDPResp field, and errors are
 * logged through ErrorLog rather than rethrown.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;
using FT.GenericBL;
using FT.Constant;
using System.Xml;
using GenericDBManipulation;
using FT.AdminBL;

public class AllDPResponse
{
    #region DPVariables

    /// <summary>
    /// DataFetcher shared by every database helper. Each helper assigns a new instance on entry and
    /// closes it in its finally block, so after a nested helper returns, this field points at that
    /// helper's fetcher and not the caller's.
    /// </summary>
    DataFetcher dfDPResp;

    #endregion

    /// <summary>
    /// Used only in the extra stp_InsertDPBankRequest call that InsertDPBankResponse makes for the
    /// Constants.C_S_BANK_ID_UCOHOLDSYNC bank id.
    /// </summary>
    public string ManagerIP { get; set; }

    /// <summary>
    /// Connection string for the ODINDBConn database. InsertDPHoldResponse uses it to look up the
    /// client, and SendResponseToManager passes it on to clsDPOMSRequest.
    /// </summary>
    public string ODINDBConn { get; set; }

    /// <summary>
    /// Like ManagerIP, this is read only when building the stp_InsertDPBankRequest statement for
    /// the Constants.C_S_BANK_ID_UCOHOLDSYNC bank id.
    /// </summary>
    public string DealerCode { get; set; }

    /// <summary>
    /// Passed unchanged as the last argument of DPAllocDeallocRequest in SendResponseToManager.
    /// </summary>
    public string PGDealerId { get; set; }

    #region Constructors
    /// <summary>
    /// Default Constructor
    /// </summary>
    public AllDPResponse()
	{
	}

    #endregion

    private string GetValue(NameValueCollection pcolQueryString, string strpName)
    {
        // The NameValueCollection indexer returns null for a missing key. For "ResponseParameter"
        // this makes LoadXml throw, and the outer catch in ProcessDPResponse logs the error.
        return pcolQueryString[strpName];
    }

    private static string EscapeSqlValue(object value)
    {
        // Turns any value into text for a single-quoted SQL literal by doubling each apostrophe,
        // so O'Neil becomes O''Neil. A null value becomes an empty string, which appears in the
        // query as ''.
        return Convert.ToString(value).Replace("'", "''");
    }

    #region IsNumeric
    /// <summary>
    /// Checks for No Numeric data
    /// </summary>
    /// <param name="sData"></param>
    /// <returns></returns>
    private static bool IsNumeric(string sData)
    {
        try
        {
            // The parse uses the current culture, so "12.5" and "-3" return true while "abc" and
            // "" throw and return false. Convert.ToSingle returns 0 for a null string, so a null
            // value also counts as numeric.
            System.Convert.ToSingle(sData);
            return true;
        }
        catch
        {
            return false;
        }
    }
    #endregion

    #region ProcessDPResponse
    /// <summary>
    /// Entry point. The bank id picks a message value, FormResponse fills objDPResponse, and for
    /// the two XML-based message values the reply is split into per-ISIN rows. Any exception
    /// anywhere in the method is caught and logged, so the caller never sees a failure.
    /// </summary>
    public void ProcessDPResponse(string strBankId, NameValueCollection colpResponse)
    {
        try
        {
            // An unrecognised bank id keeps "0". It is still passed to FormResponse, but the XML
            // handling below is skipped because it runs only for "8" and "12".
            string strMsgValue = "0"; // Default message value set to zero

            if (strBankId == "PNB")
            {
                strMsgValue = "1";
            }
            else if (strBankId == "BOM")
            {
                strMsgValue = "2";
            }
            else if (strBankId == "FED")
            {
                strMsgValue = "3";
            }
            else if (strBankId == "ING")
            {
                strMsgValue = "4";
            }
            else if (strBankId == "SIB")
            {
                strMsgValue = "5";
            }
            else if (strBankId == "CBI")
            {
                strMsgValue = "6";
            }
            else if (strBankId == "OBC")
            {
                strMsgValue = "7";
            }
            else if (strBankId == "HDFC")
            {
                strMsgValue = "8";
            }
            else if (strBankId == "ANDHRA")
            {
                strMsgValue = "9";
            }
            else if (strBankId == "UBI")
            {
                strMsgValue = "10";
            }
            else if (strBankId == Constants.C_S_BANK_ID_UCOHOLDSYNC)
            {
                strMsgValue = "11";
            }
            else if (strBankId == "BOB")
            {
                strMsgValue = "12";
            }

            clsDPResponse objDPResponse = new clsDPResponse();
            // The code below reads objDPResponse.MessageType and Result, so this call must come
            // first.
            objDPResponse.FormResponse(colpResponse, strMsgValue, strBankId);

            // Only message values 8 and 12 carry hold details as XML. For every other bank the
            // method ends after FormResponse.
            if (strMsgValue == "8" || strMsgValue == "12")
            {
                string strClientCode = string.Empty;
                string strResponseParam = GetValue(colpResponse, "ResponseParameter");

                XmlDocument objXmlDoc = new XmlDocument();
                // With no resolver, LoadXml cannot fetch external DTDs or entities named in the
                // response text.
                objXmlDoc.XmlResolver = null;
                objXmlDoc.LoadXml(strResponseParam);
                // InsertDPBankResponse branches on DPBankId, so it is set here, before any call
                // that reaches it.
                objDPResponse.DPBankId = strBankId;

                if (objDPResponse.MessageType == "HDRP" || objDPResponse.MessageType == "AERP")
                {
                    // A non-empty Result is treated as success. An empty Result skips the holdings
                    // table entirely.
                    if (objDPResponse.Result != "") //Success
                    {
                        // The XmlNodeList indexer returns null when no CLIKEY element exists, so
                        // InnerText then throws and the reply is only logged.
                        strClientCode = objXmlDoc.GetElementsByTagName("CLIKEY")[0].InnerText.Trim();

                        // CLIKEY holds the beneficiary id in its first 8 characters and the client
                        // id after them, so "1234567800004321" splits into "12345678" and
                        // "00004321". A key shorter than 8 characters throws here.
                        objDPResponse.DPBenificiaryId = strClientCode.Substring(0, 8);
                        objDPResponse.ClientId = strClientCode.Substring(8);

                        objDPResponse.SetDPUserDetails(objDPResponse.ClientId, "", "");

                        DataTable dtHoldings = new DataTable();
                        dtHoldings.Columns.Add(new DataColumn("ISIN", typeof(string)));
                        dtHoldings.Columns.Add(new DataColumn("ScripName", typeof(string)));
                        dtHoldings.Columns.Add(new DataColumn("FreeQty", typeof(int)));
                        dtHoldings.Columns.Add(new DataColumn("BlockedQty", typeof(int)));
                        dtHoldings.Columns.Add(new DataColumn("AvailableQty", typeof(int)));


                        // Only message value 12 reports a separate UPQTY figure, so only that
                        // reply gets the extra column.
                        if (strMsgValue == "12")
                        {
                            dtHoldings.Columns.Add(new DataColumn("UPQty", typeof(int)));
                        }

                        DataRow drHoldings;

                        int intFreeQty = 0;
                        int intBlockedQty = 0;
                        int intAvailableQty = 0;
                        int intUPQty = 0;

                        string strISIN = string.Empty;
                        string strScripName = string.Empty;
                        string strFreeQty = string.Empty;
                        string strBlockedQty = string.Empty;
                        string strUp = string.Empty;

                        foreach (XmlNode node in objXmlDoc.GetElementsByTagName("AERPDTL"))
                        {
                            drHoldings = dtHoldings.NewRow();

                            System.Xml.XmlElement detailElement = (System.Xml.XmlElement)node;
                            strISIN = detailElement.GetElementsByTagName("ISIN")[0].InnerText;
                            strScripName = detailElement.GetElementsByTagName("CONAME")[0].InnerText;
                            strFreeQty = detailElement.GetElementsByTagName("FBAL")[0].InnerText;
                            strBlockedQty = detailElement.GetElementsByTagName("ONHOLD")[0].InnerText;

                            // The counters are reset for each node, so a non-numeric quantity
                            // gives 0 instead of carrying over the previous ISIN's value.
                            intFreeQty = 0;
                            intBlockedQty = 0;
                            intAvailableQty = 0;
                            intUPQty = 0;

                            if (IsNumeric(strFreeQty) == true)
                            {
                                // The text is parsed as a double and then rounded to the nearest
                                // integer, with halves going to the even number, so "10.5" becomes
                                // 10 and "11.5" becomes 12.
                                intFreeQty = Convert.ToInt32(Convert.ToDouble(strFreeQty));
                            }

                            if (IsNumeric(strBlockedQty) == true)
                            {
                                intBlockedQty = Convert.ToInt32(Convert.ToDouble(strBlockedQty));
                            }

                            drHoldings["ISIN"] = strISIN;
                            drHoldings["ScripName"] = strScripName;
                            // For message value 8, FreeQty holds free plus on-hold and
                            // AvailableQty holds free alone. FBAL 100 and ONHOLD 20 give FreeQty
                            // 120, BlockedQty 20 and AvailableQty 100.
                            drHoldings["FreeQty"] = intFreeQty + intBlockedQty;
                            drHoldings["BlockedQty"] = intBlockedQty;
                            drHoldings["AvailableQty"] = intFreeQty;

                            if (strMsgValue == "12")
                            {
                                strUp = detailElement.GetElementsByTagName("UPQTY")[0].InnerText;
                                if (IsNumeric(strUp) == true)
                                {
                                    intUPQty = Convert.ToInt32(Convert.ToDouble(strUp));
                                }

                                // For message value 12, FBAL 100, ONHOLD 20 and UPQTY 5 give
                                // AvailableQty 75, while FreeQty stays 100. The result can go
                                // negative when the deductions exceed FBAL.
                                intAvailableQty = intFreeQty - intBlockedQty - intUPQty;

                                drHoldings["FreeQty"] = intFreeQty;
                                drHoldings["BlockedQty"] = intBlockedQty;
                                // DataRow lookup by name falls back to a case-insensitive match,
                                // so "UPQTY" reaches the UPQty column added above.
                                drHoldings["UPQTY"] = intUPQty;
                                drHoldings["AvailableQty"] = intAvailableQty;
                            }
                            dtHoldings.Rows.Add(drHoldings);
                            drHoldings = null;
                        }
                    }
                }
                else if (objDPResponse.MessageType == "HARP" || objDPResponse.MessageType == "HRRP")
                {

                    // The same success test as above: a non-empty Result means the TXNDTL details
                    // are present.
                    if (objDPResponse.Result != "")
                    {
                        DataTable dtHoldings = new DataTable();
                        dtHoldings.Columns.Add(new DataColumn("ISIN", typeof(string)));
                        dtHoldings.Columns.Add(new DataColumn("QtySent", typeof(int)));
                        dtHoldings.Columns.Add(new DataColumn("Status", typeof(bool)));
                        dtHoldings.Columns.Add(new DataColumn("QtyReceived", typeof(int)));
                        dtHoldings.Columns.Add(new DataColumn("ResponseCode", typeof(string)));
                        dtHoldings.Columns.Add(new DataColumn("ResponseDesc", typeof(string)));

                        // Each TXNDTL element is one ISIN in the hold reply, and each carries its
                        // own CLIKEY.
                        XmlNodeList xmlNodeList = objXmlDoc.GetElementsByTagName("TXNDTL");

                        DataRow drHoldings;

                        int intQtySent = 0;
                        int intQtyReceived = 0;
                        bool bolStatus = false;

                        string strISIN = string.Empty;
                        string strQtySent = string.Empty;
                        string strResponseCode = string.Empty;
                        string strResponseDesc = string.Empty;
                        string strQtyReceived = string.Empty;

                        string strUserId = string.Empty;
                        string strGroupId = string.Empty;

                        foreach (XmlNode node in xmlNodeList)
                        {
                            drHoldings = dtHoldings.NewRow();

                            System.Xml.XmlElement detailElement = (System.Xml.XmlElement)node;
                            // The value is overwritten on every node, so only the last node's
                            // CLIKEY is split after the loop. With no TXNDTL nodes it stays empty,
                            // Substring throws, and nothing is inserted.
                            strClientCode = detailElement.GetElementsByTagName("CLIKEY")[0].InnerText;

                            strISIN = detailElement.GetElementsByTagName("ISIN")[0].InnerText;
                            strQtySent = detailElement.GetElementsByTagName("IREQQTY")[0].InnerText;

                            // The two banks name the received-quantity element differently:
                            // IRESQTY for message value 12 and IRESPQTY for message value 8.
                            if (strMsgValue == "12")
                            {
                                strQtyReceived = detailElement.GetElementsByTagName("IRESQTY")[0].InnerText;
                            }
                            else
                            {
                                strQtyReceived = detailElement.GetElementsByTagName("IRESPQTY")[0].InnerText;
                            }

                            strResponseCode = detailElement.GetElementsByTagName("RESPCD")[0].InnerText;
                            strResponseDesc = detailElement.GetElementsByTagName("RESPDESC")[0].InnerText;

                            intQtySent = 0;
                            intQtyReceived = 0;
                            bolStatus = false;

                            if (IsNumeric(strQtySent) == true)
                            {
                                intQtySent = Convert.ToInt32(Convert.ToDouble(strQtySent));
                            }

                            if (IsNumeric(strQtyReceived) == true)
                            {
                                intQtyReceived = Convert.ToInt32(Convert.ToDouble(strQtyReceived));
                            }

                            // Only the exact string "0000" marks success. "0001", or "0000" with
                            // spaces around it, leaves Status false.
                            if (strResponseCode == "0000")
                            {
                                bolStatus = true;
                            }

                            drHoldings["ISIN"] = strISIN;
                            drHoldings["QtySent"] = intQtySent;
                            drHoldings["Status"] = bolStatus;
                            drHoldings["QtyReceived"] = intQtyReceived;
                            drHoldings["ResponseCode"] = strResponseCode;
                            drHoldings["ResponseDesc"] = strResponseDesc;

                            dtHoldings.Rows.Add(drHoldings);
                            drHoldings = null;
                        }

                        // The split works as for the holdings reply: first 8 characters for the
                        // beneficiary id, the rest for the client id.
                        objDPResponse.DPBenificiaryId = strClientCode.Substring(0, 8);
                        objDPResponse.ClientId = strClientCode.Substring(8);

                        objDPResponse.SetDPUserDetails(objDPResponse.ClientId, "", "");

                        // Only HARP replies are persisted. An HRRP reply stops after the client
                        // details are set.
                        if (objDPResponse.MessageType == "HARP")
                        {
                            InsertDPHoldResponse(objDPResponse, dtHoldings, "Y");
                        }
                    }
                    else
                    {
                        // A failed HARP still goes to InsertDPHoldResponse, with an empty,
                        // columnless table and flag "N". That call resolves the client but skips
                        // all per-ISIN work.
                        DataTable dtHoldings = new DataTable();

                        if (objDPResponse.MessageType == "HARP")
                        {
                            InsertDPHoldResponse(objDPResponse, dtHoldings, "N");
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("AllDPResponse.cs", "ProcessDPResponse ", ex.ToString());
        }
    }
    #endregion

    #region InsertDPHoldResponse
    /// <summary>
    /// Resolves the ODINDBConn client and group for objDPResponse.ClientId and writes them back
    /// into objDPResponse. When the flag is "Y", it processes each holding row. A successful row
    /// updates the holding view, records a success and notifies the manager; a failed row only
    /// records a failure. Nothing is done when the lookup fails or returns no rows.
    /// </summary>
    private void InsertDPHoldResponse(clsDPResponse objDPResponse, DataTable dtHoldings, string strRecordsPresent)
    {
        try
        {
            string strSQLQuery = "";
            int intErrorNum = 0;
            string strErrorMsg = "";

            // These start from the parsed response. They are replaced by the first row of the
            // ODINDBConn lookup when it returns one.
            string strClientId = objDPResponse.UserId;
            string strGroupId = objDPResponse.GroupId;

            // Trim throws if UserId or GroupId is null, and the catch below then skips all
            // database work.
            string[] strProductPage = GetDPRequestInitiatedFrom(objDPResponse.UserId.Trim(), objDPResponse.GroupId.Trim());
            string strCallingProduct = strProductPage[0];
            string strCallingPage = strProductPage[1];

            dfDPResp = new DataFetcher(ODINDBConn);
            strSQLQuery = "Exec stp_GetODINDPGatewayDetails '" + EscapeSqlValue(objDPResponse.ClientId) + "', '', ''";
            DataTable dtODINClient = dfDPResp.ExecuteTable(strSQLQuery, ref intErrorNum, ref strErrorMsg);
            // The ODINDBConn connection is closed straight after the read, because dfDPResp is
            // reassigned to the gateway database below.
            dfDPResp.CloseConnection();
            // A lookup error is logged in the else branch. A null table or zero rows ends the
            // method silently.
            if (intErrorNum == 0)
            {
                if (dtODINClient != null)
                {
                    if (dtODINClient.Rows.Count > 0)
                    {
                        strClientId = dtODINClient.Rows[0]["sClientId"].ToString().Trim();
                        // The ODINDBConn ids overwrite the response's own UserId and GroupId. The
                        // later helpers read them from the arguments passed here, not from these
                        // properties.
                        objDPResponse.UserId = strClientId;

                        strGroupId = dtODINClient.Rows[0]["sGroupId"].ToString().Trim();
                        objDPResponse.GroupId = strGroupId;
                        
                        if (strRecordsPresent == "Y")
                        {
                            dfDPResp = new DataFetcher(GenericConfigManager.DPGATEWAY_CONN_STRING);
                            // Rows are handled one at a time, and each row's database work runs
                            // and closes separately.
                            for (int intCounter = 0; intCounter < dtHoldings.Rows.Count; intCounter++)
                            {
                                // The Status set from RESPCD "0000" decides the path: update,
                                // success record and manager message for true, or a failure record
                                // only for false.
                                if (Convert.ToBoolean(dtHoldings.Rows[intCounter]["Status"]) == true)
                                {
                                    strSQLQuery = "Exec stp_UpdateHoldingView '" + EscapeSqlValue(strClientId) + "', '" + EscapeSqlValue(strGroupId) + "', '" + EscapeSqlValue(objDPResponse.DPBankId.Trim()) + "', ";
                                    strSQLQuery = strSQLQuery + "'" + EscapeSqlValue(objDPResponse.ClientId) + "', '" + EscapeSqlValue(objDPResponse.DPBenificiaryId) + "', '" +
                                                    EscapeSqlValue(dtHoldings.Rows[intCounter]["ISIN"].ToString().Trim()) + "', ";
                                    // QtyReceived is appended unquoted as an integer literal and
                                    // is the last argument of stp_UpdateHoldingView.
                                    strSQLQuery = strSQLQuery + dtHoldings.Rows[intCounter]["QtyReceived"].ToString().Trim() + " ";

                                    // The error fields are cleared so an earlier failure is not
                                    // logged again for this row.
                                    intErrorNum = 0;
                                    strErrorMsg = "";
                                    dfDPResp.ExecuteQuery(strSQLQuery, ref intErrorNum, ref strErrorMsg);
                                    // From the second row on, this dfDPResp is the fetcher left by
                                    // InsertDPBankResponse or SendResponseToManager. All of them
                                    // use the gateway connection string.
                                    dfDPResp.CloseConnection();

                                    if (intErrorNum != 0)
                                    {
                                        ErrorLog.WriteLog("AllDPResponse.cs", "InsertDPHoldResponse", strErrorMsg);
                                    }

                                    // Each follow-up call has its own try, so a bad QtyReceived
                                    // conversion or other error in one does not stop the manager
                                    // message or later rows.
                                    try
                                    {
                                        // Response code 0 marks success. InsertDPBankResponse also
                                        // copies this code into RespCode for banks other than ING.
                                        InsertDPBankResponse(string.Empty, strClientId, strGroupId,
                                                             dtHoldings.Rows[intCounter]["ISIN"].ToString().Trim(),
                                                             Convert.ToInt32(dtHoldings.Rows[intCounter]["QtyReceived"]),
                                                             objDPResponse, 0,
                                                             "HOLD RESPONSE SUCCESS");
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLog.WriteLog("AllDPResponse.cs", "InsertDPHoldResponse ", ex.ToString());
                                    }

                                    // This conversion sits outside the inner try blocks. A
                                    // non-numeric config value throws into the outer catch and
                                    // abandons the remaining rows.
                                    int intDPMessageCode = Convert.ToInt32(ConfigManager.DP_ALLOCATION_MSGCODE.Trim());

                                    try
                                    {
                                        SendResponseToManager(intDPMessageCode, strClientId, strGroupId,
                                                              dtHoldings.Rows[intCounter]["ISIN"].ToString().Trim(),
                                                              Convert.ToInt32(dtHoldings.Rows[intCounter]["QtyReceived"]),
                                                              objDPResponse, "HOLD RESPONSE SUCCESS");
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLog.WriteLog("AllDPResponse.cs", "InsertDPHoldResponse ", ex.ToString());
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // The failure record uses response code 1 and does not
                                        // update holdings or notify the manager.
                                        InsertDPBankResponse(string.Empty, strClientId, strGroupId,
                                            dtHoldings.Rows[intCounter]["ISIN"].ToString().Trim(),
                                            Convert.ToInt32(dtHoldings.Rows[intCounter]["QtyReceived"]),
                                            objDPResponse, 1,
                                            "HOLD RESPONSE FAILURE");
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLog.WriteLog("AllDPResponse.cs", "InsertDPHoldResponse ", ex.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                ErrorLog.WriteLog("AllDPResponse.cs", "InsertDPHoldResponse", strErrorMsg);
            }
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("AllDPResponse.cs", "InsertDPHoldResponse ", ex.ToString());
        }
        finally
        {
            // The finally block closes whichever fetcher dfDPResp last pointed to, in case an
            // exception left it open.
            if (dfDPResp != null)
            {
                if (dfDPResp.IsConnected)
                {
                    dfDPResp.CloseConnection();
                }
            }
        }
    }
    #endregion

    #region InsertDPBankResponse
    /// <summary>
    /// Writes one stp_InsertDPBankResponse row for an ISIN, choosing the message-type argument by
    /// bank id. For Constants.C_S_BANK_ID_UCOHOLDSYNC it also writes a stp_InsertDPBankRequest row.
    /// The method returns false only when an exception is thrown; a database error reported through
    /// intErrorNum is logged but still returns true.
    /// </summary>
    private bool InsertDPBankResponse(string strAppId, string strUserId, string strGroupId, string strISINNo, int intQuantity,
                                    clsDPResponse objDPResponse, int intResponseCode, string strResponseMsg)
    {
        bool bolReturn = true;

        try
        {
            int intErrorNum = 0;
            string strErrorMsg = string.Empty;

            string strSQLQuery = string.Empty;
            string strHoldResQueryHead = string.Empty;
            string strResponseType = string.Empty;

            dfDPResp = new DataFetcher(GenericConfigManager.DPGATEWAY_CONN_STRING);
            if (objDPResponse.DPBankId == "PNB")
            {
                // For this bank the parsed MessageValue goes into the query unchanged as the
                // second argument.
                strHoldResQueryHead = "Exec stp_InsertDPBankResponse '" + EscapeSqlValue(strAppId) + "', '" + objDPResponse.MessageValue + "', ";
            }
            else if (objDPResponse.DPBankId == "BOM" || objDPResponse.DPBankId.Trim() == "ING" || objDPResponse.DPBankId.Trim() == "SIB" ||
                    objDPResponse.DPBankId.Trim() == "CBI" || objDPResponse.DPBankId.Trim() == "HDFC" || objDPResponse.DPBankId == "ANDHRA" ||
                    objDPResponse.DPBankId.Trim() == "UBI" || objDPResponse.DPBankId.Trim() == "BOB")
            {
                // HARP maps to "1" and HRRP to "2". Any other type leaves strResponseType empty,
                // and it is sent as ''.
                if (objDPResponse.MessageType.Trim().Equals("HARP") == true)
                {
                    strResponseType = "1";
                }
                else if (objDPResponse.MessageType.Trim().Equals("HRRP") == true)
                {
                    strResponseType = "2";
                }

                strHoldResQueryHead = "Exec stp_InsertDPBankResponse '" + EscapeSqlValue(strAppId) + "', '" + strResponseType + "', ";
            }
            else if (objDPResponse.DPBankId == Constants.C_S_BANK_ID_UCOHOLDSYNC)
            {
                // This bank id always sends response type "1", whatever the message type.
                strResponseType = "1";
                strHoldResQueryHead = "Exec stp_InsertDPBankResponse '" + EscapeSqlValue(strAppId) + "', '" + strResponseType + "', ";
            }
            else if (objDPResponse.DPBankId == "FED")
            {
                //BITB203A - SUCCESS
                //BITB204A - FAILURE
                if (objDPResponse.MessageType.Trim() == "BITB203A")
                {
                    // BITB203A sets MessageValue to 1 and BITB204A sets it to 2. Any other type
                    // keeps the value already parsed.
                    objDPResponse.MessageValue = 1;
                }
                else if (objDPResponse.MessageType.Trim() == "BITB204A")
                {
                    objDPResponse.MessageValue = 
                        2;
                }

                strHoldResQueryHead = "Exec stp_InsertDPBankResponse '" + EscapeSqlValue(strAppId) + "', '" + objDPResponse.MessageValue + "', ";

                // The reference numbers are taken from SMID and strHostMsgId before the query
                // below reads TransactionReferenceNo and BankRefNo.
                objDPResponse.TransactionReferenceNo = objDPResponse.SMID;
                objDPResponse.BankRefNo = objDPResponse.strHostMsgId;
            }

            // ING keeps the RespCode it parsed. Every other bank stores the numeric code passed in
            // (0 or 1 from InsertDPHoldResponse) as text.
            if (objDPResponse.DPBankId.Trim() != "ING")
            {
                objDPResponse.RespCode = Convert.ToString(intResponseCode);
            }

            // Arguments follow the procedure's position order: reference, user, group, exchange,
            // bank, client, beneficiary, ISIN, quantity, bank reference, response code, message
            // and RespCode. Quantity and response code are left unquoted.
            strSQLQuery = strHoldResQueryHead + "'" + EscapeSqlValue(objDPResponse.TransactionReferenceNo) + "', '" + EscapeSqlValue(strUserId) + "', '" + EscapeSqlValue(strGroupId) + "', ";
            strSQLQuery = strSQLQuery + "'" + EscapeSqlValue(objDPResponse.Exchange) + "', '" + EscapeSqlValue(objDPResponse.DPBankId) + "', ";
            strSQLQuery = strSQLQuery + "'" + EscapeSqlValue(objDPResponse.ClientId) + "', '" + EscapeSqlValue(objDPResponse.DPBenificiaryId) + "', ";
            strSQLQuery = strSQLQuery + "'" + EscapeSqlValue(strISINNo) + "', " + intQuantity + ", ";
            strSQLQuery = strSQLQuery + "'" + EscapeSqlValue(objDPResponse.BankRefNo) + "', " + intResponseCode + ", '" + EscapeSqlValue(strResponseMsg) + "', '" + EscapeSqlValue(objDPResponse.RespCode) + "' ";

            // The connection stays open here because the sync-request insert below may use the
            // same fetcher. It is closed afterwards at the end of the try block.
            dfDPResp.ExecuteQuery(strSQLQuery, ref intErrorNum, ref strErrorMsg);

            if (intErrorNum != 0)
            {
                ErrorLog.WriteLog("AllDPResponse.cs", "InsertDPBankResponse", strErrorMsg);
            }

            //For Uco Sync Response
            if (objDPResponse.DPBankId == Constants.C_S_BANK_ID_UCOHOLDSYNC)
            {
                // The extra request row for this bank id is built from this object's DealerCode
                // and ManagerIP plus blank placeholders, and it ends with the literal 'GTD'.
                strSQLQuery = "Exec stp_InsertDPBankRequest '" + EscapeSqlValue(strAppId) + "', '" + objDPResponse.MessageValue + "', ";
                strSQLQuery = strSQLQuery + "'" + EscapeSqlValue(objDPResponse.TransactionReferenceNo) + "', '" + EscapeSqlValue(strUserId) + "', '" + EscapeSqlValue(strGroupId) + "', '"
                    + EscapeSqlValue(DealerCode) + "', ";
                strSQLQuery = strSQLQuery + "'" + EscapeSqlValue(ManagerIP) + "', '" + EscapeSqlValue(objDPResponse.Exchange) + "', '" + EscapeSqlValue(objDPResponse.DPBankId) + "', ";
                strSQLQuery = strSQLQuery + "'" + EscapeSqlValue(objDPResponse.ClientId) + "', '" + EscapeSqlValue(objDPResponse.DPBenificiaryId) + "', ' ', ";
                strSQLQuery = strSQLQuery + "'" + EscapeSqlValue(strISINNo) + "', " + intQuantity + ", ' ', ' ', 'GTD'";

                dfDPResp.ExecuteQuery(strSQLQuery, ref intErrorNum, ref strErrorMsg);

                if (intErrorNum != 0)
                {
                    ErrorLog.WriteLog("AllDPResponse.cs", "InsertDPBankResponse", strErrorMsg);
                }
            }

            dfDPResp.CloseConnection();
        }
        catch (Exception ex)
        {
            // Only a thrown exception makes the result false. Callers here also wrap the call in
            // their own try blocks.
            bolReturn = false;
            ErrorLog.WriteLog("AllDPResponse.cs", "InsertDPBankResponse", ex.ToString());
        }
        finally
        {
            if (dfDPResp != null)
            {
                if (dfDPResp.IsConnected)
                {
                    dfDPResp.CloseConnection();
                }
            }
        }
        return bolReturn;
    } 
    #endregion

    #region SendResponseToManager
    /// <summary>
    /// Looks up stp_GetDPOMSDetails by TransactionReferenceNo and ISIN. If a row comes back, the
    /// first row's sManagerId and sDealerCode go to clsDPOMSRequest.DPAllocDeallocRequest with the
    /// quantity and the given message code. No row means no message and no log entry.
    /// </summary>
    private bool SendResponseToManager(int intDPMessageCode, string strUserId, string strGroupId, string strISINNo, int intQuantity,
                                    clsDPResponse objDPResponse, string strResponseMsg)
    {
        bool bolReturn = true;

        try
        {
            string strSQLQuery = "";
            int intErrorNum = 0;
            string strErrorMsg = "";

            dfDPResp = new DataFetcher(GenericConfigManager.DPGATEWAY_CONN_STRING);
            strSQLQuery = "Exec stp_GetDPOMSDetails '" + EscapeSqlValue(objDPResponse.TransactionReferenceNo) + "', '" + EscapeSqlValue(strISINNo) + "' ";
            DataTable dtOMSDetails = dfDPResp.ExecuteTable(strSQLQuery, ref intErrorNum, ref strErrorMsg);
            dfDPResp.CloseConnection();
            if (intErrorNum == 0)
            {
                // A null table would throw here. The catch then logs it and the method returns
                // false.
                if (dtOMSDetails.Rows.Count > 0)
                {
                    string strManagerId = dtOMSDetails.Rows[0]["sManagerId"].ToString();
                    string strDealerCode = dtOMSDetails.Rows[0]["sDealerCode"].ToString();
                    string strODINConn = ODINDBConn;
                    string strDPGatewayConn = GenericConfigManager.DPGATEWAY_CONN_STRING;

                    clsDPOMSRequest objDPOMSRequest = new clsDPOMSRequest();
                    // The three zero arguments and PGDealerId are passed unchanged. The response
                    // text and reference number identify the hold being acknowledged.
                    objDPOMSRequest.DPAllocDeallocRequest(strManagerId, strODINConn, strDPGatewayConn, strUserId, strGroupId,
                                     objDPResponse.Exchange, objDPResponse.DPBankId, strISINNo,
                                     objDPResponse.DPBenificiaryId, intQuantity, 0, strDealerCode, 0, 0, intDPMessageCode,
                                     strResponseMsg, objDPResponse.TransactionReferenceNo, PGDealerId);
                }
            }
            else
            {
                ErrorLog.WriteLog("AllDPResponse.cs", "SendHoldResponseToManager", strErrorMsg);
            }

        }
        catch (Exception ex)
        {
            bolReturn = false;
            ErrorLog.WriteLog("AllDPResponse.cs", "SendHoldResponseToManager", ex.ToString());
        }
        finally
        {
            if (dfDPResp != null)
            {
                if (dfDPResp.IsConnected == true)
                {
                    dfDPResp.CloseConnection();
                }
            }
        }

        return bolReturn;

    }
    #endregion

    #region GetResponseErrorDesc
    /// <summary>
    /// Turns a bank response code into display text after trimming, so " 116 " gives "Funds
    /// Insufficient". Matching is case-sensitive, so "x01" gives an empty string, and so does any
    /// code not listed. A null code throws at Trim, and nothing here catches it.
    /// </summary>
    private string GetResponseErrorDesc(string strRespCode)
    {
        string strErrorDesc = string.Empty;
        // Several codes share the same text, such as 907, 908 and 911, which all give "Host not
        // available".
        switch (strRespCode.Trim())
        {
            case "001":
                strErrorDesc = "Invalid Message Format";
                break;
            case "114":
                strErrorDesc = "Invalid Account Number";
                break;
            case "115":
                strErrorDesc = "Function not supported";
                break;
            case "116":
                strErrorDesc = "Funds Insufficient";
                break;
            case "119":
                strErrorDesc = "Transaction not allowed on account";
                break;
            case "121":
                strErrorDesc = "Withdrawal Limit exceeded";
                break;
            case "180":
                strErrorDesc = "Transfer Limit exceeded";
                break;
            case "181":
                strErrorDesc = "All cheque not in same book";
                break;
            case "182":
                strErrorDesc = "Could not stop all cheque";
                break;
            case "183":
                strErrorDesc = "All cheque not of same acct";
                break;
            case "902":
                strErrorDesc = "Please contact admin";
                break;
            case "904":
                strErrorDesc = "Please contact admin";
                break;
            case "906":
                strErrorDesc = "Cutover in progress";
                break;
            case "907":
                strErrorDesc = "Host not available";
                break;
            case "908":
                strErrorDesc = "Host not available";
                break;
            case "909":
                strErrorDesc = "System malfunction";
                break;
            case "911":
                strErrorDesc = "Host not available";
                break;
            case "913":
                strErrorDesc = "Duplicate transaction";
                break;
            case "999":
                strErrorDesc = "Failed";
                break;

            case "X01":
                strErrorDesc = "Invalid Signature or certificate details";
                break;
            case "X02":
                strErrorDesc = "Invalid or Inactive Corporate Id";
                break;
            case "X03":
                strErrorDesc = "Corporate is not allowed for selected Message";
                break;
            case "X05":
                strErrorDesc = "Invalid Length (Response ISO message)";
                break;
            case "X09":
                strErrorDesc = "Invalid Fund Transfer Enquiry";
                break;
            case "X11":
                strErrorDesc = "Invalid Length (Input Corporate message)";
                break;
            case "X12":
                strErrorDesc = "Invalid Debit Account No ";
                break;
            case "X13":
                strErrorDesc = "Message already transfered";
                break;
            case "X14":
                strErrorDesc = "Remark field is empty";
                break;
            case "X15":
                strErrorDesc = "Invalid IFSC Code";
                break;
            case "X16":
                strErrorDesc = "Missing RTGS Corporate setup details";
                break;
            case "X17":
                strErrorDesc = "Invalid RTGS Message Characters";
                break;
            case "X18":
                strErrorDesc = "RTGS Rejection - QPH";
                break;
            case "X19":
                strErrorDesc = "RTGS Rejection - PI";
                break;
            case "X20":
                strErrorDesc = "RTGS Rejction - Other bank";
                break;
            case "186":
                strErrorDesc = "Block Amount not available";
                break;
            case "X21":
                strErrorDesc = "RTGS Message Generation - System Error";
                break;
            case "X22":
                strErrorDesc = "Action Message - Mandatory Fields Missing";
                break;
            case "X23":
                strErrorDesc = "Action Message - Invalid Beneficiary Account";
                break;
            case "X24":
                strErrorDesc = "DD Message - Invalid DD Payable City";
                break;
            case "X25":
                strErrorDesc = "Message Invalid Values";
                break;
            case "X26":
                strErrorDesc = "---";
                break;
            case "X27":
                strErrorDesc = "DP Error BackOffice Description";
                break;
            case "X28":
                strErrorDesc = "NEFT - Senders Customer ID cannot be blank";
                break;
            default:
                strErrorDesc = string.Empty;
                break;
        }
        return strErrorDesc;
    }
    #endregion

    #region UpdateDPResponseStatus

    /// <summary>
    /// Runs stp_DPUpdateResponseStatus once for a user, group, ISIN and the response's
    /// TransactionReferenceNo, passing the given flag. Failures are logged, not returned.
    /// </summary>
    private void UpdateDPResponseStatus(string strUserId, string strGroupId, string strISINNo, clsDPResponse objResp, string strFlag)
    {
        try
        {
            string strSQLQuery = "";
            int intErrorNum = 0;
            string strErrorMsg = "";

            dfDPResp = new DataFetcher(GenericConfigManager.DPGATEWAY_CONN_STRING);
            // The five arguments are quoted with EscapeSqlValue, so an apostrophe in any of them
            // is doubled.
            strSQLQuery = "Exec stp_DPUpdateResponseStatus '" + EscapeSqlValue(strUserId) + "', '" + EscapeSqlValue(strGroupId) + "', '" + EscapeSqlValue(strISINNo) + "', '" +
                            EscapeSqlValue(objResp.TransactionReferenceNo) + "', '" + EscapeSqlValue(strFlag) + "' ";
            dfDPResp.ExecuteQuery(strSQLQuery, ref intErrorNum, ref strErrorMsg);
            dfDPResp.CloseConnection();
            if (intErrorNum != 0)
            {
                ErrorLog.WriteLog("AllDPResponse.cs", "UpdateDPResponseStatus", strErrorMsg);
            }
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("AllDPResponse.cs", "UpdateDPResponseStatus", ex.ToString());
        }
        finally
        {
            if (dfDPResp != null)
            {
                if (dfDPResp.IsConnected == true)
                {
                    dfDPResp.CloseConnection();
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// Returns two entries: sCallingProduct and then sCallingPage from the first row of
    /// stp_DPGetRequestInitiatedFrom for the user and group.
    /// </summary>
    private string[] GetDPRequestInitiatedFrom(string strUserId, string strGroupId)
    {
        string[] strFlags = new string[2];
        DataSet dsResults = new DataSet();
        try
        {
            Database gobjDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.DPGATEWAY_CONN_STRING, true);
            // The user and group ids are passed positionally to the stored procedure through the
            // Enterprise Library ExecuteDataSet overload.
            DataTable dtFlags = gobjDatabase.ExecuteDataSet("stp_DPGetRequestInitiatedFrom", strUserId, strGroupId).Tables[0];

            // When the procedure returns no rows, Rows[0] throws and both array entries stay null.
            // The exception is only logged.
            strFlags[0] = dtFlags.Rows[0]["sCallingProduct"].ToString();
            strFlags[1] = dtFlags.Rows[0]["sCallingPage"].ToString();
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("AllDPResponse.cs", "GetDPRequestInitiatedFrom", ex.ToString());
        }
        // The array always has two slots, so the caller's indexes 0 and 1 never go out of range,
        // though their values may be null.
        return strFlags;
    }
}
