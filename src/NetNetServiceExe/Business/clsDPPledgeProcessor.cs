/*
 * Polls on a timer for pledge transactions still in progress and sends a CDSL inquiry for each one
 * to its reconciliation URL. PledgeSchedularProcess must be called once to start the timer. Each
 * tick runs ProcessData, which reads the pending transactions, finds each row's URL in the pledge
 * details by DP id and depository, and calls PledgeCDSLInquiry. That method posts an AES-encrypted
 * JSON body, decrypts the reply and hands it to ProcessPledgeResponse, or records a failure when
 * the reply is "No Record Found". Every method catches and logs its own exceptions, so none
 * escapes to the caller or the timer thread.
 */
using FT.GenericBL;
using FT.PGBL.PledgeProcess;
using System;
using System.Linq;
using System.Timers;
using System.Data;
using Microsoft.Practices.EnterpriseLibrary.Data;


using System.Net;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FT.Constant;

using static FT.PGBL.PledgeProcess.Constants;

namespace NetNetServiceExe.Business
{
    using Constants = FT.PGBL.PledgeProcess.Constants;
    public static class clsDPPledgeProcessor
    {
        /// <summary>
        /// Sent as the "version" header on every inquiry request.
        /// </summary>
        static string sVersion = "1.0";
        /// <summary>
        /// Sent as "reqtype" inside the encrypted request body.
        /// </summary>
        static string sReqType = "MP";

