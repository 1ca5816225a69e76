/*
 * Builds the XML messages sent to mobile devices and runs the database lookups that feed them,
 * reading through the class's OLE DB connection accessConnection. Short device messages go
 * straight to saveOutQMessage. Most Generate methods instead return an XML string rooted at a data
 * element whose type attribute tells the receiver how to read it. GenerateJobXML is the main path:
 * it reads job rows, calls GetPersonnelUpdateTime and GetPersonnelDisplayPartPrices for each job,
 * then adds question and asset-check lists from further queries. Most lookups open a reader, keep
 * the value from the last row, log failures and close the reader in finally, so callers get a
 * default value instead of an exception.
 */
using System;
using System.Xml;
using System.Data.OleDb;
using System.Text.RegularExpressions;
using System.Data;
using System.Web;
using System.Data.SQLite;
using System.Security.Cryptography;
using System.Linq;
using System.Data.Common;
using System.ServiceProcess;

namespace sysaNor
{
    partial class Rallatia
    {
        #region Hydra messages
        /*
         The following methods send messages to the mobile devices for various data updates.
         * They call saveOutQMessage which adds the message to the outgoing message queue.
        */

        /// <summary>
        /// tell the mobile device to delete a job
        /// </summary>
        /// <param name="sJob">job number</param>
        /// <param name="iUserID">message will be sent to the mobile device with this user id</param>
        /// <returns>null</returns>
        private string SendDeleteJob(string sJob, int iUserID)
        {

            // Builds a data element with type DEL_JOB and V1 set to the job number. SetAttribute
            // escapes the value when OuterXml is written, so quotes or ampersands in sJob still
            // give well-formed markup.
            XmlDocument xmlDoc = new XmlDocument();

            xmlDoc.LoadXml("<data/>");

            XmlElement root = xmlDoc.DocumentElement;

            root.SetAttribute("type", "DEL_JOB");
            root.SetAttribute("V1", sJob);

            saveOutQMessage(iUserID, xmlDoc.OuterXml);

            // Always returns null. The only effect is the queued message, so the return value
            // cannot tell a caller whether queuing worked.
            return null;

        }

        /*
		* queue a parts database message for the device
		*/
		public void SendPartsDB(int iUserID)
		{

			// A fixed message with no payload; the device receives only the PARTSDB type.
			saveOutQMessage(iUserID, "<data type=\"PARTSDB\"/>");
		}


		/// <summary>
		/// tell the device we have a job, so it is removed from the schedule log
		/// </summary>
		/// <param name="iUserID"></param>
		/// <param name="sJob"></param>
		public void SendReceivedJob(int iUserID, string sJob)
		{

			// Has the same shape as the DEL_JOB message but is built by string concatenation, so
			// sJob lands in the V1 attribute exactly as passed.
			saveOutQMessage(iUserID, "<data type=\"RECEIVEDJOB\" V1=\"" + sJob + "\"/>");
		}
        #endregion

        #region Utility functions

        /// <summary>
        /// fix \r\n as needed
        /// </summary>
        /// <param name="s"></param>
        /// <param name="regex"></param>
        /// <returns></returns>
        private string formatString(string s, bool regex = true)
        {
            string ret;
            // GenerateJobXML takes this branch for site notes, job notes and engineer notes.
            if (regex)
            {
                ret = Regex.Replace(s, Convert.ToString(Convert.ToChar(13)) + Convert.ToString(Convert.ToChar(10)), "\r\n");
                ret = Regex.Replace(ret, Convert.ToString(Convert.ToChar(13)), "\r");
                ret = Regex.Replace(ret, Convert.ToString(Convert.ToChar(10)), "\n");
            }
            else
            {
                // Turns the literal escape text backslash-r backslash-n into a real CR LF pair.
                // For example, the typed text "a\r\nb" becomes a, CR, LF, b.
                ret = s.Replace("\\r\\n", "\r\n");
                // Runs second, so a lone literal backslash-n also becomes CR LF. Running it first
                // would turn backslash-r backslash-n into a literal backslash-r followed by CR LF.
                ret = ret.Replace("\\n", "\r\n");
            }

            return ret;
        }

        #endregion


