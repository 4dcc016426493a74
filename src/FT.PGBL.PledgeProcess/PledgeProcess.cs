using System;
using System.Collections.Generic;
using System.Data;
using System.Xml.Linq;
using FT.GenericBL;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Newtonsoft.Json;

namespace FT.PGBL.PledgeProcess
{
    #region Constants
    /// <summary>
    /// Constants of the pledge process.
    /// </summary>
    public static class Constants
    {
        /// <summary>Depository id of CDSL, as stored in sDepository.</summary>
        public const string C_S_CDSL = "CDSL";
        /// <summary>CDSL's resstatus of a processed pledge request.</summary>
        public const string C_S_CDSL_RESSTATUS_SUCCESS = "0";
        /// <summary>Status stored for a pledge request that CDSL accepted.</summary>
        public const string C_S_PLEDGE_STATUS_SUCCESS = "Success";
        /// <summary>Status stored for a pledge request that CDSL rejected or does not know.</summary>
        public const string C_S_PLEDGE_STATUS_FAILURE = "Failure";
        /// <summary>Mode of stp_WAInsertAndUpdatePledgeResp that stores a depository's answer.</summary>
        public const string C_S_PLEDGE_RESP_MODE_UPDATE = "Update";
    }
    #endregion

    #region CDSL inquiry answer
    /// <summary>
    /// CDSL's answer to a pledge inquiry (the decrypted reply body).
    /// </summary>
    public class CDSLPledgeInquiryResponse
    {
        /// <summary>The pledge's details.</summary>
        public CDSLPledgeInquiryDtls pledgeresdtls { get; set; }
    }

    /// <summary>
    /// The details of one pledge in CDSL's answer.
    /// </summary>
    public class CDSLPledgeInquiryDtls
    {
        /// <summary>The broker's request id (the reqid header of the inquiry).</summary>
        public string reqid { get; set; }
        /// <summary>CDSL's identifier of the pledge.</summary>
        public string pledgeidentifier { get; set; }
        /// <summary>CDSL's response id.</summary>
        public string resid { get; set; }
        /// <summary>Time of CDSL's response (ddMMyyyyHHmmss).</summary>
        public string restime { get; set; }
        /// <summary>Status of the pledge request: "0" = processed, anything else = rejected.</summary>
        public string resstatus { get; set; }
        /// <summary>Error code of a rejected request.</summary>
        public string reserror { get; set; }
        /// <summary>Error text of a rejected request.</summary>
        public string reserrmsg { get; set; }
        /// <summary>CDSL's remarks.</summary>
        public string remarks { get; set; }
        /// <summary>The client's unique client code.</summary>
        public string uccid { get; set; }
        /// <summary>The ISIN lines.</summary>
        public List<CDSLPledgeIsinDtls> isinresdtls { get; set; }
    }

    /// <summary>
    /// One ISIN line of a pledge in CDSL's answer.
    /// </summary>
    public class CDSLPledgeIsinDtls
    {
        /// <summary>The broker's id of the line.</summary>
        public string isinreqid { get; set; }
        /// <summary>CDSL's id of the line.</summary>
        public string isinresid { get; set; }
        /// <summary>ISIN.</summary>
        public string isin { get; set; }
        /// <summary>Quantity.</summary>
        public string quantity { get; set; }
        /// <summary>Status of the line.</summary>
        public string status { get; set; }
        /// <summary>Error code of the line.</summary>
        public string errorcode { get; set; }
        /// <summary>Error text of the line.</summary>
        public string errormsg { get; set; }
    }
    #endregion

