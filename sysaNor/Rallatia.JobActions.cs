/*
 * Applies queued device messages to the job system: job status changes, shift times, asset files,
 * job parts and filled-in PDF forms. Each Process method parses one XML message and reads
 * attributes off its action element. It then calls shared helpers such as UpdateJobStatus or
 * getDatetime and returns a status string for the caller to store. An additional form is assembled
 * from several InQ rows in the SQLite connection: a form row plus its section rows, matched by job
 * and form ID, are merged into one XML tree, rendered into a PDF template and saved under a
 * week-ending folder. Personnel shift and asset data go through the OleDb connection, whose
 * parameters bind by position, so the order of Add calls must follow the order of markers in each
 * SQL text.
 */
using System;
using System.Data.OleDb;
using System.Data.SQLite;
using O2S.Components.PDF4NET.PDFFile;
using System.Xml;
using System.Globalization;
using System.Data;

using System.IO;
using System.Threading;
using System.Data.SqlClient;

using GenericFormsDLL;
using O2S.Components.PDF4NET;


namespace sysaNor
{
    partial class Rallatia
    {
        // Process Replalce All forms on the InQ
        private PDFDocument ProcessAdditionalForms(int iUserID, string job, DateTime updateTime)
        {
            // Renders every queued additional form of one user for the given job into a PDF. Once
            // any form fails, errorState makes each later matching form in the loop fail too, and
            // the method ends by throwing. The final UpdateAdditionalForms call, which marks rows
            // Processed, therefore runs only when every form for the job succeeded. The returned
            // document is the null set here; the PDFs themselves are saved to disk and recorded
            // through insertForm.
            bool errorState=false;
            PDFDocument returnPDF = null;

            // Try and process all additional forms in the InQ
            SQLiteCommand cmd = new SQLiteCommand(@"SELECT iMessageId, cMessage FROM InQ WHERE iUserID=@iUserID AND cStatus=@cStatus ORDER BY iMessageId", mservConnection);
            // Only rows still in Additional Form status are fetched, in iMessageId order, which is
            // the order the failure cascade in the catch below relies on.
            cmd.Parameters.AddWithValue("@iUserID", iUserID);
            cmd.Parameters.AddWithValue("@cStatus", "Additional Form");
            SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
            DataTable dt = new DataTable();
            // The form rows are read into memory once, so the failure UPDATE further down does not
            // change the rows this loop still walks.
            da.Fill(dt);

            foreach (DataRow dr in dt.Rows)
            {
                try
                {
                    XmlDocument doc2 = new XmlDocument();
                    doc2.LoadXml((string)dr["cMessage"]);
                    string sJob = string.Empty;
                    // The job number may arrive as either a jobno or a jobnum attribute. If
                    // neither exists, nod is null and reading Value throws, which sends this row
                    // to the catch below and marks it Failed.
                    XmlNode nod = doc2.SelectSingleNode("/MTYMessage/action/@jobno");
                    if (nod == null) nod = doc2.SelectSingleNode("/MTYMessage/action/@jobnum");
                    sJob = nod.Value;

                    // Forms for other jobs are skipped here and keep their status, unless a
                    // failure cascade below changes it in the table.
                    if (job == sJob)
                    {
                        if (errorState)
                        {
                            // Thrown into the catch below, so this form is logged and marked
                            // Failed just like the one that failed first.
                            throw new Exception("Previous form already failed. Now failing all others.");
                        }

                        string removeFormType = string.Empty;
                        string removeFormID = string.Empty;
                        string removeFormPDFName = string.Empty;

                        // fin is the form element inside doc2, and matching sections are appended
                        // to it. The whole element is what gets passed to the form filler. Its
                        // name attribute picks the template file and its id attribute links
                        // sections to this form.
                        XmlNode fin = doc2.SelectSingleNode("/MTYMessage/action/extra/form");
                        int sections = 0;

                        removeFormType = DecodeXML(fin.SelectSingleNode("./@name").Value);
                        removeFormID = fin.SelectSingleNode("./@id").Value;

                        // Get all sections of this additional form
                        SQLiteCommand cmd2 = new SQLiteCommand(@"SELECT iMessageID, cMessage FROM InQ WHERE iUserID=@iUserID AND cStatus=@cStatus ORDER BY iMessageId", mservConnection);
                        cmd2.Parameters.AddWithValue("@iUserID", iUserID);
                        cmd2.Parameters.AddWithValue("@cStatus", "Additional Section");
                        SQLiteDataAdapter da2 = new SQLiteDataAdapter(cmd2);
                        DataTable dt2 = new DataTable();
                        da2.Fill(dt2);

                        // All Additional Section rows of the user are scanned again for each form.
                        // A section belongs to this form only when both its job number and its
                        // userformsID equal the form's job and id.
                        foreach (DataRow dr2 in dt2.Rows)
                        {
                            string sectionFormID = string.Empty;
                            string sectionJob = string.Empty;
                            XmlDocument doc3 = new XmlDocument();
                            try
                            {
                                doc3.LoadXml((string)dr2["cMessage"]);
                                XmlNode nod2 = doc3.SelectSingleNode("/MTYMessage/action/@jobno");
                                if (nod2 == null) nod2 = doc3.SelectSingleNode("/MTYMessage/action/@jobnum");
                                sectionJob = nod2.Value;
                                sectionFormID = doc3.SelectSingleNode("/MTYMessage/action/extra/section/@userformsID").Value;

                                // Is this section part of the current form?
                                if ((sectionJob == sJob) && (sectionFormID == removeFormID))
                                {
                                    XmlNode currnode = doc3.SelectSingleNode("/MTYMessage/action/extra/section");
                                    // ImportNode with deep set to true copies the whole section
                                    // subtree into doc2, because a node owned by doc3 cannot be
                                    // appended under a node of doc2. The source row's message ID
                                    // is stamped on the copy as an iMessageID attribute.
                                    XmlNode importnode = doc2.ImportNode(doc3.SelectSingleNode("/MTYMessage/action/extra/section"), true);
                                    ((XmlElement)importnode).SetAttribute("iMessageID", Convert.ToString((long)dr2["iMessageID"]));
                                    fin.AppendChild(importnode);
                                    sections++;
                                }
                            }
                            catch (Exception ex)
                            {
                                // A bad section is marked Failed on its own and the scan goes on,
                                // so the form can still render from its other sections; only a
                                // form with zero matched sections fails outright.
                                WriteErrorLog("ProcessAdditionalForms: section XML:" + ex.ToString());
                                updateInQStatus((long)dr2["iMessageId"], InboxItemStatus.Failed.ToString());
                            }
                        }

                        if (sections > 0)
                        {
                            //Generate timestamp
                            long ticks = new DateTime(1970, 1, 1).Ticks;
                            // Whole seconds since the Unix epoch, with the current millisecond
                            // count appended as text and no padding. For example, 1000 seconds and
                            // 7 ms give "10007", while 1000 seconds and 123 ms give "1000123".
                            long unixtime = ((DateTime.UtcNow.Ticks - ticks) / TimeSpan.TicksPerSecond);
                            formAnswers["dateTimestamp"] = unixtime.ToString() + DateTime.UtcNow.Millisecond.ToString();

                            // The template is chosen by the decoded form name: a name of X opens
                            // X_template.pdf in the PDFTemplates folder beside the install
                            // directory. The IsPathInsideFolder check throws before anything is
                            // opened if the resulting path is rejected.
                            string filename = installDir + "\\..\\PDFTemplates\\" + removeFormType + "_template.pdf";
                            if (!IsPathInsideFolder(installDir + "\\..\\PDFTemplates", filename))
                            {
                                throw new Exception("Invalid form template name: " + removeFormType);
                            }
                            // Try and open template file

                            PDFDocument retPDF = null;

                            // The template is opened straight from the file and is closed in the
                            // finally block whether or not populating succeeds.
                            PDFFile pdfDoc = O2S.Components.PDF4NET.PDFFile.PDFFile.FromFile(filename);
                            GenericForm form = new GenericForm();

                            try
                            {
                                // The form filler receives an empty XmlDocument and the form
                                // element with its sections, and calls back into PopulateForm and
                                // FormCommand. It shares formAnswers by reference, which is why
                                // dateTimestamp is set just before. The FlattenForms and
                                // DebugForms system parameters become flags by upper-casing them
                                // and comparing to YES.
                                retPDF = form.PopulateForm(new XmlDocument(), fin, pdfDoc, new GenericForm.ConnectorPopulateForm(this.PopulateForm), ref formAnswers, new GenericForm.ConnectorCommand(this.FormCommand), GetSystemParam("FlattenForms").ToUpper() == "YES", GetSystemParam("DebugForms").ToUpper() == "YES");
                            }
                            finally
                            {
                                // The template is closed once populating is done, or has failed;
                                // retPDF is a separate document that is still saved below.
                                pdfDoc.Close();
                            }

                            // A null result from the form filler skips saving and recording, yet
                            // the form still counts as successful and does not trigger the failure
                            // cascade.
                            if (retPDF != null)
                            {
                                // send image
                                PDFDocumentInformation pdfInformation = new PDFDocumentInformation();
                                pdfInformation.Title = removeFormType;
                                pdfInformation.Producer = "Rallatia for LorraLor";
                                pdfInformation.CreationDate = DateTime.Now;
                                retPDF.DocumentInformation = pdfInformation;

                                //  Save the PDF away ready for transfer
                                string weekending = "we_" + getLastDateOfWeek(updateTime);
                                // Output goes under the PDFOutput system parameter, in a subfolder
                                // named we_ plus the date from getLastDateOfWeek. The file name is
                                // the job number plus the current tick count, which keeps repeated
                                // renders of one job apart.
                                string output_path = GetSystemParam("PDFOutput") + @"\" + weekending;
                                string pdfname = (string)job + "_" + DateTime.Now.Ticks + ".pdf";
                                if (!IsPathInsideFolder(output_path, output_path + @"\" + pdfname))
                                {
                                    throw new Exception("Invalid PDF file name: " + pdfname);
                                }
                                if (!Directory.Exists(output_path))
                                {
                                    // A failed CreateDirectory is swallowed here; the
                                    // Directory.Exists check after it decides between saving and
                                    // logging.
                                    try
                                    {
                                        Directory.CreateDirectory(output_path);
                                    }
                                    catch { }
                                }

                                if (Directory.Exists(output_path))
                                {
                                    retPDF.Save(output_path + @"\" + pdfname);
                                }
                                else
                                {
                                    WriteErrorLog("Error creating PDF Dir\r\n" + output_path + "\r\n" + pdfname);
                                }
                                // The relative path, week folder plus file name, is recorded with
                                // the form title whether or not the save above took place.
                                insertForm((string)job, weekending + @"\" + pdfname, retPDF.DocumentInformation.Title);


                            }
                        }
                        else
                        {
                            // Falls to the catch below, which marks this form Failed along with
                            // every later queued form of this user.
                            throw new Exception("No sections found for this additional form.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Mark this one as failed and all following additional forms
                    WriteErrorLog("ProcessAdditionalForms: iMessageId=" + Convert.ToString((long)dr["iMessageId"]) + " exception: " + ex.ToString());
                    // The failing row is marked Failed. cmd3 then marks every later Additional
                    // Form row of this user as Failed in the table, whatever its job. Rows with a
                    // lower iMessageId keep their status, and PDFs already saved for them stay on
                    // disk.
                    updateInQStatus((long)dr["iMessageId"], InboxItemStatus.Failed.ToString());
                    SQLiteCommand cmd3 = new SQLiteCommand(@"UPDATE InQ SET cStatus='Failed' WHERE cStatus='Additional Form' AND iUserID=@iUserID AND iMessageID>@iMessageId", mservConnection);
                    cmd3.Parameters.AddWithValue("@iUserID", iUserID);
                    cmd3.Parameters.AddWithValue("@iMessageId", (long)dr["iMessageId"]);
                    cmd3.ExecuteNonQuery();
                    // errorState makes each later matching row in this loop throw at once, and
                    // makes the method throw after the loop.
                    errorState = true;
                }
            }

            if (errorState)
            {
                // Throwing here skips UpdateAdditionalForms, so forms of this job that rendered
                // before the failure keep their Additional Form status.
                throw new Exception("There were problems processing the additional forms.");
            }

            // Set status for these back to Processed (from Inbox)
            UpdateAdditionalForms(iUserID, job, InboxItemStatus.Processed.ToString());

            return returnPDF;
        }

        /// <summary>
        /// Sets the given status on each queued Additional Form row of the user whose job number
        /// equals job. Each of that form's sections, found by job and userformsID, is set to
        /// Processed whatever status was passed. There is no per-row catch around parsing the form
        /// or section messages, so a malformed one throws out of the method.
        /// </summary>
        private void UpdateAdditionalForms(int iUserID, string job, string status)
        {
            // Process the straight through to server forms i.e. additional forms
            SQLiteCommand cmd = new SQLiteCommand(@"SELECT iMessageId, cMessage FROM InQ WHERE iUserID=@iUserID AND cStatus=@cStatus ORDER BY iMessageId", mservConnection);
            cmd.Parameters.AddWithValue("@iUserID", iUserID);
            cmd.Parameters.AddWithValue("@cStatus", "Additional Form");
            SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
            DataTable dt = new DataTable();
            da.Fill(dt);

            foreach (DataRow dr in dt.Rows)
            {
                XmlDocument doc2 = new XmlDocument();
                doc2.LoadXml((string)dr["cMessage"]);
                XmlNode nod = doc2.SelectSingleNode("/MTYMessage/action/@jobno");
                if (nod == null) nod = doc2.SelectSingleNode("/MTYMessage/action/@jobnum");
                string sJob = nod.Value;

                if (job == sJob)
                {
                    // The form row is updated before its sections are looked up, and a form
                    // without an id attribute gets only this update.
                    updateInQStatus((long)dr["iMessageId"], status);
                    // Get all sections of this additional form
                    if (doc2.SelectSingleNode("/MTYMessage/action/extra/form/@id") != null)
                    {
                        string formID = doc2.SelectSingleNode("/MTYMessage/action/extra/form/@id").Value;
                        SQLiteCommand cmd2 = new SQLiteCommand(@"SELECT iMessageId, cMessage FROM InQ WHERE iUserID=@iUserID AND cStatus=@cStatus ORDER BY iMessageId", mservConnection);
                        cmd2.Parameters.AddWithValue("@iUserID", iUserID);
                        cmd2.Parameters.AddWithValue("@cStatus", "Additional Section");
                        SQLiteDataAdapter da2 = new SQLiteDataAdapter(cmd2);
                        DataTable dt2 = new DataTable();
                        da2.Fill(dt2);

                        foreach (DataRow dr2 in dt2.Rows)
                        {
                            XmlDocument doc3 = new XmlDocument();
                            doc3.LoadXml((string)dr2["cMessage"]);
                            XmlNode nod2 = doc3.SelectSingleNode("/MTYMessage/action/@jobno");
                            if (nod2 == null) nod2 = doc3.SelectSingleNode("/MTYMessage/action/@jobnum");
                            string sectionJob = nod2.Value;
                            string sectionFormID = string.Empty;

                            try
                            {
                                // A section with no userformsID is logged and kept with an empty
                                // form ID instead of stopping the scan.
                                sectionFormID = doc3.SelectSingleNode("/MTYMessage/action/extra/section/@userformsID").Value;
                            }
                            catch (Exception ex)
                            {
                                WriteErrorLog("UpdateAdditionalForms: get sformID:" + ex.ToString());
                            }

                            // Is this section part of the current form?
                            if (sectionJob == sJob && sectionFormID == formID)
                            {
                                updateInQStatus((long)dr2["iMessageId"], InboxItemStatus.Processed.ToString());
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Saves an asset message as its own XML file under siteassets, named from the job, the
        /// asset code and the current ticks. It returns Processed on success. It returns Failed if
        /// either attribute is missing, the name fails the folder check, or saving throws. The job
        /// number is read from a root action element, so the action element must be the document
        /// root here.
        /// </summary>
        private string ProcessAsset(int iUserID, long iMessageID, XmlDocument doc)
        {
            string returnStatus = "Failed";
            string jobNumber = string.Empty;
            string AssetKey = string.Empty;
            try
            {
                jobNumber = doc.SelectSingleNode("/action/@jobno").Value;
                AssetKey = doc.SelectSingleNode("/action/extra/asset/@M_SiteAssetCode").Value;
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessAsset: getting job number / M_SiteAssetCode\r\nJobNumber: " + jobNumber + " M_SiteAssetCode: " + AssetKey + "\r\n" + ex.ToString());
                return returnStatus;
            }

            string filePath = installDir + @"\siteassets\" + jobNumber + "_" + AssetKey + "_" + DateTime.Now.Ticks.ToString() + ".xml";
            // The pause comes after the tick count is read, so a later call on this thread reads a
            // larger tick value and back-to-back assets with the same job and code get different
            // file names.
            Thread.Sleep(50);
            try
            {
                if (!IsPathInsideFolder(installDir + @"\siteassets", filePath))
                {
                    WriteErrorLog("ProcessAsset: invalid asset file name\r\nJobNumber: " + jobNumber + " M_SiteAssetCode: " + AssetKey);
                    return returnStatus;
                }
                doc.Save(filePath);
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessAsset: saving asset:" + ex.ToString());
                return returnStatus;
            }

            returnStatus = "Processed";

            return returnStatus;
        }
        /// <summary>
        /// Deletes the link between the job and the asset code given in the value attribute from
        /// tblJobAsset. A missing attribute, a non-numeric asset code or a database error returns
        /// Failed. A delete that matches no row is logged but still returns Processed.
        /// </summary>
        private string RemoveAsset(int iUserID, long iMessageID, XmlDocument doc)
        {
            string returnStatus = "Failed";
            string jobNumber = string.Empty;
            string AssetKey = string.Empty;
            try
            {
                jobNumber = doc.SelectSingleNode("/action/@jobno").Value;
            }
            catch (Exception ex)
            {
                WriteErrorLog("RemoveAsset: getting job number:" + ex.ToString());
                return returnStatus;
            }
            try
            {
                AssetKey = doc.SelectSingleNode("/action/@value").Value;
            }
            catch (Exception ex)
            {
                WriteErrorLog("RemoveAsset: getting asset number:" + ex.ToString());
                return returnStatus;
            }

            try
            {
                OleDbCommand cmd9 = new OleDbCommand(@"delete from tblJobAsset where M_SiteAssetCode = @assetcode and M_JobCode = @job", accessConnection);
                // OleDb binds these by position, so assetcode must be added before job to match
                // the order of markers in the DELETE text. Int32.Parse throws on a non-numeric
                // code, which lands in the catch and returns Failed.
                cmd9.Parameters.AddWithValue("@assetcode", Int32.Parse(AssetKey));
                cmd9.Parameters.AddWithValue("@job", jobNumber);
                if (cmd9.ExecuteNonQuery() == 0)
                {
                    WriteErrorLog("RemoveAsset: An error occured whilst attempting to remove (SiteAssetCode: " + AssetKey + ") from Job: " + jobNumber);
                    return "Processed";
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("RemoveAsset:" + ex.ToString());
                return returnStatus;
            }

            returnStatus = "Processed";

            return returnStatus;
        }

        /// <summary>
        /// Records a shift start in two places: the M_StartShift column of tblPersonnel and a new
        /// tblPersonnelShiftTime history row holding the same value. ProcessEndShift later finds
        /// that history row by this exact start time, so the two writes must agree. A personnel key
        /// of 1 from GetUserPersonnelKey returns Failed before any write.
        /// </summary>
        private string ProcessStartShift(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message

            int PersonnelKey = GetUserPersonnelKey(iUserID);
            if (PersonnelKey == 1) return InboxItemStatus.Failed.ToString();

            // Work out the values from the tags
            string pDate = doc.SelectSingleNode(@"/action/@date").Value;       // Date
            string pTime = doc.SelectSingleNode(@"/action/@time").Value;       // Time
            // The date and time attributes are joined with one space and must together fit
            // dd/MM/yyyy HH:mm in the invariant culture, with two-digit day, month, hour and
            // minute.
            string startShift = pDate + " " + pTime;

            // update personnel with start shift time
            OleDbCommand cmd = new OleDbCommand(@"update tblPersonnel set M_StartShift = @startshift where PersonnelKey = @personnelkey", accessConnection);
            try
            {
                // Parameters are added in the order of the SQL markers because OleDb binds by
                // position. A date or time that does not fit the pattern throws inside this try,
                // and the method returns Failed.
                cmd.Parameters.AddWithValue("@startshift", DateTime.ParseExact(startShift, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                cmd.Parameters.Add("@personnelkey", OleDbType.Integer).Value = PersonnelKey;
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessStartShift:" + ex.Message);
                status = InboxItemStatus.Failed.ToString();
            }

            // add entry to shift time history
            OleDbCommand cmd2 = new OleDbCommand(@"insert into tblPersonnelShiftTime (PersonnelKey,M_StartShift) values(@personnelkey,@startshift)", accessConnection);
            // A failed history insert is only logged, so the returned status reflects the
            // tblPersonnel update alone.
            try
            {
                cmd2.Parameters.Add("@personnelkey", OleDbType.Integer).Value = PersonnelKey;
                cmd2.Parameters.AddWithValue("@startshift", DateTime.ParseExact(startShift, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                cmd2.ExecuteNonQuery();
                
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessStartShift:" + ex.Message + " SQL:" + cmd2.CommandText);
            }

            return status;
        }

        /// <summary>
        /// Records a shift end by setting M_EndShift on tblPersonnel and then closing the matching
        /// history row. That row is found by personnel key and by the start time stored by
        /// ProcessStartShift. A failure in either update returns Failed, while a failed start-time
        /// read is only logged.
        /// </summary>
        private string ProcessEndShift(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();

            int PersonnelKey = GetUserPersonnelKey(iUserID);
            if (PersonnelKey == 1) return InboxItemStatus.Failed.ToString();


            doc.LoadXml(sMessage); // parse the message

            // Work out the values from the tags
            string pDate = doc.SelectSingleNode(@"/action/@date").Value;       // Date
            string pTime = doc.SelectSingleNode(@"/action/@time").Value;       // Time
            string endShift = pDate + " " + pTime;

            // Get the start shift
            DateTime StartShift = DateTime.Now;
            // If no tblPersonnel row comes back, the read throws, or M_StartShift cannot be cast
            // to DateTime, StartShift keeps the current time. The history update then matches only
            // a row with that start value. With several rows returned, the last one read wins.
            OleDbDataReader rs = null;
            try
            {
                OleDbCommand cmd = new OleDbCommand(@"select M_StartShift from tblPersonnel where PersonnelKey = @personnelkey", accessConnection);
                cmd.Parameters.Add("@personnelkey", OleDbType.Integer).Value = PersonnelKey;
                rs = cmd.ExecuteReader();
                while (rs.Read())
                {
                    StartShift = (DateTime)rs["M_StartShift"];
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessEndShift:" + ex.Message);
            }
            finally
            {
                if (rs != null)
                {
                    rs.Close();
                }
            }

            // update personnel with start shift time
            OleDbCommand cmd2 = new OleDbCommand(@"update tblPersonnel set M_EndShift = @endshift where PersonnelKey = @personnelkey", accessConnection);
            try
            {
                cmd2.Parameters.AddWithValue("@endshift", DateTime.ParseExact(endShift, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                cmd2.Parameters.Add("@personnelkey", OleDbType.Integer).Value = PersonnelKey;
                cmd2.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessEndShift:" + ex.Message);
                status = InboxItemStatus.Failed.ToString();
            }

            // add entry to shift time history
            OleDbCommand cmd3 = new OleDbCommand(@"update tblPersonnelShiftTime set M_EndShift = @endshift where PersonnelKey = @personnelkey and M_StartShift = @startshift", accessConnection);
            // endshift, personnelkey and startshift are added in the same order as their markers.
            // A history row is updated only when its M_StartShift equals StartShift exactly, and
            // zero matched rows is not treated as a failure.
            try
            {
                cmd3.Parameters.AddWithValue("@endshift", DateTime.ParseExact(endShift, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
                cmd3.Parameters.Add("@personnelkey", OleDbType.Integer).Value = PersonnelKey;
                cmd3.Parameters.AddWithValue("@startshift", StartShift);
                cmd3.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessEndShift:" + ex.Message);
                status = InboxItemStatus.Failed.ToString();
            }

            return status;
        }

        /// <summary>
        /// Answers a request for data named by the value attribute. The value setup sends reasons
        /// and then setup data, stores sends stores data, and any other value sends nothing.
        /// Processed is returned in every case that gets this far, since the send calls return
        /// nothing to check.
        /// </summary>
        private string ProcessSendData(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message
            // Work out the values from the tags
            string value = doc.SelectSingleNode(@"/action/@value").Value;


            switch (value)
            {
                case "setup":
                    SendReasons(iUserID);
                    SendSetup(iUserID);
                    break;
                case "stores":
                    SendStores(iUserID);
                    break;
            }
            return status;
        }

        /// <summary>
        /// Marks the job DELIVERY at the time from getDatetime. The timestamp attribute must be
        /// present, because its Value is read directly and a missing node throws.
        /// </summary>
        private string ProcessJobDelivered(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message

            // Work out the values from the tags
            string jobnum = doc.SelectSingleNode(@"/action/@jobno").Value;  // Job number
            string datestamp = doc.SelectSingleNode(@"/action/@timestamp").Value;     // Date Stamp

            UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.DELIVERY, "", getDatetime(doc));
            return status;
        }

        /// <summary>
        /// Marks the job ACCEPT with no note, at the message time worked out by getDatetime.
        /// </summary>
        private string ProcessJobAccept(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message

            // Work out the values from the tags
            string jobnum = doc.SelectSingleNode(@"/action/@jobno").Value;  // Job number

            UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.ACCEPT, "", getDatetime(doc));
            return status;
        }

        /// <summary>
        /// Marks the job REJECT and stores the value attribute as the reason text; a missing value
        /// attribute throws before any update.
        /// </summary>
        private string ProcessJobReject(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message

            // Work out the values from the tags
            string jobnum = doc.SelectSingleNode(@"/action/@jobno").Value;  // Job number
            string rejreason = doc.SelectSingleNode(@"/action/@value").Value;

            UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.REJECT, rejreason, getDatetime(doc));
            return status;
        }

        /// <summary>
        /// Marks the job TRAVEL at the message time. The value attribute is an ETA offset decoded
        /// by getHours and getMinutes, and the string 000 means no estimate, which records an empty
        /// note.
        /// </summary>
        private string ProcessJobStartTravel(int iUserID, long iMessageID, string sMessage)
        {
            DateTime ta = (DateTime.Now);
            DateTime eta = (DateTime.Now);
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message
            // Work out the values from the tags
            string jobnum = doc.SelectSingleNode(@"/action/@jobno").Value;  // Job number
            string pDate = doc.SelectSingleNode(@"/action/@date").Value;       // Date
            string pTime = doc.SelectSingleNode(@"/action/@time").Value;       // Time
            string sEta = doc.SelectSingleNode(@"/action/@value").Value;    // ETA in minutes

            string startTravel = pDate + " " + pTime;
            int eta_hours = 0;
            int eta_min = 0;

            try
            {
                ta = getDatetime(doc);
                eta = ta;
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessJobStartTravel: Parse date and time:" + ex.ToString());
                return InboxItemStatus.Failed.ToString();
            }

            // Worked case: a message time of 10:00 with an offset that decodes to 1 hour and 30
            // minutes gives an ETA of 11:30. It is shown as HH:mm when it falls on the current
            // date, otherwise in the full culture-dependent ToString form. Hour or minute parts of
            // zero or less are not added.
            if (sEta != "000")
            {
                eta_hours = getHours(sEta);
                eta_min = getMinutes(sEta);

                if (eta_hours > 0) eta = eta.AddHours(eta_hours);
                if (eta_min > 0) eta = eta.AddMinutes(eta_min);

                UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.TRAVEL, "Estimated time of arrival - " + (eta.Date == DateTime.Now.Date ? eta.ToString("HH:mm") : eta.ToString()), ta);
            }
            else
            {
                UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.TRAVEL, "", ta);
            }

            return status;
        }

        /// <summary>
        /// Marks the job TRAVEL with a note built from the response's p3 message and its p4 arrival
        /// time. p4 must match HH:mm dd MMM yy in the invariant culture, with English month
        /// abbreviations such as Jan; otherwise the error is logged and FAILED is returned. Both
        /// parsed times pass through constrainDate before use.
        /// </summary>
        private string ProcessJobUpdateETA(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message
            DateTime ETA;
            // Work out the values from the tags
            string jobnum = doc.SelectSingleNode(@"/action/@jobno").Value;  // Job number
            string timestamp = doc.SelectSingleNode(@"/action/@timestamp").Value;
            string WorkType = doc.SelectSingleNode(@"/action/extra/response/@p1").Value; // type
            string message = doc.SelectSingleNode(@"/action/extra/response/@p3").Value;
            string timeofarrival = doc.SelectSingleNode(@"/action/extra/response/@p4").Value;    // eta 
            DateTime that;

            try
            {
                ETA = constrainDate(System.DateTime.ParseExact(timeofarrival, "HH:mm dd MMM yy", CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.ToString());
                return "FAILED";
            }

            // The timestamp is parsed outside any try, so a missing one, or one not in dd/MM/yyyy
            // HH:mm, throws out of the method.
            that = constrainDate(System.DateTime.ParseExact(timestamp, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));

            UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.TRAVEL, message + " - Estimated time of arrival - " + (ETA.Date == DateTime.Now.Date ? ETA.ToString("HH:mm") : ETA.ToString()), that);

            return status;
        }
        /// <summary>
        /// Marks the job ARRIVED at the message time. The value attribute must exist, because
        /// reading it throws otherwise, but its content does not change the update.
        /// </summary>
        private string ProcessJobArrived(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message

            // Work out the values from the tags
            string jobnum = doc.SelectSingleNode(@"/action/@jobno").Value;  // Job number
            string value = doc.SelectSingleNode(@"/action/@value").Value;
            UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.ARRIVED, "", getDatetime(doc));

            return status;
        }
        /// <summary>
        /// Returns the name of the first public property that reflection reports for the static
        /// type T; item serves only to infer T. A type with no public properties throws
        /// IndexOutOfRangeException.
        /// </summary>
        private static string GetName<T>(T item) where T : class
        {
            return typeof(T).GetProperties()[0].Name;
        }
        /// <summary>
        /// Builds the message's event time from its time and date attributes, falling back to its
        /// timestamp attribute. Each step catches its own errors and falls back to the current time
        /// or date. A final parse failure returns DateTime.Now, so callers get a value even from a
        /// message with none of these attributes. A successful result goes through constrainDate.
        /// </summary>
        private DateTime getDatetime(XmlDocument doc)
        {
            string ltime = string.Empty;
            try
            {
                ltime = doc.SelectSingleNode(@"/action/@time").Value;       // Time
            }
            catch (Exception)
            {
            }
            try
            {
                // A time of --:-- or a missing time is taken from the timestamp. An all-digit
                // value counts milliseconds after the Unix epoch and is formatted as UTC without
                // local conversion: 5400000 gives 01:30. Anything else goes through DateTime.Parse
                // in the current culture.
                if (ltime == "--:--" | ltime == string.Empty)
                {
                    string p = doc.SelectSingleNode(@"action/@timestamp").Value;     // Date Stamp
                    long x = -1;
                    if (long.TryParse(p, out x))
                    {
                        DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        dt = dt.AddMilliseconds(x);
                        ltime = dt.ToString(@"HH:mm");
                    }
                    else
                    {
                        ltime = DateTime.Parse(p).ToString(@"HH:mm");
                    }
                }
            }
            catch (Exception)
            {
                // Any failure here, including a missing timestamp attribute, uses the current
                // local time.
                ltime = DateTime.Now.ToString(@"HH:mm");
            }

            string ldate = string.Empty;
            try
            {
                ldate = doc.SelectSingleNode(@"/action/@date").Value;       // Date
            }
            catch (Exception)
            {
            }

            try
            {
                // A timestamp that is not in milliseconds is parsed as a date string here, and on
                // failure the date becomes today. A millisecond one is left to the next block.
                if ((ldate == "" | ldate == string.Empty) && !long.TryParse(doc.SelectSingleNode(@"action/@timestamp").Value, out _)) ldate = DateTime.Parse(doc.SelectSingleNode(@"action/@timestamp").Value).ToString(@"dd/MM/yyyy");
            }
            catch (Exception)
            {
                ldate = DateTime.Now.ToString(@"dd/MM/yyyy");
            }
            try
            {
                // By this point an empty ldate means the timestamp is all digits, since a missing
                // or non-numeric one was handled in the block above. The date then comes from the
                // same millisecond count: 86400000 plus 5400000 ms gives the day after the epoch,
                // at 01:30 from the time step.
                if (ldate == "" | ldate == string.Empty)
                {
                    string p = doc.SelectSingleNode(@"action/@timestamp").Value;     // Date Stamp

                    long x = -1;
                    if (long.TryParse(p, out x))
                    {
                        DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                        dt = dt.AddMilliseconds(x);
                        ldate = dt.ToString(@"dd/MM/yyyy");
                    }
                    else
                    {
                        ldate = DateTime.Parse(p).ToString(@"dd/MM/yyyy");
                    }
                }
            }
            catch (Exception)
            {
                ltime = DateTime.Now.ToString(@"HH:mm");
            }

            DateTime timestamp;
            try
            {
                // Date and time are joined and parsed as dd/MM/yyyy HH:mm in the invariant
                // culture. Any failure, for example a time that is not two-digit HH:mm, yields
                // DateTime.Now instead.
                timestamp = constrainDate(System.DateTime.ParseExact(ldate + " " + ltime, "dd/MM/yyyy HH:mm", CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                timestamp = System.DateTime.Now;
            }
            return timestamp;
        }
        /// <summary>
        /// Marks the job WORK at the message time. The value offset is handled as in
        /// ProcessJobStartTravel, with the note reading as an estimated time of completion; 000
        /// gives an empty note.
        /// </summary>
        private string ProcessJobStartWork(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message

            // Work out the values from the tags
            string jobnum = doc.SelectSingleNode(@"/action/@jobno").Value;  // Job number
            string value = doc.SelectSingleNode(@"/action/@value").Value;    // ETA in minutes
            int eta_hours = 0;
            int eta_min = 0;

            DateTime ta = getDatetime(doc);
            DateTime eta = ta;

            if (value != "000")
            {
                eta_hours = getHours(value);
                eta_min = getMinutes(value);

                if (eta_hours > 0) eta = eta.AddHours(eta_hours);
                if (eta_min > 0) eta = eta.AddMinutes(eta_min);

                UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.WORK, "Estimated time of completion - " + (eta.Date == DateTime.Now.Date ? eta.ToString("HH:mm") : eta.ToString()), ta);
            }
            else
            {
                UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.WORK, "", ta);
            }

            return status;
        }

        /// <summary>
        /// Marks the job CANCEL at the message time; the timestamp attribute must exist or reading
        /// it throws.
        /// </summary>
        private string ProcessJobCancel(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message
            // Work out the values from the tags
            string jobnum = doc.SelectSingleNode(@"/action/@jobno").Value;  // Job number
            string value = doc.SelectSingleNode(@"/action/@value").Value;
            string time_stamp = doc.SelectSingleNode(@"/action/@timestamp").Value;         // Date Time date stamp format

            int index = 0;
            // An integer value of -1 records a fixed requester text, and any other integer is
            // turned into text by GetCancelDesc. A non-integer value is stored as the reason text
            // itself.
            if (int.TryParse(value, out index))
            {
                if (index == -1) UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.CANCEL, "Requested by LorraLor", getDatetime(doc));
                else UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.CANCEL, GetCancelDesc(Convert.ToInt32(value)), getDatetime(doc));
            }
            else
            {
                UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.CANCEL, value, getDatetime(doc));
            }

            return status;
        }

        /// <summary>
        /// Marks the job PENDING with the GetHoldDesc text for the integer in p1, then a dash and
        /// the p2 text. A p1 that is not an integer string makes Convert.ToInt32 throw out of the
        /// method.
        /// </summary>
        private string ProcessJobHold(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message

            // Work out the values from the tags
            string jobnum = doc.SelectSingleNode(@"/action/@jobno").Value;  // Job number
            string value = doc.SelectSingleNode(@"/action/extra/response/@p1").Value;
            string tstamp = doc.SelectSingleNode(@"/action/extra/response/@p2").Value;
            // Each CR LF pair in p2 becomes a lone CR, so "a\r\nb" becomes "a\rb" before it joins
            // the note.
            tstamp = System.Text.RegularExpressions.Regex.Replace(tstamp, @"\r\n", '\r'.ToString());
            UpdateJobStatus(jobnum, (int)MobileJobStatusCodes.PENDING, GetHoldDesc(Convert.ToInt32(value)) + " - " + tstamp, getDatetime(doc));

            return status;
        }

        /// <summary>
        /// Adds a part to the job from the material element's Source, Key and Qty attributes.
        /// Source and Key must be integer strings, or Int32.Parse throws out of the method before
        /// anything is added.
        /// </summary>
        private string ProcessJobStoreMaterial(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message
            string jobnum = doc.SelectSingleNode(@"/action/@jobno").Value; // Job number
            int source = Int32.Parse(doc.SelectSingleNode(@"/action/extra/material/@Source").Value);
            int key = Int32.Parse(doc.SelectSingleNode(@"/action/extra/material/@Key").Value);
            string stockcode = doc.SelectSingleNode(@"/action/extra/material/@Code").Value;
            string qty = doc.SelectSingleNode(@"/action/extra/material/@Qty").Value;
            // An empty Qty returns Processed without adding a part. An unparseable Qty is logged
            // and returns Failed. A quantity of zero or less adds nothing, and only a positive
            // quantity calls CreateJobPart, whose status becomes the result. Convert.ToDecimal
            // reads Qty in the current culture.
            if (qty != "")
            {
                Decimal quantity;
                quantity = 0;
                try
                {
                    quantity = Convert.ToDecimal(qty);
                }
                catch (Exception ex)
                {
                    WriteErrorLog("Add Parts Failed: " + ex.ToString());
                    status = "Failed";
                    quantity = 0;
                }

                if (quantity > 0) status = CreateJobPart(jobnum, source, key, quantity);
            }
            return status;
        }

        /// <summary>
        /// Removes the part given by source and key from the job through DeleteJobPart and returns
        /// Failed when that call reports false. A non-numeric Source or Key throws from
        /// Convert.ToInt32 before any delete.
        /// </summary>
        private string ProcessJobDeleteStoreMaterial(int iUserID, long iMessageID, string sMessage)
        {
            XmlDocument doc = new XmlDocument();
            string status = InboxItemStatus.Processed.ToString();
            doc.LoadXml(sMessage); // parse the message
            string jobnum = doc.SelectSingleNode(@"/action/@jobno").Value; // Job number
            int source = Convert.ToInt32(doc.SelectSingleNode(@"/action/extra/material/@Source").Value);
            int key = Convert.ToInt32(doc.SelectSingleNode(@"/action/extra/material/@Key").Value);
            if (!DeleteJobPart(jobnum, source, key)) status = "Failed";
            return status;
        }
    }
}
