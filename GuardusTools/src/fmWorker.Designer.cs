namespace GuardusTools
{
    partial class fmWorker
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
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.m_logListView = new CustomComponents.ListView();
            this.columnHeader3 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.m_progressLabel = new System.Windows.Forms.Label();
            this.m_progressBar = new CustomComponents.ProgressBarEx();
            this.m_OkBtn = new System.Windows.Forms.Button();
            this.m_autoScrollCheckBox = new System.Windows.Forms.CheckBox();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.m_logListView);
            this.groupBox2.Location = new System.Drawing.Point(10, 54);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(460, 255);
            this.groupBox2.TabIndex = 11;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Log";
            // 
            // m_logListView
            // 
            this.m_logListView.AllowCopyPaste = true;
            this.m_logListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3});
            this.m_logListView.ColumnsAutoResize = true;
            this.m_logListView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_logListView.FullRowSelect = true;
            this.m_logListView.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.m_logListView.Location = new System.Drawing.Point(3, 16);
            this.m_logListView.Name = "m_logListView";
            this.m_logListView.Size = new System.Drawing.Size(454, 236);
            this.m_logListView.TabIndex = 5;
            this.m_logListView.UseCompatibleStateImageBehavior = false;
            this.m_logListView.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "";
            this.columnHeader3.Width = 449;
            // 
            // m_progressLabel
            // 
            this.m_progressLabel.AutoSize = true;
            this.m_progressLabel.Location = new System.Drawing.Point(10, 9);
            this.m_progressLabel.Name = "m_progressLabel";
            this.m_progressLabel.Size = new System.Drawing.Size(54, 13);
            this.m_progressLabel.TabIndex = 3;
            this.m_progressLabel.Text = "Progresso";
            // 
            // m_progressBar
            // 
            this.m_progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.m_progressBar.Color1 = System.Drawing.Color.Navy;
            this.m_progressBar.Color2 = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.m_progressBar.Location = new System.Drawing.Point(10, 25);
            this.m_progressBar.Name = "m_progressBar";
            this.m_progressBar.PrintValue = false;
            this.m_progressBar.Size = new System.Drawing.Size(460, 23);
            this.m_progressBar.TabIndex = 2;
            // 
            // m_OkBtn
            // 
            this.m_OkBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_OkBtn.Location = new System.Drawing.Point(392, 315);
            this.m_OkBtn.Name = "m_OkBtn";
            this.m_OkBtn.Size = new System.Drawing.Size(75, 23);
            this.m_OkBtn.TabIndex = 7;
            this.m_OkBtn.Text = "&Iniciar";
            this.m_OkBtn.UseVisualStyleBackColor = true;
            this.m_OkBtn.Click += new System.EventHandler(this.OkBtn_Click);
            // 
            // m_autoScrollCheckBox
            // 
            this.m_autoScrollCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_autoScrollCheckBox.AutoSize = true;
            this.m_autoScrollCheckBox.Checked = true;
            this.m_autoScrollCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.m_autoScrollCheckBox.Location = new System.Drawing.Point(15, 319);
            this.m_autoScrollCheckBox.Name = "m_autoScrollCheckBox";
            this.m_autoScrollCheckBox.Size = new System.Drawing.Size(77, 17);
            this.m_autoScrollCheckBox.TabIndex = 10;
            this.m_autoScrollCheckBox.Text = "Auto Scroll";
            this.m_autoScrollCheckBox.UseVisualStyleBackColor = true;
            // 
            // fmWorker
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 353);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.m_autoScrollCheckBox);
            this.Controls.Add(this.m_OkBtn);
            this.Controls.Add(this.m_progressLabel);
            this.Controls.Add(this.m_progressBar);
            this.MinimumSize = new System.Drawing.Size(495, 380);
            this.Name = "fmWorker";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.fmWorker_FormClosed);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        protected CustomComponents.ProgressBarEx m_progressBar;
        protected System.Windows.Forms.Button m_OkBtn;
        protected System.Windows.Forms.CheckBox m_autoScrollCheckBox;
        protected CustomComponents.ListView m_logListView;
        protected System.Windows.Forms.ColumnHeader columnHeader3;
        protected System.Windows.Forms.Label m_progressLabel;
        protected System.Windows.Forms.GroupBox groupBox2;

    }
}
