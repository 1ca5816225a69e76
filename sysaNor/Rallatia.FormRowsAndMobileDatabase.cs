/*
 * Keeps two SQLite stores: the form definition tables and a mobile database file. Form rows are
 * created one level at a time (sections, pages, questions), and each insert returns its new row id
 * so the next level can point at it. Deletes work downward: questions with their conditionals go
 * first, then pages, sections and the form. ProcessMobileRallatia copies a fixed series of tables
 * into rallatia.db3 through MobileDBTable under one transaction, then zips the file for transport.
 * CreateMobRow inserts or updates one row by its key columns, and DeleteMobileRow removes a row
 * from both SQLite and the Access connection.
 */
using sysaNor;
using System;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;
using O2S.Components.PDF4NET.PDFFile;

namespace sysaNor
{
    partial class Rallatia
    {
        /// <summary>
        /// Inserts one sections row and returns its SQLite rowid, or 0 if anything failed. The
        /// connection is opened and closed here, so it must be passed in closed. The returned id is
        /// the sectionsID that CreateFormPage needs.
        /// </summary>
        private long CreateFormSection(SQLiteConnection conn, bool mandatory, int pdfsort, string pdftype, string title, int startingamount, bool repeatable, long formsID, string name, int sort)
        {
            long rowID = 0;

            SQLiteCommand cmd = new SQLiteCommand("INSERT INTO sections (mandatory, pdfsort, pdftype, title, startingamount, repeatable, formsID, name, sort) VALUES(@mandatory, @pdfsort, @pdftype, @title, @startingamount, @repeatable, @formsID, @name, @sort);", conn);
            SQLiteTransaction SQLTrans = null;

            cmd.Parameters.AddWithValue("@mandatory", mandatory);
            cmd.Parameters.AddWithValue("@pdfsort", pdfsort);
            cmd.Parameters.AddWithValue("@pdftype", pdftype);
            cmd.Parameters.AddWithValue("@title", title);
            cmd.Parameters.AddWithValue("@startingamount", startingamount);
            cmd.Parameters.AddWithValue("@repeatable", repeatable);
            cmd.Parameters.AddWithValue("@formsID", formsID);
            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@sort", sort);

            try
            {
                // If this throws after the transaction has begun, the catch rolls it back and
                // closes the connection, so later calls can open it again.
                conn.Open();
                SQLTrans = conn.BeginTransaction();
                cmd.ExecuteNonQuery();
                // Reuses the same command on the same open connection. last_insert_rowid() then
                // reports the row just inserted, before the commit and close.
                cmd.CommandText = "SELECT last_insert_rowid()";
                SQLiteDataReader tempReader = cmd.ExecuteReader();
                while (tempReader.Read())
                {
                    rowID = (long)tempReader[0];
                }
                // The commit runs while the reader from the previous line is still unclosed.
                SQLTrans.Commit();
                conn.Close();
            }
            catch (Exception e)
            {
                // The log holds the CommandText at the failure point. That is either the INSERT or
                // the SELECT, depending on which step threw.
                WriteErrorLog("CreateFormSection:" + cmd.CommandText + "\r\n" + e.ToString());
                if (SQLTrans != null)
                    SQLTrans.Rollback();
                conn.Close();
            }

            // rowID stays 0 on failure. SQLite rowids are normally positive, so 0 tells the caller
            // that no id was read.
            return rowID;
        }

        /// <summary>
        /// Inserts one pages row under the given sectionsID and returns its rowid, or 0 on failure.
        /// It opens, commits and closes just as CreateFormSection does. The id it returns is the
        /// pagesID for CreateFormQuestion.
        /// </summary>
        private long CreateFormPage(SQLiteConnection conn, string name, long sectionsID, int sort)
        {
            long rowID = 0;

            SQLiteCommand cmd = new SQLiteCommand("INSERT INTO pages (name,sectionsID,sort) VALUES(@name,@sectionsID,@sort);", conn);
            SQLiteTransaction SQLTrans = null;

            cmd.Parameters.AddWithValue("@name", name);
            cmd.Parameters.AddWithValue("@sectionsID", sectionsID);
            cmd.Parameters.AddWithValue("@sort", sort);

            try
            {
                conn.Open();
                SQLTrans = conn.BeginTransaction();
                cmd.ExecuteNonQuery();
                // The @ parameters stay attached after the text switches to the rowid query. They
                // are ignored because that query has no placeholders.
                cmd.CommandText = "SELECT last_insert_rowid()";
                SQLiteDataReader tempReader = cmd.ExecuteReader();
                while (tempReader.Read())
                {
                    rowID = (long)tempReader[0];
                }
                SQLTrans.Commit();
                conn.Close();
            }
            catch (Exception e)
            {
                WriteErrorLog("CreateFormPage:" + cmd.CommandText + "\r\n" + e.ToString());
                if (SQLTrans != null)
                    SQLTrans.Rollback();
                conn.Close();
            }

            return rowID;
        }

