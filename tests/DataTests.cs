/*
 * Runs each device data format through its converter and checks the values that come out. Most
 * tests build a binary image by hand with CG1Buffer or a data object's save method, rewind the
 * stream, convert it to XML and read that back through CGuardusXmlData; the Guardus G tests also
 * go from XML to image. The last two exercise the collector's INI-style download file and the GPRS
 * receiving side over a loopback socket, removing the temp files and sockets they create.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using Priteren.Data;
using Priteren.Data.Collector;
using Priteren.Data.CollectorGprs;
using Priteren.Data.GuardusG;
using Priteren.Data.GuardusG.PROGuard1Data;
using Priteren.Data.Mobile;
using Priteren.Data.Xml;
using Priteren.Protocol.Hardware.Aliado.ThePipe;
using Xunit;

namespace Priteren.Tests
{
    public class DataTests
    {
        /// <summary>
        /// ToArray copies the whole written buffer whatever the stream's position, so the XML is
        /// parsed from its first byte without rewinding the stream the converter wrote to.
        /// </summary>
        static CGuardusXmlData Xml(MemoryStream stream)
        {
            return CGuardusXmlData.LoadFrom(new MemoryStream(stream.ToArray()));
        }

        static _IdentifierCode Id(byte type, ulong serial)
        {
            _IdentifierCode id = new _IdentifierCode();
            id.Type = type;
            id.SerialNumber = serial;
            // The CRC is filled from ProcessCRC so the identifier is well formed; its ToString
            // text is what the tests compare against the XML and report identifiers.
            id.CRC = id.ProcessCRC();
            return id;
        }

        /// <summary>
        /// Fixed footer values that DataFooterFromStream reads back and checks.
        /// </summary>
        static CDataFooter Footer(_GuardusType model)
        {
            CDataFooter footer = new CDataFooter();
            _GuardusId guardusId = new _GuardusId();
            guardusId.Model = model;
            guardusId.SerialNumber = Id(0x24, 0x42);
            footer.GuardusId = guardusId;
            footer.BatteryInfo = new CBatteryInfo();
            footer.EnterpriseCode = 7;
            footer.InterfaceString = "USB";
            footer.UnixTime = 0x5F5E1000;
            return footer;
        }

        [Fact]
        public void GuardusGXmlToImageAndBackKeepsValues()
        {
            // Three buttons with distinct serials: the first is used as the circuit's checkpoint
            // and the second has no Description.
            string cp = Id(1, 0xAB12).ToString(), plain = Id(1, 0xAB13).ToString(), hall = Id(1, 0xAB14).ToString();
            string xml = "<Data><Download><Rec/></Download><Reader><Information><Rec SerialNumber=\"000000000001\" Description=\"Main\"/></Information>"
                + "<IdentifierTable><Rec Type=\"01\" Identifier=\"" + cp + "\" Description=\"Gate\"/><Rec Type=\"01\" Identifier=\"" + plain + "\"/>"
                + "<Rec Type=\"01\" Identifier=\"" + hall + "\" Description=\"Hall\"/></IdentifierTable><Program>"
                + "<ParametersProgram><Rec SoundBeginPatrol=\"01\" PatrolTimeout=\"3C\"/></ParametersProgram><Schedule><Item><ParametersCircuit>"
                + "<Rec Type=\"01\" BeginTime=\"3C\" EndTime=\"B4\" PatrolNumbers=\"02\" MaxDuration=\"0A\" AnyPointsCount=\"00\" SequenceExecution=\"01\" MinimalDifferentPatrol=\"00\"/>"
                + "</ParametersCircuit><CircuitCheckPointTable><Rec CheckPoint=\"" + cp + "\"/></CircuitCheckPointTable></Item></Schedule>"
                + "<GroupsTable><Rec Name=\"G\" Type=\"00\" Identifier=\"0010\"/></GroupsTable></Program></Reader></Data>";
            CConvertGuardusGDataToXmlData converter = new CConvertGuardusGDataToXmlData();
            MemoryStream image = new MemoryStream(), back = new MemoryStream();
            converter.ConvertToGuardusData(new MemoryStream(Encoding.ASCII.GetBytes(xml)), image);
            // Rewinding is needed because writing the image left the position at its end.
            image.Position = 0;
            converter.ConvertToXml(image, back);

            Reader reader = Xml(back).Reader;
            Assert.Equal("Main", reader.Information[0].Description);
            Assert.Equal("01", reader.Program.ParametersProgram[0].SoundBeginPatrol);
            Assert.Equal("3C", reader.Program.ParametersProgram[0].PatrolTimeout);
            Assert.Equal(cp, reader.Program.Schedule[0].CircuitCheckPointTable[0].CheckPoint);
            Assert.Equal("0010", reader.Program.GroupsTable[0].Identifier);
            // A button without a description keeps the others' descriptions on their own buttons.
            Assert.Equal(new[] { "Gate", "Hall" }, new[] { cp, hall }.Select(id => reader.IdentifierTable.Single(r => r.Identifier == id).Description));
        }

        [Fact]
        public void GuardusGReportKeepsTheRecordAfterAnUnfinishedKeypadRunAndALastTemperature()
        {
            string cp = Id(1, 0xAB12).ToString();
            CGuardusGData data = new CGuardusGData();
            _GUARDSNUM button = new _GUARDSNUM();
            button.ItemType = _GuardusButtonType.G1SN_CHECKPOINT;
            button.SetSerialNum(cp);
            data.GuardSNumTable.Add(button);
            // A keypad record followed by a non-keypad one is a run that never finishes; the
            // assertions show it adds no report row of its own and does not swallow the checkpoint
            // after it.
            data.GuardDataTable.Add(new _GUARDREGDATA { RegType = _RecordTypes.Keypad, bRegSubType = (byte)_NumericButtons.One });
            // Subtype 0 here resolves to the only button in GuardSNumTable, so this row's
            // Identifier is cp.
            data.GuardDataTable.Add(new _GUARDREGDATA { RegType = _RecordTypes.Checkpoint, bRegSubType = 0 });
            data.GuardDataTable.Add(new _GUARDREGDATA { RegType = _RecordTypes.Temperature, bRegSubType = 2, nUnixTime = 0x1234 });
            FullReportRec[] report = new CConvertGuardusGDataToXmlData().GetReaderFullReportAttributes(data);
            // The temperature row comes out with Identifier 00001234, its nUnixTime of 0x1234 as
            // eight hex digits, and Type 12.
            Assert.Equal(new[] { cp, "00001234" }, report.Select(r => r.Identifier));
            Assert.Equal("12", report[1].Type);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GuardusGLearnModeLearnedKeepsStateWithValidCrc(bool fixedCircuit)
        {
            // LearnMode 2 learns a new route; a fixed circuit that uses points refuses it.
            string cp = Id(1, 0xAB12).ToString();
            string xml = "<Data><Download><Rec/></Download><Reader><Information><Rec SerialNumber=\"000000000001\"/></Information>"
                + "<IdentifierTable><Rec Type=\"01\" Identifier=\"" + cp + "\"/></IdentifierTable><Program>"
                + "<ParametersProgram><Rec LearnMode=\"02\"/></ParametersProgram><Schedule>" + (fixedCircuit ? "<Item><ParametersCircuit>"
                + "<Rec Type=\"01\" BeginTime=\"3C\" EndTime=\"B4\" PatrolNumbers=\"02\" MaxDuration=\"0A\" AnyPointsCount=\"00\" SequenceExecution=\"01\" MinimalDifferentPatrol=\"00\"/>"
                + "</ParametersCircuit><CircuitCheckPointTable><Rec CheckPoint=\"" + cp + "\"/></CircuitCheckPointTable></Item>" : "")
                + "</Schedule></Program></Reader></Data>";
            MemoryStream image = new MemoryStream();
            new CConvertGuardusGDataToXmlData().ConvertToGuardusData(new MemoryStream(Encoding.ASCII.GetBytes(xml)), image);
            image.Position = 0;
            CGuardusGData loaded = new CGuardusGData();
            // LoadFrom must report success before the loaded state is inspected.
            Assert.True(loaded.LoadFrom(image));

            _GUARDVARS vars = loaded.GuardVars;
            // The converter changed the state fields, so the stored CRC must have been recomputed
            // after those changes to match.
            Assert.Equal(vars.ProcessCRC8(), vars.CRC);
            // Without a circuit the learn request puts the reader in Learning with no entries yet
            // and the next entry at the route table start; with a circuit it stays Idle and not
            // learned, keeping its one circuit entry.
            Assert.Equal(fixedCircuit ? _GuardusState.Idle : _GuardusState.Learning, vars.CurrentState);
            Assert.Equal(!fixedCircuit, vars.Learned);
            Assert.Equal(fixedCircuit ? 1 : 0, loaded.GuardProg.SerNumEntries);
            if (!fixedCircuit)
                Assert.Equal(loaded.GuardProg.RouteTblStart, vars.NextSerNumEntry);
        }

        [Fact]
        public void PROGuard1DataSerializeRoundTrip()
        {
            CPROGuard1Data data = new CPROGuard1Data();
            data.Params.GuardusDescription = "A";
            _DWORD_STRING_PAIR pair = new _DWORD_STRING_PAIR();
            pair.key = 10;
            // The event text contains a tab; after loading, EventRequiresReference(10) is true for
            // this key.
            pair.Value = "Fire\tC";
            data.EventsTable.Add(pair);
            data.Validate();
            MemoryStream stream = new MemoryStream();
            // Serialize with false writes and with true reads, each returning success.
            Assert.True(data.Serialize(stream, false));

            // Bytes 1 to 4 of the written image are fixed; byte 0 is left unchecked.
            Assert.Equal(new byte[] { 0xDD, 0xFD, 0x05, 0x00 }, new ArraySegment<byte>(stream.ToArray(), 1, 4));
            stream.Position = 0;
            CPROGuard1Data loaded = new CPROGuard1Data();
            Assert.True(loaded.Serialize(stream, true));
            Assert.Equal("A", loaded.Params.GuardusDescription);
            Assert.True(loaded.EventRequiresReference(10));

            // Text whose characters take more than one byte (Mono's default encoding is UTF-8).
            data.Params.GuardusDescription = "Portão Sul";
            // A fresh stream, so the second image is not written after the first.
            stream = new MemoryStream();
            Assert.True(data.Serialize(stream, false));
            stream.Position = 0;
            // Reading into the same object replaces the values it got from the first image.
            Assert.True(loaded.Serialize(stream, true));
            Assert.Equal("Portão Sul", loaded.Params.GuardusDescription);
            // The CRCs as read cover the data: data that no longer matches them is not valid.
            Assert.True(loaded.IsValid());
            // Only the text changes here, which is enough for IsValid to fail.
            loaded.Params.GuardusDescription = "Portão Norte";
            Assert.False(loaded.IsValid());
        }

        [Fact]
        public void M8000BytesToXml()
        {
            MemoryStream src = new MemoryStream();
            CG1Buffer buffer = new CG1Buffer(src);
            _GuardusId guardusId = new _GuardusId();
            guardusId.Model = _GuardusType.M8000;
            // The image is built field by field in the order the converter reads it: model,
            // version, two strings, a timestamp, the uint 1 and one record string.
            guardusId.AddToBuffer(buffer);
            buffer.AddData(new _Version(1, 0, 0, 0));
            buffer.AddData("90");
            buffer.AddData("M8000");
            buffer.AddData(DateTime.Now);
            buffer.AddData((uint)1);
            // The record string splits as 16 hex digits, which become Identifier, followed by 8,
            // which become DateTime.
            buffer.AddData("0100000012345678" + "5F5E1000");
            src.Position = 0;
            MemoryStream dst = new MemoryStream();
            new M8000.data.CConvertM8000ToXmlData().ConvertToXml(src, dst);

            FullReportRec record = Xml(dst).Reader.FullReport[0];
            Assert.Equal("4A", record.Type);
            Assert.Equal("0100000012345678", record.Identifier);
            Assert.Equal("5F5E1000", record.DateTime);
        }

        [Fact]
        public void MobileDataToXml()
        {
            CGuardusMobileData data = new CGuardusMobileData();
            data.DataFooter = Footer(_GuardusType.Celular);
            data.Config.ServerAddress = "host";
            // Numbers come out in the XML as hex text: port 0x1F90 as 1F90 and event code 10 as
            // 000A.
            data.Config.ServerPort = 0x1F90;
            data.EventTable.Add(new CGuardusMobileEventItem() { EventCode = 10, Description = "Fire" });
            data.DataTable.Add(new CGuardusMobileRecord() { Code = 1, Type = _RecordTypes.Keypad, UnixDateTime = 0x5F5E1000, EventCode = 10 });
            MemoryStream src = new MemoryStream(), dst = new MemoryStream();
            Assert.True(data.SaveTo(src));
            src.Position = 0;
            new CConvertGuardusMobileToXmlData().ConvertToXml(src, dst);

            Reader reader = Xml(dst).Reader;
            Assert.Equal("000A", reader.FullReport[0].EventCode);
            Assert.Equal("Fire", reader.EventTable[0].Description);
            Assert.Equal("host", reader.Program.Interface.Network[0].Host);
            Assert.Equal("1F90", reader.Program.Interface.Network[0].Port);
        }

        [Fact]
        public void ThePipeDataToXml()
        {
            MemoryStream src = new MemoryStream();
            CG1Buffer buffer = new CG1Buffer(src);
            _GuardusId guardusId = new _GuardusId();
            guardusId.Model = _GuardusType.ThePipe;
            guardusId.AddToBuffer(buffer);
            _DATAHEADER header = new _DATAHEADER();
            header.ParamCommcenter = 1;
            header.AddToBuffer(buffer);
            // This byte becomes the report row's SubType, 02.
            buffer.AddData((byte)2);
            buffer.AddData(DateTime.Now);
            // The 8-byte identifier block comes out as the same text that Id(...).ToString()
            // gives.
            buffer.AddBlock(Id(1, 0x1234), 8);
            // The footer closes the image after the record.
            Footer(_GuardusType.ThePipe).AddToBuffer(buffer);
            src.Position = 0;
            MemoryStream dst = new MemoryStream();
            new CConvertThePipeDataToXmlData().ConvertToXml(src, dst);

            FullReportRec record = Xml(dst).Reader.FullReport[0];
            Assert.Equal("4A", record.Type);
            Assert.Equal("02", record.SubType);
            Assert.Equal(Id(1, 0x1234).ToString(), record.Identifier);
        }

        [Fact]
        public void DataFooterFromStream()
        {
            byte[] footer = (byte[])Footer(_GuardusType.GuardusG3);
            MemoryStream stream = new MemoryStream();
            // Three unrelated bytes precede the footer; the implicit conversion from the stream
            // below still reads the footer values after them.
            stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            stream.Write(footer, 0, footer.Length);
            stream.Position = 0;
            CDataFooter loaded = stream;

            Assert.Equal(7u, loaded.EnterpriseCode);
            Assert.Equal("USB", loaded.InterfaceString);
            Assert.Equal(0x5F5E1000u, loaded.UnixTime);
            // The enterprise code 7 is formatted as four hex digits.
            Assert.Equal("0007", new CConvertGuardusGDataToXmlData().GetEnterpriseAttributes(loaded)[0].Code);
        }

        [Fact]
        public void NmeaGpgllSentence()
        {
            // Degrees and minutes convert as 41 + 24.8963/60 = 41.41494 and -(81 + 51.6838/60) =
            // -81.86140, the W hemisphere giving the sign; the checks use 5 decimal places.
            SharpGis.SharpGps.NMEA.GPGLL gll = new SharpGis.SharpGps.NMEA.GPGLL("$GPGLL,4124.8963,N,08151.6838,W,181444,A");
            Assert.Equal(41.41494, gll.Position.Latitude, 5);
            Assert.Equal(-81.86140, gll.Position.Longitude, 5);
            // With status A, DataValid is true.
            Assert.True(gll.DataValid);
        }

        [Fact]
        public void CollectorDownloadFileKeepsRecordOrderOnEverySave()
        {
            CCollectorDownloadFile file = new CCollectorDownloadFile();
            file.SerialNumber = "SN1";
            // Records are added newest first.
            file.AddEventRec(new DateTime(2020, 1, 2), CollectorEventCode.GuardusDownloadError);
            file.AddEventRec(new DateTime(2020, 1, 1), CollectorEventCode.GuardusDownloadBad);
            string path = Path.GetTempFileName();
            Assert.True(file.SaveToFile(path));
            string first = File.ReadAllText(path);
            Assert.True(file.SaveToFile(path));
            string second = File.ReadAllText(path);
            File.Delete(path);

            Assert.Contains("[P10]\r\nDir=SN1", first);
            // The keys are the Unix seconds of the two midnights read as UTC, 86400 apart, so the
            // earlier record, added second, is written first.
            Assert.True(first.IndexOf("1577836800=") < first.IndexOf("1577923200="));
            // Saving twice gives identical text, so a save neither reorders nor appends to what an
            // earlier save wrote.
            Assert.Equal(first, second);
        }

        [Fact]
        public void CollectorGprsFileReceivedIsSavedAsTheDataHolds()
        {
            string dir = Path.Combine(Path.GetTempPath(), "gprs_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            // A connected loopback pair: the client end stays idle and the accepted socket is
            // handed to the process object; the listener is stopped once the pair exists.
            var client = new System.Net.Sockets.TcpClient("127.0.0.1", ((System.Net.IPEndPoint)listener.LocalEndpoint).Port);
            var socket = listener.AcceptSocket();
            listener.Stop();
            try
            {
                // The receiving side of a collector's file transfer, as CDownloadCollectorGPRS makes it.
                Type type = typeof(CCollectorGprsData).Assembly.GetType("Priteren.Downloadi.ProcessCommunication.CProcessCollectorGprs");
                object process = Activator.CreateInstance(type, new Priteren.Communication.TCPIP.CTCPClient(socket));
                // Received files are written under PathDownload, here a new empty directory.
                type.GetProperty("PathDownload").SetValue(process, dir);
                CCollectorGprsData expected = new CCollectorGprsData();
                expected.GuardusId = new _GuardusId() { Model = _GuardusType.CollectorGPRS };
                expected.DataBlocks.Add(new _CollectorGPRSDataBlock() { DataBlockAddress = 0x100, DataBuffer = new byte[] { 1, 2, 3 } });
                // The header and block passed in are the same objects the expected data holds.
                type.GetMethod("ProcessWriteDataHeader").Invoke(process, new object[] { expected.GuardusId });
                type.GetMethod("ProcessWriteDataBlock").Invoke(process, new object[] { expected.DataBlocks[0] });
                // new object[1] passes null as ProcessEOF's only argument.
                type.GetMethod("ProcessEOF").Invoke(process, new object[1]);
                MemoryStream saved = new MemoryStream();
                expected.SaveTo(saved);
                // The new directory must hold a file whose bytes equal what SaveTo writes for the
                // same id and block.
                Assert.Equal(saved.ToArray(), File.ReadAllBytes(Directory.GetFiles(dir)[0]));
            }
            finally
            {
                socket.Close();
                client.Close();
                Directory.Delete(dir, true);
            }
        }
    }
}