        /// <summary>
        /// Generates the XML representing database updates from a DataSet.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="tableName"></param>
        /// <param name="keyNames"></param>
        /// <param name="columns"></param>
        /// <param name="ds"></param>
        /// <returns></returns>
        private string GenerateMobileXML(string type, string tableName, string[] keyNames, string[] columns, DataSet ds)
        {
            // Output nests a data element of type DBUPDATES, then updates, then rows, then one row
            // element per DataRow. The sql attribute carries the type argument so the receiver
            // knows how to apply the rows.
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement dataChild;
            xmlDoc.LoadXml("<data/>");
            XmlElement root = xmlDoc.DocumentElement;
            root.SetAttribute("type", "DBUPDATES");
            
            //create root node for updates
            //updates tableName="" sql=""
            XmlElement updates = xmlDoc.CreateElement("updates");
            updates.SetAttribute("tableName", tableName);
            updates.SetAttribute("sql", type);
            // dt is always written empty here.
            updates.SetAttribute("dt","");
            root.AppendChild(updates);

            //create rows element to which row children will be added
            XmlElement rows = xmlDoc.CreateElement("rows");
            updates.AppendChild(rows);

            //create row children for each row in DataSet
            try
            {
                // Only the first table of the DataSet is read. A DataSet with no tables throws
                // here, and the catch returns the shell with an empty rows element.
                foreach (DataRow dr in ds.Tables[0].Rows)
                {
                    // The row element is attached before its attributes are set. If a column
                    // lookup throws, the half-filled row stays in the output and the remaining
                    // rows are skipped.
                    dataChild = xmlDoc.CreateElement("row");
                    rows.AppendChild(dataChild);

                    //for Deletes, the keys are added as attributes
                    //e.g. <row key="123"/>
                    if (type == "DELETE")
                    {
                        // The comparison above is case-sensitive. Only the exact string DELETE
                        // sends key columns; any other value, including lowercase delete, sends
                        // the full column list.
                        foreach (string key in keyNames)
                        {
                            // Key values are written through ToString only; just the insert and
                            // update branch passes values through formatXMLString.
                            dataChild.SetAttribute(key, dr[key].ToString());
                        }
                    }
                    else //Insert or Update
                    {
                        foreach (string col in columns)
                        {
                            // A column name that is not in the table makes the DataRow indexer
                            // throw ArgumentException, which lands in the catch below.
                            dataChild.SetAttribute(col, formatXMLString(dr[col].ToString()));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged under the GenerateSiteXML prefix and swallowed, and the XML
                // built so far is still returned.
                WriteErrorLog("GenerateSiteXML:" + ex.ToString());
            }



            return xmlDoc.OuterXml;

        }
        /// <summary>
        /// generate the job XML
        /// </summary>
        /// <param name="sJob">job number</param>
        /// <returns></returns>
        private string GenerateJobXML(string sJob)
        {

            // Declared once for the whole method and never reset per job row. Its value becomes
            // each job's Sort attribute at the end of that row's asset section.
            int iNumAssets = 0;


            XmlDocument xmlDoc = new XmlDocument();
            XmlElement xmlChild;
            // Declared outside the try so the finally can close it even when ExecuteReader or a
            // cast throws.
            OleDbDataReader readerJob = null;
            
            xmlDoc.LoadXml("<data/>");
            XmlElement root = xmlDoc.DocumentElement;
            // ADD_JOBS root with a jobs list; one job element is added for each tblJob row
            // matching the code.
            root.SetAttribute("type", "ADD_JOBS");
            
            XmlElement jobList = xmlDoc.CreateElement("jobs");
            root.AppendChild(jobList);


            try
            {
  
                // OLE DB binds parameters by position, not by name, so @job simply supplies the
                // first placeholder.
                OleDbCommand jobCmd = new OleDbCommand("SELECT * FROM tblJob WHERE tblJob.M_JobCode = @job", accessConnection);
                jobCmd.Parameters.Add("@job", OleDbType.VarChar).Value = sJob;

                readerJob = jobCmd.ExecuteReader();


                // No catch covers this loop itself. The inner sections log and continue, but
                // errors while reading the job row propagate to the caller.
                while (readerJob.Read()) {
                    xmlChild = xmlDoc.CreateElement("job");
                    jobList.AppendChild(xmlChild);

 
                    // Every text column uses the same guard: DBNull becomes an empty attribute,
                    // otherwise the value is cast to string, which throws if the column holds
                    // another type. The three notes fields also pass through formatString.
                    xmlChild.SetAttribute("Access", (System.DBNull.Value.Equals(readerJob["M_SiteNotes"])) ? "" : formatString((string)readerJob["M_SiteNotes"], true));
                    xmlChild.SetAttribute("Addr1", (System.DBNull.Value.Equals(readerJob["M_SiteAddress1"])) ? "" : (string)readerJob["M_SiteAddress1"]);
                    xmlChild.SetAttribute("Addr2", (System.DBNull.Value.Equals(readerJob["M_SiteAddress2"])) ? "" : (string)readerJob["M_SiteAddress2"]);
                    xmlChild.SetAttribute("Addr3", (System.DBNull.Value.Equals(readerJob["M_SiteAddress3"])) ? "" : (string)readerJob["M_SiteAddress3"]);
                    xmlChild.SetAttribute("Addr4", (System.DBNull.Value.Equals(readerJob["M_SiteAddress4"])) ? "" : (string)readerJob["M_SiteAddress4"]);
                    xmlChild.SetAttribute("Appt", (System.DBNull.Value.Equals(readerJob["M_AppointmentDate"])) ? "" : (string)readerJob["M_AppointmentDate"]);
                    xmlChild.SetAttribute("custName", (System.DBNull.Value.Equals(readerJob["M_CustomerSignedBy"])) ? "" : (string)readerJob["M_CustomerSignedBy"]);
                    xmlChild.SetAttribute("compName", (System.DBNull.Value.Equals(readerJob["CustName"])) ? "" : (string)readerJob["CustName"]);
                    xmlChild.SetAttribute("Details", (System.DBNull.Value.Equals(readerJob["M_JobNotes"])) ? "" : formatString((string)readerJob["M_JobNotes"], true));
                    xmlChild.SetAttribute("JobNo", (System.DBNull.Value.Equals(readerJob["M_JobCode"])) ? "" : (string)readerJob["M_JobCode"]);
                    // Example: J or j gives Installation, while V or any other non-null code gives
                    // Visit.
                    xmlChild.SetAttribute("JobType", (System.DBNull.Value.Equals(readerJob["M_JobType"])) ? "" : ((string)readerJob["M_JobType"]).ToUpper().Equals("J") ? "Installation" : "Visit");
                    xmlChild.SetAttribute("Name", (System.DBNull.Value.Equals(readerJob["M_SiteName"])) ? "" : (string)readerJob["M_SiteName"]);
                    xmlChild.SetAttribute("Notes", (System.DBNull.Value.Equals(readerJob["M_EngineerNotes"])) ? "" : formatString((string)readerJob["M_EngineerNotes"], true));
                    xmlChild.SetAttribute("Pcode", (System.DBNull.Value.Equals(readerJob["M_SitePostCode"])) ? "" : (string)readerJob["M_SitePostCode"]);
                    xmlChild.SetAttribute("Phone", (System.DBNull.Value.Equals(readerJob["M_SiteTelephone"])) ? "" : (string)readerJob["M_SiteTelephone"]);
                    xmlChild.SetAttribute("Priority", (System.DBNull.Value.Equals(readerJob["M_Priority"])) ? "" : (string)readerJob["M_Priority"]);
                    xmlChild.SetAttribute("Ref", (System.DBNull.Value.Equals(readerJob["M_Type"])) ? "" : (string)readerJob["M_Type"]);
                    xmlChild.SetAttribute("SignName", (System.DBNull.Value.Equals(readerJob["EngineerName"])) ? "" : (string)readerJob["Engineername"]);
                    // A null M_SiteKey or PersonnelKey makes its cast throw. The outer
                    // try has no catch, so that exception leaves this method after the finally
                    // closes the reader.
                    xmlChild.SetAttribute("M_SiteKey", Convert.ToString((int)readerJob["M_SiteKey"]));
                    // Placeholder that is overwritten with the asset count once the asset section
                    // finishes.
                    xmlChild.SetAttribute("Sort", "1");
                    xmlChild.SetAttribute("Target", (System.DBNull.Value.Equals(readerJob["M_TargetDate"])) ? "" : (string)readerJob["M_TargetDate"]);
                    // Each of these two lookups runs its own query on accessConnection while
                    // readerJob is still open. Either one returns an empty string if the personnel
                    // row is missing.
                    xmlChild.SetAttribute("TimeFlag", GetPersonnelUpdateTime((int)readerJob["PersonnelKey"]));
                    xmlChild.SetAttribute("showPrices", GetPersonnelDisplayPartPrices((int)readerJob["PersonnelKey"]));
                    xmlChild.SetAttribute("SoundAlarm", (System.DBNull.Value.Equals(readerJob["M_SoundAlarm"])) ? "" : (string)readerJob["M_SoundAlarm"]);
                    // M_ServiceNumber is numeric, so it gets an explicit null branch; a non-null
                    // value must be an int or the cast throws.
                    if (System.DBNull.Value.Equals(readerJob["M_ServiceNumber"]))
                    {
                        xmlChild.SetAttribute("M_ServiceNumber", string.Empty);
                    }
                    else
                    {
                        xmlChild.SetAttribute("M_ServiceNumber", Convert.ToString((int)readerJob["M_ServiceNumber"]));
                    }

                    // Unlike JobType above, this attribute carries the raw code, escaped with
                    // formatXMLString.
                    xmlChild.SetAttribute("M_JobType", formatXMLString((System.DBNull.Value.Equals(readerJob["M_JobType"])) ? "" : (string)readerJob["M_JobType"]));

                    //form
                    XmlElement formXml = xmlDoc.CreateElement("form");
                    xmlChild.AppendChild(formXml);



                    // The form starts with its completion, name and signature flags all set to N.
                    formXml.SetAttribute("compl", "N");
                    formXml.SetAttribute("name1", "N");
                    formXml.SetAttribute("name2", "N");
                    formXml.SetAttribute("sign1", "N");
                    formXml.SetAttribute("sign2", "N");
                    // Case-sensitive check: only exactly V gives SLV, and null or any other code
                    // gives SLI. Example: V yields Visit above and SLV here, while J yields
                    // Installation and SLI.
                    string type = System.DBNull.Value.Equals(readerJob["M_JobType"]) ? "SLI" : (((string)readerJob["M_JobType"]) != "V" ? "SLI" : "SLV");
                    formXml.SetAttribute("type", type);


                    XmlElement completionQs = xmlDoc.CreateElement("qs");
                    formXml.AppendChild(completionQs);
                    XmlElement arriveQs;
                    XmlElement assetsXml;

                    // job completion questions
                    try
                    {
                        // Completion questions are those with M_AskFirst equal to 0; the arrive
                        // section repeats this query with -1.
                        OleDbCommand cmdCompletionQs = new OleDbCommand("SELECT * FROM tblJobQuestion WHERE tblJobQuestion.M_JobCode = @job and M_AskFirst = @askfirst", accessConnection);
                        cmdCompletionQs.Parameters.Add("@job", OleDbType.VarChar).Value = sJob;
                        // int.Parse of a constant just yields 0, and AddWithValue types the
                        // parameter from that int.
                        cmdCompletionQs.Parameters.AddWithValue("@askfirst", int.Parse("0"));

                        OleDbDataAdapter adapterQs = new OleDbDataAdapter(cmdCompletionQs);
                        DataSet dataSetQs = new DataSet();
                        adapterQs.Fill(dataSetQs);

                        // An empty result still leaves an empty qs element in the form.
                        foreach (DataRow rowCompQ in dataSetQs.Tables[0].Rows)
                        {
                            XmlElement q = xmlDoc.CreateElement("q");
                            completionQs.AppendChild(q);
                            q.SetAttribute("answer", "");
                            // Each question starts with a blank answer. M_Mandatory is read as
                            // Int16, so 0 gives "0" and any other value gives Y; a column of
                            // another numeric type makes the cast throw into the catch.
                            q.SetAttribute("M_CheckKey", (System.DBNull.Value.Equals(rowCompQ["M_QuestionKey"])) ? "" : Convert.ToString((int)rowCompQ["M_QuestionKey"]));
                            q.SetAttribute("M_Mandatory", (System.DBNull.Value.Equals(rowCompQ["M_Mandatory"])) ? "" : (Int16)rowCompQ["M_Mandatory"] == 0 ? "0" : "Y");
                            q.SetAttribute("M_Description", (System.DBNull.Value.Equals(rowCompQ["M_Question"])) ? "" : (string)rowCompQ["M_Question"]);
                            q.SetAttribute("M_AttributeType", "Text");
                        }
                    }
                    catch (Exception ex1)
                    {
                        // A failure here is logged and the job still gets its arrive questions and
                        // assets. Questions added before the failure stay in qs.
                        WriteErrorLog("GenerateJobXML: job complete questions:" + ex1.ToString());
                    }

                               
                    //job arrive questions
                    arriveQs = xmlDoc.CreateElement("arriveqs");
                    // Appended after qs, so the form holds qs, then arriveqs, then assets.
                    formXml.AppendChild(arriveQs);

                    try
                    {
                        OleDbCommand cmdArriveQs = new OleDbCommand("SELECT * FROM tblJobQuestion WHERE tblJobQuestion.M_JobCode = @job and M_AskFirst = @askfirst", accessConnection);
                        cmdArriveQs.Parameters.Add("@job", OleDbType.VarChar).Value = sJob;
                        // -1 is how Access stores a true Yes/No value, so the ask-first questions
                        // go under arriveqs.
                        cmdArriveQs.Parameters.AddWithValue("@askfirst", int.Parse("-1"));

                        OleDbDataAdapter adapterQs = new OleDbDataAdapter(cmdArriveQs);
                        DataSet dataSetQs = new DataSet();
                        adapterQs.Fill(dataSetQs);

                        // Uses the same mapping as the completion questions: blank answer, key as
                        // text, mandatory as 0 or Y, and a fixed Text type.
                        foreach (DataRow row in dataSetQs.Tables[0].Rows)
                        {
                            XmlElement q = xmlDoc.CreateElement("q");
                            arriveQs.AppendChild(q);
                            q.SetAttribute("answer", "");
                            q.SetAttribute("M_CheckKey", (System.DBNull.Value.Equals(row["M_QuestionKey"])) ? "" : Convert.ToString((int)row["M_QuestionKey"]));
                            q.SetAttribute("M_Mandatory", (System.DBNull.Value.Equals(row["M_Mandatory"])) ? "" : (Int16)row["M_Mandatory"] == 0 ? "0" : "Y");
                            q.SetAttribute("M_Description", (System.DBNull.Value.Equals(row["M_Question"])) ? "" : (string)row["M_Question"]);
                            q.SetAttribute("M_AttributeType", "Text");
                        }
                    }
                    catch (Exception ex1)
                    {
                        WriteErrorLog("GenerateJobXML: job arrive questions:" + ex1.ToString());
                    }
                    
                    //create the asset questions                    
                    assetsXml =  xmlDoc.CreateElement("assets");
                    formXml.AppendChild(assetsXml);
                    

                    try
                    {
                        // Assets come back ordered by location, model and serial number, and the
                        // asset elements follow that order.
                        OleDbCommand cmdAssetsList = new OleDbCommand("SELECT M_SiteAssetCode FROM tblJobAsset WHERE tblJobAsset.M_JobCode = @job ORDER BY M_Location, M_ModelDescription, M_SerialNumber", accessConnection);
                        cmdAssetsList.Parameters.Add("@job", OleDbType.VarChar).Value = sJob;

                        OleDbDataAdapter adpAssetsList = new OleDbDataAdapter(cmdAssetsList);
                        DataSet dsAssetsList = new DataSet();
                        adpAssetsList.Fill(dsAssetsList);
                        foreach (DataRow rowAssets in dsAssetsList.Tables[0].Rows)
                        {
                            XmlElement assetXml = xmlDoc.CreateElement("asset");
                            // Counted before the asset's checks are read, so an asset with no
                            // qualifying answers still counts toward Sort.
                            iNumAssets++;
                            assetsXml.AppendChild(assetXml);
                            // A null M_SiteAssetCode makes this cast throw, which ends the whole
                            // asset section for this job.
                            assetXml.SetAttribute("M_SiteAssetCode", Convert.ToString((int)rowAssets["M_SiteAssetCode"]));


                            XmlElement aqs = xmlDoc.CreateElement("aqs");
                            assetXml.AppendChild(aqs);

                            // One query runs per asset, returning its checks in M_OrderKey order.
                            OleDbCommand cmdJobAsset = new OleDbCommand("SELECT * FROM tblJobAssetCheck WHERE M_JobCode = @job AND M_SiteAssetCode = @asset ORDER BY M_OrderKey", accessConnection);
                            cmdJobAsset.Parameters.Add("@job", OleDbType.VarChar).Value = sJob;
                            cmdJobAsset.Parameters.Add("@asset", OleDbType.Integer).Value = (int)rowAssets["M_SiteAssetCode"];

                            OleDbDataAdapter adpJobAsset = new OleDbDataAdapter(cmdJobAsset);
                            DataSet dsJobAsset = new DataSet();
                            adpJobAsset.Fill(dsJobAsset);
                            foreach (DataRow rowA in dsJobAsset.Tables[0].Rows)
                            {
                                // Only checks that already hold a usable answer are sent; blOK
                                // records whether this one qualifies.
                                bool blOK = false;

                                // M_CheckType must be non-null text, or the cast throws and stops
                                // the asset section. A null M_Result is treated as empty.
                                string checkType = (string)rowA["M_CheckType"];
                                string checkResult = string.Empty;
                                if (DBNull.Value != rowA["M_Result"])
                                {
                                    checkResult = (string)rowA["M_Result"];
                                }

                                // Types 1 (numeric), 3 (text) and 5 (pick list) need a non-empty
                                // result. Type 2 (tick box) qualifies only on exactly True and is
                                // sent as Y. Type 4 qualifies on anything except (N/A), including
                                // empty. Any other type is dropped. Example: type 2 with False is
                                // skipped; type 4 with an empty result is sent with an empty
                                // answer.
                                if (checkType == "1" && checkResult != string.Empty)
                                {
                                    //set any value as numeric
                                    blOK = true;
                                }
                                else if (checkType == "2" && checkResult == "True")
                                {
                                    //ticked, default to Y
                                    blOK = true;
                                    checkResult = "Y";
                                }
                                else if (checkType == "3" && checkResult != string.Empty)
                                {
                                    //text
                                    blOK = true;
                                }
                                else if (checkType == "4" && checkResult != "(N/A)")
                                {
                                    //default value
                                    blOK = true;
                                }
                                else if (checkType == "5" && checkResult != string.Empty)
                                {
                                    //pick list
                                    blOK = true;
                                }

                                if (blOK)
                                {
                                    XmlElement q = xmlDoc.CreateElement("q");
                                    aqs.AppendChild(q);

                                                                        
                                    // Answers are escaped with formatXMLString; M_CheckKey must be
                                    // a non-null int.
                                    q.SetAttribute("answer", formatXMLString(checkResult));
                                    q.SetAttribute("M_CheckKey", Convert.ToString((int)rowA["M_CheckKey"]));
                                }
                            }
                        }
                    }
                    catch (Exception ex1)
                    {
                        // Unlike the two question sections, this log prefix does not name the
                        // section.
                        WriteErrorLog("GenerateJobXML:" + ex1.ToString());
                    }

                    // Replaces the placeholder Sort of 1. With one job row and three assets, Sort
                    // becomes 3, while numassets below stays fixed at 0.
                    xmlChild.SetAttribute("Sort", Convert.ToString(iNumAssets));
                    formXml.SetAttribute("numassets", "0");
                }
            }
            finally
            {
                // Runs whether the loop finished or threw, so the reader is closed before any
                // exception leaves the method.
                if (readerJob != null)
                {
                    readerJob.Close();
                }

            }
            return xmlDoc.OuterXml;
        }


        /// <summary>
        /// Gets the hours or minutes from a duration string.
        /// </summary>
        /// <param name="type">true for hours, false for minutes</param>
        /// <param name="value"></param>
        /// <returns></returns>
        private int GetHoursOrMinutes(bool type, string value)
        {
            // Both parts are parsed on every call and the flag picks one, so calling getHours and
            // getMinutes on the same value parses it twice.
            int hours = 0;
            int minutes = 0;
            try
            {
                // The layout depends on length: 1 or 2 digits are minutes only, 3 digits are H
                // then MM, and 4 digits are HH then MM. Examples: 45 gives 0 h 45 m, 130 gives 1 h
                // 30 m, and 0245 gives 2 h 45 m. Five or more characters match no case and give 0
                // for both.
                switch (value.Length)
                {
                    case 0:
                        break;
                    case 1:
                        minutes = Convert.ToInt16(value);
                        break;
                    case 2:
                        minutes = Convert.ToInt16(value);
                        break;
                    case 3:
                        hours = Convert.ToInt16(value.Substring(0, 1));
                        // Minutes are not range-checked, so 199 gives 1 hour and 99 minutes.
                        minutes = Convert.ToInt16(value.Substring(1, 2));
                        break;
                    case 4:
                        hours = Convert.ToInt16(value.Substring(0, 2));
                        minutes = Convert.ToInt16(value.Substring(2, 2));
                        break;
                }
            }
            catch (Exception ex)
            {
                // Non-digit text makes Convert.ToInt16 throw, and a null value throws at
                // value.Length inside the try. Either way both parts reset to 0.
                WriteErrorLog("Hours problem" + ex.ToString());
                hours = 0;
                minutes = 0;
            }
            return type ? hours : minutes;
        }

        /// <summary>
        /// used in transforming the job duration
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private int getHours(string value)
        {
            // Returns the hours part: 0 for empty, unparseable or over-long input.
            return GetHoursOrMinutes(true, value);
        }

        /// <summary>
        /// used in transforming the job duration
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private int getMinutes(string value)
        {
            // Returns the minutes part, with the same zero results as getHours for bad input.
            return GetHoursOrMinutes(false, value);
        }



        /// <summary>
        /// get a job status description
        /// </summary>
        /// <param name="status"></param>
        private string GetStatusDesc(int status)
        {
            // Shares a pattern with the description methods below: the reader is declared outside
            // the try so finally can close it, and retVal starts empty.
            OleDbDataReader readerStatus = null;
            string retVal = "";
            try
            {
                OleDbCommand cmdStatusType = new OleDbCommand("select M_StatusDescription from tblJobStatus where M_StatusKey = @status", accessConnection);
                cmdStatusType.Parameters.Add("@status", OleDbType.Integer).Value = status;
                readerStatus = cmdStatusType.ExecuteReader();

                // If several rows match, the last one read wins; no match leaves the empty
                // default.
                while (readerStatus.Read())
                {
                    retVal = (System.DBNull.Value.Equals(readerStatus["M_StatusDescription"])) ? "" : (string)readerStatus["M_StatusDescription"];
                }
            }
            catch (Exception eStatus)
            {
                // Only the message is logged, not the stack trace, and the caller receives the
                // empty default.
                WriteErrorLog(eStatus.Message);
            }
            finally
            {
                if (readerStatus != null)
                {
                    readerStatus.Close();
                }

            }
            return retVal;
        }

        /// <summary>
        /// get the PersonnelKey for a given UserID
        /// </summary>
        /// <param name="UserID"></param>
        private int GetUserPersonnelKey(int UserID)
        {
            OleDbDataReader readerDevice = null;
            // 0 is returned when the user has no device row, the key is null or the query fails,
            // so callers cannot tell these cases apart.
            int retVal = 0;
            try
            {
                OleDbCommand cmdDevice = new OleDbCommand("select M_PersonnelKey from tblUserDevice where M_UserID = @userid", accessConnection);
                cmdDevice.Parameters.Add("@userid", OleDbType.Integer).Value = UserID;
                readerDevice = cmdDevice.ExecuteReader();

                while (readerDevice.Read())
                {
                    // The last matching row wins if one user has several device rows.
                    retVal = (System.DBNull.Value.Equals(readerDevice["M_PersonnelKey"])) ? 0 : (int)readerDevice["M_PersonnelKey"];
                }
            }
            catch (Exception eDev)
            {
                WriteErrorLog(eDev.Message);
            }
            finally
            {
                if (readerDevice != null)
                {
                    readerDevice.Close();
                }

            }
            return retVal;
        }

        /// <summary>
        /// get the cancel reason desc
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GetCancelDesc(int key)
        {
            OleDbDataReader readerCan = null;
            string retVal = "";
            try
            {
                // Follows the GetStatusDesc pattern against tblCancelReason: an empty string on no
                // match, null or error.
                OleDbCommand cmdCan = new OleDbCommand("select M_CancelDescription from tblCancelReason where M_CancelKey = @key", accessConnection);
                cmdCan.Parameters.Add("@key", OleDbType.Integer).Value = key;
                readerCan = cmdCan.ExecuteReader();

                while (readerCan.Read())
                {
                    retVal = (System.DBNull.Value.Equals(readerCan["M_CancelDescription"])) ? "" : (string)readerCan["M_CancelDescription"];
                }
            }
            catch (Exception eCan)
            {
                WriteErrorLog(eCan.Message);
            }
            finally
            {
                if (readerCan != null)
                {
                    readerCan.Close();
                }

            }
            return retVal;
        }

        /// <summary>
        /// get the hold reason desc
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GetHoldDesc(int key)
        {
            OleDbDataReader readerHold = null;
            string retVal = "";
            try
            {
                // Follows the same pattern against tblHoldReason. The command variable name is
                // shared with the cancel lookup, but the query is separate.
                OleDbCommand cmdCan = new OleDbCommand("select M_HoldDescription from tblHoldReason where M_HoldKey = @key", accessConnection);
                cmdCan.Parameters.Add("@key", OleDbType.Integer).Value = key;
                readerHold = cmdCan.ExecuteReader();

                while (readerHold.Read())
                {
                    retVal = (System.DBNull.Value.Equals(readerHold["M_HoldDescription"])) ? "" : (string)readerHold["M_HoldDescription"];
                }
            }
            catch (Exception eHold)
            {
                WriteErrorLog(eHold.Message);
            }
            finally
            {
                if (readerHold != null)
                {
                    readerHold.Close();
                }

            }
            return retVal;
        }

        /// <summary>
        /// get the make desc
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        private string GetMakeDesc(int key)
        {
            OleDbDataReader readerMake = null;
            string retVal = "";
            try
            {
                // The make key is bound as an integer against M_MakeCode; an unknown code returns
                // an empty string.
                OleDbCommand cmdMake = new OleDbCommand("select M_MakeDescription from tblAssetMake where M_MakeCode = @key", accessConnection);
                cmdMake.Parameters.Add("@key", OleDbType.Integer).Value = key;
                readerMake = cmdMake.ExecuteReader();

                while (readerMake.Read())
                {
                    retVal = (System.DBNull.Value.Equals(readerMake["M_MakeDescription"])) ? "" : (string)readerMake["M_MakeDescription"];
                }
            }
            catch (Exception eMake)
            {
                WriteErrorLog(eMake.Message);
            }
            finally
            {
                if (readerMake != null)
                {
                    readerMake.Close();
                }

            }
            return retVal;
        }

        /// <summary>
        /// get personnel update times flag
        /// </summary>
        /// <param name="personnelKey"></param>
        /// <returns></returns>
        private string GetPersonnelUpdateTime(int personnelKey)
        {
            OleDbDataReader reader = null;
            // An empty string means no personnel row or a failed query. This differs from N, which
            // means the row exists but the flag is not Yes.
            string retVal = "";
            try
            {
                OleDbCommand cmd = new OleDbCommand("select M_UpdateTimes from tblPersonnel where PersonnelKey = @key", accessConnection);
                cmd.Parameters.Add("@key", OleDbType.Integer).Value = personnelKey;
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // Case-sensitive: only exactly Yes maps to Y, while yes, Y, True or null all
                    // give N.
                    retVal = (DBNull.Value.Equals(reader["M_UpdateTimes"])) ? "N" : ((string)reader["M_UpdateTimes"]) == "Yes" ? "Y" : "N";
                }
            }
            catch (Exception e)
            {
                WriteErrorLog(e.Message);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

            }
            return retVal;
        }

        /// <summary>
        /// Resets the username on the MMS.
        /// </summary>
        /// <param name="iUserID"></param>
        /// <param name="sTitle"></param>
        /// <param name="sFirstName"></param>
        /// <param name="sSurname"></param>
        /// <returns></returns>
        public bool ResetUserName(long iUserID, string sTitle, string sFirstName, string sSurname)
        {
            // No remote call is made unless GetSystemParam returns a non-empty activation code.
            string activationCode = GetSystemParam("activationCode");
            if (activationCode != string.Empty)
            {
                XmlDocument xmlDoc1 = new XmlDocument();
                XmlDocument xmlDocReply = new XmlDocument();
                XmlNode errorNode;
                string reply = "";
                // The request body is an MTYUserName root carrying company, location, user and the
                // three name parts as attributes.
                xmlDoc1.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\"?><MTYUserName/>");
                XmlElement rootSend = xmlDoc1.DocumentElement;
                rootSend.SetAttribute("CompanyID", companyID);
                rootSend.SetAttribute("LocationID", locationID);
                rootSend.SetAttribute("UserID", iUserID.ToString());
                rootSend.SetAttribute("Title", sTitle);
                rootSend.SetAttribute("FirstName", sFirstName);
                rootSend.SetAttribute("SurName", sSurname);

                string sampleRequest = xmlDoc1.OuterXml;

                try
                {
                    // Key, CompanyID and LocationID go in the query string, and CompanyID and
                    // LocationID are repeated in the body.
                    reply = PostData(messageServer + "/rallatia/connector/username.php?Key=" + activationCode + "&CompanyID=" + companyID + "&LocationID=" + locationID, xmlDoc1.OuterXml);
                    // A reply that is not well-formed XML throws here and is caught below, where
                    // it is logged together with the raw reply.
                    xmlDocReply.LoadXml(reply);
                    errorNode = xmlDocReply.SelectSingleNode("/MTYUserName");
                    // Success needs a root MTYUserName element whose inner XML is exactly OK; a
                    // missing element or any other content returns false.
                    if (errorNode == null) //cannot find node so error
                    {
                        WriteErrorLog("Name not set");
                        return false;
                    }
                    else
                    {
                        if (errorNode.InnerXml != "OK") // checking reply 
                        {
                            WriteErrorLog("Name not set");
                            return false;
                        }
                    }
                }
                catch (Exception e)
                {
                    // reply is still empty if PostData itself threw, so the log then shows only
                    // the exception.
                    WriteErrorLog("Reset DeviceID UserID:" + e.ToString() + " " + reply);
                    return false;
                }
                return true; // success
            }
            else
            {
                
              // not activated yet
  
                WriteErrorLog("Activation Code not set\r\nUser details changes have not been posted to the MMS");
                // Returns false without any network call.
                return false;
            }

        }

        /// <summary>
        /// get personnel name
        /// </summary>
        /// <param name="personnelKey"></param>
        /// <returns></returns>
        private string GetPersonnelName(int personnelKey)
        {
            OleDbDataReader reader = null;
            string retVal = "";
            try
            {
                OleDbCommand cmd = new OleDbCommand("select M_FirstName, M_LastName from tblPersonnel where PersonnelKey = @key", accessConnection);
                cmd.Parameters.Add("@key", OleDbType.Integer).Value = personnelKey;
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // When a row is found the names are always joined with one space, so a missing
                    // first name gives a leading space and a missing last name a trailing one.
                    // With no row the result stays empty.
                    retVal = (DBNull.Value.Equals(reader["M_FirstName"])) ? "" : (string)reader["M_FirstName"];
                    retVal += " ";
                    retVal += (DBNull.Value.Equals(reader["M_LastName"])) ? "" : (string)reader["M_LastName"];
                }
            }
            catch (Exception e)
            {
                WriteErrorLog(e.Message);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

            }
            return retVal;
        }

