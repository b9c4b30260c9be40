/*
 * Static helpers shared across the program. They cover enum description lookup, big-endian and
 * little-endian integer packing into byte arrays with an offset cursor, BCD conversion, choosing
 * the due programming file for a device, unique file naming, and saving files with optional
 * encryption. The encrypt, save and decrypt routines share one file layout: a 32-byte key, then a
 * 16-byte IV, then ciphertext. ExpireFile and ExpireDate XOR an expiry time with an assembly
 * version. The only shared state is the creatingFile lock, which SaveFile uses to serialise
 * choosing a file name and creating the file.
 */
namespace Priteren.Common
{
   using System;
   using System.Text;
   using System.Reflection;
   using System.ComponentModel;
   using System.Net;
   using System.IO;
   using Priteren.Common.Constants;
   using Priteren.Common.Structs;
   using System.Security.Cryptography;
   using System.Net.NetworkInformation;

   /// <summary>
   /// Classe que disponibiliza Rotinas Auxilares de uso Geral   
   /// </summary>
   public class CUtil
   {
      /// <summary>
      /// Held while SaveFile picks a name and creates the file with CreateNew, so two threads in
      /// this process cannot both pick a name that GetNewFileName found free. It does not guard
      /// against other processes.
      /// </summary>
      private static object creatingFile = new object();
      
      #region Metodos Publicos
      /// <summary>
      /// Retorna so nome da constante conh a decrição do enum
      /// </summary>
      /// <param name="value"></param>
      /// <returns></returns>
      public static string GetEnumValueDescription(object value)
      {
         string sName = string.Empty;
         if (value != null)
         {
            sName = value.ToString();
            Type type = value.GetType();

            try
            {
               sName = Enum.GetName(type, value);

               // Only the first DescriptionAttribute declared directly on the member's static
               // field is used.
               object[] objs = (type.GetField(sName).GetCustomAttributes(typeof(DescriptionAttribute), false));
               DescriptionAttribute des = null;
               if (objs.Length > 0)
               {
                  des = (DescriptionAttribute)objs[0];
               }
               if (des != null)
               {
                  sName = des.Description;
               }
            }
            catch (ArgumentNullException)
            {
               sName = string.Empty;
            }
            catch (ArgumentException)
            {
               sName = value.ToString();
            }
         }

         return sName;
      }

      /// <summary>
      /// Converte escala de battery de guardus antigos para o atual
      /// </summary>
      /// <param name="OldBattery"></param>
      /// <returns></returns>
      public static byte OldBatteryToNewBattery(ushort OldBattery)
      {
         if (OldBattery <= 3648)
         {
            return 152;
         }
         else if (OldBattery <= 3901)
         {
            return 145;
         }
         else if (OldBattery <= 4206)
         {
            return 136;
         }
         else if (OldBattery <= 4543)
         {
            return 128;
         }
         else if (OldBattery <= 4951)
         {
            return 120;
         }
         else if (OldBattery <= 5456)
         {
            return 112;
         }
         else if (OldBattery <= 6076)
         {
            return 104;
         }
         else if (OldBattery <= 6848)
         {
            return 96;
         }
         else if (OldBattery <= 7823)
         {
            return 90;
         }
         else
         {
            return 80;
         }
      }

      /// <summary>
      /// Each member's value equals the number of bytes that Decode reads for it.
      /// </summary>
      public enum DataSize
      {
         Byte = 1,
         Word = 2,
         DWord = 4
      }

