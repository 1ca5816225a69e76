/*
 * Shows the rows of a SystemParam table as a two-level tree, with categories above parameters, and
 * lets the user edit and save one parameter's cValue. At load, the startup arguments and the
 * SQLite app setting choose between a SQL Server and a SQLite connection; only one of connection
 * and liteconnection is set, and usingSQLite and every query path branch on which one. The
 * connection's StateChange handler sets the connected flag, which GetCategories, SaveParamValue
 * and the click handlers check first. Categories are read once per reload, while a category's
 * parameters are fetched again each time it is expanded. Selecting a parameter fills the
 * right-hand panel, picks a text box, drop-down or browse button from cType, and stores the node
 * in lastSelectedNode for the Save button.
 */
using System;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data;
using System.Windows.Forms;
using System.Diagnostics;
using Resco.Controls.AdvancedTree;
using Resco.Controls.CommonControls;
using Resco.Controls.AdvancedComboBox;
using System.Configuration;
using System.ComponentModel;

namespace SelveVik
{
    public partial class mainForm : System.Windows.Forms.Form
    {
        #region Globals
        /// <summary>
        /// Used only in SQL Server mode and left null in SQLite mode; connectionState_Changed and
        /// notifyUserViaStatusBar read the state of whichever of the two connections is non-null.
        /// </summary>
        public SqlConnection connection = null;
        /// <summary>
        /// Set only in SQLite mode. usingSQLite treats any non-null value here as SQLite mode, so
        /// this must stay null when the SQL Server connection is in use.
        /// </summary>
        public SQLiteConnection liteconnection = null;

        /// <summary>
        /// Set only by connectionState_Changed: true while the connection is in a state other than
        /// Broken or Closed. GetCategories, SaveParamValue, saveValueButton_Click and
        /// paramtree_Click return at once while it is false.
        /// </summary>
        public bool connected = false;
        /// <summary>
        /// When true, AddParameterToTree replaces each parameter's description with a listing of
        /// its column values.
        /// </summary>
        public bool debugmode = false;
        /// <summary>
        /// When true, drop-down entries are shown with the first letter upper case and the rest
        /// lower case; the stored value is still matched case-insensitively when choosing the
        /// selected entry.
        /// </summary>
        public bool capitalizeDropdown = true;

        /// <summary>
        /// The parameter node last shown in the detail panel; Save and the directory browser read
        /// it. Reload resets it to null, so Save does nothing until a parameter is picked again.
        /// </summary>
        public Node lastSelectedNode = null;
        /// <summary>
        /// One timer is shared by every status-bar notification; notifyUserViaStatusBar stops and
        /// reuses it, so a newer message cuts short the display time of the previous one.
        /// </summary>
        private System.Windows.Forms.Timer notiTimer = new System.Windows.Forms.Timer();

        /// <summary>
        /// Chooses between the file dialog and the folder dialog in browseButton_Click;
        /// paramtree_Click sets it to true for filepath parameters and false for directory
        /// parameters.
        /// </summary>
        public bool fileBrowse = true;

        /// <summary>
        /// The cType strings that fieldRequired compares against, using an exact, case-sensitive
        /// match.
        /// </summary>
        public string dropdownCase = "dropdown";
        public string filePathCase = "filepath";
        public string dirPathCase = "directory";
        public string stringCase = "string";
        public string numberCase = "numeric";
        /// <summary>
        /// Set by paramtree_Click: true only for numeric parameters, where
        /// paramValueTextBox_KeyPress filters keystrokes.
        /// </summary>
        public bool numberOnlyValue = false;

        /// <summary>
        /// Process id of the launching program, taken from the first startup argument; the starter
        /// timer closes the form once that process is gone.
        /// </summary>
        private string whoLaunchedMe = "";
        /// <summary>
        /// Concatenation of the startup arguments from the third one on, joined with no separator.
        /// When it is longer than one character, it replaces the connection string from the config
        /// file.
        /// </summary>
        private string launchedConnectionString = "";
        #endregion

        #region Startup Code
        public mainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Startup order matters: apply the command-line mode, open the connection with its state
        /// handler attached, hook node selection, load the categories, then start watching the
        /// launcher. Every step after the first still runs if the arguments are missing.
        /// </summary>
        private void mainForm_Load(object sender, EventArgs e)
        {
            try
            {
                // Startup arguments are positional: [0] is the launcher process id, [1] is the
                // value written to the SQLite setting, and [2] onward are pieces of a connection
                // string. With fewer than two arguments this index throws, the empty catch skips
                // the rest of the block, and the config file is left as it was.
                string type = Program.startupArgs[1];

                // MODIFY SETTINGS KEY VALUE
                System.Configuration.Configuration oConfig = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.None);
                System.Configuration.KeyValueConfigurationCollection oSettings = oConfig.AppSettings.Settings;
                // The mode is saved into the executable's config file, so it persists for later
                // launches that pass no arguments.
                oSettings["SQLite"].Value = type;
                oConfig.Save(System.Configuration.ConfigurationSaveMode.Modified);
                // RefreshSection makes the next AppSettings read return the value just saved
                // instead of the cached one; the mode check below relies on that.
                System.Configuration.ConfigurationManager.RefreshSection(oConfig.AppSettings.SectionInformation.Name);

                // Simply mean we're sending the whole connection string
                for (int i = 2; i < Program.startupArgs.Length; i++)
                    launchedConnectionString += Program.startupArgs[i];
            }
            catch { }

