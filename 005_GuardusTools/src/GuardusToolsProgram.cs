using System;
using System.Windows.Forms;

namespace GuardusTools
{
	static class GuardusToolsProgram
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
        static void Main()
		{
			try
            {
            }
			catch	{
			}
			// Registers the hardware protocol type with the debug log class list before any form
			// opens, so protocol diagnostics from the update screen are covered.
			Priteren.Common.Log.CDebugLog.ClassList.Add( typeof(Priteren.Protocol.CBaseHardwareProtocol));
            Properties.Settings.Default.Reload();
            // Dump files always go to the program's own folder; this overrides whatever path was
            // reloaded from saved settings.
            Properties.Settings.Default.PathToDumpFiles = AppDomain.CurrentDomain.BaseDirectory;

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run( new fmBootloaderFirmwareUpdate(null));
            
            // Runs only after the update form closes, so the dump path set above is what gets
            // persisted.
            Properties.Settings.Default.Save();
		}

        private class CTeste
        {
            /// <summary>
            /// Writes one C array per input line, but count is never reset, so only the first line
            /// gets correct separators and closing brace.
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
                        // Breaks the output every 16 values, e.g. 20 values give rows of 16 and 4.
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
