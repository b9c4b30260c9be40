/*
 * Computes a record checksum by taking the MD5 of the ASCII bytes of Value, XOR-masking each of
 * the 16 bytes with 169 and rendering them as hex.
 */
using System;

namespace Licence
{
    public static class CLicenceCheck
    {
        public static String GetCheck(String Value)
        {
            System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] Data = System.Text.Encoding.ASCII.GetBytes(Value);

            return CustomFunction.CCustomFunction.ByteToStringHex(CustomFunction.CCustomFunction.MaskWithXor(md5.ComputeHash(Data), 169));
        }
    }

}