    #region Response processing
    /// <summary>
    /// Stores the depositories' answers to pledge inquiries in WebAdmin.
    /// </summary>
    public static class ProcessPledgeResponse
    {
        /// <summary>
        /// Stores the pledge's new status ("Success" when resstatus is "0", else "Failure"), CDSL's
        /// response id and time, its error text, the answer as JSON and its ISIN lines as XML
        /// through WebAdmin stp_WAInsertAndUpdatePledgeResp (mode "Update"). Errors are logged.
        /// </summary>
        public static void ProcessPledgeInquiryResponse(string strDepository, CDSLPledgeInquiryDtls objPledgeDtls)
        {
            try
            {
                if (objPledgeDtls == null)
                {
                    ErrorLog.WriteLog("ProcessPledgeResponse", "ProcessPledgeInquiryResponse", strDepository + " answer without pledge details");
                    return;
                }
                string strStatus = objPledgeDtls.resstatus == Constants.C_S_CDSL_RESSTATUS_SUCCESS
                    ? Constants.C_S_PLEDGE_STATUS_SUCCESS : Constants.C_S_PLEDGE_STATUS_FAILURE;
                string strErrorMsg = string.IsNullOrEmpty(objPledgeDtls.reserrmsg) ? (objPledgeDtls.remarks ?? "") : objPledgeDtls.reserrmsg;
                string strXML = PledgeInquiryDtlsXML(strDepository, objPledgeDtls);

                Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                db.ExecuteDataSet("stp_WAInsertAndUpdatePledgeResp", Constants.C_S_PLEDGE_RESP_MODE_UPDATE, 0, objPledgeDtls.reqid ?? "",
                    objPledgeDtls.resid ?? "", objPledgeDtls.restime ?? "", strStatus, strErrorMsg,
                    JsonConvert.SerializeObject(objPledgeDtls), strXML);
                ErrorLog.WriteLog("ProcessPledgeResponse", "ProcessPledgeInquiryResponse",
                    string.Format("{0} pledge {1}: status {2}", strDepository, objPledgeDtls.reqid, strStatus));
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("ProcessPledgeResponse", "ProcessPledgeInquiryResponse", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
        }

        /// <summary>
        /// The pledge's details as XML, read by stp_WAInsertAndUpdatePledgeResp:
        /// &lt;Pledge Depository="…" reqid="…" … &gt;&lt;Isin isinreqid="…" isin="…" quantity="…" … /&gt;…&lt;/Pledge&gt;
        /// (every field an attribute, "" when absent).
        /// </summary>
        public static string PledgeInquiryDtlsXML(string strDepository, CDSLPledgeInquiryDtls objPledgeDtls)
        {
            objPledgeDtls = objPledgeDtls ?? new CDSLPledgeInquiryDtls();
            XElement xePledge = new XElement("Pledge",
                new XAttribute("Depository", strDepository ?? ""),
                new XAttribute("reqid", objPledgeDtls.reqid ?? ""),
                new XAttribute("pledgeidentifier", objPledgeDtls.pledgeidentifier ?? ""),
                new XAttribute("resid", objPledgeDtls.resid ?? ""),
                new XAttribute("restime", objPledgeDtls.restime ?? ""),
                new XAttribute("resstatus", objPledgeDtls.resstatus ?? ""),
                new XAttribute("reserror", objPledgeDtls.reserror ?? ""),
                new XAttribute("reserrmsg", objPledgeDtls.reserrmsg ?? ""),
                new XAttribute("remarks", objPledgeDtls.remarks ?? ""),
                new XAttribute("uccid", objPledgeDtls.uccid ?? ""));
            if (objPledgeDtls.isinresdtls != null)
            {
                foreach (CDSLPledgeIsinDtls objIsin in objPledgeDtls.isinresdtls)
                {
                    if (objIsin == null)
                    {
                        continue;
                    }
                    xePledge.Add(new XElement("Isin",
                        new XAttribute("isinreqid", objIsin.isinreqid ?? ""),
                        new XAttribute("isinresid", objIsin.isinresid ?? ""),
                        new XAttribute("isin", objIsin.isin ?? ""),
                        new XAttribute("quantity", objIsin.quantity ?? ""),
                        new XAttribute("status", objIsin.status ?? ""),
                        new XAttribute("errorcode", objIsin.errorcode ?? ""),
                        new XAttribute("errormsg", objIsin.errormsg ?? "")));
                }
            }
            return xePledge.ToString(SaveOptions.DisableFormatting);
        }
    }
    #endregion
}
