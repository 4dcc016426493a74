/*
 * Tests the CDSL pledge status job: for each in-progress CDSL pledge request in WebAdmin it asks
 * CDSL for the status, then writes the status, remarks, response and per-ISIN lines back, or marks
 * the request failed when CDSL has no record, and it leaves NSDL requests untouched. Each test
 * inserts request rows, runs the private timer handler once by reflection, and then reads the
 * request row, the ISIN table and the recorded CDSL requests. Because the request record file
 * grows over the whole run, tests either count only lines added after a baseline or search for a
 * reference unique to the test.
 */
using System;
using System.Data;
using System.Linq;
using System.Reflection;
using NetNetServiceExe.Business;
using Xunit;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// CDSL pledge status enquiry: clsDPPledgeProcessor's timer pass against WebAdmin and the
    /// CDSL pledge route of the HTTP stand-in (whose book, stubs/StandIns/data/cdsl-pledges.json,
    /// knows PLGCDSL0001 of DP 12081600).
    /// </summary>
    public class PledgeTests
    {
        private const string C_CDSL_DPID = "12081600";
        private const string C_NSDL_DPID = "IN300214";

        public PledgeTests()
        {
            // xUnit builds a new instance for each test, so this clears both pledge tables before
            // every test; otherwise requests left by earlier tests would be picked up and updated
            // by the same timer pass.
            TestSupport.Query("WebAdmin", "DELETE FROM tbl_WAPledgeIsinDetails");
            TestSupport.Query("WebAdmin", "DELETE FROM tbl_WAPledgeRequest");
        }

        [Fact]
        public void InProgressCdslPledgeIsEnquiredAndGetsCdslsStatusAndIsinLines()
        {
            AddPledge("PLGCDSL0001", C_CDSL_DPID, "CDSL");
            int iRecords = RecordLines().Length;

            RunTimerPass();

            DataRow dr = Pledge("PLGCDSL0001");
            Assert.Equal("Success", dr["sStatus"]);
            Assert.NotEqual("", dr["sResId"]);
            Assert.Equal("Pledge accepted by client", dr["sRemarks"]);
            Assert.Contains("1208160000004711", Convert.ToString(dr["sResponse"]));
            Assert.Contains("<Isin ", Convert.ToString(dr["sResponseXML"]));
            DataTable dtIsin = TestSupport.Query("WebAdmin",
                "SELECT sIsin AS \"sIsin\", nQuantity AS \"nQuantity\", sStatus AS \"sStatus\", sErrorCode AS \"sErrorCode\" " +
                "FROM tbl_WAPledgeIsinDetails WHERE sUniqueRefNo = @ref ORDER BY sIsin", "@ref", "PLGCDSL0001");
            // The rows are ordered by sIsin, so index 0 and index 1 are fixed, and this response
            // has one accepted ISIN with status "0" and one carrying error code PLG105.
            Assert.Equal(2, dtIsin.Rows.Count);
            Assert.Equal("INE002A01018", dtIsin.Rows[0]["sIsin"]);
            Assert.Equal(10m, Convert.ToDecimal(dtIsin.Rows[0]["nQuantity"]));
            Assert.Equal("0", dtIsin.Rows[0]["sStatus"]);
            Assert.Equal("INE009A01021", dtIsin.Rows[1]["sIsin"]);
            Assert.Equal(25.5m, Convert.ToDecimal(dtIsin.Rows[1]["nQuantity"]));
            Assert.Equal("PLG105", dtIsin.Rows[1]["sErrorCode"]);
            string strNew = string.Join("\n", RecordLines().Skip(iRecords));
            // This is the request line the job sent for the pledge, in the recorded key=value
            // form, with the DP id and the reference as reqid.
            Assert.Contains("dpid=" + C_CDSL_DPID + " reqid=PLGCDSL0001 version=1.0 reqtype=MP", strNew);
        }

        [Fact]
        public void PledgeCdslDoesNotKnowIsMarkedFailureWithNoRecordFound()
        {
            // A reference built from ticks is new on every run and is not in the CDSL book, so the
            // enquiry gets no record and the whole record file can be searched for it.
            string strRef = "PLGT" + DateTime.Now.Ticks;
            AddPledge(strRef, C_CDSL_DPID, "CDSL");

            RunTimerPass();

            DataRow dr = Pledge(strRef);
            Assert.Equal("Failure", dr["sStatus"]);
            Assert.Equal("No Record Found", dr["sResponse"]);
            // When the request fails, no ISIN detail rows are written for the reference.
            Assert.Equal(0L, Convert.ToInt64(TestSupport.Query("WebAdmin",
                "SELECT count(*) FROM tbl_WAPledgeIsinDetails WHERE sUniqueRefNo = @ref", "@ref", strRef).Rows[0][0]));
            Assert.Contains("reqid=" + strRef + " version=1.0 reqtype=MP", TestSupport.Records("cdsl-requests.txt"));
        }

        [Fact]
        public void NsdlPledgeIsLeftInProgress()
        {
            string strNsdlRef = "PLGN" + DateTime.Now.Ticks;
            string strCdslRef = "PLGC" + DateTime.Now.Ticks;
            AddPledge(strNsdlRef, C_NSDL_DPID, "NSDL");
            AddPledge(strCdslRef, C_CDSL_DPID, "CDSL");

            RunTimerPass();

            // The CDSL request in the same pass turning to Failure shows that the pass did run, so
            // the NSDL request staying In Progress is the job skipping it and not an idle pass.
            Assert.Equal("Failure", Pledge(strCdslRef)["sStatus"]);
            DataRow dr = Pledge(strNsdlRef);
            Assert.Equal("In Progress", dr["sStatus"]);
            Assert.Equal("", dr["sResponse"]);
            Assert.DoesNotContain(strNsdlRef, TestSupport.Records("cdsl-requests.txt"));
        }

        /// <summary>
        /// One pass of the job. PledgeSchedularProcess starts a System.Timers.Timer whose first
        /// Elapsed comes only after PLEDGE_CDSL_PSN_CHECKTIME whole minutes (an int), so the test
        /// calls the handler it attaches, as the timer does (ProcessData reads neither argument).
        /// </summary>
        private static void RunTimerPass()
        {
            // GetMethod returns null when the name or flags do not match, which makes Invoke
            // throw; the two nulls stand for the timer's sender and event arguments.
            MethodInfo miElapsed = typeof(clsDPPledgeProcessor).GetMethod("ProcessData", BindingFlags.NonPublic | BindingFlags.Static);
            miElapsed.Invoke(null, new object[] { null, null });
        }

        /// <summary>A pledge request in progress, made ten minutes ago (past the check time).</summary>
        private static void AddPledge(string strUniqueRefNo, string strDPId, string strDepository)
        {
            TestSupport.Query("WebAdmin",
                "INSERT INTO tbl_WAPledgeRequest (sReqId, sUniqueRefNo, sDPId, sDepository, sUserId, dtRequestTime) " +
                "VALUES (@req, @ref, @dp, @dep, @user, now() - interval '10 minutes')",
                "@req", "WA" + strUniqueRefNo, "@ref", strUniqueRefNo, "@dp", strDPId, "@dep", strDepository, "@user", "UCC1001");
        }

        private static DataRow Pledge(string strUniqueRefNo)
        {
            // The quoted aliases fix the DataTable column names to the casing the tests index by;
            // Rows[0] throws when the reference has no row.
            return TestSupport.Query("WebAdmin",
                "SELECT sStatus AS \"sStatus\", sResId AS \"sResId\", sRemarks AS \"sRemarks\", sResponse AS \"sResponse\", " +
                "sResponseXML AS \"sResponseXML\" FROM tbl_WAPledgeRequest WHERE sUniqueRefNo = @ref", "@ref", strUniqueRefNo).Rows[0];
        }

        private static string[] RecordLines()
        {
            // RemoveEmptyEntries drops the empty piece after a trailing newline, so the line count
            // matches the recorded requests.
            return TestSupport.Records("cdsl-requests.txt").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
