using System;
using System.Configuration;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using FT.GenericBL;
using Xunit;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// DP auto-hold: NetNetService's Start refuses it (the licence stand-in always refuses), and
    /// behind that check clsDPAutoHoldProcessor.DPAutoHoldProcess(), called directly, against the
    /// PGDP node route of the HTTP stand-in (run/pgdp-requests.txt; its users are
    /// stubs/StandIns/data/pgdp-users.txt) and WebAdmin. The processor's loops are static and never
    /// end, so this process calls it once per mode: LOGIN (shared by the queue tests) and SCHEDULAR.
    /// The class shares the started NetNetService window, so that Start has run before any call here.
    /// </summary>
    [Collection("NetNetService")]
    public class DPAutoHoldTests
    {
        private const string C_LICENCE_LINE = "DPAutoHoldProcessor - LicenseChecking | License has expired/not taken.";
        private const string C_RECORDS = "pgdp-requests.txt";

        private static readonly object objLock = new object();
        private static Thread thLogin;
        private static DateTime? dtFirstCall;
        private static int iTraceNo;

        public DPAutoHoldTests(NetNetServiceFixture objpFixture)
        {
        }

        [Fact]
        public void LoginMessageFromTheQueueReachesTheNodeService()
        {
            string strTrace = NewTrace();

            StartLoginMode();
            TestSupport.SendText(PGConfigManager.DP_AUTO_HOLD_QUEUEPATH, "DPUSER1|DPGROUP1|" + strTrace + "|999|TENANT1|LOGIN");

            Assert.True(TestSupport.WaitUntil(() => RequestLine(strTrace) != null), "no request at the node stand-in");
            Assert.Contains("dpAutoHold UserId=DPUSER1 GroupId=DPGROUP1 ProductCode=999 RequestTraceId=" + strTrace + " TenantId=TENANT1 -> isSuccess=true",
                RequestLine(strTrace));
        }

        [Fact]
        public void StartWritesTheLicenceLineAndSendsNothingToTheNodeService()
        {
            DateTime dtProcessStart = Truncate(Process.GetCurrentProcess().StartTime);

            Assert.Contains(ErrorLogLines(), l => l.Contains(C_LICENCE_LINE) && LineTime(l, "dd/MM/yyyy HH:mm:ss.fff") >= dtProcessStart);
            // Nothing reached the node service (its health route included) between this process's
            // start and this class's first own call of the processor.
            DateTime dtUntil;
            lock (objLock)
            {
                dtUntil = Truncate(dtFirstCall ?? DateTime.Now.AddSeconds(1));
            }
            string[] saFromStart = TestSupport.Records(C_RECORDS).Split('\n')
                .Where(l => l.Trim() != "")
                .Where(l => LineTime(l, "yyyy-MM-dd HH:mm:ss") >= dtProcessStart && LineTime(l, "yyyy-MM-dd HH:mm:ss") < dtUntil)
                .ToArray();
            Assert.Empty(saFromStart);
        }

        [Fact]
        public void MessageWithFiveFieldsIsLoggedAndDropped()
        {
            string strShortTrace = NewTrace();
            string strTrace = NewTrace();
            long lLogStart = ErrorLogLength();

            StartLoginMode();
            TestSupport.SendText(PGConfigManager.DP_AUTO_HOLD_QUEUEPATH, "DPUSER2|DPGROUP1|" + strShortTrace + "|999|TENANT1");
            TestSupport.SendText(PGConfigManager.DP_AUTO_HOLD_QUEUEPATH, "DPUSER2|DPGROUP1|" + strTrace + "|999|TENANT1|LOGIN");

            // The message after it is still handled; the short one never reaches the node service.
            Assert.True(TestSupport.WaitUntil(() => RequestLine(strTrace) != null), "the message after the short one was not handled");
            Assert.Null(RequestLine(strShortTrace));
            Assert.Contains("clsDPAutoHoldProcessor.cs | SendData | System.IndexOutOfRangeException", ErrorLogSince(lLogStart));
        }

        [Fact]
        public void RequestTheNodeServiceRefusesIsLoggedWithItsReason()
        {
            string strTrace = NewTrace();
            long lLogStart = ErrorLogLength();

            StartLoginMode();
            TestSupport.SendText(PGConfigManager.DP_AUTO_HOLD_QUEUEPATH, "DPNOSUCHUSER|DPGROUP1|" + strTrace + "|999|TENANT1|LOGIN");

            string strExpected = "Request & response Details for ReqTraceNo:" + strTrace + " UserId:DPNOSUCHUSER GroupId:DPGROUP1 ProductCode: 999 Source:LOGIN" +
                " Status : Failure Reason:UserId DPNOSUCHUSER is not a user of the PGDP node service";
            Assert.True(TestSupport.WaitUntil(() => ErrorLogSince(lLogStart).Contains(strExpected)), "no failure line in the ErrorLog");
            Assert.Contains("-> isSuccess=false", RequestLine(strTrace));
        }

        [Fact]
        public void SchedularOnAHolidayMarksTheDayFailedAndPostsNothing()
        {
            DateTime dtStart = Truncate(DateTime.Now);
            TestSupport.Query("WebAdmin", "DELETE FROM tbl_DPAutoHoldSchedularStatus WHERE dtRunDate = CURRENT_DATE");
            TestSupport.Query("WebAdmin", "INSERT INTO tbl_Holiday (dtHoliday, sDescription) VALUES (@day, @desc) ON CONFLICT DO NOTHING",
                "@day", DateTime.Today, "@desc", "DPAutoHoldTests holiday");
            TestSupport.Query("WebAdmin", "INSERT INTO tbl_DPAutoHoldUsers (sUserId, sGroupId) VALUES (@user, @group) ON CONFLICT DO NOTHING",
                "@user", "DPUSER3", "@group", "DPGROUP1");
            string[] saUsers = TestSupport.Query("WebAdmin", "SELECT sUserId AS \"sUserId\" FROM tbl_DPAutoHoldUsers").Rows
                .Cast<DataRow>().Select(dr => Convert.ToString(dr["sUserId"]).Trim()).ToArray();
            try
            {
                // The scheduled minute is now, so only the holiday keeps the run from happening.
                TestSupport.SetSetting("DP_AUTO_HOLD_MODE", "SCHEDULAR");
                TestSupport.SetSetting("DP_AUTOHOLD_DBPOOLINGINTERVAL", "1");
                TestSupport.SetSetting("DP_AUTO_HOLD_SCHEDULEDTIME", DateTime.Now.ToString("HH:mm:00"));
                lock (objLock)
                {
                    NoteFirstCall();
                    new Thread(clsDPAutoHoldProcessor.DPAutoHoldProcess) { IsBackground = true, Name = "DPAutoHold SCHEDULAR" }.Start();
                }

                Assert.True(TestSupport.WaitUntil(() => TodaysStatus() == "FAILED"), "today's status is '" + TodaysStatus() + "', not FAILED");
                // Let the loop make a few more passes at its one-second interval.
                Thread.Sleep(3000);
                Assert.Equal("FAILED", TodaysStatus());
                Assert.Contains(ErrorLogLines(), l => l.Contains("TimeSchedular | Today is Holiday:") && LineTime(l, "dd/MM/yyyy HH:mm:ss.fff") >= dtStart);
                string[] saPosted = TestSupport.Records(C_RECORDS).Split('\n')
                    .Where(l => l.Contains(" dpAutoHold ") && LineTime(l, "yyyy-MM-dd HH:mm:ss") >= dtStart)
                    .Where(l => saUsers.Any(u => l.Contains("RequestTraceId=" + u + "-")))
                    .ToArray();
                Assert.Empty(saPosted);
            }
            finally
            {
                TestSupport.SetSetting("DP_AUTO_HOLD_MODE", "LOGIN");
                TestSupport.SetSetting("DP_AUTOHOLD_DBPOOLINGINTERVAL", "5");
                TestSupport.SetSetting("DP_AUTO_HOLD_SCHEDULEDTIME", "09:00:00");
                TestSupport.Query("WebAdmin", "DELETE FROM tbl_Holiday WHERE dtHoliday = @day", "@day", DateTime.Today);
                TestSupport.Query("WebAdmin", "DELETE FROM tbl_DPAutoHoldUsers WHERE sUserId = @user", "@user", "DPUSER3");
            }
        }

        #region Helpers
        /// <summary>Starts the LOGIN loop once for this process, on a thread of its own (it blocks).</summary>
        private static void StartLoginMode()
        {
            lock (objLock)
            {
                if (thLogin == null)
                {
                    TestSupport.SetSetting("DP_AUTO_HOLD_MODE", "LOGIN");
                    NoteFirstCall();
                    thLogin = new Thread(clsDPAutoHoldProcessor.DPAutoHoldProcess) { IsBackground = true, Name = "DPAutoHold LOGIN" };
                    thLogin.Start();
                }
            }
        }

        /// <summary>Notes the time of this process's first own DPAutoHoldProcess call (callers hold objLock).</summary>
        private static void NoteFirstCall()
        {
            if (dtFirstCall == null)
            {
                dtFirstCall = DateTime.Now;
            }
        }

        private static string NewTrace()
        {
            return "DPT" + DateTime.Now.ToString("HHmmssfff") + Interlocked.Increment(ref iTraceNo);
        }

        /// <summary>The node stand-in's record of the dpAutoHold request with this trace id, or null.</summary>
        private static string RequestLine(string strTrace)
        {
            return TestSupport.Records(C_RECORDS).Split('\n').FirstOrDefault(l => l.Contains(" dpAutoHold ") && l.Contains("RequestTraceId=" + strTrace + " "));
        }

        private static string TodaysStatus()
        {
            return Convert.ToString(TestSupport.Query("WebAdmin", "SELECT stp_GetDPAutoHoldSchedularStatus() AS \"sStatus\"").Rows[0]["sStatus"]);
        }

        /// <summary>Today's FT ErrorLog file of this process.</summary>
        private static string ErrorLogPath()
        {
            string strFolder = ConfigurationManager.AppSettings["ERRORLOG_PATH"];
            strFolder = string.IsNullOrWhiteSpace(strFolder) ? "Logs" : strFolder.Trim();
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, strFolder, "ErrorLog_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
        }

        private static long ErrorLogLength()
        {
            FileInfo fi = new FileInfo(ErrorLogPath());
            return fi.Exists ? fi.Length : 0;
        }

        /// <summary>What the ErrorLog got after the given length.</summary>
        private static string ErrorLogSince(long lOffset)
        {
            if (!File.Exists(ErrorLogPath()))
            {
                return "";
            }
            using (FileStream fs = new FileStream(ErrorLogPath(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                fs.Seek(Math.Min(lOffset, fs.Length), SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(fs))
                {
                    return sr.ReadToEnd();
                }
            }
        }

        private static string[] ErrorLogLines()
        {
            return ErrorLogSince(0).Split('\n');
        }

        /// <summary>The time a log or record line starts with (DateTime.MinValue when it has none).</summary>
        private static DateTime LineTime(string strLine, string strFormat)
        {
            DateTime dt;
            if (strLine.Length >= strFormat.Length &&
                DateTime.TryParseExact(strLine.Substring(0, strFormat.Length), strFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
            {
                return dt;
            }
            return DateTime.MinValue;
        }

        private static DateTime Truncate(DateTime dt)
        {
            return new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second);
        }
        #endregion
    }
}