        public static void PledgeSchedularProcess()
        {
            try
            {
                // One configured value in minutes serves as both the polling interval and the
                // stored-procedure argument; for example, 5 gives 5 * 60 * 1000 = 300000 ms.
                int iCheckTime = ConfigManager.PLEDGE_CDSL_PSN_CHECKTIME;
                Timer tmr = new Timer
                {
                    Interval = iCheckTime * 60 * 1000 //Configurable Timer in minutes
                };
                // System.Timers.Timer raises Elapsed on a thread-pool thread, and with the default
                // AutoReset it keeps firing every interval.
                tmr.Elapsed += new ElapsedEventHandler(ProcessData);
                tmr.Start();
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("clsDPPledgeProcessor.cs", "PledgeSchedularProcess", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
        }
        private static void ProcessData(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Reloaded on every tick, so changes to the per-depository URLs and broker ids
                // take effect without a restart.
                DataSet dsDP_PledgeDtls = GenericMethods.GetPledgeDetails();
                Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                // Receives the same check time in minutes as the timer interval.
                DataSet dsEnqTxn = db.ExecuteDataSet("stp_WAGetPledgeInProgressTxn", ConfigManager.PLEDGE_CDSL_PSN_CHECKTIME);
                if (dsEnqTxn.Tables.Count > 0 && dsEnqTxn.Tables[0].Rows.Count > 0)
                {
                    ErrorLog.WriteLog("cIsDPPledgeProcessor", "ProcessData", "PledgeSchedular Operation Started");
                    for (int i = 0; i < dsEnqTxn.Tables[0].Rows.Count; i++)
                    {
                        string sReconUrl = string.Empty, sBrokerId = string.Empty, sResponse = string.Empty;
                        string sDPId = dsEnqTxn.Tables[0].Rows[i]["sDPId"].ToString();
                        string pDepository = dsEnqTxn.Tables[0].Rows[i]["sDepository"].ToString();
                        string pReqId = dsEnqTxn.Tables[0].Rows[i]["sReqId"].ToString();
                        string pRequestDt = dsEnqTxn.Tables[0].Rows[i]["dtRequestTime"].ToString();
                        string pUniqueRefNo = dsEnqTxn.Tables[0].Rows[i]["sUniqueRefNo"].ToString();
                        string sRes = "sDPId = '" + sDPId + "' and sDepository = '" + pDepository + "'";
                        // Builds a DataTable filter on DP id and depository, and only the first
                        // matching row is used. If nothing matches, sReconUrl stays empty, so the
                        // web request inside PledgeCDSLInquiry fails and is logged there.
                        DataRow[] drResult = dsDP_PledgeDtls.Tables[0].Select(sRes);
                        if (drResult.Length > 0)
                        {
                            sReconUrl = Convert.ToString(drResult[0]["sReconciliationURL"]);
                            sBrokerId = Convert.ToString(drResult[0]["sBrokerId"]);
                        }
                        // Rows for any other depository are read but get no inquiry.
                        if (pDepository == Constants.C_S_CDSL)
                        {
                            // The row's unique reference number is passed on as the request id. It
                            // is sent as the "reqid" header and is also the key for the failure
                            // update.
                            PledgeCDSLInquiry(sDPId, pUniqueRefNo, sReconUrl);
                        }
                    }
                    ErrorLog.WriteLog("cIsDPPledgeProcessor", "ProcessData", "PledgeSchedular Operation Completed");
                }
                else
                {
                    ErrorLog.WriteLog("cIsDPPledgeProcessor", "ProcessData", "No Record Found For Enquiry Processing");
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("clsDPPledgeProcessor.cs", "ProcessData", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
        }
        private static void PledgeCDSLInquiry(string sDPId, string sReqId, string sReconUrl)
        {
            string sResponse = string.Empty, sDecResponse = string.Empty;
            string AESCDSLSharedkey = string.Empty;
            try
            {
                JObject jbodyOrg = new JObject();
                jbodyOrg.Add("reqtype", sReqType);
                jbodyOrg.Add("reqtime", DateTime.Now.ToString("ddMMyyyyHHmmss"));

                string encbody = "";
                // When no key is configured, encbody stays empty and the request is still sent.
                if (ConfigManager.PLEDGE_CDSL_ENCDECR_KEY != null && ConfigManager.PLEDGE_CDSL_ENCDECR_KEY.Length > 0)
                {
                    AESCDSLSharedkey = ConfigManager.AESEncodeDecode(ConfigManager.PLEDGE_CDSL_ENCDECR_KEY, 'D', "<AES_DECODE_KEY>");
                    encbody = GenericMethods.AESEncryptData(JsonConvert.SerializeObject(jbodyOrg), AESCDSLSharedkey);
                }

                // Sets the protocol for the whole process, not only this request, and must happen
                // before the request is created.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                HttpWebRequest httpWebRequest = (HttpWebRequest)WebRequest.Create(sReconUrl);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json";
                httpWebRequest.Headers.Add("dpid", sDPId);
                httpWebRequest.Headers.Add("reqid", sReqId);
                httpWebRequest.Headers.Add("version", sVersion);

                JObject jbody = new JObject();
                jbody.Add("encrypttransdtl", encbody);
                string requestBody = JsonConvert.SerializeObject(jbody);

                ErrorLog.WriteLog("cIsDPPledgeProcessor", "PledgeCDSLInquiry",
                    string.Format("Pledge CDSL Inquiry:- Headers: {0} Body: {1} EncBody: {2}", httpWebRequest.Headers, jbodyOrg, jbody));

                HttpWebResponse httpResponse;

                if (!String.IsNullOrEmpty(requestBody))
                {
                    // Sets the length before the stream is opened, because the length cannot be
                    // set after writing starts.
                    httpWebRequest.ContentLength = requestBody.Length;
                    using (StreamWriter streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                    {
                        streamWriter.Write(requestBody);
                    }
                }

                try
                {
                    // A non-success HTTP status raises a WebException. The handler below keeps
                    // that error response so its body is still read and processed.
                    httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                }
                catch (WebException ex)
                {
                    httpResponse = ex.Response as HttpWebResponse;
                    if (httpResponse == null)
                    {
                        // With no HTTP response, as on a connection failure, the exception goes to
                        // the outer catch and the inquiry is abandoned.
                        throw;
                    }
                    ErrorLog.WriteLog("RestClientHelper", String.Format("Post WebException at {0}. Post Data: {1}", sReconUrl, requestBody), GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                }

                using (var streamReader = new System.IO.StreamReader(httpResponse.GetResponseStream()))
                {
                    sResponse = streamReader.ReadToEnd();
                }
                ErrorLog.WriteLog("cIsDPPledgeProcessor", "PledgeCDSLInquiry",
                                    string.Format("CDSL Pledge Inquiry Response: {0}", sResponse));

                if (!string.IsNullOrWhiteSpace(sResponse))
                {
                    // The reply is expected to be encrypted with the same shared key as the
                    // request.
                    sDecResponse = GenericMethods.AESDecryptData(sResponse, AESCDSLSharedkey);
                    if (!string.IsNullOrEmpty(sDecResponse))
                    {
                        ErrorLog.WriteLog("cIsDPPledgeProcessor", "PledgeCDSLInquiry",
                                    string.Format("CDSL Pledge Inquiry Response (Decrypted): {0}", sDecResponse));

                        CDSLPledgeInquiryResponse objInquiryResp = JsonConvert.DeserializeObject<CDSLPledgeInquiryResponse>(sDecResponse);
                        // The deserialized pledge details go to the common handler, tagged as
                        // CDSL.
                        ProcessPledgeResponse.ProcessPledgeInquiryResponse(Constants.C_S_CDSL, objInquiryResp.pledgeresdtls);
                    }
                    else if (sResponse.ToUpper() == ("No Record Found").ToUpper())
                    {
                        CDSLPledgeInquiryDtls objPledgeInquiry = new CDSLPledgeInquiryDtls();
                        // Builds the XML from an empty inquiry-details object, since no details
                        // came back.
                        string XML = ProcessPledgeResponse.PledgeInquiryDtlsXML(Constants.C_S_CDSL, objPledgeInquiry);
                        Database _objDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                        // Runs in update mode, keyed by the request id. It stores the failure
                        // status together with the raw response and the XML.
                        DataSet _Response = _objDatabase.ExecuteDataSet("stp_WAInsertAndUpdatePledgeResp", Constants.C_S_PLEDGE_RESP_MODE_UPDATE, 0, sReqId
                                                              , "", "", Constants.C_S_PLEDGE_STATUS_FAILURE, "", sResponse, XML);
                    }
                }
            }
            catch (Exception ex)
            {
                // Logs failures from the HTTP call, decryption, deserialization or database
                // update. The transaction is then handled again only if a later tick's query
                // returns it once more.
                ErrorLog.WriteLog("clsDPPledgeProcessor.cs", "PledgeCDSLInquiry", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
            }
        }
    }
}