        /// <summary>
        /// Inserts one questions row linked to pagesID and returns its rowid, or 0 on failure. The
        /// text argument fills the text column and pdf fills the pdf column. Each call runs in its
        /// own transaction, so a set of questions is not atomic as a group.
        /// </summary>
        private long CreateFormQuestion(SQLiteConnection conn, bool readOnly, int lines, string dropdownname, int labelwidth, string type, long pagesID, string text, string defaultanswer, int sort, string pdf)
        {
            long rowID = 0;

            SQLiteCommand cmd = new SQLiteCommand("INSERT INTO questions (readonly, lines, dropdownname, labelwidth, type, pagesID,text, defaultanswer, sort, pdf) VALUES(@readonly, @lines, @dropdownname, @labelwidth, @type, @pagesID, @text, @defaultanswer, @sort, @pdf);", conn);
            SQLiteTransaction SQLTrans = null;

            cmd.Parameters.AddWithValue("@readonly", readOnly);
            cmd.Parameters.AddWithValue("@lines", lines);
            cmd.Parameters.AddWithValue("@dropdownname", dropdownname);
            cmd.Parameters.AddWithValue("@labelwidth", labelwidth);
            cmd.Parameters.AddWithValue("@type", type);
            cmd.Parameters.AddWithValue("@pagesID", pagesID);
            cmd.Parameters.AddWithValue("@text", text);
            cmd.Parameters.AddWithValue("@defaultanswer", defaultanswer);
            cmd.Parameters.AddWithValue("@sort", sort);
            cmd.Parameters.AddWithValue("@pdf", pdf);

            try
            {
                conn.Open();
                SQLTrans = conn.BeginTransaction();
                cmd.ExecuteNonQuery();
                cmd.CommandText = "SELECT last_insert_rowid()";
                SQLiteDataReader tempReader = cmd.ExecuteReader();
                while (tempReader.Read())
                {
                    rowID = (long)tempReader[0];
                }
                SQLTrans.Commit();
                conn.Close();
            }
            catch (Exception e)
            {
                WriteErrorLog("CreateFormQuestion:" + cmd.CommandText + "\r\n" + e.ToString());
                if (SQLTrans != null)
                    SQLTrans.Rollback();
                conn.Close();
            }

            return rowID;
        }

        /// <summary>
        /// Deletes a question's conditionals first and then the question itself. The connection is
        /// opened and closed here, and no transaction is used, so a failure between the two deletes
        /// leaves the conditionals gone.
        /// </summary>
        private void DeleteFormQuestion(SQLiteConnection conn, long ID)
        {
            SQLiteCommand cmd = new SQLiteCommand("DELETE FROM conditionals WHERE questionsID = @ID;", conn);
            cmd.Parameters.AddWithValue("@ID", ID);
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
                // Only the text changes, and @ID stays bound, so the same id drives both deletes.
                cmd.CommandText = "DELETE FROM questions WHERE ID = @ID";
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception e)
            {
                WriteErrorLog("DeleteFormQuestion:" + cmd.CommandText + "\r\n" + e.ToString());
                conn.Close();
            }
        }

