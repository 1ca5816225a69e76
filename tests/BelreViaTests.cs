/*
 * Drives the belrevia assembly's forms and message server client from xUnit, reaching its types
 * through an extern alias. Queues builds fresh service databases through TestService and writes
 * one inbound, one outbound and one error-log message. Each form test relies on finding those
 * messages at row 0 of its grid. The forms' protected handlers and private fields are reached by
 * reflection, and Support.CloseDialogs wraps any step that may open a modal dialog. The message
 * server test uses only the address of the fixture the class shares.
 */
extern alias belrevia;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using MessageServer = belrevia::BrilaTix.MessageServer;

namespace Tests
{
    // The queue viewer on the service's database, and its own message server client.
    public class BelreViaTests : IClassFixture<MessageServerFixture>
    {
        private readonly MessageServerFixture server;

        public BelreViaTests(MessageServerFixture server)
        {
            this.server = server;
        }

        // A service database holding one message of each kind.
        static void Queues()
        {
            Support.NewEventLog();
            TestService.NewDatabases();
            var service = new TestService();
            service.Start();
            // NewRallatia's saves below need these connections open; they are closed again once
            // all three messages are written.
            service.OpenConnections();
            var rallatia = service.NewRallatia();
            // Queue id 3 is used for both queues, and the inbound message carries the VERSION
            // action that the first test looks for in the saved file.
            rallatia.saveInQMessage(3, "<MTYMessage><action action=\"VERSION\" minConnectorVer=\"5.4.0\"/></MTYMessage>");
            rallatia.saveOutQMessage(3, "<data type=\"PARTSDB\"/>");
            rallatia.WriteErrorLog("<error>the upload failed</error>");
            service.CloseConnections();
        }

        static void DoubleClick(DataGridView grid, int row)
        {
            // OnCellDoubleClick is protected, so reflection raises the event on column 0 of the
            // given row as a user's double-click would.
            typeof(DataGridView).GetMethod("OnCellDoubleClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(grid, new object[] { new DataGridViewCellEventArgs(0, row) });
        }

        [Fact]
        public void ADoubleClickedRowOfEachGridIsSavedAsItsMessage()
        {
            Queues();
            var main = new belrevia::BelreVia.mainForm();
            main.Show();

            foreach (var grid in new[] { main.dataGridViewInQ, main.dataGridViewOutQ, main.dataGridViewErrorLog })
            {
                // Deleting first means the read below can only see what this grid's double-click
                // wrote; a file left by the previous grid would otherwise satisfy the check.
                File.Delete(belrevia::BelreVia.mainForm.MessageFile);
                using (Support.CloseDialogs())
                    DoubleClick(grid, 0);
                string saved = File.ReadAllText(belrevia::BelreVia.mainForm.MessageFile);
                // Each grid is matched to the text of the message Queues put on it: VERSION for
                // inbound, PARTSDB for outbound, the error text for the log.
                Assert.Contains(grid == main.dataGridViewInQ ? "VERSION" : grid == main.dataGridViewOutQ ? "PARTSDB" : "the upload failed", saved);
            }
            main.Close();
        }

        [Fact]
        public void AMessageIdThatIsNotOnTheQueueIsReportedNotFound()
        {
            Queues();
            var main = new belrevia::BelreVia.mainForm();
            main.Show();
            var message = new belrevia::BelreVia.MessageForm();
            using (Support.CloseDialogs())
                message.ShowMessage(belrevia::BelreVia.mainForm.MessageFile, main.dataGridViewInQ.Rows[0], "inq");
            // messageIDCounter is private; setting its Value alone drives the lookup by id, with
            // no button pressed.
            var counter = (NumericUpDown)typeof(belrevia::BelreVia.MessageForm).GetField("messageIDCounter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(message);

            counter.Value = 99;

            // Id 99 is not among the ids Queues saved, so the not-found text is expected in
            // text.xml beside the application.
            Assert.Contains("Message ID '99' not found on the queue.", File.ReadAllText(Path.Combine(Application.StartupPath, "text.xml")));
            main.Close();
        }

        [Fact]
        public void TheMessageServerGivesNewUsersAnIdAndRefusesTheLicence()
        {
            var messageServer = new MessageServer(server.Address, "1", "1");
            var user = new System.Data.DataTable();
            foreach (var column in new[] { "cTitle", "cFirstName", "cSurName", "cEmail", "cMobileNumber" })
                user.Columns.Add(column);
            var row = user.Rows.Add("Mr", "Bob", "Jones", "bob@example.com", "0700");

            int id = messageServer.RequestUserID(row);

            Assert.True(id > 0);
            // Asking again with the same row returns 0 rather than a second id.
            Assert.Equal(0, messageServer.RequestUserID(row));
            Assert.True(messageServer.ResetUserPassword(id, "secret"));
            Assert.True(messageServer.RequestDeleteUserID(id));
            // ThrowsAny accepts any exception type, so only the message text is checked.
            Assert.Equal("Licence not accepted", Assert.ThrowsAny<Exception>(() => messageServer.ActivateLicence("KEY")).Message);
        }
    }
}
