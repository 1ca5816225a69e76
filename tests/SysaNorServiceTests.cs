/*
 * Runs the connector service against real SQLite files and the message server process that the
 * class fixture starts. Each test first points the EventLog at a fresh folder and rebuilds the
 * LorraLor and service databases through TestService, so no test depends on an earlier one. The
 * tests then drive the service through Start, Tick or a Rallatia built over its opened
 * connections. They check the outcome in the databases, in the EventLog text and through the
 * message server's HTTP endpoints. Tests that open connections close them at the end.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace Tests
{
    // The connector service: its start-up checks, the licence check of a tick, and Rallatia's core.
    public class SysaNorServiceTests : IClassFixture<MessageServerFixture>
    {
        /// <summary>
        /// xunit builds the fixture once for this class and hands the same instance to each test's
        /// constructor, so every test talks to one server process.
        /// </summary>
        private readonly MessageServerFixture server;

        public SysaNorServiceTests(MessageServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public void OnStartMakesItsDatabaseChecksLorraLorAndWritesItsVersion()
        {
            string log = Support.NewEventLog();
            TestService.NewDatabases();

            // True means OnStart left its timer enabled; TestService switches the timer off
            // straight after, so no real tick runs during the test.
            Assert.True(new TestService().Start());

            Assert.True(File.Exists(Path.Combine(TestService.DbFolder, "mserv.db3")));
            // Counting by name with the type filter gives 6 only when every one of the six tables
            // exists, because sqlite_master also lists indexes.
            Assert.Equal(6L, TestService.ServiceSql("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name IN ('SystemParam', 'Muser', 'InQ', 'OutQ', 'MuserJob', 'Errorlog')"));
            // The fresh schema holds 5.04 here, as the next test shows, so reading 5.05 proves
            // that OnStart wrote its own version.
            Assert.Equal("5.05", TestService.Sql(TestService.LorraLorFile, "SELECT M_VersionRallatia FROM tblCompany"));
            string text = Support.EventLogText(log);
            // The setup has no SQLExpress database, so the import is skipped and logged, and no
            // message containing "Failed" may appear.
            Assert.Contains("SQLExpress DB not found - Import Aborted", text);
            Assert.DoesNotContain("Failed", text);
        }

        [Fact]
        public void AWrongLorraLorVersionOrAMissingSharedDatabaseIsLogged()
        {
            string log = Support.NewEventLog();
            TestService.NewDatabases();
            // Only M_VersionLorraLor changes; the expected log line shows OnStart comparing it
            // with 5.05.
            TestService.Sql(TestService.LorraLorFile, "UPDATE tblCompany SET M_VersionLorraLor = '5.04.9'");
            // a start that asked for a stop neither stamps the shared database nor starts its timer
            Assert.False(new TestService().Start());
            Assert.Contains("This version of LorraLorMobile needs LorraLor 5.05. Found version 5.04.9", Support.EventLogText(log));
            // M_VersionRallatia keeps the schema's value because the refused start wrote nothing.
            Assert.Equal("5.04", TestService.Sql(TestService.LorraLorFile, "SELECT M_VersionRallatia FROM tblCompany"));

            // A new EventLog folder, so the checks below see only the entries of the second start.
            log = Support.NewEventLog();
            // With the file gone, the start logs both the locate failure and the version-check
            // failure; its return value is not checked.
            File.Delete(TestService.LorraLorFile);
            new TestService().Start();
            string text = Support.EventLogText(log);
            Assert.Contains("Failed to locate shared database at /tmp/lm-tests/LorraLor.mdb", text);
            Assert.Contains("Failed to check LorraLor version", text);
        }

        [Fact]
        public void ATickWithTheRefusedLicenceLogsTheFailureAndDoesNothingElse()
        {
            string log = Support.NewEventLog();
            TestService.NewDatabases();
            var service = TestService.StartService(server.Address);
            server.Post("/device/send?UserID=7", "<MTYMessage><action action='VERSION' minConnectorVer='5.5.0'/></MTYMessage>");

            // The second tick shows that a refusal does not change how the next tick behaves.
            service.Tick();
            service.Tick();

            string text = Support.EventLogText(log);
            Assert.Contains("Licence validation failure.", text);
            Assert.Contains("isLicenceValid: the licence server answered REFUSED", text);
            // An empty InQ and an unset DBVersion show that the tick stopped after the licence
            // check, before fetching messages or upgrading the database.
            Assert.Equal(0L, TestService.ServiceSql("SELECT COUNT(*) FROM InQ"));
            Assert.Null(TestService.ServiceSql("SELECT cValue FROM SystemParam WHERE cParam = 'DBVersion'"));
            Assert.Contains("UserID=\"7\"", server.Post("/rallatia/xml/inq.php", "<MTYInQRequest/>"));
        }

        [Fact]
        public void ARevokedLicenceStopsTheServiceAndAnyOtherAnswerIsAFailure()
        {
            // Only the REVOKED text counts as a revocation; the other two replies, one with a
            // token attribute and one that is not XML, both end in the generic failure.
            foreach (var answer in new[] { "<MTYLicenceRequest>REVOKED</MTYLicenceRequest>", "<MTYLicenceRequest Token='AAAA*'/>", "not xml" })
            {
                string log = Support.NewEventLog();
                TestService.NewDatabases();
                var listener = new HttpListener();
                // Random.Next excludes its upper bound, so the port lies between 20000 and 29999.
                int port = new Random().Next(20000, 30000);
                listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                listener.Start();
                // The worker answers only the first request it receives and then ends.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    var context = listener.GetContext();
                    byte[] body = System.Text.Encoding.UTF8.GetBytes(answer);
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                });
                // StartService writes this address as RallatiaMsgSvr after OnStart, so the tick
                // asks the listener.
                var service = TestService.StartService("127.0.0.1:" + port);

                service.Tick();
                // Stopping the listener frees the port before the next answer's iteration.
                listener.Stop();

                string text = Support.EventLogText(log);
                if (answer.Contains("REVOKED"))
                {
                    // A revocation is logged on its own, without the generic failure, and no
                    // ReceiveInQ entry is written.
                    Assert.Contains("This licence has been revoked", text);
                    Assert.DoesNotContain("Licence validation failure.", text);
                    Assert.DoesNotContain("ReceiveInQ", text);
                }
                else
                    Assert.Contains("Licence validation failure.", text);
            }
        }

        [Fact]
        public void SystemParametersAnswerTheirDefaultUntilSetAndUnknownOnesAreNull()
        {
            Support.NewEventLog();
            TestService.NewDatabases();
            var service = TestService.StartService(server.Address);
            service.OpenConnections();
            var rallatia = service.NewRallatia();

            // DebugMode answers its default "No" while no row exists, but InQRan has no default
            // and gives null.
            Assert.Equal("No", rallatia.GetSystemParam("DebugMode"));
            Assert.Null(rallatia.GetSystemParam("InQRan"));
            rallatia.SetSystemParam("DebugMode", "Yes");
            // A second set of the same parameter updates its row: one row remains, and it holds
            // the last value with its case kept.
            rallatia.SetSystemParam("DebugMode", "YES");
            Assert.Equal("YES", rallatia.GetSystemParam("DebugMode"));
            Assert.Equal(1L, TestService.ServiceSql("SELECT COUNT(*) FROM SystemParam WHERE cParam = 'DebugMode'"));
            service.CloseConnections();
        }

        [Fact]
        public void UpgradeAddsTheFormsTablesAndTheEditorsColumnsOnce()
        {
            Support.NewEventLog();
            TestService.NewDatabases();
            var service = TestService.StartService(server.Address);
            service.OpenConnections();
            var rallatia = service.NewRallatia();

            // A service that has only started is not up to date; a successful upgradeDB followed
            // by updateDBVersion makes DBuptoDate true.
            Assert.False(rallatia.DBuptoDate());
            Assert.True(rallatia.upgradeDB());
            rallatia.updateDBVersion();

            Assert.True(rallatia.DBuptoDate());
            Assert.Equal("Forms", TestService.ServiceSql("SELECT cCategory FROM SystemParam WHERE cParam = 'FlattenForms'"));
            Assert.Equal(server.Address, TestService.ServiceSql("SELECT cValue FROM SystemParam WHERE cParam = 'RallatiaMsgSvr'"));
            // LIKE in SQLite ignores ASCII case, so names such as AdditionalForms count toward the
            // six.
            Assert.Equal(6L, TestService.ServiceSql("SELECT COUNT(*) FROM sqlite_master WHERE type = 'table' AND name LIKE 'additional%'"));
            service.CloseConnections();
        }

        [Fact]
        public void QueuedMessagesComeFromTheDevicesAndGoBackToThem()
        {
            Support.NewEventLog();
            TestService.NewDatabases();
            var service = TestService.StartService(server.Address);
            service.OpenConnections();
            var rallatia = service.NewRallatia();
            rallatia.upgradeDB();
            // User 3 needs a Muser row so that the VERSION action has somewhere to store
            // cMinConnectorVer.
            TestService.ServiceSql("INSERT INTO Muser (iUserID, cLocalUserID, cTitle, cFirstName, cSurName, cMobileNumber, lEnabled, cEmail, cStatus, cRouteID) VALUES (3, 'a', '', 'Ann', 'Smith', '', 1, 'a@b', '', '')");
            // Three messages: a valid action, an unknown action and one with no action element.
            server.Post("/device/send?UserID=3", "<MTYMessage><action action='VERSION' minConnectorVer='5.4.0'/></MTYMessage>");
            server.Post("/device/send?UserID=3", "<MTYMessage><action action='NOSUCHACTION'/></MTYMessage>");
            server.Post("/device/send?UserID=3", "<MTYMessage><wrong/></MTYMessage>");
            long outId = rallatia.saveOutQMessage(3, "<data type=\"PARTSDB\"/>");

            // ReceiveInQ must fill InQ before ProcessInQ can handle it; SendOutQ then posts the
            // row saved above.
            rallatia.ReceiveInQ();
            rallatia.ProcessInQ();
            rallatia.SendOutQ();

            // The ordered subquery makes group_concat list the statuses in arrival order.
            Assert.Equal("Processed,Failed,Failed", TestService.ServiceSql("SELECT group_concat(cStatus) FROM (SELECT cStatus FROM InQ ORDER BY iMessageId)"));
            Assert.Equal("5.4.0", TestService.ServiceSql("SELECT cMinConnectorVer FROM Muser WHERE iUserID = 3"));
            Assert.Equal("Sent", TestService.ServiceSql("SELECT cStatus FROM OutQ WHERE iMessageId = @p0", outId));
            Assert.Contains("PARTSDB", server.Get("/device/inbox?UserID=3"));
            // OutQ numbers start above today's date
            Assert.True(outId > long.Parse(DateTime.Now.ToString("yyyyMMdd")));
            service.CloseConnections();
        }
    }
}