      /// <summary>
      /// Each overload taking Offset by value calls the ref overload on a copy, so the caller's
      /// offset is not moved. The ref overloads advance Offset by the number of bytes written.
      /// Errors such as a null array or an index past the end are caught and ignored.
      /// </summary>
      public static void EncodeByte(byte[] DataOut, byte DataIn, uint Offset)
      {
         EncodeByte(DataOut, DataIn, ref Offset);
      }
      public static void EncodeByte(byte[] DataOut, byte DataIn, ref uint Offset)
      {
         try
         {
            DataOut[Offset++] = DataIn;
         }
         catch (Exception)
         {
         }
      }
      public static void EncodeWord(byte[] DataOut, ushort DataIn, uint Offset)
      {
         EncodeWord(DataOut, DataIn, ref Offset);
      }
      /// <summary>
      /// Writes the most significant byte first (big-endian).
      /// </summary>
      public static void EncodeWord(byte[] DataOut, ushort DataIn, ref uint Offset)
      {
         try
         {
            // For example, 0x1234 at offset 0 writes 0x12 then 0x34, and the ref Offset ends at 2.
            DataOut[Offset++] = (byte)((DataIn >> 8) & 0xFF);
            DataOut[Offset++] = (byte)((DataIn >> 0) & 0xFF);
         }
         catch (Exception)
         {
         }
      }
      public static void EncodeDWord(byte[] DataOut, uint DataIn, uint Offset)
      {
         EncodeDWord(DataOut, DataIn, ref Offset);
      }
      public static void EncodeDWord(byte[] DataOut, uint DataIn, ref uint Offset)
      {
         try
         {
            // For example, 0x01020304 is stored as 01 02 03 04.
            DataOut[Offset++] = (byte)((DataIn >> 24) & 0xFF);
            DataOut[Offset++] = (byte)((DataIn >> 16) & 0xFF);
            DataOut[Offset++] = (byte)((DataIn >> 8) & 0xFF);
            DataOut[Offset++] = (byte)((DataIn >> 0) & 0xFF);
         }
         catch (Exception)
         {
         }
      }

      /// <summary>
      /// Dispatches on DataSize. Byte, and any value not listed, falls through to DecodeByte. The
      /// result is widened to UInt32, and the caller's Offset is not advanced.
      /// </summary>
      public static UInt32 Decode(byte[] DataIn, uint Offset, DataSize DalaLen)
      {
         switch (DalaLen)
         {
            case DataSize.DWord:
               return DecodeDWord(DataIn, ref Offset);
            case DataSize.Word:
               return DecodeWord(DataIn, ref Offset);
            default:
               return DecodeByte(DataIn, ref Offset);
         }
      }
      public static byte DecodeByte(byte[] DataIn, uint Offset)
      {
         return DecodeByte(DataIn, ref Offset);
      }
      /// <summary>
      /// Returns 0 when the read fails, so a failed read looks the same as a stored zero.
      /// </summary>
      public static byte DecodeByte(byte[] DataIn, ref uint Offset)
      {
         byte bRet = 0;
         try
         {
            bRet = DataIn[Offset++];
         }
         catch (Exception)
         {
         }
         return bRet;
      }
      public static ushort DecodeWord(byte[] DataIn, uint Offset)
      {
         return DecodeWord(DataIn, ref Offset);
      }
      public static ushort DecodeWord(byte[] DataIn, ref uint Offset)
      {
         ushort wRet;
         try
         {
            wRet = DataIn[Offset++];
            // The shift binds tighter than the OR, so this is (high << 8) | next. Bytes 0x12, 0x34
            // give 0x1234.
            wRet = (ushort)((DataIn[Offset++] | wRet << 8));
         }
         catch (Exception)
         {
            // Any failure, such as too few bytes left, yields 0 rather than a partial value.
            wRet = 0;
         }
         return wRet;
      }
      public static uint DecodeDWord(byte[] DataIn, uint Offset)
      {
         return DecodeDWord(DataIn, ref Offset);
      }
      public static uint DecodeDWord(byte[] DataIn, ref uint Offset)
      {
         uint dwRet;
         try
         {
            // Shifts in four bytes, most significant first: 01 02 03 04 gives 0x01020304.
            dwRet = DataIn[Offset++];
            dwRet = (uint)(DataIn[Offset++] | dwRet << 8);
            dwRet = (uint)(DataIn[Offset++] | dwRet << 8);
            dwRet = (uint)(DataIn[Offset++] | dwRet << 8);
         }
         catch (Exception)
         {
            dwRet = 0;
         }
         return dwRet;
      }

