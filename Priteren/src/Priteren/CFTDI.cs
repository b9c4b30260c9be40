/*
 * Presents an FTDI-style open, close, read, write, timeout and purge interface over
 * CDownloadHIDComm devices. FT_Open stores each device in three static dictionaries keyed by its
 * integer handle: the device, a receive buffer and a read position. Later calls look everything up
 * by that handle, and FT_Close removes all three entries. FT_Read serves bytes from the buffered
 * block and fetches a fresh full block from the device whenever the position reaches
 * RX_BUFFER_SIZE. Any exception, including a lookup with an unknown handle, is caught and reported
 * as FT_DEVICE_NOT_FOUND.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Priteren.Downloadi;

namespace Priteren
{
    /// <summary>
    /// Implement the official FTDI .NET interface, but behind it has a DownloadHIDComm object.
    /// To make the Containmentest program using DownloadHIDComm instead of the original FTDI drivers.
    /// </summary>
    [Guid("36705677-C75D-4666-95D1-0C8EC6F370FD")]
    [ComVisible(true)]
    public class CFTDI : IFTDI
    {
        /// <summary>
        /// Static, so every CFTDI instance shares the same handle table, buffers and read
        /// positions.
        /// </summary>
        private static Dictionary<Int32, CDownloadHIDComm> m_downloadHIDCommList = new Dictionary<Int32, CDownloadHIDComm>();
        private static Dictionary<Int32, Byte[]> m_downloadHIDCommbuffer = new Dictionary<Int32, byte[]>();
        private static Dictionary<Int32, Int32> m_downloadHIDCommbufferIndex = new Dictionary<Int32, Int32>();

        /// <summary>
        /// The returned handle is the handle of the opened device and is used as the key for later calls.
        /// </summary>
        public _FT_STATUS FT_Open(Int32 deviceNumber, ref Int32 pHandle)
        {
            try
            {
                CDownloadHIDComm downloadHIDComm = new CDownloadHIDComm();
                if (!downloadHIDComm.Open())
                    throw new Exception();

                pHandle = downloadHIDComm.Handle.ToInt32();

                // Dictionary.Add throws on a duplicate handle, which the catch turns into
                // FT_DEVICE_NOT_FOUND.
                m_downloadHIDCommList.Add(pHandle, downloadHIDComm);
                m_downloadHIDCommbuffer.Add(pHandle, new byte[downloadHIDComm.RX_BUFFER_SIZE + 1]);
                // Starting the position at RX_BUFFER_SIZE marks the buffer as used up, so the
                // first FT_Read reads a block from the device before copying anything.
                m_downloadHIDCommbufferIndex.Add(pHandle, downloadHIDComm.RX_BUFFER_SIZE);

                return _FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
        }
        public _FT_STATUS FT_Close(Int32 ftHandle)
        {
            try
            {
                // A handle of -1 skips all cleanup and still returns FT_OK.
                if (ftHandle != -1)
                {
                    m_downloadHIDCommList[ftHandle].Close();
                    m_downloadHIDCommList.Remove(ftHandle);
                    m_downloadHIDCommbuffer.Remove(ftHandle);
                    m_downloadHIDCommbufferIndex.Remove(ftHandle);
                }

                return _FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
        }
        public _FT_STATUS FT_Read(Int32 ftHandle, Byte[] lpBuffer, UInt32 nBufferSize, ref UInt32 lpBytesReturned)
        {
            try
            {
                lpBytesReturned = 0;

                Int32 bufferIndex = m_downloadHIDCommbufferIndex[ftHandle];

                while (lpBytesReturned < nBufferSize)
                {
                    // Example with RX_BUFFER_SIZE 64, position 60 and a 10-byte request: four
                    // bytes come from the current block, a new block is read, six more are copied,
                    // and the stored position becomes 6.
                    if (bufferIndex >= m_downloadHIDCommList[ftHandle].RX_BUFFER_SIZE)
                    {
                        Byte[] recBuffer = m_downloadHIDCommbuffer[ftHandle];
                        // A short read ends the loop, but any bytes already copied into lpBuffer
                        // are kept and counted.
                        if (m_downloadHIDCommList[ftHandle].readFromDevice(ref recBuffer, 0, m_downloadHIDCommList[ftHandle].RX_BUFFER_SIZE) != m_downloadHIDCommList[ftHandle].RX_BUFFER_SIZE)
                            break;

                        m_downloadHIDCommbuffer[ftHandle] = recBuffer;
                        bufferIndex = 0;
                    }

                    lpBuffer[lpBytesReturned++] = m_downloadHIDCommbuffer[ftHandle][bufferIndex++];
                }

                // Saving the position lets the next call continue inside the same block.
                m_downloadHIDCommbufferIndex[ftHandle] = bufferIndex;

                // Zero bytes copied means the first device read came up short.
                return lpBytesReturned == 0? _FT_STATUS.FT_IO_ERROR: _FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
        }
        public _FT_STATUS FT_Write(Int32 ftHandle, Byte[] lpBuffer, UInt32 nBufferSize, ref UInt32 lpBytesWritten)
        {
            try
            {
                if (!m_downloadHIDCommList[ftHandle].writeToDevice(lpBuffer, 0, (Int32)nBufferSize))
                    throw new Exception();

                // On success the whole requested count is reported as written, with no partial
                // counts.
                lpBytesWritten = nBufferSize;

                return _FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
        }
        public _FT_STATUS FT_SetTimeouts(Int32 ftHandle, UInt32 ReadTimeout, UInt32 WriteTimeout)
        {
            try
            {
                m_downloadHIDCommList[ftHandle].ReadTimeout = (Int32)ReadTimeout;
                m_downloadHIDCommList[ftHandle].WriteTimeout = (Int32)WriteTimeout;
                return _FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
        }
        public _FT_STATUS FT_Purge(Int32 ftHandle, UInt32 Mask)
        {
            try
            {
                // Mask is not used. Resetting the position discards any buffered bytes, so the
                // next read fetches a fresh block.
                m_downloadHIDCommList[ftHandle].Purge();
                m_downloadHIDCommbufferIndex[ftHandle] = m_downloadHIDCommList[ftHandle].RX_BUFFER_SIZE;
                return _FT_STATUS.FT_OK;
            }
            catch (Exception)
            {
                return _FT_STATUS.FT_DEVICE_NOT_FOUND;
            }
        }
    }
}
