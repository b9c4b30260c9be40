/*
 * Moves guard data between a stream and in-memory records, choosing how to read or write each
 * object from its runtime type. Plain structs are copied as raw marshalled bytes, the program
 * schedule is written as INI text, and CPROGuard1Data and CDataFooter use their own serialisers.
 * The class keeps shared state across calls: the event bounds from the last _GUARDPROG and the
 * byte length of the INI schedule text. Both set the position of the CPROGuard1Data block, so a
 * _GUARDPROG must be handled, and the offset set, before that block is read or written.
 */
using System;
using System.Resources;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using Priteren.Common;
using Priteren.Common.Structs;
using Priteren.Data.GuardusG.PROGuard1Data;
using MelriVan.src.Priteren.Data.GuardusG.PROGuard1Data;

namespace Priteren.Data.GuardusG
{
    internal class GrdIO
    {
        /// <summary>
        /// The stream that every read and write uses; the DataStream property exposes the same
        /// field.
        /// </summary>
        private Stream m_dataStream;

        private UInt32 m_EventStart;
        /// <summary>
        /// End of the event area taken from the last _GUARDPROG read or written; it anchors both
        /// the CPROGuard1Data position and the signature search.
        /// </summary>
        private UInt32 m_EventEnd;
        /// <summary>
        /// Byte length of the INI schedule text; a reader can set it through Offset before asking
        /// for CPROGuard1Data so the computed position matches the one used when writing.
        /// </summary>
        private UInt32 m_offset;

        public UInt32 Offset
        {
            get { return m_offset; }
            set { m_offset = value; }
        }

        public Stream DataStream
        {
            get { return m_dataStream; }
            set { m_dataStream = value; }
        }

        public GrdIO() { }

        /// <summary>
        /// Returns true when the object was handled; branches that return end the dispatch, others
        /// fall through to the generic raw write at the end.
        /// </summary>
        public Boolean MemorytoFile(object obj)
        {
            if (obj is _ProgramSchedule)
            {
                String strProgramSchedule = ((_ProgramSchedule)obj).ToString("INI");
                byte[] bProgramSchedule = System.Text.Encoding.Default.GetBytes(strProgramSchedule);
                DataStream.Write(bProgramSchedule, 0, bProgramSchedule.Length);
                // The offset is the number of encoded bytes actually written.
                m_offset = (UInt32)bProgramSchedule.Length;
                return true;
            }
            // This branch does not return, so after the event bounds are recorded the struct is
            // also written as raw bytes by the fallback below.
            if (obj is _GUARDPROG)
            {
                _GUARDPROG GuardProg = (_GUARDPROG)obj;
                m_EventStart = GuardProg.EventStart;
                m_EventEnd = GuardProg.EventEnd;
            }
            // FiletoMemory calls the same Serialize with true to read the block back.
            if (obj is CPROGuard1Data)
            {
                CPROGuard1Data PROGuard1Data = (CPROGuard1Data)obj;
                // Write position is one past m_EventEnd, plus 4, plus the INI prefix. For example,
                // with EventEnd 1000 and a 200-byte prefix the block starts at 1205.
                m_dataStream.Position = m_EventEnd + 1 + 4 + m_offset;
                bool bReturn = PROGuard1Data.Serialize(m_dataStream, false);
                WritePROGuard1Data(PROGuard1Data);
                return bReturn;
            }
            // The footer is added through a CG1Buffer whose DataLen is the full stream length; any
            // exception is turned into a false result.
            if (obj is CDataFooter)
            {
                bool blnResult = false;
                try
                {
                    CDataFooter  dataFooter = (CDataFooter)obj;              
                    CG1Buffer pBuffer = new CG1Buffer();
                    pBuffer.Stream = m_dataStream;
                    pBuffer.DataLen = (int)m_dataStream.Length;
                    dataFooter.AddToBuffer(pBuffer);
                    blnResult = true;
                }
                catch (Exception)
                {
                    blnResult = false;
                }
                return blnResult;
            }
            // Every other object is written as its marshalled bytes; false is returned only when
            // no stream is set.
            if (this.DataStream != null)
            {
                WriteStruct(this.DataStream, obj);
                return true;
            }
            return false;
        }

        private void WriteStruct(System.IO.Stream fs, object anything)
        {
            byte[] Buffer = RawSerialize(anything);
            fs.Write(Buffer, 0, Marshal.SizeOf(anything));
        }