        /// <summary>
        /// get personnel first and last names
        /// </summary>
        /// <param name="personnelKey"></param>
        /// <returns></returns>
        private string[] GetPersonnelNames(int personnelKey)
        {
            OleDbDataReader reader = null;
            string retVal = "";
            try
            {
                OleDbCommand cmd = new OleDbCommand("select M_FirstName, M_LastName from tblPersonnel where PersonnelKey = @key", accessConnection);
                cmd.Parameters.Add("@key", OleDbType.Integer).Value = personnelKey;
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    retVal = (DBNull.Value.Equals(reader["M_FirstName"])) ? "" : (string)reader["M_FirstName"];
                    retVal += " ";
                    retVal += (DBNull.Value.Equals(reader["M_LastName"])) ? "" : (string)reader["M_LastName"];
                    // Returns on the first row read, and the finally still runs and closes the
                    // reader. Element 0 is the first name and element 1 the last, each empty when
                    // null.
                    return new string[] { ((DBNull.Value.Equals(reader["M_FirstName"])) ? "" : (string)reader["M_FirstName"]), ((DBNull.Value.Equals(reader["M_LastName"])) ? "" : (string)reader["M_LastName"]) };
                }
            }
            catch (Exception e)
            {
                WriteErrorLog(e.Message);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }

