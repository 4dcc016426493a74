using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using FT.GenericBL;
using Xunit;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// Helpers of the tests: the databases through the SQL Server stand-in, the settings the program
    /// has read, the stand-ins' records under run/, a window's controls, and waiting.
    /// </summary>
    internal static class TestSupport
    {
        /// <summary>The folder of this run's state (scripts/env.sh: run/ at the repository root).</summary>
        public static readonly string RunDir = FindRunDir();

        private static string FindRunDir()
        {
            string strDir = AppDomain.CurrentDomain.BaseDirectory;
            while (strDir != null && !Directory.Exists(Path.Combine(strDir, "scripts")))
            {
                strDir = Path.GetDirectoryName(strDir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return Path.Combine(strDir ?? ".", "run");
        }

        /// <summary>
        /// Runs SQL against one database (WebAdmin, PaymentGateway, DPGateway, ODIN) through the SQL
        /// Server stand-in; values are given as name/value pairs ("@a", 1, "@b", "x").
        /// </summary>
        public static DataTable Query(string strCatalog, string strSql, params object[] aoNameValues)
        {
            SqlConnectionStringBuilder objBuilder = new SqlConnectionStringBuilder(GenericConfigManager.WEBADMIN_CONN_STRING);
            objBuilder.InitialCatalog = strCatalog;
            using (SqlConnection conn = new SqlConnection(objBuilder.ConnectionString))
            using (SqlCommand cmd = new SqlCommand(strSql, conn))
            {
                for (int i = 0; i + 1 < aoNameValues.Length; i += 2)
                {
                    cmd.Parameters.AddWithValue((string)aoNameValues[i], aoNameValues[i + 1] ?? DBNull.Value);
                }
                DataTable dt = new DataTable();
                new SqlDataAdapter(cmd).Fill(dt);
                return dt;
            }
        }

        /// <summary>Changes a tbl_Applicationconfig value that this test process has already read.</summary>
        public static void SetSetting(string strKey, string strValue)
        {
            Type typReader = typeof(GenericConfigManager).Assembly.GetType("FT.GenericBL.ApplicationConfigReader");
            object objLazy = typReader.GetField("dictSettings", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var dictSettings = (System.Collections.Generic.Dictionary<string, string>)objLazy.GetType().GetProperty("Value").GetValue(objLazy);
            dictSettings[strKey] = strValue;
        }

        /// <summary>Waits until the condition holds or the time is up; true when it holds.</summary>
        public static bool WaitUntil(Func<bool> fnCondition, int iTimeoutMs = 20000)
        {
            DateTime dtEnd = DateTime.Now.AddMilliseconds(iTimeoutMs);
            while (DateTime.Now < dtEnd)
            {
                Application.DoEvents();
                if (fnCondition())
                {
                    return true;
                }
                Thread.Sleep(100);
            }
            return fnCondition();
        }

        /// <summary>The control of a window by its name (a button to click, a grid to read).</summary>
        public static T Control<T>(Form frm, string strName) where T : Control
        {
            return (T)frm.Controls.Find(strName, true).First();
        }

        /// <summary>The text of every line of a window's list (lstMessage is the log, lstManagers the managers).</summary>
        public static string ListText(Form frm, string strListName = "lstMessage")
        {
            ListView lv = Control<ListView>(frm, strListName);
            return string.Join("\n", lv.Items.Cast<ListViewItem>().Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))));
        }

        /// <summary>The lines a stand-in has recorded in run/&lt;file&gt; ("" when there are none yet).</summary>
        public static string Records(string strFile)
        {
            string strPath = Path.Combine(RunDir, strFile);
            if (!File.Exists(strPath))
            {
                return "";
            }
            using (FileStream fs = new FileStream(strPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader sr = new StreamReader(fs))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>A value as the tests compare it: whole numbers as int, other numbers as double, text as string.</summary>
        public static object Plain(object objValue)
        {
            if (objValue is int || objValue is short || objValue is long)
            {
                return Convert.ToInt32(objValue);
            }
            if (objValue is double || objValue is decimal || objValue is float)
            {
                return Convert.ToDouble(objValue);
            }
            return Convert.ToString(objValue);
        }

        /// <summary>The text's ASCII bytes as hex, as the ODIN stand-in records packets.</summary>
        public static string AsciiHex(string strText)
        {
            return BitConverter.ToString(Encoding.ASCII.GetBytes(strText)).Replace("-", "");
        }

        /// <summary>How many times the part stands in the text.</summary>
        public static int Occurrences(string strText, string strPart)
        {
            int iCount = 0;
            for (int i = strText.IndexOf(strPart); i >= 0; i = strText.IndexOf(strPart, i + 1))
            {
                iCount++;
            }
            return iCount;
        }

        /// <summary>The shipped manager (db/WebAdmin.sql, the ODIN stand-in on 19001), version 10.0.0.5.</summary>
        public const string SHIPPED_MANAGER_IP = "127.0.0.1";
        /// <summary>IN = 2 for the shipped manager's version (MANAGER_VERSION_INTEGRATED_10X_LIST).</summary>
        private const int SHIPPED_MANAGER_IN = 2;

        /// <summary>
        /// The bytes the manager gets for a limit packet (13000 packet bytes 50..len-30, in hex): the code at
        /// 7, member at 24+IN, client at 40+IN, amount at 56+IN, periodicity at 60+IN.
        /// </summary>
        public static string ForwardedHex(string strUser, string strGroup, int iAmount, int iPeriodicity)
        {
            byte[] baExpected = new byte[64 + SHIPPED_MANAGER_IN];
            BitConverter.GetBytes((short)13000).CopyTo(baExpected, 7);
            Encoding.ASCII.GetBytes(strUser).CopyTo(baExpected, 24 + SHIPPED_MANAGER_IN);
            Encoding.ASCII.GetBytes(strGroup).CopyTo(baExpected, 40 + SHIPPED_MANAGER_IN);
            BitConverter.GetBytes(iAmount).CopyTo(baExpected, 56 + SHIPPED_MANAGER_IN);
            BitConverter.GetBytes(iPeriodicity).CopyTo(baExpected, 60 + SHIPPED_MANAGER_IN);
            return BitConverter.ToString(baExpected).Replace("-", "");
        }

        /// <summary>Waits until the shipped manager is logged in (WebAdmin sStatus "0", as the window checks).</summary>
        public static void WaitForManagerConnected()
        {
            Assert.True(TestSupport.WaitUntil(() => Convert.ToString(TestSupport.Query("WebAdmin", "Exec stp_GetManagerStatus @ip", "@ip", SHIPPED_MANAGER_IP).Rows[0]["sStatus"]) == "0"), "manager not connected");
        }

        /// <summary>The reference's flag for the periodicity in PaymentGateway, "" when none is set.</summary>
        public static string PeriodicityFlag(string strRef, int iPeriodicity)
        {
            DataTable dt = Query("PaymentGateway", "SELECT sStatusFlag FROM tbl_PGBankRequestPeriodicity WHERE sTxnRefNo = @r AND nPeriodicity = @p", "@r", strRef, "@p", (long)iPeriodicity);
            return dt.Rows.Count == 0 ? "" : Convert.ToString(dt.Rows[0][0]);
        }

        /// <summary>A database's allocation rows of a reference (PaymentGateway, or ODIN: the manager's).</summary>
        public static object[][] Allocations(string strCatalog, string strRef)
        {
            return Query(strCatalog, "SELECT nProductId, sUserId, nAmount, sMode, sEnteredBy, sGroupId FROM tbl_PGFundAllocationRequest WHERE sTxnRefNo = @r ORDER BY nId", "@r", strRef)
                .Rows.Cast<DataRow>().Select(dr => dr.ItemArray.Select(Plain).ToArray()).ToArray();
        }

        /// <summary>A 12-character reference (the switches' replies carry 12), new for every call.</summary>
        public static string NewBankRef(string strPrefix)
        {
            return strPrefix + (DateTime.Now.Ticks / 10000 % 10000000000L).ToString("D10");
        }

        /// <summary>The bank's request row once the switch's reply is in it, or null.</summary>
        public static DataRow WaitForBankReply(string strBankId, string strRef)
        {
            DataRow drRow = null;
            WaitUntil(() =>
            {
                DataTable dt = Query("PaymentGateway", "SELECT * FROM tbl_PGBOBRequest WHERE sBankId = @b AND sTxnRefNo = @r AND bResponseRecd", "@b", strBankId, "@r", strRef);
                drRow = dt.Rows.Count > 0 ? dt.Rows[0] : null;
                return drRow != null;
            });
            return drRow;
        }

        /// <summary>
        /// The next connection a window opens to a switch the test plays (at most 15 s), waiting
        /// as WaitUntil does, so the window's log lines are taken meanwhile.
        /// </summary>
        public static TcpClient AcceptWindow(TcpListener tlSwitch)
        {
            Assert.True(WaitUntil(() => tlSwitch.Pending(), 15000), "the window did not connect");
            return tlSwitch.AcceptTcpClient();
        }

        /// <summary>
        /// Disconnects a second bank window from the switch the test plays and records the bank's
        /// link as the shared window left it (up).
        /// </summary>
        public static void DisconnectFromTestSwitch(Form frmBank, TcpListener tlSwitch, TcpClient tcSwitch, string strBankId)
        {
            Control<Button>(frmBank, "btnDisconnect").PerformClick();
            frmBank.Hide();
            tcSwitch.Close();
            tlSwitch.Stop();
            Query("PaymentGateway", "Exec stp_PGUpdateBOBConnectionDetails @b, @s", "@b", strBankId, "@s", true);
        }

        /// <summary>
        /// A switch stand-in's book line of an account (run/axis-accounts.txt: { ledger, available };
        /// run/bob-accounts.txt: { available, blocked }, blocked 0 when absent), in rupees.
        /// </summary>
        public static decimal[] SwitchBook(string strFile, string strAccount)
        {
            string[] astrParts = Records(strFile).Split('\n').First(l => l.StartsWith(strAccount + ",")).Trim().Split(',');
            return new[] { decimal.Parse(astrParts[1], CultureInfo.InvariantCulture), astrParts.Length > 2 ? decimal.Parse(astrParts[2], CultureInfo.InvariantCulture) : 0m };
        }

        /// <summary>Writes a message to a queue as the site and the login flow do: a raw ASCII body.</summary>
        public static void SendText(string strQueuePath, string strBody)
        {
            using (System.Messaging.MessageQueue mq = new System.Messaging.MessageQueue(strQueuePath))
            using (System.Messaging.Message msg = new System.Messaging.Message())
            {
                msg.BodyStream = new MemoryStream(Encoding.ASCII.GetBytes(strBody));
                mq.Send(msg);
            }
        }
    }
}
