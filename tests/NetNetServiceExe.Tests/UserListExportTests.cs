/*
 * Tests the UserListExport window's Export All. Each test inserts users into WebAdmin, points the
 * CSV_FOLDER_PATH setting at a folder unique to the test, clicks the button, and waits for the
 * background run to finish. It then checks the window's log and message text, the CSV written in a
 * new subfolder, and the zip made from it. SetSetting changes a setting the process has already
 * read, so Dispose puts the old value back, deletes the users by their run-id prefix, and removes
 * the folder. xUnit creates one instance per test, so each test gets its own run id and folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using FT.Crypto;
using FT.GenericBL;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// The UserListExport window's Export All: the CHIEF users from WebAdmin (stp_WAGetUserDetailsForExport)
    /// written as UserList.csv with readable phone, mobile and e-mail, and zipped in the same folder.
    /// </summary>
    public class UserListExportTests : IDisposable
    {
        #region Fields
        /// <summary>
        /// This is read when the instance is built, before any test calls SetSetting, so Dispose
        /// can restore the value the process had.
        /// </summary>
        private readonly string strOldCsvFolder = ConfigManager.CSV_FOLDER_PATH;
        private readonly string strRoot = "./UserListExportTests_" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// User ids are "T" + this id + a type letter, for example "T103015123C", and Dispose
        /// removes them with the LIKE pattern "T103015123%".
        /// </summary>
        private readonly string strRunId = DateTime.Now.ToString("HHmmssfff");
        #endregion

        public void Dispose()
        {
            TestSupport.SetSetting("CSV_FOLDER_PATH", strOldCsvFolder);
            TestSupport.Query("WebAdmin", "DELETE FROM tbl_WAUserDetails WHERE sUserId LIKE @prefix", "@prefix", "T" + strRunId + "%");
            if (Directory.Exists(strRoot))
            {
                Directory.Delete(strRoot, true);
            }
        }

        [Fact]
        public void ExportAllWritesTheChiefUsersToCsvAndZipWithReadablePhones()
        {
            // A CHIEF user and a DEALER user are inserted; only the CHIEF user must appear in the
            // export.
            AddUser("T" + strRunId + "C", "CHIEF", "+91 22 6100 7001", "9870070001", "test.chief@example.com");
            AddUser("T" + strRunId + "D", "DEALER", "+91 22 6100 7002", "9870070002", "test.dealer@example.com");
            TestSupport.SetSetting("CSV_FOLDER_PATH", strRoot);

            string strLog = ExportAll();

            Assert.Contains("Fetching data from database...", strLog);
            Assert.Contains("CSV file created - ", strLog);
            Assert.Contains("Zip file created successfully...", strLog);
            // The export creates exactly one subfolder under the root, and Single fails if there
            // are none or several.
            string strFolder = Directory.GetDirectories(strRoot).Single();
            string strCsv = File.ReadAllText(Path.Combine(strFolder, "UserList.csv"));
            string[] astrLines = strCsv.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("UserId,UserName,GroupId,Phone,Mobile,Email,Status,CreatedOn", astrLines[0]);
            // Only one CSV line may start with this run's prefix, which proves the DEALER user was
            // left out; CreatedOn is not compared because it comes from the insert.
            Assert.StartsWith("T" + strRunId + "C,Test User,TGRP,+91 22 6100 7001,9870070001,test.chief@example.com,Active,",
                astrLines.Single(s => s.StartsWith("T" + strRunId)));
            // This row was not inserted by the test and must already be in WebAdmin with readable
            // contact fields.
            Assert.Contains("CH001,Asha Mehta,CHGRP1,022-40001001,9820011001,asha.mehta@example.com,Active,15/01/2024 10:00:00", astrLines);
            Assert.DoesNotContain("DL001", strCsv);

            // The zip is named after its own subfolder and sits inside it.
            string strZip = Path.Combine(strFolder, Path.GetFileName(strFolder) + ".zip");
            Assert.Equal("File exported successfully - " + strRoot + "\\" + Path.GetFileName(strFolder) + "\\" + Path.GetFileName(strZip), strMessage);
            using (ZipFile objZip = new ZipFile(strZip))
            {
                // The archive holds a single entry, and its UTF-8 text must equal the CSV on disk
                // exactly.
                ZipEntry objEntry = objZip.Cast<ZipEntry>().Single();
                Assert.Equal("UserList.csv", objEntry.Name);
                using (StreamReader sr = new StreamReader(objZip.GetInputStream(objEntry), Encoding.UTF8))
                {
                    Assert.Equal(strCsv, sr.ReadToEnd());
                }
            }
        }

        [Fact]
        public void ExportAllToAFolderThatCannotBeWrittenReportsTheErrorAndWritesNothing()
        {
            // A folder under a regular file cannot be created, even by root.
            Directory.CreateDirectory(strRoot);
            string strFile = Path.GetFullPath(Path.Combine(strRoot, "file"));
            File.WriteAllText(strFile, "");
            // This path has a regular file as its parent, so the export's folder cannot be created
            // there.
            TestSupport.SetSetting("CSV_FOLDER_PATH", strFile + "/x");

            string strLog = ExportAll();

            Assert.Contains("Error occurred while zipping the file...", strLog);
            Assert.DoesNotContain("CSV file created", strLog);
            Assert.DoesNotContain("User List Export completed successfully...", strLog);
            Assert.Equal("", strMessage);
            // The root still holds only the blocking file, so neither the CSV nor the zip was
            // written anywhere under it.
            Assert.Equal(new[] { strFile }, Directory.GetFileSystemEntries(strRoot).Select(Path.GetFullPath).ToArray());
        }

        #region Helpers
        /// <summary>
        /// ExportAll sets this from txtMessage before it returns, and the tests compare it
        /// afterwards.
        /// </summary>
        private string strMessage;

        /// <summary>Adds a WebAdmin user whose phone, mobile and e-mail are compressed as FT.Crypto compresses them.</summary>
        private static void AddUser(string strUserId, string strUserType, string strPhone, string strMobile, string strEmail)
        {
            // The contact fields are stored as FULL-mode compressed bytes, so the expected plain
            // values in the CSV show that the export decompresses them.
            GZipCompressor objCompressor = new GZipCompressor(GZipCompressor.CompressMode.FULL);
            TestSupport.Query("WebAdmin", "INSERT INTO tbl_WAUserDetails (sUserId, sUserName, sUserType, sGroupId, bPhone, bMobile, bEmail) " +
                "VALUES (@id, 'Test User', @type, 'TGRP', @phone, @mobile, @email)",
                "@id", strUserId, "@type", strUserType,
                "@phone", objCompressor.Compress(Encoding.UTF8.GetBytes(strPhone)),
                "@mobile", objCompressor.Compress(Encoding.UTF8.GetBytes(strMobile)),
                "@email", objCompressor.Compress(Encoding.UTF8.GetBytes(strEmail)));
        }

        /// <summary>Opens the window, presses Export All, waits for the run to end; returns the log list.</summary>
        private string ExportAll()
        {
            using (UserListExport frm = new UserListExport())
            {
                // Show raises Load, which switches the check off, so the check is switched back on
                // only after Show.
                frm.Show();
                // Load turns the check off for the process; on, as by default, the worker task's
                // changes to the window must go through Invoke.
                Control.CheckForIllegalCrossThreadCalls = true;
                try
                {
                    Button btnExportAll = TestSupport.Control<Button>(frm, "btnExportAll");
                    btnExportAll.PerformClick();
                    // Waits up to 20 s until the button is enabled again and the log shows both
                    // the fetch and either completion or an error.
                    Assert.True(TestSupport.WaitUntil(() => btnExportAll.Enabled && TestSupport.ListText(frm).Contains("Fetched data from database successfully...")
                        && (TestSupport.ListText(frm).Contains("User List Export completed successfully...") || TestSupport.ListText(frm).Contains("Error occurred"))));
                    // The condition never holds, so this just pumps messages for 300 ms, letting
                    // late updates made through Invoke reach the window.
                    TestSupport.WaitUntil(() => false, 300);
                    strMessage = TestSupport.Control<TextBox>(frm, "txtMessage").Text;
                    return TestSupport.ListText(frm);
                }
                finally
                {
                    // This puts the check back to what Load set, so windows opened later in the
                    // process behave as the program runs them.
                    Control.CheckForIllegalCrossThreadCalls = false;
                }
            }
        }
        #endregion
    }
}
