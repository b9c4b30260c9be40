using System;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ApplicationConfig;
using DataModule;
using ErrorControl;
using Licence;
using Priteren.Common.Constants;
using Priteren.Communication.TCPIP;
using Priteren.Pelnevik.SDK;
using Priteren.Protocol.Application;
using Xunit;

namespace Priteren.Tests
{
    /// <summary>
    /// Service layer. The config is Config/Config.XML under the working folder (no registry on
    /// Mono); the DB tests reach MariaDB on 127.0.0.1 through it: database Gol (schema in
    /// Priteren/src/DataModule/schema.sql), user and password "priteren".
    /// </summary>
    public class InfraTests
    {
        /// <summary>
        /// Minimal CGolApp that runs the real start and exit path on a chosen port and accepts
        /// every incoming connection.
        /// </summary>
        class CTestApp : CGolApp
        {
            public int Port;
            /// <summary>
            /// A fresh GUID per instance, so two test apps never share a name.
            /// </summary>
            public CTestApp(int port) : base(Guid.NewGuid().ToString("B"), (_ApplicationCode)10) { Port = port; }
            public override string BackupDirectory { get { return "Backup"; } }
            public override int ServerProcessPort { get { return Port; } }
            public override bool OnCommunicationConnectReceive(ref CBaseProtocol protocol) { return true; }
            protected override string GetResourceString(string name) { return name; }
        }

        /// <summary>
        /// Writes the defaults plus the MariaDB driver, credentials and port 6131. Host keeps its
        /// default, which the load test expects to be 127.0.0.1. Every database test saves this
        /// first so Load sees these values.
        /// </summary>
        static CApplicationConfig SaveConfig()
        {
            CApplicationConfig config = new CApplicationConfig().LoadDefault();
            config.GDB.Driver = "{MariaDB Unicode}";
            config.GDB.User = "priteren";
            config.GDB.Password = "priteren";
            config.CommCenter.ServerProcessPort = 6131;
            config.Save();
            return config;
        }

