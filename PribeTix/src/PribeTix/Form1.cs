using System;
using System.Windows.Forms;

namespace PribeTix
{
    /// <summary>
    /// Settings dialog of the tray menu: run at system startup and the TCP port of the server.
    /// </summary>
    public class Form1 : Form
    {
        private CheckBox checkBoxRunOnSystemStartup;
        private Label labelServerTcpPort;
        private NumericUpDown numericUpDownServerTcpPort;
        private Button buttonOk;
        private Button buttonCancel;

        public bool RunOnSystemStartup { get { return checkBoxRunOnSystemStartup.Checked; } }
        /// <summary>
        /// This is a decimal because NumericUpDown works in decimals. The dialog's range of
        /// 1..65535 makes the caller's cast to int lossless.
        /// </summary>
        public decimal ServerTcpPort { get { return numericUpDownServerTcpPort.Value; } }

        public Form1(bool runOnSystemStartup, int tcpPort)
        {
            checkBoxRunOnSystemStartup = new CheckBox() { Left = 12, Top = 12, Width = 260, Checked = runOnSystemStartup, Text = ResourcesManager.GetString("strRunOnSystemStartup") };
            labelServerTcpPort = new Label() { Left = 12, Top = 44, Width = 160, Text = ResourcesManager.GetString("strServerTcpPort") };
            // Stored ports outside 1..65535 are clamped before they reach Value, because
            // NumericUpDown throws for a value outside Minimum..Maximum. A stored 0 shows as 1 and
            // 70000 shows as 65535.
            numericUpDownServerTcpPort = new NumericUpDown() { Left = 180, Top = 42, Width = 90, Minimum = 1, Maximum = 65535, Value = Math.Max(1, Math.Min(65535, tcpPort)) };
            buttonOk = new Button() { Left = 116, Top = 80, DialogResult = DialogResult.OK, Text = ResourcesManager.GetString("strOk") };
            buttonCancel = new Button() { Left = 196, Top = 80, DialogResult = DialogResult.Cancel, Text = ResourcesManager.GetString("strCancel") };

            Text = ResourcesManager.GetString("strSettings");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(284, 116);
            // Enter closes with OK and Escape with Cancel, and ShowDialog returns the DialogResult
            // of the button used.
            AcceptButton = buttonOk;
            CancelButton = buttonCancel;
            Controls.AddRange(new Control[] { checkBoxRunOnSystemStartup, labelServerTcpPort, numericUpDownServerTcpPort, buttonOk, buttonCancel });
        }
    }
}
