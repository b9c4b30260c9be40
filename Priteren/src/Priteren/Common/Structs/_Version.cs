using System;

namespace Priteren.Common.Structs
{
    /// <summary>
    /// Firmware/software version Major.Minor.Build.Revision, one byte each.
    /// </summary>
    [Serializable]
    public struct _Version : IComparable
    {
        #region Members
        private byte m_major;
        private byte m_minor;
        private byte m_build;
        private byte m_revision;
        #endregion

        public _Version(byte major, byte minor, byte build, byte revision)
        {
            m_major = major;
            m_minor = minor;
            m_build = build;
            m_revision = revision;
        }

        public _Version(byte major, byte minor, byte build) : this(major, minor, build, 0) { }

        public _Version(byte major, byte minor) : this(major, minor, 0, 0) { }

        /// <summary>
        /// From the packed form of MajorMinorBuildRevision.
        /// </summary>
        public _Version(int majorMinorBuildRevision)
            : this((byte)(majorMinorBuildRevision >> 24), (byte)(majorMinorBuildRevision >> 16),
                   (byte)(majorMinorBuildRevision >> 8), (byte)majorMinorBuildRevision) { }

        #region Accessors/Mutators
        public byte Major { get { return m_major; } set { m_major = value; } }
        public byte Minor { get { return m_minor; } set { m_minor = value; } }
        public byte Build { get { return m_build; } set { m_build = value; } }
        public byte Revision { get { return m_revision; } set { m_revision = value; } }

        /// <summary>
        /// The four bytes packed Major first: 1.2.3.4 gives 0x01020304.
        /// </summary>
        public uint MajorMinorBuildRevision
        {
            // The shifts run in int and the result is cast to uint. A major of 128 or more keeps
            // its bits, so equality, hashing and ordering all work on the full four bytes.
            get { return (uint)(m_major << 24 | m_minor << 16 | m_build << 8 | m_revision); }
        }
        #endregion

        #region Conversions
        /// <summary>
        /// A version word is decimal packed, as the devices send it: 1203 is 1.2.3 and 2515 is
        /// 2.5.15.
        /// </summary>
        public static implicit operator _Version(ushort value)
        {
            // Major is the thousands, minor the hundreds digit and build the last two digits;
            // revision is 0. The largest word, 65535, gives 65.5.35.
            return new _Version((byte)(value / 1000), (byte)(value / 100 % 10), (byte)(value % 100));
        }

        public static explicit operator ushort(_Version value)
        {
            // Revision is dropped. Only a minor up to 9 and a build up to 99 round-trip: 1.12.0
            // gives 2200, which reads back as 2.2.0.
            return (ushort)(value.m_major * 1000 + value.m_minor * 100 + value.m_build);
        }

        /// <summary>
        /// A version byte holds the major in the high nibble and the minor in the low one.
        /// </summary>
        public static implicit operator _Version(byte value)
        {
            // 0x12 gives 1.2.
            return new _Version((byte)(value >> 4), (byte)(value & 0x0F));
        }

        /// <summary>
        /// Reads the text ToString writes ("1.2.3.4"); missing parts are 0.
        /// </summary>
        public static explicit operator _Version(string value)
        {
            byte[] parts = new byte[4];
            // A null string throws. A part that is not a number from 0 to 255 makes byte.Parse
            // throw. Parts past the fourth are ignored.
            string[] text = value.Split('.');
            for (int i = 0; i < Math.Min(4, text.Length); i++)
                parts[i] = byte.Parse(text[i].Trim());
            return new _Version(parts[0], parts[1], parts[2], parts[3]);
        }
        #endregion

        #region Common operator overloads
        public static bool operator ==(_Version a, _Version b)
        {
            return a.MajorMinorBuildRevision == b.MajorMinorBuildRevision;
        }

        public static bool operator !=(_Version a, _Version b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return (obj is _Version) && (this == (_Version)obj);
        }

        public override int GetHashCode()
        {
            return (int)MajorMinorBuildRevision;
        }

        public int CompareTo(object value)
        {
            // Compares Major first, then Minor, Build and Revision, as the packed value orders
            // them. Anything that is not a _Version gives -1.
            return (value is _Version) ? MajorMinorBuildRevision.CompareTo(((_Version)value).MajorMinorBuildRevision) : -1;
        }

        public override string ToString()
        {
            return string.Format("{0}.{1}.{2}.{3}", m_major, m_minor, m_build, m_revision);
        }
        #endregion
    }
}
