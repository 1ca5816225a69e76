/*
 * Turns one inbound XML message from an engineer's mobile device into database changes in two
 * stores: job, status-history and stock tables reached through OleDb commands, and user and
 * inbound-queue (InQ) rows reached through SQLite commands. ProcessAction reads and normalises the
 * action attribute, holds back everything except VERSION while the user's minimum connector
 * version is above the system's, checks job ownership for most job actions, and returns the chosen
 * handler's string outcome, such as "Processed", "Failed", "Not Processed", "Paused" or a
 * "Section-" tag. FORM messages are joined with earlier SECTION messages found in InQ.
 * Travel-style forms are then turned into new action messages, built by getActionXMl and passed to
 * saveInQMessage.
 */
using System;
using System.Media;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Globalization;
using System.Data;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Data.OleDb;
using System.Xml;
using System.Drawing.Imaging;

namespace sysaNor
{
    internal partial class Rallatia
    {
        /// <summary>
        /// Central function that invokes other functions to process the contents of the message
        /// </summary>
        /// <param name="iUserID">ID of the mobile device of the engineer</param>
        /// <param name="sMessage">Contents of the message as raw XML</param>        
        private string ProcessAction(int iUserID, Int64 iMessageID, string sMessage)
        {
            XmlDocument xmlMessage = new XmlDocument();
            // Default outcome. An action type that matches no case in the switch falls through and
            // is reported as "Failed".
            string processResult = "Failed";
            // The incoming message's root must be an action element. LoadXml throws on malformed
            // text, and a missing action attribute makes the .Value read throw; neither is caught
            // here, so both reach the caller.
            xmlMessage.LoadXml(sMessage);
            XmlNode actionNode = xmlMessage.SelectSingleNode("/action");
            string actionType = xmlMessage.SelectSingleNode("/action/@action").Value;
            // Collapses prefixed variants into one switch key. The AssetPhoto test is
            // case-sensitive and runs first; its upper-case form ASSETPHOTO does not start with
            // PHOTO, so it survives the next test. For example "Photo3" becomes "PHOTO" and
            // "file_a" becomes "FILE".
            if (actionType.StartsWith("AssetPhoto"))
                actionType = "AssetPhoto";

            if (actionType.ToUpper().StartsWith("PHOTO"))
                actionType = "PHOTO";

            if (actionType.ToUpper().StartsWith("FILE"))
                actionType = "FILE";

            // Both versions are compared as integers; the system side is obtained by parsing the
            // getVersion string with parseVersion.
            int userMinConnectorVersion = GetUserMinConnectorVersion(iUserID);
            int systemConnectorVersion = parseVersion(getVersion());

            // When the device requires a newer connector than this one, every message except
            // VERSION is answered "Paused". VERSION is let through so that UpdateUserAppVersion
            // can still change the stored minimum.
            if (userMinConnectorVersion > systemConnectorVersion && actionType.ToUpper() != "VERSION")
                return "Paused"; // don't process anything, just pause until its upgraded
            switch (actionType.ToUpper())
            {                
                // Job-bound actions run their handler only when UserOwnsJob accepts the user for
                // the job in the message; otherwise the outcome is "Not Processed" and the handler
                // is not called. Handlers differ in input: some take the parsed document, some the
                // action element's OuterXml string, some the node itself.
                case "ASSET":     // asset insert action
                    if (UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessAsset(iUserID, iMessageID, xmlMessage);
                    }
                    else
                        processResult = "Not Processed";

                    break;

                case "REMOVEASSET":     // remove asset action
                    if (UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = RemoveAsset(iUserID, iMessageID, xmlMessage);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                // SENDDATA and the two shift actions carry no ownership check and always reach
                // their handler.
                case "SENDDATA":
                    processResult = ProcessSendData(iUserID, iMessageID, actionNode.OuterXml);
                    break;

                case "STRTSHFT":
                    processResult = ProcessStartShift(iUserID, iMessageID, actionNode.OuterXml);
                    break;

                case "ENDSHFT":
                    processResult = ProcessEndShift(iUserID, iMessageID, actionNode.OuterXml);
                    break;

                case "DELIVERED":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobDelivered(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";                      
                    break;

                case "ACCEPTJ":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobAccept(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "REJECTJ":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobReject(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "STARTTRAV":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobStartTravel(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "UPDATEETA":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobUpdateETA(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "ARRIVED":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobArrived(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "STARTWK":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobStartWork(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "CANCELJ":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobCancel(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "HOLDJ":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobHold(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "STOREMAT":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobStoreMaterial(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "DELSTOREMAT":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobDeleteStoreMaterial(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;


                // COMPLFORM, like ASSET and REMOVEASSET, receives the whole parsed document rather
                // than the action element's markup.
                case "COMPLFORM":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessJobForm(iUserID, iMessageID, xmlMessage);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "PHOTO":     // photo action
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessPhoto(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "ASSETPHOTO":     // asset photo action
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessAssetPhoto(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                // These two additional-item handlers receive the action node itself and no message
                // id.
                case "ADDITIONALFORM":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessNewAdditionalForm(iUserID, actionNode);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                case "ADDITIONALSECTION":
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessNewAdditionalSection(iUserID, actionNode);
                    }
                    else
                        processResult = "Not Processed";
                    break;

                // File transfer, FORM, SECTION and RESENDFORM skip the ownership check. The two
                // file handlers get only the action node.
                case "SENDFILE":
                    processResult = ProcessSendFile(actionNode);
                    break;

                case "DOWNLOADFILE":
                    processResult = ProcessDownloadFile(actionNode);
                    break;

                // FORM and SECTION work as a pair: ProcessNewSection reports "Section-<id>", and
                // ProcessNewForm searches InQ for that same status to gather the sections of its
                // form.
                case "FORM":
                    processResult = ProcessNewForm(iUserID, xmlMessage);
                    break;

                case "SECTION":
                    processResult = ProcessNewSection(iUserID, xmlMessage);
                    break;

                case "RESENDFORM":
                    processResult = ProcessResendForm(iUserID, xmlMessage);
                    break;

                case "VERSION":
                    // The minimum version is stored only when the attribute is present; the
                    // outcome is "Processed" either way.
                    if (xmlMessage.SelectSingleNode("/action/@minConnectorVer") != null)
                        UpdateUserAppVersion(iUserID, xmlMessage.SelectSingleNode("/action/@minConnectorVer").Value);
                    processResult = "Processed";
                    break;

                case "RESETJOB":
                    try
                    {
                        // A false return, or any exception from the reset, becomes "Failed". This
                        // includes the null references thrown by attribute reads for missing
                        // attributes.
                        if (ProcessResetJob(xmlMessage) == true)
                            processResult = "Processed";
                        else
                            processResult = "Failed";
                    }
                    catch (Exception)
                    {
                        processResult = "Failed";
                    }
                    break;

                case "RESENDMESSAGE":
                    try
                    {
                        // A missing id attribute throws inside the try and is reported as
                        // "Failed".
                        string id = xmlMessage.SelectSingleNode("/action/@id").Value;
                        ResendMessage(id);
                        processResult = "Processed";
                    }
                    catch (Exception)
                    {
                        processResult = "Failed";
                    }
                    break;

                case "STOCKTRANSFER":
                    // Without a material element the transfer is "Failed". With one, the attribute
                    // reads below sit outside the try, so a missing PartKey, Quantity, To, date or
                    // time throws out of ProcessAction.
                    if (xmlMessage.SelectSingleNode("/action/extra/material") != null)
                    {
                        string partKey = xmlMessage.SelectSingleNode("/action/extra/material/@PartKey").Value;
                        string quantity = xmlMessage.SelectSingleNode("/action/extra/material/@Quantity").Value;
                        string to = xmlMessage.SelectSingleNode("/action/extra/material/@To").Value;
                        string date = xmlMessage.SelectSingleNode("/action/@date").Value;
                        string time = xmlMessage.SelectSingleNode("/action/@time").Value;
                        try
                        {
                            // Date and time are joined with a space and read by DateTime.Parse
                            // under the current culture. Parse failures and errors thrown by the
                            // insert both land in the catch below.
                            InsertStockTransfer(iUserID, DateTime.Parse(date + " " + time), partKey, quantity, to);
                            processResult = "Processed";
                        }
                        catch (Exception stockTransferError)
                        {
                            //sometimes tblPersonnelPart doesn't get created so the insert fails, in this case mark the message as success as we can't actually to anything with it
                            if (stockTransferError.Message != null && stockTransferError.Message.Contains("Could not find output table"))
                                processResult = "Processed";
                            else
                                processResult = "Failed";
                        }
                    }
                    else
                    {
                        processResult = "Failed";
                    }
                    break;

                // FILE collects every action type whose upper-case form starts with FILE.
                case "FILE":     // file action
                    if (this.UserOwnsJob(iUserID, xmlMessage))
                    {
                        processResult = ProcessFile(iUserID, iMessageID, actionNode.OuterXml);
                    }
                    else
                        processResult = "Not Processed";
                    break;
            }
            // Handler results pass through unchanged, so the outcome can be any string a handler
            // returns, not only the literals set in this method.
            return processResult;
        }

        /// <summary>
        /// Rewrites a job's status history and latest status to match the status in the value
        /// attribute. Returns true on completion and false only when a NullReferenceException
        /// arises inside the lookup try. Other exceptions, and null references from the attribute
        /// reads before that try, propagate to ProcessAction.
        /// </summary>
        private bool ProcessResetJob(XmlDocument doc)
        {
            // Prefers jobno and falls back to job when jobno is absent or empty; if both are
            // missing, the second read throws.
            string jobNo = doc.SelectSingleNode("/action/@jobno")?.Value;
            if (jobNo == null || jobNo == "")
                jobNo = doc.SelectSingleNode("/action/@job").Value;
            string status = doc.SelectSingleNode("/action/@value").Value;

            //for all states except attended, remove Attended status as this has to be there for completion to be sent
            if (status != "13")
            {
                // OleDb binds parameters by position, not by name, so each Parameters.Add must
                // follow the order of the placeholders in the SQL. Errors from this delete are
                // logged and the reset continues.
                OleDbCommand resetCmd0 = new OleDbCommand("delete * from tblJobStatusHistory where M_JobCode = @job AND M_StatusKey = @StatusKey", accessConnection);
                resetCmd0.Parameters.Add("@job", OleDbType.VarChar).Value = jobNo;
                resetCmd0.Parameters.Add("@StatusKey", OleDbType.Integer).Value = (int)MobileJobStatusCodes.ARRIVED;
                try
                {
                    resetCmd0.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    WriteErrorLog(ex.Message);                    
                }

            }

            //always remove hold status
            OleDbCommand resetCmd = new OleDbCommand("delete * from tblJobStatusHistory where M_JobCode = @job AND M_StatusKey = @StatusKey", accessConnection);
            // This delete runs for every status, including value 13. It also logs its errors and
            // continues.
            resetCmd.Parameters.Add("@job", OleDbType.VarChar).Value = jobNo;
            resetCmd.Parameters.Add("@StatusKey", OleDbType.Integer).Value = (int)MobileJobStatusCodes.PENDING;
            try
            {
                resetCmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex.Message);
            }

            // Built before the lookup so it is ready for the no-history branch. Missing date or
            // time attributes throw here, outside the try.
            string actionDate = doc.SelectSingleNode("/action/@date").Value + " " + doc.SelectSingleNode("/action/@time").Value;

            //get job status
            OleDbCommand statusCmd = new OleDbCommand("SELECT M_StatusKey, M_ActionDateTime, M_StatusNotes FROM tblJobStatusHistory WHERE M_JobCode= @JobCode AND M_StatusKey = @StatusKey ORDER BY M_ActionDateTime", accessConnection);
            // Rows are sorted by action time ascending, so the single Read below takes the
            // earliest history entry for this status.
            statusCmd.Parameters.Add("@JobCode", OleDbType.VarChar).Value = jobNo;
            statusCmd.Parameters.Add("@StatusKey", OleDbType.Integer).Value = status;

            OleDbDataReader reader = null;
            try
            {
                reader = statusCmd.ExecuteReader();

                if (reader.HasRows)
                {
                    string statusDate = "";
                    if (reader.Read())
                    {
                        // The stored time is written back as text in dd/MM/yyyy HH:mm form, the
                        // same layout ProcessFormTravel uses for the dates of new actions.
                        statusDate = ((DateTime)reader["M_ActionDateTime"]).ToString("dd/MM/yyyy HH:mm");
                        // int.Parse throws FormatException for a non-numeric value. This is not a
                        // NullReferenceException, so it escapes this method and becomes "Failed"
                        // in ProcessAction.
                        string statusdescription = GetStatusDesc(int.Parse(status));
                        //so update the job with this status and the job status fields.
                        OleDbCommand cmd3 = new OleDbCommand("update tblJob set M_LatestStatusKey = @StatusKey, M_LatestStatusDescription = @StatusDescription, M_LatestStatusNotes= @StatusNotes, M_LatestActionDateTime = @ActionDateTime where M_JobCode = @job", accessConnection);
                        cmd3.Parameters.Add("@StatusKey", OleDbType.Integer).Value = status;
                        cmd3.Parameters.Add("@StatusDescription", OleDbType.VarChar).Value = statusdescription;
                        // The notes are copied from the history row, so the job shows the text
                        // recorded with that status. Parameters stay in SET-list then WHERE order
                        // because binding is positional.
                        cmd3.Parameters.Add("@StatusNotes", OleDbType.VarChar).Value = reader["M_StatusNotes"];
                        cmd3.Parameters.AddWithValue("@ActionDateTime", statusDate);
                        cmd3.Parameters.Add("@job", OleDbType.VarChar).Value = jobNo;
                        try
                        {
                            cmd3.ExecuteNonQuery();
                        }
                        catch (Exception ex)
                        {
                            WriteErrorLog(ex.Message);
                        }
                    }
                }
                else //no history for this status, so set it now
                {
                    // With no history for the status, UpdateJobStatus records it using the
                    // message's own date and time and empty notes. DateTime.Parse reads that text
                    // under the current culture.
                    this.UpdateJobStatus(jobNo, Int32.Parse(status), string.Empty, DateTime.Parse(actionDate));
                }
            }
            catch (NullReferenceException)
            {
                return false;
            }
            finally
            {
                // The reader is closed on every path, including the false return from the catch.
                if (reader != null && !reader.IsClosed) reader.Close();
            }

            return true;
        }


        /// <summary>
        ///  Update the engineer's min version in server db
        /// </summary>
        private bool UpdateUserAppVersion(int iUserId, string mMinConnectorVer)
        {
            // Only SQLiteException is caught and logged. The result is true whether the update
            // succeeded, failed, or matched no user row.
            try
            {
                // The version is stored as the text received from the device, without parsing.
                SQLiteCommand userMinver = new SQLiteCommand("update MUser set cMinConnectorVer=@minConnector where iUserID = @userid", mservConnection);
                SQLiteParameter param1 = userMinver.Parameters.AddWithValue("@minConnector", mMinConnectorVer);
                SQLiteParameter param2 = userMinver.Parameters.Add("@userid", DbType.Int32);
                param2.Value = iUserId;
                userMinver.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                WriteErrorLog("UpdateUserAppVersion: " + ex.Message);                
            }

            return true;
        }

        /// <summary>
        ///  Update the engineer's name in server db
        /// </summary>
        private bool UpdateUserName(int iUserId, string firstname, string lastname)
        {
            // Follows the same pattern as UpdateUserAppVersion: SQLite errors are logged and true
            // is returned regardless.
            try
            {
                SQLiteCommand userMinver = new SQLiteCommand("update MUser set cFirstName=@firstname, cSurName=@lastname where iUserID = @userid", mservConnection);
                SQLiteParameter param1 = userMinver.Parameters.AddWithValue("@firstname", firstname);
                SQLiteParameter param3 = userMinver.Parameters.AddWithValue("@lastname", lastname);
                SQLiteParameter param2 = userMinver.Parameters.Add("@userid", DbType.Int32);
                param2.Value = iUserId;
                userMinver.ExecuteNonQuery();
            }
            catch (SQLiteException ex)
            {
                WriteErrorLog("UpdateUserAppVersion: " + ex.Message);                
            }

            return true;
        }

        /// <summary>
        /// Inserts stock transfer into access personnel part table
        /// </summary>       
        private bool InsertStockTransfer(int iUserId, DateTime time, string partKey, string quantity, string to)
        {
            // Only SqlException is caught here, so parse failures and OleDb errors reach the
            // caller. ProcessAction turns them into "Failed", except the missing-output-table
            // message, which it treats as "Processed".
            try
            {
                //a new stock transfer
                OleDbCommand cmd = new OleDbCommand("INSERT INTO tblPersonnelPart " +
                                "(PersonnelKey, M_PartKey, M_TransferDateTime, M_Quantity, M_TransferDirection) " +
                                "VALUES (@personnelKey, @M_PartKey, @M_TransferDateTime, @M_Quantity, @M_TransferDirection)", accessConnection);

                // Values are added in column order because OleDb binds by position. The part key
                // is parsed as an integer and the quantity as a double, both under the current
                // culture.
                cmd.Parameters.AddWithValue("@personnelKey", GetUserPersonnelKey(iUserId));
                cmd.Parameters.AddWithValue("@M_PartKey", Int32.Parse(partKey));
                cmd.Parameters.AddWithValue("@M_TransferDateTime", time);
                cmd.Parameters.AddWithValue("@M_Quantity", Double.Parse(quantity));
                // To is compared exactly and case-sensitively: "Central" gives Out, and any other
                // value, including an empty one, gives In.
                cmd.Parameters.AddWithValue("@M_TransferDirection", (to == "Central" ? "Out" : "In"));

                cmd.ExecuteNonQuery();

            }
            catch (SqlException ex)
            {
                WriteErrorLog("InsertStockTransfer: " + ex.Message);
            }

            return true;
        }

        private string ProcessResendForm(int iUserID, XmlDocument messageDoc)
        {
            // Both attributes must exist or the read throws. The form's sections are marked
            // "Duplicate" through UpdateFormSections, and the outcome is always "Processed" once
            // that call returns.
            string jobNo = messageDoc.SelectSingleNode("/action/@jobno").Value;
            string formType = messageDoc.SelectSingleNode("/action/@value").Value;
            UpdateFormSections(iUserID, jobNo, "Duplicate", "", formType);
            return "Processed";
        }

        private string ProcessNewSection(int iUserID, XmlDocument messageDoc)
        {
            // The result is "Section-" plus the section's userformsID, for example "Section-57".
            // That is the cStatus value ProcessNewForm queries InQ for. A missing attribute logs
            // the error and yields "Failed".
            string processRes = "Section";
            string formType = string.Empty;
            string formTypeId = string.Empty;
            try
            {
                formTypeId = messageDoc.SelectSingleNode("/action/extra/section/@userformsID").Value;
                processRes += "-" + formTypeId;
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessNewSection:" + ex.ToString());
                processRes = "Failed";
            }

            return processRes;
        }


        private string ProcessNewForm(int iUserID, XmlDocument messageDoc)
        {
            // Starts as "Processed", so a form name that matches no case in the switch still
            // reports success once its sections are gathered.
            string processRes = "Processed";            
            string formType = string.Empty;
            string formTypeId = string.Empty;
            try
            {
                // Every read here is inside the try: a missing jobnum, form element, name or id
                // logs the error and returns "Failed" before any form handler runs.
                string jobNo = messageDoc.SelectSingleNode("/action/@jobnum").Value;
                XmlNode newform = messageDoc.SelectSingleNode("/action/extra/form");
                int updated = 0;
                //1. get form type and form type id
                formType = DecodeXML(newform.SelectSingleNode("./@name").Value);
                formTypeId = newform.SelectSingleNode("./@id").Value;
                //2. check InQ for section message with that same form type id
                SQLiteCommand getInQMessages = new SQLiteCommand("SELECT iMessageID, cMessage FROM InQ WHERE iUserID=@iUserID AND cStatus=@cStatus ORDER BY iMessageId", mservConnection);
                getInQMessages.Parameters.AddWithValue("@iUserID", iUserID);
                getInQMessages.Parameters.AddWithValue("@cStatus", "Section-" + formTypeId);
                SQLiteDataAdapter messageSQLDA = new SQLiteDataAdapter(getInQMessages);
                DataTable retrievedRows = new DataTable();
                messageSQLDA.Fill(retrievedRows);
                foreach (DataRow row in retrievedRows.Rows)
                {
                    //3. for all *section* mesages with the same form type id as this, so move them from that message to this one, as confirmation that the form message arrived after them and to uniquely id the forms

                    string formTypeIdInDB = string.Empty;
                    string jobNoInDB = string.Empty;

                    XmlDocument sectionMessageDoc = new XmlDocument();
                    // Stored messages are wrapped in an MTYMessage root, unlike the incoming
                    // message whose root is action, so these paths start one level deeper.
                    sectionMessageDoc.LoadXml((string)row["cMessage"]);

                    jobNoInDB = sectionMessageDoc.SelectSingleNode("/MTYMessage/action/@jobnum").Value;
                    formTypeIdInDB = sectionMessageDoc.SelectSingleNode("/MTYMessage/action/extra/section/@userformsID").Value;

                    //4. append the matching section to this form message
                    if (jobNoInDB.Equals(jobNo) && formTypeIdInDB.Equals(formTypeId))
                    {
                        XmlNode extra = sectionMessageDoc.SelectSingleNode("/MTYMessage/action/extra/section");
                        // ImportNode deep-copies the section into messageDoc, because a node owned
                        // by another document cannot be appended directly. The copy is tagged with
                        // its source message id.
                        XmlNode importedSection = messageDoc.ImportNode(sectionMessageDoc.SelectSingleNode("/MTYMessage/action/extra/section"), true);
                        ((XmlElement)importedSection).SetAttribute("iMessageID", Convert.ToString((Int64)row["iMessageID"], 10));
                        // The stored section message in InQ is neither altered nor removed here.
                        newform.AppendChild(importedSection);
                        updated++;                        
                    }
                }
            }
            catch (Exception ex)
            {
                WriteErrorLog("ProcessForm:" + ex.ToString());
                return "Failed";
            }

            // The form handlers receive messageDoc with the matched sections already appended.
            // Names are compared in upper case, and exceptions thrown by the handlers are not
            // caught here.
            switch (formType.ToUpper())
            {
                case "STARTTRAVEL":
                    processRes = ProcessFormStartTravel(iUserID, messageDoc);
                    break;
                case "TRAVELLING":
                    processRes = ProcessFormTravelling(iUserID, messageDoc);
                    break;
                case "CONFIRM ARRIVAL":
                    processRes = ProcessFormArrived(iUserID, messageDoc);
                    break;
                case "START WORK":
                    processRes = ProcessFormStartWork(iUserID, messageDoc);
                    break;

                case "STARTTRAVEL NT":
                    processRes = ProcessFormStartTravelNT(iUserID, messageDoc);
                    break;
                case "TRAVELLING NT":
                    processRes = ProcessFormTravellingNT(iUserID, messageDoc);
                    break;
                case "CONFIRM ARRIVAL NT":
                    processRes = ProcessFormArrivedNT(iUserID, messageDoc);
                    break;
                case "START WORK NT":
                    processRes = ProcessFormStartWorkNT(iUserID, messageDoc);
                    break;

                case "ASSET DETAILS":
                    processRes = ProcessFormAssetDetails(iUserID, messageDoc);
                    break;
                case "JOB COMPLETION":
                    processRes = ProcessFormJobCompletion(iUserID, messageDoc);
                    break;
                case "JOB COMPLETION NT":
                    processRes = ProcessFormJobCompletionNT(iUserID, messageDoc);
                    break;
            }

            return processRes;
        }




        /// <summary>
        /// Returns the whole generated message as markup. A document's InnerXml is its root
        /// element's markup, so the text starts with the MTYMessage element.
        /// </summary>
        private string getActionXMl(string timestamp, string jobno, string jobid, string date, string time, string action, string value)
        {
            return getActionXMl(timestamp, jobno, jobid, date, time, action, value, string.Empty).InnerXml;
        }

        private XmlDocument getActionXMl(string timestamp, string jobno, string jobid, string date, string time, string action, string value, string extraType)
        {
            // extraType picks a template: "form" and "asset" add an extra block of empty fields,
            // and any other value leaves the action element self-closing.
            string end = "/>";
            if (extraType.Equals("form"))
                end = "><extra><form type='' name1='' sign1='' name2='' sign2='' signengineer='' signcustomer='' numassets='0' compl='Y'><qs/><arriveqs/></form></extra></action>";
            else if (extraType.Equals("asset"))
                end = "><extra><asset M_SiteAssetCode=''><M_Location /><M_ModelDescription /><M_MakeDescription /><M_SerialNumber /><complete /><M_SiteKey /><M_MakeCode /><M_ModelKey /><M_WarrantyExpiryDate /><M_WarrantyPeriod /><M_WarrantyTimeUnits /><M_AssetNotes /><M_InstallationDate /><M_Photo1Caption /><M_Photo1FileName /><M_Photo1Thumb /><M_Photo2Caption /><M_Photo2FileName /><M_Photo2Thumb /><ChecksLoaded /><aas/><aqs/></asset></extra></action>";

            XmlDocument newActionXml = new XmlDocument();
            // Attributes are declared empty in the template and filled below through the DOM.
            // Values containing quotes or ampersands are therefore escaped when the document is
            // serialised instead of breaking the markup.
            newActionXml.LoadXml("<MTYMessage><action timestamp='' jobno='' date='' time='' action='' value='' jobID=''" + end + "</MTYMessage>");

            XmlNode actionNode = newActionXml.SelectSingleNode("/MTYMessage/action");
            actionNode.Attributes["timestamp"].Value = timestamp;
            actionNode.Attributes["jobno"].Value = jobno;
            actionNode.Attributes["jobID"].Value = jobid;
            actionNode.Attributes["date"].Value = date;
            actionNode.Attributes["time"].Value = time;
            actionNode.Attributes["action"].Value = action;
            actionNode.Attributes["value"].Value = value;

            return newActionXml;
        }

        private string ProcessFormTravel(int iUserID, XmlDocument doc, string sectionsID, string answerPDF, string formType)
        {
            // Overload for forms without a second answer key. Only StartTravel and StartWork forms
            // use that key, so the others send an empty eta.
            return ProcessFormTravel(iUserID, doc, sectionsID, answerPDF, formType, "");
        }

        private string ProcessFormTravel(int iUserID, XmlDocument doc, string sectionsID, string answerPDF, string formType, string answerPDF2)
        {
            // These reads use the incoming message, whose root is action; missing attributes throw
            // and are not caught here.
            string timestamp = doc.SelectSingleNode("/action/@timestamp").Value;
            string jobNo = doc.SelectSingleNode("/action/@jobnum").Value;

            string formid = doc.SelectSingleNode("/action/extra/form/@id").Value;
            //extract info required to make a new message, such as date and time.
            string date = "";
            string time = "";
            string actionTypeForm = "";
            string eta = "";

            // Maps both the standard and the NT variant of each form to the action code that
            // ProcessAction switches on. Any other form returns an empty string and queues
            // nothing.
            if (formType.Equals(formDef.StartTravel.name) || formType.Equals(formDef.StartTravelNT.name))
                actionTypeForm = "STARTTRAV";
            else if (formType.Equals(formDef.Travelling.name) || formType.Equals(formDef.TravellingNT.name))
                actionTypeForm = "UPDATEETA";
            else if (formType.Equals(formDef.Arrived.name) || formType.Equals(formDef.ArrivedNT.name))
                actionTypeForm = "ARRIVED";
            else if (formType.Equals(formDef.StartWork.name) || formType.Equals(formDef.StartWorkNT.name))
                actionTypeForm = "STARTWK";
            else
                return string.Empty;

            try
            {
                // TimeSpan.ToString gives hh:mm:ss, so splitting on ':' and joining the first two
                // parts yields hhmm. An answer of 01:30 becomes 01:30:00 and then "0130". An
                // answer TimeSpan.Parse rejects, or any exception from the lookup, sets "0000".
                if (formType.Equals(formDef.StartTravel.name) || formType.Equals(formDef.StartTravelNT.name))
                {
                    TimeSpan temp = TimeSpan.Parse(ProcessFormGetAnswer(doc, sectionsID, answerPDF2));
                    string[] ts = temp.ToString().Split(new char[] { ':' });
                    eta = ts[0] + ts[1];
                }

                if (formType.Equals(formDef.StartWork.name) || formType.Equals(formDef.StartWorkNT.name))
                {
                    TimeSpan temp = TimeSpan.Parse(ProcessFormGetAnswer(doc, sectionsID, answerPDF2));
                    string[] ts = temp.ToString().Split(new char[] { ':' });
                    eta = ts[0] + ts[1];
                }
            }
            catch (Exception)
            {
                eta = "0000";
            }

            // The answer must be yyyy-MM-dd HH:mm, or include seconds when it is longer than 16
            // characters. Anything else makes ParseExact throw, and neither this method nor
            // ProcessNewForm catches it.
            string dateTime = ProcessFormGetAnswer(doc, sectionsID, answerPDF);           
            DateTime actionDateTime = DateTime.ParseExact(dateTime, (dateTime.Length > 16 ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd HH:mm"), CultureInfo.InvariantCulture);
            
            // Re-expressed as dd/MM/yyyy and HH:mm for the new action's date and time attributes.
            date = actionDateTime.ToString("dd/MM/yyyy");
            time = actionDateTime.ToString("HH:mm");
                                
            // The new action carries an empty job id and the hhmm eta as its value.
            // UpdateFormSections is then called with status "Processed" for this form id.
            saveInQMessage(iUserID, getActionXMl(timestamp, jobNo, "", date, time, actionTypeForm, eta));
            UpdateFormSections(iUserID, jobNo, "Processed", "", formid); //update form that the message has been received already

            return "Processed";
        }


        private string ProcessFormStartTravel(int iUserID, XmlDocument doc)
        {
            // Answer keys are "S" plus the section's string form plus "Q" and a number. For
            // StartTravel, Q2 holds the date-time and Q3 the duration that becomes eta.
            return ProcessFormTravel(iUserID, doc, formDef.StartTravel.Section.starttravel.ToString(), "S" + formDef.StartTravel.Section.starttravel.ToString() + "Q2", formDef.StartTravel.name, "S" + formDef.StartTravel.Section.starttravel.ToString() + "Q3");
        }

        private string ProcessFormTravelling(int iUserID, XmlDocument doc)
        {
            // Travelling passes no second key, so its action is queued with an empty eta; its
            // date-time comes from Q2.
            return ProcessFormTravel(iUserID, doc, formDef.Travelling.Section.travelling.ToString(), "S" + formDef.Travelling.Section.travelling.ToString() + "Q2", formDef.Travelling.name);
        }

        private string ProcessFormArrived(int iUserID, XmlDocument doc)
        {
            // Arrived takes its date-time from Q1 and sends an empty eta.
            return ProcessFormTravel(iUserID, doc, formDef.Arrived.Section.arrived.ToString(), "S" + formDef.Arrived.Section.arrived.ToString() + "Q1", formDef.Arrived.name);
        }

        private string ProcessFormStartWork(int iUserID, XmlDocument doc)
        {
            // StartWork reads its date-time from Q1 and the duration for eta from Q2.
            return ProcessFormTravel(iUserID, doc, formDef.StartWork.Section.startWork.ToString(), "S" + formDef.StartWork.Section.startWork.ToString() + "Q1", formDef.StartWork.name, "S" + formDef.StartWork.Section.startWork.ToString() + "Q2");
        }


        private string ProcessFormStartTravelNT(int iUserID, XmlDocument doc)
        {
            // The NT variants use their own formDef sections with the same question numbers as the
            // standard forms, except TravellingNT.
            return ProcessFormTravel(iUserID, doc, formDef.StartTravelNT.Section.starttravel.ToString(), "S" + formDef.StartTravelNT.Section.starttravel.ToString() + "Q2", formDef.StartTravelNT.name, "S" + formDef.StartTravelNT.Section.starttravel.ToString() + "Q3");
        }

        private string ProcessFormTravellingNT(int iUserID, XmlDocument doc)
        {
            // TravellingNT reads its date-time from Q3 rather than Q2.
            return ProcessFormTravel(iUserID, doc, formDef.TravellingNT.Section.travelling.ToString(), "S" + formDef.TravellingNT.Section.travelling.ToString() + "Q3", formDef.TravellingNT.name);
        }

        private string ProcessFormArrivedNT(int iUserID, XmlDocument doc)
        {
            return ProcessFormTravel(iUserID, doc, formDef.ArrivedNT.Section.arrived.ToString(), "S" + formDef.ArrivedNT.Section.arrived.ToString() + "Q1", formDef.ArrivedNT.name);
        }

        private string ProcessFormStartWorkNT(int iUserID, XmlDocument doc)
        {
            // Mirrors StartWork: Q1 gives the date-time and Q2 the duration.
            return ProcessFormTravel(iUserID, doc, formDef.StartWorkNT.Section.startWork.ToString(), "S" + formDef.StartWorkNT.Section.startWork.ToString() + "Q1", formDef.StartWorkNT.name, "S" + formDef.StartWorkNT.Section.startWork.ToString() + "Q2");
        }
    }
}