            // Only the exact string "0" selects SQL Server; any other value, including a missing
            // setting, selects SQLite.
            if (ConfigurationManager.AppSettings["SQLite"] == "0")
            {
                // A length of 0 or 1 counts as no launched string, so the named "mconnect"
                // connection string from the config file is used instead.
                if (launchedConnectionString.Length > 1)
                    connection = new SqlConnection(launchedConnectionString);
                else
                    connection = new SqlConnection(ConfigurationManager.ConnectionStrings["mconnect"].ConnectionString);

                // Attached before Open, so the state change raised by opening sets connected and
                // the status label before GetCategories runs.
                connection.StateChange += new StateChangeEventHandler(this.connectionState_Changed);

                // Try and connect
                try
                {
                    connection.Open();
                    dbtypeLabel.Text = "SQLExpress";
                }
                catch (Exception ex)
                {
                    // On failure the tree is emptied and the editors are disabled; connected stays
                    // false, so GetCategories below returns without querying.
                    DBstatusLabel.Text = "DB Connect Failed: " + ex.Message;

                    paramtree.Nodes.Clear();
                    paramName.Enabled = false;
                    paramDesc.Enabled = false;
                    paramValueDropBox.Enabled = false;
                    paramValueTextBox.Enabled = false;
                    saveValueButton.Enabled = false;
                }
            }
            else
            {
                // Same fallback rule as the SQL Server branch, using the "mconnectlite" connection
                // string.
                if (launchedConnectionString.Length > 1)
                    liteconnection = new SQLiteConnection(launchedConnectionString);
                else
                    liteconnection = new SQLiteConnection(ConfigurationManager.ConnectionStrings["mconnectlite"].ConnectionString);

                liteconnection.StateChange += new StateChangeEventHandler(this.connectionState_Changed);

                // Try and connect
                try
                {
                    liteconnection.Open();
                    dbtypeLabel.Text = "SQLite";
                }
                catch (Exception ex)
                {
                    DBstatusLabel.Text = "DB Connect Failed: " + ex.Message;

                    paramtree.Nodes.Clear();
                    paramName.Enabled = false;
                    paramDesc.Enabled = false;
                    paramValueDropBox.Enabled = false;
                    paramValueTextBox.Enabled = false;
                    saveValueButton.Enabled = false;
                }
            }

            // Selecting any node runs paramtree_Click, which ignores category nodes.
            paramtree.AfterNodeSelect += new NodeEventHandler(paramtree_Click);

            // Returns immediately if the connection did not open.
            GetCategories();

            // Watch for the launcher exe closing
            try
            {
                // A missing first argument throws here, and the catch leaves the form running
                // without watching the launcher.
                whoLaunchedMe = Program.startupArgs[0];
                starterTimer = new System.Windows.Forms.Timer();
                // Polls once a second. GetProcessById throws ArgumentException when no running
                // process has that id, and the form then closes itself.
                this.starterTimer.Tick += new System.EventHandler((object send, EventArgs ex) =>
                {
                    if (whoLaunchedMe != null)
                    {
                        try
                        {
                            System.Diagnostics.Process.GetProcessById(Convert.ToInt32(whoLaunchedMe));
                        }
                        catch (ArgumentException)
                        {
                            Close();
                        }
                    }
                });
                starterTimer.Interval = 1000;
                starterTimer.Enabled = true;
                starterTimer.Start();
            }
            catch { }
        }

