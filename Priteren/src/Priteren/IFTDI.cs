/*
 * Declares FTDI driver calls that work on an integer handle from FT_Open: close, read, write, set
 * timeouts and purge, each returning a status.
 */
namespace Priteren {
	public interface IFTDI {
		_FT_STATUS FT_Open(int deviceNumber, ref int pHandle);
		_FT_STATUS FT_Close(int ftHandle);
		_FT_STATUS FT_Read(int ftHandle, byte[] lpBuffer, uint nBufferSize, ref uint lpBytesReturned);
		_FT_STATUS FT_Write(int ftHandle, byte[] lpBuffer, uint nBufferSize, ref uint lpBytesWritten);
		_FT_STATUS FT_SetTimeouts(int ftHandle, uint ReadTimeout, uint WriteTimeout);
		_FT_STATUS FT_Purge(int ftHandle, uint Mask);
	}
}
