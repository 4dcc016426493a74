/*
 * Exercises the AXIS payment link end to end. Requests queued by AXISPGRequest, or written
 * straight to the AXIS write queue, pass through an AXISTCPService window to a switch, and the
 * outcome is checked as reply rows in PaymentGateway, in the window's list text and in the
 * switch's account book. Tests in the "AxisService" collection share one fixture window that is
 * connected once, and xUnit runs the tests of one collection one after another. The split-read,
 * reconnect and heartbeat tests instead open a second window aimed at a TcpListener the test owns.
 * They write the reply frames by hand and tear that window down in finally.
 */
using System;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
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
            // The constructor blocks until txtStatus turns green, the colour that the first test
            // asserts before it sends anything.
            TestSupport.WaitUntil(() => TestSupport.Control<TextBox>(Form, "txtStatus").BackColor == Color.Green);
        }

        public void Dispose()
        {
            // The window is only hidden, not disconnected or closed.
            Form.Hide();
        }
    }

    /// <summary>The tests that share the connected AXIS window.</summary>
    [CollectionDefinition("AxisService")]
    public class AxisServiceCollection : ICollectionFixture<AxisServiceFixture>
    {
    }

    /// <summary>
    /// AXISTCPService with the requests AXISPGRequest queues: through the window's
    /// threads to the AXIS switch stand-in and back into PaymentGateway.
    /// </summary>
    [Collection("AxisService")]
    public class AxisTests
    {
        /// <summary>
        /// Both accounts are read from the switch's book, axis-accounts.txt, through SwitchBook.
        /// </summary>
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
            // The stored procedure must report the AXISHOLD link as up before the inquiry is
            // queued.
            Assert.True(Convert.ToBoolean(TestSupport.Query("PaymentGateway", "SELECT * FROM stp_PGBOBCheckTCPConnection(@b)", "@b", "AXISHOLD").Rows[0]["bStatus"]));

            string strRef = NewBankRef("BI");
            // Request type 1 with a zero amount. The reply row is expected to carry nRequestType 1
            // and the list to show "Balance Inquiry".
            new AXISPGRequest().SendDataToAXISAndUpdatedinDB("AXISHOLD", strRef, "AXUSER1", "AXGRP1", 1, KNOWN_ACCOUNT, 0, 0, false, "", "AXUSER1", "");

            DataRow drReply = WaitForBankReply("AXISHOLD", strRef);
            Assert.NotNull(drReply);
            Assert.Equal("000", Convert.ToString(drReply["sResponseCode"]));
            Assert.Equal("AXUSER1", Convert.ToString(drReply["sUserId"]));
            Assert.Equal(1, Convert.ToInt32(drReply["nRequestType"]));
            // The switch's own book, in rupees; the row keeps the reply's paise.
            decimal[] decBook = SwitchBook("axis-accounts.txt", KNOWN_ACCOUNT);
            // Example: a book entry of ledger 1500 and available 1200 expects 150000 and 120000,
            // and a blocked amount of (1500 - 1200) * 100 = 30000.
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
            // The failed hold must leave the switch's available balance exactly as it was read
            // before the request.
            Assert.Equal(decAvailableBefore, SwitchBook("axis-accounts.txt", SMALL_ACCOUNT)[1]);
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objFixture.Form).Contains("Failure Transaction for Transaction Reference No - " + strRef + " : Response Code - 116")));
        }

        [Fact]
        public void FrameWithAnUnknownCodeIsDiscarded()
        {
            string strRef = NewBankRef("UK");
            // A 130-byte frame of zero bytes with code 555555 at offset 0, the reference at 70 and
            // the account at 90. It is written straight to the write queue, bypassing
            // AXISPGRequest.
            byte[] baFrame = new byte[130];
            Encoding.ASCII.GetBytes("555555").CopyTo(baFrame, 0);
            Encoding.ASCII.GetBytes(strRef).CopyTo(baFrame, 70);
            Encoding.ASCII.GetBytes(KNOWN_ACCOUNT).CopyTo(baFrame, 90);
            new OrdrEQueuewriter(PGConfigManager.PG_AXIS_WRITE_QUEUEPATH, MessageFormat.Binary).WriteMessage(baFrame);

            Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objFixture.Form).Contains(
                "Invalid message packet sent, so the packet has been discarded :: Message Code - 555555 :: Transaction Id - " + strRef)));
            // The discarded frame's reference must never appear in axis.log.
            Assert.DoesNotContain(strRef, TestSupport.Records("axis.log"));
        }

        [Fact]
        public void ReplySplitAcrossTwoReadsIsRecorded()
        {
            // Port 0 lets the system pick a free port, which ConnectToTestSwitch reads back from
            // LocalEndpoint.
            TcpListener tlSwitch = new TcpListener(IPAddress.Loopback, 0);
            tlSwitch.Start();
            TcpClient tcSwitch;
            AXISTCPService frmAxis = ConnectToTestSwitch(tlSwitch, out tcSwitch);
            try
            {
                string strRef = NewBankRef("SP");
                byte[] baReply = InquiryReply(strRef);
                // The frame is 4 + 4 + 16 + 178 = 202 bytes. The first 60 bytes stop inside the
                // body, before the response code, so the window must join the two reads into one
                // frame.
                tcSwitch.GetStream().Write(baReply, 0, 60);
                Thread.Sleep(500);
                tcSwitch.GetStream().Write(baReply, 60, baReply.Length - 60);

                DataRow drReply = WaitForBankReply("AXISHOLD", strRef);
                Assert.NotNull(drReply);
                Assert.Equal("000", Convert.ToString(drReply["sResponseCode"]));
                // 120000 is the second balance field that InquiryReply writes.
                Assert.Equal(120000m, Convert.ToDecimal(drReply["nAvailBalance"]));
            }
            finally
            {
                TestSupport.DisconnectFromTestSwitch(frmAxis, tlSwitch, tcSwitch, "AXISHOLD");
            }
        }

        [Fact]
        public void ConnectIsOfferedAgainAfterDisconnectAndConnectsAgain()
        {
            TcpListener tlSwitch = new TcpListener(IPAddress.Loopback, 0);
            tlSwitch.Start();
            TcpClient tcSwitch;
            AXISTCPService frmAxis = ConnectToTestSwitch(tlSwitch, out tcSwitch);
            // After Disconnect, the test's end of the socket is closed too, so the next Connect
            // has to open a new connection on the same listener.
            TestSupport.Control<Button>(frmAxis, "btnDisconnect").PerformClick();
            tcSwitch.Close();
            try
            {
                Assert.True(TestSupport.Control<Button>(frmAxis, "btnConnect").Enabled);
                TestSupport.Control<Button>(frmAxis, "btnConnect").PerformClick();
                tcSwitch = AcceptWindow(tlSwitch);
                string strRef = NewBankRef("RC");
                byte[] baReply = InquiryReply(strRef);
                tcSwitch.GetStream().Write(baReply, 0, baReply.Length);
                Assert.NotNull(WaitForBankReply("AXISHOLD", strRef));
            }
            finally
            {
                TestSupport.DisconnectFromTestSwitch(frmAxis, tlSwitch, tcSwitch, "AXISHOLD");
            }
        }

        [Fact]
        public void AfterAReconnectOnlyTheNewHeartBeatThreadSends()
        {
            int iInterval = PGConfigManager.PG_AXIS_HEARTBEAT_REQUEST_INTERVAL;
            // Heartbeats every 1000 ms for this test only. The previous value is restored in
            // finally.
            TestSupport.SetSetting("PG_AXIS_HEARTBEAT_REQUEST_INTERVAL", "1000");
            TcpListener tlSwitch = new TcpListener(IPAddress.Loopback, 0);
            tlSwitch.Start();
            TcpClient tcSwitch;
            AXISTCPService frmAxis = ConnectToTestSwitch(tlSwitch, out tcSwitch);
            try
            {
                // The link drops (reset) and KeepAlive connects again.
                TestSupport.WaitUntil(() => false, 1500);
                // Zero-second linger makes Close reset the connection instead of closing it
                // gracefully.
                tcSwitch.LingerState = new LingerOption(true, 0);
                tcSwitch.Close();
                tcSwitch = AcceptWindow(tlSwitch);
                // A wait of 3.5 s at one beat a second should give about three frames. If the old
                // heartbeat thread also sent on the new link, the count would exceed the upper
                // bound of 5.
                TestSupport.WaitUntil(() => false, 3500);

                // One heartbeat a second on the new link, one frame each.
                byte[] baRead = new byte[65536];
                // A single Read takes only what has arrived so far, which is enough to count
                // frames.
                int iBytes = tcSwitch.GetStream().Read(baRead, 0, baRead.Length);
                int iFrames = 0;
                // Each frame starts with four ASCII digits giving the length of what follows, so a
                // "0010" prefix moves the index 14 bytes. The i + 4 guard stops at a partial
                // prefix.
                for (int i = 0; i + 4 <= iBytes; i += 4 + Convert.ToInt32(Encoding.ASCII.GetString(baRead, i, 4)))
                {
                    iFrames++;
                }
                Assert.InRange(iFrames, 3, 5);
            }
            finally
            {
                TestSupport.SetSetting("PG_AXIS_HEARTBEAT_REQUEST_INTERVAL", Convert.ToString(iInterval));
                TestSupport.DisconnectFromTestSwitch(frmAxis, tlSwitch, tcSwitch, "AXISHOLD");
            }
        }

        /// <summary>
        /// A second window, connected to a switch that the test plays (the listener), and the
        /// connection it opened there.
        /// </summary>
        private static AXISTCPService ConnectToTestSwitch(TcpListener tlSwitch, out TcpClient tcSwitch)
        {
            AXISTCPService frmAxis = new AXISTCPService();
            frmAxis.Show();
            // Points the window at the test's listener instead of the configured switch.
            TestSupport.Control<TextBox>(frmAxis, "txtPort").Text = Convert.ToString(((IPEndPoint)tlSwitch.LocalEndpoint).Port);
            TestSupport.Control<Button>(frmAxis, "btnConnect").PerformClick();
            tcSwitch = AcceptWindow(tlSwitch);
            return frmAxis;
        }

        /// <summary>
        /// A balance-inquiry reply as the AXIS switch sends it: 4-digit length, MTI, a bitmap ending
        /// in '(', then the reference at 6, the response code "000" at 56 and the balances at 93.
        /// </summary>
        private static byte[] InquiryReply(string strRef)
        {
            // The body is "390000" and the reference, padded to 56, then "000", padded to 93, then
            // three 17-character balances padded to 85, for 178 characters in all. The length
            // prefix is 20 + 178 = 198, "0198", where 20 covers the 4-character MTI and the
            // 16-byte bitmap.
            string strBody = (("390000" + strRef).PadRight(56) + "000").PadRight(93) + "+0000000000150000+0000000000120000+0000000000030000".PadRight(85);
            byte[] baBitmap = new byte[16];
            // Only the first and last bitmap bytes are set. The last, 0x28, is the '(' that the
            // summary names.
            baBitmap[0] = 0xA0;
            baBitmap[15] = 0x28;
            return Encoding.ASCII.GetBytes((20 + strBody.Length).ToString("D4") + "1210").Concat(baBitmap).Concat(Encoding.ASCII.GetBytes(strBody)).ToArray();
        }
    }
}