      /* LSB = Less Significant Bytes */
      public static void EncodeByteLSB(byte[] DataOut, byte DataIn, uint Offset)
      {
         EncodeByteLSB(DataOut, DataIn, ref Offset);
      }
      public static void EncodeByteLSB(byte[] DataOut, byte DataIn, ref uint Offset)
      {
         try
         {
            DataOut[Offset++] = DataIn;
         }
         catch (Exception)
         {
         }
      }
      public static void EncodeWordLSB(byte[] DataOut, ushort DataIn, uint Offset)
      {
         EncodeWordLSB(DataOut, DataIn, ref Offset);
      }
      public static void EncodeWordLSB(byte[] DataOut, ushort DataIn, ref uint Offset)
      {
         try
         {
            // 0x1234 is written as 0x34 then 0x12.
            DataOut[Offset++] = (byte)((DataIn >> 0) & 0xFF);
            DataOut[Offset++] = (byte)((DataIn >> 8) & 0xFF);
         }
         catch (Exception)
         {
         }
      }
      public static void EncodeDWordLSB(byte[] DataOut, uint DataIn, uint Offset)
      {
         EncodeDWordLSB(DataOut, DataIn, ref Offset);
      }
      public static void EncodeDWordLSB(byte[] DataOut, uint DataIn, ref uint Offset)
      {
         try
         {
            // 0x01020304 is written as 04 03 02 01.
            DataOut[Offset++] = (byte)((DataIn >> 0) & 0xFF);
            DataOut[Offset++] = (byte)((DataIn >> 8) & 0xFF);
            DataOut[Offset++] = (byte)((DataIn >> 16) & 0xFF);
            DataOut[Offset++] = (byte)((DataIn >> 24) & 0xFF);
         }
         catch (Exception)
         {
         }
      }

      public static byte DecodeByteLSB(byte[] DataIn, uint Offset)
      {
         return DecodeByteLSB(DataIn, ref Offset);
      }
      public static byte DecodeByteLSB(byte[] DataIn, ref uint Offset)
      {
         byte bRet = 0;
         try
         {
            bRet = DataIn[Offset++];
         }
         catch (Exception)
         {
         }
         return bRet;
      }
      public static ushort DecodeWordLSB(byte[] DataIn, uint Offset)
      {
         return DecodeWordLSB(DataIn, ref Offset);
      }
      public static ushort DecodeWordLSB(byte[] DataIn, ref uint Offset)
      {
         ushort wRet = 0;
         try
         {
            // Reads by fixed index and advances Offset only after both bytes are read, so a failed
            // read leaves the caller's offset unchanged. Bytes 0x34, 0x12 give 0x1234.
            wRet = DataIn[Offset + 1];
            wRet = (ushort)(DataIn[Offset + 0] | wRet << 8);
            Offset += 2;
         }
         catch (Exception)
         {
         }
         return wRet;
      }
      public static uint DecodeDWordLSB(byte[] DataIn, uint Offset)
      {
         return DecodeDWordLSB(DataIn, ref Offset);
      }
      public static uint DecodeDWordLSB(byte[] DataIn, ref uint Offset)
      {
         uint dwRet = 0;
         try
         {
            // Builds the value from the highest byte (Offset+3) down to Offset+0, so 04 03 02 01
            // gives 0x01020304. Offset moves by 4 only on success.
            dwRet = DataIn[Offset + 3];
            dwRet = (uint)(DataIn[Offset + 2] | dwRet << 8);
            dwRet = (uint)(DataIn[Offset + 1] | dwRet << 8);
            dwRet = (uint)(DataIn[Offset + 0] | dwRet << 8);
            Offset += 4;
         }
         catch (Exception)
         {
         }
         return dwRet;
      }

      /// <summary>
      /// Converte um numero decimal  para BCD
      /// </summary>
      /// <param name="bByte">Numerdo Decimal</param>
      /// <returns>Numero BCD</returns>
      public static byte ByteToBCD(byte bByte)
      {
         byte bBCD;
         try
         {
            byte[] arBits = new byte[2];

            arBits[1] = (byte)(bByte / 10);
            arBits[0] = (byte)(bByte % 10);

            bBCD = (byte)(arBits[1] << 4 | (arBits[0] & 0x0F));
         }
         catch (Exception)
         {
            bBCD = 0;
         }
         return bBCD;
      }

