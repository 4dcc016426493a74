using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Windows.Forms;
using FT.GenericBL;
using MSMQHandler;
using Xunit;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// AutoFundnStockHoldForGTD, with the DP bank reply and the DP allocation: the GTD window's Start with orders in the
    /// ODIN manager's database. Buys go to the BOB switch through the connected BOB window and, held,
    /// to the ODIN manager as limits through the started NetNetService; sells go to the BOB depository
    /// stand-in, and a held sell comes back into the holding view and goes to the manager as a 30007
    /// allocation. The class shares the BOB window (its collection) and the one NetNetService window of
    /// the process (NetNetServiceFixture keeps it).
    /// </summary>
    [Collection("BobService")]
    public class GTDHoldTests
    {
        private const string USER1 = "GTDUSER1";
        private const string USER2 = "GTDUSER2";
        private const string USER3 = "GTDUSER3";
        private const string GROUP = "GTDGRP";
        /// <summary>GTDUSER1's client key at the depository (DP id + client id), as shipped.</summary>
        private const string CLIENT_KEY1 = "1203320000012345";
        private const string CLIENT_KEY2 = "1203320000067890";
        /// <summary>GTDUSER1's BOB account (WebAdmin tbl_WAUserBankAccount, the BOB switch's book).</summary>
        private const string ACCOUNT1 = "12345678901234";
        private const string ISIN_HELD = "INE002A01018";
        private const string ISIN_NOT_HELD = "INE467B01029";
        private const string DAY_DONE = "Fund & Stock Hold data for GTD has already been processed for Today";

        public GTDHoldTests(BobServiceFixture objpBob)
        {
            new NetNetServiceFixture();
            // A fresh day: no orders, no run logged, both holds on, the initiation time passed.
            TestSupport.Query("ODIN", "DELETE FROM tbl_GTDOrder");
            TestSupport.Query("WebAdmin", "DELETE FROM tbl_WAGTDHoldStatusLog");
            TestSupport.Query("WebAdmin", "UPDATE tbl_WAGTDSettings SET sAutoFundHoldAllowed = @f, sAutoStockHoldAllowed = @s, tHoldInitiationTime = @t",
                "@f", "ON", "@s", "ON", "@t", "00:00:00");
        }

        [Fact]
        public void StartHoldsABuyAtTheBankAndASellAtTheDepositoryThroughToTheOdinManager()
        {
            Assert.True(TestSupport.WaitUntil(() => Convert.ToBoolean(TestSupport.Query("PaymentGateway", "SELECT * FROM stp_PGBOBCheckTCPConnection(@b)", "@b", "BOB").Rows[0]["bStatus"])));
            AddOrder(USER1, "B", "", 10, 150.50m);
            AddOrder(USER1, "S", ISIN_HELD, 10, 0m);
            int iHeldBefore = HoldingViewQty(CLIENT_KEY1, ISIN_HELD);
            int[] aiBookBefore = DepositoryBook(CLIENT_KEY1, ISIN_HELD);
            decimal decBlockedBefore = TestSupport.SwitchBook("bob-accounts.txt", ACCOUNT1)[1];

            AutoFundnStockHoldForGTD frm = RunOnePass();
            try
            {
                string strLog = TestSupport.ListText(frm);
                Assert.Contains("Buy Orders count for GTD from Manager IP - 127.0.0.1 is 1", strLog);
                Assert.Contains("Sell Orders count for GTD from Manager IP - 127.0.0.1 is 1", strLog);

                // Fund hold: the BOB switch held 1505.00 and the limits went to the ODIN manager, one
                // packet per periodicity of product 1 (3 and 5), each flagged by NetNetService.
                DataRow drFund = TestSupport.Query("PaymentGateway", "SELECT * FROM tbl_PGGTDFundHoldRequests WHERE sUserId = @u ORDER BY nId DESC LIMIT 1", "@u", USER1).Rows[0];
                string strFundRef = Convert.ToString(drFund["sTxnRefNo"]);
                Assert.Equal(1, Convert.ToInt32(drFund["nStatus"]));
                Assert.Equal(1505.00m, Convert.ToDecimal(drFund["nAmount"]));
                DataRow drBob = TestSupport.Query("PaymentGateway", "SELECT * FROM tbl_PGBOBRequest WHERE sBankId = @b AND sTxnRefNo = @r", "@b", "BOB", "@r", strFundRef).Rows[0];
                Assert.Equal("000", Convert.ToString(drBob["sResponseCode"]));
                Assert.Equal(decBlockedBefore + 1505.00m, TestSupport.SwitchBook("bob-accounts.txt", ACCOUNT1)[1]);
                Assert.True(TestSupport.WaitUntil(() => TestSupport.Query("PaymentGateway",
                    "SELECT 1 FROM tbl_PGBankRequestPeriodicity WHERE sTxnRefNo = @r AND sStatusFlag = 'Y'", "@r", strFundRef).Rows.Count == 2), "limits not sent to the ODIN manager");
                Assert.Equal(1, TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGFundAllocationRequest WHERE sTxnRefNo = @r", "@r", strFundRef).Rows.Count);

                // Stock hold: the depository held 10 shares, the holding view has them, and the
                // allocation reached the ODIN manager as a 30007 packet of the request's reference.
                DataRow drStock = TestSupport.Query("DPGateway", "SELECT * FROM tbl_DPGTDStockHoldRequests WHERE sUserId = @u AND sISIN = @i ORDER BY nId DESC LIMIT 1", "@u", USER1, "@i", ISIN_HELD).Rows[0];
                string strStockRef = Convert.ToString(drStock["sTxnRefNo"]);
                Assert.Equal(1, Convert.ToInt32(drStock["nStatus"]));
                Assert.Equal(CLIENT_KEY1, Convert.ToString(drStock["sDPBeneficiaryId"]));
                Assert.Contains("CREFNO=" + strStockRef + " ", TestSupport.Records("bobdp-requests.txt"));
                Assert.Equal(new[] { aiBookBefore[0] - 10, aiBookBefore[1] + 10 }, DepositoryBook(CLIENT_KEY1, ISIN_HELD));
                Assert.Equal(iHeldBefore + 10, HoldingViewQty(CLIENT_KEY1, ISIN_HELD));
                Assert.True(TestSupport.WaitUntil(() => Convert.ToString(TestSupport.Query("DPGateway",
                    "SELECT sStatusFlag FROM tbl_DPBankRequest WHERE sTxnRefNo = @r AND sISIN = @i", "@r", strStockRef, "@i", ISIN_HELD).Rows[0][0]) == "Y"), "allocation not flagged");
                string strRefHex = BitConverter.ToString(BitConverter.GetBytes(int.Parse(strStockRef))).Replace("-", "");
                Assert.Contains(TestSupport.Records("odin-packets.txt").Split('\n'), l => l.Contains("code=30007 ") && l.Contains("hex=" + strRefHex));

                // The day's run is logged, and the next pass says so.
                Assert.True(TestSupport.Query("WebAdmin", "SELECT 1 FROM tbl_WAGTDHoldStatusLog").Rows.Count >= 2);
                Assert.Contains(DAY_DONE, strLog);
            }
            finally
            {
                Stop(frm);
            }
        }

        [Fact]
        public void ASellShortOfItsHoldingIsMailedInTheStockHoldFailureReport()
        {
            AddOrder(USER2, "S", ISIN_HELD, 500, 0m);
            int iFree = DepositoryBook(CLIENT_KEY2, ISIN_HELD)[0];
            DateTime dtStart = DateTime.Now.AddSeconds(-1);

            AutoFundnStockHoldForGTD frm = RunOnePass();
            try
            {
                Assert.Contains("GTD Stock Hold Failure records report generated successfully and sent to the mail id - gtd.reports@localhost", TestSupport.ListText(frm));
                string strMailDir = Path.Combine(TestSupport.RunDir, "mail");
                FileInfo fiCsv = new DirectoryInfo(strMailDir).GetFiles("mail-*-GTDStockHold_*.csv")
                    .Where(f => f.LastWriteTime >= dtStart).OrderByDescending(f => f.LastWriteTime).FirstOrDefault();
                Assert.NotNull(fiCsv);
                string[] astrLines = File.ReadAllLines(fiCsv.FullName);
                Assert.Equal("User Id,Group Id,ISIN,Qty,Transaction Date,Reason for Failure", astrLines[0]);
                Assert.StartsWith(USER2 + "," + GROUP + "," + ISIN_HELD + ",500,", astrLines[1]);
                // The reason holds a comma, so the cell is quoted.
                Assert.EndsWith(",\"Insufficient free balance: " + iFree + " free, 500 requested\"", astrLines[1]);
                string strMail = File.ReadAllText(fiCsv.FullName.Substring(0, fiCsv.FullName.IndexOf("-GTDStockHold_")) + ".eml");
                Assert.Contains("Subject: GTD Stock Hold Failure Report generated on", strMail);
                Assert.Contains("To: gtd.reports@localhost", strMail);
                // The template's body with the counts table in place of its mark.
                Assert.Contains("The GTD hold for today has been processed.", strMail);
                Assert.Contains("Failure Records</td><td class='tddata' align='center'>1</td>", strMail);
            }
            finally
            {
                Stop(frm);
            }
        }

        [Fact]
        public void WithTheHoldsOffStartSaysSoInRedAndSendsNothing()
        {
            TestSupport.Query("WebAdmin", "UPDATE tbl_WAGTDSettings SET sAutoFundHoldAllowed = @f, sAutoStockHoldAllowed = @s", "@f", "OFF", "@s", "OFF");
            AddOrder(USER1, "B", "", 1, 100m);
            AddOrder(USER1, "S", ISIN_HELD, 1, 0m);
            int iBobRequests = TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGBOBRequest").Rows.Count;
            int iDPRequests = TestSupport.Query("DPGateway", "SELECT 1 FROM tbl_DPBankRequest").Rows.Count;

            AutoFundnStockHoldForGTD frm = new AutoFundnStockHoldForGTD();
            frm.Show();
            try
            {
                TestSupport.Control<Button>(frm, "btnStart").PerformClick();
                const string OFF = "Auto Fund & Stock Hold values are OFF, so Transactions will not be processed";
                Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(frm).Contains(OFF)));
                ListViewItem lviOff = TestSupport.Control<ListView>(frm, "lstMessage").Items.Cast<ListViewItem>().First(i => i.Text.Contains(OFF));
                Assert.Equal(Color.Red, lviOff.ForeColor);
                Assert.True(TestSupport.Control<Button>(frm, "btnStart").Enabled);
                Assert.Equal(iBobRequests, TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGBOBRequest").Rows.Count);
                Assert.Equal(iDPRequests, TestSupport.Query("DPGateway", "SELECT 1 FROM tbl_DPBankRequest").Rows.Count);
                Assert.Equal(0, TestSupport.Query("WebAdmin", "SELECT 1 FROM tbl_WAGTDHoldStatusLog").Rows.Count);
            }
            finally
            {
                frm.Hide();
            }
        }

        [Fact]
        public void AHoldReplyWithAFailureCodeLeavesTheHoldingsAlone()
        {
            AddOrder(USER1, "S", ISIN_NOT_HELD, 10, 0m);
            string strBookBefore = string.Join("\n", TestSupport.Records("bobdp-holdings.txt").Split('\n').Where(l => !l.StartsWith("#")));
            DataTable dtViewBefore = TestSupport.Query("DPGateway", "SELECT sDPId, sDPClientId, sISIN, nHoldQty FROM tbl_DPHoldingView ORDER BY 1, 2, 3");

            AutoFundnStockHoldForGTD frm = RunOnePass();
            try
            {
                DataRow drStock = TestSupport.Query("DPGateway", "SELECT * FROM tbl_DPGTDStockHoldRequests WHERE sUserId = @u AND sISIN = @i ORDER BY nId DESC LIMIT 1", "@u", USER1, "@i", ISIN_NOT_HELD).Rows[0];
                string strStockRef = Convert.ToString(drStock["sTxnRefNo"]);
                Assert.Equal(0, Convert.ToInt32(drStock["nStatus"]));
                Assert.Equal("ISIN " + ISIN_NOT_HELD + " not held by client " + CLIENT_KEY1, Convert.ToString(drStock["sReason"]));
                Assert.Contains("CREFNO=" + strStockRef + " ", TestSupport.Records("bobdp-requests.txt"));
                Assert.Contains("RESPCD=0002", TestSupport.Records("bobdp-requests.txt"));

                // Nothing held anywhere: the depository's book, the holding view, no bank response
                // recorded, no allocation to the manager (the request stays unflagged).
                Assert.Equal(strBookBefore, string.Join("\n", TestSupport.Records("bobdp-holdings.txt").Split('\n').Where(l => !l.StartsWith("#"))));
                DataTable dtViewAfter = TestSupport.Query("DPGateway", "SELECT sDPId, sDPClientId, sISIN, nHoldQty FROM tbl_DPHoldingView ORDER BY 1, 2, 3");
                Assert.Equal(Rows(dtViewBefore), Rows(dtViewAfter));
                Assert.Equal(0, TestSupport.Query("DPGateway", "SELECT 1 FROM tbl_DPBankResponse WHERE sTxnRefNo = @r", "@r", strStockRef).Rows.Count);
                Assert.Equal(0, TestSupport.Query("DPGateway", "SELECT 1 FROM tbl_DPOMSRequest WHERE sTxnRefNo = @r", "@r", strStockRef).Rows.Count);
                Assert.Equal("N", Convert.ToString(TestSupport.Query("DPGateway", "SELECT sStatusFlag FROM tbl_DPBankRequest WHERE sTxnRefNo = @r", "@r", strStockRef).Rows[0][0]));
            }
            finally
            {
                Stop(frm);
            }
        }

        [Fact]
        public void AHoldWhoseBankReplyComesAfterTheSchedulersFirstLookIsProcessedLater()
        {
            // The hold waits in a queue of its own until the scheduler has looked once, then goes on
            // to the BOB window as if the bank had been slow.
            string strBobQueue = PGConfigManager.PG_BOB_WRITE_QUEUEPATH;
            string strHeldQueue = ".\\private$\\gtdheld" + DateTime.Now.Ticks;
            TestSupport.SetSetting("PG_BOB_WRITE_QUEUEPATH", strHeldQueue);
            AddOrder(USER1, "B", "", 1, 100m);
            AutoFundnStockHoldForGTD frm = null;
            try
            {
                frm = RunOnePass();
                Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(frm).Contains("Fund Hold for GTD process completed")));
                string strRef = Convert.ToString(TestSupport.Query("PaymentGateway", "SELECT sTxnRefNo FROM tbl_PGBOBRequest WHERE sBankId = @b AND sUserId = @u ORDER BY nId DESC LIMIT 1", "@b", "BOB", "@u", USER1).Rows[0][0]);
                using (MessageQueue mq = new MessageQueue(strHeldQueue))
                {
                    mq.Formatter = new BinaryMessageFormatter();
                    new OrdrEQueuewriter(strBobQueue, MSMQHandler.MessageFormat.Binary).WriteMessage((byte[])mq.Receive(TimeSpan.FromSeconds(10)).Body);
                }
                Assert.NotNull(TestSupport.WaitForBankReply("BOB", strRef));
                Assert.True(TestSupport.WaitUntil(() => TestSupport.Query("PaymentGateway", "SELECT 1 FROM tbl_PGGTDFundHoldRequests WHERE sTxnRefNo = @r AND nStatus = 1", "@r", strRef).Rows.Count == 1), "hold not processed after its reply");
            }
            finally
            {
                TestSupport.SetSetting("PG_BOB_WRITE_QUEUEPATH", strBobQueue);
                if (frm != null)
                {
                    Stop(frm);
                }
            }
        }

        [Fact]
        public void APassThatFailsOnAShortBeneficiaryIdIsFollowedByTheNextPass()
        {
            TestSupport.Query("ODIN", "INSERT INTO tbl_ClientDPAccount (sClientId, sGroupId, sDPBankId, sDPId, sDPClientId) VALUES (@u, @g, 'BOB', '1203', '')", "@u", USER3, "@g", GROUP);
            AddOrder(USER3, "S", ISIN_HELD, 1, 0m);
            AutoFundnStockHoldForGTD frm = new AutoFundnStockHoldForGTD();
            frm.Show();
            try
            {
                TestSupport.Control<Button>(frm, "btnStart").PerformClick();
                // The next pass runs, and finds the day logged, so the failed pass is not repeated.
                Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(frm).Contains(DAY_DONE), 40000), "no pass after the failed one: " + TestSupport.ListText(frm));
                Assert.Equal(1, TestSupport.Occurrences(TestSupport.ListText(frm), "Sell Orders count for GTD from Manager IP"));
            }
            finally
            {
                Stop(frm);
                TestSupport.Query("ODIN", "DELETE FROM tbl_ClientDPAccount WHERE sClientId = @u", "@u", USER3);
            }
        }

        #region Helpers
        /// <summary>An open GTD order valid today in the ODIN manager's database.</summary>
        private static void AddOrder(string strUserId, string strBuySell, string strIsin, int iQuantity, decimal decPrice)
        {
            TestSupport.Query("ODIN", "INSERT INTO tbl_GTDOrder (sUserId, sGroupId, sDealerCode, sBuySell, sISINCode, nQuantity, nPrice, dValidTill) " +
                "VALUES (@u, @g, @d, @b, @i, @q, @p, current_date)", "@u", strUserId, "@g", GROUP, "@d", "DLR01", "@b", strBuySell, "@i", strIsin, "@q", iQuantity, "@p", decPrice);
        }

        /// <summary>A GTD window whose Start was pressed, once its first pass is done and the next one says the day is done.</summary>
        private static AutoFundnStockHoldForGTD RunOnePass()
        {
            AutoFundnStockHoldForGTD frm = new AutoFundnStockHoldForGTD();
            frm.Show();
            TestSupport.Control<Button>(frm, "btnStart").PerformClick();
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(frm).Contains(DAY_DONE), 40000), "no second pass: " + TestSupport.ListText(frm));
            return frm;
        }

        /// <summary>Stops the window's loops (they end after their current sleep) and hides it.</summary>
        private static void Stop(AutoFundnStockHoldForGTD frm)
        {
            TestSupport.Control<Button>(frm, "btnStop").PerformClick();
            frm.Hide();
        }

        /// <summary>The depository stand-in's book line of a client key and ISIN: { free, blocked }.</summary>
        private static int[] DepositoryBook(string strClientKey, string strIsin)
        {
            string[] astrParts = TestSupport.Records("bobdp-holdings.txt").Split('\n').First(l => l.StartsWith(strClientKey + "," + strIsin + ",")).Trim().Split(',');
            return new[] { int.Parse(astrParts[2]), astrParts.Length > 3 ? int.Parse(astrParts[3]) : 0 };
        }

        /// <summary>The quantity on hold in DPGateway's holding view (0 without a row).</summary>
        private static int HoldingViewQty(string strClientKey, string strIsin)
        {
            DataTable dt = TestSupport.Query("DPGateway", "SELECT nHoldQty FROM tbl_DPHoldingView WHERE sDPId = @d AND sDPClientId = @c AND sISIN = @i",
                "@d", strClientKey.Substring(0, 8), "@c", strClientKey.Substring(8), "@i", strIsin);
            return dt.Rows.Count == 0 ? 0 : Convert.ToInt32(dt.Rows[0][0]);
        }

        private static string Rows(DataTable dt)
        {
            return string.Join("\n", dt.Rows.Cast<DataRow>().Select(r => string.Join(",", r.ItemArray)));
        }
        #endregion
    }
}
