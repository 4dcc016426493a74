/*
 * Exports the user list to CSV files and bundles them into one ZIP archive, showing progress and
 * status lines in a form. Clicking Export All runs ExportData on a long-running task; it fetches
 * one DataSet, and ExporToZIP writes each table through CreateCSV into a timestamped folder and
 * then zips that folder. Worker code changes controls through Invoke, and status lines go through
 * PublishLog, which adds them at the top of the list view. UserListExport_Load must run before
 * either button is used, since it creates the CancellationTokenSource both handlers rely on.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Practices.EnterpriseLibrary.Data;
using FT.GenericBL;
using FT.UserBL;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;

namespace NetNetServiceExe
{
    public partial class UserListExport : System.Windows.Forms.Form
    {
        #region Variable Declaration

        //Form level database instance variables
        Database dbWebAdmin;
        //Variable to determine whether the process should be continued
        private bool bProcessRequest;
        // CancellationTokenSource used to cancel tasks
        private System.Threading.CancellationTokenSource cancelTokensrc;
        //Form level log event raise variable
        public static string strLogEnabled = "N";

        #endregion

        #region Controls Handling

        public UserListExport()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Any exception here is only written to the error log, so the form still opens even when
        /// the database setup fails.
        /// </summary>
        private void UserListExport_Load(object sender, EventArgs e)
        {
            try
            {
                //placing the cursor in the button control.
                btnExportAll.Focus();

                //Initializing the instance variables
                bProcessRequest = true;
                prgBarExport.Value = 0;
                // Turns off the cross-thread check for the whole process. ExportData's worker task
                // still sets the progress bar, buttons and text box through Invoke.
                Control.CheckForIllegalCrossThreadCalls = false;
                txtMessage.Text = "";

                dbWebAdmin = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                // Created here rather than in the constructor, so btnExportAll_Click and
                // btnClose_Click depend on Load having reached this line.
                cancelTokensrc = new System.Threading.CancellationTokenSource();
            }
            catch (Exception errUserListExportLoad)
            {
                ErrorLog.WriteLog("UserListExport.cs", "UserListExport_Load", errUserListExportLoad.ToString());
            }
        }

        private void btnExportAll_Click(object sender, EventArgs e)
        {
            // Both buttons are disabled on the UI thread before the worker starts, so the export
            // cannot be started twice or the form closed mid-run; ExportData turns them back on in
            // its finally block.
            try
            {
                //Clearing all the display messages
                btnExportAll.Enabled = false;
                btnClose.Enabled = false;
                txtMessage.Text = "";
                PublishLog("UserListExport.cs", "btnExportAll_Click", "User List Export started...", PaymentGateway.Logs.EventType.Information, true, true);

                // LongRunning asks the default scheduler for a dedicated thread instead of a pool
                // thread. The token stops the task only if it is cancelled before the task starts,
                // because ExportData itself never checks it.
                Task.Factory.StartNew(() =>
                {
                    ExportData();
                }, cancelTokensrc.Token, System.Threading.Tasks.TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            catch (Exception ex)
            {
                // This catch sees only failures to start the task; exceptions thrown inside
                // ExportData are handled there.
                ErrorLog.WriteLog("UserListExport.cs", "btnStart_Click", ex.ToString());
                PublishLog("UserListExport.cs", "btnExportAll_Click", "Error occurred while fetching user data...", PaymentGateway.Logs.EventType.Error, true, false);
            }
        }

        /// <summary>
        /// Runs on the worker thread and moves the bar from 10 to 20; ExporToZIP then carries it
        /// from 30 to 100.
        /// </summary>
        public void ExportData()
        {
            try
            {
                //Disabling the buttons
                this.Invoke(new Action(() =>
                {
                    btnExportAll.Enabled = false;
                    btnClose.Enabled = false;
                }));

                GenericResponse objUserResponse = null;
                FT.UserBL.AdminUser objAdminUser=null;

                // Set Progress bar to 10%
                this.Invoke(new Action(() => prgBarExport.Value = 10));

                // Fetching the user data
                PublishLog("UserListExport.cs", "ExportData", "Fetching data from database...", PaymentGateway.Logs.EventType.Information, true, false);

                // For Chief Export
                objUserResponse = User.GetUserDetailsForExport(AdminConfigManager.USERLIST_MAX_RECORDS, objAdminUser, "CHIEF", "", "", "", "", "", "0", "0", "E",0,string.Empty,0,"-1");
                PublishLog("UserListExport.cs", "ExportData", "Fetched data from database successfully...", PaymentGateway.Logs.EventType.Information, true, false);

                // Set Progress bar to 20%
                this.Invoke(new Action(() => prgBarExport.Value = 20));

                // When the response reports failure nothing is written and no error is shown; the
                // bar stays at 20 and the finally block re-enables the buttons.
                if (objUserResponse.ResponseStatus)
                {
                    // get user details for Chief
                    DataSet dSet = (DataSet)objUserResponse.ResponseObject;

                    // export to CSV & zip file for chief
                    ErrorLog.WriteLog("UserList", "btnExport_ServerClick()", "Step - 5");
                    // The folder name is stamped with the 24-hour clock (HH), so 03:15:00 and
                    // 15:15:00 become UserList_05Mar2024_031500 and UserList_05Mar2024_151500.
                    ExporToZIP(dSet, "UserList_" + System.DateTime.Now.ToString("ddMMMyyyy_HHmmss"), true);
                }
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                // Set Progress bar to 100%
                this.Invoke(new Action(() => prgBarExport.Value = 100));

                // The bar was forced to 100 just above so a failed run does not leave it part-way.
                ErrorLog.WriteLog("UserList", "btnExport_ServerClick()", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                PublishLog("UserListExport.cs", "ExportData", "Error occurred while fetching user data...", PaymentGateway.Logs.EventType.Error, true, false);
            }
            finally
            {
                //Enabling the buttons
                this.Invoke(new Action(() =>
                {
                    // Runs after success and after either catch, so the buttons come back however
                    // the export ended.
                    btnExportAll.Enabled = true;
                    btnClose.Enabled = true;
                }));
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            // Only on Yes is the token cancelled and the form closed; No leaves a running export
            // untouched.
            if (MessageBox.Show("Are you sure you want to exit", "User List Export", MessageBoxButtons.YesNo, MessageBoxIcon.Question,MessageBoxDefaultButton.Button1) == DialogResult.Yes)
            {
                cancelTokensrc.Cancel();
                Close();
            }               
        }

        //Create CSV file 
        private void CreateCSV(DataTable dt, string strFilePath, bool WriteHeader)
        {
            // Appends to strFilePath, so an existing file at that path is extended rather than
            // replaced. Rows are gathered in a StringBuilder and written out every MAX_BUFFER rows
            // to keep memory bounded.
            try
            {
                int MAX_BUFFER = 50000;

                // The initial capacity is 50,000 × 500 = 25,000,000 characters, room for 500
                // characters per buffered row.
                System.Text.StringBuilder sb = new System.Text.StringBuilder(MAX_BUFFER * 500);

                if (WriteHeader)
                {
                    string[] asColumnNames = new string[dt.Columns.Count];

                    for (int z = 0; z < dt.Columns.Count; z++)
                    {
                        asColumnNames[z] = dt.Columns[z].ColumnName;
                        // Column names get the same quoting as values, so a header such as Name,
                        // First is wrapped in quotes.
                        asColumnNames[z] = GetWriteableValue(asColumnNames[z]);
                    }

                    sb.Append(string.Format("{0}{1}", string.Join(",", asColumnNames), Environment.NewLine));
                    System.IO.File.AppendAllText(strFilePath, sb.ToString());
                }

                int iRecordCount = dt.Rows.Count;
                int iCounter = 1;
                // Clears the header text so it is not written a second time with the first batch
                // of rows.
                sb.Length = 0;

                // Shrinking the batch to the row count makes the counter check fire on the last
                // row of a small table. With 0 rows the loop never runs and only the header is
                // written.
                if (iRecordCount < MAX_BUFFER)
                {
                    MAX_BUFFER = iRecordCount;
                }

                // Get Column Count
                int iColCount = dt.Columns.Count;

                for (int i = 0; i < iRecordCount; i++)
                {
                    string[] asFieldValues = new string[iColCount];
                    object value = null;

                    for (int j = 0; j < dt.Columns.Count; j++)
                    {                        
                        value = null;
                        // These three columns hold byte arrays that UnCompress turns back into
                        // values; an empty or DBNull cell leaves value null, which becomes an
                        // empty field.
                        if (dt.Columns[j].ColumnName == "Phone" || dt.Columns[j].ColumnName == "Mobile" || dt.Columns[j].ColumnName == "Email")
                        {
                            if (Convert.ToString(dt.Rows[i][j]) != null && dt.Rows[i][j].ToString() != "")
                            {
                                value = FT.GenericBL.GenericMethods.UnCompress((byte[])dt.Rows[i][j]);
                            }
                        }
                        else
                        {
                            value = dt.Rows[i][j];
                        }

                        asFieldValues[j] = GetWriteableValue(value);
                    }
                    sb.Append(string.Format("{0}{1}", string.Join(",", asFieldValues), Environment.NewLine));

                    // Example with 120,000 rows: batches are flushed at i = 49,999 and i = 99,999
                    // when the counter reaches 50,000, and the last 20,000 rows are flushed by the
                    // else branch at i = 119,999. Resetting to 0 before the increment below starts
                    // each new batch at 1.
                    if (iCounter == MAX_BUFFER)
                    {
                        // Write to fiLE
                        System.IO.File.AppendAllText(strFilePath, sb.ToString());
                        ErrorLog.WriteLog("UserList", "btnExport_ServerClick()", "Step - 5a");
                        sb.Length = 0;
                        iCounter = 0;
                    }
                    else if (i == iRecordCount - 1)
                    {
                        // Write to fiLE
                        System.IO.File.AppendAllText(strFilePath, sb.ToString());
                        ErrorLog.WriteLog("UserList", "btnExport_ServerClick()", "Step - 5ab");
                        sb.Length = 0;
                        iCounter = 0;
                    }
                    iCounter++;
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("UserList", "CreateCSV", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                PublishLog("UserListExport.cs", "CreateCSV", "Error occurred while creating csv file...", PaymentGateway.Logs.EventType.Error, true, false);
                // ExporToZIP reports the export as failed and zips nothing.
                throw;
            }
        }

        /// <summary>
        /// Values that contain a comma, a double quote or a line break are wrapped in double quotes,
        /// with quotes inside doubled. Null or DBNull becomes an empty field.
        /// </summary>
        public static String GetWriteableValue(object o)
        {
            // Example: a,b is written as "a,b" and say "hi" as "say ""hi""", while text without
            // those characters is returned unchanged.
            if ((o == null) || (o == Convert.DBNull))
                return "";
            else if (o.ToString().IndexOfAny(new char[] { ',', '"', '\r', '\n' }) == -1)
                return o.ToString();
            else
                return "\"" + o.ToString().Replace("\"", "\"\"") + "\"";
        }

        //Create the ZIP file
        public void ExporToZIP(DataSet ds, string strFolderName, bool WriteHeader)
        {
            // Writes one CSV per table, named after its TableName, into a folder under
            // CSV_FOLDER_PATH, then zips every file in that folder into a ZIP named after the
            // folder inside the same folder. Exceptions, including those rethrown by CreateCSV,
            // are logged here and not passed on, so ExportData's catch does not run for them and
            // the bar is not set to 100.
            try
            {
                string zipFileName = strFolderName;

                if (!Directory.Exists(ConfigManager.CSV_FOLDER_PATH + "\\" + strFolderName))
                {
                    Directory.CreateDirectory(ConfigManager.CSV_FOLDER_PATH + "\\" + strFolderName);
                }

                // Set Progress bar to 30%
                this.Invoke(new Action(() => prgBarExport.Value = 30));

                // Generate CSV file for each table
                PublishLog("UserListExport.cs", "ExporToZIP", "Writing user data to csv files...", PaymentGateway.Logs.EventType.Information, true, false);

                if (ds.Tables.Count > 0)
                {
                    foreach (DataTable dt in ds.Tables)
                    {
                        string strFilepath = ConfigManager.CSV_FOLDER_PATH + @"\" + strFolderName + @"\" + dt.TableName + ".csv";
                        CreateCSV(dt, strFilepath, true);
                        PublishLog("UserListExport.cs", "ExporToZIP", "CSV file created - " + strFilepath, PaymentGateway.Logs.EventType.Information, true, false);
                        // Each table adds 5 points; three tables take the bar from 30 to 45 before
                        // it is set to 60 below.
                        this.Invoke(new Action(() => prgBarExport.Value += 5));
                        ErrorLog.WriteLog("UserList", "btnExport_ServerClick()", "Step - 6");
                    }
                }
                PublishLog("UserListExport.cs", "ExporToZIP", "CSV files creation completed successfully for all categories...", PaymentGateway.Logs.EventType.Information, true, false);

                // Set Progress bar to 60%
                this.Invoke(new Action(() => prgBarExport.Value = 60));

                string strOutFile = ConfigManager.CSV_FOLDER_PATH + @"\" + strFolderName + @"\" + zipFileName + ".zip";
                // The file list is taken before the ZIP file is created on the next line, so the
                // archive does not contain itself; it holds every file present in the folder at
                // this point.
                String[] astrFiles = System.IO.Directory.GetFiles(ConfigManager.CSV_FOLDER_PATH + @"\" + strFolderName);

                //Add the .csv files to the zip file
                ZipOutputStream OutputStream = new ZipOutputStream(File.Create(strOutFile));
                FileStream fsZIP = null;
                byte[] bytesZIP = null;

                ErrorLog.WriteLog("UserList", "btnExport_ServerClick()", "Step - 7");
                PublishLog("UserListExport.cs", "ExporToZIP", "Zip file creation process started...", PaymentGateway.Logs.EventType.Information, true, false);

                foreach (string myFile in astrFiles)
                {
                    // Each file is read whole into memory, and its length becomes the entry size
                    // before the bytes are written to the archive.
                    fsZIP = File.OpenRead(myFile);
                    bytesZIP = new byte[fsZIP.Length];
                    fsZIP.Read(bytesZIP, 0, bytesZIP.Length);
                    // CleanName is given only the bare file name, so entries sit at the root of
                    // the archive with no folder path.
                    ZipEntry entry = new ZipEntry(ZipEntry.CleanName(Path.GetFileName(myFile)));
                    entry.DateTime = DateTime.Now;
                    entry.Comment = "";
                    entry.Size = fsZIP.Length;

                    fsZIP.Close();
                    PublishLog("UserListExport.cs", "ExporToZIP", "File - " + myFile + " added to zip...", PaymentGateway.Logs.EventType.Information, true, false);

                    OutputStream.PutNextEntry(entry);

                    OutputStream.Write(bytesZIP, 0, bytesZIP.Length);
                    ErrorLog.WriteLog("UserList", "btnExport_ServerClick()", "Step - 8");
                }

                PublishLog("UserListExport.cs", "ExporToZIP", "Zip file created successfully...", PaymentGateway.Logs.EventType.Information, true, false);
                this.Invoke(new Action(() =>
                {
                    txtMessage.Text = "File exported successfully - " + strOutFile;
                    prgBarExport.Value = 100;
                }));

                // Finish writes the archive's closing directory, and only after it does the ZIP
                // hold its complete structure.
                OutputStream.Finish();
                OutputStream.Close();
                OutputStream.Dispose();

                fsZIP.Close();
                fsZIP.Dispose();

                ErrorLog.WriteLog("UserList", "btnExport_ServerClick()", "Step - 10");
                PublishLog("UserListExport.cs", "ExporToZIP", "User List Export completed successfully...", PaymentGateway.Logs.EventType.Information, true, true);                  
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("UserList", "ExporToZIP", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                PublishLog("UserListExport.cs", "ExporToZIP", "Error occurred while zipping the file...", PaymentGateway.Logs.EventType.Error, true, false);
            }
        }

        #endregion

        #region Logs

        //Method used to insert the logs in the list box
        private void PublishMessageLog(LogMessageEventArgs argLogMsg)
        {
            // Forwards the event's fields; the bold flag is not taken from the event, so it stays
            // at its default of false.
            PublishLog(argLogMsg.ClassName, argLogMsg.FunctionName, argLogMsg.Message, argLogMsg.EvtType, argLogMsg.DisplayInGrid);
        }

        //Common method to log in the list box
        private void PublishLog(string strClassName, string strFunctionName,
                                    string strMessage, PaymentGateway.Logs.EventType evtType, bool bDisplayInGrid = false, bool bIsTextBold = false)
        {
            // Does nothing once bProcessRequest is false, and adds nothing when bDisplayInGrid is
            // false. Otherwise a new task marshals the work onto lstMessage's UI thread, so
            // callers on any thread return without waiting, and separate calls are not guaranteed
            // to appear in the order they were made.
            try
            {
                if (bProcessRequest)
                {
                    Task.Factory.StartNew(() =>
                    {
                        lstMessage.Invoke(new Action(() =>
                        {
                            if (bDisplayInGrid == true)
                            {
                                ListViewItem lvwMessage = new ListViewItem();
                                // The timestamp uses day/month/year with a 24-hour clock, followed
                                // by " : " and the message.
                                lvwMessage.Text = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " : " + strMessage;

                                if (bIsTextBold == true)
                                {
                                    lvwMessage.Font = new System.Drawing.Font(lvwMessage.Font, FontStyle.Bold);
                                }
                                else
                                {
                                    lvwMessage.Font = new System.Drawing.Font(lvwMessage.Font, FontStyle.Regular);
                                }

                                // Success and any other event type keep the list view's default
                                // text colour.
                                if (evtType == PaymentGateway.Logs.EventType.Information)
                                {
                                    // In blue
                                    lvwMessage.ForeColor = Color.Blue;
                                }
                                else if (evtType == PaymentGateway.Logs.EventType.Error)
                                {
                                    // In red
                                    lvwMessage.ForeColor = Color.Red;
                                }
                                else if (evtType == PaymentGateway.Logs.EventType.Warning)
                                {
                                    // In brown
                                    lvwMessage.ForeColor = Color.Brown;
                                }
                                // Inserting at index 0 keeps the newest line at the top of the
                                // list.
                                lstMessage.Items.Insert(0, lvwMessage);
                            }
                        }));
                    });
                }
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog("UserListExport.cs", "PublishLog", ex.ToString());
            }
        }

        #endregion
    }
}
