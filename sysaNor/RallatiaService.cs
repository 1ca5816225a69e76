/*
 * Drives the service's periodic work from polling calls. PollInQ and PollHouseKeeping each run
 * their cycle only when a timestamp kept as a system parameter is old enough, then write a fresh
 * stamp. The job methods read jobs at a given status from the Access database, joined to each
 * user's device. They send a job or delete message per row, then move the job to another status so
 * the query no longer returns it. processFormsDB keeps the additional forms in step with the
 * SQLite forms file: it may first import a staging copy, then, when the file's write time has
 * advanced, rebuilds dropdowns, diffs forms by id and revision against AdditionalForms, and
 * deletes before it re-adds. The Additional tables are reached through the shared mservConnection,
 * while the forms file gets a new connection per call.
 */
using System;
using System.IO;
using System.Data.OleDb;
using System.Data;
using System.Data.SQLite;
using System.Text;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Xml;

namespace sysaNor
{
    partial class Rallatia
    {
        /// <summary>
        /// Releases held queue messages. It reads every InQ row marked Paused and sets a row back
        /// to New only when the running connector version is at least that user's minimum. Rows
        /// whose user minimum is still higher stay Paused and are checked again on the next call.
        /// </summary>
        public void ResetPausedMessages()
        {
            var dset = new DataSet();
            DBClose();
            // The paused rows are loaded into a DataSet in full before the loop, so the status
            // updates below run without an open reader over InQ.
            SQLiteDataAdapter da = new SQLiteDataAdapter("select iMessageID, iUserID, cMessage from InQ where cStatus = 'Paused'", mservConnection);
            da.Fill(dset, "Messages");
            DBOpen();
            foreach (DataRow dr in dset.Tables[0].Rows)
            {
                // These are unboxing casts: iUserID must come back as Int32 and iMessageID as
                // Int64. Otherwise the cast throws InvalidCastException, and the rows after it are
                // not processed.
                Int32 iUserId = (Int32)dr["iUserID"];
                int minimumVersion = GetUserMinConnectorVersion(iUserId);
                int curVersion = parseVersion(getVersion());
                // The test is strictly greater, so a user whose minimum equals the current version
                // is released; the empty branch leaves the row untouched.
                if (minimumVersion > curVersion)
                {
                    // Only skip this user
                }
                else
                {
                    // Update the status of the message in the queue if the connector version has
                    // changed to the correct version. Only do this if it's the right version.
                    Int64 id = (Int64)dr["iMessageID"];
                    updateInQStatus(id, "New");
                }
            }
        }

