/*
 * Runs the automatic hold feature in one of two configured modes and posts each hold request to a
 * node service. In LOGIN mode it reads pipe-separated records from a message queue. In SCHEDULAR
 * mode it polls on an interval and, around a configured time of day, fetches a user list from the
 * database, posts one request per user and records the run's status through a stored procedure.
 * Both modes start through isPGDPGatewayServicesAlive, which retries every minute until the
 * service is reported up and then enters SendData or ProcessData. Those loops share the static
 * request fields, and each awaits one request before reading its next input.
 */
using FT.GenericBL;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Messaging;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Microsoft.Practices.EnterpriseLibrary.Data;

public static class clsDPAutoHoldProcessor
{
    #region "Private Variables"
    /// <summary>
    /// Keeps the SendData receive loop running; only LOGIN mode sets it.
    /// </summary>
    static bool bContinue = false;
    /// <summary>
    /// Keeps the ProcessData polling loop running; only SCHEDULAR mode sets it.
    /// </summary>
    static bool bViaSchedular = false;
    private static string strDPQueuePath;
    /// <summary>
    /// Milliseconds, passed straight to Thread.Sleep when Receive yields no message.
    /// </summary>
    private static int intThreadSleepInterval;
    /// <summary>
    /// Seconds. The scheduler multiplies it by 1000 for a normal pause and by 3000 after a
    /// completed run, so 60 gives 60 s or 180 s; above 715,827 the 3000 product no longer fits in
    /// an int.
    /// </summary>
    private static int intViaSchedularSleepInterval;
    private static string strMessage;
    /// <summary>
    /// Scheduler requests send this value. Only SendData overwrites it, with each message's fourth
    /// field.
    /// </summary>
    private static string strProductCode = "999";
    /// <summary>
    /// Set from configuration at start; each queue message overwrites it with its fifth field.
    /// </summary>
    private static string strTenantId;
    /// <summary>
    /// These request fields are shared by both loops and captured by the Task.Run lambdas. Each
    /// loop awaits the request before reading its next input, so a lambda sees the values of its
    /// own record.
    /// </summary>
    private static string strUserId;
    private static string strGroupId;
    private static string strTraceId;
    /// <summary>
    /// Base address; the endpoint name is appended with no separator, so any trailing slash must
    /// already be part of this value.
    /// </summary>
    private static string strServiceURL;
    private static string strSource;
    private static MessageQueue inputQueue;
    private static Message inputMessage;
    private static SqlConnection connDP = new SqlConnection();
    private static SqlCommand cmdDPserivce = new SqlCommand();
    /// <summary>
    /// Starts as DateTime.MinValue, so the very first pass always differs from today and runs the
    /// holiday check.
    /// </summary>
    private static DateTime dtLastPassDate;
    /// <summary>
    /// Kept across passes so the check made on the day's first pass still governs the later ones.
    /// </summary>
    private static bool bIsHoliday = false;
    /// <summary>
    /// Keeps isPGDPGatewayServicesAlive polling; it is cleared once the service answers.
    /// </summary>
    private static bool bPGDPServiceStatus = false;
    /// <summary>
    /// These three values are what the scheduler writes through
    /// stp_InsUpdDPAutoHoldSchedularStatus. A stored SUCCESS turns off the catch-up path that
    /// otherwise runs after the scheduled time.
    /// </summary>
    private static string strFailed = "FAILED";
    private static string strSuccess = "SUCCESS";
    private static string strInProcess = "INPROCESS";
    #endregion "Private Variables"