        /// <summary>
        /// Copies the struct's unmanaged layout into a byte array of exactly Marshal.SizeOf bytes
        /// through a pinned handle, so the struct's field layout decides the bytes.
        /// </summary>
        public Byte[] RawSerialize(object anything) 
        {
		    Byte[] rawdatas = new Byte[Marshal.SizeOf(anything)]; 
		    GCHandle gch = GCHandle.Alloc(rawdatas, GCHandleType.Pinned); 
		    Marshal.StructureToPtr(anything, gch.AddrOfPinnedObject(), false); 
		    gch.Free(); 
 		    return rawdatas;

	    }

        /// <summary>
        /// Searches from m_EventEnd to the end of the stream for the block signature and leaves the
        /// stream positioned on it. It returns true or throws: every failure restores the previous
        /// position and rethrows.
        /// </summary>
        private bool FindProguard1Data()
        {
            bool blnResult;
            long iPosition = m_dataStream.Position;
            try
            {
                m_dataStream.Position = m_EventEnd;
                int iLenght = (int)(m_dataStream.Length - m_dataStream.Position);
                byte[] bBytes = new byte[iLenght];
                m_dataStream.Read(bBytes, 0, iLenght);

                // The search runs on a text form of the bytes, and the hit index is halved below,
                // which implies two characters per byte; a hit at character 40 gives position
                // m_EventEnd + 20.
                String strLixo = CArray.ToString(bBytes, 0, iLenght);
                int iPos = strLixo.ToUpper().IndexOf("DDFD0500");
                // When the main signature is missing, a second pattern is checked so that format
                // can be reported with its own exception type instead of a plain failure.
                if (iPos < 0)
                {
                    iPos = strLixo.ToUpper().IndexOf("FFFF09000E004350524F47756172643144617461");
                    if (iPos >= 0)
                    {
                        throw new CPROGuard1DataException("Versão da CPROGuard1Data dependente de MFC");
                    }
                    throw new Exception();
                }
                m_dataStream.Position = m_EventEnd + (iPos/2);
                blnResult = true;
            }
            catch (Exception exception)
            {
                blnResult = false;
                m_dataStream.Position = iPosition;
                throw exception;
            }
            return blnResult;        
        }
        /// <summary>
        /// obj only selects what to read; its contents are ignored and replaced by the record read
        /// at the current position. Returns false on errors, except CPROGuard1DataException, which
        /// reaches the caller.
        /// </summary>
        public Boolean FiletoMemory(ref object obj)
        {
            bool blnResult = false;
            try
            {
                // An absent or exhausted stream leaves obj null; the exception is caught below, so
                // the caller gets false.
                if ((m_dataStream == null) || (m_dataStream.Length <= m_dataStream.Position))
                {
                    obj = null;
                    throw new Exception("Dados inválidos ou incompletos");
                }

                // Each struct branch consumes Marshal.SizeOf bytes and advances the stream, so
                // records must be requested in the order they lie in the stream.
                if (obj is _POSPOINT)
                {
                    _POSPOINT sourcePosPoint = (_POSPOINT)(ReadStruct(m_dataStream, typeof(_POSPOINT)));
                    WriteGuardTestPosPoint(sourcePosPoint);
                    obj = sourcePosPoint;
                    blnResult = true;
                }
                else if (obj is _DATAHEADER)
                {
                    _DATAHEADER sourceDataHeader = (_DATAHEADER)(ReadStruct(m_dataStream, typeof(_DATAHEADER)));
                    WriteGuardTestRam(sourceDataHeader);
                    obj = sourceDataHeader;
                    blnResult = true;
                }
                else if (obj is _GUARDPROG)
                {
                    // Keeping these bounds is what lets a later CPROGuard1Data request find its
                    // block.
                    _GUARDPROG sourceGuardProg = (_GUARDPROG)(ReadStruct(m_dataStream, typeof(_GUARDPROG)));
                    m_EventStart = sourceGuardProg.EventStart;
                    m_EventEnd = sourceGuardProg.EventEnd;
                    WriteGuardProg(sourceGuardProg);
                    obj = sourceGuardProg;
                    blnResult = true;
                }
                else if (obj is _GUARDVARS)
                {
                    _GUARDVARS sourceGuardVars = (_GUARDVARS)(ReadStruct(m_dataStream, typeof(_GUARDVARS)));
                    WriteGuardVars(sourceGuardVars);
                    obj = sourceGuardVars;
                    blnResult = true;
                }
                else if (obj is _GUARDSCHD)
                {
                    _GUARDSCHD sourceGuardSchd = (_GUARDSCHD)(ReadStruct(m_dataStream, typeof(_GUARDSCHD)));
                    WriteGuardSchd(sourceGuardSchd);
                    obj = sourceGuardSchd;
                    blnResult = true;
                }
                else if (obj is _GUARDCHKP)
                {
                    _GUARDCHKP sourceGuardChkp = (_GUARDCHKP)(ReadStruct(m_dataStream, typeof(_GUARDCHKP)));
                    WriteGuardChkp(sourceGuardChkp);
                    obj = sourceGuardChkp;
                    blnResult = true;
                }
                else if (obj is _GUARDHLDY)
                {
                    _GUARDHLDY sourceGuardHldy = (_GUARDHLDY)(ReadStruct(m_dataStream, typeof(_GUARDHLDY)));
                    WriteGuardHldy(sourceGuardHldy);
                    obj = sourceGuardHldy;
                    blnResult = true;
                }
                else if (obj is _GUARDSNUM)
                {
                    _GUARDSNUM sourceGuardSNum = (_GUARDSNUM)(ReadStruct(m_dataStream, typeof(_GUARDSNUM)));
                    WriteGuardSNum(sourceGuardSNum);
                    obj = sourceGuardSNum;
                    blnResult = true;
                }
                else if (obj is _GUARDREGDATA)
                {
                    _GUARDREGDATA sourceGuardRegData = (_GUARDREGDATA)(ReadStruct(m_dataStream, typeof(_GUARDREGDATA)));
                    WriteGuardRegData(sourceGuardRegData);
                    obj = sourceGuardRegData;
                    blnResult = true;
                }
                else if (obj is CPROGuard1Data)
                {
                    blnResult = false;
                    CPROGuard1Data PROGuard1Data = (CPROGuard1Data)(obj);
                    // First tries the spot MemorytoFile writes it to. If deserialising
                    // fails, it searches for the signature and retries once from there.
                    m_dataStream.Position = m_EventEnd + 1 + 4 + m_offset;
                    blnResult = PROGuard1Data.Serialize(m_dataStream, true);
                    // The retry runs only if the search finds the signature; a format exception
                    // from the search goes to the caller, other search failures give false.
                    if (!blnResult && FindProguard1Data())
                    {
                        blnResult = PROGuard1Data.Serialize(m_dataStream, true);
                    }
                    WritePROGuard1Data(PROGuard1Data);
                    obj = PROGuard1Data;
                }
                else if (obj is CDataFooter)
                {
                    // The footer is read into a new CDataFooter from the current position; the
                    // object passed in is discarded.
                    CG1Buffer pBuffer = new CG1Buffer();
                    pBuffer.Stream = m_dataStream;
                    CDataFooter dataFooter = new CDataFooter();
                    dataFooter.GetFromBuffer(pBuffer);
                    WriteFinalFile(dataFooter);
                    obj = dataFooter;   
                    blnResult = true;
                }
            }
            catch (CPROGuard1DataException PROGuard1Exep)
            {
                throw PROGuard1Exep;
            }
            catch (Exception)
            {
                blnResult = false;
            }
            return blnResult;
        }

