/*
 * Keeps an in-memory list of GSM datagrams and moves it to and from files or streams. Loading
 * reads datagrams one after another until ReadFrom reports false and appends each one to the list;
 * saving writes the list in the order the datagrams were added. The file overloads open the file,
 * hand it to the stream overloads and close it afterwards. DataFooter is held separately and is
 * not read or written by these methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Priteren.Protocol.Hardware.GuardusGsm;

namespace Priteren.Data.GuardusGsm
{
    public class CGuardusGsmData : IGuardusData
    {
        public CDataFooter DataFooter
        {
            get { return m_dataFooter; }
            set { m_dataFooter = value; }
        }

        private CDataFooter m_dataFooter = new CDataFooter();

        private List<GuardusGsmDatagram> m_datagramList = new List<GuardusGsmDatagram>();

        public void Add(GuardusGsmDatagram datagram)
        {
            m_datagramList.Add(datagram);
        }

        public void Clear()
        {
            m_datagramList.Clear();
        }

        public bool LoadFrom(string pathFileName)
        {
            bool returnValue;

            FileStream dataStream = null;

            try
            {
                dataStream = new FileStream(pathFileName, FileMode.Open, FileAccess.Read);

                // Datagrams already in the list are kept; call Clear first to replace rather than
                // append.
                returnValue = LoadFrom(dataStream);
            }
            catch (Exception ex)
            {
                returnValue = false;
            }

            // The stream is closed after both success and failure; if the constructor threw,
            // nothing was opened.
            if (dataStream != null)
            {
                dataStream.Close();
            }

            return returnValue;
        }

        public bool LoadFrom(System.IO.Stream dataStream)
        {
            bool returnValue;

            try
            {
                for (; ; )
                {
                    GuardusGsmDatagram datagram = new GuardusGsmDatagram();
                    // A false from ReadFrom ends loading with success; an exception returns false
                    // but leaves the datagrams read before it in the list.
                    if (!datagram.ReadFrom(dataStream, 1000))
                        break;
                    m_datagramList.Add(datagram);
                }

                returnValue = true;
            }
            catch (Exception ex)
            {
                returnValue = false;
            }

            return returnValue;
        }

        public bool SaveTo(string pathFilename)
        {
            bool returnValue;

            FileStream dataStream = null;

            try
            {
                // Create truncates an existing file, so saving a shorter recording over a longer
                // file leaves no old bytes after the new ones.
                dataStream = new FileStream(pathFilename, FileMode.Create, FileAccess.ReadWrite);

                returnValue = SaveTo(dataStream);
            }
            catch (Exception ex)
            {
                returnValue = false;
            }

            if (dataStream != null)
            {
                dataStream.Close();
            }

            return returnValue;
        }

        public bool SaveTo(System.IO.Stream dataStream)
        {
            bool returnValue;

            try
            {
                foreach (GuardusGsmDatagram datagram in m_datagramList)
                {
                    // If a write throws, the datagrams before it have already reached the stream
                    // and the result is false.
                    datagram.WriteTo(dataStream);
                }

                returnValue = true;
            }
            catch (Exception ex)
            {
                returnValue = false;
            }

            return returnValue;
        }
    }
}
