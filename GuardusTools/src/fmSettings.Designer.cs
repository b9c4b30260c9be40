using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace GuardusTools
{
    public partial class fmSettings
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button m_decoderPathBtn;
        private System.Windows.Forms.TextBox m_decoderPathTextBox;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Button m_dumpMemoryPathBtn;
        private System.Windows.Forms.TextBox m_dumpFilesPathTextBox;
        private System.Windows.Forms.Button m_okBtn;
        private System.Windows.Forms.Button m_cancelBtn;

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
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.m_decoderPathBtn = new System.Windows.Forms.Button();
            this.m_decoderPathTextBox = new System.Windows.Forms.TextBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.m_dumpMemoryPathBtn = new System.Windows.Forms.Button();
            this.m_dumpFilesPathTextBox = new System.Windows.Forms.TextBox();
            this.m_okBtn = new System.Windows.Forms.Button();
            this.m_cancelBtn = new System.Windows.Forms.Button();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.m_decoderPathBtn);
            this.groupBox1.Controls.Add(this.m_decoderPathTextBox);
            this.groupBox1.Location = new System.Drawing.Point(12, 12);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(463, 50);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Decoder";
            // 
            // m_decoderPathBtn
            // 
            this.m_decoderPathBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.m_decoderPathBtn.Location = new System.Drawing.Point(435, 17);
            this.m_decoderPathBtn.Name = "m_decoderPathBtn";
            this.m_decoderPathBtn.Size = new System.Drawing.Size(22, 23);
            this.m_decoderPathBtn.TabIndex = 1;
            this.m_decoderPathBtn.Text = "...";
            this.m_decoderPathBtn.UseVisualStyleBackColor = true;
            this.m_decoderPathBtn.Click += new System.EventHandler(this.DecoderPathBtn_Click);
            // 
            // m_decoderPathTextBox
            // 
            this.m_decoderPathTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_decoderPathTextBox.Location = new System.Drawing.Point(6, 19);
            this.m_decoderPathTextBox.Name = "m_decoderPathTextBox";
            this.m_decoderPathTextBox.Size = new System.Drawing.Size(423, 20);
            this.m_decoderPathTextBox.TabIndex = 0;
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.m_dumpMemoryPathBtn);
            this.groupBox2.Controls.Add(this.m_dumpFilesPathTextBox);
            this.groupBox2.Location = new System.Drawing.Point(12, 68);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(463, 50);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Arquivos de dump da memória";
            // 
            // m_dumpMemoryPathBtn
            // 
            this.m_dumpMemoryPathBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.m_dumpMemoryPathBtn.Location = new System.Drawing.Point(435, 17);
            this.m_dumpMemoryPathBtn.Name = "m_dumpMemoryPathBtn";
            this.m_dumpMemoryPathBtn.Size = new System.Drawing.Size(22, 23);
            this.m_dumpMemoryPathBtn.TabIndex = 1;
            this.m_dumpMemoryPathBtn.Text = "...";
            this.m_dumpMemoryPathBtn.UseVisualStyleBackColor = true;
            this.m_dumpMemoryPathBtn.Click += new System.EventHandler(this.DumpMemoryPathBtn_Click);
            // 
            // m_dumpFilesPathTextBox
            // 
            this.m_dumpFilesPathTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_dumpFilesPathTextBox.Location = new System.Drawing.Point(6, 19);
            this.m_dumpFilesPathTextBox.Name = "m_dumpFilesPathTextBox";
            this.m_dumpFilesPathTextBox.Size = new System.Drawing.Size(423, 20);
            this.m_dumpFilesPathTextBox.TabIndex = 0;
            // 
            // m_okBtn
            // 
            this.m_okBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_okBtn.Location = new System.Drawing.Point(400, 311);
            this.m_okBtn.Name = "m_okBtn";
            this.m_okBtn.Size = new System.Drawing.Size(75, 23);
            this.m_okBtn.TabIndex = 2;
            this.m_okBtn.Text = "&Ok";
            this.m_okBtn.UseVisualStyleBackColor = true;
            this.m_okBtn.Click += new System.EventHandler(this.m_okBtn_Click);
            // 
            // m_cancelBtn
            // 
            this.m_cancelBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_cancelBtn.BackColor = System.Drawing.SystemColors.Control;
            this.m_cancelBtn.Location = new System.Drawing.Point(319, 311);
            this.m_cancelBtn.Name = "m_cancelBtn";
            this.m_cancelBtn.Size = new System.Drawing.Size(75, 23);
            this.m_cancelBtn.TabIndex = 3;
            this.m_cancelBtn.Text = "&Cancela";
            this.m_cancelBtn.UseVisualStyleBackColor = false;
            this.m_cancelBtn.Click += new System.EventHandler(this.m_cancelBtn_Click);
            // 
            // fmSettings
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 346);
            this.Controls.Add(this.m_cancelBtn);
            this.Controls.Add(this.m_okBtn);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.groupBox1);
            this.Name = "fmSettings";
            this.Text = "Configurações";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
