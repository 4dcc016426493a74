namespace NetNetServiceExe
{
    partial class UserListExport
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
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UserListExport));
            this.btnExportAll = new System.Windows.Forms.Button();
            this.lstMessage = new System.Windows.Forms.ListView();
            this.colMessages = new System.Windows.Forms.ColumnHeader();
            this.btnClose = new System.Windows.Forms.Button();
            this.prgBarExport = new System.Windows.Forms.ProgressBar();
            this.txtMessage = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // btnExportAll
            // 
            this.btnExportAll.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnExportAll.Location = new System.Drawing.Point(310, 564);
            this.btnExportAll.Name = "btnExportAll";
            this.btnExportAll.Size = new System.Drawing.Size(112, 30);
            this.btnExportAll.TabIndex = 1;
            this.btnExportAll.Text = "Export All";
            this.btnExportAll.UseVisualStyleBackColor = true;
            this.btnExportAll.Click += new System.EventHandler(this.btnExportAll_Click);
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
            this.lstMessage.Location = new System.Drawing.Point(16, 12);
            this.lstMessage.Name = "lstMessage";
            this.lstMessage.Size = new System.Drawing.Size(838, 517);
            this.lstMessage.TabIndex = 24;
            this.lstMessage.UseCompatibleStateImageBehavior = false;
            this.lstMessage.View = System.Windows.Forms.View.Details;
            // 
            // colMessages
            // 
            this.colMessages.Text = "Logs";
            this.colMessages.Width = 1500;
            // 
            // btnClose
            // 
            this.btnClose.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnClose.Location = new System.Drawing.Point(449, 564);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(112, 30);
            this.btnClose.TabIndex = 2;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.btnClose_Click);
            // 
            // prgBarExport
            // 
            this.prgBarExport.Location = new System.Drawing.Point(16, 538);
            this.prgBarExport.Name = "prgBarExport";
            this.prgBarExport.Size = new System.Drawing.Size(838, 11);
            this.prgBarExport.TabIndex = 28;
            // 
            // txtMessage
            // 
            this.txtMessage.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.txtMessage.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtMessage.ForeColor = System.Drawing.Color.Blue;
            this.txtMessage.Location = new System.Drawing.Point(16, 610);
            this.txtMessage.Name = "txtMessage";
            this.txtMessage.ReadOnly = true;
            this.txtMessage.Size = new System.Drawing.Size(838, 13);
            this.txtMessage.TabIndex = 30;
            this.txtMessage.TabStop = false;
            // 
            // UserListExport
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(871, 645);
            this.Controls.Add(this.txtMessage);
            this.Controls.Add(this.prgBarExport);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.lstMessage);
            this.Controls.Add(this.btnExportAll);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "UserListExport";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "User List Export";
            this.Load += new System.EventHandler(this.UserListExport_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Button btnExportAll;
        public System.Windows.Forms.ListView lstMessage;
        private System.Windows.Forms.ColumnHeader colMessages;
        private System.Windows.Forms.Button btnClose;
        private System.Windows.Forms.ProgressBar prgBarExport;
        private System.Windows.Forms.TextBox txtMessage;
    }
}
