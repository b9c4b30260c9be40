using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using GuardusTools;
using IntelHex;
using Priteren.Data.GuardusG;
using Priteren.Downloadi;
using Xunit;

namespace Priteren.Tests
{
    public class GuardusToolsTests
    {
        // The forms are reached by reflection: the test project has no WinForms reference.
        static object Call(object o, string name, params object[] args)
        {
            // Public and non-public so private handlers and Run are reachable. Lookup is by name
            // only, so an overloaded name would throw AmbiguousMatchException.
            return o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
        }

        // As Main opens a screen named on the command line.
        static object OpenTool(params string[] args)
        {
            return typeof(fmWorker).Assembly.GetType("GuardusTools.GuardusToolsProgram")
                .GetMethod("OpenTool", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
        }

        static void Close(object form)
        {
            // Close alone is not relied on, so the form is also disposed.
            Call(form, "Close");
            ((IDisposable)form).Dispose();
        }

        static string[] Log(object form)
        {
            object list = typeof(fmWorker).GetField("m_logListView", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            var items = (System.Collections.IEnumerable)list.GetType().BaseType.GetProperty("Items").GetValue(list);
            // The log is the text of each list item, in order.
            return items.Cast<object>().Select(i => (string)i.GetType().GetProperty("Text").GetValue(i)).ToArray();
        }

        /// <summary>
        /// Cable in bootloader mode: answers identify as model 0xA6, hardware 0, and every record
        /// with 0x1A; keeps each record sent.
        /// </summary>
        class BootCable : RealProxy
        {
            public List<string> Sent = new List<string>();
            public BootCable() : base(typeof(IDownloadi)) { }
            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                Type type = ((MethodInfo)call.MethodBase).ReturnType;
                // A null return cannot be unboxed for a value-type result, so those calls get a
                // default instance.
                object ret = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
                // Clone is shallow: `rec` below is the caller's own buffer, and the bytes written
                // reach it. Changes to args[0] come back as the out value.
                object[] args = (object[])call.Args.Clone();
                if (call.MethodName == "Send")
                {
                    // Each send is recorded as ':' followed by the uppercase hex of the bytes
                    // sent.
                    Sent.Add(":" + BitConverter.ToString((byte[])args[0], (int)args[1], (int)args[2]).Replace("-", ""));
                    ret = true;
                }
                else if (call.MethodName == "Receive")
                {
                    byte[] rec = (byte[])args[0];
                    // unchecked((byte)~0xA6) = 0x59.
                    rec[0] = 0x1A; rec[1] = 0xA6; rec[13] = unchecked((byte)~0xA6);
                    ret = rec.Length;
                }
                else if (call.MethodName == "ReceiveByte")
                {
                    args[0] = (byte)0x1A;
                    ret = true;
                }
                return new ReturnMessage(ret, args, args.Length, call.LogicalCallContext, call);
            }
        }

        [Fact]
        public void BootloaderSendsTheImageRecordsOfSegments00AndF0()
        {
            // The checksum of 02 00 00 00 01 02 is 0x100 - 0x05 = FB, so FC must be refused.
            Assert.Throws<FormatException>(() => IntelHexLine.Parse(":020000000102FC"));
            var cable = new BootCable();
            // The transparent proxy serves as the IDownloadi, and every call on it goes through
            // Invoke above.
            object form = Activator.CreateInstance(typeof(fmBootloaderFirmwareUpdate), cable.GetTransparentProxy());
            Call(form, "get_Handle");
            Call(form, "Run");
            ((IDisposable)form).Dispose();
            // The identify record, then the image without its data record of segment 0x0030.
            Assert.Equal(new[] { ":000000FF01", ":020000040000FA", ":04000000EF00F0120B", ":0200000400F00A",
                ":020000000102FB", ":020000040030CA", ":00000001FF" }, cable.Sent);

            // A chosen file without its end record is refused before any of its records goes out.
            string hex = Path.GetTempFileName();
            // Neither line is an end record.
            File.WriteAllLines(hex, new[] { ":020000040000FA", ":04000000EF00F0120B" });
            cable = new BootCable();
            form = Activator.CreateInstance(typeof(fmBootloaderFirmwareUpdate), cable.GetTransparentProxy());
            typeof(fmBootloaderFirmwareUpdate).GetField("m_firmwareFileName", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, hex);
            Call(form, "get_Handle");
            Call(form, "Run");
            Assert.Contains("Firwmare inválido", Log(form));
            ((IDisposable)form).Dispose();
            // Only the identify record went out.
            Assert.Equal(new[] { ":000000FF01" }, cable.Sent);
        }

