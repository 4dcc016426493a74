using System;
using System.Data;
using System.Linq;
using System.Messaging;
using System.Threading;
using FT.GenericBL;
using Xunit;
using static NetNetServiceExe.Tests.TestSupport;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// AXIS fund-hold batch upload: a batch stored in WebAdmin as the site stores it and its
    /// message written to the fund-upload queue as the site writes it, read by the
    /// clsFundUploadHoldProcessor that NetNetService's Start started; the holds go through the
    /// connected AXIS window to the AXIS switch stand-in (run/axis-accounts.txt), the limits through
    /// NetNetService to the ODIN manager stand-in (run/odin-packets.txt), and the results come back
    /// into PaymentGateway, the manager's database and WebAdmin. The class is in the AXIS window's
    /// collection and shares the started NetNetService window (NetNetServiceFixture keeps one per
    /// process).
    /// </summary>
    [Collection("AxisService")]
    public class FundUploadHoldTests : IClassFixture<NetNetServiceFixture>
    {
        /// <summary>Product 1 at 10.0.0.5 is mapped to periodicities 3 and 5 (PaymentGateway tbl_PGProductPeriodicity).</summary>
        private static readonly int[] PRODUCT1_PERIODICITIES = { 3, 5 };
        /// <summary>Accounts of the switch's book (stubs/StandIns/data/axis-accounts.txt): 50000 and 100 rupees.</summary>
        private const string KNOWN_ACCOUNT = "912010012345678";
        private const string SMALL_ACCOUNT = "912010087654321";
        private const string COMPLETED = "COMPLETED";

        private static int iIdNo;

        public FundUploadHoldTests(AxisServiceFixture objpAxis, NetNetServiceFixture objpService)
        {
        }

        [Fact]
        public void QueuedBatchIsHeldAtTheSwitchAndItsLimitsReachTheOdinManager()
        {
            WaitForManagerConnected();
            string strBatch = NewId("FB");
            string strUser = NewId("FU");
            string strPoorUser = NewId("FP");
            decimal decAvailableBefore = SwitchBook("axis-accounts.txt", KNOWN_ACCOUNT)[1];
            decimal decSmallBefore = SwitchBook("axis-accounts.txt", SMALL_ACCOUNT)[1];
            AddBatch(strBatch, "AXISHOLD",
                new object[] { strUser, "FUGRP1", 1250.50m, KNOWN_ACCOUNT },
                new object[] { strPoorUser, "FUGRP1", 5000m, SMALL_ACCOUNT });

            SendText(PGConfigManager.FUND_UPLOAD_HOLD_QUEUEPATH, strBatch + "|admin|" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "|1|AXISHOLD|1");

            Assert.True(WaitForStatus(strBatch, COMPLETED), "batch not completed");
            // Two holds reached the switch under 12-character references: the first held, the
            // second refused for want of funds.
            DataTable dtRequests = Requests(strBatch);
            Assert.Equal(2, dtRequests.Rows.Count);
            DataRow drHeld = dtRequests.Rows.Cast<DataRow>().Single(dr => Convert.ToString(dr["sUserId"]) == strUser);
            DataRow drRefused = dtRequests.Rows.Cast<DataRow>().Single(dr => Convert.ToString(dr["sUserId"]) == strPoorUser);
            string strRef = Convert.ToString(drHeld["sTxnRefNo"]);
            Assert.Equal(12, strRef.Length);
            Assert.Equal(new object[] { "000", 1250.50d }, new[] { drHeld["sResponseCode"], drHeld["nAmount"] }.Select(Plain).ToArray());
            // A refused request is done: nothing is to go to the manager for it.
            Assert.Equal(new object[] { "116", 5000d, "Y" }, new[] { drRefused["sResponseCode"], drRefused["nAmount"], drRefused["sAuthStatus"] }.Select(Plain).ToArray());
            Assert.Equal(decAvailableBefore - 1250.50m, SwitchBook("axis-accounts.txt", KNOWN_ACCOUNT)[1]);
            Assert.Equal(decSmallBefore, SwitchBook("axis-accounts.txt", SMALL_ACCOUNT)[1]);

            // The bank responses, then the limits: one packet per periodicity, forwarded by
            // NetNetService, which flags each periodicity and records the allocation in the
            // manager's database; the allocation in PaymentGateway.
            Assert.Equal(new object[] { 0, "000" }, BankResponse(strRef));
            Assert.Equal(new object[] { 1, "Funds Insufficient" }, BankResponse(Convert.ToString(drRefused["sTxnRefNo"])));
            foreach (int iPeriodicity in PRODUCT1_PERIODICITIES)
            {
                int iPeriodicityCopy = iPeriodicity;
                Assert.True(TestSupport.WaitUntil(() => PeriodicityFlag(strRef, iPeriodicityCopy) == "Y"), "periodicity " + iPeriodicity + " not flagged");
                Assert.Contains("code=13000 length=66 hex=" + ForwardedHex(strUser, "FUGRP1", 125050, iPeriodicity), TestSupport.Records("odin-packets.txt"));
            }
            Assert.Equal(new[] { new object[] { 1, strUser, 125050d, "PG", "AXISHOLDSERVICE", "FUGRP1" } }, Allocations("PaymentGateway", strRef));
            Assert.Equal(PRODUCT1_PERIODICITIES.Select(p => new object[] { 1, strUser, 125050d, "PG", strUser, "FUGRP1" }).ToArray(), Allocations("ODIN", strRef));
            Assert.DoesNotContain(AsciiHex(strPoorUser), TestSupport.Records("odin-packets.txt"));

            // The refused hold is the batch's one error.
            Assert.Equal(new[] { new object[] { "2", strPoorUser, "5000", "Failed Response received from bank" } }, Errors(strBatch));
            Assert.Equal(1, FailedCount(strBatch));
        }

        [Fact]
        public void BatchForAnotherBankIsRefused()
        {
            WaitForManagerConnected();
            string strBatch = NewId("FO");
            string strUser1 = NewId("FO");
            string strUser2 = NewId("FO");
            AddBatch(strBatch, "BOB",
                new object[] { strUser1, "FUGRP2", 100m, KNOWN_ACCOUNT },
                new object[] { strUser2, "FUGRP2", 200m, KNOWN_ACCOUNT });

            SendText(PGConfigManager.FUND_UPLOAD_HOLD_QUEUEPATH, strBatch + "|admin|" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "|1|BOB|1");

            Assert.True(WaitForStatus(strBatch, COMPLETED, 40000), "batch not completed");
            const string C_REFUSED = "Fund Hold Request not supported for banks other than AXISHOLD";
            Assert.Equal(new[] { new object[] { "1", strUser1, "100", C_REFUSED }, new object[] { "2", strUser2, "200", C_REFUSED } }, Errors(strBatch));
            Assert.Equal(2, FailedCount(strBatch));
            // Nothing went to the switch.
            Assert.Equal(0, Requests(strBatch).Rows.Count);
            Assert.Equal(0, TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGBOBRequest WHERE sUserId IN (@u1, @u2)", "@u1", strUser1, "@u2", strUser2).Rows.Count);
        }

        [Fact]
        public void EveryUserFailsWhileTheAxisLinkIsDown()
        {
            WaitForManagerConnected();
            string strBatch = NewId("FL");
            string strUser = NewId("FL");
            AddBatch(strBatch, "AXISHOLD", new object[] { strUser, "FUGRP3", 100m, KNOWN_ACCOUNT });
            try
            {
                // The link state the AXIS window records on Disconnect (its own Disconnect cannot
                // be undone in this process).
                TestSupport.Query("PaymentGateway", "SELECT stp_PGUpdateBOBConnectionDetails(@b, false)", "@b", "AXISHOLD");

                SendText(PGConfigManager.FUND_UPLOAD_HOLD_QUEUEPATH, strBatch + "|admin|" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "|1|AXISHOLD|1");

                Assert.True(WaitForStatus(strBatch, COMPLETED), "batch not completed");
            }
            finally
            {
                TestSupport.Query("PaymentGateway", "SELECT stp_PGUpdateBOBConnectionDetails(@b, true)", "@b", "AXISHOLD");
            }
            Assert.Equal(new[] { new object[] { "1", "", "", "AXISService is not running for all users, Please contact administrator" } }, Errors(strBatch));
            Assert.Equal(1, FailedCount(strBatch));
            Assert.Equal(0, Requests(strBatch).Rows.Count);
        }

        [Fact]
        public void EveryUserFailsWhenNoActiveManagerMatches()
        {
            WaitForManagerConnected();
            string strBatch = NewId("FM");
            string strUser = NewId("FM");
            AddBatch(strBatch, "AXISHOLD", new object[] { strUser, "FUGRP4", 100m, KNOWN_ACCOUNT });
            try
            {
                // The manager's settings row set inactive, so no active settings row matches its IP.
                TestSupport.Query("WebAdmin", "UPDATE tbl_OdinManagerSettings SET sActive = 'N' WHERE sManagerIP = '127.0.0.1'");

                SendText(PGConfigManager.FUND_UPLOAD_HOLD_QUEUEPATH, strBatch + "|admin|" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "|1|AXISHOLD|1");

                Assert.True(WaitForStatus(strBatch, COMPLETED, 40000), "batch not completed");
            }
            finally
            {
                TestSupport.Query("WebAdmin", "UPDATE tbl_OdinManagerSettings SET sActive = 'Y' WHERE sManagerIP = '127.0.0.1'");
            }
            Assert.Equal(new[] { new object[] { "1", strUser, "100", "Request not sent to Bank as the Odin Manager Status is OFF i.e Inactive" } }, Errors(strBatch));
            Assert.Equal(1, FailedCount(strBatch));
            Assert.Equal(0, Requests(strBatch).Rows.Count);
        }

        [Fact]
        public void ProductSevenIsAllocatedDirectly()
        {
            WaitForManagerConnected();
            string strBatch = NewId("F7");
            string strUser = NewId("F7");
            try
            {
                // Product 7 as a site would map it: a merchant for AXISHOLD and a periodicity at
                // the manager's version.
                TestSupport.Query("PaymentGateway", "INSERT INTO tbl_PGBankProductMerchant (sBankId, sProductId, sMerchantId) VALUES ('AXISHOLD', '7', 'AXISHOLDPG07') ON CONFLICT DO NOTHING");
                TestSupport.Query("PaymentGateway", "INSERT INTO tbl_PGProductPeriodicity (sProductId, sVersionNumber, nPGPeriodicityId) VALUES ('7', '10.0.0.5', 7) ON CONFLICT DO NOTHING");
                AddBatch(strBatch, "AXISHOLD", new object[] { strUser, "FUGRP7", 300m, KNOWN_ACCOUNT });

                SendText(PGConfigManager.FUND_UPLOAD_HOLD_QUEUEPATH, strBatch + "|admin|" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "|1|AXISHOLD|7");

                Assert.True(WaitForStatus(strBatch, COMPLETED), "batch not completed");
            }
            finally
            {
                TestSupport.Query("PaymentGateway", "DELETE FROM tbl_PGBankProductMerchant WHERE sBankId = 'AXISHOLD' AND sProductId = '7'");
                TestSupport.Query("PaymentGateway", "DELETE FROM tbl_PGProductPeriodicity WHERE sProductId = '7' AND sVersionNumber = '10.0.0.5'");
            }
            DataRow drRequest = Requests(strBatch).Rows.Cast<DataRow>().Single();
            string strRef = Convert.ToString(drRequest["sTxnRefNo"]);
            Assert.Equal(new object[] { "000", "Y" }, new[] { drRequest["sResponseCode"], drRequest["sAuthStatus"] }.Select(Plain).ToArray());
            Assert.Equal(new object[] { 0, "000" }, BankResponse(strRef));
            // Allocated in PaymentGateway and the manager's database (paise); no limits packet.
            object[] aoAllocation = { 7, strUser, 30000d, "PG", "AXISHOLDSERVICE", "FUGRP7" };
            Assert.Equal(new[] { aoAllocation }, Allocations("PaymentGateway", strRef));
            Assert.Equal(new[] { aoAllocation }, Allocations("ODIN", strRef));
            Assert.Equal(0, TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGFundPeriodicityMapping WHERE sTxnRefNo = @r", "@r", strRef).Rows.Count);
            Assert.DoesNotContain(AsciiHex(strUser), TestSupport.Records("odin-packets.txt"));
            Assert.Empty(Errors(strBatch));
            Assert.Equal(0, FailedCount(strBatch));
        }

        [Fact]
        public void LimitUpdateTheOdinManagerNeverConfirmsIsReversed()
        {
            WaitForManagerConnected();
            string strBatch = NewId("FN");
            string strUser = NewId("FN");
            // The manager's database says 15.2.0.1, a version whose limit update is confirmed from
            // the database (MANAGER_VERSION_10XPLUS_SSO_LIST, PG_LIMITUPDATE_RESPONSECHECK_FROM_ODIN
            // ON), and its limits go to a queue nobody reads, so NetNetService never forwards them.
            string strVersion = Convert.ToString(TestSupport.Query("ODIN", "SELECT sVersion FROM tbl_UserManagerVersion").Rows[0][0]);
            string strMsmqPath = PGConfigManager.PG_MSMQ_PATH;
            string strUnreadPath = @".\private$\fundupload_unread_limits";
            try
            {
                TestSupport.Query("ODIN", "UPDATE tbl_UserManagerVersion SET sVersion = '15.2.0.1'");
                TestSupport.Query("PaymentGateway", "INSERT INTO tbl_PGProductPeriodicity (sProductId, sVersionNumber, nPGPeriodicityId) VALUES ('1', '15.2.0.1', 3) ON CONFLICT DO NOTHING");
                TestSupport.SetSetting("PG_MSMQ_PATH", strUnreadPath);
                AddBatch(strBatch, "AXISHOLD", new object[] { strUser, "FUGRPN", 400m, KNOWN_ACCOUNT });

                SendText(PGConfigManager.FUND_UPLOAD_HOLD_QUEUEPATH, strBatch + "|admin|" + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "|1|AXISHOLD|1");

                Assert.True(WaitForStatus(strBatch, COMPLETED, 40000), "batch not completed");
            }
            finally
            {
                TestSupport.SetSetting("PG_MSMQ_PATH", strMsmqPath);
                TestSupport.Query("ODIN", "UPDATE tbl_UserManagerVersion SET sVersion = @v", "@v", strVersion);
                TestSupport.Query("PaymentGateway", "DELETE FROM tbl_PGProductPeriodicity WHERE sProductId = '1' AND sVersionNumber = '15.2.0.1'");
                if (MessageQueue.Exists(strUnreadPath))
                {
                    using (MessageQueue mq = new MessageQueue(strUnreadPath))
                    {
                        mq.Purge();
                    }
                }
            }
            DataRow drRequest = Requests(strBatch).Rows.Cast<DataRow>().Single();
            string strRef = Convert.ToString(drRequest["sTxnRefNo"]);
            Assert.Equal(new object[] { 0, "000" }, BankResponse(strRef));
            // The limit update stayed unconfirmed: the request is flagged failed ('N') and no
            // allocation is left, in PaymentGateway or the manager's database.
            Assert.Equal("N", Convert.ToString(drRequest["sAuthStatus"]));
            Assert.Equal("N", Convert.ToString(TestSupport.Query("PaymentGateway", "SELECT sStatusFlag FROM tbl_PGBankRequestFailure WHERE sTxnRefNo = @r", "@r", strRef).Rows[0][0]));
            Assert.Equal(new object[] { 3, -1 }, TestSupport.Query("PaymentGateway", "SELECT nPeriodicity, nStatus FROM tbl_PGFundPeriodicityMapping WHERE sTxnRefNo = @r", "@r", strRef).Rows[0].ItemArray.Select(Plain).ToArray());
            Assert.Empty(Allocations("PaymentGateway", strRef));
            Assert.Empty(Allocations("ODIN", strRef));
            Assert.DoesNotContain(AsciiHex(strUser), TestSupport.Records("odin-packets.txt"));
            Assert.Equal(new[] { new object[] { "1", strUser, "400", "Failed Response received from ODIN" } }, Errors(strBatch));
            Assert.Equal(1, FailedCount(strBatch));
        }

        #region Helpers
        /// <summary>An id of 12 characters (users go in 16-byte packet fields), new for every call.</summary>
        private static string NewId(string strPrefix)
        {
            return strPrefix + DateTime.Now.ToString("HHmmss") + (Interlocked.Increment(ref iIdNo) % 10000).ToString("D4");
        }

        /// <summary>A batch as the WebAdmin site stores an upload: the header, then each row user, group, amount (rupees), account.</summary>
        private static void AddBatch(string strBatch, string strBank, params object[][] aaoRows)
        {
            TestSupport.Query("WebAdmin", "INSERT INTO tbl_WAAXISHoldUpload (sBatchId, sBankId, sEnteredBy) VALUES (@b, @k, 'admin')", "@b", strBatch, "@k", strBank);
            foreach (object[] aoRow in aaoRows)
            {
                TestSupport.Query("WebAdmin", "INSERT INTO tbl_WAAXISHoldUploadDetail (sBatchId, sUserId, sGroupId, nAmount, sAccountNo) VALUES (@b, @u, @g, @a, @n)",
                    "@b", strBatch, "@u", aoRow[0], "@g", aoRow[1], "@a", aoRow[2], "@n", aoRow[3]);
            }
        }

        private static bool WaitForStatus(string strBatch, string strStatus, int iTimeoutMs = 30000)
        {
            return TestSupport.WaitUntil(() => Convert.ToString(TestSupport.Query("WebAdmin", "SELECT sStatus FROM tbl_WAAXISHoldUpload WHERE sBatchId = @b", "@b", strBatch).Rows[0][0]) == strStatus, iTimeoutMs);
        }

        private static int FailedCount(string strBatch)
        {
            return Convert.ToInt32(TestSupport.Query("WebAdmin", "SELECT nFailedCount FROM tbl_WAAXISHoldUpload WHERE sBatchId = @b", "@b", strBatch).Rows[0][0]);
        }

        /// <summary>The batch's error rows: record number, user, amount, message.</summary>
        private static object[][] Errors(string strBatch)
        {
            return TestSupport.Query("WebAdmin", "SELECT \"nRecordNo\", \"sUserId\", \"nAmount\", \"sErrorMsg\" FROM tbl_AxisHoldUploadError WHERE \"sBatchId\" = @b ORDER BY \"nRecordNo\", \"sUserId\"", "@b", strBatch)
                .Rows.Cast<DataRow>().Select(dr => dr.ItemArray.Select(Plain).ToArray()).ToArray();
        }

        /// <summary>The batch's bank requests (amount in rupees, flag) with the switch's reply to their holds.</summary>
        private static DataTable Requests(string strBatch)
        {
            return TestSupport.Query("PaymentGateway",
                "SELECT r.sTxnRefNo, r.sUserId, r.nAmount, r.sAuthStatus, q.sResponseCode " +
                "FROM tbl_PGBankRequest r JOIN tbl_PGBOBRequest q ON q.sTxnRefNo = r.sTxnRefNo AND q.nRequestType = 2 " +
                "WHERE q.sBatchId = @b ORDER BY q.nId", "@b", strBatch);
        }

        /// <summary>The recorded bank response of a reference: auth code and message.</summary>
        private static object[] BankResponse(string strRef)
        {
            return TestSupport.Query("PaymentGateway", "SELECT nAuthCode, sAuthMessage FROM tbl_PGBankResponse WHERE sTxnRefNo = @r", "@r", strRef)
                .Rows[0].ItemArray.Select(Plain).ToArray();
        }

        #endregion
    }
}
