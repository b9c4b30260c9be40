/*
 * Serves as a base for types that load and save themselves through one Serialize(stream,
 * isLoading) routine. Static helpers move a byte, a 16- or 32-bit unsigned integer, a
 * length-prefixed string or a fixed-size byte array in whichever direction the flag selects. Each
 * helper returns false instead of throwing when the stream fails or a read comes back short. A
 * number keeps its old value on a short read. Integers go through BitConverter, so their byte
 * order is the machine's.
 */
namespace Priteren.Data.GuardusG.PROGuard1Data
{
    using System;
    using System.IO;
    using System.Text;

    public abstract class CSerialize
    {
        /// <summary>
        /// Using one method for both directions lets a single sequence of field calls define the
        /// layout for both reading and writing.
        /// </summary>
        public abstract bool Serialize(Stream dataStream, bool isLoading);

        public static bool Serialize(ref byte value, Stream dataStream, bool isLoading)
        {
            bool retVal;

            try
            {
                if (isLoading)
                {
                    byte[] buffer = new byte[1];
                    // Stream.Read may return fewer bytes than asked, and any shortfall counts as
                    // failure.
                    retVal = dataStream.Read(buffer, 0, buffer.Length) == buffer.Length;
                    if (retVal)
                    {
                        value = buffer[0];
                    }
                }
                else
                {
                    // BitConverter gives two bytes for the short and only the first is written. On
                    // a little-endian machine that byte is the value itself, so 0x7F is written as
                    // the single byte 7F.
                    byte[] buffer = BitConverter.GetBytes((short) value);
                    dataStream.Write(buffer, 0, 1);
                    retVal = true;
                }
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        public static bool Serialize(ref ushort value, Stream dataStream, bool isLoading)
        {
            bool retVal;

            try
            {
                if (isLoading)
                {
                    byte[] buffer = new byte[2];
                    retVal = dataStream.Read(buffer, 0, buffer.Length) == buffer.Length;
                    if (retVal)
                    {
                        value = BitConverter.ToUInt16(buffer, 0);
                    }
                }
                else
                {
                    byte[] buffer = BitConverter.GetBytes(value);
                    dataStream.Write(buffer, 0, buffer.Length);

                    retVal = true;
                }
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        public static bool Serialize(ref uint value, Stream dataStream, bool isLoading)
        {
            bool retVal;

            try
            {
                if (isLoading)
                {
                    byte[] buffer = new byte[4];
                    retVal = dataStream.Read(buffer, 0, buffer.Length) == buffer.Length;
                    if (retVal)
                    {
                        value = BitConverter.ToUInt32(buffer, 0);
                    }
                }
                else
                {
                    byte[] buffer = BitConverter.GetBytes(value);
                    dataStream.Write(buffer, 0, buffer.Length);

                    retVal = true;
                }
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        public static bool Serialize(ref string value, Stream dataStream, bool isLoading)
        {
            bool retVal = true;

            try
            {
                ushort size = 0;

                if (!isLoading)
                {
                    // A null string is saved as length 0 with no data bytes, and it loads back as
                    // an empty string, not null.
                    if (value != null)
                    {
                        // The cast keeps only the low 16 bits of the encoded byte count.
                        size = (ushort) Encoding.Default.GetByteCount(value);
                    }
                }

                if (retVal)
                {
                    // This call writes the length prefix when saving and reads it into size when
                    // loading. For example, "abc" is stored as the prefix 3 followed by three
                    // encoded bytes.
                    retVal = CSerialize.Serialize(ref size, dataStream, isLoading);
                }

                if ((retVal) && (isLoading))
                {
                    byte[] buffer = new byte[size];

                    // Read the data from the stream
                    if (dataStream.Read(buffer, 0, size) == size)
                    {
                        // Convert the data from binary to a string
                        value = Encoding.Default.GetString(buffer);
                    }
                    else
                    {
                        // On a short read the string keeps its previous value.
                        retVal = false;
                    }
                }
                else
                {
                    // Convert the data from a string to a byte array
                    if (retVal && (size > 0))
                    {
                        // Write the data to the stream
                        dataStream.Write(Encoding.Default.GetBytes(value), 0, size);
                    }
                }
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        public static bool Serialize(ref byte[] buffer, Stream dataStream, bool isLoading)
        {
            bool retVal = true;

            try
            {
                if (isLoading)
                {
                    // The caller must pass an array already sized to the expected data, which is
                    // filled in place. The stream holds no length for it, so both sides must agree
                    // on the size. A null array throws, and the method returns false.
                    retVal = dataStream.Read(buffer, 0, buffer.Length) == buffer.Length;
                }
                else
                {
                    dataStream.Write(buffer, 0, buffer.Length);
                }
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }
    }
}