        [Fact]
        public void CompareToursReportsTheLinesThatDiffer()
        {
            string f1 = Path.GetTempFileName(), f2 = Path.GetTempFileName();
            string line = "0x0101000a|TOUR INICIO             |000073  | Date Time => 27/07/11 {0} |Station ID => 0100000A | Guardus ID =>000073";
            // The first lines differ by 27 s and still compare OK. The second lines differ by 2
            // min and are reported as a different time.
            File.WriteAllLines(f1, new[] { string.Format(line, "06:00:13"), string.Format(line, "06:29:14") });
            File.WriteAllLines(f2, new[] { string.Format(line, "06:00:40"), string.Format(line, "06:31:14") });
            object form = Activator.CreateInstance(typeof(fmCompareTours), f1, f2);
            Call(form, "get_Handle");
            Call(form, "Run");
            string[] log = Log(form);
            ((IDisposable)form).Dispose();
            Assert.Equal(string.Format(line, "06:00:13") + " - OK.", log[1]);
            Assert.Equal("Hora diferente", log[2]);
            // The log ends by naming the first file.
            Assert.Equal("Fim do arquivo " + f1, log.Last());
        }

        [Fact]
        public void DateTimeWritesTheTypedTimeUnderTheInvariantCulture()
        {
            Environment.SetEnvironmentVariable("GUARDUS_SIMULATOR", "1");
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture; // as under C.UTF-8
            object form = OpenTool("fmDateTime", "hid");
            try
            {
                Call(form, "get_Handle");
                object box = typeof(fmDateTime).GetField("m_dateTimeTextBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
                // Day first. Under the invariant culture's default month-first parsing this text
                // has no month 25.
                box.GetType().GetProperty("Text").SetValue(box, "25/03/2027 10:20:30");
                Assert.True((bool)Call(form, "SetClock"));
                Assert.True((bool)Call(form, "ReadClock"));
                // The trailing seconds digit is left open, so the clock may tick between setting
                // and reading it.
                Assert.Contains(Log(form), l => l.StartsWith("Guardus: 25/03/2027 10:20:3"));
            }
            finally
            {
                Close(form);
                // Restored in finally, since the thread's culture would otherwise carry into later
                // tests on this thread.
                Thread.CurrentThread.CurrentCulture = culture;
            }
            // A clock test whose reads fail is not passed.
            form = Activator.CreateInstance(typeof(fmDateTime), new object[] { null });
            // With no interface, every read fails.
            Call(form, "get_Handle");
            Assert.False((bool)Call(form, "TestClock"));
            ((IDisposable)form).Dispose();
        }

        [Fact]
        public void ClosingAScreenDuringARunEndsTheRunAtOnce()
        {
            Environment.SetEnvironmentVariable("GUARDUS_SIMULATOR", "1");
            object form = OpenTool("fmDateTime", "hid");
            MethodInfo doEvents = typeof(fmWorker).BaseType.Assembly.GetType("System.Windows.Forms.Application").GetMethod("DoEvents");
            Call(form, "get_Handle");
            // The test button starts the run on m_mainThread.
            Call(form, "OkBtn_Click", typeof(fmDateTime).GetField("m_buttonTest", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form), EventArgs.Empty);
            Thread run = (Thread)typeof(fmWorker).GetField("m_mainThread", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            // The run logs through the form's thread, which the close waits on.
            for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end && !Log(form).Any(l => l.EndsWith(" OK!")); Thread.Sleep(20))
                doEvents.Invoke(null, null);
            var closing = System.Diagnostics.Stopwatch.StartNew();
            Close(form);
            // The run must end within 2 s of the close, and the close itself must take under 4 s.
            Assert.True(run.Join(2000));
            Assert.True(closing.ElapsedMilliseconds < 4000);
        }

        [Fact]
        public void G3ClassicUpdateWritesTheImageIntoTheFlashAndEnds()
        {
            Environment.SetEnvironmentVariable("GUARDUS_SIMULATOR", "1");
            // 4096 (0x1000) varying bytes, checked below at flash offset 0x1000.
            byte[] image = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray();
            // As Main does, the dump folder (where the image is read from) is the program's folder.
            object settings = typeof(fmWorker).Assembly.GetType("GuardusTools.Properties.Settings").GetProperty("Default").GetValue(null);
            settings.GetType().GetProperty("PathToDumpFiles").SetValue(settings, AppDomain.CurrentDomain.BaseDirectory);
            File.WriteAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "00001000.BIN"), image);
            object form = OpenTool("fmG3ClassicFirmwareUpdate", "hid");
            // Cancels a run that would otherwise retry for ever.
            var cancel = new Timer(_ => typeof(fmWorker).GetField("m_canceled", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, true), null, 20000, -1);
            // The timer fires once after 20 s; a period of -1 means no repeat.
            try
            {
                Call(form, "get_Handle");
                Call(form, "Run");
                string[] log = Log(form);
                Assert.Equal("Finalizado", log.Last());
                // Logged exactly once, so the run did not repeat its ending.
                Assert.Single(log, "Finalizado");
                byte[] flash = (byte[])typeof(Priteren.Simulator.CSimReader).GetField("m_flash", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Priteren.Simulator.CSimReader.Device);
                Assert.Equal(image, flash.Skip(0x1000).Take(image.Length));
            }
            finally
            {
                cancel.Dispose();
                Close(form);
            }
        }

