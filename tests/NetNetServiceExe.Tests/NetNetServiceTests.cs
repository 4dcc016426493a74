/*
 * Each test queues 13000 fund-allocation packets through PGDeposit onto the queue the shared
 * NetNetService window reads. It then checks three results: the bytes in the manager's
 * odin-packets.txt record, the periodicity flag in PaymentGateway, and the allocation rows in the
 * ODIN database. NewRef gives every request a distinct reference, so rows from different tests
 * never collide in the shared databases. Tests that need another manager copy the shipped row
 * under a new key, run the window's LoadSettings for that row alone through LoadManager, and
 * delete the row in finally. ForwardedHex, PeriodicityFlag, Allocations, Occurrences and
 * SHIPPED_MANAGER_IP come from TestSupport through the static using.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using FT.GenericBL;
using Xunit;
using static NetNetServiceExe.Tests.TestSupport;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// NetNetService: fund-allocation packets that PGDeposit queues go through the started
    /// window's SendData to the ODIN manager stand-in, with the request flags in PaymentGateway and
    /// the allocation rows in the manager's database; then the branches that hold a packet back.
    /// </summary>
    [Collection("NetNetService")]
    public class NetNetServiceTests
    {
        /// <summary>The shipped manager's version (ODIN stp_GetUserManagerVersion).</summary>
        private const string MANAGER_VERSION = "10.0.0.5";
        /// <summary>
        /// Every queued packet carries this periodicity, and every flag lookup uses it, so the row
        /// checked is the one the packet sets.
        /// </summary>
        private const int PERIODICITY = 3;
        /// <summary>
        /// Passed to PGDeposit; the manager records forwarded packets as code=13000.
        /// </summary>
        private const short FUND_ALLOCATION_CODE = 13000;

        private readonly NetNetServiceFixture objFixture;

        public NetNetServiceTests(NetNetServiceFixture objpFixture)
        {
            objFixture = objpFixture;
        }

        [Fact]
        public void QueuedFundAllocationReachesTheOdinManagerAndIsFlagged()
        {
            // Green in the first cell marks a logged-in manager; waiting for it keeps the packet
            // from arriving before the link is up.
            ListViewItem lviManager = ManagerRow(SHIPPED_MANAGER_IP);
            Assert.True(TestSupport.WaitUntil(() => lviManager.SubItems[0].BackColor == Color.Green));

            string strRef = NewRef("A");
            SeedRequest(strRef, "N");
            // The amount goes in CashCollateral and comes back in the allocation row.
            QueuePacket(SHIPPED_MANAGER_IP, strRef, "PGUSER1", "PGGRP1", 150000);

            // The manager gets bytes 50..len-30: the queue header and the trailing reference and
            // flag are cut.
            string strHex = ForwardedHex("PGUSER1", "PGGRP1", 150000, PERIODICITY);
            // The flag is set only after forwarding, so once it reads Y the record file should
            // already hold the packet.
            Assert.True(TestSupport.WaitUntil(() => PeriodicityFlag(strRef, PERIODICITY) == "Y"), "flag not set to Y");
            Assert.Contains("code=13000 length=66 hex=" + strHex, TestSupport.Records("odin-packets.txt"));

            // One allocation row: a count of 1, the dealer, the amount read back as a double, the
            // source PG, then dealer and group again.
            Assert.Equal(new[] { new object[] { 1, "PGUSER1", 150000d, "PG", "PGUSER1", "PGGRP1" } }, Allocations("ODIN", strRef));
        }

        [Fact]
        public void RequestsAlreadyDoneAreSkipped()
        {
            // Four distinct references; each prefix letter shows which case the reference belongs
            // to.
            string strRefSent = NewRef("S");
            string strRefDone = NewRef("Y");
            string strRefDown = NewRef("E");
            string strRefLast = NewRef("L");
            // Seeded flags: N for the two packets that should be sent, Y for one already done, E
            // for one taken while the service was down.
            SeedRequest(strRefSent, "N");
            SeedRequest(strRefDone, "Y");
            SeedRequest(strRefDown, "E");
            SeedRequest(strRefLast, "N");

            // The first packet goes through and sets its flag, so the same packet again is skipped.
            QueuePacket(SHIPPED_MANAGER_IP, strRefSent, "PGUSER2", "PGGRP2", 1000);
            // The same reference a second time; its flag is already Y from the first packet, so
            // this one must not be forwarded.
            QueuePacket(SHIPPED_MANAGER_IP, strRefSent, "PGUSER2", "PGGRP2", 1000);
            QueuePacket(SHIPPED_MANAGER_IP, strRefDone, "PGUSER3", "PGGRP3", 2000);
            QueuePacket(SHIPPED_MANAGER_IP, strRefDown, "PGUSER4", "PGGRP4", 3000);
            // One queue, one reader: when the last packet has arrived the others were handled.
            QueuePacket(SHIPPED_MANAGER_IP, strRefLast, "PGUSER5", "PGGRP5", 4000);
            // The wait is only on the last packet; the single reader takes the queue in order, so
            // the earlier four are settled by then.
            Assert.True(TestSupport.WaitUntil(() => PeriodicityFlag(strRefLast, PERIODICITY) == "Y"), "last packet not forwarded");

            string strRecords = TestSupport.Records("odin-packets.txt");
            // Exactly one forwarded copy, although two were queued.
            Assert.Equal(1, Occurrences(strRecords, ForwardedHex("PGUSER2", "PGGRP2", 1000, PERIODICITY)));
            Assert.DoesNotContain(ForwardedHex("PGUSER3", "PGGRP3", 2000, PERIODICITY), strRecords);
            Assert.DoesNotContain(ForwardedHex("PGUSER4", "PGGRP4", 3000, PERIODICITY), strRecords);
            Assert.Equal(1, Allocations("ODIN", strRefSent).Length);
            Assert.Equal(0, Allocations("ODIN", strRefDone).Length);
            Assert.Equal(0, Allocations("ODIN", strRefDown).Length);
            // An empty result means no periodicity row was ever written; seeded requests start
            // with none.
            Assert.Equal("", PeriodicityFlag(strRefDone, PERIODICITY));
            Assert.Equal("", PeriodicityFlag(strRefDown, PERIODICITY));
            // The E request is skipped with its own log line naming the reference.
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objFixture.Form).Contains("PG Transaction for the Reference No: " + strRefDown + " ignored, as it was done when service was not up")));
        }

        [Fact]
        public void PacketForAnUnknownManagerIsDroppedWithARedLine()
        {
            string strRef = NewRef("U");
            SeedRequest(strRef, "N");
            // The manager field holds a key that no row in the loaded settings has.
            QueuePacket("odin-unknown", strRef, "PGUSER6", "PGGRP6", 5000);

            string strLine = "odin-unknown : Manager IP in the packet data does not match with the managers in Odin Manager Settings table";
            Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objFixture.Form).Contains(strLine)));
            // The matching log item is found so its colour can be checked.
            ListViewItem lviLine = TestSupport.Control<ListView>(objFixture.Form, "lstMessage").Items.Cast<ListViewItem>().First(i => i.Text.Contains(strLine));
            Assert.Equal(Color.Red, lviLine.ForeColor);
            // A dropped packet leaves no record, no allocation and no periodicity row.
            Assert.DoesNotContain(ForwardedHex("PGUSER6", "PGGRP6", 5000, PERIODICITY), TestSupport.Records("odin-packets.txt"));
            Assert.Equal(0, Allocations("ODIN", strRef).Length);
            Assert.Equal("", PeriodicityFlag(strRef, PERIODICITY));
        }

        [Fact]
        public void PacketWaitsInPendingWhileTheManagerIsDownAndGoesOnceItIsBack()
        {
            // A second manager of its own: an ODIN stand-in on a free port, logged in to through
            // LoadSettings, then stopped and started again while a packet for it is queued.
            string strKey = "odin-pending";
            // A port the OS picked as free, so the extra manager process does not clash with the
            // shipped one on 19001.
            int iPort = FreePort();
            // A separate record directory keeps this manager's packets apart from the shipped
            // manager's record file.
            string strRecordsDir = Path.Combine(TestSupport.RunDir, "odin-pending");
            Directory.CreateDirectory(strRecordsDir);
            // The record file starts empty, so anything read later comes from this run.
            File.WriteAllText(Path.Combine(strRecordsDir, "odin-packets.txt"), "");
            CheckBox chkLog = TestSupport.Control<CheckBox>(objFixture.Form, "chkLogEnabled");
            // The form is shared by the whole collection, so the box's state is saved here and
            // restored in finally.
            bool bLogWasChecked = chkLog.Checked;
            Process prcOdin = null;
            try
            {
                prcOdin = StartOdin(iPort, strRecordsDir);
                // Ten reconnect attempts with a delay of 1 let the window reach the restarted
                // process within the 40-second wait below.
                AddManagerRow(strKey, iPort, "PGDEALER", false, 10, 1);
                LoadManager(strKey);
                Assert.True(TestSupport.WaitUntil(() => ManagerRow(strKey).SubItems[0].BackColor == Color.Green), "not logged in");

                // WaitForExit makes sure the port is closed before the drop is checked.
                prcOdin.Kill();
                prcOdin.WaitForExit();
                // A connection status of 1 in the settings row marks the link as down.
                Assert.True(TestSupport.WaitUntil(() => ConnectionStatus(strKey) == "1"), "link drop not recorded");

                // The box now changes the logging at run time.
                chkLog.Checked = true;
                string strRef = NewRef("P");
                SeedRequest(strRef, "N");
                QueuePacket(strKey, strRef, "PGUSER7", "PGGRP7", 6000);
                // With no connection, the packet goes back onto the queue rather than being
                // dropped.
                Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objFixture.Form).Contains(strKey + " : Packet re-written to MessageQueue as connection to ODIN Manager is not available")));
                // Still no periodicity row while the packet waits.
                Assert.Equal("", PeriodicityFlag(strRef, PERIODICITY));

                // Restarted on the same port and record directory, so the saved settings row still
                // points at it.
                prcOdin = StartOdin(iPort, strRecordsDir);
                string strHex = ForwardedHex("PGUSER7", "PGGRP7", 6000, PERIODICITY);
                // A long wait, because the window must reconnect and then read the re-queued
                // packet again.
                Assert.True(TestSupport.WaitUntil(() => PeriodicityFlag(strRef, PERIODICITY) == "Y", 40000), "pending packet not forwarded");
                Assert.Contains("hex=" + strHex, File.ReadAllText(Path.Combine(strRecordsDir, "odin-packets.txt")));
                // Status 0 once the link is back.
                Assert.Equal("0", ConnectionStatus(strKey));
                Assert.Equal(1, Allocations("ODIN", strRef).Length);
            }
            finally
            {
                // Restore, then stop the process if a failed assertion left it running, then
                // remove the extra settings row.
                chkLog.Checked = bLogWasChecked;
                if (prcOdin != null && !prcOdin.HasExited)
                {
                    prcOdin.Kill();
                }
                TestSupport.Query("WebAdmin", "DELETE FROM tbl_OdinManagerSettings WHERE sManagerIP = @ip", "@ip", strKey);
            }
        }

        [Fact]
        public void RefusedLoginIsRecordedAndNotRetried()
        {
            string strKey = "odin-wrong-password";
            try
            {
                // The shipped ODIN stand-in with the password "sa"; three reconnect attempts in the
                // row, and a refusal must use none of them.
                AddManagerRow(strKey, 19001, "PGWRONGPWD", true, 3, 1);
                LoadManager(strKey);

                DataRow dr = TestSupport.Query("WebAdmin", "SELECT sConnectionStatus, sErrorMessage FROM tbl_OdinManagerSettings WHERE sManagerIP = @ip", "@ip", strKey).Rows[0];
                // A refusal still sets status 1 and stores the manager's error text in the row.
                Assert.Equal("1", Convert.ToString(dr[0]));
                Assert.Equal("LOGIN/PASSWORD INCORRECT", Convert.ToString(dr[1]));
                Assert.True(TestSupport.WaitUntil(() => ManagerRow(strKey).SubItems[0].BackColor == Color.Red));
                Assert.True(TestSupport.WaitUntil(() => TestSupport.ListText(objFixture.Form).Contains(strKey + " : Login refused by ODIN Manager for PGWRONGPWD : LOGIN/PASSWORD INCORRECT")));
                // The stand-in saw one login from this dealer, refused.
                string[] astrLogins = TestSupport.Records("odin.log").Split('\n').Where(l => l.Contains(" login code ") && l.Contains("dealer=PGWRONGPWD ")).ToArray();
                // A single login line proves the three reconnect attempts were not used after the
                // refusal.
                Assert.Single(astrLogins);
                Assert.EndsWith("refused", astrLogins[0].Trim());
            }
            finally
            {
                // Removed even on failure, so later loads of the settings see only the shipped
                // manager.
                TestSupport.Query("WebAdmin", "DELETE FROM tbl_OdinManagerSettings WHERE sManagerIP = @ip", "@ip", strKey);
            }
        }

        #region Helpers
        /// <summary>A reference of at most 20 characters, new for every call.</summary>
        private static string NewRef(string strPrefix)
        {
            // The 2 ms sleep moves the millisecond field between calls; NewRef("A") at day 05,
            // 14:03:22.123 gives NNA05140322123, 14 characters.
            Thread.Sleep(2);
            return "NN" + strPrefix + DateTime.Now.ToString("ddHHmmssfff");
        }

        /// <summary>A PaymentGateway bank request with the given flag and no periodicity rows yet.</summary>
        private static void SeedRequest(string strRef, string strFlag)
        {
            // AXISHOLD is the bank id; the test class name in source and entered-by marks these
            // rows as seeded.
            TestSupport.Query("PaymentGateway", "INSERT INTO tbl_PGBankRequest (sTxnRefNo, sAuthStatus, sBankId, sSource, sEnteredBy) VALUES (@r, @f, @b, @s, @e)",
                "@r", strRef, "@f", strFlag, "@b", "AXISHOLD", "@s", "NetNetServiceTests", "@e", "NetNetServiceTests");
        }

        /// <summary>One 13000 packet on NetNetService's queue, written by PGDeposit as the fund jobs do.</summary>
        private static void QueuePacket(string strManagerIP, string strRef, string strUser, string strGroup, long lAmount)
        {
            // Writes to the same PG_MSMQ_PATH queue the fund jobs use, with the 13000 code.
            PGDeposit objDeposit = new PGDeposit(PGConfigManager.PG_MSMQ_PATH, FUND_ALLOCATION_CODE);
            tagDepositStruct objEntry = new tagDepositStruct();
            objEntry.DealerId = strUser;
            objEntry.GroupId = strGroup;
            objEntry.CashCollateral = lAmount;
            objEntry.Periodicity = PERIODICITY;
            objEntry.ManagerId = strManagerIP;
            objEntry.ManagerVersion = MANAGER_VERSION;
            objEntry.TransactionId = strRef;
            // The flag in the packet is left empty; the flag that decides whether a packet is
            // skipped is the seeded one in tbl_PGBankRequest.
            objEntry.RequestStatusFlag = "";
            objDeposit.Add(objEntry);
            // SendDataToOMS reports success as a bool; false would mean nothing was queued.
            Assert.True(objDeposit.SendDataToOMS());
        }

        /// <summary>The manager's row in the window's manager list.</summary>
        private ListViewItem ManagerRow(string strManagerIP)
        {
            // LastOrDefault takes the newest list item for the address, since the list can hold
            // more than one for the same key; it returns null when there is none.
            return TestSupport.Control<ListView>(objFixture.Form, "lstManagers").Items.Cast<ListViewItem>().LastOrDefault(i => i.SubItems[1].Text == strManagerIP);
        }

        private static string ConnectionStatus(string strManagerIP)
        {
            // Rows[0] throws if no settings row exists for the address.
            return Convert.ToString(TestSupport.Query("WebAdmin", "SELECT sConnectionStatus FROM tbl_OdinManagerSettings WHERE sManagerIP = @ip", "@ip", strManagerIP).Rows[0][0]);
        }

        /// <summary>
        /// A manager row like the shipped one, under another key, reached at 127.0.0.1:iPort with the
        /// given dealer; with bWrongPassword its login password is the shipped database password
        /// ("sa", encrypted as the settings keep it) instead of the manager's.
        /// </summary>
        private static void AddManagerRow(string strKey, int iPort, string strDealer, bool bWrongPassword, int iReconnectAttempts, int iReconnectDelay)
        {
            DataRow drShipped = TestSupport.Query("WebAdmin", "SELECT sPassword, sDBPassword FROM tbl_OdinManagerSettings WHERE sManagerIP = @ip", "@ip", SHIPPED_MANAGER_IP).Rows[0];
            // Column 1 is sDBPassword, column 0 is sPassword; both are kept encrypted, so the copy
            // needs no re-encryption.
            string strEncrypted = Convert.ToString(drShipped[bWrongPassword ? 1 : 0]);
            // INSERT ... SELECT copies the shipped row's other columns and overrides the key,
            // mapped IP, port, reconnect values, dealer, both password columns and the active
            // flag.
            TestSupport.Query("WebAdmin",
                "INSERT INTO tbl_OdinManagerSettings (sManagerIP, sMappedManagerIP, sPort, sReadQueuePath, sErrorLogPath, sReconnectAttempt, sReconnectDelay, " +
                "sKeepAliveDelay, sKeepAlive, sDealerId, sGroupId, sPassword, sNewpassword, sLoginCode, sVersion, sUserType, sEncryptionKey1, sEncryptionKey3, sActive, " +
                "sDBIP, sDBName, sDBLoginId, sDBPassword) " +
                "SELECT @key, @mapped, @port, sReadQueuePath, sErrorLogPath, @attempts, @delay, sKeepAliveDelay, sKeepAlive, @dealer, sGroupId, @pwd, @pwd, " +
                "sLoginCode, sVersion, sUserType, sEncryptionKey1, sEncryptionKey3, 'Y', sDBIP, sDBName, sDBLoginId, sDBPassword " +
                "FROM tbl_OdinManagerSettings WHERE sManagerIP = @shipped",
                "@key", strKey, "@mapped", SHIPPED_MANAGER_IP, "@port", iPort, "@attempts", iReconnectAttempts, "@delay", iReconnectDelay,
                "@dealer", strDealer, "@pwd", strEncrypted, "@shipped", SHIPPED_MANAGER_IP);
        }

        /// <summary>
        /// Runs the window's own LoadSettings (the login and reconnect passes of Start) for that one
        /// row, then puts back the settings Start loaded.
        /// </summary>
        private void LoadManager(string strKey)
        {
            DataTable dtAll = TestSupport.Query("WebAdmin", "Exec stp_GetOdinManagerSettings");
            // Clone copies only the schema; ImportRow then adds just the rows for this key.
            DataTable dtOne = dtAll.Clone();
            foreach (DataRow dr in dtAll.Rows.Cast<DataRow>().Where(r => Convert.ToString(r["sManagerIP"]) == strKey))
            {
                dtOne.ImportRow(dr);
            }
            // The table Start loaded is kept so it can be put back.
            DataTable dtStarted = NetNetService.dsNetNetServiceConfig.Tables[0];
            try
            {
                // LoadSettings reads the static table, so the swap makes it handle only the new
                // row.
                NetNetService.dsNetNetServiceConfig.Tables.Clear();
                NetNetService.dsNetNetServiceConfig.Tables.Add(dtOne);
                objFixture.Form.LoadSettings();
            }
            finally
            {
                // Put back in finally, so the shared form keeps its started settings even if
                // LoadSettings throws.
                NetNetService.dsNetNetServiceConfig.Tables.Clear();
                NetNetService.dsNetNetServiceConfig.Tables.Add(dtStarted);
            }
        }

        private static int FreePort()
        {
            // Port 0 makes the OS assign a free port; it is read and then released for the manager
            // process.
            TcpListener objListener = new TcpListener(IPAddress.Loopback, 0);
            objListener.Start();
            int iPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
            objListener.Stop();
            return iPort;
        }

        /// <summary>Starts the project's ODIN stand-in on the port (password odin123) and waits until it listens.</summary>
        private static Process StartOdin(int iPort, string strRecordsDir)
        {
            // The process's DLL path is built from the parent of RunDir.
            string strStandIns = Path.Combine(Path.GetDirectoryName(TestSupport.RunDir), "stubs", "StandIns", "bin", "Debug", "net10.0", "StandIns.dll");
            ProcessStartInfo psi = new ProcessStartInfo("dotnet", "\"" + strStandIns + "\" odin --port " + iPort + " --password odin123 --records \"" + strRecordsDir + "\"");
            psi.UseShellExecute = false;
            // Both streams are redirected and read asynchronously; error output is drained with an
            // empty handler so its pipe cannot fill and block the child.
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            ManualResetEvent mreListening = new ManualResetEvent(false);
            Process prc = new Process();
            prc.StartInfo = psi;
            // The event is set on the first output line containing "listening".
            prc.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) mreListening.Set(); };
            prc.ErrorDataReceived += (s, e) => { };
            prc.Start();
            prc.BeginOutputReadLine();
            prc.BeginErrorReadLine();
            // Up to 30 seconds for the process to report it is listening; after that the test
            // fails.
            Assert.True(mreListening.WaitOne(30000), "ODIN stand-in not listening on " + iPort);
            return prc;
        }
        #endregion
    }
}