        private void DeleteFormPage(SQLiteConnection conn, long ID)
        {
            // DbDataAdapter.Fill opens a closed connection and closes it again afterward. The
            // connection is therefore closed once more when DeleteFormQuestion opens it.
            SQLiteCommand cmd = new SQLiteCommand("select * from questions where pagesID = @ID", conn);
            cmd.Parameters.AddWithValue("@ID", ID);
            SQLiteDataAdapter temp1QADapter = new SQLiteDataAdapter(cmd);
            DataSet QAQuerySet = new DataSet();
            temp1QADapter.Fill(QAQuerySet);
            // Each child question is deleted in its own open/close cycle before the page row goes.
            // Errors inside DeleteFormQuestion are only logged, so the page is deleted even when a
            // question delete failed.
            foreach (DataRow dataRow in QAQuerySet.Tables[0].Rows)
            {
                DeleteFormQuestion(conn, (Int64)dataRow["ID"]);
            }

            // A new command is built here so the page delete does not carry the select text.
            cmd = new SQLiteCommand("DELETE FROM pages WHERE ID = @ID", conn);
            cmd.Parameters.AddWithValue("@ID", ID);
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception e)
            {
                WriteErrorLog("DeleteFormPage:" + cmd.CommandText + "\r\n" + e.ToString());
                conn.Close();
            }

        }

        /// <summary>
        /// Deletes a section by first deleting every page whose sectionsID matches, each with its
        /// questions. The section row is removed last.
        /// </summary>
        private void DeleteFormSection(SQLiteConnection conn, long ID)
        {
            SQLiteCommand cmd = new SQLiteCommand("select * from pages where sectionsID = @ID", conn);
            cmd.Parameters.AddWithValue("@ID", ID);
            SQLiteDataAdapter temp1QADapter = new SQLiteDataAdapter(cmd);
            DataSet QAQuerySet = new DataSet();
            temp1QADapter.Fill(QAQuerySet);
            foreach (DataRow dataRow in QAQuerySet.Tables[0].Rows)
            {
                DeleteFormPage(conn, (Int64)dataRow["ID"]);
            }

            cmd = new SQLiteCommand("DELETE FROM sections WHERE ID = @ID", conn);
            cmd.Parameters.AddWithValue("@ID", ID);
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception e)
            {
                WriteErrorLog("DeleteFormSection:" + cmd.CommandText + "\r\n" + e.ToString());
                conn.Close();
            }

        }

        /// <summary>
        /// Removes a whole form from the top down: sections, then their pages, then questions and
        /// conditionals. The forms row goes last. Every level is committed separately with no
        /// overall transaction, so an error partway through leaves the deeper rows already deleted.
        /// </summary>
        private void DeleteForm(SQLiteConnection conn, long ID)
        {
            SQLiteCommand cmd = new SQLiteCommand("select * from sections where formsID = @ID", conn);
            cmd.Parameters.AddWithValue("@ID", ID);
            SQLiteDataAdapter temp1QADapter = new SQLiteDataAdapter(cmd);
            DataSet QAQuerySet = new DataSet();
            temp1QADapter.Fill(QAQuerySet);
            foreach (DataRow dataRow in QAQuerySet.Tables[0].Rows)
            {
                DeleteFormSection(conn, (Int64)dataRow["ID"]);
            }

            cmd = new SQLiteCommand("DELETE FROM forms WHERE ID = @ID;", conn);
            cmd.Parameters.AddWithValue("@ID", ID);
            try
            {
                conn.Open();
                cmd.ExecuteNonQuery();
                conn.Close();
            }
            catch (Exception e)
            {
                WriteErrorLog("DeleteForm:" + cmd.CommandText + "\r\n" + e.ToString());
                conn.Close();
            }
        }

        /// <summary>
        /// Fills rallatia.db3 from the tables handled by MobileDBTable and returns true once the
        /// copy step ends, even if the commit or the zip later failed. With buildDB it rebuilds
        /// from the empty template. With forceUpload the zip is made even when no table reported a
        /// change.
        /// </summary>
        public bool ProcessMobileRallatia(bool buildDB, bool forceUpload)
        {
            SQLiteConnection mConnection = null;
            // The db folder is found from installDir by string concatenation. For example,
            // installDir "C:\\app\\bin\\" gives "C:\\app\\bin\\..\\db\\rallatia.db3".
            string mobileRallatia = installDir + "..\\db\\rallatia.db3";
            string mobileRallatiaTransport = mobileRallatia + ".zip";
            string mobileRallatiaEmpty = installDir + "..\\db\\emptyrallatia.db3";
            bool fileChanged = false;
            string updateFlagClause = "";
            if (buildDB)
            {
                if (File.Exists(mobileRallatia))
                {
                    File.Delete(mobileRallatia);
                }
                // The extra condition text is passed to each MobileDBTable call. On a rebuild it
                // widens the row choice to rows whose M_UpdateFlag is empty, a single space or
                // NULL.
                updateFlagClause = " OR M_UpdateFlag = '' OR M_UpdateFlag IS NULL OR M_UpdateFlag = ' '";
            }
            // A missing mobile file, whether just deleted or never built, is recreated from
            // emptyrallatia.db3. With no template the method returns false before touching
            // anything.
            if (!File.Exists(mobileRallatia))
            {
                if (!File.Exists(mobileRallatiaEmpty))
                {
                    return false;
                }
                File.Copy(mobileRallatiaEmpty, mobileRallatia);
            }
            try
            {
                // Building the connection object only parses the connection string. The file
                // itself is opened in the next block.
                mConnection = new SQLiteConnection("Data Source=" + mobileRallatia + ";");


            }
            catch (Exception ee)
            {
                WriteErrorLog("Error on connecting to the database: " + ee.Message);
                return false;
            }

            // All table copies share one transaction, committed once at the end. An early return
            // rolls back the writes made so far and closes the connection first.
            SQLiteTransaction SQLTrans;
            try
            {
                mConnection.Open();
                SQLTrans = mConnection.BeginTransaction();
            }
            catch (Exception pu)
            {
                WriteErrorLog("Error on opening rallatia.db3: " + pu.Message);
                return false;
            }


            // changed holds one table's result, while fileChanged latches true once any table
            // reports a change. Later tables that return false therefore cannot clear it.
            bool changed;

            try
            {
                // ADD/UPDATE Site Assets **********************************************************************
                string[] tempStrings = { "M_SiteAssetCode" };
                changed = MobileDBTable(mConnection, "tblSiteAsset", tempStrings, updateFlagClause);
                if (!fileChanged) fileChanged = changed;
            }
            catch (Exception tblSiteAssetProblem)
            {
                WriteErrorLog("ProcessMobileRallatia: tblSiteAsset:" + tblSiteAssetProblem.ToString());
                SQLTrans.Rollback();
                mConnection.Close();
                return false;
            }


            try
            {
                // ADD/UPDATE Sites **********************************************************************
                string[] tempStrings = { "M_SiteKey" };
                changed = MobileDBTable(mConnection, "tblSite", tempStrings, updateFlagClause);
                if (!fileChanged) fileChanged = changed;
            }
            catch (Exception sitesProblem)
            {
                WriteErrorLog("ProcessMobileRallatia: Sites:" + sitesProblem.ToString());
                SQLTrans.Rollback();
                mConnection.Close();
                return false;
            }

            try
            {
                // ADD/UPDATE tblAssetCheck **********************************************************************
                string[] tempStrings = { "M_ModelKey", "M_CheckKey" };
                changed = MobileDBTable(mConnection, "tblAssetCheck", tempStrings, updateFlagClause);
                if (!fileChanged) fileChanged = changed;
            }
            catch (Exception tblAssetCheckProblem)
            {
                WriteErrorLog("ProcessMobileRallatia: tblSiteAsset:" + tblAssetCheckProblem.ToString());
                SQLTrans.Rollback();
                mConnection.Close();
                return false;
            }

            try
            {
                // ADD/UPDATE Assets **********************************************************************
                string[] tempStrings = { "M_ModelKey" };
                changed = MobileDBTable(mConnection, "tblAsset", tempStrings, updateFlagClause);
                if (!fileChanged) fileChanged = changed;
            }
            catch (Exception assetProblem)
            {
                // A failure on tblAsset is only logged: nothing is rolled back and processing
                // moves on to tblAssetMake. This makes it the one table whose error does not end
                // the run.
                WriteErrorLog("ProcessMobileRallatia: assets: " + assetProblem.ToString());
            }

            try
            {
                // ADD/UPDATE Asset Makes **********************************************************************
                string[] tempStrings = { "M_MakeCode" };
                changed = MobileDBTable(mConnection, "tblAssetMake", tempStrings, updateFlagClause);
                if (!fileChanged) fileChanged = changed;
            }
            catch (Exception assetMakeProblem)
            {
                WriteErrorLog("ProcessMobileRallatia: Asset makes:" + assetMakeProblem.ToString());
                SQLTrans.Rollback();
                mConnection.Close();
                return false;
            }

            try
            {
                // ADD/UPDATE Parts **********************************************************************
                string[] tempStrings = { "M_PartKey" };
                changed = MobileDBTable(mConnection, "tblPart", tempStrings, updateFlagClause);
                if (!fileChanged) fileChanged = changed;
            }
            catch (Exception partsProblem)
            {
                WriteErrorLog("ProcessMobileRallatia: Parts:" + partsProblem.ToString());
                SQLTrans.Rollback();
                mConnection.Close();
                return false;
            }

            try
            {
                // ADD/UPDATE Part Makes **********************************************************************
                string[] tempStrings = { "M_MakeCode" };
                changed = MobileDBTable(mConnection, "tblPartMake", tempStrings, updateFlagClause);
                if (!fileChanged) fileChanged = changed;
            }
            catch (Exception partMakeProblem)
            {
                WriteErrorLog("ProcessMobileRallatia: Part makes:" + partMakeProblem.ToString());
                SQLTrans.Rollback();
                mConnection.Close();
                return false;
            }

            try
            {
                // Everything written by the table steps becomes permanent only here. A commit
                // failure is logged, but the method still goes on to zip and returns true.
                SQLTrans.Commit();
                mConnection.Close();
            }
            catch (Exception tt)
            {
                WriteErrorLog("ProcessMobileRallatia: Error on closing rallatia.db3: " + tt.ToString());
            }
            if (fileChanged || forceUpload)
            {
                WriteErrorLog("ProcessMobileRallatia: Mobile database changed - creating zip file");
                try
                {
                    // Any earlier zip is deleted so the archive holds only the freshly committed
                    // database file.
                    if (File.Exists(mobileRallatiaTransport))
                    {
                        File.Delete(mobileRallatiaTransport);
                    }

                    EACompression.ZipArchive zipFile = new EACompression.ZipArchive("YOUR-EACOMPRESSION-LICENSE-KEY");
                    zipFile.Create(mobileRallatiaTransport, true);

                    // The zip step runs after the connection is closed, so the archive holds the
                    // committed file. A failure here is only logged and does not change the return
                    // value.
                    zipFile.AddFile(mobileRallatia, String.Empty, String.Empty);
                }
                catch (Exception ff)
                {
                    WriteErrorLog("ProcessMobileRallatia: create zip file:" + ff.ToString());
                }
            }


            return true;
        }


        /// <summary>
        /// Inserts dataRow into tableName when no row matches keyNames, and otherwise updates the
        /// non-key columns of the match. Connection c must already be open and is left open. It
        /// returns false only when the write itself throws.
        /// </summary>
        private bool CreateMobRow(SQLiteConnection c, string tableName, string[] keyNames, string[] columnNames, DataRow dataRow)
        {
            if (tableName.Equals("tblAssetCheck"))
            {
                // Only check type "1" rows are rewritten. Their description is reordered from
                // "name (x) more" to "name - more (x)", e.g. "Valve (A) left" becomes "Valve -
                // left (A)". The rewrite happens only when a ")" follows the first "(" and the
                // label does not start with it.
                if (((String)dataRow["M_CheckType"]).Equals("1"))
                {
                    String label = (String)dataRow["M_Description"];
                    int s = label.IndexOf("(");
                    int f = label.IndexOf(")");
                    if (s > 0 && f > s)
                    {
                        // In the example above, s is 6 and f is 8. q is "Valve", p is "(A)" and m
                        // is "left". Substring(0, s - 1) drops the character just before "(",
                        // which is taken to be a space.
                        String q = label.Substring(0, s - 1);
                        String p = label.Substring(s, f - s + 1).Trim();
                        string m = label.Substring(f + 1).Trim();
                        label = q + " - " + m + " " + p;
                        dataRow["M_Description"] = label;
                    }
                }
            }

            bool alreadyExists = false;
            SQLiteDataReader tempReader = null;
            try
            {
                // The SQL ends in "WHERE ", and the helper appends the key conditions and their
                // values taken from dataRow.
                SQLiteCommand check1Command = new SQLiteCommand("SELECT * FROM " + tableName + " WHERE ", c);
                check1Command = AddKeyFieldsWhereClauseWithParameters(check1Command, keyNames, dataRow);
                tempReader = check1Command.ExecuteReader();
                while (tempReader.Read())
                {
                    alreadyExists = true;
                }

            }
            catch (Exception ex)
            {
                // If the lookup throws, alreadyExists stays false and an INSERT is tried instead
                // of an UPDATE.
                WriteErrorLog("CreateMobRow: find row:" + ex.ToString());
            }
            finally
            {
                if (tempReader != null)
                {
                    tempReader.Close();
                }
            }

            SQLiteCommand cmd = new SQLiteCommand();
            try
            {
                cmd.Connection = c;
                if (!alreadyExists)
                {
                    // The INSERT names every column and binds a parameter of the same name. For
                    // example, columns {a,b,c} give "INSERT INTO t (a,b,c) VALUES (@a,@b,@c)".
                    cmd.CommandText = "INSERT INTO " + tableName + " (";
                    for (int x = 0; x < columnNames.Length; x++)
                    {
                        if (x != (columnNames.Length - 1))
                        {
                            cmd.CommandText += columnNames[x] + ",";
                        }
                        else
                        {
                            cmd.CommandText += columnNames[x];
                        }
                    }
                    cmd.CommandText += ") VALUES (";
                    for (int x = 0; x < columnNames.Length; x++)
                    {
                        if (x != (columnNames.Length - 1))
                        {
                            cmd.CommandText += "@" + columnNames[x] + ",";
                        }
                        else
                        {
                            cmd.CommandText += "@" + columnNames[x];
                        }
                    }

                    cmd.CommandText += ")";
                }
                else
                {
                    // The SET list leaves out key columns, and the keys appear only in the WHERE
                    // clause built from keyNames and the row.
                    cmd.CommandText = "UPDATE " + tableName + " SET ";
                    for (int x = 0; x < columnNames.Length; x++)
                    {
                        if (!keyNames.Contains(columnNames[x]))
                        {
                            if (x != (columnNames.Length - 1))
                            {
                                cmd.CommandText += columnNames[x] + "=@" + columnNames[x] + ",";
                            }
                            else
                            {
                                cmd.CommandText += columnNames[x] + "=@" + columnNames[x];
                            }
                        }
                    }

                    cmd.CommandText += " WHERE ";
                    cmd = AddKeyFieldsWhereClauseWithParameters(cmd, keyNames, dataRow);
                }


                foreach (string colName in columnNames)
                {
                    // On an update the key columns get no parameter here, because the SET list
                    // omits them and the WHERE helper is given the keys.
                    if (alreadyExists && keyNames.Contains(colName)) continue;
                    try
                    {
                        // DateTime columns are stored as "dd/MM/yyyy" text, so 3 March 2024 is
                        // written as "03/03/2024".
                        if (dataRow.Table.Columns[colName].DataType.ToString() == "System.DateTime")
                        {
                            DateTime mydt = (DateTime)dataRow[colName];
                            cmd.Parameters.AddWithValue("@" + colName, mydt.ToString("dd/MM/yyyy"));
                        }
                        else
                            cmd.Parameters.AddWithValue("@" + colName, formatXMLString((string)dataRow[colName]));
                    }
                    catch (Exception)
                    {
                        // Reached when the cast fails, for example on DBNull or a numeric column.
                        // The raw value is then bound unchanged.
                        cmd.Parameters.AddWithValue("@" + colName, dataRow[colName]);
                    }
                }
                cmd.ExecuteNonQuery();
            }
            catch (Exception e)
            {
                WriteErrorLog("CreateMobRow: CommandText=" + cmd.CommandText + " exception=" + e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes the rows matching keyNames from tableName in the SQLite database and then from
        /// the same-named table over accessConnection. Neither connection is opened here, and
        /// ExecuteNonQuery needs an open connection, so callers must open both first. If the SQLite
        /// delete throws, the Access delete is skipped and false is returned.
        /// </summary>
        private bool DeleteMobileRow(SQLiteConnection c, string tableName, string[] keyNames, DataRow row)
        {
            try
            {
                SQLiteCommand cmd = new SQLiteCommand("DELETE FROM " + tableName + " WHERE ", c);
                cmd = AddKeyFieldsWhereClauseWithParameters(cmd, keyNames, row);
                cmd.ExecuteNonQuery();


                OleDbCommand cmdAccess = new OleDbCommand("DELETE FROM " + tableName + " WHERE ", accessConnection);
                // The same helper is called with an OleDbCommand, so the key conditions are built
                // the same way for Access.
                cmdAccess = AddKeyFieldsWhereClauseWithParameters(cmdAccess, keyNames, row);
                cmdAccess.ExecuteNonQuery();

            }
            catch (Exception e)
            {
                WriteErrorLog("DeleteMobileRow:" + e.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes the tblPart rows whose M_PartKey equals M_Code, on a connection that must
        /// already be open. An execution error is logged, and the method returns true in every case
        /// that reaches the end.
        /// </summary>
        private bool DeleteMobPart(SQLiteConnection c, int M_Code)
        {
            try
            {
                SQLiteCommand cmd = new SQLiteCommand("delete from tblPart where M_PartKey = @M_Code", c);
                SQLiteParameter p0 = cmd.Parameters.AddWithValue("@M_Code", M_Code);

                try
                {
                    cmd.ExecuteNonQuery();
                }
                catch (Exception e)
                {
                    WriteErrorLog(e.ToString());
                };
            }
            finally { }

            return true;
        }

    }
}