      /// <summary>
      /// Returns the path of the chosen .prg file, or null if none qualifies. The chosen schedule
      /// is passed back through programSchedule, on which Empty() is called first. Files with a
      /// different SDK flag, a non-matching serial, or a time still in the future are skipped and
      /// left untouched. Expired or outranked files have their .prg deleted and a .prd copy written
      /// with status Expired or Ignored. Any exception moves the file toward invalidPath.
      /// </summary>
      public static String FindProgramming(_GuardusId guardusId, String programFilesPath, String invalidPath, Boolean sdkProgramming, ref _ProgramSchedule programSchedule)
      {
         String firstFile = null;
         
         String[] programingFiles;
         // The device model selects the file name pattern; any model not listed uses the "~G1"
         // pattern.
         if (guardusId.Model == _GuardusType.GuardusT)
         {
            programingFiles = Directory.GetFiles(programFilesPath, "~T1*.prg");
         }
         else if (guardusId.Model == _GuardusType.Celular)
         {
            programingFiles = Directory.GetFiles(programFilesPath, "~M1*.prg");
         }
         else if (guardusId.Model == _GuardusType.TraxxerT9)
         {
            programingFiles = Directory.GetFiles(programFilesPath, "~GSM*.prg");
         }
         else
         {
            programingFiles = Directory.GetFiles(programFilesPath, "~G1*.prg");
         }
         programSchedule.Empty();
         if (programingFiles.Length > 0)
         {
            // One UTC Unix timestamp is taken before the loop, so every file is judged against the
            // same instant.
            UInt32 now = CDateTime.DateTimeToUnixTime(DateTime.UtcNow);
           
            foreach (String fileName in programingFiles)
            {
               try
               {
                  _ProgramSchedule newProgramSchedule = new _ProgramSchedule();

                  if (!newProgramSchedule.FromFile(fileName))
                  {
                     throw new Exception("Programing file invalid !");
                  }

                  if (sdkProgramming != newProgramSchedule.SDKProgramming)
                  {
                     continue;
                  }

                  //// Verifica se o numero de serie bate
                  if (!guardusId.SerialNumber.ToString("X12").ToUpper().EndsWith(newProgramSchedule.SerialNumber.ToUpper()))
                  {
                     continue;
                  }
                  //// Verifica se o tempo já chegou
                  if (now < newProgramSchedule.DateTimeToProgram)
                  {
                     continue;
                  }
                  //// Verifica se o tempo de validade ja expirou
                  if (newProgramSchedule.DateTimeExpire < now)
                  {
                     newProgramSchedule.Status = _ProgramSchedule._Status.Expired;
                     File.Delete(fileName);
                     // The .prd name keeps the original base name and folder and only swaps the
                     // extension.
                     String fileNameProgrammed = Path.Combine(Path.GetDirectoryName(fileName), Path.GetFileNameWithoutExtension(fileName) + ".prd");
                     newProgramSchedule.SaveToFile(fileNameProgrammed);

                     continue;
                  }
                  else
                  {
                     String ignoreFileName;
                     _ProgramSchedule ignoreProgramSchedule;

                     // Only a strictly later DateTimeToProgram replaces the current pick. On a
                     // tie, the file already chosen stays and the new one is ignored.
                     if (newProgramSchedule.DateTimeToProgram > programSchedule.DateTimeToProgram)
                     {
                        ////só aceita programação mais atual       
                        ignoreFileName = firstFile;
                        ignoreProgramSchedule = programSchedule;

                        firstFile = fileName;
                        programSchedule = newProgramSchedule;
                     }
                     else
                     {
                        ignoreFileName = fileName;
                        ignoreProgramSchedule = newProgramSchedule;
                     }

                     // ignoreFileName is null only when the newly accepted file replaces no
                     // earlier pick.
                     if (ignoreFileName != null)
                     {
                        ignoreProgramSchedule.Status = _ProgramSchedule._Status.Ignored;
                        File.Delete(ignoreFileName);
                        ignoreFileName = Path.Combine(Path.GetDirectoryName(ignoreFileName), Path.GetFileNameWithoutExtension(ignoreFileName) + ".prd");
                        ignoreProgramSchedule.SaveToFile(ignoreFileName);
                     }
                  }
               }
               catch (Exception)
               {
                  // Any failure in this file's processing, including an unreadable schedule or a
                  // failed delete or save, sends the file to invalidPath. The result of MoveFile
                  // is not checked.
                  MoveFile(fileName, invalidPath);
               }
            }
         }
        
         return firstFile;
      }

