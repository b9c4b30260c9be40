// Stand-in for the TMEX 1-Wire API of the DS9490R USB adapter (MelriVan.Dallas.DS9490R), with the
// calls the project makes. The adapter and its bus are modelled here: with the environment variable
// GUARDUS_SIMULATOR set, the adapter is on port 1 and its bus holds one identifier button (Button);
// else no adapter is found. The button answers search and access only; bytes streamed after that
// come back as sent (no device drives the bus), and it holds no file memory.
using System;

namespace MelriVan.Dallas
{
    public static class DS9490R
    {
        public enum Operation { haveSPU, arbitrary }
        public enum LevelMode { normal, strong5V }
        public enum Primed { noPrime, primeSPU }

        public struct FileEntry
        {
            public char[] name;
            public byte extension;
        }

        public struct DirectoryPath
        {
            public byte NumEntries;
            public char[][] Entries;
        }

        public struct Specification
        {
            public char[] Description;
        }

        private const short PortNumber = 1;
        private const short PortType = 6;
        private const short Error = -1;

        /// <summary>
        /// ROM code of the identifier button on the bus: the button of the simulated reader
        /// (stubs/simulator): family 01, six serial bytes, CRC-8.
        /// </summary>
        public static byte[] Button { get { return Priteren.Simulator.CSimReader.Device.Button; } }

        private static readonly bool s_present = Environment.GetEnvironmentVariable("GUARDUS_SIMULATOR") != null;
        private static int s_session;
        private static int s_lastHandle;
        /// <summary>
        /// The device the last search found: 0 = the button, -1 = none.
        /// </summary>
        private static int s_current = -1;

        private static bool Valid(int session)
        {
            return s_present && (session != 0) && (session == s_session);
        }

        public static short TMReadDefaultPort(ref short portNum, ref short portType)
        {
            if (!s_present)
                return 0;
            portNum = PortNumber;
            portType = PortType;
            return 1;
        }

        public static short Get_Version(ref string version)
        {
            version = "TMEX stand-in";
            return 1;
        }

        public static short TMGetTypeVersion(short portType, ref string version)
        {
            if (!s_present || (portType != PortType))
                return Error;
            version = "DS9490R (stand-in)";
            return 1;
        }

        /// <summary>
        /// A positive handle, 0 while another session holds the adapter, negative without an
        /// adapter on that port.
        /// </summary>
        public static int TMExtendedStartSession(short portNum, short portType, byte flags)
        {
            if (!s_present || (portNum != PortNumber) || (portType != PortType))
                return Error;
            if (s_session != 0)
                return 0;
            s_current = -1;
            return s_session = ++s_lastHandle;
        }

        public static short TMValidSession(int session)
        {
            return (short)(Valid(session) ? 1 : 0);
        }

        public static short TMEndSession(int session)
        {
            if (!Valid(session))
                return 0;
            s_session = 0;
            return 1;
        }

        public static short TMClose(int session)
        {
            return 1;
        }

        /// <summary>
        /// Resets the bus; 1 when the session is valid.
        /// </summary>
        public static short TMSetup(int session)
        {
            return (short)(Valid(session) ? 1 : Error);
        }

        public static short TMFirst(int session, ref byte state)
        {
            if (!Valid(session))
                return Error;
            s_current = 0;
            return 1;
        }

        public static short TMNext(int session, ref byte state)
        {
            // One device on the bus: the search ends after it.
            return (short)(Valid(session) ? 0 : Error);
        }

        /// <summary>
        /// Writes the ROM code of the device found last into rom[0..7].
        /// </summary>
        public static unsafe short TMRom(int session, ref byte state, ref short rom)
        {
            if (!Valid(session) || (s_current < 0))
                return Error;
            fixed (short* p = &rom)
            {
                for (int i = 0; i < 8; i++)
                    p[i] = Button[i];
            }
            return 1;
        }

        /// <summary>
        /// Reset and select the device found last: 1 when it answers.
        /// </summary>
        public static short TMAccess(int session, ref byte state)
        {
            if (!Valid(session))
                return Error;
            return (short)(s_current < 0 ? 0 : 1);
        }

        public static short TMOverAccess(int session, ref byte state)
        {
            return TMAccess(session, ref state);
        }

        public static short TMTouchByte(int session, short data)
        {
            return (short)(Valid(session) ? data & 0xFF : Error);
        }

        public static short TMTouchBit(int session, short bit)
        {
            return (short)(Valid(session) ? bit & 1 : Error);
        }

        public static short TMBlockStream(int session, ref byte[] buffer, short length)
        {
            return (short)(Valid(session) ? length : Error);
        }

        public static short TMOneWireLevel(int session, Operation operation, LevelMode level, Primed primed)
        {
            return (short)(Valid(session) ? (short)level : Error);
        }

        public static short TMGetFamilySpec(int session, byte[] state, ref Specification spec)
        {
            if (!Valid(session) || (s_current < 0))
                return Error;
            spec.Description = "Identifier button (serial number only)\0".ToCharArray();
            return 1;
        }

        public static short TMChangeDirectory(int session, byte[] state, Operation operation, ref DirectoryPath path)
        {
            return Error;
        }

        public static short TMFirstFile(int session, byte[] state, out FileEntry entry)
        {
            entry = new FileEntry();
            return Error;
        }

        public static short TMNextFile(int session, byte[] state, out FileEntry entry)
        {
            entry = new FileEntry();
            return Error;
        }

        public static short TMOpenFile(int session, byte[] state, FileEntry entry)
        {
            return Error;
        }

        public static short TMReadFile(int session, ref byte state, short handle, ref byte buffer, short length)
        {
            return Error;
        }

        public static short TMCloseFile(int session, ref byte state, short handle)
        {
            return Error;
        }
    }
}
