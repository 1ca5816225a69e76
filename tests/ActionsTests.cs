/*
 * These xUnit tests post device messages to the message server fixture and run the connector's
 * PollInQ. They then check three things: the status each InQ message ends with, the rows written
 * to the LorraLor database, and the files saved on disk. Connector builds each test's connector
 * and adds a second device user and job J1. Send wraps an action in an MTYMessage root and posts
 * it for a user id. Statuses reads InQ statuses back in message order. Tests that build a
 * connector close its connections at the end, and some clear InQRan so they can poll a second
 * time.
 */
using System;
using System.Linq;
using Xunit;

namespace Tests
{
    // What the devices send, through PollInQ, against the LorraLor and message server stand-ins.
    public class ActionsTests : IClassFixture<MessageServerFixture>
    {
        /// <summary>
        /// xUnit makes one fixture for the class and shares it across all of its tests, so every
        /// test posts to the same server.
        /// </summary>
        private readonly MessageServerFixture server;

        public ActionsTests(MessageServerFixture server)
        {
            this.server = server;
        }

        // The connector with a second device user 4 (of an engineer without jobs), and job J1 of engineer 5.
        sysaNor.Rallatia Connector(out TestService service)
        {
            // The base data comes from TestService.Connector; the rows below only add user 4 and
            // job J1 on top of it.
            var rallatia = TestService.Connector(server, out service);
            // The local user id 'dev4' is the device name that tblUserDevice links to user 4 on
            // the next line.
            TestService.ServiceSql("INSERT INTO Muser (iUserID, cLocalUserID, cTitle, cFirstName, cSurName, cMobileNumber, lEnabled, cEmail, cStatus, cRouteID) VALUES (4, 'dev4', '', 'Cy', 'Jones', '', 1, 'cy@example.com', '', '')");
            // Personnel key 6 makes user 4 a different engineer from key 5, who owns J1, so user
            // 4's messages about J1 are not theirs.
            Lorralor("INSERT INTO tblUserDevice (M_Device, M_UserID, M_PersonnelKey, M_Status) VALUES ('dev4', 4, 6, 'A')");
            // J1 starts at status key 2, which a later test checks is unchanged when no message
            // for it is applied.
            Lorralor("INSERT INTO tblJob (M_JobCode, PersonnelKey, M_LatestStatusKey) VALUES ('J1', 5, 2)");
            return rallatia;
        }

        static object Lorralor(string sql, params object[] values)
        {
            return TestService.Lorralor(sql, values);
        }

        /// <summary>
        /// The user id goes in the query string; the action is posted as the body inside an
        /// MTYMessage root.
        /// </summary>
        void Send(int user, string action)
        {
            server.Post("/device/send?UserID=" + user, "<MTYMessage>" + action + "</MTYMessage>");
        }

        static string Statuses()
        {
            // The inner query orders by iMessageId, so the result lists statuses in sending order,
            // joined by '|'. For example, a processed message then a failed one gives
            // "Processed|Failed".
            return (string)TestService.ServiceSql("SELECT group_concat(cStatus, '|') FROM (SELECT cStatus FROM InQ ORDER BY iMessageId)");
        }

        [Fact]
        public void JobProgressIsRecordedOnTheJobAndItsHistory()
        {
            var rallatia = Connector(out var service);
            foreach (var action in new[] { "DELIVERED", "ACCEPTJ", "STARTTRAV", "ARRIVED", "STARTWK" })
                Send(3, "<action action='" + action + "' jobno='J1' date='13/12/2026' time='10:15' timestamp='13/12/2026 10:15' value='000'/>");
            // HOLDJ carries its reason as a response element inside extra, not in the value
            // attribute.
            Send(3, "<action action='HOLDJ' jobno='J1' date='13/12/2026' time='10:20' timestamp='13/12/2026 10:20'><extra><response p1='1' p2='parts'/></extra></action>");

            rallatia.PollInQ();

            Assert.Equal("Processed|Processed|Processed|Processed|Processed|Processed", Statuses());
            // The job's latest status is set by the last action processed, HOLDJ.
            Assert.Equal(10, Lorralor("SELECT M_LatestStatusKey FROM tblJob WHERE M_JobCode = 'J1'"));
            // The history keeps one row per action, so the six keys line up with the six actions
            // in the order they were sent.
            Assert.Equal("3,4,6,13,7,10", Lorralor("SELECT group_concat(M_StatusKey) FROM tblJobStatusHistory WHERE M_JobCode = 'J1'"));
            service.CloseConnections();
        }
    
