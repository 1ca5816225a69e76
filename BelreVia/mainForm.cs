/*
 * Shows a window with three read-only grids on tabs, filled from the InQ, OutQ and Errorlog tables
 * of the SQLite database that the "queues" connection string names. The grids are filled once,
 * when the form loads. Double-clicking a data row opens a new MessageForm and passes it that row,
 * the tab's row type and the shared temp file path.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Windows.Forms;

namespace BelreVia
{
    /// <summary>
    /// Lists the service's inbound and outbound queues and its error log; a double-clicked row opens in MessageForm.
    /// </summary>
    public class mainForm : Form
    {
        public DataGridView dataGridViewInQ = NewGrid();
        public DataGridView dataGridViewOutQ = NewGrid();
        public DataGridView dataGridViewErrorLog = NewGrid();

        // Where MessageForm saves the message it shows.
        public static readonly string MessageFile = Path.Combine(Path.GetTempPath(), "BelreVia_message.xml");

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new mainForm());
        }

        public mainForm()
        {
            Text = "BelreVia - message queues";
            Size = new System.Drawing.Size(800, 500);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            AddTab(tabs, "In Queue", dataGridViewInQ, "inq");
            AddTab(tabs, "Out Queue", dataGridViewOutQ, "outq");
            AddTab(tabs, "Error Log", dataGridViewErrorLog, "error");
            Controls.Add(tabs);
            // The queries wait for the Load event, so the grids are filled just before the window
            // first appears. LoadQueues is public and can be called again to refresh them.
            Load += (s, e) => LoadQueues();
        }

        private static DataGridView NewGrid()
        {
            // With AllowUserToAddRows off, the grid has no blank new row at its foot, whose valid
            // row index a double-click could otherwise hand to MessageForm.
            return new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        }

        private void AddTab(TabControl tabs, string title, DataGridView grid, string rowType)
        {
            var page = new TabPage(title);
            page.Controls.Add(grid);
            tabs.TabPages.Add(page);
            grid.CellDoubleClick += (s, e) =>
            {
                // Double-clicking a column header gives a row index of -1, which has no row to
                // show.
                if (e.RowIndex >= 0)
                    new MessageForm().ShowMessage(MessageFile, grid.Rows[e.RowIndex], rowType);
            };
        }

        public void LoadQueues()
        {
            // One connection serves all three queries. Each adapter's Fill opens it when it is
            // closed and closes it again, and the using block disposes it at the end. A missing
            // "queues" entry makes the indexer give null, and the load throws.
            using (var connection = new SQLiteConnection(ConfigurationManager.ConnectionStrings["queues"].ConnectionString))
            {
                dataGridViewInQ.DataSource = Query(connection, "SELECT iMessageId, iUserID, dtCreated, dtUpdated, cStatus, cMessage FROM InQ ORDER BY iMessageId");
                dataGridViewOutQ.DataSource = Query(connection, "SELECT iMessageId, iUserID, dtCreated, dtUpdated, cStatus, cMessage FROM OutQ ORDER BY iMessageId");
                // The aliases give error rows the iMessageId and cMessage column names that the
                // queue tables also have.
                dataGridViewErrorLog.DataSource = Query(connection, "SELECT logNumber AS iMessageId, dtCreated, cErrortype, cErrorMessage AS cMessage FROM Errorlog ORDER BY logNumber");
            }
        }

        private static DataTable Query(SQLiteConnection connection, string sql)
        {
            var table = new DataTable();
            new SQLiteDataAdapter(sql, connection).Fill(table);
            return table;
        }
    }
}
