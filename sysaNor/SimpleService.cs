/*
 * Runs a Windows service that checks a shared Access database and a local SQLite database at
 * start, then does its work on a five-second timer. OnStart reads the shared database path from
 * the config file and builds the OleDb and SQLite connections. On first run it creates the SQLite
 * file, importing rows from a SQL Server database when one answers, then checks the version values
 * in tblCompany and writes the new version back. Any failed step logs to the event log, sets
 * halted and asks for a stop. Each tick opens both connections, hands them to a sysaNor.Rallatia
 * object, gates work on a licence-check counter, runs a fixed series of processing calls and
 * closes the connections again; halted is shared by OnStart, OnPause, OnContinue, OnStop and the
 * tick's clean-up.
 */
using System;
using System.IO;
using System.Configuration;
using System.Diagnostics;
using System.ServiceProcess;

using System.Data;
using System.Data.SqlClient;
using System.Data.OleDb;
using System.Data.SQLite;



public class SimpleService : ServiceBase
{
    /// <summary>
    /// Fires every 5000 ms. The tick turns it off on entry and OnTimerCleanUp turns it back on, so
    /// no new tick is scheduled while one runs. The gap between ticks is five seconds plus the time
    /// a tick takes.
    /// </summary>
    protected System.Timers.Timer timer;

    /// <summary>
    /// ServiceBase.Run blocks for the service's lifetime while the service manager drives the
    /// callbacks; any exception it throws is swallowed and the process simply exits.
    /// </summary>
    public static void Main()
    {
        try
        {
            ServiceBase.Run(new SimpleService());
        }
        catch (Exception)
        {
        }
    }

    // The objects that connect to and handle the connections to the databases
    protected SqlConnection sqlExConnection = null;
    /// <summary>
    /// Built once in OnStart but opened and closed on every tick rather than held open between
    /// ticks.
    /// </summary>
    protected SQLiteConnection mservConnection = null;
    /// <summary>
    /// Left empty in OnStart, so every SetPassword call guarded by it is skipped.
    /// </summary>
    protected String SQLitePWD = String.Empty;
    protected OleDbConnection accessConnection = null;
    /// <summary>
    /// Folder of the shared database file, used by OnTimer to look for the maintenance marker file.
    /// </summary>
    protected String sharedDBDirectory = String.Empty;
    /// <summary>
    /// Set when the shared database records version 5.04, and passed to ProcessUpdates on every
    /// tick of this run.
    /// </summary>
    protected Boolean versionUpgrade = false;
    /// <summary>
    /// Full path of the SQLite file, built in OnStart from the install folder and the
    /// RallatiaSQLiteDB setting.
    /// </summary>
    protected String SQLitePath = String.Empty;
    /// <summary>
    /// Limits the database upgrade check to the first tick after start.
    /// </summary>
    protected Boolean FirstTick = true;
    /// <summary>
    /// Holds the licence failure message once it has been logged; empty means the last check passed
    /// or none has failed yet.
    /// </summary>
    protected String lastError = String.Empty;

    /// <summary>
    /// Counts ticks between licence checks; 0 forces a check on the next tick, as traced in
    /// OnTimer.
    /// </summary>
    protected int validationCounter = 0;
    protected Boolean valid = false;
    // Set while the service is paused or asked to stop: a tick that ends then leaves the timer off.
    protected Boolean halted = false;