        static void OpenDatabase()
        {
            SaveConfig();
            // Cleared first, so the assert message names an error from this open and not one left
            // by an earlier test.
            CErrorList.DeleteAll();
            CDataModuleControl.Start();
            CDataModuleControl.LoadConfig();
            Assert.True(CDataModuleControl.OpenDatabase(), CErrorList.Count() > 0 ? CErrorList.Next().Message : "");
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port. The listener is stopped before returning, so
        /// another process could take the port before the caller binds it.
        /// </summary>
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void ConfigSaveThenLoadGivesTheSameValuesAndAValidRegister()
        {
            SaveConfig();
            CApplicationConfig loaded = new CApplicationConfig().Load();
            Assert.True(loaded.CheckLoad);
            Assert.True(loaded.CheckRegister);
            Assert.Equal(6131, loaded.CommCenter.ServerProcessPort);
            Assert.Equal("{MariaDB Unicode}", loaded.GDB.Driver);
            Assert.Equal("127.0.0.1", loaded.GDB.Host);
        }

        [Fact]
        public void EachLogEventWritesItsRow()
        {
            OpenDatabase();
            CDataModuleLogEvent log = new CDataModuleLogEvent();
            CDataModuleControl.SetConnectionTo(log);
            Func<string, int> rows = q => log.QueryOpen(q).Tables["Query"].Rows.Count;
            // A random code per run keeps rows left in the shared database by earlier runs out of
            // the counts.
            int code = new Random().Next(1000, 1000000);
            DateTime start = new DateTime(2026, 1, 2, 3, 4, 5);
            string sql = "";

            Assert.Equal(0, log.ApplicationStart(code, 0, "10.0.0.1", 5131, DateTime.Now, "Comm.EXE"));
            Assert.Equal(0, log.ApplicationStart(code, 0, "10.0.0.2", 5131, DateTime.Now, "Comm.EXE"));
            // Two starts with the same code leave one row, and it holds the second host.
            Assert.Equal(1, rows("Select * From LogApplicationConfig Where ApplicationCode = " + code));
            Assert.Equal(1, rows("Select * From LogApplicationConfig Where Host = '10.0.0.2' And ApplicationCode = " + code));

            Assert.Equal(0, log.CommCenterAddEventStartTransaction(start, code, 4, 3, "h", 1, ref sql, 2));
            Assert.Equal(0, log.CommCenterAddEventEndTransaction(start, start.AddMinutes(1), code, 1, "00000000ABCD", 100, "c", ref sql, "f.xml", 2));
            // The end time is the start plus one minute: 03:04:05 becomes 03:05:05.
            Assert.Equal(1, rows("Select * From LogCommCenter Where ReaderSerial = '00000000ABCD' And DateTimeEndTransaction = '2026-01-02 03:05:05' And TransactionCode = " + code));

            // Cleared first, so the count below sees only this run's rows.
            Assert.Equal(0, log.CommCenterClearStartInterface());
            Assert.Equal(0, log.CommCenterAddStartInterface(3, code, 1));
            Assert.Equal(0, log.CommCenterAddStartInterface(3, code, 2));
            // The same port added twice keeps one row, holding the later status 2.
            Assert.Equal(1, rows("Select * From LogCommCenterInterface Where Status = 2 And Port = " + code));

            Assert.Equal(0, log.ConvertDownloadUploadAddEventStartTransaction(start, "in" + code, "out", 1, "00000000ABCD", 2, ref sql));
            Assert.Equal(1, rows("Select * From LogConvertDownloadUpload Where FileInput = 'in" + code + "'"));
        }

        [Fact]
        public void LogEventsGoOnAfterAFailedQueryAndALostConnection()
        {
            OpenDatabase();
            // Both objects share one connection, so `other` reads back what `log` wrote after its
            // reconnect.
            CDataModuleLogEvent log = new CDataModuleLogEvent(), other = new CDataModuleLogEvent();
            CDataModuleControl.SetConnectionTo(log);
            CDataModuleControl.SetConnectionTo(other);
            int code = new Random().Next(1000, 1000000);
            // A value the driver cannot convert fails the fill outside ODBC: the retries end.
            System.Data.DataSet failed = log.QueryOpen("Select CAST(1e35 AS DECIMAL(40,0))");
            Assert.True(failed == null || failed.Tables["Query"].Rows.Count == 0);

            Assert.Equal(0, log.ApplicationStart(code, 0, "10.0.0.1", 5131, DateTime.Now, "Comm.EXE"));
            // Closes the connection under `log`, so its next call has to reconnect.
            CDataModuleControl.GetConnection().Close();
            // The update reconnects and is retried, and its row count keeps the insert out.
            Assert.Equal(0, log.ApplicationStart(code, 0, "10.0.0.2", 5131, DateTime.Now, "Comm.EXE"));
            // Exactly one row: the retried update must not also insert a second row.
            Assert.Equal(1, other.QueryOpen("Select * From LogApplicationConfig Where ApplicationCode = " + code).Tables["Query"].Rows.Count);
        }

        [Fact]
        public void TimeZoneOfAReaderComesFromItsEnterprise()
        {
            OpenDatabase();
            // The daylight window is placed 30 days either side of this time, so the 60 addition
            // applies.
            DateTime now = DateTime.UtcNow.AddMinutes(-180);
            // Replace Into makes the seed repeatable. DayLight is deleted first because a plain
            // Insert would add another row on every run.
            object[][] seed = {
                new object[] { "Replace Into TimeZone (Code, Time) Values (?, ?)", 90, -180 },
                new object[] { "Replace Into Enterprise (Code, TimeZoneCode) Values (?, ?)", 90, 90 },
                new object[] { "Replace Into Reader (TypeCode, SerialNumber, EnterpriseCode) Values (?, ?, ?)", 3, "000000ABCDEF", 90 },
                new object[] { "Delete From DayLight Where EnterpriseCode = ?", 90 },
                new object[] { "Insert Into DayLight (EnterpriseCode, DateTimeStart, DateTimeEnd, AddTime) Values (?, ?, ?, ?)", 90, now.AddDays(-30), now.AddDays(30), 60 } };
            foreach (object[] s in seed)
            {
                OdbcCommand command = new OdbcCommand((string)s[0], CDataModuleControl.GetConnection());
                for (int i = 1; i < s.Length; i++)
                    command.Parameters.AddWithValue("p" + i, s[i]);
                command.ExecuteNonQuery();
            }
            CDataModuleGolComm.CreateInstance();

            // 0xABCDEF is the serial seeded as "000000ABCDEF". The serial one lower has no reader
            // and gives null.
            GuardusTimezone tz = CDataModuleGolComm.getInstance().getGuardusTimezone((_GuardusType)3, 0xABCDEF);
            Assert.Equal(-180, tz.TimeZoneOffset);
            Assert.Equal(60, tz.DayLightOffset);
            Assert.Null(CDataModuleGolComm.getInstance().getGuardusTimezone((_GuardusType)3, 0xABCDEE));
        }

        [Fact]
        public void WithoutAValidLicenceLoadFailsAndCGolAppExitsWithoutListener()
        {
            CErrorList.DeleteAll();
            CLicenceXML licence = new CLicenceXML() { FileNameAndPath = "NoRegister.xml" };
            Assert.Equal(CLicenceXML.FILE_NOT_FOUND, licence.Load());
            Assert.Equal(CError.FileRegisterXmlNotFound, CErrorList.Next().Code);
            // Well-formed XML whose codes do not verify, so Load gets past the missing-file case
            // and reports an invalid register.
            File.WriteAllText("Invalid.xml", "<R><Register><REC LicenceCode=\"00\" InstallCode=\"00\" RegisterCode=\"00\" PackageCode=\"00\" Check=\"00\"/></Register></R>");
            licence = new CLicenceXML() { FileNameAndPath = "Invalid.xml" };
            Assert.Equal(CLicenceXML.FILE_IS_INVALID, licence.Load());
            Assert.Equal(CError.InvalidRegister, CErrorList.Next().Code);

            CTestApp app = new CTestApp(FreePort());
            // Start succeeds even without a licence; the app then ends by itself.
            Assert.True(app.Start());
            // Polls at most 200 × 100 ms, about 20 s.
            for (int i = 0; i < 200 && app.IsRunning; i++)
                Thread.Sleep(100);
            Assert.False(app.IsRunning);
            Assert.True(app.Exit.WaitOne(0));
            // Nothing is listening on the app's port after it exits.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, app.Port));
            app.Stop();
            // A stopped app can be started again.
            Assert.True(app.Start());
            app.Stop();
        }

        [Fact]
        public void SDKServerAnswersCommCenterCommandsOverLoopback()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            bool released = false;
            CSDKServer server = null;
            // AcceptSocket blocks until the client below connects, so the server side runs on its
            // own thread.
            Thread accept = new Thread(() =>
            {
                CCommCenterCommunicationProtocol protocol = new CCommCenterCommunicationProtocol();
                protocol.Communication = new CTCPClient(listener.AcceptSocket());
                server = new CSDKServer(protocol, null);
                // Returning null means no interface is opened, so OpenNewInterface answers false.
                server.OnOpenNewInterfaceCmd = (code, port) => null;
                server.OnReleasedInterface = downloadi => released = true;
                protocol.StartReceive();
            });
            accept.Start();

            CTCPClient client = new CTCPClient(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            Assert.True(client.Open());
            CCommCenterCommunicationProtocol request = new CCommCenterCommunicationProtocol();
            request.Communication = client;
            Assert.True(request.SendReleaseInterfaceCmd());
            // Checked straight after the send; this relies on the reply arriving only after the
            // server's handler has run.
            Assert.True(released);
            Assert.False(request.OpenNewInterface((_InterfaceCode)1, 7));
            client.Close();
            listener.Stop();

            // Commands that fail with no interface held release their lock.
            CSDKServer idle = new CSDKServer();
            Assert.Equal(CCommCenterCommunicationProtocol._Status.ErrUnknown, idle.ProcessDumpCmd());
            Assert.Equal(CCommCenterCommunicationProtocol._Status.ErrUnknown, idle.ProcessReadButtonCmd());
        }
    }
}
