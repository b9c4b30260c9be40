/*
 * Compresses and decompresses byte arrays and files with zlib, always through a ZOutputStream
 * whose constructor sets the direction: given a compression level it deflates, without one it
 * inflates. The buffer methods collect output in a MemoryStream and copy it out after finish().
 * The file methods pump the input file through CopyStream into the zlib stream over the output
 * file. Every method catches its exceptions and reports failure as null or false.
 */
using System;
using System.IO;
using ComponentAce.Compression.Libs.zlib;

namespace Priteren.Common
{
    public class CZlib
    {
        #region --> CopyStream

        public static bool CopyStream(Stream input, Stream output)
        {
            try
            {
                // Data moves in chunks of at most 2000 bytes, so input of any length is copied
                // without loading it whole; the loop ends when Read returns 0 at end of input.
                byte[] buffer = new byte[2000];
                int len;
                while ((len = input.Read(buffer, 0, 2000)) > 0)
                {
                    output.Write(buffer, 0, len);
                }
                output.Flush();
                return true;
            }
            catch (Exception )
            {
                // Any read or write error yields false, and bytes already written stay in output.
                return false; 
            }
        }

        #endregion

        #region --> CompressBuffer

        public static byte[] CompressBuffer( byte[] buffer ) 
        {

            MemoryStream memories = null;
            ZOutputStream zipstream = null;
            try
            {
                memories = new MemoryStream();
                // Passing a level makes this stream deflate whatever is written to it.
                zipstream = new ZOutputStream(memories, zlibConst.Z_DEFAULT_COMPRESSION);

                zipstream.Write(buffer, 0, buffer.Length);
                // finish() writes the final compressed block into memories, so reading the
                // MemoryStream before it would miss the tail of the data.
                zipstream.finish();
                byte[] Obuffer = new byte[memories.Length];
                // Writing left the position at the end, so it is rewound; for example, 500 output
                // bytes give a 500-byte array filled from offset 0.
                memories.Seek(0, SeekOrigin.Begin);
                memories.Read(Obuffer, 0, Obuffer.Length);
                return Obuffer;
            }
            catch (Exception )
            {
                // A null buffer or a library error returns null instead of throwing.
                return null; 
            }
            finally 
            {
                if (memories != null)
                {
                    memories.Close();
                }
                if (zipstream != null)
                {
                    zipstream.Close();
                }
            }
        }

        #endregion

        #region --> DecompressBuffer

        public static byte[] DecompressBuffer(byte[] buffer)
        {
            MemoryStream memories = null;
            ZOutputStream zipstream = null;
            try
            {
                memories = new MemoryStream();
                // Without a level the stream inflates, so the compressed bytes written here come
                // out decompressed in memories.
                zipstream = new ZOutputStream(memories);

                zipstream.Write(buffer, 0, buffer.Length);
                zipstream.finish();
                byte[] Obuffer = new byte[memories.Length];
                memories.Seek(0, SeekOrigin.Begin);
                memories.Read(Obuffer, 0, Obuffer.Length);
                return Obuffer;
            }
            catch (Exception )
            {
                // Input that is not valid zlib data ends here as null.
                return null; 
            }
            finally 
            {
                if (memories != null)
                {
                    memories.Close();
                }
                if (zipstream != null)
                {
                    zipstream.Close();
                }
            }
        }
        #endregion

        #region --> CompressFile

        public static bool CompressFile(string inFile, string outFile)
        {
            FileStream outStream = null;
            ZOutputStream Compressedstream = null;
            FileStream inStream = null;
            try
            {
                //--> Создание потока выходного файла
                outStream = new FileStream(outFile, FileMode.Create);
                //--> Создание потока сжатия файла
                Compressedstream = new ZOutputStream(outStream, zlibConst.Z_DEFAULT_COMPRESSION);
                //--> Открытие сжимаемого файла
                inStream = new FileStream(inFile,FileMode.Open, FileAccess.Read, FileShare.ReadWrite) ;
                // CopyStream's false on a copy error passes straight to the caller.
                return CopyStream(inStream, Compressedstream);
            }
            catch (Exception)
            {
                return false; 
            }
            finally 
            {
                // The compression stream is closed before outStream so it can write its remaining
                // output into the still-open file.
                if (Compressedstream != null)
                {
                    Compressedstream.Close();
                }
                if (outStream != null)
                {
                    outStream.Close();
                }
                if (inStream != null)
                {
                    inStream.Close();
                }
            }
        }

        #endregion
   
        #region --> DecompressFile

        public static bool DecompressFile(string inFile, string outFile)
        {
            FileStream outStream = null;
            ZOutputStream Compressedstream = null;
            FileStream inStream = null;
            try
            {
                //--> Создание потока выходного файла, в который будут распаковываться данные из сжатого
                outStream = new FileStream(outFile, FileMode.Create);
                //--> Создание потока для распаковки файла
                Compressedstream = new ZOutputStream(outStream);
                //--> Открытие распаковываемого файла
                inStream = new FileStream(inFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // Compressed bytes from inFile go into the inflating stream, which writes the
                // decompressed result to outFile.
                return CopyStream(inStream, Compressedstream);
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                if (Compressedstream != null)
                {
                    Compressedstream.Close();
                }
                if (outStream != null)
                {
                    outStream.Close();
                }
                if (inStream != null)
                {
                    inStream.Close();
                }
            }
        }

        #endregion

    }
}
