using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using FT.GenericBL;
using MSMQHandler;
using Xunit;
using static NetNetServiceExe.Tests.TestSupport;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// One AXISTCPService window whose Connect was pressed once, shared by every test that needs the
    /// AXIS link (the window's statics and foreground threads allow one per process).
    /// </summary>
    public class AxisServiceFixture : IDisposable
    {
        /// <summary>The connected window.</summary>
        public AXISTCPService Form { get; private set; }

        public AxisServiceFixture()
        {
            Form = new AXISTCPService();
            Form.Show();
            TestSupport.Control<Button>(Form, "btnConnect").PerformClick();
            TestSupport.WaitUntil(() => TestSupport.Control<TextBox>(Form, "txtStatus").BackColor == Color.Green);
        }

        public void Dispose()
        {
            Form.Hide();
        }
    }

    /// <summary>The tests that share the connected AXIS window.</summary>
    [CollectionDefinition("AxisService")]
    public class AxisServiceCollection : ICollectionFixture<AxisServiceFixture>
    {
    }

    /// <summary>
    /// AXISTCPService (J5a) with the requests AXISPGRequest queues (J13): through the window's
    /// threads to the AXIS switch stand-in and back into PaymentGateway.
    /// </summary>
    [Collection("AxisService")]
    public class AxisTests
    {
        private const string KNOWN_ACCOUNT = "912010012345678";
        private const string SMALL_ACCOUNT = "912010087654321";

        private readonly AxisServiceFixture objFixture;

        public AxisTests(AxisServiceFixture objpFixture)
        {
            objFixture = objpFixture;
        }

        [Fact]
        public void QueuedBalanceInquiryComesBackIntoPaymentGateway()
        {
            Assert.Equal(Color.Green, TestSupport.Control<TextBox>(objFixture.Form, "txtStatus").BackColor);
            Assert.True(Convert.ToBoolean(TestSupport.Query("PaymentGateway", "SELECT * FROM stp_PGBOBCheckTCPConnection(@b)", "@b", "AXISHOLD").Rows[0]["bStatus"]));

            string strRef = NewBankRef("BI");
            new AXISPGRequest().SendDataToAXISAndUpdatedinDB("AXISHOLD", strRef, "AXUSER1", "AXGRP1", 1, KNOWN_ACCOUNT, 0, 0, false, "", "AXUSER1", "");

            DataRow drReply = WaitForBankReply("AXISHOLD", strRef);
            Assert.NotNull(drReply);
            Assert.Equal("000", Convert.ToString(drReply["sResponseCode"]));
            Assert.Equal("AXUSER1", Convert.ToString(drReply["sUserId"]));
            Assert.Equal(1, Convert.ToInt32(drReply["nRequestType"]));
            // The switch's own book, in rupees; the row keeps the reply's paise.
            decimal[] decBook = SwitchBook("axis-accounts.txt", KNOWN_ACCOUNT);
            Assert.Equal(decBook[0] * 100, Convert.ToDecimal(drReply["nLedgerBalance"]));
            Assert.Equal(decBook[1] * 100, Convert.ToDecimal(drReply["nAvailBalance"]));
            Assert.Equal((decBook[0] - decBook[1]) * 100, Convert.ToDecimal(drReply["nBlockedAmt"]));
            Assert.Contains("Request sent for Balance Inquiry :: Message Code - 310000 :: Transaction Id - " + strRef, TestSupport.ListText(objFixture.Form));
        }

        [Fact]
        public void HoldOverTheBalanceIsRecordedWithTheFailureCode()
        {
            decimal decAvailableBefore = SwitchBook("axis-accounts.txt", SMALL_ACCOUNT)[1];
            string strRef = NewBankRef("HD");
            // 10000 rupees, sent in paise as fund-upload does.
            new AXISPGRequest().SendDataToAXISAndUpdatedinDBreturn("AXISHOLD", strRef, "AXUSER2", "AXGRP1", 2, SMALL_ACCOUNT, 1000000, 0, false, "P", "AXUSER2", "AXBATCH1", "1");

            DataRow drReply = WaitForBankReply("AXISHOLD", strRef);
            Assert.NotNull(drReply);
            Assert.Equal("116", Convert.ToString(drReply["sResponseCode"]));
            Assert.Equal("AXBATCH1", Convert.ToString(drReply["sBatchId"]));
            Assert.Equal(decAvailableBefore, SwitchBook("axis-accounts.txt", SMALL_ACCOUNT)[1]);
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objFixture.Form).Contains("Failure Transaction for Transaction Reference No - " + strRef + " : Response Code - 116")));
        }

        [Fact]
        public void FrameWithAnUnknownCodeIsDiscarded()
        {
            string strRef = NewBankRef("UK");
            byte[] baFrame = new byte[130];
            Encoding.ASCII.GetBytes("555555").CopyTo(baFrame, 0);
            Encoding.ASCII.GetBytes(strRef).CopyTo(baFrame, 70);
            Encoding.ASCII.GetBytes(KNOWN_ACCOUNT).CopyTo(baFrame, 90);
            new OrdrEQueuewriter(PGConfigManager.PG_AXIS_WRITE_QUEUEPATH, MessageFormat.Binary).WriteMessage(baFrame);

            Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objFixture.Form).Contains(
                "Invalid message packet sent, so the packet has been discarded :: Message Code - 555555 :: Transaction Id - " + strRef)));
            Assert.DoesNotContain(strRef, TestSupport.Records("axis.log"));
        }
    }
}
