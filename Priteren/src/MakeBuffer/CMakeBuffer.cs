/*
 * Builds and parses a byte message in a fixed-size array using one cursor, FPosition, shared by
 * writes and reads, and a logical length, FLength, that counts bytes appended. The Add overloads
 * copy values at the cursor in reversed host byte order and advance both counters, and the GetNext
 * readers consume from the cursor and undo the same reversal, so values round-trip. The Update
 * methods patch earlier bytes in place, optionally shifted by OffsetData, without moving the
 * cursor or length. Call First or set Position before reading back what was written, since
 * appending leaves the cursor at the end.
 */
using System;

namespace MakeBuffer
{

    public class CMakeBuffer
    {
        /// <summary>
        /// Allocated once at construction and never grown; writes past its end throw.
        /// </summary>
        public byte[] Buffer;
        UInt16 FPosition;
        UInt16 FLength;
        /// <summary>
        /// Start of the payload for GetData and the base added by Update calls that ask for it.
        /// </summary>
        UInt16 OffsetData;

        public CMakeBuffer(UInt16 Length)
        {
            FPosition = 0;
            FLength = 0;
            Buffer = new byte[Length];
            OffsetData = 0;
        }

        ~CMakeBuffer()
        {
        }

        /// <summary>
        /// Resets only the counters; the array contents and OffsetData are kept.
        /// </summary>
        public void Clear()
        {
            FPosition = 0;
            FLength = 0;
        }

        public void First()
        {
            FPosition = 0;
        }

        public ushort Position
        {
            get { return FPosition; }
            set { FPosition = value; }
        }
        void SetPosition(UInt16 Position)
        {
            FPosition = Position;
        }

        /// <summary>
        /// Reads at the cursor without advancing it.
        /// </summary>
        public byte GetByte()
        {
            return Buffer[FPosition];
        }

        public UInt16 GetWord()
        {
            return GetWord(FPosition);
        }

        public UInt16 GetWord(UInt16 Pos)
        {

            // Reversal undoes the order used by Add, so on a little-endian host bytes 12 34 read
            // back as 0x1234.
            return BitConverter.ToUInt16(GetDataInPos(Pos, 2, true), 0);
        }

        public UInt32 GetDWord(UInt16 Pos)
        {
            return BitConverter.ToUInt32(GetDataInPos(Pos, 4, true), 0);
        }

        public byte[] GetNextCurrentData(UInt16 Length)
        {
            byte[] Data = GetDataInPos(FPosition, Length, true);

            // Advances by Length even when GetDataInPos returned null.
            FPosition += Length;
            return Data;
        }

        public byte[] GetDataInPos(int SourceIndex, UInt16 Length, bool Reverse)
        {
            byte[] TempBuffer = null;

            // Bounds are checked against the array size, not FLength, so bytes beyond the written
            // length can be read; if the range runs past the array, null is returned.
            if (Buffer.Length >= (SourceIndex + Length))
            {
                TempBuffer = new byte[Length];
                Array.Copy(Buffer, SourceIndex, TempBuffer, 0, Length);
                if (Reverse)
                {
                    Array.Reverse(TempBuffer);
                }
            }
            return TempBuffer;
        }

        public Int64 GetNextLong()
        {
            return BitConverter.ToInt64(GetNextCurrentData(8), 0);
        }

        public byte GetNextByte()
        {
            return Buffer[FPosition++];
        }

        public void UpdateByte(UInt16 Pos, byte Value, bool WithOffsetData)
        {
            if (WithOffsetData)
            {
                Pos += OffsetData;
            }
            Buffer[Pos] = Value;
        }

        public void UpdateWord(UInt16 Pos, UInt16 Value, bool WithOffsetData)
        {
            byte[] TempB = BitConverter.GetBytes(Value);
            if (WithOffsetData)
            {
                Pos += OffsetData;
            }
            // Same byte order as Add(UInt16), letting a placeholder written earlier be patched in
            // place.
            Buffer[Pos] = TempB[1];
            Buffer[Pos + 1] = TempB[0];
        }

        public void UpdateDWord(UInt16 Pos, UInt32 Value, bool WithOffsetData)
        {
            byte[] TempB = BitConverter.GetBytes(Value);
            if (WithOffsetData)
            {
                Pos += OffsetData;
            }
            Buffer[Pos] = TempB[3];
            Buffer[Pos + 1] = TempB[2];
            Buffer[Pos + 2] = TempB[1];
            Buffer[Pos + 3] = TempB[0];
        }

        public void AddWord(UInt16 Value)
        {
            Add(Value);
        }

        public void Add(UInt16 Value)
        {
            byte[] TempB = BitConverter.GetBytes(Value);
            // On a little-endian host 0x1234 gives 34 12, reversed to 12 34, so the most
            // significant byte is stored first.
            Array.Reverse(TempB);
            Add(TempB);
        }

        protected void Add(byte[] Value)
        {
            Array.Copy(Value, 0, Buffer, FPosition, Value.Length);
            FPosition += (UInt16)Value.Length;
            FLength += (UInt16)Value.Length;
        }

        public void AddDWord(UInt32 Value)
        {
            Add(Value);
        }

        public void Add(UInt32 Value)
        {
            byte[] TempB = BitConverter.GetBytes(Value);
            Array.Reverse(TempB);
            Add(TempB);
        }

        public void AddByte(byte Value)
        {
            Add(Value);
        }

        public void Add(byte Value)
        {
            byte[] TempB = new byte[1];
            TempB[0] = Value;
            Add(TempB);
        }

        public UInt16 GetNextWord()
        {
            return BitConverter.ToUInt16(GetNextCurrentData(2), 0);
        }

        public UInt32 GetNextDWord()
        {
            return BitConverter.ToUInt32(GetNextCurrentData(4), 0);
        }

        public string GetNextString()
        {
            string Sq = "";

            // Stops at a zero byte, which is consumed, or at FLength; each byte becomes the char
            // with that code.
            while (FPosition < FLength)
            {
                if (Buffer[FPosition] == 0)
                {
                    FPosition++;
                    break;
                }
                Sq += Convert.ToChar(Buffer[FPosition++]);
            }
            return Sq;
        }

        public int GetLength()
        {
            return FLength;
        }

        public byte[] GetBuffer()
        {
            return Buffer;
        }

        public byte[] GetData()
        {
            // Returns the bytes from OffsetData up to FLength, a new copy.
            byte[] NewBuffer = new byte[FLength - OffsetData];
            Array.Copy(Buffer, OffsetData, NewBuffer, 0, FLength - OffsetData);
            return NewBuffer;
        }

        public byte[] GetDataInPosition()
        {
            // Returns the unread bytes from the cursor to FLength.
            byte[] NewBuffer = new byte[FLength - FPosition];
            Array.Copy(Buffer, FPosition, NewBuffer, 0, FLength - FPosition);
            return NewBuffer;
        }

        public UInt16 Resize(UInt16 NewSize)
        {
            // Changes only the logical length; the array keeps its size.
            FLength = NewSize;
            return NewSize;
        }

        public UInt16 AddSizeAndMovePosition(UInt16 NewSize)
        {
            // For bytes placed straight into Buffer: with FLength 10 and NewSize 4, both FLength
            // and FPosition become 14.
            FLength += NewSize;
            FPosition = FLength;
            return NewSize;
        }

        /// <summary>
        /// Views cut the source data each time it starts and for the size of it avoids recalculating positions.
        /// </summary>
        public void SetOffsetData(UInt16 Value)
        {
            OffsetData = Value;
        }
    }
}
