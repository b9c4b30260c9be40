namespace GuardusTools
{
    partial class fmCompareFiles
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
            if (disposing && m_fontDataHandle.IsAllocated)
            {
                m_privateFontCollection.Dispose();
                m_fontDataHandle.Free();
            }
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_outputListView = new CustomComponents.ListView();
            System.Windows.Forms.Button m_closeBtn = new System.Windows.Forms.Button();
            System.Windows.Forms.ColumnHeader columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.SuspendLayout();
            // 
            // m_closeBtn
            // 
            m_closeBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            m_closeBtn.Location = new System.Drawing.Point(400, 311);
            m_closeBtn.Name = "m_closeBtn";
            m_closeBtn.Size = new System.Drawing.Size(75, 23);
            m_closeBtn.TabIndex = 1;
            m_closeBtn.Text = "&Fechar";
            m_closeBtn.UseVisualStyleBackColor = true;
            m_closeBtn.Click += new System.EventHandler(this.CloseBtn_Click);
            // 
            // columnHeader1
            // 
            columnHeader1.Text = "";
            columnHeader1.Width = 458;
            // 
            // m_outputListView
            // 
            this.m_outputListView.AllowCopyPaste = true;
            this.m_outputListView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.m_outputListView.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            columnHeader1});
            this.m_outputListView.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_outputListView.Location = new System.Drawing.Point(12, 12);
            this.m_outputListView.Name = "m_outputListView";
            this.m_outputListView.Size = new System.Drawing.Size(463, 293);
            this.m_outputListView.TabIndex = 0;
            this.m_outputListView.UseCompatibleStateImageBehavior = false;
            this.m_outputListView.View = System.Windows.Forms.View.Details;
            this.m_outputListView.SizeChanged += new System.EventHandler(this.OutputListView_SizeChanged);
            // 
            // fmCompareFiles
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 346);
            this.Controls.Add(m_closeBtn);
            this.Controls.Add(this.m_outputListView);
            this.MinimumSize = new System.Drawing.Size(495, 380);
            this.Name = "fmCompareFiles";
            this.Text = "Compara Arquivos";
            this.ResumeLayout(false);

        }

        #endregion

        private CustomComponents.ListView m_outputListView;
    }
}
