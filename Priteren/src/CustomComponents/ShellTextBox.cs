/*
 * Turns a multiline text box into a terminal on a Stream: text typed after the prompt is sent to
 * DataStream on Enter, either as default-encoding bytes plus CR LF or, for HEX[[...]] input, as
 * the parsed bytes alone. ReceiveStart begins asynchronous reads. Each completed read is copied,
 * passed to the UI thread through OnDataReceived and printed as text or as a hex dump, and then
 * the next read starts, until ReceiveStop, end of stream or an error that raises OnDisconnected.
 * Key handlers keep the caret out of the prompt and page through a command history with Up and
 * Down.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;

namespace CustomComponents
{

    public class ShellTextBox : TextBox
    {
        /// <summary>
        /// Every command line must begin with this text; CheckPrompt adds it back and
        /// ProcessCommand strips it before sending.
        /// </summary>
        protected string m_prompt = "> ";
        /// <summary>
        /// When set, CR LF follows each text command; hex commands never get it.
        /// </summary>
        protected bool m_autoNewLine = true;
        /// <summary>
        /// Checked by ReceiveCallback: once set, the next completed read is dropped and no further
        /// read is started.
        /// </summary>
        protected bool m_receiveStop;
        protected Stream m_dataStream;
        /// <summary>
        /// A single buffer shared by every BeginRead; ReceiveCallback copies out what was read
        /// before it starts the next read into it.
        /// </summary>
        protected byte[] m_readBuffer;

        protected List<string> m_shellCommandHistory;
        /// <summary>
        /// Position in the history used by Up and Down; it is set to Count after each command, so
        /// the first Up shows the newest entry.
        /// </summary>
        protected int m_shellCommandHistoryIndex;
        protected bool m_show_hex;
        protected bool m_ignore_non_ascii = false;
        /// <summary>
        /// Milliseconds slept before each byte of a command; 0 writes the whole command at once.
        /// </summary>
        protected int m_byte_delay = 0;

        private System.ComponentModel.IContainer components;

        [Browsable(false)]
        public int BufferLength
        {
            get
            {
                return m_readBuffer.Length;
            }
            set
            {
                // Keeps the leading bytes that fit: shrinking from 512 to 256 keeps the first 256.
                // A negative value makes the array allocation throw.
                if (m_readBuffer.Length != value)
                {
                    byte[] readAux = new byte[value];
                    Array.Copy(m_readBuffer, readAux, Math.Min(m_readBuffer.Length, readAux.Length));
                    m_readBuffer = readAux;
                }
            }
        }

        [Browsable(false)]
        public Stream DataStream
        {
            get
            {
                return m_dataStream;
            }
            set
            {
                m_dataStream = value;
            }
        }

        [Browsable(false)]
        public List<string> CommandHistory
        {
            get
            {
                // Created on first use; the constructor reads it, so the list exists from
                // construction on.
                if (m_shellCommandHistory == null) m_shellCommandHistory = new List<string>();
                return m_shellCommandHistory;
            }
        }

        public int ByteDelay
        {
            get
            {
                return m_byte_delay;
            }
            set
            {
                m_byte_delay = value;
            }
        }

        public bool AutoNewLine
        {
            get
            {
                return m_autoNewLine;
            }
            set
            {
                m_autoNewLine = value;
            }
        }
        public string Prompt
        {
            get
            {
                return m_prompt;
            }
            set
            {
                m_prompt = value;
            }
        }
        public bool ShowHex
        {
            get
            {
                return m_show_hex;
            }
            set
            {
                m_show_hex = value;
            }
        }

        public bool IgnoreNonASCII
        {
            get
            {
                return m_ignore_non_ascii;
            }
            set
            {
                m_ignore_non_ascii = value;
            }
        }


        public event EventHandler OnDataReceived;
        public event EventHandler OnDisconnected;

        public ShellTextBox()
        {
            InitializeComponent();
            this.Multiline = true;
            m_readBuffer = new byte[512];

            this.OnDataReceived += ProcessOnDataReceived;
            this.KeyDown += ProcessKeyDown;
            this.KeyPress += ProcessKeyPress;

            // The history is still empty here, so the index starts at 0.
            m_shellCommandHistoryIndex = CommandHistory.Count > 0 ? CommandHistory.Count - 1 : 0;

            // Writes the initial prompt into the empty box.
            CheckPrompt();
        }

        private byte[] GetHexaString(string value)
        {
            byte[] result = null;
            try
            {
                value = value.Substring("HEX[[".Length);
                value = value.Substring(0, value.IndexOf("]]"));
                while (value.IndexOf(' ') >= 0) value = value.Remove(value.IndexOf(' '), 1);
                while (value.IndexOf("0x") >= 0) value = value.Remove(value.IndexOf("0x"), 2);
                // Example: HEX[[0x01 0xAB]] is cut to 0x01 0xAB, then loses its spaces and 0x
                // markers to give 01AB, which yields the bytes 0x01 and 0xAB. An odd digit count
                // drops the last digit; a pair that is not hex throws, and the method returns
                // null.
                result = new byte[value.Length / 2];
                for (int i = 0; i < value.Length / 2; i++)
                {
                    result[i] = byte.Parse(value.Substring(i*2, 2), System.Globalization.NumberStyles.HexNumber);
                }
            }
            catch (Exception)
            {
                result = null;
            }

            return result;
        }

        public delegate void AddLineDelegate(string line);

        /// <summary>
        /// Adds new text to the console.
        /// </summary>
        /// <param name="line">Text to add.</param>

        public void AppendText(string line)
        {
            // Hides TextBox.AppendText. Calls from a non-UI thread are re-run on the UI thread
            // through Invoke, which blocks the caller until the text is added.
            if (line.IndexOf("Checksum") >= 0)
            {
                Thread.Sleep(1);
            }

            if (InvokeRequired)
            {
                this.Invoke(new AddLineDelegate(this.AppendText), new object[] { line });
            }
            else
            {
                lock (this)
                {
                    base.AppendText(line);
                }
            }
        }

        /// <summary>
        /// Processes a command.
        /// </summary>
        /// <param name="sender">TextBox control.</param>
        /// <param name="e">Event arguments.</param>
        /// <returns>True if command was succesful.</returns>

        protected virtual bool ProcessCommand(object sender, KeyPressEventArgs e)
        {
            // Sends the command on the last line and returns true only when a non-empty command
            // follows the prompt; a last line without the prompt, or with only the prompt, sends
            // nothing. Setting Handled stops the text box from processing Enter itself. Any
            // exception, for example from an unset DataStream, is printed with a fresh prompt and
            // the result is false.
            bool result = false;
            bool ishex = false;

            try
            {
                e.Handled = true;

                if (Lines.Length == 0)
                    AppendText(this.Prompt);

                string lastLine = Lines[Lines.Length - 1];

                if (lastLine.StartsWith(this.Prompt))
                {
                    lastLine = lastLine.Remove(0, this.Prompt.Length);

                    if (lastLine.Length > 0)
                    {
                        // Store cmd in history
                        if (this.CommandHistory.Count == 0)
                        {
                            // A command is stored unless it equals the newest history entry, so ls
                            // entered twice in a row is stored once.
                            this.CommandHistory.Add(lastLine);
                        }
                        else if (!lastLine.Equals(this.CommandHistory[m_shellCommandHistory.Count - 1]))
                        {
                            this.CommandHistory.Add(lastLine);
                        }

                        if (lastLine.Equals("clear"))
                        {
                            // The clear command empties the box but is still sent to the stream
                            // like any other command.
                            this.Clear();
                        }

                       
                        byte[] wd = null;

                        if (lastLine.StartsWith("HEX[[") && lastLine.EndsWith("]]"))
                        {
                            // ishex stays true even when parsing fails, so a malformed hex command
                            // sends neither bytes nor CR LF.
                            ishex = true;
                            wd = GetHexaString(lastLine);
                        }
                        else
                        {
                            wd = System.Text.Encoding.Default.GetBytes(lastLine) as byte[];
                        }

                        if (wd != null)
                        {
                            if (m_byte_delay > 0)
                            {
                                // The sleeps run on the caller's thread, which for a key press is
                                // the UI thread, so the UI waits for the whole command to be
                                // written.
                                foreach (byte b in wd)
                                {
                                    Thread.Sleep(m_byte_delay);
                                    m_dataStream.WriteByte(b);
                                } 
                            }
                            else
                            {
                                m_dataStream.Write(wd, 0, wd.Length);
                            }
                        }


                        // Point command history index to the latest value
                        m_shellCommandHistoryIndex = m_shellCommandHistory.Count;
                        // Text commands end with CR LF when AutoNewLine is set.
                        if (this.AutoNewLine && !ishex)
                        {
                            m_dataStream.Write(new byte[] { 13, 10 }, 0, 2);
                        }
                        result = true;
                    }
                }
            }
            catch (Exception ex)
            {
                AppendText(string.Format("\r\n{0}", ex.Message));
                AppendText(string.Format("\r\n{0}", Prompt));
            }

            return result;
        }
        /// <summary>
        /// Checks if there is a prompt in the last line. If not, adds one.
        /// </summary>
        protected void CheckPrompt()
        {
            // Covers three cases: an empty box gets the prompt; a non-empty last line without it,
            // such as abc with the prompt "> ", is rewritten as "> abc"; an empty last line gets
            // the prompt appended.
            if (Lines.Length == 0)
            {
                AppendText(this.Prompt);
                return;
            }

            string lastLine = Lines[this.Lines.Length - 1];

            if (!lastLine.StartsWith(this.Prompt))
            {
                if (lastLine.Length > 0)
                {
                    this.UpdateLastLine(String.Format("{0}{1}", this.Prompt, lastLine));
                }
                else
                {
                    AppendText(String.Format("{0}", this.Prompt));
                }
            }
        }
        /// <summary>
        /// Updates the latest line of the console. 
        /// Used when navigating through the command history using the up/down arrows.
        /// </summary>
        /// <param name="line">Text to replace with.</param>
        private void UpdateLastLine(string line)
        {
            // Cuts Text back to the start of the last line, appends the replacement, then lets
            // CheckPrompt add the prompt in front. Example: Text x<CR><LF>> ls has length 7 and
            // last line "> ls", so it is cut to x<CR><LF>. Appending pwd leaves a line without the
            // prompt, so CheckPrompt calls back here with "> pwd", which ends the recursion.
            string actualLastLine = Lines[this.Lines.Length - 1];
            int lastLineIndex = Math.Max(Text.Length - actualLastLine.Length, 0);
            string newText = this.Text.Substring(0, lastLineIndex);
            this.Text = newText;
            AppendText(line);
            CheckPrompt();
        }
        /// <summary>
        /// Process the <see cref="KeyPressEventArgs"/> event.
        /// </summary>
        /// <param name="sender">TextBox control.</param>
        /// <param name="e">Event arguments.</param>
        private void ProcessKeyPress(object sender, KeyPressEventArgs e)
        {
            // KeyChar is cast to ConsoleKey, whose Backspace and Enter values equal the codes of
            // the backspace and carriage-return characters, so only those two characters are
            // handled here.
            switch ((ConsoleKey)e.KeyChar)
            {
                case ConsoleKey.Backspace:
                    // Blocks backspace once the last line is no longer than the prompt, so the
                    // prompt cannot be erased from its end.
                    if (this.Lines[Lines.Length - 1].Length <= this.Prompt.Length)
                        e.Handled = true;
                    break;
                case ConsoleKey.Enter:
                    // A CR LF and a fresh prompt follow whether or not the command was sent;
                    // Handled keeps the text box from inserting its own newline.
                    this.ProcessCommand(sender, e);
                    AppendText("\r\n");
                    CheckPrompt();
                    e.Handled = true;
                    break;
            }
        }
        /// <summary>
        /// Process the <see cref="KeyEventArgs"/> event.
        /// </summary>
        /// <param name="sender">TextBox control.</param>
        /// <param name="e">Event arguments.</param>
        private void ProcessKeyDown(object sender, KeyEventArgs e)
        {
            // CheckPrompt runs first so that the last line starts with the prompt; lastLineIndex
            // is then the offset of that line in Text, and lastLineIndex + Prompt.Length is the
            // first editable position.
            CheckPrompt();

            string actualLastLine = Lines[this.Lines.Length - 1];
            int lastLineIndex = Math.Max(Text.Length - actualLastLine.Length, 0);

            switch (e.KeyCode)
            {
                case Keys.Up:
                    // Up decrements before reading, so at index 0 nothing changes; Down increments
                    // first and stops at the newest entry rather than clearing the line.
                    if (m_shellCommandHistoryIndex > 0)
                    {
                        string cmd = this.CommandHistory[--m_shellCommandHistoryIndex];
                        this.UpdateLastLine(cmd);
                    }
                    this.SelectionStart = this.Text.Length;

                    e.Handled = true;
                    break;
                case Keys.Down:
                    if (m_shellCommandHistoryIndex < CommandHistory.Count - 1)
                    {
                        string cmd = this.CommandHistory[++m_shellCommandHistoryIndex];
                        this.UpdateLastLine(cmd);
                    }
                    this.SelectionStart = this.Text.Length;

                    e.Handled = true;
                    break;
                case Keys.Left:
                    // Example: with the last line starting at 10 and the prompt "> ", a caret at
                    // 12 gives 2, which is not more than the prompt length, so the caret is held
                    // at 12 and the key is consumed.
                    if (this.SelectionStart - lastLineIndex <= this.Prompt.Length)
                    {
                        this.SelectionStart = lastLineIndex + this.Prompt.Length;
                        e.Handled = true;
                    }

                    break;
                case Keys.Home:
                    this.SelectionStart = lastLineIndex + this.Prompt.Length;
                    e.Handled = true;

                    break;
                case Keys.ControlKey:
                    //nothing to do here
                    break;
                default:
                    // Any other key pressed without Ctrl first moves the caret from the prompt or
                    // from earlier lines to the first editable position, so typing lands in the
                    // command; Ctrl combinations leave the caret where it is.
                    if (!e.Control && this.SelectionStart - lastLineIndex <= this.Prompt.Length)
                    {
                        this.SelectionStart = lastLineIndex + this.Prompt.Length;
                    }
                    break;
            }
        }

        public virtual void ReceiveStop()
        {
            // Does not cancel a pending read; the flag is seen when that read completes.
            m_receiveStop = true;
        }

        public virtual void ReceiveStart()
        {
            // Clears the stop flag and starts one asynchronous read; each callback starts the next
            // one, so this starts the whole receive loop. Every exception is swallowed, so a
            // failure to start, such as with an unset DataStream, produces no output or event.
            try
            {
                m_receiveStop = false;
                DataStream.BeginRead(m_readBuffer, 0, m_readBuffer.Length, ReceiveCallback, null);
            }
            catch (IOException)
            {
            }
            catch(ObjectDisposedException)
            {
                //catch disposed exception. no action is taken
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Holds a copy of the bytes from one read, so the shared buffer is free for the next read.
        /// </summary>
        class BytesReceivedEventArgs : EventArgs
        {
            private byte[] m_bytesReceived;

            public byte[] BytesReceived
            {
                get
                {
                    return m_bytesReceived;
                }
                set
                {
                    m_bytesReceived = value;
                }
            }

            public BytesReceivedEventArgs(byte[] data)
            {
                m_bytesReceived = data;
            }
        }

        void ReceiveCallback(IAsyncResult ar)
        {
            // May run off the UI thread, which is why display goes through Invoke. A read of zero
            // bytes, meaning end of stream, ends the loop without raising OnDisconnected.
            lock(m_dataStream)
            try
            {

                int bytesRead = m_dataStream.EndRead(ar);

                if (bytesRead > 0)
                {
                    if (!m_receiveStop)
                    {
                        byte[] bytesReceived = new byte[bytesRead];
                        Buffer.BlockCopy(m_readBuffer, 0, bytesReceived, 0, bytesRead);

                        // Invoke blocks until the bytes are printed on the UI thread; only then is
                        // the next read started into the shared buffer.
                        this.Invoke(OnDataReceived, new object[] { this, new BytesReceivedEventArgs(bytesReceived) });

                        m_dataStream.BeginRead(m_readBuffer, 0, m_readBuffer.Length, ReceiveCallback, null);
                    }
                }
            }
            catch (IOException)
            {
                // An I/O error restarts the read unless receiving was stopped; only a failure to
                // restart counts as a disconnect.
                try
                {
                    if (!m_receiveStop)
                    {
                        m_dataStream.BeginRead(m_readBuffer, 0, m_readBuffer.Length, ReceiveCallback, null);
                    }
                }
                catch (Exception)
                {
                    // OnDisconnected is raised on the callback's thread, not on the UI thread, so
                    // handlers that touch controls have to marshal the call themselves.
                    if (OnDisconnected != null) OnDisconnected(this, null);
                }
            }
            catch (ObjectDisposedException)
            {
                //catch disposed exception. no action is taken
                if (OnDisconnected != null)
                    OnDisconnected(this, null);
            }
            catch (Exception)
            {
                if (OnDisconnected != null)
                {
                    OnDisconnected(this, null);
                }
            }
        }

        /// <summary>
        /// This appends a line on the text box. It may do more complex things.
        /// </summary>
        /// <param name="sender">This does not matter!</param>
        private void ProcessOnDataReceived(object sender, EventArgs e)
        {
            // In hex mode each row shows 16 bytes as two-digit hex, then " | " and a column that
            // shows letters and digits as themselves and other bytes as dots. Example: the bytes
            // 0x41 and 0x20 print "41 20 ", then fourteen three-space pads, then " | A.".
            try
            {
                BytesReceivedEventArgs data = (BytesReceivedEventArgs)e;

                string asciiString = " | ";
                string hexaString = "";

                if (m_show_hex)
                {
                    int nibbles = 0;
                    foreach (byte b in data.BytesReceived)
                    {
                        if (Char.IsLetterOrDigit((char)b))
                        {
                            asciiString += ((char)b).ToString();
                        }
                        else
                        {
                            asciiString += ".";
                        }
                        hexaString += string.Format("{0} ", b.ToString("X2"));
                        // A full row of 16 bytes is printed with CR LF and a fresh prompt, and the
                        // counters reset.
                        if (++nibbles >= 0x10)
                        {
                            AppendText(hexaString);
                            AppendText(asciiString);
                            AppendText("\r\n");
                            CheckPrompt();

                            //reset both strings
                            asciiString = " | ";
                            hexaString = "";
                            nibbles = 0;

                        }
                    }
                    if (nibbles < 0x10)
                    {
                        // A partial last row is padded to the width of a full row so its text
                        // column lines up.
                        for (int i = nibbles; i < 0x10; i++)
                        {
                            hexaString += "   ";
                        }

                        AppendText(hexaString);
                        AppendText(asciiString);
                        AppendText("\r\n");
                        CheckPrompt();
                    }

                }
                else
                {
                    int balance = 0;
                    // Convert to ASCII
                    asciiString = System.Text.Encoding.UTF8.GetString(data.BytesReceived);

                    // Text mode decodes the bytes as UTF-8, splits on LF and strips every
                    // character outside printable ASCII and the accented and box-drawing
                    // characters listed, which also removes CR. balance tracks how far into the
                    // decoded string the pieces reach, to tell whether an LF followed each piece.
                    // Example: ab<LF>cd prints ab, CR LF, then cd with no line end, so the next
                    // read continues that line.
                    foreach (string line in asciiString.Split('\n'))
                    {
                        string auxLine = Regex.Replace(line, @"[^\u0020-\u007Fáéíóúâêôãõ╔═╦╗║╚╩╝╣╬╠]", string.Empty);
                        AppendText(auxLine);
                        balance += line.Length;
                        if (asciiString.Length > balance && asciiString[balance] == '\n')
                        {
                            balance++;
                            AppendText("\r\n");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppendText(ex.Message);
            }
        }
        /// <summary>
        /// Clears the console.
        /// </summary>
        new public void Clear()
        {
            // Hides TextBox.Clear so that the prompt is written back after clearing.
            base.Clear();
            CheckPrompt();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the container that Dispose releases.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
