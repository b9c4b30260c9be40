/*
 * Holds one firmware list entry (guardus type, hardware version and firmware version) and moves it
 * through an IDataBuffer. AddToBuffer writes the type as one byte, then the hardware byte, then
 * the version, and GetFromBuffer reads them back in the same order. The server's list handler
 * writes entries with AddToBuffer, and the client's list request reads them with GetFromBuffer.
 */
using System;
using System.Runtime.InteropServices;
using Priteren.Common;
using Priteren.Downloadi;
using Priteren.Protocol;
using _GuardusType = Priteren.Common.Constants._GuardusType;
using _Version = Priteren.Common.Structs._Version;

namespace Priteren.Protocol.Application
{
	public partial class CCommCenterCommunicationProtocol : CBaseProtocol
	{
		/// <summary>
		/// Pack = 1 lays the fields out byte by byte with no padding when the struct is marshalled.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct _FirmVersionListElement : IDataBufferItem, System.IComparable
		{
			private _GuardusType m_guardusType;
			private Byte m_hardwareVersion;
			private _Version m_firmwareVersion;

			public _GuardusType GuardusType
			{
				get { return (m_guardusType); }
				set { m_guardusType = value; }
			}
			public Byte HardwareVersion
			{
				get { return (m_hardwareVersion); }
				set { m_hardwareVersion = value; }
			}
			public _Version FirmwareVersion
			{
				get { return (m_firmwareVersion); }
				set { m_firmwareVersion = value; }
			}

			public override String ToString()
			{
				// X4 pads the hardware byte to four hex digits, so a value of 10 prints as 000A.
				return "GuardusType: " + GuardusType.ToString() + "\tHardwareVersion: " + HardwareVersion.ToString("X4") +
					"\tFirmwareVersion: " + m_firmwareVersion.ToString();
			}

			public override Int32 GetHashCode()
			{
				// XOR of the three field hashes; CompareTo orders entries by this value.
				return (m_guardusType.GetHashCode() ^ m_hardwareVersion.GetHashCode() ^ m_firmwareVersion.GetHashCode());
			}

			public Int32 CompareTo(Object obj)
			{
				if (obj is _FirmVersionListElement)
					return GetHashCode().CompareTo(((_FirmVersionListElement)obj).GetHashCode());
				return GetHashCode().CompareTo(obj);
			}

            public void AddToBuffer(IDataBuffer dataBuffer)
			{
				dataBuffer.AddData((Byte)m_guardusType);
				dataBuffer.AddData(m_hardwareVersion);
				dataBuffer.AddData(m_firmwareVersion);
			}

            public void GetFromBuffer(IDataBuffer dataBuffer)
			{
				// The byte is cast straight to _GuardusType, so a code with no named member comes
				// through as a plain numeric enum value.
				m_guardusType = (_GuardusType)dataBuffer.GetNextByte();
				m_hardwareVersion = dataBuffer.GetNextByte();
				m_firmwareVersion = dataBuffer.GetNextVersion();
			}
		}
	}
}
