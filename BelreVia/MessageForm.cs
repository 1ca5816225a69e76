/*
 * Shows one queued message as XML in an embedded browser and lets the user step between messages
 * by ID. ShowMessage records the file path and which of the main form's grids to read, then sets
 * the ID counter. The counter's change event finds the matching row, saves its cMessage XML to
 * that path and points the browser at the file. Lookup and load errors appear in the browser as a
 * small error document instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace BelreVia
{
    public partial class MessageForm : Form
    {
        string path = "";
        /// <summary>
        /// Taken at construction from the first open form, which must be a mainForm or construction
        /// fails with an invalid cast.
        /// </summary>
        mainForm main = (mainForm)Application.OpenForms[0];
        string tabletype = "";
        DataGridViewRow row = null;
        bool limitMessageNavigation = false;

        public MessageForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Does nothing when strPath is null. The fields are set before the counter value because
        /// assigning the value can raise ValueChanged and load the message at once.
        /// </summary>
        public void ShowMessage(string strPath, DataGridViewRow gridviewrow, string rowtype)
        {
            path = strPath;
            if (path == null) return;
            row = gridviewrow;
            tabletype = rowtype;
            messageIDCounter.Value = Convert.ToInt32(gridviewrow.Cells["iMessageId"].Value);
            ShowDialog();
        }

        private void getMessageButton_Click(object sender, EventArgs e)
        {
            loadSelectedMessage();
        }

        private void loadSelectedMessage()
        {
            try
            {
                DataGridView grid = null;
                if(tabletype == "inq")
                    grid = main.dataGridViewInQ;
                else if (tabletype == "outq")
                    grid = main.dataGridViewOutQ;
                else if (tabletype == "error")
                    grid = main.dataGridViewErrorLog;

                // An unrecognised table type leaves grid null, so this lookup throws and the catch
                // shows the error text instead.
                int rowPos = findMessageByID(Convert.ToInt32(messageIDCounter.Value));

                if (rowPos == -1)
                {
                    displayErrorInBrowser(String.Format("Message ID '{0}' not found on the queue.", messageIDCounter.Value));
                    return;
                }

                DataGridViewRow gridRow = grid.Rows[rowPos];

                this.Text = String.Format("In Queue - Message ID: {0}", messageIDCounter.Value);

                System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
                // Parsing checks that the stored text is XML, and the file saved here is what the
                // browser then displays.
                doc.LoadXml(gridRow.Cells["cMessage"].Value.ToString());
                doc.Save(path);
                webBrowserMsg.Navigate(new FileInfo(path).FullName);
                if (limitMessageNavigation)
                {
                    // Assumes consecutive IDs starting from the first row; for example, a first ID
                    // of 100 with 5 rows limits the counter to 100 through 104.
                    messageIDCounter.Minimum = (Int32)grid.Rows[0].Cells["iMessageId"].Value;
                    messageIDCounter.Maximum = (Int32)grid.Rows[0].Cells["iMessageId"].Value + (grid.Rows.Count - 1);
                }
            }
            catch (Exception ex)
            {
                displayErrorInBrowser(ex.Message);
            }
        }

        private void displayErrorInBrowser(string text)
        {
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            try
            {
                // Escaping keeps characters such as < and & in the text from breaking the error
                // document; any failure while writing or showing it is ignored.
                doc.LoadXml(String.Format("<error><info>{0}</info></error>", System.Security.SecurityElement.Escape(text)));
                doc.Save(Path.Combine(Application.StartupPath, "text.xml"));
                webBrowserMsg.Navigate(Path.Combine(Application.StartupPath, "text.xml"));
            }
            catch { }
        }

        /// <summary>
        /// Returns the index of the first row whose iMessageId equals id, or -1 when no row
        /// matches.
        /// </summary>
        private int findMessageByID(int id)
        {
            DataGridView grid = null;
            if (tabletype == "inq")
                grid = main.dataGridViewInQ;
            else if (tabletype == "outq")
                grid = main.dataGridViewOutQ;
            else if (tabletype == "error")
                grid = main.dataGridViewErrorLog;

            for (int i = 0; i < grid.Rows.Count; i++)
            {
                if (Convert.ToInt32(grid.Rows[i].Cells["iMessageId"].Value) == id)
                    return i;
            }
            return -1;
        }

        private void messageIDCounter_ValueChanged(object sender, EventArgs e)
        {
            loadSelectedMessage();
        }
    }
}
