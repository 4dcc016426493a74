using System.Threading;
using System.Windows.Forms;

namespace NetNetServiceExe
{
    partial class NetNetService
    {

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NetNetService));
            this.btnStart = new System.Windows.Forms.Button();
            this.btnStop = new System.Windows.Forms.Button();
            this.lstMessage = new System.Windows.Forms.ListView();
            this.colMessages = new System.Windows.Forms.ColumnHeader();
            this.lstManagers = new System.Windows.Forms.ListView();
            this.colStatus = new System.Windows.Forms.ColumnHeader();
            this.colManager = new System.Windows.Forms.ColumnHeader();
            this.btnClose = new System.Windows.Forms.Button();
            this.chkLogEnabled = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // btnStart
            // 
            this.btnStart.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnStart.Location = new System.Drawing.Point(310, 650);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(112, 30);
            this.btnStart.TabIndex = 1;
            this.btnStart.Text = "Start";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnStop
            // 
            this.btnStop.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnStop.Location = new System.Drawing.Point(440, 650);
            this.btnStop.Name = "btnStop";
            this.btnStop.Size = new System.Drawing.Size(112, 30);
            this.btnStop.TabIndex = 2;
            this.btnStop.Text = "Stop";
            this.btnStop.UseVisualStyleBackColor = true;
            this.btnStop.Click += new System.EventHandler(this.btnStop_Click);
            // 
            // lstMessage
            // 
            this.lstMessage.BackColor = System.Drawing.Color.Ivory;
            this.lstMessage.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstMessage.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colMessages});
            this.lstMessage.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lstMessage.FullRowSelect = true;
            this.lstMessage.GridLines = true;
            this.lstMessage.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lstMessage.LabelWrap = false;
            this.lstMessage.Location = new System.Drawing.Point(16, 25);
            this.lstMessage.Name = "lstMessage";
            this.lstMessage.Size = new System.Drawing.Size(713, 619);
            this.lstMessage.TabIndex = 24;
            this.lstMessage.UseCompatibleStateImageBehavior = false;
            this.lstMessage.View = System.Windows.Forms.View.Details;
            this.colMessages.Text = "Logs";
            this.colMessages.Width = 1500;
            // 
            // lstManagers
            // 
            this.lstManagers.BackColor = System.Drawing.Color.Ivory;
            this.lstManagers.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstManagers.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.colStatus,
            this.colManager});
            this.lstManagers.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lstManagers.FullRowSelect = true;
            this.lstManagers.GridLines = true;
            this.lstManagers.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.lstManagers.LabelWrap = false;
            this.lstManagers.Location = new System.Drawing.Point(735, 25);
            this.lstManagers.Name = "lstManagers";
            this.lstManagers.Size = new System.Drawing.Size(232, 619);
            this.lstManagers.Sorting = System.Windows.Forms.SortOrder.Descending;
            this.lstManagers.TabIndex = 25;
            this.lstManagers.UseCompatibleStateImageBehavior = false;
            this.lstManagers.View = System.Windows.Forms.View.Details;
            this.colStatus.Text = "Status";
            this.colStatus.Width = 50;
            this.colManager.Text = "Manager";
            this.colManager.Width = 400;
            // 
            // btnClose
            // 
            this.btnClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnClose.Location = new System.Drawing.Point(570, 650);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(112, 30);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // chkLogEnabled
            // 
            this.chkLogEnabled.AutoSize = true;
            this.chkLogEnabled.Location = new System.Drawing.Point(16, 2);
            this.chkLogEnabled.Name = "chkLogEnabled";
            this.chkLogEnabled.Size = new System.Drawing.Size(86, 17);
            this.chkLogEnabled.TabIndex = 26;
            this.chkLogEnabled.Text = "Log Enabled";
            this.chkLogEnabled.UseVisualStyleBackColor = true;
            this.chkLogEnabled.CheckedChanged += new System.EventHandler(this.chkLogEnabled_CheckedChanged);
            // 
            // NetNetService
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(992, 685);
            this.Controls.Add(this.chkLogEnabled);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.lstManagers);
            this.Controls.Add(this.lstMessage);
            this.Controls.Add(this.btnStop);
            this.Controls.Add(this.btnStart);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "NetNetService";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "NetNetService 1.0.0.1";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.NetNetService_FormClosing);
            this.Load += new System.EventHandler(this.NetNetService_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        #region Arrays and Variables
        private bool bServiceStopped;

        private Button btnStart;
        private Button btnStop;
        public ListView lstMessage;
        private ColumnHeader colMessages;
        public ListView lstManagers;
        private ColumnHeader colStatus;
        private ColumnHeader colManager;
        private Button btnClose;

        private CancellationTokenSource cancelTokensrc;
        private CancellationToken cancelToken;

        private CheckBox chkLogEnabled;
        #endregion Arrays and Variables
    }
}
