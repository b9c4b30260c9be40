/*
 * Runs data through the native ProcessFile routine in CheckFile.dll, either in a byte array or by
 * copying a whole stream. The DLL is checked for once at type load, and a missing or unloadable
 * DLL makes every call return NoError without calling it.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Priteren.Scramble
{
	public static class CScramble
	{
		#region Dll
		public enum CScrambleError
		{
			Error		= 0,
			NoError		= 1
		}

		private const string DllName = "CheckFile.dll";
		
		private static Boolean s_dllOk = true;
		
		[DllImport("CheckFile.dll", SetLastError = true)]
		private static extern unsafe int ProcessFile(byte* buffer, UInt32 size, UInt32 offset);

		static CScramble()
		{
			// File.Exists with a relative name is resolved against the current working directory.
			s_dllOk = File.Exists(DllName);
		}
		#endregion

		/// <summary>
		/// Reads the whole stream from the start into one buffer and processes it in place. It
		/// returns a new MemoryStream at the caller's original position, or null on error, and the
		/// original stream's position is restored in both cases.
		/// </summary>
		public static Stream Descramble(Stream dataStream, UInt64 offset)
		{
			Stream ret;
			
			long position = dataStream.Position;
			dataStream.Seek(0, SeekOrigin.Begin);
			try
			{
				byte[] buffer = new byte[dataStream.Length];
				dataStream.Read(buffer, 0, buffer.Length);
				if(Descramble( buffer, (ulong)buffer.Length, offset) == CScrambleError.NoError)
				{
					ret = new MemoryStream(buffer);
				}
				else
				{
					ret = null;
				}
			}
			catch
			{
				ret = null;
			}
			
			if(ret != null)
			{
				ret.Seek(position, SeekOrigin.Begin);
			}
			dataStream.Seek(position, SeekOrigin.Begin);
			
			return ret;
		}

		/// <summary>
		/// Pins the buffer so the native code gets a stable pointer. An empty buffer makes
		/// &amp;buffer[0] throw, which the general catch reports as NoError.
		/// </summary>
		public static unsafe CScrambleError Descramble(byte[] buffer, UInt64 size, UInt64 offset)
		{
			CScrambleError ret;
			try
			{
				if(s_dllOk)
				{
					fixed(byte *ptr = &buffer[0])
					{                    
						ret =(CScrambleError) ProcessFile(ptr, (UInt32)size+1, (UInt32)offset);
					}
				}
				else
				{
					ret = CScrambleError.NoError;
				}
			}
			catch(DllNotFoundException)
			{
			    ret = CScrambleError.NoError;
			    s_dllOk = false;
			}
            catch (BadImageFormatException)
            {
                ret = CScrambleError.NoError;
                s_dllOk = false;
            }
			catch(Exception)
			{
			    ret = CScrambleError.NoError;
			}
		    
			return ret;
		}
	}

}
