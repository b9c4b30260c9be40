using System;
using Priteren.Common.Constants;

namespace Priteren.Common.Structs
{
    /// <summary>
    /// Identification a download interface reports about itself.
    /// </summary>
    [Serializable]
    public struct _InterfaceId
    {
        /// <summary>
        /// The probe protocol an interface declares (sent as a byte).
        /// </summary>
        public enum TProbeProtocol : byte
        {
            None = 0,
            Guardus = 1,
            GuardusGx = 2,
        }

        public _InterfaceCode HardwareId;
        public _Version MonFwVersion;
        public _Version AppFwVersion;
        public uint SerialNumber;
        public ushort MaxBufferSize;
        public string InterfaceName;
        public TProbeProtocol ProbeProtocol;

        /// <summary>
        /// 255 in HardwareId marks an id not read yet.
        /// </summary>
        public void Empty()
        {
            HardwareId = (_InterfaceCode)255;
            MonFwVersion = new _Version();
            AppFwVersion = new _Version();
            SerialNumber = 0;
            MaxBufferSize = 0;
            InterfaceName = "";
            ProbeProtocol = TProbeProtocol.None;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1}) Sn: {2} Fw: {3}/{4}", InterfaceName, HardwareId, SerialNumber, MonFwVersion, AppFwVersion);
        }
    }
}