        [Fact]
        public void ShiftsAreRecordedForTheEngineer()
        {
            var rallatia = Connector(out var service);
            Send(3, "<action action='STRTSHFT' date='13/12/2026' time='08:00'/>");
            Send(3, "<action action='ENDSHFT' date='13/12/2026' time='17:30'/>");

            rallatia.PollInQ();

            Assert.Equal("Processed|Processed", Statuses());
            // The start and end of the shift land in a single tblPersonnelShiftTime row for
            // personnel key 5.
            Assert.Equal("2026-12-13 08:00:00|2026-12-13 17:30:00", Lorralor("SELECT M_StartShift || '|' || M_EndShift FROM tblPersonnelShiftTime WHERE PersonnelKey = 5"));
            // The end of the shift is also copied to tblPersonnel; the comparison is against a
            // DateTime, so the column comes back as a date, not text.
            Assert.Equal(new DateTime(2026, 12, 13, 17, 30, 0), Lorralor("SELECT M_EndShift FROM tblPersonnel WHERE PersonnelKey = 5"));
            service.CloseConnections();
        }

        [Fact]
        public void StockUsedOnAJobAndTransferredIsRecorded()
        {
            var rallatia = Connector(out var service);
            // The parts table supplies the descriptions, because the STOREMAT messages carry only
            // a key, a code and a quantity.
            Lorralor("INSERT INTO tblPart (M_PartKey, M_PartCode, M_Description) VALUES (7, 'P7', 'Valve'), (8, 'P8', 'Seal')");
            Send(3, "<action action='STOREMAT' jobno='J1'><extra><material Source='1' Key='7' Code='P7' Qty='2'/></extra></action>");
            Send(3, "<action action='STOREMAT' jobno='J1'><extra><material Source='1' Key='8' Code='P8' Qty='1'/></extra></action>");
            // DELSTOREMAT removes by Source and Key, so the P8 line added just before is taken off
            // the job again.
            Send(3, "<action action='DELSTOREMAT' jobno='J1'><extra><material Source='1' Key='8'/></extra></action>");
            Send(3, "<action action='STOCKTRANSFER' date='13/12/2026' time='09:00'><extra><material PartKey='7' Quantity='3' To='Central'/></extra></action>");

            rallatia.PollInQ();

            Assert.Equal("Processed|Processed|Processed|Processed", Statuses());
            // Only P7 is left: display order 1, its description from tblPart and its quantity of 2
            // stored as a decimal.
            Assert.Equal("1|P7|Valve|2.0", Lorralor("SELECT group_concat(M_DisplayOrder || '|' || M_PartCode || '|' || M_Description || '|' || M_Quantity) FROM tblJobPart WHERE M_JobCode = 'J1'"));
            // The transfer is recorded for personnel 5 as an outgoing quantity of 3.
            Assert.Equal("5|7|3.0|Out", Lorralor("SELECT PersonnelKey || '|' || M_PartKey || '|' || M_Quantity || '|' || M_TransferDirection FROM tblPersonnelPart"));
            service.CloseConnections();
        }

