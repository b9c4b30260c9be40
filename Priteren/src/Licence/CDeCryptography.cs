/*
 * Holds the most recently decrypted value. DeCrypt must be called first; the Get methods then read
 * that same string as text, as a hex number, as an int or as a Unix time, and each DeCrypt call
 * overwrites the previous value.
 */
using System;


namespace Licence
{
    public class CDeCryptography
    {
        private CCryptography Cryptography;
        private String DecryptedData;

        public CDeCryptography()
        {
            Cryptography = new CCryptography();
        }

        public void DeCrypt(String Value)
        {
            DecryptedData = Cryptography.DecriptData(CustomFunction.CCustomFunction.HexaStringToByte(Value));
        }

        public Int64 GetLongFromHex()
        {
            return CustomFunction.CCustomFunction.HexaStringToLong(DecryptedData);
        }

        public Int32 GetIntFromHex()
        {
            // Narrowing cast; in an unchecked context a value above Int32.MaxValue keeps only its
            // low 32 bits.
            return (Int32)GetLongFromHex();
        }
        
        public DateTime GetDateTimeFromHex()
        {
            return CustomFunction.CCustomFunction.DateTimeUnixToDateTime(CustomFunction.CCustomFunction.HexaStringToUnixDateTime(DecryptedData));
        }

        public String GetString()
        {
            return DecryptedData;
        }
    }
}
