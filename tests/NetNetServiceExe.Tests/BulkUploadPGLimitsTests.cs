using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using static NetNetServiceExe.Tests.TestSupport;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// One BulkUploadPGLimits window, shared by the tests of BulkUploadPGLimitsTests: its Load starts
    /// a foreground poll thread that runs for the life of the window, so one window per process.
    /// </summary>
    public class BulkUploadPGLimitsWindow : IDisposable
    {
        /// <summary>The loaded window (it polls WebAdmin for batches).</summary>
        public BulkUploadPGLimits Form { get; private set; }

        public BulkUploadPGLimitsWindow()
        {
            // Set before Load: the poll loop sleeps this long after every pass.
            TestSupport.SetSetting("PG_BULKPGLIMITUPLOAD_SLEEP_INTERVAL", "1000");
            Form = new BulkUploadPGLimits();
            Form.Show();
            TestSupport.WaitUntil(() => TestSupport.ListText(Form).Contains("Bulk Upload PG Limit form loaded..."));
        }

        public void Dispose()
        {
            // Close asks through a message box; clearing the loop's flag ends the poll thread after its pass.
            typeof(BulkUploadPGLimits).GetField("bContinue", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, false);
            Form.Hide();
        }
    }

    /// <summary>
    /// BulkUploadPGLimits: WebAdmin batches through the window's poll loop into PaymentGateway,
    /// the limit packets through the started NetNetService to the ODIN manager stand-in, the direct
    /// allocations of product 7, and each row's result back in PaymentGateway and WebAdmin.
    /// </summary>
    [Collection("NetNetService")]
    public class BulkUploadPGLimitsTests : IClassFixture<BulkUploadPGLimitsWindow>
    {
        /// <summary>Product 1 at 10.0.0.5 is mapped to periodicities 3 and 5 (PaymentGateway tbl_PGProductPeriodicity).</summary>
        private static readonly int[] PRODUCT1_PERIODICITIES = { 3, 5 };

        private readonly BulkUploadPGLimitsWindow objWindow;

        public BulkUploadPGLimitsTests(NetNetServiceFixture objpService, BulkUploadPGLimitsWindow objpWindow)
        {
            objWindow = objpWindow;
        }

        [Fact]
        public void BatchReachesTheOdinManagerAndTheResultsAreStored()
        {
            WaitForManagerConnected();
            string strBatch = NewId("BT");
            string strUser1 = NewId("U1");
            string strUser7 = NewId("U7");
            string strRef1 = NewId("R1");
            string strRef7 = NewId("R7");
            AddBatch(strBatch,
                new object[] { strUser1, "BPGRP1", 1500.50m, 1, SHIPPED_MANAGER_IP, strRef1 },
                new object[] { strUser7, "BPGRP7", 2000m, 7, SHIPPED_MANAGER_IP, strRef7 });

            Assert.True(WaitForBatchDone(strBatch), "batch not processed");
            DataTable dtRows = WebAdminRows(strBatch);
            Assert.Equal(new object[] { strRef1, 2, 0, "" }, RowResult(dtRows, strRef1));
            Assert.Equal(new object[] { strRef7, 0, 0, "" }, RowResult(dtRows, strRef7));

            // The status XML reached PaymentGateway's copy of the rows too.
            DataTable dtCopy = TestSupport.Query("PaymentGateway",
                "SELECT \"sPGTxnRefNo\", \"nRecStatus\", \"nIsErrorRec\", \"sErrorMsg\", \"sEnteredBy\", \"sModifiedBy\" FROM tbl_PGBulkUploadPGLimits WHERE \"sPGBatchId\" = @b ORDER BY \"nId\"",
                "@b", strBatch);
            Assert.Equal(2, dtCopy.Rows.Count);
            Assert.Equal(new object[] { strRef1, 2, 0, "", "BULKTEST", "BULKTEST" }, dtCopy.Rows[0].ItemArray.Select(Plain).ToArray());
            Assert.Equal(new object[] { strRef7, 0, 0, "", "BULKTEST", "BULKTEST" }, dtCopy.Rows[1].ItemArray.Select(Plain).ToArray());

            // Product 1: one packet per mapped periodicity, forwarded by NetNetService, which flags
            // each periodicity of the reference and records the allocation in the manager's database.
            foreach (int iPeriodicity in PRODUCT1_PERIODICITIES)
            {
                int iPeriodicityCopy = iPeriodicity;
                Assert.True(TestSupport.WaitUntil(() => PeriodicityFlag(strRef1, iPeriodicityCopy) == "Y"), "periodicity " + iPeriodicity + " not flagged");
                Assert.Contains("code=13000 length=66 hex=" + ForwardedHex(strUser1, "BPGRP1", 150050, iPeriodicity), TestSupport.Records("odin-packets.txt"));
            }
            Assert.Equal(PRODUCT1_PERIODICITIES.Select(p => new object[] { 1, strUser1, 150050d, "PG", strUser1, "BPGRP1" }).ToArray(), Allocations("ODIN", strRef1));

            // Product 7: allocated directly in PaymentGateway and in the manager's database (paise), no packet.
            object[] aoAllocation7 = { 7, strUser7, 200000d, "PG", strUser7, "BPGRP7" };
            Assert.Equal(new[] { aoAllocation7 }, Allocations("PaymentGateway", strRef7));
            Assert.Equal(new[] { aoAllocation7 }, Allocations("ODIN", strRef7));
            Assert.DoesNotContain(AsciiHex(strUser7), TestSupport.Records("odin-packets.txt"));

            string strList = TestSupport.ListText(objWindow.Form);
            Assert.Contains("Batch Id - " + strBatch + ": Bulk Upload PG Limit process started", strList);
            Assert.Contains("Batch Id - " + strBatch + ": Bulk PG Limit Data sent to ODIN Manager", strList);
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objWindow.Form).Contains("Batch Id - " + strBatch + ": Bulk Upload PG Limit process completed")));
        }

        [Fact]
        public void ReferenceThatAlreadyExistsIsRejected()
        {
            WaitForManagerConnected();
            string strBatch = NewId("BE");
            string strUser = NewId("UE");
            string strRef = NewId("RE");
            // The reference of an earlier bank request (a fund hold that already went to the manager).
            TestSupport.Query("PaymentGateway", "INSERT INTO tbl_PGBankRequest (sTxnRefNo, sUserId, sAuthStatus, sBankId, sSource, sEnteredBy) VALUES (@r, @u, 'Y', 'AXISHOLD', 'BulkUploadPGLimitsTests', 'BulkUploadPGLimitsTests')",
                "@r", strRef, "@u", "EARLIER");
            AddBatch(strBatch, new object[] { strUser, "BPGRPE", 100m, 1, SHIPPED_MANAGER_IP, strRef });

            Assert.True(WaitForBatchDone(strBatch), "batch not processed");
            Assert.Equal(new object[] { strRef, 1, 0, "Transaction No already exist in the system" }, RowResult(WebAdminRows(strBatch), strRef));
            Assert.Equal(0, TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGFundDetail WHERE sTxnNo = @r", "@r", strRef).Rows.Count);
            // The earlier request is left as it was, and nothing went to the manager.
            Assert.Equal("EARLIER", Convert.ToString(TestSupport.Query("PaymentGateway", "SELECT sUserId FROM tbl_PGBankRequest WHERE sTxnRefNo = @r", "@r", strRef).Rows[0][0]));
            Assert.Equal(0, TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGBankRequestPeriodicity WHERE sTxnRefNo = @r", "@r", strRef).Rows.Count);
            Assert.DoesNotContain(AsciiHex(strUser), TestSupport.Records("odin-packets.txt"));
        }

        [Fact]
        public void ProductWithoutPeriodicitiesIsRejected()
        {
            WaitForManagerConnected();
            string strBatch = NewId("BU");
            string strUser = NewId("UU");
            string strRef = NewId("RU");
            AddBatch(strBatch, new object[] { strUser, "BPGRPU", 250m, 4, SHIPPED_MANAGER_IP, strRef });

            Assert.True(WaitForBatchDone(strBatch), "batch not processed");
            Assert.Equal(new object[] { strRef, 1, 0, "Periodicities not mapped" }, RowResult(WebAdminRows(strBatch), strRef));
            Assert.Equal(0, TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGFundDetail WHERE sTxnNo = @r", "@r", strRef).Rows.Count);
            Assert.Equal(0, TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGBankRequest WHERE sTxnRefNo = @r", "@r", strRef).Rows.Count);
            Assert.DoesNotContain(AsciiHex(strUser), TestSupport.Records("odin-packets.txt"));
        }

        [Fact]
        public void BatchWaitsWhileItsManagerIsNotConnected()
        {
            // A manager of its own, like the shipped one but not logged in.
            string strManager = "bulkpg-offline";
            string strBatch = NewId("BD");
            string strRef = NewId("RD");
            try
            {
                AddManager(strManager, null, "1");
                AddBatch(strBatch, new object[] { NewId("UD"), "BPGRPD", 300m, 1, strManager, strRef });

                string strLine = "Batch Id - " + strBatch + ": NetNetService connection not available";
                Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objWindow.Form).Contains(strLine)), "no connection line");
                ListViewItem lviLine = TestSupport.Control<ListView>(objWindow.Form, "lstMessage").Items.Cast<ListViewItem>().First(i => i.Text.Contains(strLine));
                Assert.Equal(Color.Red, lviLine.ForeColor);

                // Nothing was copied or sent; the batch is still the one waiting, and is taken again.
                Assert.Equal(0, TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGBulkUploadPGLimits WHERE \"sPGBatchId\" = @b", "@b", strBatch).Rows.Count);
                Assert.Equal(-1, Convert.ToInt32(WebAdminRows(strBatch).Rows[0]["nRecStatus"]));
                Assert.Equal(strBatch, Convert.ToString(TestSupport.Query("WebAdmin", "Exec stp_WACheckForBulkPGLimitsEntries").Rows[0]["sPGBatchId"]));
                Assert.True(TestSupport.WaitUntil(() => Occurrences(TestSupport.ListText(objWindow.Form), strLine) >= 2), "batch not retried");
                Assert.Equal(0, TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGFundDetail WHERE sTxnNo = @r", "@r", strRef).Rows.Count);
            }
            finally
            {
                // The waiting batch would hold back every later one.
                TestSupport.Query("WebAdmin", "DELETE FROM tbl_WABulkPGLimits WHERE sPGBatchId = @b", "@b", strBatch);
                TestSupport.Query("WebAdmin", "DELETE FROM tbl_OdinManagerSettings WHERE sManagerIP = @ip", "@ip", strManager);
            }
        }

        [Theory]
        [InlineData("127.0.0.1,1")]
        [InlineData(null)]
        public void BatchWaitsWhileItsManagerDatabaseCannotBeRead(string strDBIP)
        {
            // Logged in as far as WebAdmin knows, but its database is where nothing listens; or
            // (no database given) a manager without a settings row.
            string strManager = "bulkpg-nodb";
            string strBatch = NewId("BN");
            try
            {
                if (strDBIP != null)
                {
                    AddManager(strManager, strDBIP, "0");
                }
                AddBatch(strBatch, new object[] { NewId("UN"), "BPGRPN", 300m, 1, strManager, NewId("RN") });

                Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objWindow.Form).Contains("Batch Id - " + strBatch + ": NetNetService connection not available")), "no connection line");
                Assert.Equal(0, TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGBulkUploadPGLimits WHERE \"sPGBatchId\" = @b", "@b", strBatch).Rows.Count);
            }
            finally
            {
                TestSupport.Query("WebAdmin", "DELETE FROM tbl_WABulkPGLimits WHERE sPGBatchId = @b", "@b", strBatch);
                TestSupport.Query("WebAdmin", "DELETE FROM tbl_OdinManagerSettings WHERE sManagerIP = @ip", "@ip", strManager);
            }
        }

        [Fact]
        public void BatchAfterAManagerUpgradeUsesTheNewVersion()
        {
            WaitForManagerConnected();
            string strFirst = NewId("BW");
            string strBatch = NewId("BV");
            string strRef = NewId("RV");
            // A first batch reads the shipped manager's version, 10.0.0.5.
            AddBatch(strFirst, new object[] { NewId("UW"), "BPGRPW", 100m, 4, SHIPPED_MANAGER_IP, NewId("RW") });
            Assert.True(WaitForBatchDone(strFirst), "first batch not processed");
            try
            {
                // The manager is upgraded to a version that has no periodicities mapped yet.
                TestSupport.Query("ODIN", "UPDATE tbl_UserManagerVersion SET sVersion = '10.0.0.6'");
                AddBatch(strBatch, new object[] { NewId("UV"), "BPGRPV", 100m, 1, SHIPPED_MANAGER_IP, strRef });

                Assert.True(WaitForBatchDone(strBatch), "batch not processed");
                Assert.Equal(new object[] { strRef, 1, 0, "Periodicities not mapped" }, RowResult(WebAdminRows(strBatch), strRef));
            }
            finally
            {
                TestSupport.Query("ODIN", "UPDATE tbl_UserManagerVersion SET sVersion = '10.0.0.5'");
            }
        }

        [Fact]
        public void ClosingASecondWindowWithItsCloseBoxEndsItsPollThread()
        {
            BulkUploadPGLimits frm = new BulkUploadPGLimits();
            frm.Show();
            Thread thUpload = (Thread)typeof(BulkUploadPGLimits).GetField("thUpload", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(frm);
            // What the close box does (the Close button asks first and aborts the thread itself).
            frm.Close();
            Assert.True(TestSupport.WaitUntil(() => !thUpload.IsAlive), "poll thread still running");
        }

        #region Helpers
        /// <summary>
        /// A manager like the shipped one (same database unless strDBIP is given) under another key,
        /// not active, so NetNetService leaves it alone; sStatus as given ("0" logged in).
        /// </summary>
        private static void AddManager(string strManager, string strDBIP, string strStatus)
        {
            TestSupport.Query("WebAdmin",
                "INSERT INTO tbl_OdinManagerSettings (sManagerIP, sMappedManagerIP, sPort, sReadQueuePath, sErrorLogPath, sReconnectAttempt, sReconnectDelay, " +
                "sKeepAliveDelay, sKeepAlive, sDealerId, sGroupId, sPassword, sNewpassword, sLoginCode, sVersion, sUserType, sEncryptionKey1, sEncryptionKey3, sActive, " +
                "sDBIP, sDBName, sDBLoginId, sDBPassword, sConnectionStatus, sErrorMessage, sStatus) " +
                "SELECT @key, sMappedManagerIP, sPort, sReadQueuePath, sErrorLogPath, sReconnectAttempt, sReconnectDelay, sKeepAliveDelay, sKeepAlive, sDealerId, " +
                "sGroupId, sPassword, sNewpassword, sLoginCode, sVersion, sUserType, sEncryptionKey1, sEncryptionKey3, 'N', coalesce(@dbip, sDBIP), sDBName, sDBLoginId, sDBPassword, " +
                "@status, 'LOGGED OUT', @status FROM tbl_OdinManagerSettings WHERE sManagerIP = @shipped",
                "@key", strManager, "@dbip", strDBIP, "@status", strStatus, "@shipped", SHIPPED_MANAGER_IP);
        }

        /// <summary>An id of at most 20 characters (references go in a 20-byte field), new for every call.</summary>
        private static string NewId(string strPrefix)
        {
            Thread.Sleep(2);
            return "BP" + strPrefix + DateTime.Now.ToString("ddHHmmssfff");
        }

        /// <summary>
        /// A batch as the WebAdmin site stores an uploaded file, all rows in one statement (the window
        /// must not see half a batch): each row user, group, amount, product, manager IP, reference.
        /// </summary>
        private static void AddBatch(string strBatch, params object[][] aaoRows)
        {
            StringBuilder sbSql = new StringBuilder("INSERT INTO tbl_WABulkPGLimits (sPGBatchId, sUserId, sGroupId, nAmount, nProductId, sManagerIP, sPGTxnRefNo, sTranNo, sEnteredBy) VALUES ");
            List<object> lstValues = new List<object> { "@b", strBatch };
            for (int i = 0; i < aaoRows.Length; i++)
            {
                sbSql.Append(i == 0 ? "" : ", ").Append("(@b, @u" + i + ", @g" + i + ", @a" + i + ", @p" + i + ", @m" + i + ", @r" + i + ", @t" + i + ", 'BULKTEST')");
                lstValues.AddRange(new object[] { "@u" + i, aaoRows[i][0], "@g" + i, aaoRows[i][1], "@a" + i, aaoRows[i][2], "@p" + i, aaoRows[i][3],
                    "@m" + i, aaoRows[i][4], "@r" + i, aaoRows[i][5], "@t" + i, Convert.ToString(i + 1) });
            }
            TestSupport.Query("WebAdmin", sbSql.ToString(), lstValues.ToArray());
        }

        /// <summary>Waits until no row of the batch waits any more (every result written back to WebAdmin).</summary>
        private static bool WaitForBatchDone(string strBatch)
        {
            return TestSupport.WaitUntil(() => WebAdminRows(strBatch).Rows.Cast<DataRow>().All(dr => Convert.ToInt32(dr["nRecStatus"]) != -1), 30000);
        }

        private static DataTable WebAdminRows(string strBatch)
        {
            return TestSupport.Query("WebAdmin", "SELECT sPGTxnRefNo, nRecStatus, nIsErrorRec, sErrorMsg FROM tbl_WABulkPGLimits WHERE sPGBatchId = @b ORDER BY nId", "@b", strBatch);
        }

        /// <summary>Reference, status, error flag and message of the batch row with that reference.</summary>
        private static object[] RowResult(DataTable dtRows, string strRef)
        {
            return dtRows.Rows.Cast<DataRow>().Single(dr => Convert.ToString(dr[0]) == strRef).ItemArray.Select(Plain).ToArray();
        }

        #endregion
    }
}