        [Fact]
        public void AssetsAreSavedForLorraLorAndRemovedFromTheJob()
        {
            var rallatia = Connector(out var service);
            Lorralor("INSERT INTO tblJobAsset (M_JobCode, M_SiteAssetCode) VALUES ('J1', 101), ('J1', 102)");
            Send(3, "<action action='ASSET' jobno='J1'><extra><asset M_SiteAssetCode='101'><M_Location>Roof</M_Location></asset></extra></action>");
            Send(3, "<action action='REMOVEASSET' jobno='J1' value='102'/>");

            rallatia.PollInQ();

            Assert.Equal("Processed|Processed", Statuses());
            // The asset XML is named after the job and the asset code plus a suffix, so a wildcard
            // is used. Single fails if no file or more than one file matches.
            string saved = System.IO.Directory.GetFiles(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "siteassets"), "J1_101_*.xml").Single();
            Assert.Contains("<M_Location>Roof</M_Location>", System.IO.File.ReadAllText(saved));
            // The file is deleted so that a later run does not find two files matching the
            // pattern.
            System.IO.File.Delete(saved);
            // ToString is needed because group_concat of the integer codes may not come back as a
            // string; only asset 102 was removed.
            Assert.Equal("101", Lorralor("SELECT group_concat(M_SiteAssetCode) FROM tblJobAsset").ToString());
            service.CloseConnections();
        }

        [Fact]
        public void MessagesOfOtherUsersNewerDevicesOrNoSenseAreNotProcessedPausedOrFailed()
        {
            var rallatia = Connector(out var service);
            // A minimum connector version of 9.0 for user 3 is one this connector does not meet,
            // so user 3's message is paused rather than run.
            TestService.ServiceSql("UPDATE Muser SET cMinConnectorVer = '9.0' WHERE iUserID = 3");
            // User 4 is not J1's engineer, so this acceptance should be left not processed.
            Send(4, "<action action='ACCEPTJ' jobno='J1' date='13/12/2026' time='10:15'/>");
            Send(3, "<action action='ACCEPTJ' jobno='J1' date='13/12/2026' time='10:15'/>");
            // An empty job number and a non-numeric Source make this message fail.
            Send(4, "<action action='STOREMAT' jobno=''><extra><material Source='x'/></extra></action>");

            rallatia.PollInQ();

            Assert.Equal("Not Processed|Paused|Failed", Statuses());
            // Status 2 is the value J1 was created with, so neither acceptance was applied.
            Assert.Equal(2, Lorralor("SELECT M_LatestStatusKey FROM tblJob WHERE M_JobCode = 'J1'"));
            // a paused message goes on once the device's minimum version is one this connector meets
            TestService.ServiceSql("UPDATE Muser SET cMinConnectorVer = '5.0' WHERE iUserID = 3");
            // InQRan is cleared before the second poll, as in the other test that polls twice.
            rallatia.SetSystemParam("InQRan", "");
            rallatia.PollInQ();
            // Only the paused message changes on the second poll; the not-processed and failed
            // ones keep their status.
            Assert.Equal("Not Processed|Processed|Failed", Statuses());
            service.CloseConnections();
        }
    