        private void mainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only the connection of the mode in use is set; closing the other throws, which the
            // empty catch covers.
            try { connection.Close(); } catch { }
            try { liteconnection.Close(); } catch { }
        }

        /// <summary>
        /// Repaints the whole form after every resize, including maximize and restore.
        /// </summary>
        private void mainForm_SizeChanged(object sender, EventArgs e)
        {
            this.Refresh();
        }
        #endregion

        #region Functions
        /// <summary>
        /// Rebuilds the top level of the tree from the distinct cCategory values; parameters are
        /// loaded later, on expand. Null categories, and those with fewer than two characters once
        /// spaces are removed, are folded into one "Uncategorized" node added after all others. The
        /// header then shows the node count; for example, three named categories plus some
        /// uncategorized rows give "4 Categories".
        /// </summary>
        public void GetCategories()
        {
            if (!connected) return; // Return because the Controls are null

            // Clearing first also discards any expanded parameter nodes, so a reload always starts
            // with every category collapsed.
            paramtree.Nodes.Clear();
            try
            {
                string query = "select distinct cCategory from SystemParam order by cCategory asc";

                bool hasUncat = false;
                if (usingSQLite())
                {
                    SQLiteDataReader dr = null;
                    try
                    {
                        dr = new SQLiteCommand(query, liteconnection).ExecuteReader();
                        while (dr.Read())
                        {
                            try
                            {
                                // Example: " A " becomes "A" once spaces are removed, which has
                                // length 1, so it counts as uncategorized, in line with the "not
                                // like '__%'" filter in AddParametersByCat.
                                if (dr["cCategory"] != System.DBNull.Value && !(dr["cCategory"].ToString().Replace(" ", "").Length <= 1))
                                {
                                    AddCategoryToTree((string)dr["cCategory"]);
                                }
                                else
                                {
                                    hasUncat = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failing row shows an error dialog, and the loop continues with
                                // the next row.
                                System.Windows.Forms.MessageBox.Show(ex.Message, "(216) Error retrieving categories from database", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            }
                        }
                    }
                    catch (Exception ex) { notifyUserViaStatusBar("(220) Error getting categories: " + (ex.Message.Contains("Invalid column") ? "Missing columns, is database up to date?" : ex.Message), 100000); }
                    finally
                    {
                        // Closed in finally, so the reader does not stay open on the shared
                        // connection after an error.
                        if (dr != null) dr.Close();
                    }
                }
                else
                {
                    System.Data.SqlClient.SqlDataReader dr = null;
                    try
                    {
                        dr = new System.Data.SqlClient.SqlCommand(query, connection).ExecuteReader();
                        while (dr.Read())
                        {
                            try
                            {
                                if (dr["cCategory"] != System.DBNull.Value && !(dr["cCategory"].ToString().Replace(" ", "").Length <= 1))
                                {
                                    // Reads by ordinal 0, the only column the distinct query
                                    // returns.
                                    AddCategoryToTree((string)dr[0]);
                                }
                                else
                                {
                                    hasUncat = true;
                                }
                            }
                            catch (Exception ex)
                            {
                                System.Windows.Forms.MessageBox.Show(ex.Message, "(248) Error retrieving categories from database", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                            }
                        }
                    }
                    catch (Exception ex) { notifyUserViaStatusBar("(252) Error getting categories: " + (ex.Message.Contains("Invalid column") ? "Missing columns, is database up to date?" : ex.Message), 100000); }
                    finally
                    {
                        if (dr != null) dr.Close();
                    }
                }

                // Added last, so FindCategory, which stops at the first "Uncategorized" tag,
                // checks every named category before reaching it.
                if (hasUncat)
                {

                    // Add the Uncategorized category
                    Node uncat = new Node(new Resco.Controls.AdvancedTree.Mapping(new string[] {"cParam",
                "cValue",
                "cCategory",
                "cDescription",
                "lSystem",
                "cType",
                "cAllowedValues"}))
                    {
                        // The label is stored in cParam of a full parameter mapping; the Tag is
                        // what paramtree_AfterExpand passes to AddParametersByCat.
                        ["cParam"] = "Uncategorized"
                    };
                    uncat.Tag = "Uncategorized";

                    paramtree.Nodes.Add(uncat);
                }
                // Counts every top-level node, the Uncategorized one included.
                paramtree.Header[0] = paramtree.Nodes.Count + " Categories";
                // The time is shown as hh:mm:ss with two digits each, so 9:05:07 appears as
                // 09:05:07.
                lastUpdatedLabel.Text = String.Format("Last Updated: {0:D2}:{1:D2}:{2:D2}",
                DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
            }
            catch (Exception ex) { notifyUserViaStatusBar("(273) Error getting categories: " + (ex.Message.Contains("Invalid column") ? "Missing columns, is database up to date?" : ex.Message), 100000); }
        }

        public void AddParametersByCat(string cat)
        {
            try
            {
                if (usingSQLite())
                {
                    SQLiteDataReader dr = null;
                    try
                    {
                        SQLiteCommand cmd = null;
                        // '__%' matches strings of two or more characters, so "not like" keeps the
                        // empty and one-character categories, the same ones GetCategories folds
                        // together.
                        if (cat == "Uncategorized")
                            cmd = new SQLiteCommand("select * from SystemParam where cCategory is null or replace(cCategory, ' ', '') not like '__%' order by cCategory asc, cParam asc", liteconnection);
                        else
                        {
                            cmd = new SQLiteCommand("select * from SystemParam where cCategory = @category order by cCategory asc, cParam asc", liteconnection);
                            cmd.Parameters.AddWithValue("@category", cat);
                        }
                        dr = cmd.ExecuteReader();

                        while (dr.Read())
                        {
                            try
                            {
                                // Column fallbacks: a null or shorter-than-two-character value
                                // becomes "Uncategorized" for the category and "" for description,
                                // type and allowed values. cParam and cValue are cast directly, so
                                // a null in either throws, and that row is skipped with a
                                // status-bar message. SQLite returns lSystem as an integer, which
                                // intToBool maps.
                                AddParameterToTree(
                                                    (string)dr["cParam"],
                                                    (string)dr["cValue"],
                                                    dr["cCategory"] != System.DBNull.Value && dr["cCategory"].ToString().Length >= 2 ? (string)dr["cCategory"] : "Uncategorized",
                                                    dr["cDescription"] != System.DBNull.Value && dr["cDescription"].ToString().Length >= 2 ? (string)dr["cDescription"] : "",
                                                    dr["lSystem"] != System.DBNull.Value ? intToBool(Convert.ToInt32(dr["lSystem"])) : false,
                                                    dr["cType"] != System.DBNull.Value && dr["cType"].ToString().Length >= 2 ? (string)dr["cType"] : "",
                                                    dr["cAllowedValues"] != System.DBNull.Value && dr["cAllowedValues"].ToString().Length >= 2 ? (string)dr["cAllowedValues"] : "",
                                                    FindCategory((dr["cCategory"] != System.DBNull.Value && dr["cCategory"].ToString().Length >= 2 ? (string)dr["cCategory"] : "Uncategorized")), debugmode);
                            }
                            catch (Exception ex) { notifyUserViaStatusBar("(316) Error retrieving parameters: " + ex.Message, 10000); }
                        }
                    }
                    finally
                    {
                        if (dr != null) dr.Close();
                    }
                }
                else
                {
                    System.Data.SqlClient.SqlDataReader dr = null;
                    try
                    {
                        System.Data.SqlClient.SqlCommand cmd = null;
                        if (cat == "Uncategorized")
                            cmd = new System.Data.SqlClient.SqlCommand("select * from SystemParam where cCategory is null or replace(cCategory, ' ', '') not like '__%' order by cCategory asc, cParam asc", connection);
                        else
                        {
                            cmd = new System.Data.SqlClient.SqlCommand("select * from SystemParam where cCategory = @category order by cCategory asc, cParam asc", connection);
                            cmd.Parameters.AddWithValue("@category", cat);
                        }
                        dr = cmd.ExecuteReader();

                        while (dr.Read())
                        {
                            try
                            {
                                // Same as the SQLite branch, except that lSystem is cast straight
                                // to bool.
                                AddParameterToTree(
                                                    (string)dr["cParam"],
                                                    (string)dr["cValue"],
                                                    dr["cCategory"] != System.DBNull.Value && dr["cCategory"].ToString().Length >= 2 ? (string)dr["cCategory"] : "Uncategorized",
                                                    dr["cDescription"] != System.DBNull.Value && dr["cDescription"].ToString().Length >= 2 ? (string)dr["cDescription"] : "",
                                                    dr["lSystem"] != System.DBNull.Value ? (bool)dr["lSystem"] : false,
                                                    dr["cType"] != System.DBNull.Value && dr["cType"].ToString().Length >= 2 ? (string)dr["cType"] : "",
                                                    dr["cAllowedValues"] != System.DBNull.Value && dr["cAllowedValues"].ToString().Length >= 2 ? (string)dr["cAllowedValues"] : "",
                                                    FindCategory((dr["cCategory"] != System.DBNull.Value && dr["cCategory"].ToString().Length >= 2 ? (string)dr["cCategory"] : "Uncategorized")), debugmode);
                            }
                            catch (Exception ex) { notifyUserViaStatusBar("(356) Error retrieving parameters: " + ex.Message, 100000); }
                        }
                    }
                    finally
                    {
                        if (dr != null) dr.Close();
                    }
                }
                lastUpdatedLabel.Text = String.Format("Last Updated: {0:D2}:{1:D2}:{2:D2}",
                DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
            }
            catch (Exception ex) { notifyUserViaStatusBar("Error retrieving parameters: " + ex.Message, 10000); }
        }

        /// <summary>
        /// Only 1 gives true; 0, 2 or -1 all give false.
        /// </summary>
        private bool intToBool(int number) { if (number == 1) return true; else return false; }

        /// <summary>
        /// The mode test used by every query path; liteconnection is non-null only when
        /// mainForm_Load chose SQLite.
        /// </summary>
        private bool usingSQLite() { if (liteconnection != null) return true; else return false; }

        /// <summary>
        /// Runs on every state change of the open connection. Broken or Closed clears the tree,
        /// disables the editors and sets connected to false; any other state enables them and sets
        /// connected to true.
        /// </summary>
        private void connectionState_Changed(object sender, System.Data.StateChangeEventArgs e)
        {
            // The SQL Server connection is checked first; only one of the two connections is set.
            if (connection != null)
                DBstatusLabel.Text = "DB Connection: " + connection.State.ToString();
            else
                DBstatusLabel.Text = "DB Connection: " + liteconnection.State.ToString();

            lastUpdatedLabel.Text = String.Format("Last Updated: {0:D2}:{1:D2}:{2:D2}",
            DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);

            if (!usingSQLite() && (connection.State == System.Data.ConnectionState.Broken || connection.State == System.Data.ConnectionState.Closed))
            {
                connected = false;
                paramtree.Nodes.Clear();
                paramName.Enabled = false;
                paramDesc.Enabled = false;
                paramValueDropBox.Enabled = false;
                paramValueTextBox.Enabled = false;
                saveValueButton.Enabled = false;
            }
            else if (usingSQLite() && (liteconnection.State == System.Data.ConnectionState.Broken || liteconnection.State == System.Data.ConnectionState.Closed))
            {
                connected = false;
                paramtree.Nodes.Clear();
                paramName.Enabled = false;
                paramDesc.Enabled = false;
                paramValueDropBox.Enabled = false;
                paramValueTextBox.Enabled = false;
                saveValueButton.Enabled = false;
            }
            else
            {
                // Setting connected to true is what lets GetCategories, saving and the selection
                // handlers proceed.
                connected = true;
                paramName.Enabled = true;
                paramDesc.Enabled = true;
                paramValueDropBox.Enabled = true;
                paramValueTextBox.Enabled = true;
                saveValueButton.Enabled = true;
                browseButton.Enabled = true;
            }
        }

        /// <summary>
        /// Returns the first top-level node tagged with the given name, or the first one tagged
        /// "Uncategorized". Because GetCategories adds the Uncategorized node last, every named
        /// category is checked before that fallback. If neither is found, a new detached Node is
        /// returned, so parameters added under it do not appear in the tree.
        /// </summary>
        public Node FindCategory(string cCategory)
        {
            foreach (Node n in paramtree.Nodes)
            {
                if (n == null) { continue; } // Skip upn errors
                if ((string)n.Tag == cCategory)
                    return n;
                if ((string)n.Tag == "Uncategorized")
                    return n;
            }
            return new Node();
        }

        /// <summary>
        /// Writes the value into cValue of the rows whose cParam matches, using bound parameters.
        /// Only when at least one row changes does it confirm the save and copy the value into the
        /// node, so a later click on that node shows the new value without reloading. Zero changed
        /// rows give no message; an exception shows an error dialog and leaves the node unchanged.
        /// </summary>
        public void SaveParamValue(Node paramNode, string _cParam, object _cValue)
        {
            if (!connected) return; // Return because the Controls are null

            // Write the new value to the database
            try
            {
                if (usingSQLite())
                {
                    SQLiteCommand cmd = null;
                    cmd = new SQLiteCommand("update SystemParam set cValue=@cValue where cParam=@cParam", liteconnection);
                    cmd.Parameters.AddWithValue("@cValue", _cValue);
                    cmd.Parameters.AddWithValue("@cParam", _cParam);
                    int result = cmd.ExecuteNonQuery();
                    // ExecuteNonQuery returns the number of rows affected; together the two tests
                    // amount to result > 0.
                    if (result != -1 && result > 0)
                    {
                        MessageBox.Show("Value saved successfully.", "DB Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        paramNode["cValue"] = _cValue;
                    }
                }
                else
                {
                    System.Data.SqlClient.SqlCommand cmd = null;
                    cmd = new System.Data.SqlClient.SqlCommand("update SystemParam set cValue=@cValue where cParam=@cParam", connection);
                    cmd.Parameters.AddWithValue("@cValue", _cValue);
                    cmd.Parameters.AddWithValue("@cParam", _cParam);
                    int result = cmd.ExecuteNonQuery();
                    if (result != -1 && result > 0)
                    {
                        // The SQL Server path also shows a status-bar note for 3.5 seconds
                        // alongside the dialog.
                        notifyUserViaStatusBar("DB Update: " + _cParam + " value saved successfully", 3500);
                        MessageBox.Show("Value saved successfully.", "DB Update", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        paramNode["cValue"] = _cValue;
                    }
                }
                lastUpdatedLabel.Text = String.Format("Last Updated: {0:D2}:{1:D2}:{2:D2}",
                DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error updating database", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        #endregion

        #region Clicks and Selections

        /// <summary>
        /// Sends the value from whichever editor is visible to SaveParamValue for lastSelectedNode.
        /// </summary>
        private void saveValueButton_Click(object sender, EventArgs e)
        {
            if (!connected) return; // Return because the Controls are null

            // If no parameter has been picked yet, or Reload has run, the text box is cleared and
            // nothing is saved.
            if (lastSelectedNode == null) {
                paramValueTextBox.Text = "";
                return;
            }


            // A drop-down with no value chosen has nothing to save.
            if (paramValueDropBox.Visible && paramValueDropBox.SelectedItem == null)
                return;

            // The visible control decides whether the drop-down selection or the text box is
            // saved. Either way the value is sent as a string, to the parameter last selected.
            SaveParamValue(lastSelectedNode, lastSelectedNode["cParam"].ToString(), (paramValueDropBox.Visible ? paramValueDropBox.SelectedItem : paramValueTextBox.Text).ToString());

        }

        /// <summary>
        /// Runs after any node is selected. For parameter nodes, it resizes the value editors,
        /// shows the editor that cType asks for, applies the lSystem read-only rule, and fills in
        /// the name, description and value. An exception at any step stops the remaining steps and
        /// is shown in the status bar for 3.5 seconds.
        /// </summary>
        private void paramtree_Click(object sender, NodeEventArgs e)
        {
            if (!connected) return; // Return because the Controls are null
            
            // Level 0 nodes are categories; parameters sit at level 1 beneath them.
            if (e.Node.Level != 0) // dont try to select categories as parameters
            {
                try
                {
                    #region Anchor magic
                    // The width is set while the editor is anchored only top-left, then the
                    // stretching anchor is restored, so later resizing starts from the new width.
                    // With Save at X 343, the editor becomes 326 wide and ends 17 pixels left of
                    // the button.
                    paramValueTextBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left);
                    paramValueTextBox.Width = saveValueButton.Location.X - 17;
                    paramValueTextBox.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);

                    paramValueDropBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left);
                    paramValueDropBox.Width = saveValueButton.Location.X - 17;
                    paramValueDropBox.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
                    #endregion

                    #region Setup text box vs drop down box

                    // Type is 'dropdown' (save as string)
                    if (fieldRequired((string)e.Node["cType"]) == 1) // 1 = dropdown
                    {
                        // The items are rebuilt on every selection, so no entries from the
                        // previous parameter remain.
                        paramValueDropBox.Items.Clear();
                        browseButton.Visible = false;
                        paramValueDropBox.Visible = true;
                        paramValueTextBox.Visible = false;

                        // Allowed values are '|'-separated. With capitalizeDropdown each shows its
                        // first letter upper and the rest lower, so "yES|no" shows "Yes" and "No".
                        // An empty segment, as in "a||b" or an empty cAllowedValues, throws on
                        // curVal[0], and the catch below reports it.
                        string[] allowedValues = e.Node["cAllowedValues"].ToString().Split('|');

                        for (int i = 0; i < allowedValues.Length; i++)
                        {
                            string curVal = allowedValues[i];
                            ListItem li = new ListItem(new Resco.Controls.AdvancedComboBox.Mapping(new string[] { "Text" })) { ["Text"] = capitalizeDropdown ? curVal[0].ToString().ToUpper() + curVal.Substring(1).ToLower() : curVal };
                            paramValueDropBox.Items.Add(li);

                            // The match ignores case, so a stored "YES" selects the entry shown as
                            // "Yes"; if several entries match, the last one stays selected.
                            if (curVal.ToUpper() == e.Node["cValue"].ToString().ToUpper())
                                paramValueDropBox.SelectedItem = li;
                        }
                    }

                    // Type is 'filepath'
                    else if (fieldRequired((string)e.Node["cType"]) == 2) // 2 = filepath
                    {
                        // Filepath and directory parameters show Browse, so the editors are
                        // narrowed to end before it: with Browse at X 250, the width is 233.
                        paramValueTextBox.Visible = true;
                        paramValueDropBox.Visible = false;
                        browseButton.Visible = true;
                        fileBrowse = true;
                        numberOnlyValue = false;

                        paramValueTextBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left);
                        paramValueTextBox.Width = browseButton.Location.X - 17;
                        paramValueTextBox.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);

                        paramValueDropBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left);
                        paramValueDropBox.Width = browseButton.Location.X - 17;
                        paramValueDropBox.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);

                    }
                    // Type is 'directory'
                    else if (fieldRequired((string)e.Node["cType"]) == 3) // 3 = directory
                    {
                        // Same layout as filepath; fileBrowse set to false makes Browse open a
                        // folder dialog.
                        paramValueDropBox.Visible = false;
                        paramValueTextBox.Visible = true;
                        browseButton.Visible = true;
                        fileBrowse = false;
                        numberOnlyValue = false;

                        paramValueTextBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left);
                        paramValueTextBox.Width = browseButton.Location.X - 17;
                        paramValueTextBox.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);

                        paramValueDropBox.Anchor = (AnchorStyles.Top | AnchorStyles.Left);
                        paramValueDropBox.Width = browseButton.Location.X - 17;
                        paramValueDropBox.Anchor = (AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right);
                    }
                    // Type is 'string'
                    else if (fieldRequired((string)e.Node["cType"]) == 4) // 4 = string
                    {
                        paramValueDropBox.Visible = false;
                        paramValueTextBox.Visible = true;
                        browseButton.Visible = false;
                        numberOnlyValue = false;
                    }
                    // Type is 'numeric'
                    else if (fieldRequired((string)e.Node["cType"]) == 5) // 5 = numeric
                    {
                        // The only case that turns on keystroke filtering in
                        // paramValueTextBox_KeyPress.
                        paramValueDropBox.Visible = false;
                        paramValueTextBox.Visible = true;
                        browseButton.Visible = false;
                        numberOnlyValue = true;
                    }
                    // Everything else is free form
                    else
                    {
                        // An unknown or empty cType, including the "" that AddParametersByCat
                        // stores for short values, falls back to a plain text box.
                        paramValueDropBox.Visible = false;
                        paramValueTextBox.Visible = true;
                        browseButton.Visible = false;
                        numberOnlyValue = false;
                    }
                    #endregion

                    // lSystem marks a parameter as read-only: the editors are locked, Save and
                    // Browse are disabled, and the read-only label is shown.
                    paramValueDropBox.Enabled = !(bool)e.Node["lSystem"];
                    paramValueTextBox.ReadOnly = (bool)e.Node["lSystem"];
                    saveValueButton.Enabled = !(bool)e.Node["lSystem"];
                    browseButton.Enabled = !(bool)e.Node["lSystem"];
                    readOnlyLabel.Visible = (bool)e.Node["lSystem"];

                    // Stored only after the editors are set up, so if any step above threw, Save
                    // still targets the previously shown parameter.
                    lastSelectedNode = e.Node; // Make a reference to this pressed node

                    paramName.Text = e.Node["cParam"].ToString();
                    // Descriptions of one character or less, including the "" fallback, are
                    // replaced by a placeholder.
                    paramDesc.Text = e.Node["cDescription"].ToString().Length > 1 ? e.Node["cDescription"].ToString() : "No description found.";
                    paramValueTextBox.Text = e.Node["cValue"].ToString();

                    this.Refresh();
                }
                catch (Exception ex) { notifyUserViaStatusBar("Error while displaying parameter details: " + ex.Message, 3500); }
            }

        }

        /// <summary>
        /// Parameters are loaded lazily and reloaded each time a category expands, so the view
        /// shows the database as it is at that moment. The children are cleared first because
        /// AddParametersByCat only appends.
        /// </summary>
        private void paramtree_AfterExpand(object sender, NodeEventArgs e)
        {
            if (e.Node.Level == 0)
            {
                e.Node.Nodes.Clear();
                AddParametersByCat(e.Node.Tag.ToString());
                paramtree.BeginUpdate();
                // Growing and then shrinking the width by one pixel inside BeginUpdate/EndUpdate
                // makes the tree lay out the new children again with no net change in size.
                paramtree.Width++;
                paramtree.Width--;
                paramtree.EndUpdate();
                this.Refresh();
            }
        }

        /// <summary>
        /// Clears the selection and the detail fields, then rebuilds the categories; GetCategories
        /// does nothing while disconnected.
        /// </summary>
        private void refreshButton_Click(object sender, EventArgs e)
        {
            // Reset the UI - clear the tree, clear out any fields and hope for the best
            paramtree.SelectedNode = null;
            lastSelectedNode = null;
            paramName.Text = "";
            paramDesc.Text = "";
            paramValueTextBox.Text = "";
            paramValueDropBox.Text = "";
            GetCategories();
        }

        /// <summary>
        /// Arrow-key navigation across categories and their parameters. A move past either end, or
        /// Right on a category with no loaded parameters, indexes out of range; the empty catch
        /// swallows that, and the selection stays where it was. A null SelectedNode throws on
        /// cur.Level and is swallowed the same way.
        /// </summary>
        private void paramtree_KeyDown(object sender, KeyEventArgs e)
        {
            try { Node category;
            Node cur = paramtree.SelectedNode;

            // Do full management when the current tree node is a category
            if (cur.Level == 0)
            {
                switch (e.KeyCode)
                {
                    case Keys.Up:
                        // Up from the first category asks for index -1 and throws.
                        paramtree.SelectedNode = paramtree.Nodes[paramtree.Nodes.IndexOf(paramtree.SelectedNode) - 1];
                        break;
                    case Keys.Down:
                        paramtree.SelectedNode = paramtree.Nodes[paramtree.Nodes.IndexOf(paramtree.SelectedNode) + 1];
                        break;
                    case Keys.Left:
                        // Collapses the category; the reassignment that follows selects the same
                        // node again by its own index.
                        paramtree.SelectedNode.Collapse();
                        paramtree.SelectedNode = paramtree.Nodes[paramtree.Nodes.IndexOf(paramtree.SelectedNode)];
                        break;
                    case Keys.Right:
                        paramtree.SelectedNode.Expand();
                        // Expands the category and selects its first parameter.
                        paramtree.SelectedNode = paramtree.Nodes[paramtree.Nodes.IndexOf(paramtree.SelectedNode)].Nodes[0];
                        break;
                }
            }

            // Do full parameter management when currently on a parameter
            else
            {
                // For a parameter, moves stay within its own category: Up and Down step between
                // siblings, Left collapses the category and selects it, and Right selects the
                // category's first parameter.
                category = paramtree.SelectedNode.Parent;
                Node curParam = paramtree.SelectedNode;

                switch (e.KeyCode)
                {
                    case Keys.Up:
                        paramtree.SelectedNode = paramtree.Nodes[paramtree.Nodes.IndexOf(category)].Nodes[category.Nodes.IndexOf(curParam) - 1];
                        break;
                    case Keys.Down:
                        paramtree.SelectedNode = paramtree.Nodes[paramtree.Nodes.IndexOf(category)].Nodes[category.Nodes.IndexOf(curParam) + 1];
                        break;
                    case Keys.Left:
                        paramtree.SelectedNode.Parent.Collapse();
                        paramtree.SelectedNode = paramtree.Nodes[paramtree.Nodes.IndexOf(category)];
                        break;
                    case Keys.Right:
                        paramtree.SelectedNode.Parent.Expand();
                        paramtree.SelectedNode = paramtree.Nodes[paramtree.Nodes.IndexOf(category)].Nodes[0];
                        break;
                }
            }

            } catch {}
        }
        #endregion

        #region Tree / Form Operations

        /// <summary>
        /// Adds one top-level category node; its Tag holds the name that paramtree_AfterExpand and
        /// FindCategory use. SelectedTemplateIndex 4 is the fifth template registered on the tree,
        /// categoryTemplateSelected. A null or empty name becomes "Uncategorized".
        /// </summary>
        private Node AddCategoryToTree(string _cCategory)
        {
            Node n = new Node(new Resco.Controls.AdvancedTree.Mapping(new string[] { "cCategory" }));
            n["cCategory"] = _cCategory != null && _cCategory.Length >= 1 ? _cCategory : "Uncategorized";
            n.Tag = _cCategory != null && _cCategory.Length >= 1 ? _cCategory : "Uncategorized";
            n.SelectedTemplateIndex = 4;
            paramtree.Nodes.Add(n);

            lastUpdatedLabel.Text = String.Format("Last Updated: {0:D2}:{1:D2}:{2:D2}",
                DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
            return n;
        }

        /// <summary>
        /// Builds a parameter node holding all seven columns and adds it under _addUnder, or at the
        /// top level if that is null. TemplateIndex 1 and SelectedTemplateIndex 2 pick
        /// paramTemplate and paramSelectedTemplate by their order in the tree's Templates. Null
        /// strings are stored as "N/A".
        /// </summary>
        private Node AddParameterToTree(string _cParam, string _cValue, string _cCategory, string _cDescription, bool _lSystem, string _cType, string _cAllowedValues, Node _addUnder, bool paramDebug)
        {
            Node n = new Node(new Resco.Controls.AdvancedTree.Mapping(new string[] { "cParam",
                "cValue",
                "cCategory",
                "cDescription",
                "lSystem",
                "cType",
                "cAllowedValues"}))
            {
                HidePlusMinus = true,
                TemplateIndex = 1,
                SelectedTemplateIndex = 2,

                ["cParam"] = _cParam == null ? "N/A" : _cParam,
                ["cValue"] = _cValue == null ? "N/A" : _cValue,
                ["cCategory"] = _cCategory == null ? "N/A" : _cCategory,
                ["cDescription"] = _cDescription == null ? "N/A" : _cDescription,
                ["lSystem"] = _lSystem,
                ["cType"] = _cType == null ? "N/A" : _cType,
                ["cAllowedValues"] = _cAllowedValues == null ? "N/A" : _cAllowedValues
            };

            // Debug mode overwrites the description with the node's own values, so the detail
            // panel shows them instead.
            if (paramDebug)
                n["cDescription"] = String.Format("Parameter Columns\n------------------------------------------------\ncParam: {0}\ncCategory: {1}\ncDescription: {2}\nlSystem: {3}\ncValue: {4}\ncAllowedValues: {5}", n["cParam"], n["cCategory"], n["cDescription"], n["lSystem"], n["cValue"], n["cAllowedValues"]);

            if (_addUnder == null)
                paramtree.Nodes.Add(n);
            else
                _addUnder.Nodes.Add(n);

            lastUpdatedLabel.Text = String.Format("Last Updated: {0:D2}:{1:D2}:{2:D2}",
                DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
            return n;
        }
        #endregion

        #region Extra Programmer Functions

        /// <summary>
        /// Shows the text in the status label for notificationLength milliseconds, then restores
        /// the connection state text. Calling again before the time is up stops the timer, replaces
        /// the text and starts a new interval; for example, a 3500 ms message followed one second
        /// later by a 10000 ms one stays up for 10 seconds from the second call.
        /// </summary>
        public void notifyUserViaStatusBar(string text, int notificationLength)
        {
            notiTimer.Stop();
            DBstatusLabel.Text = text;
            // Must be at least 1, since a smaller Timer.Interval throws.
            notiTimer.Interval = notificationLength;
            // Each handler removes itself once it has run, so handlers do not pile up.
            System.EventHandler restore = null;
            restore = new System.EventHandler((object send, EventArgs ex) =>
            { DBstatusLabel.Text = "DB Connection: " + (connection != null ? connection.State.ToString() : liteconnection.State.ToString()); notiTimer.Stop(); notiTimer.Tick -= restore; });
            notiTimer.Tick += restore;
            notiTimer.Start();
        }

        /// <summary>
        /// Maps cType to the number that paramtree_Click branches on: dropdown 1, filepath 2,
        /// directory 3, string 4, numeric 5, anything else 0. The match is case-sensitive, so
        /// "Dropdown" gives 0.
        /// </summary>
        private int fieldRequired(string cType)
        {
            if (cType == dropdownCase) return 1;
            else if (cType == filePathCase) return 2;
            else if (cType == dirPathCase) return 3;
            else if (cType == stringCase) return 4;
            else if (cType == numberCase) return 5;
            else return 0;
        }
        #endregion

        #region Field Textbox/DropDown Field Controls

        /// <summary>
        /// The chosen path only fills the text box; nothing is written to the database until Save
        /// is pressed.
        /// </summary>
        private void browseButton_Click(object sender, EventArgs e)
        {
            if (fileBrowse)
            {
                OpenFileDialog fileBrowser = new OpenFileDialog();
                fileBrowser.Title = "Choose file..";
                // The file dialog is set to open at the root of drive C, not at the folder of the
                // current value.
                fileBrowser.InitialDirectory = "C:\\";
                if (fileBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    paramValueTextBox.Text = fileBrowser.FileName;
                }
            }
            else
            {
                FolderBrowserDialog dirBrowser = new FolderBrowserDialog();
                // Takes the parameter name from lastSelectedNode; Browse becomes visible only when
                // a parameter is selected.
                dirBrowser.Description = "Pick a directory to use for " + lastSelectedNode["cParam"] + ":";
                if (dirBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    paramValueTextBox.Text = dirBrowser.SelectedPath;
                }
            }
        }

        private void paramValueTextBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // For every type other than numeric, keystrokes pass through unchanged.
            if (numberOnlyValue)
            {
                // Only digits and backspace pass, so minus signs and decimal points
                // cannot be typed. Text pasted in does not go through KeyPress.
                if (char.IsDigit(e.KeyChar) || (e.KeyChar == '\b'))
                    e.Handled = false;
                else
                    e.Handled = true;
            }
        }
        #endregion
    }
}