        [Fact]
        public void FixGxIdRewritesTheWrongIdBytesOnce()
        {
            Environment.SetEnvironmentVariable("GUARDUS_SIMULATOR", "1");
            byte[] eeprom = (byte[])typeof(Priteren.Simulator.CSimReader).GetField("m_eeprom", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Priteren.Simulator.CSimReader.Device);
            // Puts bytes 0x2B and 0x2C at the values the fix must rewrite. The assert below
            // expects 05 01 11 00 00 at 0x28.
            eeprom[0x2B] = 0x17;
            eeprom[0x2C] = 0xC0;
            object form = OpenTool("fmFixGuardusGxID", "hid");
            var shown = new List<string>();
            // Closes each message box the screen shows, keeping its text.
            var closer = new Timer(_ =>
            {
                // Every 500 ms. OpenForms is copied with ToArray before the boxes close, and each
                // box is closed on its own thread through BeginInvoke.
                Type application = form.GetType().BaseType.Assembly.GetType("System.Windows.Forms.Application");
                foreach (object box in ((System.Collections.IEnumerable)application.GetProperty("OpenForms").GetValue(null)).Cast<object>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray())
                    box.GetType().GetMethod("BeginInvoke", new[] { typeof(Delegate) }).Invoke(box, new object[] { (Action)(() =>
                    {
                        lock (shown) shown.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                        Call(box, "Close");
                    }) });
            }, null, 500, 500);
            try
            {
                Call(form, "get_Handle");
                Call(form, "button1_Click", null, EventArgs.Empty);
                // The second click must find the id already fixed and leave the bytes as they are.
                Call(form, "button1_Click", null, EventArgs.Empty);
                Assert.Equal(new byte[] { 0x05, 0x01, 0x11, 0x00, 0x00 }, eeprom.Skip(0x28).Take(5));
                Assert.Equal(new[] { "Identificador corrigido com sucesso", "O identificador do Guardus já foi corrigido" }, shown);
            }
            finally
            {
                closer.Dispose();
                Close(form);
            }
        }

        [Fact]
        public void DS9490RTestLogsTheButtonTheAdapterReads()
        {
            Environment.SetEnvironmentVariable("GUARDUS_SIMULATOR", "1");
            object form = OpenTool("fmTestDS9490R", "ds9490r");
            MethodInfo doEvents = typeof(fmWorker).BaseType.Assembly.GetType("System.Windows.Forms.Application").GetMethod("DoEvents");
            FieldInfo canceled = typeof(fmWorker).GetField("m_canceled", BindingFlags.Instance | BindingFlags.NonPublic);
            Call(form, "get_Handle");
            // Run goes on its own thread because this thread has to pump DoEvents for the form.
            var run = new Thread(() => Call(form, "Run"));
            run.Start();
            try
            {
                // The reads are logged through the form's thread.
                for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end && !Log(form).Contains("01-000007123C5A-3C"); Thread.Sleep(50))
                    doEvents.Invoke(null, null);
                Assert.Contains("01-000007123C5A-3C", Log(form));
            }
            finally
            {
                // Cancels, then keeps pumping while joining, so the run's calls into the form
                // thread can finish.
                canceled.SetValue(form, true);
                while (!run.Join(50))
                    doEvents.Invoke(null, null);
                Close(form);
            }
        }

        [Fact]
        public void ParamsWriteRequireOfficerUnderItsOwnRow()
        {
            // The null is wrapped in an array so it is passed as one argument and not taken as the
            // argument array itself.
            object form = Activator.CreateInstance(typeof(fmParams), new object[] { null });
            // The two flags are given opposite values, so a swap of their rows would show.
            Call(form, "SetGuardProg", new _GUARDPROG { RequireOfficer = true, ReportRemain = false });
            var prog = (_GUARDPROG)Call(form, "GetGuardProg");
            ((IDisposable)form).Dispose();
            Assert.True(prog.RequireOfficer);
            Assert.False(prog.ReportRemain);
        }

        [Fact]
        public void XmlConverterExtractsEachImage()
        {
            // A new folder per run, so output from earlier runs cannot be mistaken for this one's.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.xml"), "<r><p Image=\"89504E47\"/><p Image=\"0102\"/></r>");
            object form = Activator.CreateInstance(typeof(fmXmlImageTxtConverter));
            typeof(fmXmlImageTxtConverter).GetField("m_srcFile", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, Path.Combine(dir, "a.xml"));
            Call(form, "Convert");
            ((IDisposable)form).Dispose();
            // Images are numbered in document order and saved as .png whatever their bytes.
            Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, File.ReadAllBytes(Path.Combine(dir, "a.00.png")));
            Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(dir, "a.01.png")));
        }
    }
}