      /// <summary>
      /// Gera um nome de arquivo baseado no tempo corrente + X para garantir um nome de arquicvo exclusivo
      /// </summary>
      /// <param name="strDirectory"></param>
      /// <param name="PrefixFileName"></param>
      /// <param name="SerialNumber"></param>
      /// <returns></returns>
      public static string GetNewFileName(string strDirectory, string PrefixFileName, string SerialNumber)
      {
          // Uses ".tmp" as the extension.
          return GetNewFileName(strDirectory, PrefixFileName, SerialNumber, ".tmp");
      }
      /// <summary>
      /// The name is prefix + serial + "." + seconds since 1970 from local time (not UTC) as 8 hex
      /// digits, then an optional "." + 4-hex counter, then the extension. The counter starts at
      /// the number of files already matching that second and grows until the name is unused,
      /// sleeping 10 ms per collision. For example, with no matches you get "G123.5F000000.tmp";
      /// with two matches you get "G123.5F000000.0002.tmp". Any error, including failing to create
      /// the directory, returns null.
      /// </summary>
      public static string GetNewFileName(string strDirectory, string PrefixFileName, string SerialNumber, string FileExt)
      {
         string strFile;
         try
         {
            if (!Directory.Exists(strDirectory))
            {
               Directory.CreateDirectory(strDirectory);
            }

            UInt32 iTime = (UInt32)(DateTime.Now - (new DateTime(1970, 1, 1, 0, 0, 0))).TotalSeconds;

            int counter = Directory.GetFiles(strDirectory, PrefixFileName + SerialNumber + "." + iTime.ToString("X8") + "*" + FileExt).Length;
            do
            {
               if (counter > 0)
               {
                  strFile = Path.Combine(strDirectory, PrefixFileName + SerialNumber + "." + iTime.ToString("X8") + "." + counter.ToString("X4") + FileExt);
               }
               else
               {
                  strFile = Path.Combine(strDirectory, PrefixFileName + SerialNumber + "." + iTime.ToString("X8") + FileExt);
               }
               if (File.Exists(strFile))
               {
                  counter++;
                  System.Threading.Thread.Sleep(10);
               }
            }
            while (File.Exists(strFile));
         }
         catch (Exception)
         {
            strFile = null;
         }
         return strFile;
      }


      /// <summary>
      /// Salva Arquivo
      /// </summary>
      /// <param name="Buffer"></param>
      /// <param name="strDirectory"></param>
      /// <param name="PrefixFileName"></param>
      /// <param name="SerialNumber"></param>
      /// <param name="fileName"></param>
      /// <returns></returns>
      public static bool SaveFile(byte[] Buffer, int BufferSize, string strDirectory, string PrefixFileName, string SerialNumber, out string fileName)
      {
          return SaveFile(Buffer, BufferSize, strDirectory, PrefixFileName, SerialNumber, false, out fileName);
      }
      /// <summary>
      /// Writes the first BufferSize bytes of Buffer to a new uniquely named ".tmp" file and
      /// returns true on success. CreateNew makes the call fail, rather than overwrite, if the name
      /// is taken. A null name from GetNewFileName also makes the constructor throw, so the call
      /// returns false. fileName keeps whatever name was chosen even when writing later fails.
      /// </summary>
      public static bool SaveFile(byte[] Buffer, int BufferSize, string strDirectory, string PrefixFileName, string SerialNumber, bool encrypt, out string fileName)
      {
         bool ret = false;
         RijndaelManaged rijndaelManaged = null;
         CryptoStream cryptoStream = null;
         Stream strFile = null;
         FileStream fileStream = null;
         fileName = "";
         try
         {
            lock (creatingFile)
            {
               fileName = GetNewFileName(strDirectory, PrefixFileName, SerialNumber);
               fileStream = new FileStream(fileName, FileMode.CreateNew);
            }
            if (encrypt)
            {
               // A fresh 256-bit key and IV are generated per file and written unencrypted before
               // the ciphertext. DecryptFile relies on this 32-byte plus 16-byte header.
               rijndaelManaged = new RijndaelManaged();
               rijndaelManaged.KeySize = 256;
               rijndaelManaged.GenerateIV();
               rijndaelManaged.GenerateKey();

               fileStream.Write(rijndaelManaged.Key, 0, rijndaelManaged.Key.Length);
               fileStream.Write(rijndaelManaged.IV, 0, rijndaelManaged.IV.Length);

               cryptoStream = new CryptoStream(fileStream, rijndaelManaged.CreateEncryptor(), CryptoStreamMode.Write);

               strFile = cryptoStream;
            }
            else
            {
               strFile = fileStream;
            }
            if (strFile != null)
            {
               strFile.Write(Buffer, 0, BufferSize);
               // Flush alone does not emit the final padded cipher block. That happens when the
               // CryptoStream is closed in the finally block.
               strFile.Flush();
               ret = true;
            }
         }
         catch (Exception)
         {
            ret = false;
         }
         finally
         {
            // When encrypting, strFile is the CryptoStream, so it is closed first and then the
            // FileStream beneath it. The extra Close calls on streams already closed have no
            // further effect.
            if (strFile != null)
            {
               strFile.Close();
            }
            if (cryptoStream != null)
            {
               cryptoStream.Close();
            }
            if (fileStream != null)
            {
               fileStream.Close();
            }
         }
         return ret;
      }
      /// <summary>
      /// Opens the source for reading and creates or truncates the destination. It then delegates
      /// to the stream overload, returning false on any exception.
      /// </summary>
      public static Boolean EncryptyFile(String srcPath, String dstPath)
      {
         Boolean ret;
         try
         {
            FileStream srcFile = new FileStream(srcPath, FileMode.Open, FileAccess.Read);
            FileStream dstFile = new FileStream(dstPath, FileMode.Create, FileAccess.ReadWrite);
            ret = CUtil.EncryptyFile(srcFile, dstFile);
            srcFile.Close();
            dstFile.Close();
         }
         catch (Exception)
         {
            ret = false;
         }
         return ret;
      }
      /// <summary>
      /// Produces the same layout as SaveFile: key, IV, then ciphertext of everything
      /// CZlib.CopyStream copies from input. Closing the CryptoStream in finally writes the final
      /// block and also closes output.
      /// </summary>
      public static Boolean EncryptyFile(Stream input, Stream output)
      {
         Boolean ret = false;
         RijndaelManaged rijndaelManaged = null;
         CryptoStream cryptoStream = null;
         try
         {
            rijndaelManaged = new RijndaelManaged();
            rijndaelManaged.KeySize = 256;
            rijndaelManaged.GenerateIV();
            rijndaelManaged.GenerateKey();

            output.Write(rijndaelManaged.Key, 0, rijndaelManaged.Key.Length);
            output.Write(rijndaelManaged.IV, 0, rijndaelManaged.IV.Length);

            cryptoStream = new CryptoStream(output, rijndaelManaged.CreateEncryptor(), CryptoStreamMode.Write);

            ret = CZlib.CopyStream(input, cryptoStream);
         }
         catch (Exception)
         {
            ret = false;
         }
         finally
         {
            if (rijndaelManaged != null)
            {
               rijndaelManaged.Clear();
            }
            if (cryptoStream != null)
            {
               cryptoStream.Close();
            }
         }
         return ret;
      }
    