            // Returns null, not an empty array, when no row matches or the query fails, so callers
            // must check before indexing.
            return null;
        }

        /// <summary>
        /// get personnel DisplayPartPrices
        /// </summary>
        /// <param name="personnelKey"></param>
        /// <returns></returns>
        private string GetPersonnelDisplayPartPrices(int personnelKey)
        {
            OleDbDataReader reader = null;
            string retVal = "";
            try
            {
                OleDbCommand cmd = new OleDbCommand("select M_DisplayPartPrices from tblPersonnel where PersonnelKey = @key", accessConnection);
                cmd.Parameters.Add("@key", OleDbType.Integer).Value = personnelKey;
                reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    // Uses the same Yes-to-Y rule as GetPersonnelUpdateTime; GenerateJobXML sends
                    // the result as showPrices.
                    retVal = (DBNull.Value.Equals(reader["M_DisplayPartPrices"])) ? "N" : ((string)reader["M_DisplayPartPrices"]) == "Yes" ? "Y" : "N";
                }
            }
            catch (Exception e)
            {
                WriteErrorLog(e.Message);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }

            }
            return retVal;
        }

        /// <summary>
        /// get a common fault description
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        private string GetCommonFaultDesc(int code)
        {
            string desc = string.Empty;
            OleDbDataReader readerFault = null;
            try
            {
                OleDbCommand cmdFaults = new OleDbCommand("SELECT * FROM tblCommonFault WHERE M_FaultKey=@key", accessConnection);
                // AddWithValue infers the parameter type from the int argument.
                cmdFaults.Parameters.AddWithValue("@key", code);
                readerFault = cmdFaults.ExecuteReader();

                // The last row wins; an unknown code returns an empty string rather than throwing.
                while (readerFault.Read())
                {
                    desc = (DBNull.Value.Equals(readerFault["M_FaultDescription"])) ? "" : (string)readerFault["M_FaultDescription"];
                }
            }
            catch (Exception e)
            {
                // Unlike the other lookups, failures are rethrown, wrapped in a new Exception
                // carrying the full original text, after the finally closes the reader.
                throw new Exception("Failed to find common fault:" + e.ToString());
            }
            finally
            {
                if (readerFault != null)
                {
                    readerFault.Close();
                }

            }
            return desc;

        }

        /// <summary>
        /// generate the common faults XML
        /// </summary>
        /// <returns></returns>
        private string GenerateCommonFaultsXml()
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlElement xmlChild;
            OleDbDataReader readerFaults = null;
            // The root is sels, with no type attribute, unlike the data-rooted messages; each s
            // element holds a code and a description.
            xmlDoc.LoadXml("<sels/>");
            XmlElement root = xmlDoc.DocumentElement;

            try
            {
                // Rows come back in M_FaultDescription order, so the s elements follow the
                // description text.
                OleDbCommand cmdFaults = new OleDbCommand("SELECT * FROM tblCommonFault ORDER BY M_FaultDescription", accessConnection);
                readerFaults = cmdFaults.ExecuteReader();
                while (readerFaults.Read())
                {
                    xmlChild = xmlDoc.CreateElement("s");
                    root.AppendChild(xmlChild);
                    // M_FaultKey must be a non-null int; otherwise the cast throws and the whole
                    // list fails through the rethrow below.
                    xmlChild.SetAttribute("code", Convert.ToString((int)readerFaults["M_FaultKey"]));
                    xmlChild.SetAttribute("sel", (DBNull.Value.Equals(readerFaults["M_FaultDescription"])) ? "" : (string)readerFaults["M_FaultDescription"]);

                }
            }
            catch (Exception e)
            {
                // Wraps and rethrows, so callers never receive a partial list.
                throw new Exception("Failed to generate faults XML:" + e.ToString());
            }
            finally
            {
                if (readerFaults != null)
                {
                    readerFaults.Close();
                }

            }

 
            return xmlDoc.OuterXml;
        }




        /// <summary>
        /// Used in transforming the Reject, Delay, Cancel & Hold reasons into an XML list.
        /// </summary>
        /// <returns></returns>
        private string GenerateReasonXML()
        {

            XmlDocument xmlDoc = new XmlDocument();

            OleDbDataReader readerRej = null;

            xmlDoc.LoadXml("<data/>");

            XmlElement root = xmlDoc.DocumentElement;
            // Four lists are appended in a fixed order (rejection, delay, cancel, hold), each
            // filled by its own query.
            root.SetAttribute("type", "NEW_REASONS");

            // <rejection>
            XmlElement listRejection = xmlDoc.CreateElement("rejection");
            root.AppendChild(listRejection);

            try
            {
                OleDbCommand cmdRej = new OleDbCommand("select * from tblRejectReason", accessConnection);
                // readerRej is reused for all four queries, and each section's finally closes it
                // before the next ExecuteReader runs.
                readerRej = cmdRej.ExecuteReader();

                while (readerRej.Read())
                {
  
                    XmlElement r = xmlDoc.CreateElement("r");
                    listRejection.AppendChild(r);
                    // Nulls become empty attributes; a non-null key must be an int or the cast
                    // throws into the catch.
                    r.SetAttribute("code", (DBNull.Value.Equals(readerRej["M_RejectKey"])) ? "" : Convert.ToString((int)readerRej["M_RejectKey"]));
                    r.SetAttribute("reason", (DBNull.Value.Equals(readerRej["M_RejectDescription"])) ? "" : (string)readerRej["M_RejectDescription"]);

                }
            }
            catch (Exception e)
            {
                // A failure is logged and leaves this list partly filled or empty, but the next
                // list is still built.
                WriteErrorLog(e.Message);
            }
            finally
            {
                if (readerRej != null)
                {
                    readerRej.Close();
                }

            }

            // <delay>
            XmlElement listDelay = xmlDoc.CreateElement("delay");
            root.AppendChild(listDelay);

            try
            {
                OleDbCommand cmdDel = new OleDbCommand("select * from tblDelayReason", accessConnection);
                readerRej = cmdDel.ExecuteReader();

                while (readerRej.Read())
                {
                    
                    // Delay entries use element d, while rejection entries use r.
                    XmlElement r = xmlDoc.CreateElement("d");
                    listDelay.AppendChild(r);
                    r.SetAttribute("code", (DBNull.Value.Equals(readerRej["M_DelayKey"])) ? "" : Convert.ToString((int)readerRej["M_DelayKey"]));
                    r.SetAttribute("reason", (DBNull.Value.Equals(readerRej["M_DelayDescription"])) ? "" : (string)readerRej["M_DelayDescription"]);
                }
            }
            catch (Exception e)
            {
                WriteErrorLog(e.Message);
            }
            finally
            {
                if (readerRej != null)
                {
                    readerRej.Close();
                }
            }

            // </delay>

            // <cancel>
            XmlElement listCan = xmlDoc.CreateElement("cancel");
            root.AppendChild(listCan);


            try
            {
                OleDbCommand cmdCan = new OleDbCommand("select * from tblCancelReason", accessConnection);
                readerRej = cmdCan.ExecuteReader();

                while (readerRej.Read())
                {

                    // Cancel entries use element c.
                    XmlElement c = xmlDoc.CreateElement("c");
                    listCan.AppendChild(c);
                    c.SetAttribute("code", (DBNull.Value.Equals(readerRej["M_CancelKey"])) ? "" : Convert.ToString((int)readerRej["M_CancelKey"]));
                    c.SetAttribute("reason", (DBNull.Value.Equals(readerRej["M_CancelDescription"])) ? "" : (string)readerRej["M_CancelDescription"]);
                }
            }
            catch (Exception e)
            {
                WriteErrorLog(e.Message);
            }
            finally
            {
                if (readerRej != null)
                {
                    readerRej.Close();
                }

            }
            // </cancel>

            // <hold>
            XmlElement listHold = xmlDoc.CreateElement("hold");
            root.AppendChild(listHold);


            try
            {
                OleDbCommand cmdHold = new OleDbCommand("select * from tblHoldReason", accessConnection);
                readerRej = cmdHold.ExecuteReader();

                while (readerRej.Read())
                {

                    // Hold entries also use element c, so a receiver can tell cancel from hold
                    // only by the parent element.
                    XmlElement c = xmlDoc.CreateElement("c");
                    listHold.AppendChild(c);
                    c.SetAttribute("code", (DBNull.Value.Equals(readerRej["M_HoldKey"])) ? "" : Convert.ToString((int)readerRej["M_HoldKey"]));
                    c.SetAttribute("reason", (DBNull.Value.Equals(readerRej["M_HoldDescription"])) ? "" : (string)readerRej["M_HoldDescription"]);
                }
            }
            catch (Exception e)
            {
                // As in the other sections, the error is logged and the reasons XML is still
                // returned with whatever was built.
                WriteErrorLog(e.Message);
            }
            finally
            {
                if (readerRej != null)
                {
                    readerRej.Close();
                }

            }
            // </hold>

            return xmlDoc.OuterXml;
        }

    }
}
