namespace GuardusTools
{
  partial class fmBootloaderFirmwareUpdate
  {
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    private System.Windows.Forms.Button m_btnChooseFile;
    private System.Windows.Forms.Button m_serialNumber;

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
      this.m_btnChooseFile = new System.Windows.Forms.Button();
      this.m_serialNumber = new System.Windows.Forms.Button();
      this.numericUpDown1 = new System.Windows.Forms.NumericUpDown();
      this.groupBox2.SuspendLayout();
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).BeginInit();
      this.SuspendLayout();
      // 
      // m_btnChooseFile
      // 
      this.m_btnChooseFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.m_btnChooseFile.Location = new System.Drawing.Point(311, 314);
      this.m_btnChooseFile.Name = "m_btnChooseFile";
      this.m_btnChooseFile.Size = new System.Drawing.Size(75, 23);
      this.m_btnChooseFile.TabIndex = 12;
      this.m_btnChooseFile.Text = "Arquivo";
      this.m_btnChooseFile.UseVisualStyleBackColor = true;
      this.m_btnChooseFile.Visible = false;
      this.m_btnChooseFile.Click += new System.EventHandler(this.button1_Click);
      // 
      // m_serialNumber
      // 
      this.m_serialNumber.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.m_serialNumber.Location = new System.Drawing.Point(230, 314);
      this.m_serialNumber.Name = "m_serialNumber";
      this.m_serialNumber.Size = new System.Drawing.Size(75, 23);
      this.m_serialNumber.TabIndex = 13;
      this.m_serialNumber.Text = "Serial";
      this.m_serialNumber.UseVisualStyleBackColor = true;
      this.m_serialNumber.Visible = false;
      this.m_serialNumber.Click += new System.EventHandler(this.button2_Click);
      // 
      // numericUpDown1
      // 
      this.numericUpDown1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.numericUpDown1.Location = new System.Drawing.Point(104, 316);
      this.numericUpDown1.Maximum = new decimal(new int[] {
            32765,
            0,
            0,
            0});
      this.numericUpDown1.Name = "numericUpDown1";
      this.numericUpDown1.Size = new System.Drawing.Size(120, 20);
      this.numericUpDown1.TabIndex = 14;
      this.numericUpDown1.Value = new decimal(new int[] {
            1000,
            0,
            0,
            0});
      this.numericUpDown1.Visible = false;
      // 
      // fmBootloaderFirmwareUpdate
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(487, 353);
      this.Controls.Add(this.numericUpDown1);
      this.Controls.Add(this.m_serialNumber);
      this.Controls.Add(this.m_btnChooseFile);
      this.Name = "fmBootloaderFirmwareUpdate";
      this.Text = "Atualização de firmware do Cabo USB PnP";
      this.Controls.SetChildIndex(this.m_btnChooseFile, 0);
      this.Controls.SetChildIndex(this.m_progressBar, 0);
      this.Controls.SetChildIndex(this.m_progressLabel, 0);
      this.Controls.SetChildIndex(this.m_OkBtn, 0);
      this.Controls.SetChildIndex(this.m_autoScrollCheckBox, 0);
      this.Controls.SetChildIndex(this.groupBox2, 0);
      this.Controls.SetChildIndex(this.m_serialNumber, 0);
      this.Controls.SetChildIndex(this.numericUpDown1, 0);
      this.groupBox2.ResumeLayout(false);
      ((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }

    #endregion
    private System.Windows.Forms.NumericUpDown numericUpDown1;
  }
}
