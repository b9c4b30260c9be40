/*
 * Communication settings for the download HID link: read timeout 5000, write timeout 100.
 */
using System.IO.Ports;

using Priteren.Common;
using Priteren.Communication;


namespace Priteren.Downloadi
{
    public class CConfigDownloadHidComm : CConfigCommunication
    {
        public CConfigDownloadHidComm()
        {
            this.ReadTimeout = 5000;
            this.WriteTimeout = 100;
        }
    }
}
