/*
 * Starts the tool application. It adds a protocol class to the debug log, reloads the settings and
 * sets the dump path, then runs either the bootloader firmware update screen (no arguments) or a
 * screen named on the command line. OpenTool finds that screen's type by reflection. For screens
 * that take an IDownloadi, it opens an interface through OpenInterface and closes the interface
 * again when the screen closes. Settings are saved once the message loop ends.
 */
using System;
using System.Windows.Forms;
using Priteren.Downloadi;

namespace GuardusTools
{
	static class GuardusToolsProgram
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
        static void Main(string[] args)
		{
			try
            {
            }
			catch	{
			}
			// Adds the hardware protocol type to the debug log's class list before any screen is
			// created.
			Priteren.Common.Log.CDebugLog.ClassList.Add( typeof(Priteren.Protocol.CBaseHardwareProtocol));
            Properties.Settings.Default.Reload();
            // The dump path is overwritten at every start with the application directory, so a
            // different saved value never survives a restart.
            Properties.Settings.Default.PathToDumpFiles = AppDomain.CurrentDomain.BaseDirectory;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With no arguments the firmware update screen gets a null interface; otherwise
            // args[0] names the screen to open.
            Form form = args.Length == 0 ? new fmBootloaderFirmwareUpdate(null) : OpenTool(args);
            // A screen that closes itself in its constructor (interface not found) is not run.
            if (!form.IsDisposed)
                Application.Run(form);
            
            // Runs only after Application.Run returns, so settings changed by the screen while it
            // was open are included.
            Properties.Settings.Default.Save();
		}

        /// <summary>
        /// Opens the tool form named by args[0]. A form that takes an IDownloadi gets the interface
        /// named by args[1] (or Settings.InterfaceSelected), closed with the form; fmCompareTours
        /// takes its two file names from args[1] and args[2].
        /// </summary>
        private static Form OpenTool(string[] args)
        {
            // The second argument makes a missing type throw and the third makes the lookup
            // case-insensitive, e.g. "fmxmlimagetxtconverter" resolves to
            // GuardusTools.fmXmlImageTxtConverter.
            Type type = typeof(GuardusToolsProgram).Assembly.GetType("GuardusTools." + args[0], true, true);
            if (type == typeof(fmCompareTours))
            {
                // Needs at least three arguments; with fewer, indexing args throws
                // IndexOutOfRangeException.
                return new fmCompareTours(args[1], args[2]);
            }
            // Screens without a constructor taking exactly one IDownloadi are built with their
            // parameterless constructor and get no interface.
            if (type.GetConstructor(new Type[] { typeof(IDownloadi) }) == null)
            {
                return (Form)Activator.CreateInstance(type);
            }
            // An interface named on the command line takes precedence over the one saved in
            // settings.
            string name = args.Length > 1 ? args[1] : Properties.Settings.Default.InterfaceSelected;
            // With no interface named the screen gets none, as from its parameterless constructor.
            IDownloadi downloadi = String.IsNullOrEmpty(name) ? null : OpenInterface(name);
            Form form = (Form)Activator.CreateInstance(type, downloadi);
            if (downloadi != null)
                form.FormClosed += delegate { downloadi.Close(); };
            return form;
        }

        /// <summary>
        /// hid, usbcable, serial:PORT, usb:N or ds9490r; opened, with the handshake parameters
        /// that the SDK server gives an interface.
        /// </summary>
        private static IDownloadi OpenInterface(string name)
        {
            // The name is split on ':' and its first part is matched case-insensitively, e.g.
            // "serial:COM3" gives port "COM3" and "usb:2" gives device 2. A missing part after the
            // colon throws IndexOutOfRangeException, and a non-numeric usb number throws
            // FormatException.
            string[] part = (name ?? "").Split(':');
            IDownloadi downloadi;
            switch (part[0].ToLowerInvariant())
            {
                case "hid": downloadi = new CDownloadHID(); break;
                case "usbcable": downloadi = new CUSBCable(); break;
                case "serial": downloadi = new CDownloadiSerial(part[1]); break;
                case "usb": downloadi = new CDownloadiUSBv2007(int.Parse(part[1])); break;
                case "ds9490r": downloadi = new CDownloadDS9490R(); break;
                default: throw new ArgumentException("Interface: hid, usbcable, serial:PORT, usb:N, ds9490r");
            }
            // The interface is opened before handshake parameters are added, and those are added
            // only when it exposes a ProcessCommunication object.
            downloadi.Open();
            if (downloadi.ProcessCommunication != null)
            {
                downloadi.ProcessCommunication.HandshakeParams.Add(new _handshakeParm(_HandshakeMode.ApplicationTouch, 650));
                downloadi.ProcessCommunication.HandshakeParams.Add(new _handshakeParm(_HandshakeMode.Application1Wire, 650));
                // The third handshake entry is added only for interfaces that report IR support.
                if (downloadi.IrSupport)
                    downloadi.ProcessCommunication.HandshakeParams.Add(new _handshakeParm(_HandshakeMode.ApplicationIr, 650));
            }
            return downloadi;
        }

        private class CTeste
        {
            /// <summary>
            /// Reads each line of space-separated hex tokens and writes it as a C byte array
            /// declaration, prefixing every token with 0x.
            /// </summary>
            public static void Split()
            {
                System.IO.StreamReader reader = new System.IO.StreamReader(@"c:\temp\teste.txt");
                System.IO.StreamWriter writer = new System.IO.StreamWriter(@"c:\temp\flash_mem.h");
                int count = 0;
                while (true)
                {
                    string line = reader.ReadLine();
                    if (line == null) break;
                    string[] splited = line.Split(' ');

                    string structCode = "const uns8 FLASH_MEM[0x{0}] = ";
                    string structCodeFormatted;
                    // The array size is the token count in four hex digits, e.g. a line of 20
                    // tokens gives "const uns8 FLASH_MEM[0x0014] = {".
                    structCodeFormatted = string.Format(structCode, splited.Length.ToString("X4"));
                    structCodeFormatted += "{\r\n";
                    writer.Write(structCodeFormatted);
                    foreach (string s in splited)
                    {
                        writer.Write("0x");
                        writer.Write(s);
                        count++;
                        if (count < splited.Length )
                            writer.Write( ", ");
                        else
                            writer.Write("\r\n};");
                        // Starts a new output line after every sixteenth value written.
                        if ((count % 16) == 0)
                        writer.Write("\r\n");
                    }
                }
                reader.Close();
                writer.Close();
            }
        }
    }
}
