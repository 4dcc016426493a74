using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static NetNetServiceExe.Tests.TestSupport;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// One BOBTCPService window whose Connect was pressed once, shared by every test that needs the
    /// BOB (MELVAZO) link (the window's statics and foreground threads allow one per process).
    /// </summary>
    public class BobServiceFixture : IDisposable
    {
        /// <summary>The connected window.</summary>
        public BOBTCPService Form { get; private set; }

        public BobServiceFixture()
        {
            // The window parses one reply per socket read, so a heartbeat reply read together with
            // a bank reply hides the bank reply: only the heartbeat sent at Connect while tests run.
            TestSupport.SetSetting("PG_MELVAZO_HEARTBEAT_REQUEST_INTERVAL", "3600000");
            Form = new BOBTCPService();
            Form.Show();
            TestSupport.Control<Button>(Form, "btnConnect").PerformClick();
            TestSupport.WaitUntil(() => TestSupport.Control<TextBox>(Form, "txtStatus").BackColor == Color.Green
                && TestSupport.ListText(Form).Contains("Heart Beat response received from server"));
        }

        public void Dispose()
        {
            Form.Hide();
        }
    }

    /// <summary>The tests that share the connected BOB window.</summary>
    [CollectionDefinition("BobService")]
    public class BobServiceCollection : ICollectionFixture<BobServiceFixture>
    {
    }

    /// <summary>
    /// BOBTCPService (J6a) with the requests BOBPGRequest queues (J13): ISO 8583 through the
    /// window's threads to the BOB switch stand-in and back into PaymentGateway under "BOB".
    /// </summary>
    [Collection("BobService")]
    public class BobTests
    {
        private const string KNOWN_ACCOUNT = "12345678901234";
        private const string SMALL_ACCOUNT = "98765432109876";

        private readonly BobServiceFixture objFixture;

        public BobTests(BobServiceFixture objpFixture)
        {
            objFixture = objpFixture;
        }

        [Fact]
        public void QueuedBalanceInquiryComesBackIntoPaymentGateway()
        {
            Assert.Equal(Color.Green, TestSupport.Control<TextBox>(objFixture.Form, "txtStatus").BackColor);
            // The window records its link as MELVAZO; the GTD window checks BOB.
            Assert.True(Convert.ToBoolean(TestSupport.Query("PaymentGateway", "SELECT * FROM stp_PGBOBCheckTCPConnection(@b)", "@b", "BOB").Rows[0]["bStatus"]));

            string strRef = NewBankRef("BQ");
            new BOBPGRequest().SendDataToBOBAndUpdatedinDB("BOB", strRef, "BOBUSER1", "BOBGRP1", 1, KNOWN_ACCOUNT, 0, 0, false, "", "PGService", "GTC_TEST1");

            DataRow drReply = WaitForBankReply("BOB", strRef);
            Assert.NotNull(drReply);
            Assert.Equal("000", Convert.ToString(drReply["sResponseCode"]));
            Assert.Equal("BOBUSER1", Convert.ToString(drReply["sUserId"]));
            Assert.Equal("GTC_TEST1", Convert.ToString(drReply["sBatchId"]));
            // The switch's own book, in rupees, as F48 carries it.
            decimal[] decBook = SwitchBook("bob-accounts.txt", KNOWN_ACCOUNT);
            Assert.Equal(decBook[0], Convert.ToDecimal(drReply["nAvailBalance"]));
            Assert.Equal(decBook[1], Convert.ToDecimal(drReply["nBlockedAmt"]));
            Assert.Contains("Data sent to server for Message Code  - 310000", TestSupport.ListText(objFixture.Form));
        }

        [Fact]
        public void HoldOverTheBalanceComesBackFailed()
        {
            decimal decAvailableBefore = SwitchBook("bob-accounts.txt", SMALL_ACCOUNT)[0];
            string strRef = NewBankRef("BH");
            // 10000 rupees, sent in paise as the GTD window does.
            new BOBPGRequest().SendDataToBOBAndUpdatedinDB("BOB", strRef, "BOBUSER2", "BOBGRP1", 2, SMALL_ACCOUNT, 1000000, 0, false, "P", "PGService", "GTC_TEST2");

            DataRow drReply = WaitForBankReply("BOB", strRef);
            Assert.NotNull(drReply);
            Assert.Equal("116", Convert.ToString(drReply["sResponseCode"]));
            Assert.Equal(2, Convert.ToInt32(drReply["nRequestType"]));
            Assert.Equal(decAvailableBefore, SwitchBook("bob-accounts.txt", SMALL_ACCOUNT)[0]);
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objFixture.Form).Contains("Failure Transaction for Transaction Reference No - " + strRef + " : Response Code - 116")));
        }
    }
}