      /// <summary>
      /// Decripta um arquivo
      /// </summary>
      /// <param name="srcFile">Arquivo fonte</param>
      public static bool DecryptFile(string srcFile)
      {
         bool ret;
         byte[] key = new byte[32];
         byte[] IV = new byte[16];
         Stream fileTemp = null;
         Stream fileCript = null;
         RijndaelManaged rijndaelManaged = null;
         CryptoStream cryptoStream = null;

         String tempFilePath = Path.GetTempFileName();

         try
         {
            fileTemp = File.Open(tempFilePath, FileMode.Open);
            fileCript = File.Open(srcFile, FileMode.Open);
            fileCript.Read(key, 0, key.Length); 
            fileCript.Read(IV, 0, IV.Length);

            rijndaelManaged = new RijndaelManaged();
            rijndaelManaged.Key = key;
            rijndaelManaged.IV = IV;

            cryptoStream = new CryptoStream(fileCript, rijndaelManaged.CreateDecryptor(key,IV), CryptoStreamMode.Read);

            ret = CZlib.CopyStream(cryptoStream, fileTemp);
         }
         catch (Exception)
         {
            ret = false;
         }
         finally
         {
            if (fileTemp != null)
            {
               fileTemp.Close();
            }
            if (fileCript != null)
            {
               fileCript.Close();
            }
            if (cryptoStream != null)
            {
               cryptoStream.Close();
            }
         }

         // Both streams are closed in finally before this point, so the source can be deleted and
         // the temporary file moved into its place.
         if (ret)
         {
            File.Delete(srcFile);
            File.Move(tempFilePath, srcFile);
         }

         return ret;
      }
      