        /// <summary>
        /// Reads exactly the struct's size from the current position; a short read, such as near
        /// the end of the stream, throws with a message naming the type.
        /// </summary>
        private object ReadStruct(System.IO.Stream fs, System.Type t)
        {
            byte[] retval = new byte[Marshal.SizeOf(t)];
            if (retval.Length != fs.Read(retval, 0, retval.Length))
            {
                throw new Exception("Erro lendo: " + t.Name);
            }
            GCHandle gHandle = GCHandle.Alloc(retval, GCHandleType.Pinned);
            object myStruct;
            myStruct = Marshal.PtrToStructure(
                (IntPtr)gHandle.AddrOfPinnedObject(),
                t);
            gHandle.Free();
            return myStruct;
        }

        private void WriteGuardTestRam(_DATAHEADER dataHeader)
        {
        }

        private void WriteGuardProg(_GUARDPROG GuardProg)
        {
        }

        private void WriteGuardVars(_GUARDVARS GuardVars)
        {          
        }

        private void WriteGuardSchd(_GUARDSCHD GuardSchd)
        {
        }

        private void WriteGuardSNum(_GUARDSNUM GuardSNum)
        {
        }

        private void WriteGuardHldy(_GUARDHLDY GuardHldy)
        {
        }

        private void WriteGuardEvnt(_GUARDEVNT GuardEvnt)
        {
        }

        private void WriteGuardChkp(_GUARDCHKP GuardChkp)
        {
        }

        private void WriteFinalFile(CDataFooter dataFooter)
        {     
        }
        private void WriteGuardTestPosPoint(_POSPOINT PosPoint)
        {
        }

        private void WriteGuardRegData(_GUARDREGDATA GuardRegData)
        {
        }

        private void WritePROGuard1Data(CPROGuard1Data PROGuard1Data)
        {
        }
    }
}
