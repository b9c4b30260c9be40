/*
 * Provides a tool window that exercises a device's command protocol through the download interface
 * passed to the constructor. Toolbar clicks run single commands on the UI thread: handshake, beep,
 * ID read, reset, interface ID with serial number, and a touch button read. Longer tests run on
 * background threads: Gx application, Gx monitor, G1 protocol, debug clock and USB speed. A
 * successful handshake stores the protocol object in m_guardusProtocol, the single commands and
 * the Gx and G1 tests use it, and a reset clears it. The tests loop until m_canceled is set or a
 * step fails, and their output goes to the log list, which uses an embedded font loaded at
 * construction.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using Priteren.Communication;
using Priteren.Communication.Hid;
using Priteren.Downloadi;
using Priteren.Protocol.Hardware;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;
using GuardusTools.Properties;

namespace GuardusTools
{
    using uns = Priteren.Common.uns;
    /// <summary>
    /// Builds on fmWorker and uses its download interface m_downloadi, its cancel flag m_canceled,
    /// its m_mainThread slot, its log list and its logging calls.
    /// </summary>
    public class fmProtocolTest : fmWorker
    {
        /// <summary>
        /// Null until ProcessTPHandshake gets a protocol from the interface, and set back to null
        /// by ProcessTPReset. Its runtime type decides which tests accept it: CGxFwAppProtocol for
        /// the Gx application and clock tests, and CGuardusGProtocol for the G1 test.
        /// </summary>
        private IGuardusAppProtocol m_guardusProtocol;

        /// <summary>
        /// Default command timeout in milliseconds.
        /// </summary>
        private int GuardusTimeout
        {
            get { return 1000; }
        }




        /// <summary>
        /// Starts at DateTime.MinValue, so the deadline lies in the past until the first handshake
        /// or successful command moves it.
        /// </summary>
        private DateTime m_hiperspaceTimeout = DateTime.MinValue;
        /// <summary>
        /// Holds the font family added from m_fontData. Dispose releases it just before that memory
        /// is freed.
        /// </summary>
        private PrivateFontCollection m_privateFontCollection = new PrivateFontCollection();
        /// <summary>
        /// Unmanaged copy of the embedded font bytes. Zero means nothing is allocated.
        /// </summary>
        private IntPtr m_fontData = IntPtr.Zero;
        /// <summary>
        /// Pass counters for TestGxApp and TestG1Protocol. Because they are static, every instance
        /// of the window shares them, and they keep counting when a test is restarted.
        /// </summary>
        private static int s_testGxCount;
        private static int s_testG1Count;

        /// <summary>
        /// InitCustomFont has to run before SetCustomFont, which reads the first family of the
        /// collection it fills. Swapping the two calls would leave the collection empty, and the
        /// family lookup would throw.
        /// </summary>
        public fmProtocolTest(IDownloadi download)
            : base(download)
        {
            InitializeComponent();
            InitCustomFont();
            SetCustomFont();
        }

        private IContainer components;
        /// <summary>
        /// Toolbar items, built and hooked to their click handlers in InitializeComponent.
        /// </summary>
        private ToolStrip toolStrip1;
        private ToolStripButton m_btnTPHandshake;
        private ToolStripButton m_btnTPBeep;
        private ToolStripButton m_btnTPReset;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton m_btnTestProtocol;
        private ToolStripButton m_btnReadGuardusId;
        private ToolStripButton m_btnTestGxMonitor;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripButton m_btnTestG1Protocol;

        /// <summary>
        /// Copies the embedded font into unmanaged memory that stays valid while the collection is used.
        /// </summary>
        private void InitCustomFont()
        {
            // The resource is a byte array wrapped in a stream here. Its length sizes both the
            // managed copy and the unmanaged block.
            Stream fontStream = new MemoryStream(Resources.lucon);
            byte[] fontdata = new byte[fontStream.Length];
            fontStream.Read(fontdata, 0, (int)fontStream.Length);
            // The block is freed only in Dispose, after the collection that uses it has been
            // disposed.
            m_fontData = Marshal.AllocCoTaskMem(fontdata.Length);
            Marshal.Copy(fontdata, 0, m_fontData, fontdata.Length);
            m_privateFontCollection.AddMemoryFont(m_fontData, fontdata.Length);
            // Closing the stream releases only the managed source. The collection goes on using
            // the unmanaged block.
            fontStream.Close();
        }

        /// <summary>
        /// Applies an 8-point regular font of the embedded family, looked up by its family name, to
        /// the log list.
        /// </summary>
        private void SetCustomFont()
        {
            // Uses the first family in the collection, so the embedded font has to load, or this
            // line throws.
            Font lucon = new Font(m_privateFontCollection.Families[0].Name, 8, FontStyle.Regular);
            m_logListView.Font = lucon;
        }

        /// <summary>
        /// The base worker's run just idles, checking the cancel flag every 500 ms. The tests run
        /// on their own threads.
        /// </summary>
        protected override void Run()
        {
            // Started and Finished bracket the idle loop. Finished still runs after an exception,
            // because the catch logs it instead of rethrowing.
            Started();
            try
            {
                while (!m_canceled)
                {
                    // Sleeping in 500 ms steps means a cancel is noticed within about half a
                    // second.
                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
            Finished();
        }

        /// <summary>
        /// Sets the deadline to 5 s from now. It is refreshed after each successful direct command.
        /// </summary>
        private void UpdateHiperspaceTimeout()
        {
            m_hiperspaceTimeout = DateTime.Now.AddSeconds(5);
        }



        /// <summary>
        /// Fills buffer with a pattern from its index and a running address, so the same index
        /// gives a different byte depending on where it is written.
        /// </summary>
        private void ArrayFillIn(ushort address, byte[] buffer)
        {
            // Two-byte value with separate low and high byte views, used as scratch space for the
            // rotation.
            uns.uns16 datas = (uns.uns16)0;

            // An empty buffer returns with nothing written. The ushort address wraps from 0xFFFF
            // to 0, and only its low two bits matter, so the shift cycle stays in step across the
            // wrap.
            for (int i = 0; i < buffer.Length; i++)
            {
                // Both bytes are reloaded on each pass, because datas still holds the previous
                // byte's shifted result.
                datas.low8 = (uns.uns8)0;
                datas.high8 = (uns.uns8)((byte)i);

                // Rotates the byte i right by 2 + (address & 3) bits. i sits in the high byte, the
                // 16-bit shift moves its low bits into the low byte, and OR-ing the two bytes
                // closes the ring. For example, i = 0x01 at address 0 shifts by 2: 0x0100 >> 2 =
                // 0x0040, so the stored byte is 0x40. For i = 0xFF at address 1 the shift is 3:
                // 0xFF00 >> 3 = 0x1FE0, and 0xE0 | 0x1F gives 0xFF.
                datas = (uns.uns16)((ushort)datas >> (2 + (address & 3)));
                datas.low8 = (uns.uns8)((byte)datas.low8 | (byte)datas.high8);

                // Only the low byte, which holds the rotated value, is stored.
                buffer[i] = (byte)datas.low8;
                ushort NomeA = (ushort)buffer[i];
                NomeA = (ushort)(((ushort)NomeA) << (ushort)(2 + (address & 3)));

                // The address moves forward per byte, so the shift amount cycles through 2, 3, 4,
                // 5 every four bytes.
                address++;
            }
        }

        /// <summary>
        /// Measures USB round-trip throughput with a 20-byte frame that the device must echo back.
        /// It runs until it is cancelled or a transfer fails.
        /// </summary>
        private void TestSpeed()
        {
            uint time = CDateTime.DateTimeToUnixTime(DateTime.Now);

            // The link object is built on this worker thread, and the finally block detaches it
            // however the test ends.
            usbGenericHidCommunication m_device =
                new usbGenericHidCommunication(1121, 32);

            try
            {
                LogClear(this, EventArgs.Empty);
                LogWrite("Iniciando Teste");
                // Polls with no delay until the device appears or the run is cancelled.
                while (!m_canceled && !m_device.isDeviceAttached)
                {
                    // The target is looked for only once a device list is found. The loop repeats
                    // until isDeviceAttached turns true.
                    if (m_device.findHidDevicesEx())
                    {
                        m_device.findTargetDevice();
                    }
                }

                // Keeps every sample of the run, so each pass averages the whole history again.
                List<double> values = new List<double>();
                while (!m_canceled && m_device.isDeviceAttached)
                {

                    // Both frames are new and all zero on each pass, so the echo check compares
                    // the zeros sent with what came back.
                    byte[] buffer = new byte[20];
                    byte[] buffer2 = new byte[20];
                    DateTime now = DateTime.Now;
                    // A failed write throws, and the catch logs it, which ends the test.
                    if (!m_device.writeToDevice(buffer, 0, buffer.Length))
                    {
                        throw new Exception("Erro enviando dados para USB");
                    }

                    // A read that returns fewer bytes than the frame also ends the test.
                    if (m_device.readFromDevice(ref buffer2, 0, buffer2.Length) != buffer2.Length)
                    {
                        throw new Exception("Erro recebendo dados da USB");
                    }

                    // Timed with DateTime.Now, so the sample covers the write, the read and any
                    // wait for the reply in between.
                    TimeSpan ts = DateTime.Now - now;
                    // The rate is bits sent over the round-trip time of one write plus read. For
                    // example, 20 bytes is 160 bits, and a 0.01 s round trip gives 16 kbps.
                    double val = (buffer.Length * 8) / ts.TotalSeconds / 1000;
                    values.Add(val);
                    // On the first sample avg stays 0, since averaging starts at two samples.
                    double avg = 0;
                    long auxAvg = 0;
                    double aux2Avg = 0;
                    // The average keeps whole parts in a long and fractional parts in a double.
                    // When the fractions pass 1, one unit is carried into the whole sum. Samples
                    // that cast to a negative long are dropped from the list for good.
                    if (values.Count > 1)
                    {
                        for (int i = 0; i < values.Count; i++)
                        {
                            // Gives up the thread's time slice for each element of the growing
                            // list.
                            Thread.Sleep(0);
                            if ((long)values[i] < 0)
                            {
                                values.RemoveAt(i);
                                i--;
                                continue;
                            }
                            auxAvg += (long)values[i];
                            // values[i] % 1 is the fractional part. For example, samples 10.25 and
                            // 20.5 give a whole sum of 30 and fractions of 0.75. Dividing by 2
                            // gives 15 and 0.375, so avg is 15.375.
                            aux2Avg += values[i] % 1;
                            if (aux2Avg > 1)
                            {
                                auxAvg++;
                                aux2Avg--;
                            }
                        }
                        // Dividing the long is integer division, so the whole part of the average
                        // truncates before the fractional mean is added back.
                        auxAvg /= values.Count;
                        aux2Avg /= values.Count;
                        avg = auxAvg + aux2Avg;

                    }

                    // LogUpdateLast rewrites the last log line, so the rate updates in place. The
                    // "0000.000" format pads the value, so 16 kbps shows as 0016.000.
                    LogUpdateLast(string.Format("{0} kbps  -  Média: {1}kbps", val.ToString("0000.000"), avg.ToString("0000.000")));

                    for (int i = 0; i < buffer.Length; i++)
                    {
                        // The device has to echo the frame back byte for byte. Any difference ends
                        // the loop through the catch.
                        if (buffer2[i] != buffer[i])
                        {
                            throw new Exception("Dados inválidos");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }

            finally
            {
                // Runs after normal exit, errors and an aborted thread.
                m_device.detachUsbDevice();
            }

        }

        /// <summary>
        /// Runs the Gx application command sequence every 5 s until cancelled. Unlike TestGxApp, a
        /// failed step ends only the current cycle.
        /// </summary>
        private void TestGxMon()
        {

            byte[] smallBuffer = new byte[64];
            try
            {
                // Clears the cancel flag inside the thread, so a stop request made before the
                // thread starts running can be lost.
                m_canceled = false;

                // Called once on the interface, before any protocol object is made for this test.
                m_downloadi.SetToIr();

                CGxFwMonProtocol monProtocol = new CGxFwMonProtocol(m_downloadi);
                while (!m_canceled)
                {
                    try
                    {
                        // Each cycle opens a new application protocol on the same link and runs
                        // NOP, engage, enable learning mode, read it back, then reset the
                        // application.
                        LogClear(this, EventArgs.Empty);
                        // A new protocol object each cycle means nothing from a failed cycle
                        // carries into the next one.
                        CGxFwAppProtocol gxApProtocol = new CGxFwAppProtocol(m_downloadi);

                        LogWrite(string.Format("{0} NOP(app): ", DateTime.Now.ToString("HH:mm:ss.ffff")));
                        if (!gxApProtocol.TPNop(750, 128))
                        {
                            // The inner catch logs this message right after the step's timestamp
                            // line.
                            throw new Exception("  ERRO!");
                        }
                        LogWrite("  OK!\r\n");


                        LogWrite(string.Format("{0} TPEngage(app): ", DateTime.Now.ToString("HH:mm:ss.ffff")));
                        // Engage is requested in data transfer mode before the learning mode
                        // commands.
                        if (!gxApProtocol.TPEngage(CGxProtocol._GxEngageMode.DataTransfer, GuardusTimeout))
                        {
                            throw new Exception("  ERRO!");
                        }
                        LogWrite("  OK!\r\n");

                        LogWrite(string.Format("{0} TPSetLearningMode: ", DateTime.Now.ToString("HH:mm:ss.ffff")));
                        // Learning mode is enabled and then read back, so the logged value shows
                        // whether the set took effect.
                        if (!gxApProtocol.TPSetLearningMode(_DownloaderProcess.RecordDownload, _LearningMode.Enable, GuardusTimeout))
                        {
                            throw new Exception("  ERRO!");
                        }
                        LogWrite("  OK!\r\n");

                        LogWrite(string.Format("{0} TPGetLearningMode: ", DateTime.Now.ToString("HH:mm:ss.ffff")));
                        bool enabled;
                        if (!gxApProtocol.TPGetLearningMode(out enabled, GuardusTimeout))
                        {
                            throw new Exception("  ERRO!");
                        }
                        // A disabled result is only logged and does not fail the cycle.
                        LogWrite(string.Format("  OK! (Modo aprender = {0})\r\n", enabled));

                        LogWrite(string.Format("{0} TPReset(app): ", DateTime.Now.ToString("HH:mm:ss.ffff")));
                        // Only the application reset flag is sent here. ProcessTPReset also breaks
                        // waiting and closes communication.
                        if (!gxApProtocol.TPReset(_GxResetFlags.ResetApp, GuardusTimeout))
                        {
                            throw new Exception("  ERRO!");
                        }
                        LogWrite("  OK!\r\n");
                    }
                    catch (Exception ex)
                    {
                        LogWrite(ex.Message);
                    }
                    // Waits 5 s between cycles, including after a failed cycle.
                    Thread.Sleep(5000);
                }
                // Logged only when m_canceled ends the loop. An abort from the toolbar goes
                // through the catch blocks instead.
                LogWrite("Finalizado\r\n");
            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Stress test for a Gx device. Each pass runs G-style commands through the legacy adapter,
        /// then the same kinds of commands directly on the Gx protocol.
        /// </summary>
        private void TestGxApp()
        {
            // One 250-byte buffer serves all reads and writes, so each command sees whatever the
            // previous one left in it.
            byte[] bigBuffer = new byte[250];
            DateTime dateTime = DateTime.MinValue;
            // Created once and refilled on each pass.
            CBatteryInfo batteryInfo = new CBatteryInfo();
            _GuardusId guardusId = new _GuardusId();
            _GuardusIdStatus statusId = new _GuardusIdStatus();
            try
            {
                // The loop runs until another handler sets m_canceled. Any failed step ends the
                // whole loop, not just the current pass.
                m_canceled = false;
                while (!m_canceled)
                {
                    if (s_testGxCount % 4 == 0)
                    {
                        LogClear(this, EventArgs.Empty);
                    }
                    else
                    {
                        LogWrite("\r\n=========================================");
                    }
                    // The counter is static, so numbering carries over between runs while the
                    // window's class stays loaded. The log is cleared on runs 0, 4, 8 and so on,
                    // and the runs in between only get a separator.
                    LogWrite(string.Format("Teste iniciado pela {0}ª vez", s_testGxCount++));


                    // The type is checked on every pass, so a reset or a new handshake from the UI
                    // thread stops the loop with a logged error.
                    if (!(m_guardusProtocol is CGxFwAppProtocol))
                    {
                        // The outer catch logs this message, and the loop ends.
                        throw new Exception("Este teste server apenas para o protocolo dos Guardus Gx");
                    }

                    // Only the USB v2008 interface gets the longer 5000 ms local timeout before
                    // the legacy sequence.
                    if (m_downloadi is CDownloadiUSBv2008)
                    {
                        (m_downloadi as CDownloadiUSBv2008).SetLocalTimeout(5000);
                    }

                    // Wraps the Gx protocol in the legacy adapter, so the old G-style commands
                    // below travel through the Gx link.
                    CGuardusGProtocol gProtocol = (CGuardusGProtocol)new CDownloadLegacy(m_guardusProtocol as CGxFwAppProtocol).GetGuardusAppProtocol();
                    LogWrite(@"TPRead com Legacy");
                    // Reads 250 bytes from address 0. The write below sends the same bytes back to
                    // the same address.
                    if (!gProtocol.TPRead(0x0000, ref bigBuffer, 0, (ushort)bigBuffer.Length, GuardusTimeout)) { throw new Exception(@"Erro Enviando TPRead com Legacy"); }
                    LogUpdateLast(@"TPRead com Legacy OK");
                    // Logs all 250 bytes as a table.
                    LogWrite(CArray.ToStringTable(bigBuffer, 0, bigBuffer.Length));

                    LogWrite(@"TPWrite com Legacy");
                    if (!gProtocol.TPWrite(0x0000, bigBuffer, 0, (ushort)bigBuffer.Length, GuardusTimeout)) { throw new Exception(@"Erro Enviando TPWrite com Legacy"); }
                    LogUpdateLast(@"TPWrite com Legacy OK");
                    LogWrite(@"TPSetAddress com Legacy");
                    if (!gProtocol.TPSetAddress(0x0000, GuardusTimeout)) { throw new Exception(@"Erro Enviando TPSetAddress com Legacy"); }
                    LogUpdateLast(@"TPSetAddress com Legacy OK");
                    LogWrite(@"TPBeep com Legacy");
                    // The beep gets 5000 ms more than the normal timeout, 6000 ms in total.
                    if (!gProtocol.TPBeep(_GuardusBeep.FirstBeep, GuardusTimeout + 5000)) { throw new Exception(@"Erro Enviando TPBeep com Legacy"); }
                    LogUpdateLast(@"TPBeep com Legacy OK");
                    LogWrite(@"TPSendSequence com Legacy");
                    // The check below uses the same start address, buffer and counts as this send.
                    if (!gProtocol.TPSendSequence(0x0000, bigBuffer, 10, 3, GuardusTimeout)) { throw new Exception(@"Erro Enviando TPSendSequence com Legacy"); }
                    LogUpdateLast(@"TPSendSequence com Legacy OK");
                    LogWrite(@"TPCheckSequence com Legacy");
                    if (!gProtocol.TPCheckSequence(0x0000, bigBuffer, 10, 3, GuardusTimeout)) { throw new Exception(@"Erro Enviando TPCheckSequence com Legacy"); }
                    LogUpdateLast(@"TPCheckSequence com Legacy OK");

                    LogWrite(@"TPSetClock com Legacy");
                    // dateTime is reused. It holds the value that was sent until TPGetClock
                    // overwrites it with the device's value, so the two log lines can be compared.
                    dateTime = DateTime.Now;
                    if (!gProtocol.TPSetClock(dateTime, _RestDay.Sunday, GuardusTimeout)) { throw new Exception(@"Erro Enviando TPSetClock com Legacy"); }
                    LogUpdateLast(@"TPSetClock com Legacy OK");
                    LogWrite(dateTime.ToString("dd/MM/yyyy HH:mm:ss.ffff"));

                    LogWrite(@"TPGetClock com Legacy");
                    if (!gProtocol.TPGetClock(ref dateTime, GuardusTimeout)) { throw new Exception(@"Erro Enviando TPGetClock com Legacy"); }
                    LogUpdateLast(@"TPGetClock com Legacy OK");
                    // Logged right under the time that was sent, so the two can be compared.
                    LogWrite(dateTime.ToString("dd/MM/yyyy HH:mm:ss.ffff"));

                    LogWrite(@"TPQuery com Legacy");
                    if (!gProtocol.TPQuery(GuardusTimeout)) { throw new Exception(@"Erro Enviando TPQuery com Legacy"); }
                    LogUpdateLast(@"TPQuery com Legacy OK");

                    LogWrite(@"TPBattery com Legacy");
                    if (!gProtocol.TPBattery(ref batteryInfo, GuardusTimeout)) { throw new Exception(@"Erro Enviando TPBattery com Legacy"); }
                    LogUpdateLast(@"TPBattery com Legacy OK");
                    LogWrite(batteryInfo.ToString());

                    LogWrite(@"TPReceiveStatusID com Legacy");
                    if (!gProtocol.TPReceiveStatusID(ref statusId, GuardusTimeout)) { throw new Exception(@"Erro Enviando TPReceiveStatusID com Legacy"); }
                    LogUpdateLast(@"TPReceiveStatusID com Legacy OK");
                    // The status text is split on CRLF, and each line is logged indented by three
                    // spaces.
                    string[] ar = statusId.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.None);
                    foreach (string s in ar)
                    {
                        LogWrite(string.Format(@"   {0}", s));
                    }

                    LogWrite(@"TPReceiveLastStatusRec com Legacy");
                    // The last status record is written over the start of bigBuffer.
                    if (!gProtocol.TPReceiveLastStatusRec(bigBuffer, GuardusTimeout)) { throw new Exception(@"Erro Enviando TPReceiveLastStatusRec com Legacy"); }
                    LogUpdateLast(@"TPReceiveLastStatusRec com Legacy OK");

                    // Reads 6 bytes from E2P address 0x28 into the start of bigBuffer, overwriting
                    // what the earlier reads left there.
                    if (!gProtocol.TPReadE2P(0x28, ref bigBuffer, 0, 6, GuardusTimeout)) { throw new Exception(@"Erro Enviando TPReadE2P com Legacy"); }
                    LogUpdateLast(@"TPReadE2P com Legacy OK");
                    LogWrite(CArray.ToStringTable(bigBuffer, 0, 6));

                    // Sends a raw 5-byte legacy frame and expects a 7-byte reply in bigBuffer. All
                    // seven reply bytes are logged in hex.
                    if (!m_guardusProtocol.TPLegacy(new byte[] { 0x12, 0x28, 0x00, 0x41, 0xFA }, 0, 5, ref bigBuffer, 0, 7, GuardusTimeout)) { throw new Exception(@"Erro Enviando comando TPLegacy"); }
                    // Every successful direct command pushes the deadline 5 s past now.
                    UpdateHiperspaceTimeout();
                    // Each of the 7 reply bytes is shown as two uppercase hex digits, separated by
                    // dots.
                    LogWrite(string.Format(@"TPLegacy: OK. [{0}.{1}.{2}.{3}.{4}.{5}.{6}]", bigBuffer[0].ToString(@"X2"), bigBuffer[1].ToString(@"X2"), bigBuffer[2].ToString(@"X2"), bigBuffer[3].ToString(@"X2"), bigBuffer[4].ToString(@"X2"), bigBuffer[5].ToString(@"X2"), bigBuffer[6].ToString(@"X2")));

                    // A second raw frame, sent and logged the same way as the first.
                    if (!m_guardusProtocol.TPLegacy(new byte[] { 0x12, 0x2C, 0x00, 0x43, 0x3A }, 0, 5, ref bigBuffer, 0, 7, GuardusTimeout)) { throw new Exception(@"Erro Enviando comando TPLegacy"); }
                    UpdateHiperspaceTimeout();
                    LogWrite(string.Format(@"TPLegacy: OK. [{0}.{1}.{2}.{3}.{4}.{5}.{6}]", bigBuffer[0].ToString(@"X2"), bigBuffer[1].ToString(@"X2"), bigBuffer[2].ToString(@"X2"), bigBuffer[3].ToString(@"X2"), bigBuffer[4].ToString(@"X2"), bigBuffer[5].ToString(@"X2"), bigBuffer[6].ToString(@"X2")));

                    // From here on, commands go straight to m_guardusProtocol instead of through
                    // the legacy adapter.
                    if (!m_guardusProtocol.TPQuery(GuardusTimeout)) { throw new Exception(@"Erro Enviando comando TPQuery"); }
                    UpdateHiperspaceTimeout();
                    LogWrite(@"TPQuery OK.");

                    // Reads the 250 bytes at the protocol's data memory address and writes them
                    // back below.
                    if (!m_guardusProtocol.TPRead(m_guardusProtocol.GetDataMemoryAddr(), ref bigBuffer, 0, (ushort)bigBuffer.Length, GuardusTimeout)) { throw new Exception(@"Erro Enviando comando TPRead"); }
                    UpdateHiperspaceTimeout();
                    LogWrite(@"TPRead OK.");

                    if (!m_guardusProtocol.TPWrite(m_guardusProtocol.GetDataMemoryAddr(), bigBuffer, 0, (ushort)bigBuffer.Length, GuardusTimeout)) { throw new Exception(@"Erro Enviando comando TPWrite"); }
                    UpdateHiperspaceTimeout();
                    LogWrite(@"TPWrite OK.");

                    // Sets the device clock to the PC's time. The read-back below fills dateTime,
                    // but it is not logged.
                    if (!m_guardusProtocol.TPSetClock(DateTime.Now, _RestDay.Sunday, GuardusTimeout)) { throw new Exception(@"Erro Enviando comando TPSetClock"); }
                    UpdateHiperspaceTimeout();
                    LogWrite(@"TPSetClock OK.");
                    if (!m_guardusProtocol.TPGetClock(ref dateTime, GuardusTimeout)) { throw new Exception(@"Erro Enviando comando TPGetClock"); }
                    UpdateHiperspaceTimeout();
                    LogWrite(@"TPGetClock OK.");

                    if (!m_guardusProtocol.TPBattery(ref batteryInfo, GuardusTimeout)) { throw new Exception(@"Erro Enviando comando TPBattery"); }
                    UpdateHiperspaceTimeout();
                    // batteryInfo.Value is shown in brackets, followed by a percent sign.
                    LogWrite(string.Format(@"TPBattery OK.[{0}%]", batteryInfo.Value.ToString()));

                    if (!m_guardusProtocol.TPReadGuardusId(ref guardusId, GuardusTimeout)) { throw new Exception(@"Erro Enviando comando TPReadGuardusId"); }
                    UpdateHiperspaceTimeout();
                    // The ID's text form is shown in brackets.
                    LogWrite(string.Format("TPReadGuardusId OK. [{0}]", guardusId));

                    // Records a download using the fixed tag 0x12345678 for each pass.
                    if (!m_guardusProtocol.TPRecordDownload(_DownloaderProcess.RecordDownload, 0x12345678, GuardusTimeout)) { throw new Exception(@"Erro Enviando comando TPRecordDownload"); }
                    UpdateHiperspaceTimeout();
                    LogWrite("TPRecordDownload OK.");
                    UpdateHiperspaceTimeout();
                    LogWrite("TPSetLearningMode OK.");
                }

            }
            catch (Exception ex)
            {
                // Any failure, the type check included, lands here, so the message is logged and
                // the loop is over.
                LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Steps the Gx device clock forward in 60 s increments through the debug set command until
        /// cancelled.
        /// </summary>
        private void TestGxClock()
        {
            uint dataHoraUnix = CDateTime.DateTimeToUnixTime(DateTime.Now);
            try
            {
                LogClear(this, EventArgs.Empty);
                LogWrite("Iniciando Teste");
                // Needs a prior handshake, and the protocol must be the Gx one. Any other protocol
                // ends the test with a logged message.
                if (m_guardusProtocol == null)
                {
                    throw new Exception("Faça o handshake antes de enviar comando para o Guardus");
                }
                if (!(m_guardusProtocol is CGxFwAppProtocol))
                {
                    throw new Exception("Este teste server apenas para o protocolo dos Guardus Gx");
                }
                CGxFwAppProtocol gxProtocol = (CGxFwAppProtocol)m_guardusProtocol;
                DateTime dh = DateTime.MinValue;
                // Starts stepping from the device's own clock if it can be read, and otherwise
                // from the PC's current time.
                if (gxProtocol.TPGetClock(ref dh, GuardusTimeout))
                {
                    dataHoraUnix = CDateTime.DateTimeToUnixTime(dh);
                }else
                {
                    dataHoraUnix = CDateTime.DateTimeToUnixTime(DateTime.Now);
                }
                m_canceled = false;
                // The start value is logged as eight zero-padded hex digits, followed by its date
                // text. Later values replace this line through LogUpdateLast.
                LogWrite(string.Format("{0} {1}", dataHoraUnix.ToString("X8"), CDateTime.UnixTimeToDateTime(dataHoraUnix).ToString()));
                while (!m_canceled)
                {
                    
                        // Each accepted set moves the test clock 60 s forward. A rejected set
                        // leaves the value unchanged, so it is sent again. This timeout is 7000
                        // ms, longer than the 1000 ms used by the other commands.
                        if (gxProtocol.TPDebugSetClock(dataHoraUnix, GuardusTimeout+6000))
                        {
                            LogUpdateLast(string.Format("{0} {1}", dataHoraUnix.ToString("X8"), CDateTime.UnixTimeToDateTime(dataHoraUnix).ToString()));
                            dataHoraUnix += 60;
                        }else if (!gxProtocol.TPQuery(GuardusTimeout))
                        {
                            Thread.Sleep(1000);
                            gxProtocol.TPHandshake();                            
                        }
                    
                }
            }catch(Exception ex)
            {
                // Errors raised before the loop, such as a missing handshake, end the test here.
                LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Loops the G1 command set until cancelled or until a step fails.
        /// </summary>
        private void TestG1Protocol()
        {
            m_canceled = false;
            byte[] bigBuffer = new byte[32767];
            try
            {
                
                while (!m_canceled)
                {
                    if (s_testG1Count % 4 == 0)
                    {
                        LogClear(this, EventArgs.Empty);
                    }
                    else
                    {
                        LogWrite("\r\n=========================================");
                    }
                    // The same clear-every-fourth-pass rule as TestGxApp, using its own counter.
                    LogWrite(string.Format("Teste iniciado pela {0}ª vez", s_testG1Count++));

                    // Only the G1 protocol is accepted. A Gx handshake ends this test on its first
                    // pass.
                    if (!(m_guardusProtocol is CGuardusGProtocol))
                    {
                        throw new Exception("Este teste server apenas para o protocolo dos Guardus G1");
                    }
                    // The type check above ensures this cast succeeds.
                    CGuardusGProtocol gProtocol = (CGuardusGProtocol)m_guardusProtocol;

                    // A fixed 10-byte pattern is written at 0x1000. The address is set again
                    // before the check, so the comparison starts where the write began.
                    byte[] sendSequence = new byte[] { 0x01, 0x23, 0x45, 0x67, 0x89, 0xAB, 0xCD, 0xEF, 0x55, 0xAA };
                    //TPWriteString 

                    if (!gProtocol.TPSetAddress(0x1000, GuardusTimeout)) { throw new Exception("TPSetAddress - ERRO"); }
                    LogWrite("TPWriteString");
                    // Sends the 10-byte pattern starting at the address set just before.
                    if (!gProtocol.TPSendSequence(sendSequence, 10, 2, GuardusTimeout)) { throw new Exception("ERRO"); }
                    LogWrite(" OK.");

                    gProtocol.TPSetAddress(0x1000, GuardusTimeout);
                    LogWrite("TPCheckSequence");
                    // This check passes its timeout as the literal 1000, which equals
                    // GuardusTimeout.
                    if (!gProtocol.TPCheckSequence(sendSequence, 10, 2, 1000)) { throw new Exception("ERRO"); }
                    LogWrite(" OK.");


                    LogWrite("TPQuery");
                    if (!gProtocol.TPQuery(GuardusTimeout)) { throw new Exception("ERRO"); }
                    LogWrite(" OK.");

                    CBatteryInfo battery = new CBatteryInfo();
                    LogWrite("TPBatery");
                    if (!gProtocol.TPBattery(ref battery, GuardusTimeout)) { throw new Exception("ERRO"); }
                    LogWrite(" OK.");

                    LogWrite("TPHostID");
                    // Sends password 0x1234, logged under the label TPHostID.
                    if (!gProtocol.TPSendPassword(0x1234, GuardusTimeout)) { throw new Exception("ERRO"); }
                    LogWrite(" OK.");

                    _GuardusIdStatus guardusIdStatus = new _GuardusIdStatus();
                    LogWrite("TPReceiveStatusID");
                    if (!gProtocol.TPReceiveStatusID(ref guardusIdStatus, GuardusTimeout)) { throw new Exception("ERRO"); }
                    LogWrite(" OK.");

                    // The last status record is read into a 7-byte buffer.
                    byte[] bufferPSTNRecord = new byte[7];
                    LogWrite("TPReceiveLastStatusRec");
                    if (!gProtocol.TPReceiveLastStatusRec(bufferPSTNRecord, GuardusTimeout)) { throw new Exception("ERRO"); }
                    LogWrite(" OK.");

                    LogWrite("TPSendClock");
                    // Sets the clock to the PC's time. It is read back into a below, and that
                    // value is not logged.
                    if (!gProtocol.TPSendClock(DateTime.Now, _RestDay.Sunday, GuardusTimeout)) { throw new Exception("ERRO"); }
                    LogWrite(" OK.");
                    DateTime a = DateTime.MinValue;

                    LogWrite("TPReceiveClock");
                    if (!gProtocol.TPReceiveClock(ref a, GuardusTimeout)) { throw new Exception("ERRO"); }
                    LogWrite(" OK.");

                    LogWrite("TPReceiveClock");
                    if (!gProtocol.TPBattery(ref battery, GuardusTimeout)) { throw new Exception("ERRO"); }
                    LogWrite(" OK.");
                }

            }
            catch (Exception ex)
            {
                // Logs the failing step's message. The loop does not resume.
                LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Runs the handshake on the UI thread, so the window waits for it to return.
        /// </summary>
        private void ProcessTPHandshake(object sender, EventArgs e)
        {
            try
            {
                LogClear(this, EventArgs.Empty);
                LogWrite("Tentando handShake");
                // A handshake has to succeed before the protocol object can be fetched. Every
                // other command handler refuses to run while m_guardusProtocol is null.
                if (!m_downloadi.ProcessCommunication.ProcessHandshake())
                {
                    throw new Exception("HandShake falhou");
                }
                LogUpdateLast("Guardus Detectado");
                // Fetched from the interface only after the handshake. Its type decides which
                // tests will accept it.
                m_guardusProtocol = m_downloadi.GetGuardusAppProtocol();
                if (m_guardusProtocol == null)
                {
                    throw new Exception("Error identificando Guardus");
                }
                // Starts the 5 s deadline window from the successful handshake.
                UpdateHiperspaceTimeout();
                // Invokes the OK button handler with a null sender once the protocol is known.
                OkBtn_Click(null, e);
                LogUpdateLast("HandShake OK");

            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Plays the beep note array through TPSignaling, passing the array's length along with it.
        /// </summary>
        private void ProcessTPBeep(object sender, EventArgs e)
        {
            try
            {
                LogClear(this, EventArgs.Empty);
                LogWrite("TPBeep: ");
                if (m_guardusProtocol == null)
                {
                    throw new Exception("Faça o handshake antes de enviar comando para o Guardus");
                }
                if (!m_guardusProtocol.TPSignaling(true, _GxNotes.Beep, _GxNotes.Beep.Length, GuardusTimeout))
                {
                    throw new Exception("Erro enviando comando de Beep");
                }
                // Only a successful command moves the deadline.
                UpdateHiperspaceTimeout();
                LogUpdateLast("TPBeep: OK.");

            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Reads the device ID and logs model, hardware version and serial number on separate
        /// lines.
        /// </summary>
        private void ProcessGuardusId(object sender, EventArgs e)
        {
            try
            {
                LogClear(this, EventArgs.Empty);
                LogWrite("TPReadGuardusId: ");
                if (m_guardusProtocol == null)
                {
                    throw new Exception("Faça o handshake antes de enviar comando para o Guardus");
                }
                _GuardusId guardusId = new _GuardusId();
                if (!m_guardusProtocol.TPReadGuardusId(ref guardusId, GuardusTimeout))
                {
                    throw new Exception("Erro enviando comando de TPReadGuardusId");
                }
                UpdateHiperspaceTimeout();
                LogUpdateLast("TPReadGuardusId: OK.");

                // Splits the ID text on its three labels. If any label is missing, indexing throws
                // and the catch below logs it.
                string[] parts = guardusId.ToString().Split(new string[] { "Model: ", "Hw Ver.: ", "Sn: " }, StringSplitOptions.RemoveEmptyEntries);
                LogWrite(string.Format("  Model: {0}", parts[0]));
                LogWrite(string.Format("  Hw Ver.: {0}", parts[1]));
                LogWrite(string.Format("  Sn: {0}", parts[2]));
            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Sends a reset that also ends the session, so the window then needs a new handshake.
        /// </summary>
        private void ProcessTPReset(object sender, EventArgs e)
        {
            try
            {
                LogClear(this, EventArgs.Empty);
                LogWrite("TPReset: ");
                if (m_guardusProtocol == null)
                {
                    throw new Exception("Faça o handshake antes de enviar comando para o Guardus");
                }
                // Resets the application, breaks any wait and closes communication in one command.
                if (!m_guardusProtocol.TPReset(_GxResetFlags.ResetApp | _GxResetFlags.BreakWaiting | _GxResetFlags.CloseComm, GuardusTimeout))
                {
                    throw new Exception("Erro enviando comando de TPReset");
                }
                // Unlike the other single commands, this one does not move the deadline.
                LogUpdateLast("TPReset: OK.");
            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
            finally
            {
                // Cleared even when the reset fails, so any further command needs a new handshake.
                m_guardusProtocol = null;
            }
        }


        /// <summary>
        /// Starts TestGxApp on a new thread, but only when the handshake produced a Gx application
        /// protocol.
        /// </summary>
        private void ProcessTestProtocol(object sender, EventArgs e)
        {
            try
            {
                LogClear(this, EventArgs.Empty);
                LogWrite("Teste Protocolo: ");
                if (m_guardusProtocol == null)
                {
                    throw new Exception("Faça o handshake antes de enviar comando para o Guardus");
                }

                // A G1 protocol lands in the else branch and gets only a logged message.
                if (m_guardusProtocol is CGxFwAppProtocol)
                {
                    // This thread is not stored in m_mainThread, so the start/stop toggles do not
                    // abort it. It ends on m_canceled or on the first error.
                    Thread thread = new Thread(TestGxApp);
                    thread.Start();
                }
                else
                {
                    throw new Exception("Este teste é válido apenas para Gx");
                }
            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        private void ProcessTestGxMonitor(object sender, EventArgs e)
        {
            // The same button starts the test or, if a worker thread exists, cancels and aborts
            // it. Monitor, G1, clock and speed all share m_mainThread, so any of these buttons
            // stops whichever one is running.
            if (m_mainThread != null)
            {
                m_canceled = true;
                // Thread.Abort raises a ThreadAbortException in the worker. A test blocked in a
                // command or a sleep therefore stops without waiting for its next m_canceled
                // check.
                m_mainThread.Abort();
                // Cleared so that the next click starts a new test.
                m_mainThread = null;
            }
            else
            {
                m_mainThread = new Thread(TestGxMon);
                m_mainThread.Start();
            }
        }

        /// <summary>
        /// Toggles the G1 test with the same start-or-stop pattern as the monitor button.
        /// </summary>
        private void ProcessTestG1Protocol(object sender, EventArgs e)
        {
            if (m_mainThread != null)
            {
                m_canceled = true;
                m_mainThread.Abort();
                m_mainThread = null;
            }
            else
            {
                m_mainThread = new Thread(TestG1Protocol);
                m_mainThread.Start();
            }
        }

        private ToolStripButton m_btnTestDownloadProtocol;

        /// <summary>
        /// Reads the interface ID, then, for HID interfaces, sets a serial number typed into the
        /// toolbar box.
        /// </summary>
        private void m_btnTestDownloadProtocol_Click(object sender, EventArgs e)
        {
            LogClear(this, EventArgs.Empty);
            _InterfaceId id=new _InterfaceId();
            // HID interfaces are asked first through their own overload, with an extra flag. If
            // that fails, the generic call is tried next.
            if ((m_downloadi is CDownloadHID) && ((CDownloadHID)m_downloadi).GetInterfaceId(ref id, GuardusTimeout, true))
            {
                LogWrite(id.ToString());
            }
            else if (m_downloadi.GetInterfaceId(ref id, GuardusTimeout))
            {
                LogWrite(id.ToString());
            }
            else
            {
                LogWrite("Erro lendo identificação da interface.");
            }

            // Only HID interfaces reach the serial number step. Other interfaces stop after the
            // ID.
            if ((m_downloadi is CDownloadHID))
            {
                CDownloadHID downloadHid=(CDownloadHID)m_downloadi;
                uint sn;
                // The text box is read as hex with no prefix, for example "1A2B" gives 0x00001A2B.
                // Text that is empty or not valid hex leaves the serial number unchanged.
                if (!uint.TryParse(m_serialNumberTextBox.Text,System.Globalization.NumberStyles.HexNumber, null,out sn))
                {
                    LogWrite("Número serial não alterado.");
                    // Returns without sending anything to the device.
                    return;
                }
                if (downloadHid.SetSerialNumber(sn))
                {
                    LogWrite(string.Format("Número de série alterado para 0x{0}", sn.ToString("X8")));
                    return;
                }
                    // Reached only when SetSerialNumber returns false.
                    LogWrite("Erro lendo gravando número de série.");
                
            }
            
        }

        private ToolStripSeparator toolStripSeparator3;
        private ToolStripButton btnGxDebugClock;
        private ToolStripTextBox m_serialNumberTextBox;
        private ToolStripButton toolStripButton1;

        /// <summary>
        /// Reads one touch button through the interface and logs its code with the 'F' format
        /// option.
        /// </summary>
        private void toolStripButton1_Click(object sender, EventArgs e)
        {
            _IdentifierCode id=new _IdentifierCode();
            // Reads the first touch button seen, with a fixed 1000 ms timeout.
            if (m_downloadi.TBFirst(ref id, 1000))
            {
                LogWrite(string.Format("iButton\r\n  {0}", id.ToString('F')));
            }
            else
            {
                LogWrite("Erro tentando ler iButton");
            }
        }

        /// <summary>
        /// Toggles TestGxClock with the same start-or-stop pattern, logging any exception thrown
        /// while starting or aborting the thread.
        /// </summary>
        private void btnGxDebugClock_Click(object sender, EventArgs e)
        {
            try{
            if (m_mainThread != null)
            {
                m_canceled = true;
                m_mainThread.Abort();
                m_mainThread = null;
            }
            else
            {
                m_mainThread = new Thread(TestGxClock);
                m_mainThread.Start();
            }
            }catch(Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        private ToolStripButton toolStripButton2;

        /// <summary>
        /// Toggles TestSpeed. The image-only toolbar button triggers this handler.
        /// </summary>
        private void toolStripButtonTestSpeed_Click(object sender, EventArgs e)
        {
            try
            {
                if (m_mainThread != null)
                {
                    m_canceled = true;
                    m_mainThread.Abort();
                    m_mainThread = null;
                }
                else
                {
                    // The speed test is the only one that clears the cancel flag here before
                    // starting, since TestSpeed does not reset it itself.
                    m_canceled = false;
                    m_mainThread = new Thread(TestSpeed);
                    m_mainThread.Start();
                }
            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Releases the designer components and the base class first, then the font resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
            if (disposing && m_fontData != IntPtr.Zero)
            {
                // The collection is disposed before the block is freed, because the font it holds
                // was added from that memory.
                m_privateFontCollection.Dispose();
                Marshal.FreeCoTaskMem(m_fontData);
                // Reset to zero, so a second Dispose call skips the free.
                m_fontData = IntPtr.Zero;
            }
        }



        /// <summary>
        /// Builds the toolbar and hooks each button to its handler. The inherited progress bar,
        /// progress label and OK button are hidden, and toolStripButton2 starts the speed test.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(fmProtocolTest));
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.m_btnTPHandshake = new System.Windows.Forms.ToolStripButton();
            this.m_btnTPBeep = new System.Windows.Forms.ToolStripButton();
            this.m_btnReadGuardusId = new System.Windows.Forms.ToolStripButton();
            this.m_btnTPReset = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.m_btnTestProtocol = new System.Windows.Forms.ToolStripButton();
            this.m_btnTestGxMonitor = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.m_btnTestG1Protocol = new System.Windows.Forms.ToolStripButton();
            this.m_btnTestDownloadProtocol = new System.Windows.Forms.ToolStripButton();
            this.m_serialNumberTextBox = new System.Windows.Forms.ToolStripTextBox();
            this.toolStripButton1 = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.btnGxDebugClock = new System.Windows.Forms.ToolStripButton();
            this.toolStripButton2 = new System.Windows.Forms.ToolStripButton();
            this.groupBox2.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_progressBar
            // 
            this.m_progressBar.Location = new System.Drawing.Point(7, 63);
            this.m_progressBar.Size = new System.Drawing.Size(465, 23);
            this.m_progressBar.Visible = false;
            // 
            // m_OkBtn
            // 
            this.m_OkBtn.Location = new System.Drawing.Point(400, 318);
            this.m_OkBtn.Visible = false;
            // 
            // m_autoScrollCheckBox
            // 
            this.m_autoScrollCheckBox.Location = new System.Drawing.Point(15, 399);
            // 
            // m_logListView
            // 
            this.m_logListView.Size = new System.Drawing.Size(462, 294);
            // 
            // columnHeader3
            // 
            this.columnHeader3.Width = 457;
            // 
            // m_progressLabel
            // 
            this.m_progressLabel.Location = new System.Drawing.Point(7, 47);
            this.m_progressLabel.Visible = false;
            // 
            // groupBox2
            // 
            this.groupBox2.Location = new System.Drawing.Point(7, 28);
            this.groupBox2.Size = new System.Drawing.Size(468, 313);
            // 
            // toolStrip1
            // 
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.m_btnTPHandshake,
            this.m_btnTPBeep,
            this.m_btnReadGuardusId,
            this.m_btnTPReset,
            this.toolStripSeparator1,
            this.m_btnTestProtocol,
            this.m_btnTestGxMonitor,
            this.toolStripSeparator2,
            this.m_btnTestG1Protocol,
            this.m_btnTestDownloadProtocol,
            this.m_serialNumberTextBox,
            this.toolStripButton1,
            this.toolStripSeparator3,
            this.btnGxDebugClock,
            this.toolStripButton2});
            this.toolStrip1.Location = new System.Drawing.Point(0, 0);
            this.toolStrip1.Name = "toolStrip1";
            this.toolStrip1.Size = new System.Drawing.Size(487, 25);
            this.toolStrip1.TabIndex = 12;
            this.toolStrip1.Text = "toolStrip1";
            // 
            // m_btnTPHandshake
            // 
            this.m_btnTPHandshake.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.m_btnTPHandshake.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_btnTPHandshake.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_btnTPHandshake.Name = "m_btnTPHandshake";
            this.m_btnTPHandshake.Size = new System.Drawing.Size(23, 22);
            this.m_btnTPHandshake.Tag = "Handshake";
            this.m_btnTPHandshake.Text = "H";
            this.m_btnTPHandshake.Click += new System.EventHandler(this.ProcessTPHandshake);
            // 
            // m_btnTPBeep
            // 
            this.m_btnTPBeep.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.m_btnTPBeep.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_btnTPBeep.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_btnTPBeep.Name = "m_btnTPBeep";
            this.m_btnTPBeep.Size = new System.Drawing.Size(23, 22);
            this.m_btnTPBeep.Tag = "Beep";
            this.m_btnTPBeep.Text = "B";
            this.m_btnTPBeep.Click += new System.EventHandler(this.ProcessTPBeep);
            // 
            // m_btnReadGuardusId
            // 
            this.m_btnReadGuardusId.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.m_btnReadGuardusId.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_btnReadGuardusId.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_btnReadGuardusId.Name = "m_btnReadGuardusId";
            this.m_btnReadGuardusId.Size = new System.Drawing.Size(24, 22);
            this.m_btnReadGuardusId.Tag = "Read Guardus ID";
            this.m_btnReadGuardusId.Text = "ID";
            this.m_btnReadGuardusId.Click += new System.EventHandler(this.ProcessGuardusId);
            // 
            // m_btnTPReset
            // 
            this.m_btnTPReset.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.m_btnTPReset.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_btnTPReset.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_btnTPReset.Name = "m_btnTPReset";
            this.m_btnTPReset.Size = new System.Drawing.Size(23, 22);
            this.m_btnTPReset.Tag = "Reset";
            this.m_btnTPReset.Text = "R";
            this.m_btnTPReset.Click += new System.EventHandler(this.ProcessTPReset);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
            // 
            // m_btnTestProtocol
            // 
            this.m_btnTestProtocol.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.m_btnTestProtocol.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_btnTestProtocol.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_btnTestProtocol.Name = "m_btnTestProtocol";
            this.m_btnTestProtocol.Size = new System.Drawing.Size(26, 22);
            this.m_btnTestProtocol.Tag = "Teste Protocolo Gx";
            this.m_btnTestProtocol.Text = "Gx";
            this.m_btnTestProtocol.Click += new System.EventHandler(this.ProcessTestProtocol);
            // 
            // m_btnTestGxMonitor
            // 
            this.m_btnTestGxMonitor.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.m_btnTestGxMonitor.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_btnTestGxMonitor.Image = ((System.Drawing.Image)(resources.GetObject("m_btnTestGxMonitor.Image")));
            this.m_btnTestGxMonitor.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_btnTestGxMonitor.Name = "m_btnTestGxMonitor";
            this.m_btnTestGxMonitor.Size = new System.Drawing.Size(36, 22);
            this.m_btnTestGxMonitor.Tag = "Test Gx Monitor";
            this.m_btnTestGxMonitor.Text = "GxM";
            this.m_btnTestGxMonitor.Click += new System.EventHandler(this.ProcessTestGxMonitor);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(6, 25);
            // 
            // m_btnTestG1Protocol
            // 
            this.m_btnTestG1Protocol.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.m_btnTestG1Protocol.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_btnTestG1Protocol.Image = ((System.Drawing.Image)(resources.GetObject("m_btnTestG1Protocol.Image")));
            this.m_btnTestG1Protocol.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_btnTestG1Protocol.Name = "m_btnTestG1Protocol";
            this.m_btnTestG1Protocol.Size = new System.Drawing.Size(26, 22);
            this.m_btnTestG1Protocol.Tag = "Test G1 Protocol";
            this.m_btnTestG1Protocol.Text = "G1";
            this.m_btnTestG1Protocol.Click += new System.EventHandler(this.ProcessTestG1Protocol);
            // 
            // m_btnTestDownloadProtocol
            // 
            this.m_btnTestDownloadProtocol.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.m_btnTestDownloadProtocol.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_btnTestDownloadProtocol.Image = ((System.Drawing.Image)(resources.GetObject("m_btnTestDownloadProtocol.Image")));
            this.m_btnTestDownloadProtocol.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.m_btnTestDownloadProtocol.Name = "m_btnTestDownloadProtocol";
            this.m_btnTestDownloadProtocol.Size = new System.Drawing.Size(31, 22);
            this.m_btnTestDownloadProtocol.Tag = "Download Protocol";
            this.m_btnTestDownloadProtocol.Text = "Dwl";
            this.m_btnTestDownloadProtocol.Click += new System.EventHandler(this.m_btnTestDownloadProtocol_Click);
            // 
            // m_serialNumberTextBox
            // 
            this.m_serialNumberTextBox.Name = "m_serialNumberTextBox";
            this.m_serialNumberTextBox.Size = new System.Drawing.Size(30, 25);
            // 
            // toolStripButton1
            // 
            this.toolStripButton1.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.toolStripButton1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStripButton1.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton1.Image")));
            this.toolStripButton1.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton1.Name = "toolStripButton1";
            this.toolStripButton1.Size = new System.Drawing.Size(30, 22);
            this.toolStripButton1.Tag = "Read iButton";
            this.toolStripButton1.Text = "Btn";
            this.toolStripButton1.Click += new System.EventHandler(this.toolStripButton1_Click);
            // 
            // toolStripSeparator3
            // 
            this.toolStripSeparator3.Name = "toolStripSeparator3";
            this.toolStripSeparator3.Size = new System.Drawing.Size(6, 25);
            // 
            // btnGxDebugClock
            // 
            this.btnGxDebugClock.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
            this.btnGxDebugClock.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnGxDebugClock.Image = ((System.Drawing.Image)(resources.GetObject("btnGxDebugClock.Image")));
            this.btnGxDebugClock.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.btnGxDebugClock.Name = "btnGxDebugClock";
            this.btnGxDebugClock.Size = new System.Drawing.Size(43, 22);
            this.btnGxDebugClock.Tag = "Debug Clock";
            this.btnGxDebugClock.Text = "GxClk";
            this.btnGxDebugClock.Click += new System.EventHandler(this.btnGxDebugClock_Click);
            // 
            // toolStripButton2
            // 
            this.toolStripButton2.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Image;
            this.toolStripButton2.Image = ((System.Drawing.Image)(resources.GetObject("toolStripButton2.Image")));
            this.toolStripButton2.ImageTransparentColor = System.Drawing.Color.Magenta;
            this.toolStripButton2.Name = "toolStripButton2";
            this.toolStripButton2.Size = new System.Drawing.Size(23, 22);
            this.toolStripButton2.Text = "toolStripButton2";
            this.toolStripButton2.Click += new System.EventHandler(this.toolStripButtonTestSpeed_Click);
            // 
            // fmProtocolTest
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 353);
            this.Controls.Add(this.toolStrip1);
            this.Name = "fmProtocolTest";
            this.Text = "Teste do protocolo de comunicação";
            this.Controls.SetChildIndex(this.m_OkBtn, 0);
            this.Controls.SetChildIndex(this.toolStrip1, 0);
            this.Controls.SetChildIndex(this.m_progressLabel, 0);
            this.Controls.SetChildIndex(this.m_progressBar, 0);
            this.Controls.SetChildIndex(this.m_autoScrollCheckBox, 0);
            this.Controls.SetChildIndex(this.groupBox2, 0);
            this.groupBox2.ResumeLayout(false);
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