      /// <summary>
      /// Move arquivo para destino
      /// </summary>
      /// <param name="srcPathFile">Local e um arquivo origem</param>
      /// <param name="dstPathFile">Local do arquivo destino</param>
      /// <returns></returns>
      public static Boolean MoveFile(string srcPathFile, string dstPathFile)
      {
         Boolean ret = true;

         try
         {
            string strPathDest = System.IO.Path.GetDirectoryName(dstPathFile);
            string strFileExtDest = System.IO.Path.GetExtension(dstPathFile);
            string strFileNameDest = System.IO.Path.GetFileName(dstPathFile);
            strFileNameDest = strFileNameDest.Remove(strFileNameDest.IndexOf(strFileExtDest), strFileExtDest.Length);

            Int32 counter = 0;
            while (File.Exists(dstPathFile))
            {
               counter++;
               dstPathFile = System.IO.Path.Combine(strPathDest, strFileNameDest + counter.ToString("X4") + strFileExtDest);
            }

            File.Move(srcPathFile, dstPathFile);
         }
         catch
         {
            ret = false;
         }
         return ret;
      }
          
      /// <summary>
      /// Maps groups of interface codes onto one of three protocol codes: SSAP, JNet or
      /// SauronProtocol. Codes not listed are returned unchanged.
      /// </summary>
      public static _InterfaceCode GetEquivalentInterface(_InterfaceCode value)
      {
         switch (value)
         {
            case _InterfaceCode.GuardusULTRA:
            case _InterfaceCode.iButtonReader:
            case _InterfaceCode.WiegandCardReader:
               return _InterfaceCode.SSAP;
            case _InterfaceCode.RFIDFixedReader:
            case _InterfaceCode.TopDataLogger:
            case _InterfaceCode.PaxFlexCardReader:
            case _InterfaceCode.GuardusTReader:
            case _InterfaceCode.CellularModule:
               return _InterfaceCode.JNet;
            case _InterfaceCode.GeoDataLogger:
            case _InterfaceCode.GPSModule:
            case _InterfaceCode.RFIDHandheldReader:
               return _InterfaceCode.SauronProtocol;
            default:
               return value;
         }
      }

      /// <summary>
      /// Esta rotina tras como retorno a data limite que uma aplicação Priteren pode ser usada
      /// A leitura dos dados é feita através de um aquivo binário especifico que esta dentro da aplicação
      /// </summary>
      /// <returns>Data de Epiração da Aplicação</returns>
      public static DateTime ExpireDate(byte[] value, _Version version)
      {
         MemoryStream ms = new MemoryStream(value);
         UInt16 MajorMinor = (UInt16)((version.MajorMinorBuildRevision >> 16) & 0xFFFF);
         UInt16 Expire2, Expire1, Key2, Key1, Expire;
         byte[] data = new byte[2];
         ms.Read(data, 0, 2);
         Key2 = BitConverter.ToUInt16(data, 0);
         ms.Read(data, 0, 2);
         Key1 = BitConverter.ToUInt16(data, 0);
         ms.Read(data, 0, 2);
         Expire1 = BitConverter.ToUInt16(data, 0);
         Expire = (UInt16)((MajorMinor ^ Key2) & 0xFFFF);
         Expire2 = (UInt16)((((UInt16)((Key1 ^ Expire1) & 0xFFFF)) ^ Expire) & 0xFFFF);
         UInt32 clock = (((UInt32)((((UInt16)(Expire2)) << 16) & 0xFFFF0000)) | Expire1);
         return CDateTime.UnixTimeToDateTime(clock);
      }

      /// <summary>
      /// Esta rotina gera o arquivo binario que uma aplicação Priteren para descobrir a data de expiração da aplicação
      /// </summary>
      /// <param name="value">Data de expiração</param>
      /// <param name="version">Versao da Aplicação</param>
      /// <returns></returns>
      public static byte[] ExpireFile(DateTime value, _Version version)
      {
         MemoryStream ms = new MemoryStream();
         uint clock = CDateTime.DateTimeToUnixTime(value);

         Random rdm = new Random();
         UInt16 MajorMinor = (UInt16)((version.MajorMinorBuildRevision >> 16) & 0xFFFF);
         UInt16 Expire2 = (UInt16)(((UInt32)(clock >> 16) & (UInt32)0xFFFF));
         UInt16 Expire1 = (UInt16)(((UInt32)clock & 0xFFFF));
         UInt16 Key2 = (UInt16)rdm.Next(65535);
         UInt16 Key1 = (UInt16)(Key2 ^ MajorMinor);
         UInt16 fdash = (UInt16)(Expire2 ^ Key2);
         UInt16 rdash = (UInt16)(Expire1 ^ fdash);
         ms.Write(BitConverter.GetBytes(Key1), 0, 2);
         ms.Write(BitConverter.GetBytes(rdash), 0, 2);
         ms.Write(BitConverter.GetBytes(Expire1), 0, 2);
         ms.Flush();
         return ms.GetBuffer();
      }

