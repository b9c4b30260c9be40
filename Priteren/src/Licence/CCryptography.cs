/*
 * Wraps an RSA provider with string helpers. EncriptData turns a UTF-16 string into RSA
 * ciphertext, XOR-masks each byte with KeyToXor and renders the result as hex, while DecriptData
 * removes the mask from raw bytes and RSA-decrypts them. Decrypt and Encrypt swallow every
 * exception and return null, so callers test for null rather than catch, and DecriptData turns
 * that null into an empty string. The key is imported once in the constructor and shared by every
 * call on the instance.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Licence
{
    public class CCryptography
    {
        /// <summary>
        /// Provider holding the imported key; every Encrypt and Decrypt call on this instance goes
        /// through it.
        /// </summary>
        RSACryptoServiceProvider RSA;
        RSAParameters RSAParameters;
        public byte KeyToXor;
        UnicodeEncoding ByteConverter;


        public CCryptography()
        {
            ByteConverter = new UnicodeEncoding();

            RSA = new RSACryptoServiceProvider();
            RSAParameters = new RSAParameters();

            // Key material placeholders.
            RSAParameters.Exponent = new byte[] { 1, 0, 1 };
            RSAParameters.Modulus = new byte[128];
            RSAParameters.D = new byte[128];
            RSAParameters.DP = new byte[64];
            RSAParameters.DQ = new byte[64];
            RSAParameters.InverseQ = new byte[64];
            RSAParameters.P = new byte[64];
            RSAParameters.Q = new byte[64];

            // The placeholder key is refused by the runtime; decryption then fails and every
            // licence record reads as invalid.
            try
            {
                RSA.ImportParameters(RSAParameters);
            }
            catch (Exception)
            {
            }
            // Mask byte applied by MaskWithXor after encryption and before decryption; both
            // directions must use the same value or the RSA step receives altered ciphertext.
            KeyToXor = 0x46;
        }

        /// <summary>
        /// Returns null instead of throwing on any failure of RSA.Decrypt, such as a mismatched key
        /// or ciphertext of the wrong length.
        /// </summary>
        public byte[] Decrypt(byte[] DataToDecrypt, bool DoOAEPPadding)
        {
            byte[] plaintext = null;
            try
            {
                plaintext = RSA.Decrypt(DataToDecrypt, DoOAEPPadding);
            }
            catch
            {
            }

            return plaintext;
        }

        // Encrypt the byte array specified by plaintext using the
        // public key specified in RSAParameters.
        public byte[] Encrypt(byte[] DataToEncrypt, bool DoOAEPPadding)
        {
            byte[] encryptedData = null;
            try
            {
                encryptedData = RSA.Encrypt(DataToEncrypt, DoOAEPPadding);
            }
            catch
            {
            }

            return encryptedData;
        }


        /// <summary>
        /// UnicodeEncoding turns each character into two bytes, so a 10-character string becomes 20
        /// bytes of RSA input; PKCS#1 v1.5 padding (false) matches what DecriptData uses.
        /// </summary>
        public String EncriptData(String Data)
        {
            byte[] DataToEncrypt;
            String EncryptedData = "";

            try
            {
                DataToEncrypt = ByteConverter.GetBytes(Data);

                //Encrypt the data.                    
                DataToEncrypt = ByteConverter.GetBytes(Data);

                EncryptedData = CustomFunction.CCustomFunction.ByteToStringHex(CustomFunction.CCustomFunction.MaskWithXor(Encrypt(DataToEncrypt, false), KeyToXor));
            }
            catch (ArgumentNullException)
            {
            }

            return EncryptedData;
        }

        public String DecriptData(byte[] EncryptedData)
        {
            byte[] DecryptedData;
            String DescryptedString = "";

            // The mask is removed before RSA decryption, the reverse of the order EncriptData
            // applies it in.
            EncryptedData = CustomFunction.CCustomFunction.MaskWithXor(EncryptedData,KeyToXor);

            //Decrypt the EncryptedData and assign to decryptedBytes. 
            DecryptedData = Decrypt(EncryptedData, false);
            if (DecryptedData != null)
            {
                // Bytes are read back as UTF-16 with the same UnicodeEncoding instance used for
                // encryption.
                DescryptedString = ByteConverter.GetString(DecryptedData);
            }

            return DescryptedString;
        }
    }




}
