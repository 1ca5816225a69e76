/*
 * Checks the updates that the connector sends to devices. Each test starts from
 * TestService.Connector, which rebuilds both databases, starts the service against the class's
 * message server, upgrades the service database and links device user 3 to engineer 5. A test then
 * writes LorraLor rows directly and calls one or more Rallatia stages, often followed by SendOutQ
 * to post what they queued. Results are read from LorraLor, the service database, files in the db
 * folder and the message server's inbox or state. Connector sets the thread culture to en-GB, so
 * device dates are read day first.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // What the service sends to the devices: jobs, cancellations, changes, forms, housekeeping, error mail.
    public class UpdatesTests : IClassFixture<MessageServerFixture>
    {
        /// <summary>
        /// xunit gives every test of this class the same server instance.
        /// </summary>
        private readonly MessageServerFixture server;

        public UpdatesTests(MessageServerFixture server)
        {
            this.server = server;
        }

        /// <summary>
        /// Connector leaves the service's connections open, so each test calls CloseConnections at
        /// the end.
        /// </summary>
        sysaNor.Rallatia Connector(out TestService service)
        {
            return TestService.Connector(server, out service);
        }

        static object Lorralor(string sql, params object[] values)
        {
            return TestService.Lorralor(sql, values);
        }

        [Fact]
        public void AllocatedJobsAreSentAndCancelledOnesDeleted()
        {
            var rallatia = Connector(out var service);
            // J1 and J3 have status 1 and J2 has status 11; J1 carries notes and a question, and
            // J3 has a NULL job type.
            Lorralor("INSERT INTO tblJob (M_JobCode, PersonnelKey, M_LatestStatusKey, M_SiteKey, M_JobType, M_SiteName, M_JobNotes) VALUES ('J1', 5, 1, 9, 'V', 'Town Hall', 'Boiler'), ('J2', 5, 11, 9, 'V', 'Library', ''), ('J3', 5, 1, 9, NULL, 'Depot', '')");
            Lorralor("INSERT INTO tblJobQuestion (M_JobCode, M_QuestionKey, M_Question, M_AskFirst) VALUES ('J1', 1, 'Gas off?', 0)");

            rallatia.ProcessNewJobs();
            rallatia.ProcessCancelledJobs();
            rallatia.SendOutQ();

            // After both stages, J1 and J3 move from 1 to 2 and J2 moves from 11 to 12, so the
            // NULL job type does not hold J3 back.
            Assert.Equal("2|12|2", Lorralor("SELECT group_concat(M_LatestStatusKey, '|') FROM tblJob ORDER BY M_JobCode"));
            string inbox = server.Get("/device/inbox?UserID=3");
            Assert.Contains("Town Hall", inbox);
            Assert.Contains("Depot", inbox);
            // J2's code reaches the inbox in the message sent for its cancellation.
            Assert.Contains("J2", inbox);
            // Every OutQ row the stages made must have been posted.
            Assert.Equal(0L, TestService.ServiceSql("SELECT COUNT(*) FROM OutQ WHERE cStatus <> 'Sent'"));
            service.CloseConnections();
        }
    
        [Fact]
        public void FlaggedEngineersBecomeUsersOfTheMessageServer()
        {
            var rallatia = Connector(out var service);
            // This request takes engineer 7's address on the server first, so that engineer's own
            // request later fails.
            server.Post("/rallatia/xml/userrequest.php", "<MTYNewUserRequest Email='taken@example.com'/>");
            Lorralor("UPDATE tblCompany SET M_UpdatePersonnel = 'Yes'");
            Lorralor("INSERT INTO tblPersonnel (PersonnelKey, M_FirstName, M_LastName, M_Email, M_MobilePhone, M_Password, M_DisplayPartPrices, M_AllowPartTransfers, M_UpdateFlag) VALUES " +
                "(6, 'Bob', 'Jones', 'bob@example.com', '0711', 'pw', 'No', 'No', 'Add'), (7, 'Cy', 'Taken', 'taken@example.com', '0722', 'pw', 'No', 'No', 'Add')");

            rallatia.ProcessUpdates(false);
            rallatia.SendOutQ();

            // ProcessUpdates writes the message server's new user id back to M_iUserID, and the
            // same id keys the Muser row and the device inbox.
            int bob = (int)Lorralor("SELECT M_iUserID FROM tblPersonnel WHERE PersonnelKey = 6");
            Assert.Equal("Bob|Jones|bob@example.com", TestService.ServiceSql("SELECT cFirstName || '|' || cSurName || '|' || cEmail FROM Muser WHERE iUserID = @p0", bob));
            Assert.Contains("NEW_SETUP", server.Get("/device/inbox?UserID=" + bob));
            Assert.Contains("bob@example.com", server.Get("/state"));
            // the address in use gives no user, and the engineer stays flagged for the next tick
            Assert.Equal("Add", Lorralor("SELECT M_UpdateFlag FROM tblPersonnel WHERE PersonnelKey = 7"));
            Assert.Equal("No", Lorralor("SELECT M_UpdatePersonnel FROM tblCompany"));
            service.CloseConnections();
        }

        [Fact]
        public void AFullBuildMakesTheMobileDatabaseAndUploadsIt()
        {
            var rallatia = Connector(out var service);
            // TrimEnd('/') matters because GetDirectoryName of a path that ends in a separator
            // returns that same path; for a base ending in net48/ the trimmed path ends in net48,
            // and db is created beside it.
            string db = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')), "db");
            Directory.CreateDirectory(db);
            File.Delete(Path.Combine(db, "rallatia.db3"));
            File.Delete(Path.Combine(db, "emptyrallatia.db3"));
            // Both mobile files are removed first and emptyrallatia.db3 is rebuilt from the schema
            // in the repository, so the rallatia.db3 read below comes from this build.
            TestService.Sql(Path.Combine(db, "emptyrallatia.db3"), File.ReadAllText(Path.Combine(Support.RepoRoot, "sysaNor", "db", "emptyrallatia.sql")));
            Lorralor("UPDATE tblCompany SET M_PDADB = 'BLD'");
            // P7 is flagged Add and P8 has no flag; the count of 2 shows that a full build takes
            // both, and P7's ampersand tests escaping.
            Lorralor("INSERT INTO tblPart (M_PartKey, M_PartCode, M_Description, M_UpdateFlag) VALUES (7, 'P7', 'Valve & seal', 'Add'), (8, 'P8', 'Seal', NULL)");
            Lorralor("INSERT INTO tblAssetCheck (M_ModelKey, M_CheckKey, M_CheckType, M_Description) VALUES (1, 1, '1', 'Valve A) left')");

            rallatia.ProcessUpdates(false);

            Assert.Equal(2L, TestService.Sql(Path.Combine(db, "rallatia.db3"), "SELECT COUNT(*) FROM tblPart"));
            // The ampersand is stored as &amp;, while the parenthesis in the asset check is stored
            // unchanged.
            Assert.Equal("Valve &amp; seal", TestService.Sql(Path.Combine(db, "rallatia.db3"), "SELECT M_Description FROM tblPart WHERE M_PartKey = 7"));
            Assert.Equal("Valve A) left", TestService.Sql(Path.Combine(db, "rallatia.db3"), "SELECT M_Description FROM tblAssetCheck"));
            Assert.False(File.Exists(Path.Combine(db, "rallatia.db3.zip")));
            Assert.Equal("No", Lorralor("SELECT M_PDADB FROM tblCompany"));
            // After the build, the Add flag is left as a single space.
            Assert.Equal(" ", Lorralor("SELECT M_UpdateFlag FROM tblPart WHERE M_PartKey = 7"));
            // string.Join turns the single returned value into text and gives an empty string if
            // it is null.
            Assert.Contains("PARTSDB", string.Join("", TestService.ServiceSql("SELECT group_concat(cMessage) FROM OutQ WHERE iUserID = 3")));
            // a build that fails part way leaves the mobile database free for the next one
            Lorralor("DROP TABLE tblSite");
            Lorralor("UPDATE tblCompany SET M_PDADB = 'BLD'");
            rallatia.ProcessUpdates(false);
            // The DELETE and the SELECT run as one command, and ExecuteScalar returns the count;
            // reaching 0 shows the failed build released rallatia.db3.
            Assert.Equal(0L, TestService.Sql(Path.Combine(db, "rallatia.db3"), "DELETE FROM tblPart; SELECT COUNT(*) FROM tblPart"));
            service.CloseConnections();
        }
    
        [Fact]
        public void AFormsDatabaseIsBuiltImportedAndItsNewFormsSentToEveryUser()
        {
            var rallatia = Connector(out var service);
            string db = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')), "db");
            Directory.CreateDirectory(db);
            foreach (var file in new[] { "forms.db3", "forms.db" })
                File.Delete(Path.Combine(db, file));
            // With BuildFormsDB set to Yes, ProcessBuildFormsDB creates forms.db3 and returns
            // true.
            rallatia.SetSystemParam("BuildFormsDB", "Yes");

            Assert.True(rallatia.ProcessBuildFormsDB());
            string forms3 = Path.Combine(db, "forms.db3");
            // One form, 40, with a section, page and question linked in turn through formsID,
            // sectionsID and pagesID.
            TestService.Sql(forms3, "INSERT INTO forms (ID, name, sendback) VALUES (40, 'Site visit', 1); " +
                "INSERT INTO sections (ID, formsID, name, title, sort, pdftype) VALUES (41, 40, 'Visit', 'Visit', 1, 'NEWPAGE_1'); " +
                "INSERT INTO pages (ID, sectionsID, name, sort) VALUES (42, 41, 'Page', 1); " +
                "INSERT INTO questions (ID, pagesID, text, type, sort, pdf, dropdownname) VALUES (43, 42, 'Name', 'textbox', 1, 'name', '')");
            // Setting formsdbImport to TRUE makes processFormsDB import forms.db3 into forms.db
            // and reset the flag to FALSE.
            rallatia.SetSystemParam("formsdbImport", "TRUE");
            rallatia.processFormsDB();

            Assert.Equal("FALSE", rallatia.GetSystemParam("formsdbImport"));
            Assert.Equal(1L, TestService.Sql(Path.Combine(db, "forms.db"), "SELECT COUNT(*) FROM questions"));
            Assert.Contains("Site visit", (string)TestService.ServiceSql("SELECT group_concat(cMessage) FROM OutQ WHERE iUserID = 3"));
            // the first additional form switches the devices' additional forms on, with one setup message each
            Assert.Equal("yes", rallatia.GetSystemParam("AdditionalForms"));
            // The form is sent to every user, and here user 3 is the only one, so one NEW_SETUP
            // message is expected.
            Assert.Equal(1L, TestService.ServiceSql("SELECT COUNT(*) FROM OutQ WHERE cMessage LIKE '%NEW_SETUP%'"));
            // a new revision of the form replaces the old one
            TestService.Sql(Path.Combine(db, "forms.db"), "UPDATE forms SET revision = 2 WHERE _id = 40");
            // The write time is moved a minute ahead so that forms.db carries a time later than
            // the first import.
            File.SetLastWriteTime(Path.Combine(db, "forms.db"), DateTime.Now.AddMinutes(1));
            rallatia.processFormsDB();
            Assert.Equal(2L, TestService.ServiceSql("SELECT revision FROM AdditionalForms WHERE _id = 40"));
            service.CloseConnections();
        }
    
        [Fact]
        public void AnErrorMailReachesTheSmtpServerAndHousekeepingDropsOldMessages()
        {
            var rallatia = Connector(out var service);
            // Python's smtpd DebuggingServer prints each mail it receives to standard output,
            // which is redirected here; -u leaves that output unbuffered, and the one-second sleep
            // gives the server time to start listening.
            var smtp = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3", "-u -W ignore -m smtpd -n -c DebuggingServer 127.0.0.1:2525") { UseShellExecute = false, RedirectStandardOutput = true });
            System.Threading.Thread.Sleep(1000);
            // Each setting is split at '=' into a parameter name and its value.
            foreach (var setting in new[] { "SMTPserver=127.0.0.1", "emailAddress=connector@example.com", "SMTPsendname=Connector", "errorEmail=support@example.com" })
                rallatia.SetSystemParam(setting.Split('=')[0], setting.Split('=')[1]);
            // Both rows are dated 40 days back; housekeeping removes the Processed one and keeps
            // the New one.
            TestService.ServiceSql("INSERT INTO InQ (iUserID, dtCreated, dtUpdated, cStatus, cMessage) VALUES (3, @p0, @p0, 'Processed', 'old'), (3, @p0, @p0, 'New', 'waiting')", DateTime.Now.AddDays(-40));

            rallatia.SendErrorMail("General catch: the tick failed");
            rallatia.PollHouseKeeping();

            // The server is killed before ReadToEnd, which returns only once the process's output
            // has closed.
            smtp.Kill();
            string mail = smtp.StandardOutput.ReadToEnd();
            Assert.Contains("support@example.com", mail);
            Assert.Contains("General catch: the tick failed", mail);
            Assert.Equal("waiting", TestService.ServiceSql("SELECT group_concat(cMessage) FROM InQ"));
            service.CloseConnections();
        }
    
        [Fact]
        public void AFailedPostStaysQueuedAndAMissingLorraLorTableIsPassedOver()
        {
            var rallatia = Connector(out var service);
            // Without tblJobPhoto, the PHOTO2 action is still processed, and its result lands on
            // tblJob.
            Lorralor("DROP TABLE tblJobPhoto");
            Lorralor("INSERT INTO tblJob (M_JobCode, PersonnelKey, M_LatestStatusKey) VALUES ('J1', 5, 2)");
            server.Post("/device/send?UserID=3", "<MTYMessage><action action='PHOTO2' jobno='J1' date='13/12/2026' time='11:00' value='Meter'><extra>AQI=</extra></action></MTYMessage>");
            rallatia.PollInQ();
            long id = rallatia.saveOutQMessage(3, "<data type=\"PARTSDB\"/>");
            // No server is expected to answer on port 1, so the post fails.
            rallatia.SetSystemParam("RallatiaMsgSvr", "127.0.0.1:1");

            service.CloseConnections();
            service.OpenConnections();
            // The send runs on a new Rallatia over reopened connections, after the address change.
            service.NewRallatia().SendOutQ();

            Assert.Equal("Processed", TestService.ServiceSql("SELECT cStatus FROM InQ"));
            // The file name is the job code followed by "-2.jpg" for photo 2, and the caption
            // comes from the action's value.
            Assert.Equal("J1-2.jpg|Meter", Lorralor("SELECT M_Photo2FileName || '|' || M_Photo2Caption FROM tblJob"));
            // A failed post leaves the row New for a later send and records an Errorlog entry that
            // names the message id.
            Assert.Equal("New", TestService.ServiceSql("SELECT cStatus FROM OutQ WHERE iMessageId = @p0", id));
            Assert.Contains("SendOutQ: message " + id, (string)TestService.ServiceSql("SELECT group_concat(cErrorMessage) FROM Errorlog"));
            service.CloseConnections();
        }
    }
}
