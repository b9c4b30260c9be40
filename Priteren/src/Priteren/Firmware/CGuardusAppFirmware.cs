using System;
using System.IO;

using Priteren.Common;
using Priteren.Common.Structs;
using Priteren.Common.CRC;


namespace Priteren.Firmware
{
    /// <summary>
    /// Instance type responsible to handle a firmware file and to give access to its binary data in a binary format.
    /// The firmware file must following the Guardus(+) firmware format.
    /// </summary>
    public abstract class CGuardusAppFirmware
    {
        /// <summary>
        /// Holds the whole firmware file; CheckFirmware in subclasses parses from offset 0.
        /// </summary>
        protected byte[] m_mainDataBuffer;

        /// <summary>
        /// Device type
        /// </summary>
        public abstract Priteren.Common.Constants._GuardusType DeviceType { get; }
        /// <summary>
        /// Firmware version
        /// </summary>
        public abstract _Version FirmwareVersion { get; }
        /// <summary>
        /// Hardware version
        /// </summary>
        public abstract byte HardwareVersion { get; }

        /// <summary>
        /// Checks the firmware data.
        /// </summary>
        /// <returns>Returns true if the firmware data is valid.</returns>
        public abstract bool CheckFirmware();
        /// <summary>
        /// Loads a firmware from a file in disk.
        /// </summary>
        /// <param name="fileName">File name to be read.</param>
        /// <returns>Returns true when successfull.</returns>
        public virtual bool LoadFrom(string fileName)
        {
            bool result = false;
            // The FileStream constructor throws when the file cannot be opened, so the null check
            // never fails; the stream is not closed if LoadFrom throws.
            FileStream dataFile = new FileStream(fileName, FileMode.Open, FileAccess.Read);
            if (dataFile != null)
            {
                result = LoadFrom(dataFile);
                dataFile.Close();
            }
            return result;
        }

        /// <summary>
        /// Loads a firmware from a stream.
        /// </summary>
        /// <param name="dataStream">Stream to be read.</param>
        /// <returns>Returns true when successfull.</returns>
        public virtual bool LoadFrom(Stream dataStream)
        {
            bool result = true;

            try
            {
                // The whole stream is loaded at once, so its length must fit in memory and in an
                // int.
                m_mainDataBuffer = new byte[dataStream.Length];
                // Reads from the current position in a single call, which may return fewer bytes
                // than asked.
                dataStream.Read(m_mainDataBuffer, 0, m_mainDataBuffer.Length);
                // The result depends only on the check; a read error gives false through the
                // catch.
                result = CheckFirmware();
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }
    }
}