        [Fact]
        public void PhotosAndFilesFromADeviceAreSavedAndRecorded()
        {
            var rallatia = Connector(out var service);
            // The PDF output goes to a new folder for each run, while photos go to a fixed folder
            // under /tmp.
            string output = Support.NewFolder(), photos = "/tmp/lm-tests/JobPhotos";
            rallatia.SetSystemParam("PDFOutput", output);
            Lorralor("INSERT INTO tblJobAsset (M_JobCode, M_SiteAssetCode) VALUES ('J1', 101)");
            using (var client = new System.Net.WebClient())
                client.UploadData("http://" + server.Address + "/device/file?name=asset.jpg", "PUT", new byte[] { 1, 2, 3 });
            // PHOTO1 carries its image inline as base64 inside extra.
            Send(3, "<action action='PHOTO1' jobno='J1' date='13/12/2026' time='11:00' value='Boiler'><extra>" + Convert.ToBase64String(new byte[] { 9, 9 }) + "</extra></action>");
            // The action name carries the photo slot (1) and the asset code (101); the image bytes
            // come from the uploaded file, not from the message.
            Send(3, "<action action='AssetPhoto_1_101' jobno='J1' date='13/12/2026' time='11:05' value='Plate'><extra filename='asset.jpg'/></action>");
            Send(3, "<action action='FILE_pdf' jobno='J1' date='13/12/2026' time='11:10' value='Certificate'><extra>" + Convert.ToBase64String(new byte[] { 37, 80, 68, 70 }) + "</extra></action>");

            rallatia.PollInQ();

            Assert.Equal("Processed|Processed|Processed", Statuses());
            // The job photo is named from the job code and the photo number.
            Assert.Equal(new byte[] { 9, 9 }, System.IO.File.ReadAllBytes(photos + "/J1-1.jpg"));
            Assert.Equal("J1-1.jpg|Boiler", Lorralor("SELECT M_Photo1FileName || '|' || M_Photo1Caption FROM tblJob"));
            // The asset photo is named from the job, the slot and the asset code, joined by
            // underscores.
            Assert.Equal(new byte[] { 1, 2, 3 }, System.IO.File.ReadAllBytes(photos + "/J1_1_101.jpg"));
            Assert.Equal("Yes|J1_1_101.jpg|Plate", Lorralor("SELECT M_Photo1Taken || '|' || M_Photo1FileName || '|' || M_Photo1Caption FROM tblJobAsset"));
            // The subfolder is named from the message date 13/12/2026, and the file from the job
            // code.
            Assert.Equal("%PDF", System.IO.File.ReadAllText(output + "/we_20261213/J1.pdf"));
            // The stored path uses a backslash whatever the platform's separator is.
            Assert.Equal("we_20261213\\J1.pdf|Certificate", Lorralor("SELECT M_FileName || '|' || M_Title FROM tblJobForm"));
            service.CloseConnections();
        }
    
        [Fact]
        public void AFileThatCannotBeWrittenFailsItsMessage()
        {
            var rallatia = Connector(out var service);
            Lorralor("INSERT INTO tblJobAsset (M_JobCode, M_SiteAssetCode) VALUES ('J1', 101)");
            // a folder where each file should go
            foreach (var name in new[] { "K8.pdf", "J1-3.jpg", "J1_2_101.jpg" })
                System.IO.Directory.CreateDirectory("/tmp/lm-tests/JobPhotos/" + name);
            // Each target already exists as a folder, so writing the form PDF, the job photo and
            // the asset photo must each fail.
            Send(3, "<formpdf wid='K8'>JVBERi0xLjQK</formpdf>");
            Send(3, "<action action='PHOTO3' jobno='J1' date='13/12/2026' time='11:00' value='Boiler'><extra>CQk=</extra></action>");
            Send(3, "<action action='AssetPhoto_2_101' jobno='J1' date='13/12/2026' time='11:05' value='Plate'><extra>CQk=</extra></action>");

            rallatia.PollInQ();

            // The folders are removed before the assertion, so that a failing check does not leave
            // them behind to break other tests.
            foreach (var name in new[] { "K8.pdf", "J1-3.jpg", "J1_2_101.jpg" })
                System.IO.Directory.Delete("/tmp/lm-tests/JobPhotos/" + name);
            Assert.Equal("Failed|Failed|Failed", Statuses());
            service.CloseConnections();
        }

        [Fact]
        public void AJobIsResetByItsJobAttributeAndASentMessageIsQueuedAgain()
        {
            var rallatia = Connector(out var service);
            // The returned OutQ id is what the RESENDMESSAGE action refers to.
            long sent = rallatia.saveOutQMessage(3, "<data type=\"PARTSDB\"/>");
            // RESETJOB names its job with a job attribute, not jobno.
            Send(3, "<action action='RESETJOB' job='J1' value='13' date='13/12/2026' time='10:15'/>");
            Send(3, "<action action='RESENDMESSAGE' id='" + sent + "'/>");

            rallatia.PollInQ();

            Assert.Equal("Processed|Processed", Statuses());
            Assert.Equal(13, Lorralor("SELECT M_LatestStatusKey FROM tblJob WHERE M_JobCode = 'J1'"));
            // COUNT(*) comes back as a long; two rows means the original message plus the resent
            // copy.
            Assert.Equal(2L, TestService.ServiceSql("SELECT COUNT(*) FROM OutQ WHERE cMessage LIKE '%PARTSDB%'"));
            service.CloseConnections();
        }