      /// <summary>
      /// Returns true only when the address is neither loopback nor equal to any address that DNS
      /// gives for this host's name.
      /// </summary>
      public static Boolean FindNotLocalAddress(IPAddress ipAddress)
      {
         Boolean findLocalIp = IPAddress.IsLoopback(ipAddress);

         IPAddress[] Addresses = Dns.GetHostAddresses(Dns.GetHostName());
         
         // The iterator compares Addresses[i] before incrementing, and the condition stops the
         // loop once a match is found. For example, with ip B and addresses [A, B], the first pass
         // sets false, the second sets true, and the loop ends.
         for (Int32 i = 0; (i < Addresses.Length) && !findLocalIp; findLocalIp = ipAddress.Equals(Addresses[i]), i++)
         {
            ;
         }
         return !findLocalIp;
      }      
      public static bool CheckPriterenKey(object obj, string file)
      {
         return CheckPriterenKey2(obj, file);
      }

      /// <summary>
      /// Reads the whole file into memory and builds a version from the major and minor numbers of
      /// obj's assembly, each cast to a byte. It returns true while local now is before the decoded
      /// expiry.
      /// </summary>
      internal static bool CheckPriterenKey2(object obj, string file)
      {
          FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read);
          byte[] buffer = new byte[fs.Length];
          fs.Read(buffer, 0, buffer.Length);
          _Version version = new _Version((byte)obj.GetType().Assembly.GetName().Version.Major, (byte)obj.GetType().Assembly.GetName().Version.Minor);
          DateTime dt2 = CUtil.ExpireDate(buffer, version);
          return (DateTime.Now.CompareTo(dt2) < 0);          
      }

      #endregion

      #region Metodos de Compressão
      /// <summary>
      /// Appends one record to the gzip stream: an Int32 character count, each path character as 2
      /// bytes, an Int32 content length, then the file bytes. All integers use BitConverter's host
      /// byte order. The relative path is both the stored name and, combined with sDir, the file
      /// that is read.
      /// </summary>
      public static void CompressFile(string sDir, string sRelativePath, System.IO.Compression.GZipStream zipStream)
      {
         //Compress file name
         char[] chars = sRelativePath.ToCharArray();
	      zipStream.Write(BitConverter.GetBytes(chars.Length), 0, sizeof(int));
         foreach (char c in chars)
         {
		      zipStream.Write(BitConverter.GetBytes(c), 0, sizeof(char));
         }

         //Compress file content
         byte[] bytes = File.ReadAllBytes(Path.Combine(sDir, sRelativePath));
         zipStream.Write(BitConverter.GetBytes(bytes.Length), 0, sizeof(int));
         zipStream.Write(bytes, 0, bytes.Length);
      }
      /// <summary>
      /// Receives the relative path of each file just before it is compressed.
      /// </summary>
      public delegate void ProgressDelegate(string sMessage);
      public static void CompressDirectory(string sInDir, string sOutFile, ProgressDelegate progress)
      {
         string[] sFiles = Directory.GetFiles(sInDir, "*.*", SearchOption.AllDirectories);
         // The prefix length covers the directory plus one separator. "C:\in" gives 6, so
         // "C:\in\a\b.txt" becomes "a\b.txt". A trailing separator is counted as part of the
         // length. An empty sInDir throws here.
         int iDirLen = sInDir[sInDir.Length - 1] == Path.DirectorySeparatorChar ? sInDir.Length : sInDir.Length + 1;
         // Overwrites sOutFile, and nothing is caught, so any I/O error reaches the caller.
         using (FileStream fileStream = new FileStream(sOutFile, FileMode.Create, FileAccess.Write, FileShare.None))
         {
            using (System.IO.Compression.GZipStream zipStream = new System.IO.Compression.GZipStream(fileStream, System.IO.Compression.CompressionMode.Compress))
            {
               foreach (string sFilePath in sFiles)
               {
                  string sRelativePath = sFilePath.Substring(iDirLen);
                  if(progress != null)
                  {
                     progress.Invoke(sRelativePath);
                  }
                  CUtil.CompressFile(sInDir, sRelativePath, zipStream);
               }
            }
         }
      }
      #endregion
   }
}