        /// <summary>
        /// Runs the inbound-queue cycle when the InQRan stamp is missing, unparseable, not in the
        /// past, or older than messageQPollSeconds. Returns true when it ran and false when it
        /// skipped.
        /// </summary>
        public bool PollInQ()
        {
            bool bupdate = false;
            DateTime ran = DateTime.Now;//set initial value
            string sran = this.GetSystemParam("InQRan");//just ran
            if (sran == null)
            {
                bupdate = true;
            }
            else
            {
                try
                {
                    // Parsed with the same culture used to write the stamp below, so the round
                    // trip keeps day and month in place. On failure ran stays at DateTime.Now, but
                    // bupdate is already set, so the run happens anyway.
                    ran = Convert.ToDateTime(sran, culture);
                }
                catch (Exception)
                {
                    bupdate = true;
                }
                long diff = DateTime.Now.Ticks - ran.Ticks;
                // A zero or negative difference, such as a stamp ahead of the clock after a time
                // change, forces a run instead of waiting for the clock to catch up.
                if (diff > 0)
                {
                    
                    // Ticks are 100 ns, so dividing by 10,000,000 gives whole seconds. For
                    // example, 95 s elapsed is 950,000,000 ticks, giving 95; with
                    // messageQPollSeconds at 60 that runs, while exactly 60 does not because the
                    // test is strict.
                    diff = diff / 10000000;//get seconds
                    if (diff > messageQPollSeconds)
                    {
                        bupdate = true;
                    }
                    
                }
                else
                {
                    bupdate = true;
                }
                
            }
            if (bupdate)
            {
                // Order matters: messages are received first, and paused ones whose users now meet
                // the version are set back to New. Only then is the queue processed, so anything
                // ResetPausedMessages released is already New when ProcessInQ runs.
                this.ReceiveInQ();
                this.ResetPausedMessages();
                this.ProcessInQ();
                // Failures while pushing setup or store data are logged and swallowed, so the
                // stamp is still written. An exception from the three calls above is not caught
                // here: it leaves InQRan unchanged and reaches the caller.
                try
                {
                    this.SendDataToUsers("SendSetup");
                    this.SendDataToUsers("SendStores");
                }
                catch (Exception ex)
                {
                    this.WriteErrorLog("PollInQ: send setup:" + ex.ToString());
                }

                // The stamp is taken after the cycle finishes, so the interval is measured from
                // the end of one run.
                this.SetSystemParam("InQRan", Convert.ToString(DateTime.Now, culture));
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Uses the same gating as PollInQ with a fixed 300 second interval, with two differences.
        /// A stamp that cannot be parsed makes Convert.ToDateTime throw to the caller. A stamp in
        /// the future gives a negative difference, so housekeeping waits until the clock passes it.
        /// </summary>
        public bool PollHouseKeeping()
        {
            //only run this every 5 minutes
            bool bupdate = false;
            
            DateTime ran;
            string sran = this.GetSystemParam("HouseKeepingRan");//just ran
            if (sran == null) bupdate = true;
            else
            {
                ran = Convert.ToDateTime(sran, culture);
                DateTime now = System.DateTime.Now;
                long diff = now.Ticks - ran.Ticks;
                diff = diff / 10000000;//get seconds
                // For example, a stamp 301 s old gives 301 > 300 and runs, while one exactly 300 s
                // old does not.
                if (diff > 300) bupdate = true;//5 minutes
            }
            if (bupdate)
            {
                this.ProcessHouseKeeping();
                this.SetSystemParam("HouseKeepingRan", Convert.ToString(DateTime.Now, culture));
                return true;
            }
            else return false;
            
            

        }

        /// <summary>
        /// Classifies one character into one of three SCHAR values: double quote, comma, or
        /// anything else.
        /// </summary>
        private static int GetInputID(char chrInput)
        {
            if (chrInput == '\"')
                return (int)SCHAR.DBLQUOTE;
            else if (chrInput == ',')
                return (int)SCHAR.COMMA;
            else
                return (int)SCHAR.OTHER;
        }
        /// <summary>
        /// Sends a delete message for every job whose latest status is JOBCANC to the user linked
        /// through the job's personnel key. It then marks the job ACKCANC, so the job no longer
        /// matches the query.
        /// </summary>
        public void ProcessCancelledJobs()
        {
            try
            {
                // OLE DB binds parameters by position, so the single added parameter fills the one
                // placeholder whatever its name. A job whose personnel key matches several device
                // rows appears once per row, so each linked user gets a delete and the status
                // update repeats.
                OleDbCommand cmd = new OleDbCommand("select tblJob.M_JobCode, tblUserDevice.M_UserID from tblUserDevice INNER JOIN tblJob ON tblUserDevice.M_PersonnelKey = tblJob.PersonnelKey where tblJob.M_LatestStatusKey = @status", accessConnection);
                cmd.Parameters.Add("@status", OleDbType.Integer).Value = (int)JobStatus.JOBCANC; // job cancelled

                OleDbDataAdapter da = new OleDbDataAdapter(cmd);
                DataSet dset = new DataSet();
                da.Fill(dset);
                
                foreach (DataRow dr in dset.Tables[0].Rows)
                {
                    Int32 iUserId = (Int32)dr["M_UserID"];
                    string cJobCode = (string)dr["M_JobCode"];
                    string xmlDeleteJob = SendDeleteJob(cJobCode, iUserId);                    
                    // The status changes only after the send returns. If SendDeleteJob throws, the
                    // catch below ends the loop, and this job and the remaining rows keep JOBCANC
                    // for the next call.
                    UpdateJobStatus(cJobCode, (int)JobStatus.ACKCANC, "", System.DateTime.Now);
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessCancelledJobs: " + ex.Message);
            }
        }

        /// <summary>
        /// The system parameter named by cparam holds a comma-separated list of user ids. Under
        /// SendSetup each id is sent setup and reasons; under SendStores it is sent stores. For
        /// example, "12,15" under SendSetup calls SendSetup and SendReasons for 12, then for 15.
        /// </summary>
        private void SendDataToUsers(string cparam){
            string sendsetuplist = this.GetSystemParam(cparam);
            if (!string.IsNullOrEmpty(sendsetuplist))
            {
                string[] user_array;
                char[] comma = { ',' };
                user_array = sendsetuplist.Split(comma);
                for (int x=0;x<user_array.Length;x++)
                {
                    try
                    {
                        // int.Parse accepts surrounding spaces, so "12, 15" works, but an empty
                        // entry such as the one in "12,,15" throws. That entry is logged and the
                        // loop moves on.
                        int iuserID = int.Parse(user_array[x]);
                        switch(cparam){
                            case "SendSetup":
                                this.SendSetup(iuserID);
                                this.SendReasons(iuserID);
                                break;
                            case "SendStores":
                                this.SendStores(iuserID);
                                break;
                        }
                        
                    }
                     catch (Exception ex)
                    {
                        this.WriteErrorLog("SendDataToUsers:" + ex.ToString() + " userArray[x]:" + user_array[x] + "cparam=" + cparam + " userlist=" + sendsetuplist);

                    }

                    
                }
                // The list is cleared once the loop ends, including ids that failed, so those are
                // not retried unless added again. A cparam other than the two handled cases sends
                // nothing but still clears its list.
                this.SetSystemParam(cparam, "");
            }
        }
        /// <summary>
        /// Sends every job whose latest status is NEWJOB to its linked user, oldest latest-action
        /// first, then marks it JOBCRED so later calls skip it. Any exception stops the remaining
        /// rows, which stay NEWJOB for the next call.
        /// </summary>
        public void ProcessNewJobs()
        {

            try
            {
                OleDbCommand cmd = new OleDbCommand("SELECT tblJob.M_JobCode, tblUserDevice.M_UserID FROM tblUserDevice INNER JOIN tblJob ON tblUserDevice.M_PersonnelKey = tblJob.PersonnelKey WHERE tblJob.M_LatestStatusKey = @status ORDER BY tblJob.M_LatestActionDateTime ASC", accessConnection);
                cmd.Parameters.Add("@status", OleDbType.Integer).Value = (int)JobStatus.NEWJOB; //newjob

                OleDbDataAdapter da = new OleDbDataAdapter(cmd);
                DataSet dset = new DataSet();
                da.Fill(dset);

                foreach (DataRow dr in dset.Tables[0].Rows)
                {
                    Int32 iUserId = (Int32)dr["M_UserID"];
                    string cJobCode = (string)dr["M_JobCode"];
                    string xml = SendJob(cJobCode, iUserId);

                    UpdateJobStatus(cJobCode, (int)JobStatus.JOBCRED, "", System.DateTime.Now);
                    

                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessNewJobs:"+ex.Message);
            }
        }
        /// <summary>
        /// Returns true when the forms file is unchanged, or changed without any form id or
        /// revision difference. Returns false after it has applied changes.
        /// </summary>
        public bool processFormsDB()
        {
            // The import runs before the change check, so when it rewrites the forms file, the
            // newer write time is seen in this same call.
            if (GetSystemParam("formsdbImport") != null ? GetSystemParam("formsdbImport").ToUpper().Equals("TRUE") : false)
            {
                processFormsDBImport();
            }
            bool doDebug = GetSystemParam("debugFormsGeneration") != null ? GetSystemParam("debugFormsGeneration").ToUpper() == "TRUE" : false;
            if (hasformsDbChanged())
            {

                if (doDebug) WriteErrorLog("Forms file (" + FormsDBFile + ") has changed. Looking for changes");
                // Dropdowns are copied whenever the file's write time advanced, even when no form
                // turns out to differ.
                processFormDropdowns();
                var list = getChangedForms();
                if (list.Count == 0)
                {
                    if (doDebug) WriteErrorLog("FormsDB3 changed detected, but no formsID or revision changes have occured. You need to change these in order to generate updates");
                    return true;
                }
                else
                {
                    if (doDebug) WriteErrorLog("Found " + list.Count + " changes. Reviewing these changes");
                    // Two passes make every removal happen before any addition. "delete" and
                    // "update" ids are removed first, then "add" and "update" ids are rebuilt by
                    // processNewForm, so an "update" goes through both passes.
                    foreach (KeyValuePair<long,string> pair in list)
                    {
                        switch (pair.Value)
                        {
                            case "delete":
                            case "update":
                                if (doDebug) WriteErrorLog("Found action: " + pair.Value + " on formID " + pair.Key);
                                deleteForm(pair.Key);
                                break;
                        }
                    }
                    foreach (KeyValuePair<long,string> pair in list)
                    {
                        switch (pair.Value)
                        {
                            case "add":
                            case "update":
                                if (doDebug) WriteErrorLog("Found action: " + pair.Value + " on formID " + pair.Key);
                                processNewForm(pair.Key);
                                break;
                            // In this second pass every "delete" entry lands here, so with
                            // debugging on this message is logged once per deleted form.
                            default:
                                if (doDebug) WriteErrorLog("Something weird happened when looking at actions. Nothing to do with action: " + pair.Value +" on formID " + pair.Key);
                                break;
                        }
                    }
                }
            }
            else
            {// file has not changed
                return true;
            }
            return false;// if we get down here, it hasn't succeeded.
        }

        /// <summary>
        /// Decides from tick timestamps, kept as formsdbLastMod, whether the forms file needs
        /// rescanning. A missing or one-character stored value counts as never seen: the creation
        /// time is stored and true returned. Otherwise it returns true only when the last write
        /// time is later than the stored value, and stores that write time. Since the first call
        /// stores the creation time, a file written after creation also reports a change on the
        /// following call. A missing file returns false and leaves the stored value alone.
        /// </summary>
        public bool hasformsDbChanged()
        {
            if (File.Exists(FormsDBFile))
            {
                string sLastMod = GetSystemParam("formsdbLastMod");
                if (sLastMod == null || sLastMod.Length < 2)
                {
                    SetSystemParam("formsdbLastMod", File.GetCreationTime(FormsDBFile).Ticks.ToString());
                    return true;
                }
                else
                {
                    // The ticks are parsed as decimal, so a stored value that is not a number
                    // throws FormatException to the caller.
                    decimal lastTime = decimal.Parse(GetSystemParam("formsdbLastMod"));
                    decimal newTime = decimal.Parse(File.GetLastWriteTime(FormsDBFile).Ticks.ToString());
                    // if the new time is greater than the old time
                    if (lastTime < newTime)
                    {
                        SetSystemParam("formsdbLastMod", newTime.ToString());
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Builds form id to action: "add" for a form id and revision in the forms file with no
        /// matching row in AdditionalForms, "delete" for an AdditionalForms row whose id and
        /// revision are not in the forms file, "update" for an id that is both.
        /// </summary>
        public Dictionary<long, string> getChangedForms()
        {
            Dictionary<long, string> changedForms = new Dictionary<long, string>();
            SQLiteConnection conn = null;
            SQLiteCommand check;
            // A throwaway connection with FailIfMissing=true makes Open throw when the forms file
            // is absent. That error is logged and an empty dictionary is returned, which
            // processFormsDB treats as no changes. The finally still closes the connection when
            // the catch returns.
            try
            {
                conn = new SQLiteConnection("Data Source=" + FormsDBFile + ";FailIfMissing=true;");
                conn.Open();
            }
            catch (Exception ex)
            {
                WriteErrorLog("Error on connecting to the forms.db database (" + FormsDBFile + ") : " + ex.ToString());
                return changedForms;
            }
            finally
            {
                conn.Close();
            }

            // First look for ones we need to add
            using (SQLiteConnection formsdb = new SQLiteConnection("Data Source=" + FormsDBFile + ";FailIfMissing=true;"))
            {
                // First pass: each Forms row whose exact id and revision pair has no
                // AdditionalForms row becomes "add".
                SQLiteCommand getForms = new SQLiteCommand("SELECT _id, revision FROM Forms", formsdb);
                formsdb.Open();
                using (SQLiteDataReader formsdbReader = getForms.ExecuteReader())
                {
                    SQLiteCommand hasForm = new SQLiteCommand("SELECT COUNT(*) FROM additionalforms WHERE _id = @id AND revision = @revision", mservConnection);
                    while (formsdbReader.Read())
                    {
                        hasForm.Parameters.Clear();
                        hasForm.Parameters.AddWithValue("@id", formsdbReader.GetInt64(0));
                        hasForm.Parameters.AddWithValue("@revision", formsdbReader.GetInt64(1));
                        // COUNT(*) comes back as Int64, so the unboxing cast holds; a count of 1
                        // or more means the pair is already stored.
                        long result = (long)hasForm.ExecuteScalar();
                        switch (result) {
                            case 0:
                                changedForms.Add(formsdbReader.GetInt64(0), "add");
                                break;
                            case 1:
                                break;
                            default:
                                break;
                        }
                    }
                }
                formsdb.Close();
            }

            // Next we look for ones we need to remove
            check = new SQLiteCommand("SELECT _id, revision FROM AdditionalForms", mservConnection);

            // The second pass reads AdditionalForms on mservConnection while the forms file is
            // queried on its own connection. For example, say Forms holds id 7 revision 2 and
            // AdditionalForms holds id 7 revision 1. The first pass records 7 as "add", and here
            // 7/1 is not found in Forms, so it becomes "update".
            using (SQLiteDataReader checkReader = check.ExecuteReader())
            using (SQLiteConnection formsdb = new SQLiteConnection("Data Source=" + FormsDBFile + ";FailIfMissing=true;"))
            {
                formsdb.Open();
                SQLiteCommand hasForm = new SQLiteCommand("SELECT COUNT(*) FROM forms WHERE _id = @id AND revision = @revision", formsdb);

                while (checkReader.Read())
                {
                    hasForm.Parameters.Clear();
                    hasForm.Parameters.AddWithValue("@id", (Int64)checkReader[0]);
                    hasForm.Parameters.AddWithValue("@revision", (Int64)checkReader[1]);
                    long result = Convert.ToInt64(hasForm.ExecuteScalar());
                    switch (result)
                    {
                        case 0:                            
                            // A revision change lists the same id in both passes; it becomes
                            // "update" here, and processFormsDB then deletes it and adds it back.
                            if (changedForms.ContainsKey((Int64)checkReader[0]))
                            {
                                changedForms[(Int64)checkReader[0]] = "update";
                            }
                            else
                            {
                                changedForms.Add((Int64)checkReader[0], "delete");
                            }
                                                          
                            break;
                    }
                }
                formsdb.Close();
            }
            return changedForms;
        }

        /// <summary>
        /// Reads section ids from the Sections table over the given connection; the one-argument
        /// overload reads AdditionalSections on mservConnection instead.
        /// </summary>
        public List<long> findSectionsForForm(long _id, SQLiteConnection conn)
        {
            List<long> list = new List<long>();
            SQLiteCommand getSections = new SQLiteCommand("SELECT _id FROM Sections WHERE formsID = @id", conn);
            getSections.Parameters.AddWithValue("@id", _id);
            using (SQLiteDataReader reader = getSections.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(reader.GetInt64(0));
                }
            }
            return list;
        }

        /// <summary>
        /// Collects the distinct dropdown names used by questions on any page of any section of the
        /// form, from the Additional tables. Empty names are skipped, and a NULL name would fail
        /// the string cast.
        /// </summary>
        public List<string> findDropdownsForForm(long _id)
        {
            List<string> list = new List<string>();
            SQLiteCommand getDropdowns = new SQLiteCommand("SELECT DISTINCT dropdownname FROM AdditionalSections INNER JOIN AdditionalPages ON AdditionalPages.SectionsID = AdditionalSections._id INNER JOIN AdditionalQuestions ON AdditionalQuestions.PagesID = AdditionalPages._id WHERE AdditionalSections.FormsID = @id", mservConnection);
            getDropdowns.Parameters.AddWithValue("@id", _id);
            using (SQLiteDataReader reader = getDropdowns.ExecuteReader())
            {
                while (reader.Read())
                {
                    if (((string)reader[0]).Length > 0)
                        list.Add((string)reader[0]);
                }
            }
            return list;
        }

        /// <summary>
        /// Counterpart of the overload above for the stored copy; the (long) unboxing expects _id
        /// as Int64.
        /// </summary>
        public List<long> findSectionsForForm(long _id)
        {
            List<long> list = new List<long>();
            SQLiteCommand getSections = new SQLiteCommand("SELECT _id FROM AdditionalSections WHERE formsID = @id", mservConnection);
            getSections.Parameters.AddWithValue("@id", _id);
            using (SQLiteDataReader reader = getSections.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add((long)reader[0]);
                }
            }
            return list;
        }

        /// <summary>
        /// Page ids of a section over the given connection; the overload below reads
        /// Additionalpages on mservConnection.
        /// </summary>
        public List<long> findPagesForSection(long _id, SQLiteConnection conn)
        {
            List<long> list = new List<long>();
            SQLiteCommand getPages = new SQLiteCommand("SELECT _id FROM pages WHERE sectionsID = @id", conn);
            getPages.Parameters.AddWithValue("@id", _id);
            using (SQLiteDataReader reader = getPages.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(reader.GetInt64(0));
                }
            }
            return list;
        }

        public List<long> findPagesForSection(long _id)
        {
            List<long> list = new List<long>();
            SQLiteCommand getPages = new SQLiteCommand("SELECT _id FROM Additionalpages WHERE sectionsID = @id", mservConnection);
            getPages.Parameters.AddWithValue("@id", _id);
            using (SQLiteDataReader reader = getPages.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add((long)reader[0]);
                }
            }
            return list;
        }

        /// <summary>
        /// Question ids of a page from the Questions table over the given connection; the overload
        /// below reads AdditionalQuestions.
        /// </summary>
        public List<long> findQuestionsForPage(long _id, SQLiteConnection conn)
        {
            List<long> list = new List<long>();
            SQLiteCommand getQuestions = new SQLiteCommand("SELECT _id FROM Questions WHERE pagesID = @id", conn);
            getQuestions.Parameters.AddWithValue("@id", _id);
            using (SQLiteDataReader reader = getQuestions.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add(reader.GetInt64(0));
                }
            }
            return list;
        }

        public List<long> findQuestionsForPage(long _id)
        {
            List<long> list = new List<long>();
            SQLiteCommand getQuestions = new SQLiteCommand("SELECT _id FROM AdditionalQuestions WHERE pagesID = @id", mservConnection);
            getQuestions.Parameters.AddWithValue("@id", _id);
            using (SQLiteDataReader reader = getQuestions.ExecuteReader())
            {
                while (reader.Read())
                {
                    list.Add((long)reader[0]);
                }
            }
            return list;
        }

        /// <summary>
        /// Copies a staged forms database into the forms file. The staging file is the forms file
        /// path with "3" appended, for example forms.db becoming forms.db3. Returns false when
        /// there is no staging file or an error was logged, and true after a full copy.
        /// </summary>
        public bool processFormsDBImport()
        {
            string targetFile = FormsDBFile + "3";//this is our import file
            if (!File.Exists(targetFile))
                return false;//no upload so nothing to do.
            // check to see if the database we are going to would already exist
            SQLiteConnection formsdb = null;
            SQLiteConnection formsdb3 = null;
            // When the forms file does not exist yet, it is created with FailIfMissing=false and
            // given the full schema in one transaction batch, so the copy below has target tables.
            if (!File.Exists(FormsDBFile))
            {// not even sure if this is possible
                try
                {
                    formsdb = new SQLiteConnection("Data Source=" + FormsDBFile + ";FailIfMissing=false;");
                    formsdb.Open();
                    string createFormsDB = "BEGIN TRANSACTION;";
                    createFormsDB += "CREATE TABLE forms (_id INTEGER PRIMARY KEY AUTOINCREMENT, sendback BOOL, listable BOOL, name TEXT, visible BOOL, revision INTEGER, type TEXT, abortaction TEXT, backaction TEXT, nextaction TEXT, completeaction TEXT);";
                    createFormsDB += "CREATE UNIQUE INDEX idxFormsID ON forms (_id ASC);";
                    createFormsDB += "CREATE TABLE sections (mandatory BOOL default 0, pdfsort INTEGER, pdftype TEXT, title TEXT, startingamount NUMERIC, repeatable BOOL default 0, _id INTEGER PRIMARY KEY AUTOINCREMENT, formsID INTEGER, name TEXT, sort INTEGER, visible INTEGER default 1);";
                    createFormsDB += "CREATE UNIQUE INDEX idxSectionsID ON sections (_id ASC);";
                    createFormsDB += "CREATE TABLE pages (_id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT, sectionsID INTEGER, sort INTEGER);";
                    createFormsDB += "CREATE UNIQUE INDEX idxPagesID ON pages (_id ASC);";
                    createFormsDB += "CREATE TABLE questions (readonly BOOL default 0, lines INTEGER default 1, dropdownname TEXT default '', labelwidth NUMERIC default 0, type TEXT default '', _id INTEGER PRIMARY KEY AUTOINCREMENT, pagesID INTEGER, text TEXT default '', defaultanswer TEXT default '', sort INTEGER, pdf TEXT default '', mandatory TEXT default '');";
                    createFormsDB += "CREATE UNIQUE INDEX idxQuestionsID ON questions (_id ASC);";
                    createFormsDB += "CREATE TABLE conditionals (_id INTEGER PRIMARY KEY AUTOINCREMENT, questionsID INTEGER, answer TEXT, actions TEXT);";
                    createFormsDB += "CREATE UNIQUE INDEX idxConditionalsID ON conditionals (_id ASC);";
                    createFormsDB += "CREATE TABLE dropdowns (_id INTEGER PRIMARY KEY AUTOINCREMENT, value TEXT, dropdownname TEXT, text TEXT);";
                    createFormsDB += "CREATE UNIQUE INDEX idxDropdownsID ON dropdowns (_id ASC);";
                    createFormsDB += "CREATE TABLE userforms (_id INTEGER PRIMARY KEY AUTOINCREMENT, userID TEXT, formsID INTEGER);";
                    createFormsDB += "CREATE UNIQUE INDEX idxUserFormsID ON userforms (_id ASC);";
                    createFormsDB += "CREATE TABLE usersections (completed BOOL, _id INTEGER PRIMARY KEY AUTOINCREMENT, sectionsID INTEGER, userformsID INTEGER);";
                    createFormsDB += "CREATE UNIQUE INDEX idxUserSectionsID ON usersections (_id ASC);";
                    createFormsDB += "CREATE TABLE useranswers (_id INTEGER PRIMARY KEY AUTOINCREMENT, usersectionsID INTEGER, questionsID INTEGER, answer TEXT);";
                    createFormsDB += "CREATE UNIQUE INDEX idxUserAnswersID ON useranswers (_id ASC);";
                    createFormsDB += "COMMIT;";
                    SQLiteCommand createDB = new SQLiteCommand(createFormsDB, formsdb);
                    createDB.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    WriteErrorLog("Error on connecting to the forms db database (" + FormsDBFile + ") : " + ex.ToString());
                    return false;
                }
                finally
                {
                    formsdb.Close();
                }
                // the file exists. Created it.
            }
            // The copy replaces whole tables. Forms is emptied and refilled with fixed flags, type
            // "additional" and the "[completeform]" complete action. Sections, Pages, Questions
            // and dropdowns are then copied column by column. No enclosing transaction is used, so
            // an exception midway leaves the file partly replaced and formsdbImport still TRUE,
            // and the next call runs the copy again.
            try
            {
                formsdb = new SQLiteConnection("Data Source=" + FormsDBFile + ";FailIfMissing=true;");
                formsdb.Open();
                formsdb3 = new SQLiteConnection("Data Source=" + targetFile + ";FailIfMissing=true;");
                formsdb3.Open();

                // the forms table will be a straight copy. Delete previous ones and import new from the FormsDB3 to the FormsDB
                SQLiteCommand deleteFormsData = new SQLiteCommand("DELETE FROM Forms", formsdb);
                deleteFormsData.ExecuteNonQuery();
                SQLiteCommand insertFormData = new SQLiteCommand("INSERT INTO forms (_id, sendback, listable, name, visible, revision, type, abortaction, backaction, nextaction, completeaction) VALUES(@id, @sendback, @listable, @name, @visible, @revision, @type, @abortaction, @backaction, @nextaction, @completeaction)", formsdb);
                SQLiteCommand selectFormData = new SQLiteCommand("SELECT * FROM Forms", formsdb3);
                using (SQLiteDataReader reader = selectFormData.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        insertFormData.Parameters.Clear();
                        // The staged table names its key ID, which is written to _id; both ID and
                        // name must be non-NULL for these casts.
                        insertFormData.Parameters.AddWithValue("@id", (long)reader["ID"]);
                        insertFormData.Parameters.AddWithValue("@sendback", true);
                        insertFormData.Parameters.AddWithValue("@listable", true);
                        insertFormData.Parameters.AddWithValue("@name", (string)reader["name"]);
                        insertFormData.Parameters.AddWithValue("@visible", true);
                        // With revision always 1, a re-imported form that keeps its id matches an
                        // AdditionalForms row stored at revision 1, so getChangedForms reports it
                        // as unchanged.
                        insertFormData.Parameters.AddWithValue("@revision", 1); // this is here on purpose. This input file can only be one revision, irrespective of what's in it.
                        insertFormData.Parameters.AddWithValue("@type", "additional");
                        insertFormData.Parameters.AddWithValue("@abortaction", "");
                        insertFormData.Parameters.AddWithValue("@backaction", "");
                        insertFormData.Parameters.AddWithValue("@nextaction", "");
                        insertFormData.Parameters.AddWithValue("@completeaction", "[completeform]");
                        insertFormData.ExecuteNonQuery();
                    }
                }

                processdb3table(formsdb, formsdb3, "Sections");
                processdb3table(formsdb, formsdb3, "Pages");
                processdb3table(formsdb, formsdb3, "Questions");
                processdb3table(formsdb, formsdb3, "dropdowns");
            }
            catch (Exception ex)
            {
                WriteErrorLog("Error on connecting to the forms db database (" + FormsDBFile + ") : " + ex.ToString());
                return false;
            }
            finally
            {
                formsdb.Close();
                if (formsdb3 != null)
                    formsdb3.Close();
            }
            // The flag is cleared only after a successful copy; the staging file itself is left in
            // place.
            SetSystemParam("formsdbImport", "FALSE");
            return true;
        }

        private void processdb3table(SQLiteConnection formsdb, SQLiteConnection formsdb3, string tableName)
        {
            //delete existing sections
            SQLiteCommand deleteSecData = new SQLiteCommand("DELETE FROM " + tableName, formsdb);
            deleteSecData.ExecuteNonQuery();
            SQLiteCommand selectFormData = new SQLiteCommand("SELECT * FROM " + tableName, formsdb3);
            using (SQLiteDataReader reader = selectFormData.ExecuteReader())
            {
                while (reader.Read())
                {
                    SQLiteCommand insertSecData = new SQLiteCommand("INSERT INTO " + tableName, formsdb);
                    StringBuilder parameters = new StringBuilder();
                    StringBuilder values = new StringBuilder("VALUES");
                    parameters.Append("(");
                    values.Append("(");

                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        switch (reader.GetName(i)) // each table has only a few column changes. 
                        {
                            case "ID":
                                // id for android devices is _id, so the column name is different in the new FormsDB, but exactly the same
                                parameters.Append("_id");
                                parameters.Append(",");
                                values.Append("@");
                                values.Append("id");
                                values.Append(",");
                                insertSecData.Parameters.AddWithValue("@id", reader[i]);
                                break;
                            default:
                                if (reader[i] != DBNull.Value)
                                {
                                    parameters.Append(reader.GetName(i));
                                    parameters.Append(",");
                                    values.Append("@");
                                    values.Append(reader.GetName(i));
                                    values.Append(",");
                                    insertSecData.Parameters.AddWithValue("@" + reader.GetName(i), reader[i]);
                                }
                                break;
                        }
                    }
                    // Each appended column ends with a comma, so dropping the last character
                    // removes the trailing one before the closing parenthesis.
                    parameters.Remove(parameters.Length - 1, 1); //remove last comma
                    values.Remove(values.Length - 1, 1); //remove last comma
                    parameters.Append(")");
                    values.Append(")");
                    // The command was created with only INSERT INTO and the table name; the column
                    // list and VALUES clause are appended once the row has been read.
                    insertSecData.CommandText = insertSecData.CommandText + parameters.ToString() + values.ToString();
                    insertSecData.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Builds the XML for a stored form from the Additional tables. Section ids are collected,
        /// then the pages of each section and the questions of each page, flattened into lists in
        /// that order. The root comes from generateFormXML, and the dropdowns node, then Sections,
        /// Pages and Questions, are appended under it.
        /// </summary>
        private string GenerateAndroidFormXml(long _id)
        {
            List<long> sections = new List<long>();
            List<long> pages = new List<long>();
            List<long> questions = new List<long>();
            List<string> dropdowns = new List<string>();

            XmlDocument xml = new XmlDocument();

            sections = findSectionsForForm(_id);
            foreach (long secid in sections)
            {

                List<long> innerpages = new List<long>();
                innerpages.AddRange(findPagesForSection(secid));
                foreach (long id in innerpages)
                {
                    questions.AddRange(findQuestionsForPage(id));
                }
                pages.AddRange(innerpages);
            }
            xml = generateFormXML(_id);
            XmlElement sectionsnode = xml.CreateElement("Sections");
            foreach (long id in sections)
            {
                // Ids are narrowed to int because the node builders take int.
                int i = (int)id;
                // ImportNode makes a deep copy owned by xml; XmlNode.AppendChild throws when given
                // a node that belongs to a different document.
                sectionsnode.AppendChild(xml.ImportNode(generateSectionNode(i), true));
            }
            XmlElement pagesnode = xml.CreateElement("Pages");
            foreach (long id in pages)
            {
                int i = (int)id;
                pagesnode.AppendChild(xml.ImportNode(generatePageNode(i), true));
            }
            XmlElement questionsnode = xml.CreateElement("Questions");
            foreach (long id in questions)
            {
                int i = (int)id;
                questionsnode.AppendChild(xml.ImportNode(generateQuestionNode(i), true));
            }

            XmlElement dropdownsnode = xml.CreateElement("Dropdowns");
            dropdowns = findDropdownsForForm(_id);
            // The dropdowns node is attached before the three lists, so it comes first under the
            // root element.
            xml.DocumentElement.AppendChild(xml.ImportNode(generateDropdownNode(dropdowns), true));

            xml.DocumentElement.AppendChild(sectionsnode);
            xml.DocumentElement.AppendChild(pagesnode);
            xml.DocumentElement.AppendChild(questionsnode);

            return xml.OuterXml;
        }

        

        /// <summary>
        /// Rebuilds AdditionalDropdowns on mservConnection from the dropdowns table in the forms
        /// file. The stored table is emptied, then each row is inserted with only its non-NULL
        /// columns, skipping columns named anOddColumn or type. Column names are used as they are,
        /// with no ID rename as in processdb3table, so they must match AdditionalDropdowns. Returns
        /// true whenever no exception escapes.
        /// </summary>
        private bool processFormDropdowns()
        {
            bool doDebug=GetSystemParam("debugFormsGeneration")!=null?GetSystemParam("debugFormsGeneration").ToUpper()=="TRUE":false;
            using (SQLiteConnection formsdb = new SQLiteConnection("Data Source=" + FormsDBFile + ";FailIfMissing=true;"))
            {
                formsdb.Open();
                bool result = false;
                SQLiteCommand deleteFormData = new SQLiteCommand("DELETE FROM AdditionalDropdowns ", mservConnection);
                deleteFormData.ExecuteNonQuery();
                SQLiteCommand selectFormData = new SQLiteCommand("SELECT * FROM dropdowns", formsdb);
                using (SQLiteDataReader reader = selectFormData.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        SQLiteCommand insertFormData = new SQLiteCommand("INSERT INTO AdditionalDropdowns ", mservConnection);
                        StringBuilder parameters = new StringBuilder();
                        StringBuilder values = new StringBuilder("VALUES");
                        parameters.Append("(");
                        values.Append("(");

                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            switch (reader.GetName(i)) // each table has only a few column changes. 
                            {
                                case "anOddColumn":
                                case "type":
                                    // this is a column we never want to try and import. It's used for something else in another table.
                                    break;
                                default:
                                    if (reader[i] != DBNull.Value)
                                    {
                                        parameters.Append(reader.GetName(i));
                                        parameters.Append(",");
                                        values.Append("@");
                                        values.Append(reader.GetName(i));
                                        values.Append(",");
                                        insertFormData.Parameters.AddWithValue("@" + reader.GetName(i), reader[i]);
                                    }
                                    break;
                            }
                        }
                        parameters.Remove(parameters.Length - 1, 1); //remove last comma
                        values.Remove(values.Length - 1, 1); //remove last comma
                        parameters.Append(")");
                        values.Append(")");
                        insertFormData.CommandText = insertFormData.CommandText + parameters.ToString() + values.ToString();
                        // With debugFormsGeneration set to TRUE, each generated INSERT text is
                        // logged before it runs.
                        if(doDebug)WriteErrorLog(insertFormData.CommandText);
                        result = insertFormData.ExecuteNonQuery()==1;
                    }
                }
                formsdb.Close();
            }

            return true;

        }       
    }
}