    /// <summary>
    /// The service name matches the ServiceName set in ProjectInstaller. A new System.Timers.Timer
    /// starts disabled, so nothing runs until OnStart enables it.
    /// </summary>
    public SimpleService()
    {
        this.CanPauseAndContinue = true;
        this.ServiceName = "LorraLorMobile";
        timer = new System.Timers.Timer();
        timer.Interval = 5000;
        // Elapsed is raised on a thread-pool thread, so OnTimer runs apart from the service
        // manager's calls such as OnPause and OnStop.
        timer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnTimer);
    }

    protected override void OnContinue()
    {
        // halted is cleared before the timer is enabled, so a tick that ends right after this
        // turns the timer back on rather than off.
        halted = false;
        timer.Enabled = true;
    }

    protected override void OnPause()
    {
        halted = true;
        // A tick already under way is not interrupted and finishes its work before it sees halted.
        timer.Enabled = false;
    }

    // Setup phase - get connections and verify that we are in the correct place and ready to start.
    // It is better to fail here and get good, informative error information logged in the event log
    // then carry on and get errors later
    protected override void OnStart(string[] args)
    {
        System.Reflection.Assembly asm = this.GetType().Assembly;
        // Logs the assembly version at start so the event log shows which build is running.
        EventLog.WriteEntry("LorraLorMobileConnector Version " + asm.GetName().Version.ToString() + " starting");

        // First check that we can find the shared access database
        // Determine shared database directory
        try
        {
            // Get access database connection string
            String dbconnstring = ConfigurationManager.AppSettings["AccessConnectionString"];
            // The path is the quoted text after Data Source=", whose 13 characters are skipped.
            // For Data Source="C:\Shared\data.mdb", pos1 lands on the C and pos2 on the closing
            // quote, giving C:\Shared\data.mdb. A null setting or a missing closing quote throws
            // into the catch below.
            int pos1 = dbconnstring.IndexOf("Data Source=\"") + 13;
            int pos2 = dbconnstring.IndexOf("\"", pos1);
            String sharedDBPath = dbconnstring.Substring(pos1, pos2 - pos1);

            FileInfo file = new FileInfo(sharedDBPath);
            // Kept for OnTimer's maintenance marker check.
            sharedDBDirectory = file.DirectoryName;

            // Stop only asks the service manager to stop, so OnStart keeps running the checks;
            // each has its own catch so those failures are logged too. A requested stop is kept
            // in halted, which ends OnStart before the shared database is written.
            if (!File.Exists(sharedDBPath))
            {
                EventLog.WriteEntry("Failed to locate shared database at " + sharedDBPath + " Please check your app config file");
                halted = true;
                this.Stop();
            }
        }
        catch (Exception x)
        {
            EventLog.WriteEntry("Failed to determine shared database directory. Please check your app config file. \r\n" + x.ToString());
            halted = true;
            this.Stop();
        }

        // Setup the connection to our shared database file
        try
        {
            // Uses the same AppSettings string as above as-is, with the Jet OLEDB database
            // password property appended.
            accessConnection = new System.Data.OleDb.OleDbConnection(ConfigurationManager.AppSettings["AccessConnectionString"]);
            accessConnection.ConnectionString += ";Jet OLEDB:Database Password=<DB_PASSWORD>";
        }
        catch (Exception x)
        {
            EventLog.WriteEntry("Failed to initialise connection to LorraLor shared database:\r\n" + x.ToString());
            halted = true;
            this.Stop();
        }

        // Now setup the SQLite DB
        try
        {
            SQLitePWD = String.Empty;
            // The two GetDirectoryName calls step up from the install folder. A BaseDirectory of
            // C:\App\bin\ gives C:\App\bin, then C:\App, so the file sits at C:\App\db\ plus the
            // configured file name.
            SQLitePath = Path.GetDirectoryName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory)) + "\\db\\" + ConfigurationManager.AppSettings["RallatiaSQLiteDB"];
            // Creation and import only happen when the file is missing, so deleting it makes the
            // next start rebuild the schema and try the import again.
            if (!File.Exists(SQLitePath))
            {
                // we need to create the DB!
                EventLog.WriteEntry("SQLite DB not found, creating at " + SQLitePath);
                // The statements are joined into one batch, wrapped in BEGIN TRANSACTION and
                // COMMIT, and run by a single ExecuteNonQuery below.
                String createSql = "BEGIN TRANSACTION;";
                createSql += "CREATE TABLE SystemParam (cParam TEXT UNIQUE NOT NULL, cValue TEXT NOT NULL);";
                createSql += "CREATE TABLE Muser (iUserID INTEGER PRIMARY KEY, cLocalUserID TEXT NOT NULL, cTitle TEXT NOT NULL, cFirstName TEXT NOT NULL, cSurName TEXT NOT NULL, cMobileNumber TEXT NOT NULL, lEnabled TINYINT NOT NULL, cEmail TEXT NOT NULL, cStatus TEXT NOT NULL, cRouteID TEXT NOT NULL);";
                createSql += "CREATE TABLE InQ (iMessageId INTEGER PRIMARY KEY AUTOINCREMENT, iUserID INT NOT NULL, dtCreated DATETIME NOT NULL, dtUpdated DATETIME NOT NULL, cStatus TEXT NOT NULL, cMessage TEXT NOT NULL, FOREIGN KEY(iUserID) REFERENCES Muser(iUserID));";
                createSql += "CREATE TABLE OutQ (iMessageId INTEGER PRIMARY KEY AUTOINCREMENT, iUserID INT NOT NULL, dtCreated DATETIME NOT NULL, dtUpdated DATETIME NOT NULL, cStatus TEXT NOT NULL, cMessage TEXT NOT NULL, FOREIGN KEY(iUserID) REFERENCES Muser(iUserID));";
                createSql += "CREATE TABLE MuserJob (iUserID NUMERIC NOT NULL, dtCreated DATETIME NOT NULL, dtUpdated DATETIME NOT NULL, cStatus TEXT NOT NULL, cJob TEXT NOT NULL, FOREIGN KEY(iUserID) REFERENCES Muser(iUserID));";
                createSql += "CREATE TABLE Errorlog (logNumber INTEGER PRIMARY KEY AUTOINCREMENT, dtCreated DATETIME NOT NULL, cErrortype TEXT NOT NULL, cErrorMessage TEXT NOT NULL);";
                createSql += "COMMIT;";
                try
                {
                    // FailIfMissing=False lets this first open create the empty file, which is
                    // then closed at once.
                    SQLiteConnection conn = new SQLiteConnection("Data Source=" + SQLitePath + ";FailIfMissing=False;");
                    if (SQLitePWD != String.Empty)
                        conn.SetPassword(SQLitePWD);
                    conn.Open();
                    conn.Close();

                    // Reopening with FailIfMissing=True confirms the file now exists before the
                    // schema is run.
                    conn = new SQLiteConnection("Data Source=" + SQLitePath + ";FailIfMissing=True;");
                    if (SQLitePWD != String.Empty)
                        conn.SetPassword(SQLitePWD);
                    conn.Open();
                    SQLiteCommand comm = new SQLiteCommand(createSql, conn);
                    comm.ExecuteNonQuery();
                    // sqlite_sequence exists here only because the new tables use AUTOINCREMENT.
                    // Seeding the OutQ row with the current date as an eight-digit yyyyMMdd number
                    // makes new OutQ ids continue above that value; InQ and Errorlog get no such
                    // seed.
                    comm.CommandText = "INSERT INTO sqlite_sequence (name, seq) VALUES ('OutQ', @seq)";
                    comm.Parameters.AddWithValue("@seq", String.Format("{0:yyyyMMdd}", DateTime.Now));
                    comm.ExecuteNonQuery();
                    conn.Close();
                    // conn is closed here, but the same connection object and comm are reused for
                    // the import below.
                    EventLog.WriteEntry("SQLite DB created. Checking for legacy SQLExpress DB to import; please wait..");

                    // Now we need to see if there is a legacy SQLExpress DB installed.
                    // If so, data needs to be imported. Best effort is all that is possible here.

                    String importSummary = "*Summary of data import*\r\n";
                    try
                    {
                        // Opening the RallatiaConnectionString database is the test for a legacy
                        // database. If Open throws a SqlException, the import is skipped and the
                        // SQLite file keeps only its schema and the OutQ seed.
                        sqlExConnection = new System.Data.SqlClient.SqlConnection(ConfigurationManager.AppSettings["RallatiaConnectionString"]);
                        sqlExConnection.Open();

                        // SQLExpress database exists, open SQLite DB
                        if (SQLitePWD != String.Empty)
                            conn.SetPassword(SQLitePWD);
                        // Reopens the SQLite connection that comm is still bound to.
                        conn.Open();
                        EventLog.WriteEntry("SQLExpress DB found, Starting data import. This may take some time");

                        // Transfer key tables
                        String[] tblList = { "SystemParam", "Muser", "InQ", "OutQ", "Errorlog" };
                        // imported sums ExecuteNonQuery's affected-row counts, so it equals total
                        // only when every insert adds one row. SystemParam uses these starting
                        // zeros, and each later case resets both.
                        int imported = 0, total = 0;
                        // MuserJob is created but not in this list, so it starts empty; Muser is
                        // copied before InQ and OutQ, which reference it by iUserID.
                        foreach (string tableName in tblList)
                        {
                            // get whole contents of table into a dataset
                            SqlDataAdapter ad = new SqlDataAdapter("SELECT * FROM " + tableName, sqlExConnection);
                            DataSet ds = new DataSet();
                            ad.Fill(ds, tableName);

                            // Each case maps the same column names one to one and passes the
                            // source ids (iUserID, iMessageId, logNumber) explicitly rather than
                            // letting SQLite assign new ones.
                            switch (tableName)
                            {
                                case "SystemParam":
                                    foreach (DataRow rw in ds.Tables[0].Rows)
                                    {
                                        total++;
                                        // cParam is UNIQUE in the new table, so a duplicate key
                                        // makes this insert throw and ends the import through the
                                        // catch below.
                                        comm.CommandText = "INSERT INTO " + tableName + " (cParam, cValue) VALUES(@cparam, @cvalue)";
                                        comm.Parameters.AddWithValue("@cparam", rw["cParam"]);
                                        comm.Parameters.AddWithValue("@cvalue", rw["cValue"]);
                                        imported += comm.ExecuteNonQuery();
                                    }
                                    importSummary += tableName + ": " + imported + " of " + total + " imported\r\n";
                                    break;
                                case "Muser":
                                    imported = 0;
                                    total = 0;
                                    foreach (DataRow rw in ds.Tables[0].Rows)
                                    {
                                        total++;
                                        comm.CommandText = "INSERT INTO " + tableName + " (iUserID, cLocalUserID, cTitle, cFirstName, cSurName, cMobileNumber, lEnabled, cEmail, cStatus, cRouteID) VALUES(@iUserID, @cLocalUserID, @cTitle, @cFirstName, @cSurName, @cMobileNumber, @lEnabled, @cEmail, @cStatus, @cRouteID)";
                                        comm.Parameters.AddWithValue("@iUserID", rw["iUserID"]);
                                        comm.Parameters.AddWithValue("@cLocalUserID", rw["cLocalUserID"]);
                                        comm.Parameters.AddWithValue("@cTitle", rw["cTitle"]);
                                        comm.Parameters.AddWithValue("@cFirstName", rw["cFirstName"]);
                                        comm.Parameters.AddWithValue("@cSurName", rw["cSurName"]);
                                        comm.Parameters.AddWithValue("@cMobileNumber", rw["cMobileNumber"]);
                                        comm.Parameters.AddWithValue("@lEnabled", rw["lEnabled"]);
                                        comm.Parameters.AddWithValue("@cEmail", rw["cEmail"]);
                                        comm.Parameters.AddWithValue("@cStatus", rw["cStatus"]);
                                        comm.Parameters.AddWithValue("@cRouteID", rw["cRouteID"]);
                                        imported += comm.ExecuteNonQuery();
                                    }
                                    importSummary += tableName + ": " + imported + " of " + total + " imported\r\n";
                                    break;
                                case "InQ":
                                    imported = 0;
                                    total = 0;
                                    foreach (DataRow rw in ds.Tables[0].Rows)
                                    {
                                        total++;
                                        comm.CommandText = "INSERT INTO " + tableName + " (iMessageId, iUserID, dtCreated, dtUpdated, cStatus, cMessage) VALUES(@iMessageId, @iUserID, @dtCreated, @dtUpdated, @cStatus, @cMessage)";
                                        comm.Parameters.AddWithValue("@iMessageId", rw["iMessageId"]);
                                        comm.Parameters.AddWithValue("@iUserID", rw["iUserID"]);
                                        comm.Parameters.AddWithValue("@dtCreated", rw["dtCreated"]);
                                        comm.Parameters.AddWithValue("@dtUpdated", rw["dtUpdated"]);
                                        comm.Parameters.AddWithValue("@cStatus", rw["cStatus"]);
                                        comm.Parameters.AddWithValue("@cMessage", rw["cMessage"]);
                                        imported += comm.ExecuteNonQuery();
                                    }
                                    importSummary += tableName + ": " + imported + " of " + total + " imported\r\n";
                                    break;
                                case "OutQ":
                                    imported = 0;
                                    total = 0;
                                    foreach (DataRow rw in ds.Tables[0].Rows)
                                    {
                                        total++;
                                        comm.CommandText = "INSERT INTO " + tableName + " (iMessageId, iUserID, dtCreated, dtUpdated, cStatus, cMessage) VALUES(@iMessageId, @iUserID, @dtCreated, @dtUpdated, @cStatus, @cMessage)";
                                        comm.Parameters.AddWithValue("@iMessageId", rw["iMessageId"]);
                                        comm.Parameters.AddWithValue("@iUserID", rw["iUserID"]);
                                        comm.Parameters.AddWithValue("@dtCreated", rw["dtCreated"]);
                                        comm.Parameters.AddWithValue("@dtUpdated", rw["dtUpdated"]);
                                        comm.Parameters.AddWithValue("@cStatus", rw["cStatus"]);
                                        comm.Parameters.AddWithValue("@cMessage", rw["cMessage"]);
                                        imported += comm.ExecuteNonQuery();
                                    }
                                    importSummary += tableName + ": " + imported + " of " + total + " imported\r\n";
                                    break;
                                case "Errorlog":
                                    imported = 0;
                                    total = 0;
                                    foreach (DataRow rw in ds.Tables[0].Rows)
                                    {
                                        total++;
                                        comm.CommandText = "INSERT INTO " + tableName + " (logNumber, dtCreated, cErrortype, cErrorMessage) VALUES(@logNumber, @dtCreated, @cErrortype, @cErrorMessage)";
                                        comm.Parameters.AddWithValue("@logNumber", rw["logNumber"]);
                                        comm.Parameters.AddWithValue("@dtCreated", rw["dtCreated"]);
                                        comm.Parameters.AddWithValue("@cErrortype", rw["cErrortype"]);
                                        comm.Parameters.AddWithValue("@cErrorMessage", rw["cErrorMessage"]);
                                        imported += comm.ExecuteNonQuery();
                                    }
                                    importSummary += tableName + ": " + imported + " of " + total + " imported\r\n";
                                    break;
                            }

                            ds.Dispose();
                            ad.Dispose();
                        }
                        sqlExConnection.Close();
                        sqlExConnection.Dispose();
                        // The summary has one line per table, for example "Muser: 40 of 40
                        // imported".
                        EventLog.WriteEntry(importSummary);
                    }
                    catch (System.Data.SqlClient.SqlException)
                    {
                        // Assume SQLExpress db not found
                        EventLog.WriteEntry("SQLExpress DB not found - Import Aborted");
                    }
                    catch (Exception x)
                    {
                        // Any other error, such as a failed insert, ends the import. Rows already
                        // copied stay, because the inserts are not wrapped in a transaction.
                        EventLog.WriteEntry("SQLExpress DB -  Import Aborted: \r\n" + x.Message);
                    }
                    finally
                    {
                        // Closes the SQLite connection whether the import finished, aborted or
                        // never began; mservConnection below is a separate connection.
                        conn.Close();
                    }
                }
                catch (Exception x)
                {
                    EventLog.WriteEntry("Failed to created SQLite database:\r\n " + x.Message);
                    halted = true;
                    this.Stop();
                }
            }
            // Created but not opened; OnTimer opens and closes it on every tick, and
            // FailIfMissing=True makes a missing file show up as an open failure there.
            mservConnection = new System.Data.SQLite.SQLiteConnection("Data Source=" + SQLitePath + ";FailIfMissing=True;");
            if (SQLitePWD != String.Empty)
                mservConnection.SetPassword(SQLitePWD);
        }
        catch (Exception x)
        {
            EventLog.WriteEntry("Failed to initialise connection to SQLite database: \r\n" + x.ToString());
            halted = true;
            this.Stop();
        }

        // Check LorraLor version
        try
        {
            // Reads the version stored in tblCompany, opening and closing the shared connection
            // around one scalar read.
            System.Data.OleDb.OleDbCommand cmdversion = new System.Data.OleDb.OleDbCommand("SELECT M_VersionLorraLor FROM tblCompany", accessConnection);
            accessConnection.Open();
            String servLifeVersion = (String)cmdversion.ExecuteScalar();
            accessConnection.Close();

            // Only first 4 digits need to match
            if (servLifeVersion.Substring(0, 4) != "5.05")
            {
                // Substring(0, 4) compares only the leading four characters, so 5.05.2 passes
                // while 5.04.9 fails. A null value or one shorter than four characters throws and
                // is logged by the catch below.
                EventLog.WriteEntry("LorraLor version is incorrect. This version of LorraLorMobile needs LorraLor 5.05. Found version " + servLifeVersion);
                halted = true;
                this.Stop();
            }
        }
        catch (Exception x)
        {
            EventLog.WriteEntry("Failed to check LorraLor version:\r\n" + x.ToString());
            halted = true;
            this.Stop();
        }

        // Check LorraLorMobile version against shared database to see if we need to upgrade
        try
        {
            System.Data.OleDb.OleDbCommand cmdversion = new System.Data.OleDb.OleDbCommand("SELECT M_VersionRallatia FROM tblCompany", accessConnection);
            accessConnection.Open();
            String mservVersion = (String)cmdversion.ExecuteScalar();
            accessConnection.Close();

            // Only first 4 digits need to match
            if (mservVersion.Substring(0, 4) == "5.04")
            {
                // Because the update below writes 5.05, this flag is set only on the first start
                // after the shared database held 5.04.
                versionUpgrade = true;
            }
        }
        catch (Exception x)
        {
            EventLog.WriteEntry("Failed to check LorraLorMobile version:\r\n" + x.ToString());
            halted = true;
            this.Stop();
        }

        // OK we made it this far. Update LorraLorMobile version in shared database
        if (halted)
            return;
        try
        {
            // Writes the version on every row of tblCompany, and runs only when no earlier check
            // set halted.
            System.Data.OleDb.OleDbCommand cmdwrite = new System.Data.OleDb.OleDbCommand("UPDATE tblCompany SET M_VersionRallatia = @version", accessConnection);
            cmdwrite.Parameters.AddWithValue("@version", "5.05");
            accessConnection.Open();
            cmdwrite.ExecuteNonQuery();
            accessConnection.Close();
        }
        catch (Exception x)
        {
            EventLog.WriteEntry("Setting LorraLorMobile version number in shared database failed:\r\n" + x.ToString());
            halted = true;
            this.Stop();
        }

        // OK we made it this far. Create sitesasssets directory if it does not already exist;
        try
        {
            if (!Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\siteassets"))
            {
                Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\siteassets");
            }
        }
        catch (Exception x)
        {
            EventLog.WriteEntry("Creating site assets directory:\r\n" + x.ToString());
            halted = true;
            this.Stop();
        }

        // Finally we made it let's kick it all off
        timer.Enabled = !halted;
    }

    /// <summary>
    /// Also reached when OnStart or a revoked licence calls Stop, since ServiceBase.Stop invokes
    /// OnStop.
    /// </summary>
    protected override void OnStop()
    {
        halted = true;
        timer.Enabled = false;
        EventLog.WriteEntry("Service Terminating..");
    }

    // Main timer tick - actual service processing happens here
    // each process is in its own try..catch, so if one fails (which it shouldn't) the rest still run
    protected void OnTimer(object source, System.Timers.ElapsedEventArgs ea)
    {
        // Temporarily disable timer
        timer.Enabled = false;

        // While the marker file exists, the tick only reschedules itself, so work resumes on the
        // first tick after the file is removed.
        if (File.Exists(sharedDBDirectory + "\\Maintenance_In_Progress.txt"))
        {
            EventLog.WriteEntry("OnTimer: Shared database maintenance in progress. Will try again next poll.");
            OnTimerCleanUp();
            return;
        }

        // Licence check. Is this the first 'tick' since startup?
        // Have pending upgrades and BuildFormsDB installer to process?
        sysaNor.Rallatia motservice;
        try
        {
            // Both connections are opened for the length of the tick and closed by OnTimerCleanUp
            // at its end.
            accessConnection.Open();
            if (SQLitePWD != String.Empty)
                mservConnection.SetPassword(SQLitePWD);
            mservConnection.Open();
        }
        catch (Exception x)
        {
            EventLog.WriteEntry("OnTimer: Open database connections:\r\n" + x.ToString());
            OnTimerCleanUp();
            return;
        }
        motservice = null;
        try
        {
            // A new sysaNor.Rallatia object is built on every tick around the two open connections
            // and the service's event log.
            motservice = new sysaNor.Rallatia(mservConnection, accessConnection, this.EventLog);
        }
        catch (Exception x)
        {
            EventLog.WriteEntry("OnTimer: Initialise LorraLorMobile:\r\n" + x.ToString());
            OnTimerCleanUp();
            return;
        }

        try
        {
            // Is debug mode on
            Boolean debugMode = (motservice.GetSystemParam("DebugMode").ToUpper() == "YES");

            // Validate licence only on first tick and every 2 minutes thereafter until there is a failure. 
            // Then only retry if this is the error we saw originally
            String tokenErr = "Licence validation failure. \r\n\r\nThis may be due to a loss of internet connectivity or your licence may have been revoked.\r\n\r\nService will automatically re-try\r\n\r\nPlease contact Example Software Co if this message persists";
            // After a pass the counter is 1 and grows by one per tick; at 100 it resets to 0, and
            // the next tick checks again, about every 101 ticks. After a first failure the counter
            // is set to 0, so the next tick checks at once. If that fails too, the counter stays
            // at 1 and the check is retried only at 12, 24, 36 and so on.
            if (validationCounter == 0 || ((validationCounter % 12 == 0) && (lastError == tokenErr))) // ie on startup or on 2 minute repeat
            {
                if (debugMode)
                    EventLog.WriteEntry("Validation counter was " + validationCounter + ", so check licence");
                validationCounter++;
                int? vres = motservice.isLicenceValid();
                // The int? result is handled as valid for 10 and revoked for 5; anything else,
                // null included, counts as a failure to retry.
                if (vres == 10)
                {
                    if (debugMode)
                        EventLog.WriteEntry("Licence is fine, validaiton incremented to " + validationCounter);
                    validationCounter = 1; // Just been validated so no need to do again just yet
                    lastError = String.Empty;
                }
                else if (vres == 5)
                {
                    // Licence revoked
                    this.EventLog.WriteEntry("This licence has been revoked\r\n\r\nThe service will now terminate\r\n\r\nPlease contact Example Software Co to resolve this");
                    // OnStop sets halted. The tick then returns without OnTimerCleanUp, and the
                    // timer stays off because it was disabled on entry.
                    this.Stop();
                    return; // Do nothing else
                }
                else
                {
                    // The message is logged once for a run of failures, not on every retry.
                    if (lastError != tokenErr)
                    {
                        this.EventLog.WriteEntry(tokenErr);
                        lastError = tokenErr;
                        validationCounter = 0; // Force revalidation next tick
                    }
                    if (debugMode)
                        EventLog.WriteEntry("Licence validation failure");
                    OnTimerCleanUp();
                    // OnTimerCleanUp has already set the timer, so this line does no more.
                    timer.Enabled = !halted;
                    return; // Do nothing else
                }
            }
            else
            {
                // See if it's time to recheck licence
                if (validationCounter >= 100)
                {
                    if (debugMode)
                        EventLog.WriteEntry("Validation counter reset");
                    // A reset to 0 makes the next tick run a fresh licence check, and this tick
                    // still goes on to the processing below.
                    validationCounter = 0;
                }
                else
                {
                    validationCounter++;
                    if (debugMode)
                        EventLog.WriteEntry("Validation counter incremented to " + validationCounter);
                    // A remembered licence failure skips all processing on the ticks between
                    // retries.
                    if (lastError != string.Empty)
                    {
                        // with previously seen error
                        OnTimerCleanUp();
                        timer.Enabled = !halted;
                        return; // Do nothing else
                    }
                }
            }

            if (FirstTick)
            {
                // The upgrade check runs only on the first tick after start, and the version is
                // recorded only when upgradeDB reports success.
                if (!motservice.DBuptoDate())
                {
                    if (motservice.upgradeDB())
                        motservice.updateDBVersion();
                }
                // FirstTick is cleared whatever the result, so a failed upgrade is not tried again
                // until the service restarts.
                FirstTick = false;
            }

            // The calls run in a fixed order every tick: poll InQ, process updates, send OutQ, new
            // jobs, cancelled jobs, housekeeping, then the two forms database steps.
            try
            {
                motservice.PollInQ();
            }
            catch (Exception x)
            {
                EventLog.WriteEntry("OnTimer: PollInQ:\r\n" + x.ToString());
            }
            try
            {
                // versionUpgrade stays true for the whole run after a start that found 5.04 in the
                // shared database.
                motservice.ProcessUpdates(versionUpgrade);
            }
            catch (Exception x)
            {
                EventLog.WriteEntry("OnTimer: ProcessUpdates:\r\n" + x.ToString());
            }
            try
            {
                motservice.SendOutQ();
            }
            catch (Exception x)
            {
                EventLog.WriteEntry("OnTimer: SendOutQ:\r\n" + x.ToString());
            }
            try
            {
                motservice.ProcessNewJobs();
            }
            catch (Exception x)
            {
                EventLog.WriteEntry("OnTimer: ProcessNewJobs:\r\n" + x.ToString());
            }
            try
            {
                motservice.ProcessCancelledJobs();
            }
            catch (Exception x)
            {
                EventLog.WriteEntry("OnTimer: ProcessCancelledJobs:\r\n" + x.ToString());
            }

            try
            {
                motservice.PollHouseKeeping();
            }
            catch (Exception x)
            {
                EventLog.WriteEntry("OnTimer: PollHouseKeeping:\r\n" + x.ToString());
            }
            try
            {
                motservice.ProcessBuildFormsDB();
            }
            catch (Exception x)
            {
                // These last two log through the Rallatia object's WriteErrorLog instead of the
                // event log.
                motservice.WriteErrorLog("ProcessBuildFormsDB:\r\n\r\n" + x.ToString());
            }
            try
            {
                motservice.processFormsDB();
            }
            catch (Exception x)
            {
                motservice.WriteErrorLog("processFormsDB:\r\n\r\n" + x.ToString());
            }
        }
        catch (Exception x)
        {
            // Reached for errors outside the per-call blocks, such as in GetSystemParam or the
            // licence calls. motservice is non-null here because a failed construction has already
            // returned.
            EventLog.WriteEntry("General catch:\r\n\r\n" + x.ToString());
            motservice.SendErrorMail("General catch:\r\n\r\n" + x.ToString());
        }
        // Runs after the general catch too, so the connections close and the timer restarts unless
        // halted.
        OnTimerCleanUp();
    }

    // Clean up
    private void OnTimerCleanUp()
    {
        // Close on a connection that is already closed does nothing, so this also works after an
        // open that failed partway.
        accessConnection.Close();
        mservConnection.Close();
        try
        {
            // Restarts the five-second wait unless a pause or stop set halted during the tick.
            timer.Enabled = !halted;
        }
        catch (Exception x)
        {
            EventLog.WriteEntry("OnTimerCleanUp: Failed to enable timer. This is a major fault:\r\n" + x.ToString());
        }
    }
}
