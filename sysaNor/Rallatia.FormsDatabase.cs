/*
 * Copies one form definition, with its sections, pages and questions, from a separate SQLite forms
 * database into the Additional* tables on mservConnection, builds an XML message from the copied
 * rows and queues that message to every enabled user. processNewForm walks the tree form →
 * sections → pages → questions on the forms database. It copies each row with a put*InDB method
 * and then reads it back with a generate*Node method, so each copy must happen before its XML is
 * built. deleteForm removes the same rows from the Additional* tables, children before parents,
 * and queues a DELETEFORM message. ProcessBuildFormsDB creates an empty forms database file once,
 * guarded by a system parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Linq;
using System.Xml.XPath;
using System.IO;
using System.ServiceProcess;
using System.Web.Security;
using System.Web;
using System.Configuration.Install;
using System.Net.Mail;
using System.Data.SQLite;


namespace sysaNor
{
    partial class Rallatia
    {
        /// <summary>
        /// Publishes form _id to all enabled users and returns true whenever it completes; any
        /// exception from the database or the queue propagates to the caller. On the first call,
        /// while AdditionalForms is not yet "yes", each enabled user is first queued a setup
        /// message. The form, its sections, pages and questions are then copied into the
        /// Additional* tables, and one FORMUPDATE document built from those copies is queued to
        /// every enabled user.
        /// </summary>
        private bool processNewForm(long _id)
        {
            //check whether we are doing added forms yes / no
            //"AdditionalForms" will hold the info (yes / no)

            string formInitial= this.GetSystemParam("AdditionalForms");
            // A null value and any text other than exactly lower-case "yes" both lead into the
            // one-time setup branch.
            if (formInitial == null || (formInitial != null && !formInitial.Equals("yes"))) 
            {
                DataSet ds = new DataSet();
                SQLiteCommand sc = new SQLiteCommand("SELECT iUserID FROM MUser WHERE lEnabled = 1", mservConnection);
                SQLiteDataAdapter adapt = new SQLiteDataAdapter(sc);
                adapt.Fill(ds, "MUser");
                // The flag is set before any message is queued. If queuing throws part way
                // through, the flag is already "yes", so a later call does not queue the setup
                // messages again.
                this.SetSystemParam("AdditionalForms", "yes");
                foreach (DataRow dr in ds.Tables[0].Rows)
	            {
		            // The unbox must name the exact boxed type, so the value is unboxed as long
		            // and then narrowed to int. A boxed value of any other type would throw
		            // InvalidCastException.
		            int iID = (int)(long)dr["iUserID"];
                    // GenerateSetupXML is called with each user's id, so every user receives XML
                    // built for that id rather than one shared document.
                    this.saveOutQMessage(iID, this.GenerateSetupXML(iID));
	            }
            }

            /// for debug printing, get the setting for debug
            bool debug = this.GetSystemParam("debugFormsGeneration") != null ? this.GetSystemParam("debugFormsGeneration").ToUpper() == "TRUE" : false;

            // These flat lists keep the tree order. Each section's questions are added page by
            // page, and the section's pages are appended after them. Example: section 3 with pages
            // 10 and 11 gives Pages [10,11] and Questions holding page 10's ids followed by page
            // 11's.
            List<long> Sections = new List<long>();
            List<long> Pages = new List<long>();
            List<long> Questions = new List<long>();
            List<string> dropdownnames = new List<string>();
            XmlDocument doc = new XmlDocument();
            // With FailIfMissing=true, Open throws when FormsDBFile does not exist, instead of
            // creating an empty database that would yield no sections.
            using (SQLiteConnection sqlite = new SQLiteConnection("Data Source=" + FormsDBFile + ";FailIfMissing=true;"))
            {
                sqlite.Open();
                // The overloads that take sqlite read from the forms database. deleteForm calls
                // the overloads without a connection.
                Sections = findSectionsForForm(_id, sqlite); //get all the sections
                foreach (long _section in Sections)
	            {                    
                    List<long> tempPages = new List<long>();
                    // The pages go into a temporary list first so that the questions of exactly
                    // this section's pages can be gathered before the pages join the flat list.
                    tempPages.AddRange(findPagesForSection(_section, sqlite));
                    foreach (long _page in tempPages)
	                {
                        Questions.AddRange(findQuestionsForPage(_page, sqlite));
	                }
                    Pages.AddRange(tempPages);
	            }              
                // Writes one log entry listing the ids found. Example: sections 3 and 7, pages 10
                // and 11, questions 40 and 41 give "Sections: 3,7", "Pages: 10,11" and "Questions:
                // 40,41" on separate lines.
                if (debug)
                {
                    StringBuilder info = new StringBuilder("Form data found in SQLite\r\n");
                    info.Append("Sections: ");
                    foreach (long sec in Sections)
                    {
                        int id = (int)sec;
                        info.Append(id);
                        info.Append(",");
                    }
                    // This drops the trailing comma. If the list is empty, it drops the space
                    // after "Sections:" instead, so the label stays with no ids.
                    info.Remove(info.Length - 1, 1);
                    info.Append("\r\n");
                    info.Append("Pages: ");
                    foreach (long sec in Pages)
                    {
                        int id = (int)sec;
                        info.Append(id);
                        info.Append(",");
                    }
                    info.Remove(info.Length - 1, 1);
                    info.Append("\r\n");
                    info.Append("Questions: ");
                    foreach (long sec in Questions)
                    {
                        int id = (int)sec;
                        info.Append(id);
                        info.Append(",");
                    }
                    info.Remove(info.Length - 1, 1);
                    WriteErrorLog(info.ToString());
                }
                // The form row must be copied into AdditionalForms before generateFormXML runs,
                // because that method reads only AdditionalForms. Without the copy, the Form
                // element would carry no attributes from this form.
                putFormInDB(_id, sqlite);               
            
                // This replaces the empty document created above with a <data type="FORMUPDATE">
                // root that already holds the Form element. The Sections, Pages and Questions
                // containers below are created in this document so they can be appended to its
                // root.
                doc = generateFormXML(_id);
                
                XmlElement sectionsNode = doc.CreateElement("Sections");
                foreach (long _section in Sections)
                {
                    int id = (int)_section;
                     // sectionDifferences returns an empty list in every case, so every section
                     // found is copied and added to the message.
                     if(sectionDifferences(id, id, sqlite).Count == 0) {
                         // The copy comes first because generateSectionNode reads the section from
                         // AdditionalSections. Without the copy it would return a Section element
                         // with no attributes.
                         putSectionInDB(id, sqlite);
                         // generateSectionNode returns a node owned by its own XmlDocument.
                         // AppendChild throws ArgumentException for a node from another document,
                         // so a deep copy is imported into doc first.
                         sectionsNode.AppendChild(doc.ImportNode(generateSectionNode(id), true));                        
                     }
                }

                XmlElement pagesNodes = doc.CreateElement("Pages");
                foreach (long _page in Pages)
                {
                    int id = (int)_page;
                    // Same rule as for sections: the empty differences list lets every page
                    // through, and the copy must come before generatePageNode reads it back.
                    if (pageDifferences(id, id, sqlite).Count == 0)
                    {
                        putPageInDB(id, sqlite);
                        pagesNodes.AppendChild(doc.ImportNode(generatePageNode(id), true));
                    }
                }
                XmlElement Questionsnodes = doc.CreateElement("Questions");
                foreach (long _question in Questions)
                {
                    int id = (int)_question;
                    // Questions follow the same copy-then-read-back order. generateQuestionNode
                    // also trims every value it writes.
                    if (questionDifferences(id, id, sqlite).Count==0)
                    {                        
                        this.putQuestionInDB(id, sqlite);
                        Questionsnodes.AppendChild(doc.ImportNode(generateQuestionNode(id), true));
                    }
                }
           
                // The remaining steps read through mservConnection, so the forms database is no
                // longer needed. The using block would also dispose sqlite if an exception were
                // thrown earlier.
                sqlite.Close();
                // The final message is <data type="FORMUPDATE"> holding Form, Sections, Pages,
                // Questions and Dropdowns, in that order. The containers are appended even when
                // they are empty.
                doc.DocumentElement.AppendChild(sectionsNode);
                doc.DocumentElement.AppendChild(pagesNodes);
                doc.DocumentElement.AppendChild(Questionsnodes);
                dropdownnames = findDropdownsForForm(_id);
                // generateDropdownNode builds its Dropdowns element in a separate document, so the
                // result is imported the same way as the other nodes.
                doc.DocumentElement.AppendChild(doc.ImportNode(generateDropdownNode(dropdownnames), true));
 
            }
            if(debug)
                this.WriteErrorLog("Forms XML looks like\r\n" + doc.OuterXml);

            // The document is queued once per enabled user. A user enabled after this call does
            // not receive it.
            sendToAllAndroidUsers(doc);   
            //send to all users

            return true;
        }
        
        /// <summary>
        /// remove form from all handsets, has to update the local DB and send the delete message to all users
        /// </summary>
        /// <param name="_id"></param>
        /// <returns></returns>
        private bool deleteForm(long _id)
        {
            /// for debug printing, get the setting for debug
            bool debug = this.GetSystemParam("debugFormsGeneration") != null ? this.GetSystemParam("debugFormsGeneration").ToUpper() == "TRUE" : false;

            List<long> Sections = new List<long>();
            List<long> Pages = new List<long>();
            List<long> Questions = new List<long>();
            XmlDocument doc = new XmlDocument();
            // The message sent to devices carries only the form id. Devices are expected to remove
            // the sections, pages and questions themselves; none of those ids is added to doc.
            doc = generateDeleteFormXML(_id);
            // These overloads take no connection, unlike the ones processNewForm uses with the
            // forms database. The tree is walked in the same order to collect the ids to remove.
            Sections = findSectionsForForm(_id); //get all the sections
            foreach (long _section in Sections)
            {
                List<long> tempPages = new List<long>();
                tempPages.AddRange(findPagesForSection(_section));
                foreach (long _page in tempPages)
                {
                    Questions.AddRange(findQuestionsForPage(_page));
                }
                Pages.AddRange(tempPages);
            }

            XmlElement qNode = doc.CreateElement("Questions");
            // Rows are removed from the bottom up: questions, then pages, then sections, then the
            // form. No child row is left pointing at a parent that is already gone. The boolean
            // results are ignored, so a row that is already missing does not stop the delete.
            foreach (long _q in Questions)
            {
                deleteQuestionFromDB(_q);            
            }

            XmlElement pageELements = doc.CreateElement("Pages");
            foreach (long _page in Pages)
            {
                deletePageFromDB(_page);
            }

            XmlElement sectionELements = doc.CreateElement("Sections");
            foreach (long _section in Sections)
            {
                int id = (int)_section;
                deleteSectionFromDB(id);  
            }

            // The form row goes last, after all its children, and the delete message is queued
            // only after every delete call has run.
            deleteFormFromDB(_id);
            sendToAllAndroidUsers(doc);
            return true;

        }

        /// <summary>
        /// Reads the ids of users with lEnabled = 1 from MUser and queues message's XML text for
        /// each one. With no enabled users, nothing is queued and no error is raised.
        /// </summary>
        private void sendToAllAndroidUsers(XmlDocument message)
        {
            DataSet ds = new DataSet();
            SQLiteCommand sc = new SQLiteCommand("SELECT iUserID FROM MUser WHERE lEnabled = 1", this.mservConnection);
            SQLiteDataAdapter adapt = new SQLiteDataAdapter(sc);
            adapt.Fill(ds, "MUser");
            foreach (DataRow dr in ds.Tables[0].Rows)
            {
                // As in processNewForm, the boxed id is unboxed as long and then narrowed to int.
                int iID = (int)(long)dr["iUserID"];
                // OuterXml is serialized again on each pass, so every user receives the same text
                // of the document as it stands at this call.
                this.saveOutQMessage(iID, message.OuterXml);
            }
        }

        #region removeItemsFromDevice
        /// <summary>
        /// Each delete method in this region removes the row with _id from one Additional* table.
        /// It returns true only when exactly one row was removed, and false when the row was
        /// already absent.
        /// </summary>
        private bool deleteQuestionFromDB(long _id)
        {
            SQLiteCommand comm = new SQLiteCommand("DELETE FROM AdditionalQuestions WHERE _id = @id", this.mservConnection);
            comm.Parameters.AddWithValue("@id", _id);
            return comm.ExecuteNonQuery() == 1;
        }

        private bool deletePageFromDB(long _id)
        {
            SQLiteCommand comm = new SQLiteCommand("DELETE FROM AdditionalPages WHERE _id = @id", this.mservConnection);
            comm.Parameters.AddWithValue("@id", _id);
            return comm.ExecuteNonQuery() == 1;
        }

        private bool deleteSectionFromDB(long _id)
        {
            SQLiteCommand comm = new SQLiteCommand("DELETE FROM AdditionalSections WHERE _id = @id", this.mservConnection);
            comm.Parameters.AddWithValue("@id", _id);
            return comm.ExecuteNonQuery() == 1;
        }

        private bool deleteFormFromDB(long _id)
        {
            SQLiteCommand comm = new SQLiteCommand("DELETE FROM AdditionalForms WHERE _id = @id", this.mservConnection);
            comm.Parameters.AddWithValue("@id", _id);
            return comm.ExecuteNonQuery() == 1;
        }

        #endregion

        #region additionngItemsToDevice
    
        /// <summary>
        /// Copies the forms row with _id from the forms database (con) into AdditionalForms on
        /// mservConnection. It skips the columns anOddColumn and type, and any column whose value
        /// is null. It returns whether the last inserted row affected one row, and false when no
        /// source row exists.
        /// </summary>
        private bool putFormInDB(long _id, SQLiteConnection con)
        {   
            bool debug = this.GetSystemParam("debugFormsGeneration") != null ? this.GetSystemParam("debugFormsGeneration").ToUpper() == "TRUE" : false;
            bool success = false;
            SQLiteCommand select = new SQLiteCommand("SELECT * FROM forms WHERE _id = @id", con);
            select.Parameters.AddWithValue("@id", _id);
            using (SQLiteDataReader reader = select.ExecuteReader())
            {
                // The reader stays open on con while each insert runs on mservConnection. The two
                // connections are separate, so both can be in use at once.
                while (reader.Read())
                {
                    // The command text is completed only after the loop below, once the column
                    // list is known. Until then it holds just the table name.
                    SQLiteCommand insert = new SQLiteCommand("INSERT INTO AdditionalForms ", this.mservConnection);
                    StringBuilder commText = new StringBuilder();
                    StringBuilder Valuestext = new StringBuilder("VALUES");
                    commText.Append("(");
                    Valuestext.Append("(");
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        switch (reader.GetName(i))
                        {
                            // Listed column names fall through to break, so they never appear in
                            // the insert. Any other name is copied.
                            case "anOddColumn" :
                            case "type":
                                break;                           
                            default:
                                // A null column is left out of both lists, so the target column
                                // receives its own default rather than an explicit NULL.
                                if (reader[i] != DBNull.Value)
                                {
                                    commText.Append(reader.GetName(i));
                                    commText.Append(",");
                                    Valuestext.Append("@");
                                    Valuestext.Append(reader.GetName(i));
                                    Valuestext.Append(",");
                                    // Each parameter is named after its source column, and that
                                    // name also appears in the VALUES list. The two lists
                                    // therefore stay paired position by position.
                                    insert.Parameters.AddWithValue("@" + reader.GetName(i), reader[i]);
                                }
                                break;
                        }
                    }
                    //zap that trailing comma space after last field
                    commText.Remove(commText.Length - 1, 1);
                    // The statement needs at least one copied column. With none, the brackets
                    // stripped by these Remove calls leave SQL that cannot run.
                    Valuestext.Remove(Valuestext.Length - 1, 1);

                    //add the brackets and the closing brackets
                    commText.Append(")");
                    //and the VALUES section
                    Valuestext.Append(")");

                    // Example: a row with _id 5 and name set, and every other column null, gives
                    // "INSERT INTO AdditionalForms (_id,name)VALUES(@_id,@name)".
                    insert.CommandText = insert.CommandText + commText.ToString() + Valuestext.ToString();
                    if(debug)
                        this.WriteErrorLog(insert.CommandText);
                    // Only the last row's result is kept. With the _id lookup this is normally the
                    // single matching row.
                    success = insert.ExecuteNonQuery() == 1;
                }
            }
            return success;
        }

        /// <summary>
        /// Copies the sections row with _id into AdditionalSections, skipping only the column
        /// anOddColumn. Unlike putFormInDB, null values are kept and inserted as explicit NULL, and
        /// no debug log is written. It returns false when no source row exists.
        /// </summary>
        private bool putSectionInDB(int _id, SQLiteConnection con)
        {          
            bool success = false;
            SQLiteCommand select = new SQLiteCommand("SELECT * FROM sections WHERE _id = @id", con);
            select.Parameters.AddWithValue("@id", _id);
            using (SQLiteDataReader reader = select.ExecuteReader())
            {
                while (reader.Read())
                {
                    SQLiteCommand insert = new SQLiteCommand("INSERT INTO AdditionalSections ", this.mservConnection);
                    StringBuilder commText = new StringBuilder();
                    StringBuilder Valuestext = new StringBuilder("VALUES");
                    commText.Append("(");
                    Valuestext.Append("(");
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        switch (reader.GetName(i))
                        {
                            case "anOddColumn":
                                break;
                            default:
                                    // This branch has no DBNull check, so every remaining column
                                    // is named in the insert, including those holding null.
                                    commText.Append(reader.GetName(i));
                                    commText.Append(",");
                                    Valuestext.Append("@");
                                    Valuestext.Append(reader.GetName(i));
                                    Valuestext.Append(",");
                                    insert.Parameters.AddWithValue("@" + reader.GetName(i), reader[i]);
                                break;
                        }
                    }
                    //zap that trailing comma space after last field
                    commText.Remove(commText.Length - 1, 1);
                    Valuestext.Remove(Valuestext.Length - 1, 1);

                    //add the brackets and the closing brackets
                    commText.Append(")");
                    //and the VALUES section
                    Valuestext.Append(")");

                    insert.CommandText = insert.CommandText + commText.ToString() + Valuestext.ToString();
                    success = insert.ExecuteNonQuery() == 1;
                }
            }
            return success;
        }

        /// <summary>
        /// Copies the pages row with _id into AdditionalPages by the same rules as putSectionInDB.
        /// Only anOddColumn is skipped, and null values are inserted explicitly.
        /// </summary>
        private bool putPageInDB(int _id, SQLiteConnection con)
        {
            bool success = false;
            SQLiteCommand select = new SQLiteCommand("SELECT * FROM pages WHERE _id = @id", con);
            select.Parameters.AddWithValue("@id", _id);
            using (SQLiteDataReader reader = select.ExecuteReader())
            {
                while (reader.Read())
                {
                    SQLiteCommand insert = new SQLiteCommand("INSERT INTO AdditionalPages ", this.mservConnection);
                    StringBuilder commText = new StringBuilder();
                    StringBuilder Valuestext = new StringBuilder("VALUES");
                    commText.Append("(");
                    Valuestext.Append("(");
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        switch (reader.GetName(i))
                        {
                            case "anOddColumn":
                                break;
                            default:
                                    commText.Append(reader.GetName(i));
                                    commText.Append(",");
                                    Valuestext.Append("@");
                                    Valuestext.Append(reader.GetName(i));
                                    Valuestext.Append(",");
                                    insert.Parameters.AddWithValue("@" + reader.GetName(i), reader[i]);
                                break;
                        }
                    }
                    //zap that trailing comma space after last field
                    commText.Remove(commText.Length - 1, 1);
                    Valuestext.Remove(Valuestext.Length - 1, 1);

                    //add the brackets and the closing brackets
                    commText.Append(")");
                    //and the VALUES section
                    Valuestext.Append(")");

                    insert.CommandText = insert.CommandText + commText.ToString() + Valuestext.ToString();
                    success = insert.ExecuteNonQuery() == 1;
                }
            }
            return success;
        }

        /// <summary>
        /// Copies the questions row with _id into AdditionalQuestions by the same rules as
        /// putSectionInDB. processNewForm calls it just before generateQuestionNode reads the copy
        /// back.
        /// </summary>
        private bool putQuestionInDB(int _id, SQLiteConnection con)
        {
            bool success = false;
            SQLiteCommand select = new SQLiteCommand("SELECT * FROM questions WHERE _id = @id", con);
            select.Parameters.AddWithValue("@id", _id);
            using (SQLiteDataReader reader = select.ExecuteReader())
            {
                while (reader.Read())
                {
                    SQLiteCommand insert = new SQLiteCommand("INSERT INTO AdditionalQuestions ", this.mservConnection);
                    StringBuilder commText = new StringBuilder();
                    StringBuilder Valuestext = new StringBuilder("VALUES");
                    commText.Append("(");
                    Valuestext.Append("(");
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        switch (reader.GetName(i))
                        {
                            case "anOddColumn":
                                break;
                            default:
                                    commText.Append(reader.GetName(i));
                                    commText.Append(",");
                                    Valuestext.Append("@");
                                    Valuestext.Append(reader.GetName(i));
                                    Valuestext.Append(",");
                                    insert.Parameters.AddWithValue("@" + reader.GetName(i), reader[i]);
                                break;
                        }
                    }
                    //zap that trailing comma space after last field
                    commText.Remove(commText.Length - 1, 1);
                    Valuestext.Remove(Valuestext.Length - 1, 1);

                    //add the brackets and the closing brackets
                    commText.Append(")");
                    //and the VALUES section
                    Valuestext.Append(")");

                    insert.CommandText = insert.CommandText + commText.ToString() + Valuestext.ToString();
                    success = insert.ExecuteNonQuery() == 1;
                }
            }
            return success;
        }
        #endregion

        #region GeneratingXML
        /// <summary>
        /// Builds a &lt;data type="FORMUPDATE"&gt; document with one Form element. Every non-null
        /// column of the AdditionalForms row becomes an attribute named after the column, holding
        /// the value's ToString text. Errors are logged and never thrown.
        /// </summary>
        private XmlDocument generateFormXML(long _id)
        {
            XmlDocument doc = new XmlDocument();
            // The root is loaded before the try block, so the returned document always has a data
            // root, even when the query fails.
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><data/>");
            doc.DocumentElement.SetAttribute("type", "FORMUPDATE");
            XmlElement thisNode = doc.CreateElement("Form");
            try
            {
                // LIMIT 1 ensures that at most one row's columns are written onto the single Form
                // element.
                SQLiteCommand comm = new SQLiteCommand("SELECT * FROM AdditionalForms WHERE _id = @id LIMIT 1", this.mservConnection);
                comm.Parameters.AddWithValue("@id", _id);
                SQLiteDataAdapter adapt = new SQLiteDataAdapter(comm);
                DataSet ds = new DataSet();
                adapt.Fill(ds);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {

                    for (int i = 0; i < dr.ItemArray.Length; i++)
                    {
                        // Null columns are skipped, so the element has no attribute at all for
                        // them rather than an empty one.
                        if (dr[dr.Table.Columns[i].ColumnName] != DBNull.Value)
                        {
                            thisNode.SetAttribute(dr.Table.Columns[i].ColumnName, dr[dr.Table.Columns[i].ColumnName].ToString());
                        }
                    }
                }
                // If the query throws, this line is never reached. The document is then returned
                // with a data root but no Form child.
                doc.DocumentElement.AppendChild(thisNode);
            }
            catch (Exception ex)
            {
                this.WriteErrorLog("Error when creating formxml\r\n" + ex.ToString());
            }           
            return doc;
        }

        /// <summary>
        /// Returns a Section element filled with the non-null columns of one AdditionalSections row
        /// as attributes. If the row is missing or the query fails, the element is returned with no
        /// attributes.
        /// </summary>
        private XmlNode generateSectionNode(long _id)
        {
            XmlDocument doc = new XmlDocument();           
            XmlElement thisNode;
            XmlElement rootnode = doc.CreateElement("Sections");
            // The element is parented under a Sections root in a separate document. Callers must
            // import it into their own document before appending.
            doc.AppendChild(rootnode);
            thisNode = doc.CreateElement("Section");
            // The Section element is attached before the query runs, so it is returned even when
            // the try block fails.
            rootnode.AppendChild(thisNode);
            try
            {
                SQLiteCommand comm = new SQLiteCommand("SELECT * FROM AdditionalSections WHERE _id = @id LIMIT 1", this.mservConnection);
                comm.Parameters.AddWithValue("@id", _id);
                SQLiteDataAdapter adapt = new SQLiteDataAdapter(comm);
                DataSet ds = new DataSet();
                adapt.Fill(ds);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {

                    for (int i = 0; i < dr.ItemArray.Length; i++)
                    {
                        if (dr[dr.Table.Columns[i].ColumnName] != DBNull.Value)
                        {
                            thisNode.SetAttribute(dr.Table.Columns[i].ColumnName, dr[dr.Table.Columns[i].ColumnName].ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorLog("generateSectionNode error:\r\n" + ex.ToString());
            }
            return thisNode;
        }

        /// <summary>
        /// Returns a Page element built from one AdditionalPages row by the same rules as
        /// generateSectionNode. Missing rows or errors yield an element with no attributes.
        /// </summary>
        private XmlNode generatePageNode(long _id)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement thisNode;
            XmlElement rootnode = doc.CreateElement("Pages");
            doc.AppendChild(rootnode);
            thisNode = doc.CreateElement("Page");
            rootnode.AppendChild(thisNode);
            try
            {
                SQLiteCommand comm = new SQLiteCommand("SELECT * FROM AdditionalPages WHERE _id = @id LIMIT 1", this.mservConnection);
                comm.Parameters.AddWithValue("@id", _id);
                SQLiteDataAdapter adapt = new SQLiteDataAdapter(comm);
                DataSet ds = new DataSet();
                adapt.Fill(ds);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {

                    for (int i = 0; i < dr.ItemArray.Length; i++)
                    {
                        if (dr[dr.Table.Columns[i].ColumnName] != DBNull.Value)
                        {
                            thisNode.SetAttribute(dr.Table.Columns[i].ColumnName, dr[dr.Table.Columns[i].ColumnName].ToString());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorLog("generatePageNode error:\r\n" + ex.ToString());
            }
            return thisNode;
        }

        /// <summary>
        /// Returns a Question element built from one AdditionalQuestions row. Unlike the section
        /// and page nodes, each attribute value is trimmed of leading and trailing white space.
        /// </summary>
        private XmlNode generateQuestionNode(int _id)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement thisNode;
            XmlElement rootnode = doc.CreateElement("Question");
            doc.AppendChild(rootnode);
            thisNode = doc.CreateElement("Question");
            rootnode.AppendChild(thisNode);
            try
            {
                SQLiteCommand comm = new SQLiteCommand("SELECT * FROM AdditionalQuestions WHERE _id = @id LIMIT 1", this.mservConnection);
                comm.Parameters.AddWithValue("@id", _id);
                SQLiteDataAdapter adapt = new SQLiteDataAdapter(comm);
                DataSet ds = new DataSet();
                adapt.Fill(ds);
                foreach (DataRow dr in ds.Tables[0].Rows)
                {

                    for (int i = 0; i < dr.ItemArray.Length; i++)
                    {                     
                        if (dr[dr.Table.Columns[i].ColumnName] != DBNull.Value)
                        {
                            // Trim affects only the XML text. The stored row keeps its original
                            // spacing.
                            thisNode.SetAttribute(dr.Table.Columns[i].ColumnName, dr[dr.Table.Columns[i].ColumnName].ToString().Trim());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorLog("generateQuestionNode error:\r\n" + ex.ToString());
            }
            return thisNode;
        }

        /// <summary>
        /// Returns a Dropdowns element with one Dropdown child for each name that has rows in
        /// AdditionalDropdowns. Each child holds one Dropdownvalue per row, with that row's trimmed
        /// non-null columns as attributes. A name listed twice produces two Dropdown elements.
        /// </summary>
        private XmlNode generateDropdownNode(List<string> dropdownnames)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement thisNode, secondNode;            
            XmlElement rootnode = doc.CreateElement("Dropdowns");
            doc.AppendChild(rootnode);
           
            try
            {
                // One try block covers the whole loop. An error on one name logs the error and
                // stops, and the Dropdowns already built are returned.
                foreach (string _name in dropdownnames)
                {
                    // The query matches the name exactly as given, while the dropdownname
                    // attribute below is written trimmed.
                    SQLiteCommand comm = new SQLiteCommand("SELECT * FROM AdditionalDropdowns WHERE dropdownname = @dropdownname", this.mservConnection);
                    comm.Parameters.AddWithValue("@dropdownname", _name);
                    SQLiteDataAdapter adapt = new SQLiteDataAdapter(comm);
                    DataSet ds = new DataSet();
                    adapt.Fill(ds);
                    // Names with no rows are left out, so the device receives no empty Dropdown
                    // element for them.
                    if (ds.Tables[0].Rows.Count > 0)
                    {
                        thisNode = doc.CreateElement("Dropdown");
                        rootnode.AppendChild(thisNode);
                        thisNode.SetAttribute("dropdownname", _name.Trim());
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            secondNode = doc.CreateElement("Dropdownvalue");
                            thisNode.AppendChild(secondNode);
                            for (int i = 0; i < dr.ItemArray.Length; i++)
                            {
                                if (dr[dr.Table.Columns[i].ColumnName] != DBNull.Value)
                                {
                                    secondNode.SetAttribute(dr.Table.Columns[i].ColumnName, dr[dr.Table.Columns[i].ColumnName].ToString().Trim());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.WriteErrorLog("generateDropdownNode error:\r\n" + ex.ToString());
            }
            // The root is returned rather than a child, so its Dropdown children come along when
            // the caller imports it.
            return rootnode;
        }

        /// <summary>
        /// Returns an element carrying one attribute, whose name is the id's decimal text and whose
        /// value is DELETE. Example: id 42 gives the attribute 42 with value DELETE.
        /// </summary>
        private XmlNode generateDeleteQuestionNode(int _id)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement thisNode;
            XmlElement rootnode = doc.CreateElement("Question");
            doc.AppendChild(rootnode);
            thisNode = doc.CreateElement("Question");
            rootnode.AppendChild(thisNode);
            thisNode.SetAttribute(_id.ToString(), "DELETE");
            return thisNode;
        }

        /// <summary>
        /// Same pattern as generateDeleteQuestionNode: the attribute named by the id text carries
        /// the value DELETE, here on a Page element.
        /// </summary>
        private XmlNode generateDeletePageNode(int _id)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement thisNode;
            XmlElement rootnode = doc.CreateElement("Page");
            doc.AppendChild(rootnode);
            thisNode = doc.CreateElement("Page");
            rootnode.AppendChild(thisNode);
            thisNode.SetAttribute(_id.ToString(), "DELETE");
            return thisNode;
        }

        /// <summary>
        /// Builds its element in the same way as generateDeleteQuestionNode, with the id text as
        /// the attribute name and DELETE as the value.
        /// </summary>
        private XmlNode generateDeleteSectionNode(int _id)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement thisNode;
            XmlElement rootnode = doc.CreateElement("Question");
            doc.AppendChild(rootnode);
            thisNode = doc.CreateElement("Question");
            rootnode.AppendChild(thisNode);
            thisNode.SetAttribute(_id.ToString(), "DELETE");
            return thisNode;
        }

        /// <summary>
        /// Builds the message deleteForm queues. Example: id 12 gives &lt;data
        /// type="DELETEFORM"&gt;&lt;Form _id="12"/&gt;&lt;/data&gt;.
        /// </summary>
        private XmlDocument generateDeleteFormXML(long _id)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><data/>");            
            XmlElement thisNode = doc.CreateElement("Form");
            doc.DocumentElement.SetAttribute("type", "DELETEFORM");  
            thisNode.SetAttribute("_id", _id.ToString());
            doc.DocumentElement.AppendChild(thisNode);
            return doc;
        }
        #endregion
        #region differences
        /// <summary>
        /// processNewForm copies and sends a section only when this returns an empty list. The two
        /// commands only receive their parameters, and the method returns an empty list on every
        /// call.
        /// </summary>
        private List<string> sectionDifferences(int _idSQLite, int _idSQLExpress, SQLiteConnection con)
        {
            SQLiteCommand sqLiteTableFields = new SQLiteCommand("SELECT * FROM sections WHERE _id = @id", con);
            SQLiteCommand SQLExpressTableFields = new SQLiteCommand("SELECT * FROM AdditionalSections WHERE _id = @id", this.mservConnection);
            sqLiteTableFields.Parameters.AddWithValue("@id", _idSQLite);
            SQLExpressTableFields.Parameters.AddWithValue("@id", _idSQLExpress);
          
            return new List<string>();
        }

        /// <summary>
        /// Returns an empty list on every call, so processNewForm copies and sends every page.
        /// </summary>
        private List<string> pageDifferences(int _idSQLite, int _idSQLExpress, SQLiteConnection con)
        {
            SQLiteCommand sqLiteTableFields = new SQLiteCommand("SELECT * FROM pages WHERE _id = @id", con);
            SQLiteCommand SQLExpressTableFields = new SQLiteCommand("SELECT * FROM AdditionalPages WHERE _id = @id", this.mservConnection);
            sqLiteTableFields.Parameters.AddWithValue("@id", _idSQLite);
            SQLExpressTableFields.Parameters.AddWithValue("@id", _idSQLExpress);
            return new List<string>();
        }

        /// <summary>
        /// Returns an empty list on every call, so processNewForm copies and sends every question.
        /// </summary>
        private List<string> questionDifferences(int _idSQLite, int _idSQLExpress, SQLiteConnection con)
        {
            SQLiteCommand sqLiteTableFields = new SQLiteCommand("SELECT * FROM questions WHERE _id = @id", con);
            SQLiteCommand SQLExpressTableFields = new SQLiteCommand("SELECT * FROM AdditionalQuestions WHERE _id = @id", this.mservConnection);
            sqLiteTableFields.Parameters.AddWithValue("@id", _idSQLite);
            SQLExpressTableFields.Parameters.AddWithValue("@id", _idSQLExpress);
            return new List<string>();
        }

        #endregion

        #region FormsDB
        /// <summary>
        /// Creates forms.db3 in the db folder beside installDir when BuildFormsDB is exactly "Yes".
        /// It then sets the flag to "no", so later calls return false until the flag is set to
        /// "Yes" again.
        /// </summary>
        public bool ProcessBuildFormsDB()
        {
            // The comparison is case-sensitive, and a null parameter also returns false, so only
            // "Yes" triggers the build.
            if (this.GetSystemParam("BuildFormsDB") != "Yes")
                return false;
            string formsDBPath = this.installDir + "..\\db\\" + "\\forms.db3";
            // An existing file is left untouched, but the flag is still cleared and the method
            // still returns true.
            if (!File.Exists(formsDBPath))
            {
                this.FormsCreateDatabase(formsDBPath);
            }
            // The flag is cleared even if FormsCreateDatabase logged a failure, because that
            // method reports errors only through the log.
            this.SetSystemParam("BuildFormsDB", "no");
            return true;
            
        }

        /// <summary>
        /// Create forms db file with all the required tables ready for population in rallatiaService
        /// </summary>
        /// <param name="formsdbpath"></param>
        private void FormsCreateDatabase(string formsdbpath)
        {
            // With FailIfMissing=false, Open creates the file when it does not exist. This is what
            // produces the new database.
            SQLiteConnection con = new SQLiteConnection("Data Source=" + formsdbpath + ";FailIfMissing=false;");
            SQLiteCommand create = new SQLiteCommand("CREATE TABLE pages (ID INTEGER PRIMARY KEY, name TEXT, sectionsID INTEGER, sort INTEGER)", con);
            try
            {
                con.Open();
                // One command object is reused for all nine CREATE TABLE statements. The first
                // failure jumps to the catch, and the tables created before it remain in the file.
                create.ExecuteNonQuery();
                create.CommandText = "CREATE TABLE userforms (ID INTEGER PRIMARY KEY, userID TEXT, formsID INTEGER);";
                create.ExecuteNonQuery();
                create.CommandText = "CREATE TABLE useranswers (ID INTEGER PRIMARY KEY, usersectionsID INTEGER, questionsID INTEGER, answer TEXT)";
                create.ExecuteNonQuery();
                create.CommandText = "CREATE TABLE conditionals (ID INTEGER PRIMARY KEY, questionsID INTEGER, answer TEXT, actions TEXT)";
                create.ExecuteNonQuery();
                create.CommandText = "CREATE TABLE dropdowns (value TEXT, ID INTEGER PRIMARY KEY, dropdownname TEXT, text TEXT)";
                create.ExecuteNonQuery();
                create.CommandText = "CREATE TABLE questions (readonly BOOL, lines INTEGER, dropdownname TEXT, labelwidth NUMERIC, type TEXT, ID INTEGER PRIMARY KEY, pagesID INTEGER, text TEXT, defaultanswer TEXT, sort INTEGER, pdf TEXT)";
                create.ExecuteNonQuery();
                create.CommandText = "CREATE TABLE forms (sendback BOOL, ID INTEGER PRIMARY KEY, name TEXT)";
                create.ExecuteNonQuery();
                create.CommandText = "CREATE TABLE usersections (completed BOOL, ID INTEGER PRIMARY KEY, sectionsID INTEGER, userformsID INTEGER)";
                create.ExecuteNonQuery();
                create.CommandText = "CREATE TABLE sections (mandatory BOOL, pdfsort INTEGER, pdftype TEXT, title TEXT, startingamount NUMERIC, repeatable BOOLEAN, ID INTEGER PRIMARY KEY, formsID INTEGER, name TEXT, sort INTEGER)";
                create.ExecuteNonQuery();
                con.Close();
            }
            catch (Exception exCreate)
            {
                // CommandText still holds the statement that failed, so the log shows which table
                // could not be created.
                this.WriteErrorLog("CreateFormsDB:" + create.CommandText + "\r\n" + exCreate.ToString());
            }
        }

        #endregion
    }
}
