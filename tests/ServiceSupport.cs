using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    // SimpleService with its start, tick and stop opened to the tests.
    public class TestService : SimpleService
    {
        // where OnStart puts its database: two folders up from the base folder, which Mono gives without a trailing separator
        public static readonly string DbFolder = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory)), "db");
        public static readonly string LorraLorFile = "/tmp/lm-tests/LorraLor.mdb";

        // Returns whether OnStart left the service's timer running.
        public bool Start() { OnStart(null); bool running = timer.Enabled; timer.Enabled = false; return running; }
        public void Tick() { OnTimer(null, null); timer.Enabled = false; }
        internal sysaNor.Rallatia NewRallatia() { return new sysaNor.Rallatia(mservConnection, accessConnection, EventLog); }
        public void OpenConnections() { accessConnection.Open(); mservConnection.Open(); }
        public void CloseConnections() { accessConnection.Close(); mservConnection.Close(); }

        // A fresh LorraLor database from the stand-in's schema and no service database yet.
        public static void NewDatabases()
        {
            Directory.CreateDirectory(DbFolder);
            File.Delete(Path.Combine(DbFolder, "mserv.db3"));
            Directory.CreateDirectory(Path.GetDirectoryName(LorraLorFile));
            File.Delete(LorraLorFile);
            Sql(LorraLorFile, File.ReadAllText(Path.Combine(Support.RepoRoot, "stubs", "LorraLor", "lorralor.sql")));
        }

        // A started service pointed at the given message server.
        public static TestService StartService(string messageServer)
        {
            var service = new TestService();
            service.Start();
            ServiceSql("INSERT INTO SystemParam (cParam, cValue) VALUES ('RallatiaMsgSvr', @p0)", messageServer);
            return service;
        }

        // A started service past its upgrade, pointed at the message server, with device user 3 of engineer 5.
        internal static sysaNor.Rallatia Connector(MessageServerFixture server, out TestService service)
        {
            // the connector reads the devices' dates as the UK machines it runs on do
            System.Threading.Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("en-GB");
            Support.NewEventLog();
            NewDatabases();
            service = StartService(server.Address);
            service.OpenConnections();
            var rallatia = service.NewRallatia();
            rallatia.upgradeDB();
            rallatia.updateDBVersion();
            ServiceSql("INSERT INTO Muser (iUserID, cLocalUserID, cTitle, cFirstName, cSurName, cMobileNumber, lEnabled, cEmail, cStatus, cRouteID) VALUES (3, 'dev3', '', 'Ann', 'Smith', '', 1, 'ann@example.com', '', '')");
            Lorralor("INSERT INTO tblPersonnel (PersonnelKey, M_FirstName, M_LastName, M_Email, M_MobilePhone, M_Password, M_DisplayPartPrices, M_AllowPartTransfers) VALUES (5, 'Ann', 'Smith', 'ann@example.com', '0700', 'pw', 'Yes', 'No')");
            Lorralor("INSERT INTO tblUserDevice (M_Device, M_UserID, M_PersonnelKey, M_Status) VALUES ('dev3', 3, 5, 'A')");
            return rallatia;
        }

        public static object Lorralor(string sql, params object[] values)
        {
            return Sql(LorraLorFile, sql, values);
        }

        public static object Sql(string file, string sql, params object[] values)
        {
            using (var conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                var cmd = new SQLiteCommand(sql, conn);
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                return cmd.ExecuteScalar();
            }
        }

        public static object ServiceSql(string sql, params object[] values)
        {
            return Sql(Path.Combine(DbFolder, "mserv.db3"), sql, values);
        }
    }

    // The message server stand-in, started on a free port of 127.0.0.1 for one test class.
    public sealed class MessageServerFixture : IDisposable
    {
        private readonly Process process;
        public readonly string Address;

        public MessageServerFixture()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Address = "127.0.0.1:" + port;
            process = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Support.RepoRoot, "stubs", "MessageServer", "messageserver.py") + "\" " + port) { UseShellExecute = false });
            for (int i = 0; i < 50 && !Answers(); i++)
                Thread.Sleep(100);
        }

        private bool Answers()
        {
            try { Get("/state"); return true; } catch (WebException) { return false; }
        }

        public string Get(string path)
        {
            using (var client = new WebClient()) return client.DownloadString("http://" + Address + path);
        }

        public string Post(string path, string body)
        {
            using (var client = new WebClient()) return client.UploadString("http://" + Address + path, body);
        }

        public void Dispose()
        {
            process.Kill();
        }
    }
}