        [Fact]
        public void AFormPdfFromADeviceIsSavedInTheJobPhotoFolder()
        {
            var rallatia = Connector(out var service);
            // Any PDF left from an earlier run is deleted, so that the check reads this run's
            // output.
            string pdf = System.IO.Directory.CreateDirectory("/tmp/lm-tests/JobPhotos").FullName + "/K7_cert.pdf";
            System.IO.File.Delete(pdf);
            Send(3, "<formpdf wid='K7_cert'>JVBERi0xLjQK</formpdf>");
            // A form id with '..' would point outside the photo folder, and the test expects that
            // message to fail.
            Send(3, "<formpdf wid='../x'>JVBERi0xLjQK</formpdf>");

            rallatia.PollInQ();

            Assert.Equal("Processed|Failed", Statuses());
            Assert.Equal("%PDF-1.4\n", System.IO.File.ReadAllText(pdf));
            service.CloseConnections();
        }

        [Fact]
        public void DataAndFilesAreSentToDevicesAndTemplatesDownloaded()
        {
            var rallatia = Connector(out var service);
            // The cancel reason is expected to show up in the setup data sent back to user 3.
            Lorralor("INSERT INTO tblCancelReason VALUES (1, 'No access')");
            using (var client = new System.Net.WebClient())
                client.UploadData("http://" + server.Address + "/device/file?name=visit_template.pdf", "PUT", new byte[] { 37, 80, 68, 70 });
            Send(3, "<action action='SENDDATA' value='setup'/>");
            Send(3, "<action action='SENDFILE' filename='manual.pdf' userid='0'/>");
            Send(3, "<action action='DOWNLOADFILE' filename='visit_template.pdf'/>");
            // A file name that climbs out of the template folder is expected to fail.
            Send(3, "<action action='DOWNLOADFILE' filename='../../escape_template.pdf'/>");

            rallatia.PollInQ();
            // SendOutQ delivers the queued replies to the server, so that the inboxes can be read.
            rallatia.SendOutQ();

            Assert.Equal("Processed|Processed|Processed|Failed", Statuses());
            string inbox = server.Get("/device/inbox?UserID=3");
            Assert.Contains("No access", inbox);
            Assert.Contains("NEW_SETUP", inbox);
            Assert.Contains("downloadfile", server.Get("/device/inbox?UserID=4"));
            // TrimEnd removes the trailing slash, so GetDirectoryName returns the parent folder.
            // For example, "/app/bin/" becomes "/app/bin", its parent is "/app", and the result is
            // "/app/PDFTemplates".
            string templates = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')), "PDFTemplates");
            Assert.Equal("%PDF", System.IO.File.ReadAllText(System.IO.Path.Combine(templates, "visit_template.pdf")));
            service.CloseConnections();
        }
    
        [Fact]
        public void AFailedAdditionalFormFailsNoEarlierMessage()
        {
            var rallatia = Connector(out var service);
            // a section of another form, then a form with no sections of its own, then the job's completion
            Send(3, "<action action='ADDITIONALSECTION' jobno='J1'><extra><section userformsID='88' pdftype='NEWPAGE_1'><question text='Total' pdf='total' answer='5' type='textbox'/></section></extra></action>");
            Send(3, "<action action='ADDITIONALFORM' jobno='J1'><extra><form name='Site visit' id='77'/></extra></action>");
            Send(3, "<action action='COMPLFORM' jobno='J1' date='13/12/2026' time='12:00' value='All done'><extra><form name1='Bob' signengineer='' signcustomer=''/></extra></action>");

            rallatia.PollInQ();

            // The first message is left as Additional Section, not failed, and the form after it
            // fails; the completion's status is not checked.
            Assert.Equal("Additional Section", TestService.ServiceSql("SELECT cStatus FROM InQ ORDER BY iMessageId LIMIT 1"));
            Assert.Equal("Failed", TestService.ServiceSql("SELECT cStatus FROM InQ ORDER BY iMessageId LIMIT 1 OFFSET 1"));
            service.CloseConnections();
        }

