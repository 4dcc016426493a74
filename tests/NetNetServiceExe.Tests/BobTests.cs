using System;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Solab.Iso8583;
using Solab.Iso8583.Parsing;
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
            // Only the heartbeat sent at Connect while tests run.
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
    /// BOBTCPService with the requests BOBPGRequest queues: ISO 8583 through the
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

        [Fact]
        public void RepliesSplitAcrossReadsOrReadTogetherAreAllRecorded()
        {
            TcpListener tlSwitch = new TcpListener(IPAddress.Loopback, 0);
            tlSwitch.Start();
            BOBTCPService frmBob = ConnectToTestSwitch(tlSwitch);
            TcpClient tcSwitch = AcceptWindow(tlSwitch);
            try
            {
                string strFirstRef = NewBankRef("S1");
                string strSecondRef = NewBankRef("S2");
                // The first reply split across two writes, the second write ending with a heartbeat
                // reply and a second bank reply.
                byte[] baFirst = Reply("310000.xml", 0x1210, strFirstRef, "000");
                byte[] baRest = baFirst.Skip(30).Concat(Reply("1804.xml", 0x1814, "HB0000000001", "800")).Concat(Reply("310000.xml", 0x1210, strSecondRef, "000")).ToArray();
                tcSwitch.GetStream().Write(baFirst, 0, 30);
                Thread.Sleep(500);
                tcSwitch.GetStream().Write(baRest, 0, baRest.Length);

                DataRow drFirst = WaitForBankReply("BOB", strFirstRef);
                Assert.NotNull(drFirst);
                Assert.Equal(1200m, Convert.ToDecimal(drFirst["nAvailBalance"]));
                Assert.NotNull(WaitForBankReply("BOB", strSecondRef));
            }
            finally
            {
                TestSupport.DisconnectFromTestSwitch(frmBob, tlSwitch, tcSwitch, "BOB");
            }
        }

        [Fact]
        public void AfterAReconnectOneKeepAliveReconnectsTheNextDrop()
        {
            TcpListener tlSwitch = new TcpListener(IPAddress.Loopback, 0);
            tlSwitch.Start();
            BOBTCPService frmBob = ConnectToTestSwitch(tlSwitch);
            TcpClient tcSwitch = AcceptWindow(tlSwitch);
            try
            {
                // Two drops (resets): each is followed by one reconnect, and no more.
                for (int i = 0; i < 2; i++)
                {
                    tcSwitch.LingerState = new LingerOption(true, 0);
                    tcSwitch.Close();
                    tcSwitch = AcceptWindow(tlSwitch);
                    TestSupport.WaitUntil(() => false, 2000);
                }
                Assert.False(tlSwitch.Pending());
            }
            finally
            {
                TestSupport.DisconnectFromTestSwitch(frmBob, tlSwitch, tcSwitch, "BOB");
            }
        }

        /// <summary>A second window, connected to a switch that the test plays (the listener).</summary>
        private static BOBTCPService ConnectToTestSwitch(TcpListener tlSwitch)
        {
            BOBTCPService frmBob = new BOBTCPService();
            frmBob.Show();
            TestSupport.Control<TextBox>(frmBob, "txtPort").Text = Convert.ToString(((IPEndPoint)tlSwitch.LocalEndpoint).Port);
            TestSupport.Control<Button>(frmBob, "btnConnect").PerformClick();
            return frmBob;
        }

        /// <summary>
        /// A reply as the BOB switch sends it (no length header), built with the window's format
        /// file: for 1210 the markers' F2 and F3 and F48 "+1500.00+1200.00", for 1814 a heartbeat's.
        /// </summary>
        private static byte[] Reply(string strFormatFile, int iType, string strRef, string strCode)
        {
            IsoMessage msgReply = ConfigParser.CreateFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BOBFormatFiles", strFormatFile)).NewMessage(iType);
            msgReply.SetValue(3, iType == 0x1210 ? "310000" : "990000", IsoType.NUMERIC, 6);
            msgReply.SetValue(11, strRef, IsoType.ALPHA, 12);
            msgReply.SetValue(39, strCode, IsoType.NUMERIC, 3);
            if (iType == 0x1210)
            {
                msgReply.SetValue(2, "1111111111", IsoType.LLVAR, 0);
                msgReply.SetValue(48, "+1500.00+1200.00", IsoType.LLLVAR, 0);
            }
            else
            {
                msgReply.SetValue(123, "001", IsoType.LLLVAR, 0);
            }
            MemoryStream msReply = new MemoryStream();
            msgReply.Write(msReply, 0, false, "N");
            return msReply.ToArray();
        }
    }
}
