// Stand-in for the M8000 reader's COM object (outside code, not available here), with the members
// M8000.Handler calls. With the environment variable GUARDUS_SIMULATOR set, it models one M8000
// probe on serial port 3: its 1-Wire ROM code (family 24), model, battery, a clock (3 minutes slow
// until set) and the records it holds, each a touched identifier button and the probe's unix time
// of the touch, which can be read and cleared. The probe answers only while its port is held. ROM
// codes are written as 16 hex digits high byte first, so the family is the last two. Without the
// variable it models a PC with no M8000 probe attached: every device call reports failure (0) and
// the read values stay empty, so M8000.Handler takes its own "not found" paths.
using System;
using System.Collections.Generic;
using System.Globalization;
using Priteren.Common;
using Priteren.Common.CRC;

namespace M8000
{
    public class M8000
    {
        public object Serial = "";
        public string CantRegistros = "0";
        public string Ano = "0", Mes = "0", Dia = "0", Hora = "0", Minuto = "0", Seg = "0";
        public string Msg2 = "";
        public string Modelo = "";
        public string Battery = "";
        public int NumPuerto;
        public string TSNDateTime = "";

        private static readonly bool s_present = Environment.GetEnvironmentVariable("GUARDUS_SIMULATOR") != null;

        // The probe: its port, ROM code (family 24, serial low byte first), model, battery charge,
        // clock offset from the PC, its records and the next one a download call reads.
        private const int ProbePort = 3;
        private readonly byte[] m_rom = { 0x24, 0x51, 0x3A, 0x0C, 0x00, 0x00, 0x00 };
        private const string ProbeModel = "M8000";
        private const string ProbeBattery = "87";
        private TimeSpan m_clockOffset = TimeSpan.FromMinutes(-3);
        private readonly List<string> m_records = new List<string>();
        private int m_next;

        public M8000()
        {
            // Three checkpoint buttons (family 01), touched one, two and three hours ago.
            for (int i = 1; i <= 3; ++i)
                m_records.Add(RomText(new byte[] { 0x01, (byte)(0x10 * i), 0x2B, 0x7C, 0x00, 0x00, 0x00 }) +
                    CDateTime.DateTimeToUnixTime(Clock.AddHours(i - 4)).ToString("X8"));
        }

        private DateTime Clock { get { return DateTime.Now + m_clockOffset; } }

        /// <summary>The seven ROM bytes with their CRC-8, as 16 hex digits high byte first.</summary>
        private static string RomText(byte[] rom)
        {
            byte[] code = new byte[8];
            Array.Copy(rom, code, 7);
            code[7] = CCRC8.Calc(CCRC8.ResetValue, code, 7);
            Array.Reverse(code);
            return BitConverter.ToString(code).Replace("-", "");
        }

        /// <summary>Hex text to the same number written in decimal digits.</summary>
        public string StrToHex(ref string text)
        {
            return ulong.Parse(text, NumberStyles.HexNumber).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>The probe counts seconds in unix time already; the value stays as given.</summary>
        public void ConvertStrSecToDateTime(ref decimal seconds) { }

        /// <summary>Tries one serial port; the probe is found only on its own port.</summary>
        public int M8000_BuscarPuerto(ref int port, ref int qCom)
        {
            NumPuerto = (s_present && port == ProbePort) ? port : 0;
            return (NumPuerto != 0) ? 1 : 0;
        }

        public int M8000_LiberarPuerto()
        {
            int held = (NumPuerto != 0) ? 1 : 0;
            NumPuerto = 0;
            return held;
        }

        public int M8000_LeerBoton()
        {
            if (NumPuerto == 0)
                return 0;
            Serial = RomText(m_rom);
            Modelo = ProbeModel;
            Battery = ProbeBattery;
            return 1;
        }

        public int M8000_SoloCantidadRegistros()
        {
            if (NumPuerto == 0)
                return 0;
            CantRegistros = m_records.Count.ToString(CultureInfo.InvariantCulture);
            return 1;
        }

        public int M8000_DateTime()
        {
            if (NumPuerto == 0)
                return 0;
            DateTime clock = Clock;
            Ano = clock.Year.ToString(CultureInfo.InvariantCulture);
            Mes = clock.Month.ToString(CultureInfo.InvariantCulture);
            Dia = clock.Day.ToString(CultureInfo.InvariantCulture);
            Hora = clock.Hour.ToString(CultureInfo.InvariantCulture);
            Minuto = clock.Minute.ToString(CultureInfo.InvariantCulture);
            Seg = clock.Second.ToString(CultureInfo.InvariantCulture);
            Msg2 = CDateTime.DateTimeToUnixTime(clock).ToString("X8");
            return 1;
        }

        /// <summary>Sets the probe's clock to the PC's.</summary>
        public int M8000_ProgramaFechaHora()
        {
            if (NumPuerto == 0)
                return 0;
            m_clockOffset = TimeSpan.Zero;
            return 1;
        }

        /// <summary>The record count, also returned; the next download call starts at the first.</summary>
        public int M8000_CantidadRegistros()
        {
            if (NumPuerto == 0)
                return 0;
            m_next = 0;
            CantRegistros = m_records.Count.ToString(CultureInfo.InvariantCulture);
            return m_records.Count;
        }

        /// <summary>The next two records into TSNDateTime; past the last one the memory reads zeros.</summary>
        public int M8000_DescargaRegistros()
        {
            if (NumPuerto == 0 || m_next >= m_records.Count)
                return 0;
            TSNDateTime = "";
            for (int i = m_next; i < m_next + 2; ++i)
                TSNDateTime += (i < m_records.Count) ? m_records[i] : new string('0', 24);
            m_next += 2;
            return 1;
        }

        /// <summary>Clears the records; 1 when done, as the other calls.</summary>
        public int M8000_BorrarRegistros()
        {
            if (NumPuerto == 0)
                return 0;
            m_records.Clear();
            CantRegistros = "0";
            return 1;
        }
    }
}