        [Fact]
        public void ASignatureThatFitsTheCanvasIsDrawnAtItsOwnSize()
        {
            // one stroke 200 wide, from x 100 to 300, on the 250 x 67 canvas of a job's signature
            var signature = new sysaNor.SignatureControl(250, 67, "100,10,300,50");

            // A red value under 128 means this pixel was drawn dark by the stroke.
            Assert.True(signature.image.GetPixel(190, 38).R < 128);
        }

        [Fact]
        public void FormsBecomeJobProgressAndTheJobsFormsBecomePdfsWhenItIsComplete()
        {
            var rallatia = Connector(out var service);
            string output = Support.NewFolder();
            rallatia.SetSystemParam("PDFOutput", output);
            string templates = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')), "PDFTemplates");
            System.IO.Directory.CreateDirectory(templates);
            // The template is found by the form name followed by "_template.pdf".
            System.IO.File.Copy(GenericFormsTests.Template, System.IO.Path.Combine(templates, "Site visit_template.pdf"), true);
            // an arrival form: its section first, then the form
            Send(3, "<action action='SECTION' jobnum='J1'><extra><section userformsID='55' sectionsID='300'><question pdf='S300Q1' answer='2026-12-13 10:30' text='Arrived'/></section></extra></action>");
            // FORM and SECTION messages name the job with jobnum, not jobno.
            Send(3, "<action action='FORM' jobnum='J1' timestamp='13/12/2026 10:31'><extra><form name='Confirm Arrival' id='55'/></extra></action>");
            // an additional form for the job, then the job's completion
            Send(3, "<action action='ADDITIONALSECTION' jobno='J1'><extra><section userformsID='77' pdftype='NEWPAGE_2'><question text='Total' pdf='total' answer='5' type='textbox'/></section></extra></action>");
            Send(3, "<action action='ADDITIONALFORM' jobno='J1'><extra><form name='Site visit' id='77'/></extra></action>");
            // The engineer's signature is given as stroke coordinates, and the customer's is
            // empty.
            Send(3, "<action action='COMPLFORM' jobno='J1' date='13/12/2026' time='12:00' value='All done'><extra><form name1='Bob' signengineer='1,1,40,20' signcustomer=''/></extra></action>");

            rallatia.PollInQ();
            rallatia.SetSystemParam("InQRan", "");
            // The check below expects six statuses, one more than the five messages sent, after
            // the second poll.
            rallatia.PollInQ();

            Assert.Equal("Processed|Processed|Processed|Processed|Processed|Processed", Statuses());
            // Only the arrival form and the completion change the job's history.
            Assert.Equal("8,13", Lorralor("SELECT group_concat(M_StatusKey) FROM tblJobStatusHistory WHERE M_JobCode = 'J1'"));
            // The completed job's forms are merged into one PDF in the dated folder, named from
            // the job code.
            string pdf = System.IO.Directory.GetFiles(System.IO.Path.Combine(output, "we_20261213"), "J1_*.pdf").Single();
            using (var document = PdfSharp.Pdf.IO.PdfReader.Open(pdf, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
                Assert.Equal("5", ((PdfSharp.Pdf.AcroForms.PdfTextField)document.AcroForm.Fields["total"]).Text);
            // A single tblJobForm row records the additional form by its name.
            Assert.Equal("Site visit", Lorralor("SELECT M_Title FROM tblJobForm WHERE M_JobCode = 'J1'"));
            service.CloseConnections();
        }
    }
}