    #region "Methods"
    /// <summary>
    /// Entry point. For the mode LOGIN or SCHEDULAR (exact, case-sensitive match) it prepares that
    /// mode and hands over to the liveness wait; any other mode starts nothing. It does not return
    /// while the service is down, nor before the chosen loop reaches its first await, because the
    /// loop methods are async void and run on this thread until then.
    /// </summary>
    public static void DPAutoHoldProcess()
    {
        try
        {
            strServiceURL = PGConfigManager.PGDP_NODE_SERVICE_URL;
            strTenantId = GenericConfigManager.TENANTID;

            if (PGConfigManager.DP_AUTO_HOLD_MODE == "LOGIN")
            {
                strDPQueuePath = PGConfigManager.DP_AUTO_HOLD_QUEUEPATH;
                intThreadSleepInterval = Convert.ToInt32(PGConfigManager.PG_THREAD_SLEEP_INTERVAL);
                inputQueue = new MessageQueue(strDPQueuePath);
                // SendData reads the raw bytes from BodyStream, so the body has to be loaded with
                // each message.
                inputQueue.MessageReadPropertyFilter.Body = true;
                inputQueue.MessageReadPropertyFilter.Label = true;
                inputQueue.Formatter = new BinaryMessageFormatter();
                bContinue = true;
                bPGDPServiceStatus = true;
                isPGDPGatewayServicesAlive();
            }
            else if (PGConfigManager.DP_AUTO_HOLD_MODE == "SCHEDULAR")
            {
                intViaSchedularSleepInterval = Convert.ToInt32(PGConfigManager.DP_AUTOHOLD_DBPOOLINGINTERVAL);
                bViaSchedular = true;
                bPGDPServiceStatus = true;
                isPGDPGatewayServicesAlive();
            }
        }
        catch (Exception ex)
        {
            // Configuration or queue setup errors end up here, and no loop is started.
            ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "DPAutoHoldProcess", Convert.ToString(ex));
        }
    }
    /// <summary>
    /// Receive loop for LOGIN mode. It takes one message, splits it into the request fields and
    /// awaits the post before taking the next, so requests go out one after another.
    /// </summary>
    private static async void SendData()
    {
        try
        {
            while (bContinue)
            {
                try
                {
                    // Receive with no timeout waits until a message arrives and removes it from
                    // the queue, so a message that later fails to parse is not read again.
                    inputMessage = inputQueue.Receive();
                    if (inputMessage != null)
                    {
                        Byte[] infoByte = new Byte[inputMessage.BodyStream.Length];
                        inputMessage.BodyStream.Position = 0; // Mono's queue provider hands the body over with the stream at its end
                        inputMessage.BodyStream.Read(infoByte, 0, infoByte.Length);
                        // The body is ASCII text in the form
                        // UserId|GroupId|TraceId|ProductCode|TenantId|Source; for example
                        // "U1|G1|T1|999|1|WEB" fills all six fields. A body with fewer fields
                        // throws IndexOutOfRangeException into the catch below, and extra fields
                        // are ignored.
                        string[] arrData = System.Text.Encoding.ASCII.GetString(infoByte).Split(new char[] { '|' });
                        strUserId = arrData[0];
                        strGroupId = arrData[1];
                        strTraceId = arrData[2];
                        strProductCode = arrData[3];
                        strTenantId = arrData[4];
                        strSource = arrData[5];

                        // Awaiting keeps the next Receive from overwriting the shared fields
                        // before this request has read them.
                        await Task.Run(() => ProcessAutoHoldRequest(strUserId, strGroupId, strProductCode, strTraceId, strTenantId, strSource));
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(intThreadSleepInterval);
                    }
                }
                catch (Exception ex)
                {
                    // Logging here instead of leaving the loop lets one bad message or queue error
                    // pass without stopping later messages.
                    ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "SendData", Convert.ToString(ex));
                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "SendData", Convert.ToString(ex));
        }
    }
    /// <summary>
    /// Posts one hold request to the node service at strServiceURL + "dpAutoHold". The log line
    /// below names the request and its status, with the reason for a failure. sSource is only
    /// written to the log, never sent.
    /// </summary>
    private static void ProcessAutoHoldRequest(string sUserId, string sGroupId, string sProductCode, string sTraceId,string sTenantId,string sSource="")
    {
        try
        {
            // An empty URL only logs a notice. A null one makes ToString throw into the catch
            // below. Either way nothing is posted.
            if (strServiceURL.ToString() != "")
            {
                NodeResponse objResult = new NodeResponse();
                JObject obj = new JObject();
                obj.Add("UserId", sUserId);
                obj.Add("GroupId", sGroupId);
                obj.Add("ProductCode", sProductCode);
                obj.Add("RequestTraceId", sTraceId);
                obj.Add("TenantId", sTenantId);
                objResult = RestClientHelper.Post<NodeResponse>(strServiceURL + "dpAutoHold", obj, false, null);
                // A null result counts as a failure, as does any result whose isSuccess is false.
                if (objResult == null || !objResult.isSuccess)
                {
                    string strSourceMsg = "";
                    if (sSource != "")
                    {
                        strSourceMsg = " Source:" + sSource;
                    }

                    string strMsg = "";
                    // A null message is not equal to "", so it still adds the " Reason:" prefix
                    // with nothing after it.
                    if (objResult != null && objResult.message != "")
                    {
                        strMsg = " Reason:" + objResult.message;
                    }
                    strMessage = "Request & response Details for ReqTraceNo:" + sTraceId + " UserId:" + sUserId + " GroupId:" + sGroupId + " ProductCode: " + sProductCode + strSourceMsg + " Status : Failure" + strMsg;
                }
                else
                {
                    strMessage = "Request & response Details for ReqTraceNo:" + sTraceId + " UserId:" + sUserId + " GroupId:" + sGroupId + " ProductCode: " + sProductCode + (sSource != "" ? " Source:" + sSource : "") + " Status : Success";
                }
            }
            else
            {
                strMessage = "Service URL not provided in tbl_Applicationconfig";
            }
            // One log line per request, success or failure, taken from the shared strMessage just
            // built.
            ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "ProcessAutoHoldRequest - Request&Response", strMessage);

        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("DPAutoHoldProcessor.cs", "ProcessAutoHoldRequest", Convert.ToString(ex));
        }
    }
    /// <summary>
    /// Polling loop for the daily schedule. Each pass decides whether to run, then sleeps for the
    /// polling interval in seconds. The holiday check runs only on the first pass of each calendar
    /// day, because dtLastPassDate holds the date of the last pass.
    /// </summary>
    private static async void ProcessData()
    {
        try
        {
            while (bViaSchedular)
            {
                try
                {
                    // Convert.ToDateTime on a time-only value such as "18:30" fills in today's
                    // date, so the schedule repeats daily. Formatting to whole seconds and parsing
                    // back below drops the fractional seconds of both times.
                    string sDBScheduledTimeString = Convert.ToDateTime(PGConfigManager.DP_AUTO_HOLD_SCHEDULEDTIME).ToString("yyyy-MM-dd HH:mm:ss");
                    string dateWithTimeString = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

                    if (dtLastPassDate != DateTime.Now.Date)
                    {
                        // On a holiday, FAILED is written and logged, and the run branch below
                        // only sleeps for the rest of the day.
                        bIsHoliday = GenericMethods.GetHolidaysStatus(DateTime.Now, null);
                        if (bIsHoliday)
                        {
                            DPAutoHoldSchedularStatus(strFailed);
                            ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "TimeSchedular", "Today is Holiday:" + DateTime.Now.Date + "");
                        }
                    }


                    // Today's run status decides the catch-up path: any value other than SUCCESS,
                    // including null when no row comes back, allows a run once the scheduled time
                    // has passed.
                    string strStatus = (string)DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING).ExecuteScalar("stp_GetDPAutoHoldSchedularStatus");
                    int compare = DateTime.Compare(DateTime.Now, Convert.ToDateTime(PGConfigManager.DP_AUTO_HOLD_SCHEDULEDTIME));
                    bool executeFlag = false;

                    if (strStatus != strSuccess)
                    {
                        if (compare > 0)
                        {
                            executeFlag = true;
                        }
                    }

                    DateTime dateWithTime = Convert.ToDateTime(dateWithTimeString);
                    DateTime givenTime = Convert.ToDateTime(sDBScheduledTimeString);
                    // Only the Hours and Minutes parts are tested, not the total, so the exact
                    // match holds from 59 seconds before to 59 seconds after the scheduled time.
                    // At 18:30:40 against 18:30 the difference is 0 h 0 min 40 s, and at 18:29:30
                    // it is minus 30 s, whose parts are also zero.
                    TimeSpan dateDifference = dateWithTime.Subtract(givenTime);
                    dtLastPassDate = DateTime.Now.Date;

                    if ((dateDifference.Minutes == 0 && dateDifference.Hours == 0) || executeFlag)
                    {
                        if (!bIsHoliday)
                        {
                            // INPROCESS is written before the users are fetched, so a pass that
                            // stops midway leaves a non-SUCCESS status and the catch-up path runs
                            // again.
                            DPAutoHoldSchedularStatus(strInProcess);
                            ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "DP_AUTO_HOLD_SCHEDULED_TIME", "ScheduledTime:" + sDBScheduledTimeString + "");
                            Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING);
                            DataSet dsUserDtls = db.ExecuteDataSet("stp_WAGetAutoHoldUsersList");
                            // With no table or no rows, SUCCESS is not written and no sleep is
                            // taken, so the next pass begins at once and, past the scheduled time,
                            // fetches again.
                            if (dsUserDtls.Tables.Count > 0)
                            {
                                if (dsUserDtls.Tables[0].Rows.Count > 0)
                                {
                                    ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "Users count for schedular", "Users count for schedular " + dsUserDtls.Tables[0].Rows.Count.ToString());
                                    for (int i = 0; i < dsUserDtls.Tables[0].Rows.Count; i++)
                                    {
                                        strUserId = dsUserDtls.Tables[0].Rows[i]["UserId"].ToString();
                                        strGroupId = dsUserDtls.Tables[0].Rows[i]["GroupId"].ToString();
                                        // The trace id is the trimmed user id, a hyphen and the
                                        // current time as ddMMyyHHmmss, so two users posted in the
                                        // same second still get distinct ids.
                                        strTraceId = strUserId.Trim() + "-" + System.DateTime.Now.ToString("ddMMyyHHmmss");
                                        await Task.Run(() => ProcessAutoHoldRequest(strUserId.Trim(), strGroupId.Trim(), strProductCode, strTraceId, strTenantId));
                                    }
                                    DPAutoHoldSchedularStatus(strSuccess);
                                    // For example, an interval of 60 waits 180 s before the next
                                    // pass.
                                    System.Threading.Thread.Sleep(intViaSchedularSleepInterval * 3000);
                                }
                            }
                        }
                        else
                        {
                            // Holiday inside the trigger window: wait one interval and check
                            // again.
                            System.Threading.Thread.Sleep(intViaSchedularSleepInterval * 1000);
                        }
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(intViaSchedularSleepInterval * 1000);
                    }
                }
                catch (Exception ex)
                {
                    // An error in one pass is logged, and the loop retries at once without the
                    // interval sleep.
                    ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "ProcessData", Convert.ToString(ex));
                    strMessage = "Exception: " + ex.ToString();
                }
            }

        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "ProcessData", Convert.ToString(ex));
        }
    }
    /// <summary>
    /// Writes one status through the stored procedure, whose parameters Enterprise Library
    /// discovers from the database. Failures are only logged, so the caller goes on as if the write
    /// succeeded.
    /// </summary>
    private static void DPAutoHoldSchedularStatus(string sStatus)
    {
        try
        {
            Database db = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING);
            db.ExecuteNonQuery("stp_InsUpdDPAutoHoldSchedularStatus", sStatus);
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "DPAutoHoldSchedularStatus", ex.ToString());
        }
    }
    /// <summary>
    /// Blocks the starting thread, checking every 60 s, until the service reports up. It then
    /// clears its own flag, so this loop ends once the chosen processing loop hands control back at
    /// its first await. The mode is read from configuration again at that point.
    /// </summary>
    private static void isPGDPGatewayServicesAlive()
    {
        try
        {
            while (bPGDPServiceStatus)
            {
                try
                {
                    if (GenericMethods.IsPGDPServiceUpAndRunning())
                    {
                        bPGDPServiceStatus = false;
                        strMessage = "DP Auto Hold Schedular Started at: " + DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
                        ErrorLog.WriteLog("isPGDPGatewayServicesAlive.cs", "DPAutoHoldProcessor", strMessage);
                        if (PGConfigManager.DP_AUTO_HOLD_MODE == "LOGIN")
                        {
                            SendData();
                        }
                        else if (PGConfigManager.DP_AUTO_HOLD_MODE == "SCHEDULAR")
                        {
                            ProcessData();
                        }
                    }
                    else
                    {
                        ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "isPGDPGatewayServicesAlive", "PGDP/Gateway Services is not up");
                        System.Threading.Thread.Sleep(60000);
                    }
                }
                catch(Exception ex)
                {
                    // An exception in the check skips the 60 s sleep, so the next check follows at
                    // once.
                    ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "isPGDPGatewayServicesAlive", ex.ToString());
                }
            }

        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("clsDPAutoHoldProcessor.cs", "isPGDPGatewayServiceAlive", ex.ToString());
        }
    }

    #endregion "Methods"
}
